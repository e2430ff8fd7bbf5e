/*
 * Builds the About dialog's content and keeps the version and licence state it shows. The static
 * constructor reads build metadata from the assembly once into the version properties. It also
 * subscribes OnVerdict so that each licence change updates the cached licence text and entitlement
 * flag. SetEval stores the evaluation status. Show reads all of this cached state when it is
 * called, adds buttons for the manual and notices files found under the resources directory, and
 * hands the result to AboutBox.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Avalonia.Controls;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Licensing;
using SelreRa.Core.Licensing;

namespace SelreRa.DCP.Host.Avalonia;

public static class AboutWindow
{
    public const string ProductName = "SelreRa DCP";
    private const string Tagline =
        "Digital Cinema Package validation, playback and QC for macOS";
    private const string Copyright =
        "© 2026 Example Studio for Example Client Co. All rights reserved.";

    /// <summary>
    /// These fields change only through SetEval and OnVerdict; Show reads whatever they hold when
    /// it is called, so until the first non-null verdict it shows "checking…".
    /// </summary>
    private static bool _isEval;
    private static DateTime? _evalExpires;
    private static string _licenseText = "License: checking…";
    private static bool _licenseEntitled;

    public static string Version { get; }
    public static string Sha { get; }
    public static string BuildTime { get; }
    public static string VersionLine { get; }

    /// <summary>
    /// Runs once, before first use of the class, so Version, Sha, BuildTime and VersionLine never
    /// change afterwards.
    /// </summary>
    static AboutWindow()
    {
        string raldenixVersion = "";
        string gitSha = "";
        string buildTime = "";
        try
        {
            var asm = typeof(AboutWindow).Assembly;
            foreach (AssemblyMetadataAttribute m
                in asm.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            {
                if (m.Key == "RaldenixVersion") raldenixVersion = m.Value ?? "";
                else if (m.Key == "GitSha") gitSha = m.Value ?? "";
                else if (m.Key == "BuildTime") buildTime = m.Value ?? "";
            }
            // Falls back to the assembly version when no RaldenixVersion metadata is present, and to
            // "?" when that is null too.
            if (string.IsNullOrEmpty(raldenixVersion))
                raldenixVersion = asm.GetName().Version?.ToString() ?? "?";
        }
        catch
        {
            // If reflection throws partway through, values read before the throw are kept, and
            // only a still-empty version becomes "?".
            if (string.IsNullOrEmpty(raldenixVersion)) raldenixVersion = "?";
        }
        Version = raldenixVersion;
        Sha = gitSha;
        BuildTime = buildTime;
        VersionLine = BuildInfo.Format(
            raldenixVersion, gitSha, buildTime, BuildVariant.IsMarkedAgentBuild);

        LicenseVerdict.Changed += OnVerdict;
    }

    public static void SetEval(EvalStatus s)
    {
        // Any nonzero State counts as evaluation, but Show adds the expiry line only when
        // ExpiresUtc also has a value.
        _isEval = s.State != 0;
        _evalExpires = s.ExpiresUtc;
    }

    public static void SetLicense(LicenseSnapshot s)
    {
        LicenseVerdict.Set(s);
    }

    public static LicenseSnapshot LastLicense => LicenseVerdict.Last;

    public static event System.Action LicenseChanged
    {
        // Handlers attach directly to LicenseVerdict.Changed, next to OnVerdict, rather than to a
        // separate list.
        add => LicenseVerdict.Changed += value;
        remove => LicenseVerdict.Changed -= value;
    }

    private static void OnVerdict()
    {
        var last = LicenseVerdict.Last;
        // A null verdict leaves the previous text and entitlement flag in place.
        if (last == null) return;
        _licenseEntitled = last.IsEntitled;
        _licenseText = "License: " + Describe(last);
        // Detail goes only to the console, for example "[licensing] License: expired  (x)", and
        // never into the dialog text.
        System.Console.WriteLine("[licensing] " + _licenseText +
                          (string.IsNullOrEmpty(last.Detail)
                              ? "" : "  (" + last.Detail + ")"));
    }

    private static string Describe(LicenseSnapshot s)
    {
        var devOverride = Environment.GetEnvironmentVariable(
            "SELRERA_DEV_LICENSE_SKU");
        // A non-empty SELRERA_DEV_LICENSE_SKU replaces the licence SKU in the displayed text
        // only; entitlement still comes from the snapshot.
        var sku = !string.IsNullOrEmpty(devOverride)
            ? devOverride : s.Entitlements.Sku;
        // The SKU suffix is used only by the active and offline states: SKU "PRO" on Active gives
        // "active  [PRO]", while Expired gives just "expired".
        var skuSuffix = string.IsNullOrEmpty(sku) ? "" : "  [" + sku + "]";
        // Any state not listed here, including values added to LicenseState later, reads as
        // "unverified".
        string word = s.State switch
        {
            LicenseState.Active => "active" + skuSuffix,
            LicenseState.GraceWindow => "active (offline)" + skuSuffix,
            LicenseState.NotActivated => "not activated",
            LicenseState.Expired => "expired",
            LicenseState.Suspended => "suspended",
            LicenseState.Revoked => "revoked",
            LicenseState.SeatLimitReached => "seat limit reached",
            _ => "unverified",
        };
        return word;
    }

    public static void Show(Window owner)
    {
        var info = new AboutInfo
        {
            Product = ProductName,
            Tagline = Tagline,
            VersionLine = VersionLine,
            Copyright = Copyright,
            AvatarUri = "avares://SelreRa.DCP.Host.Avalonia/Assets/AppIcon-256.png",
        };
        // The boolean is true for this line and, below, for a licence line that is not entitled.
        // The date uses invariant culture, so it reads the same on any locale.
        if (_isEval && _evalExpires.HasValue)
            info.Lines.Add(("Evaluation build — expires " +
                _evalExpires.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), true));
        info.Lines.Add((_licenseText, !_licenseEntitled));

        // Each button is added only if its file exists when Show runs; a missing file drops the
        // button rather than leaving it unusable.
        var dir = ResourcesDir();
        var manual = Path.Combine(dir, "SelreRa DCP Manual.pdf");
        var notices = FindFirst(dir, "THIRD-PARTY-NOTICES");
        if (File.Exists(manual))
            info.Buttons.Add(("User Manual", () => OpenPath(manual)));
        if (!string.IsNullOrEmpty(notices))
            info.Buttons.Add(("Third-Party Notices", () => OpenPath(notices)));
        AboutBox.Show(owner, info);
    }

    private static string ResourcesDir()
    {
        try
        {
            // GetFullPath collapses the "..", so a base directory of ".../Contents/MacOS/"
            // resolves to ".../Contents/Resources".
            var bundled = Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory, "..", "Resources"));
            return bundled;
        }
        catch { return AppContext.BaseDirectory; }
    }

    /// <summary>
    /// Returns the first entry whose name starts with the prefix, ignoring case. Enumeration order
    /// is not sorted, so with several matches the choice is not fixed. A missing directory or any
    /// IO error gives "".
    /// </summary>
    private static string FindFirst(string dir, string prefix)
    {
        try
        {
            if (!Directory.Exists(dir)) return "";
            foreach (var f in Directory.EnumerateFiles(dir))
                if (Path.GetFileName(f).StartsWith(prefix,
                        StringComparison.OrdinalIgnoreCase))
                    return f;
        }
        catch { }
        return "";
    }

    // The on-disk path of the bundled manual PDF (or "" when absent).
    public static string ManualPdfPath()
    {
        try
        {
            var p = Path.Combine(ResourcesDir(), "SelreRa DCP Manual.pdf");
            return File.Exists(p) ? p : "";
        }
        catch { return ""; }
    }

    // Opens the bundled manual PDF in the default PDF app.
    public static void OpenManualPdf()
    {
        var p = ManualPdfPath();
        if (p.Length > 0) OpenPath(p);
    }

    // ARGV-style spawn — never a single shell string, even for a fixed path.
    private static void OpenPath(string path)
    {
        try
        {
            // With shell execution off, the path travels as one argument, so spaces in the
            // manual's file name do not split it. Start failures are swallowed and the process is
            // not awaited.
            var psi = new ProcessStartInfo("/usr/bin/open")
            {
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(path);
            Process.Start(psi);
        }
        catch { }
    }
}
