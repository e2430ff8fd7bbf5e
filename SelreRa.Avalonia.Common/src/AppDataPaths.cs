using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SelreRa.Core.Common;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// Application-data locations for every SelreRa product. A known host gets its own product
/// folder under ApplicationSupport, created eagerly; the DCP host also runs a one-time migration
/// from the pre-split shared Raldenix tree. Unknown hosts keep a folder inside the shared tree.
/// </summary>
public static class AppDataPaths
{
    public static string ApplicationSupport => global::SelreRa.Core.Common.AppDataFolders.ApplicationSupport;
    // Pre-split shared tree kept for the one-time migration fallback and the legacy media profile.
    public static string LegacySharedDir => Path.Combine(ApplicationSupport, "Raldenix");

    static string HostAssembly => Assembly.GetEntryAssembly()?.GetName().Name ?? "Raldenix";

    // Resolve (and create) the per-host product folder; falls back to the pre-split shared tree
    // for unknown hosts.
    public static string Root
    {
        get
        {
            // The lock makes the migration and folder creation run at most once per process even
            // with concurrent first reads.
            lock (Gate)
            {
                if (_root is not null)
                    return _root;

                var host = HostAssembly;
                if (ProductFolders.TryGetValue(host, out var folder))
                {
                    var dir = global::SelreRa.Core.Common.AppDataFolders.Root(ApplicationSupport, folder);
                    // Only the DCP host migrates from the pre-split layout; other products just
                    // create their folder.
                    if (folder == "SelreRa DCP")
                        _notes = global::SelreRa.Core.Common.AppDataMigration.Run(
                            global::SelreRa.Core.Common.AppDataFolders.PreviousRoot(
                                ApplicationSupport, LegacySharedDir, host),
                            LegacySharedDir, dir);
                    else
                        Directory.CreateDirectory(dir);
                    _root = dir;
                }
                else
                {
                    // Unknown hosts get a folder path inside the shared tree that is not created
                    // here.
                    _root = Path.Combine(LegacySharedDir, host);
                }

                return _root;
            }
        }
    }

    /// <summary>Notes from this run's one-time migration (empty = nothing to report).</summary>
    public static IReadOnlyList<string> MigrationNotes { get { _ = Root; return _notes; } }

    // Known products keep proxies in a per-user folder outside the application data.
    public static string Proxies
    {
        get
        {
            // Touch Root so the one-time migration runs even if the host's first AppDataPaths use
            // is Proxies.
            _ = Root;
            // Known products put proxies under the user profile; unknown hosts keep them inside
            // their data root, the same place LegacyProxies points.
            if (ProductFolders.ContainsKey(HostAssembly))
            {
                return Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.UserProfile),
                    "DorsaDex", "proxies");
            }

            return Path.Combine(Root, "proxies");
        }
    }

    /// <summary>Proxies folder of the pre-split layout, inside the data root.</summary>
    public static string LegacyProxies => Path.Combine(Root, "proxies");
    public static string Logs => Path.Combine(Root, "logs");

    // host assembly -> product folder name under ApplicationSupport.
    static readonly Dictionary<string, string> ProductFolders = new(StringComparer.Ordinal)
    {
        ["SelreRa.DCP.Host.Avalonia"] = "SelreRa DCP",
        ["SelreRa.Deliver.Host.Avalonia"] = "SelreRa Deliver",
        ["SelreRa.Decut.Host.Avalonia"] = "SelreRa Decut",
        ["SelreRa.Lab.Host.Avalonia"] = "SelreRa Lab",
    };

    private static string? _root;
    private static readonly object Gate = new();
    private static IReadOnlyList<string> _notes = Array.Empty<string>();
}
