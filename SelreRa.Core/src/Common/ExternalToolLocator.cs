using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SelreRa.Core.Prep;

namespace SelreRa.Core.Common
{
    /// <summary>
    /// How an external tool's path was resolved. Reported to the operator as
    /// <see cref="Tier"/>: PATH and a bare name stay legal (a developer may well
    /// point at their own build) but must never look the same as the bundled
    /// binary.
    /// </summary>
    public readonly struct ExternalToolResolution
    {
        public ExternalToolResolution(string path, ExternalToolTier tier) { Path = path; Tier = tier; }

        /// <summary>What to hand to <see cref="System.Diagnostics.ProcessStartInfo.FileName"/>.</summary>
        public string Path { get; }

        public ExternalToolTier Tier { get; }

        /// <summary>True for every tier except the last-resort bare name.</summary>
        public bool Found => Tier != ExternalToolTier.BareName;

        public override string ToString() => Tier + ":" + Path;
    }

    /// <summary>
    /// Describes one external tool — which file, under which name, in which
    /// bundle directory — so the locator can find it. Immutable; shared.
    /// </summary>
    public sealed class ExternalToolSpec
    {
        private static readonly IReadOnlyList<string> Empty = new string[0];

        /// <summary>Conventional macOS tool directories, Homebrew first.</summary>
        public static readonly IReadOnlyList<string> DefaultMacDirs =
            new[] { "/opt/homebrew/bin", "/usr/local/bin", "/usr/bin" };

        public static readonly IReadOnlyList<string> DefaultLinuxDirs =
            new[] { "/usr/local/bin", "/usr/bin", "/bin" };

        public ExternalToolSpec(
            string logicalName,
            string windowsFileName,
            string unixFileName,
            string? bundledSubdirectory = null,
            IReadOnlyList<string>? windowsDirs = null,
            IReadOnlyList<string>? macDirs = null,
            IReadOnlyList<string>? linuxDirs = null)
        {
            LogicalName = logicalName;
            WindowsFileName = windowsFileName;
            UnixFileName = unixFileName;
            BundledSubdirectory = bundledSubdirectory;
            // Windows has no conventional directories unless a spec supplies them.
            WindowsDirs = windowsDirs ?? Empty;
            // Null falls back to the defaults, but an explicit empty list disables the
            // conventional lookup.
            MacDirs = macDirs ?? DefaultMacDirs;
            LinuxDirs = linuxDirs ?? DefaultLinuxDirs;
        }

        /// <summary>The bare tool name, used in errors and diagnostics.</summary>
        public string LogicalName { get; }

        public string WindowsFileName { get; }

        /// <summary>No suffix on macOS or Linux.</summary>
        public string UnixFileName { get; }

        /// <summary>
        /// The folder under the exe that holds this tool when its bundle gives
        /// the tool a directory of its own (FFmpeg/, tools/, mediainfo/, sox/).
        /// The flat sibling layout is tried after it, so one call site
        /// resolves both shapes. Null means the tool ships flat only.
        /// </summary>
        public string? BundledSubdirectory { get; }

        /// <summary>Dev fallbacks that are legitimate but must not be confused with
        /// a release (a local C:\deps\asdcplib build tree).</summary>
        public IReadOnlyList<string> WindowsDirs { get; }

        public IReadOnlyList<string> MacDirs { get; }

        public IReadOnlyList<string> LinuxDirs { get; }

        public string FileNameFor(ToolOs os) => os == ToolOs.Windows ? WindowsFileName : UnixFileName;

        public IReadOnlyList<string> ConventionalDirsFor(ToolOs os) =>
            os switch
            {
                ToolOs.Windows => WindowsDirs,
                ToolOs.MacOs => MacDirs,
                _ => LinuxDirs,
            };
    }

    /// <summary>
    /// One spec for every external tool, on every platform this codebase
    /// supports.
    /// </summary>
    public static class ExternalTools
    {
        private static readonly string[] AsdcpWindowsDevDirs =
        {
            @"C:\deps\asdcplib\build\src\Release",
            @"C:\deps\asdcplib\build\src\Debug",
            @"C:\deps\asdcplib\build\bin\Release",
            @"C:\deps\asdcplib\build\bin\Debug",
            @"C:\deps\asdcplib\bin",
        };

        public static readonly ExternalToolSpec AsdcpInfo = new("asdcp-info", "asdcp-info.exe", "asdcp-info",
            windowsDirs: AsdcpWindowsDevDirs);

        public static readonly ExternalToolSpec AsdcpUnwrap = new("asdcp-unwrap", "asdcp-unwrap.exe", "asdcp-unwrap",
            windowsDirs: AsdcpWindowsDevDirs);

        public static readonly ExternalToolSpec Sox = new("sox", "sox.exe", "sox", bundledSubdirectory: "sox");

        public static readonly ExternalToolSpec MediaInfo =
            new("mediainfo", "MediaInfo.exe", "mediainfo", bundledSubdirectory: "mediainfo");

        /// <summary>
        /// ffmpeg and ffprobe share the FFmpeg bundle folder.
        /// </summary>
        public static readonly ExternalToolSpec Ffmpeg = new("ffmpeg", "ffmpeg.exe", "ffmpeg", bundledSubdirectory: "FFmpeg");

        public static readonly ExternalToolSpec Ffprobe = new("ffprobe", "ffprobe.exe", "ffprobe", bundledSubdirectory: "FFmpeg");

        public static readonly ExternalToolSpec DoviTool =
            new("dovi_tool", "dovi_tool.exe", "dovi_tool", bundledSubdirectory: "tools");

        public static readonly ExternalToolSpec Hdr10PlusTool =
            new("hdr10plus_tool", "hdr10plus_tool.exe", "hdr10plus_tool", bundledSubdirectory: "tools");
    }

    /// <summary>
    /// One tool-resolution strategy for the whole app — specs in
    /// <see cref="ExternalTools"/>.
    /// </summary>
    public static class ExternalToolLocator
    {
        /// <summary>Resolve, reading the real file system and PATH, with the tier.</summary>
        public static ExternalToolResolution Resolve(ExternalToolSpec spec, string? overridePath = null) =>
            ResolveCore(
                spec,
                overridePath,
                CurrentOs,
                AppContext.BaseDirectory,
                Environment.GetEnvironmentVariable("PATH") ?? string.Empty,
                File.Exists);

        /// <summary>Just the path — the shape every existing call site wants.</summary>
        public static string ResolvePath(ExternalToolSpec spec, string? overridePath = null) =>
            Resolve(spec, overridePath).Path;

        public static ToolOs CurrentOs =>
            OperatingSystem.IsWindows() ? ToolOs.Windows
            : OperatingSystem.IsMacOS() ? ToolOs.MacOs
            : ToolOs.Linux;

        /// <summary>
        /// The pure core: no OS, no file system, no PATH access of its own, so
        /// every tier and separator is reachable from a test.
        /// </summary>
        /// <remarks>
        ///   1. explicit override, when it names a real file
        ///   2. next to the exe, in the spec's bundle directory (the packaged layout)
        ///   3. next to the exe, flat
        ///   4. conventional OS directories
        ///   5. PATH, with first directory order
        ///   6. the bare name — left to fail at launch with "program not found".
        /// </remarks>
        public static ExternalToolResolution ResolveCore(
            ExternalToolSpec spec,
            string? overridePath,
            ToolOs os,
            string? baseDirectory,
            string pathEnvironment,
            Func<string, bool> fileExists)
        {
            // The override is used only if it exists; an invalid override silently falls through
            // to the later tiers.
            if (spec is null) throw new ArgumentNullException(nameof(spec));
            if (fileExists is null) throw new ArgumentNullException(nameof(fileExists));

            var fileName = spec.FileNameFor(os);

            // The subdirectory and flat layouts both report Bundled, so the tier doesn't tell them
            // apart.
            if (!string.IsNullOrWhiteSpace(overridePath) && fileExists(overridePath))
                return new ExternalToolResolution(overridePath, ExternalToolTier.Override);

            if (!string.IsNullOrEmpty(baseDirectory))
            {
                if (!string.IsNullOrEmpty(spec.BundledSubdirectory))
                {
                    var underTool = Join(os, baseDirectory, spec.BundledSubdirectory, fileName);
                    if (fileExists(underTool))
                        return new ExternalToolResolution(underTool, ExternalToolTier.Bundled);
                }

                var flat = Join(os, baseDirectory, fileName);
                if (fileExists(flat))
                    return new ExternalToolResolution(flat, ExternalToolTier.Bundled);
            }

            foreach (var dir in spec.ConventionalDirsFor(os))
            {
                // Empty directory entries are skipped instead of joined into a bare file name.
                if (string.IsNullOrEmpty(dir)) continue;
                var candidate = Join(os, dir, fileName);
                if (fileExists(candidate))
                    return new ExternalToolResolution(candidate, ExternalToolTier.Conventional);
            }

            // PATH is a platform convention: semicolon on Windows, colon elsewhere.
            // An entry that is empty or unanchorable is skipped rather than
            // throwing, since PATH comes from the user
            char pathSeparator = os == ToolOs.Windows ? ';' : ':';
            foreach (var rawDir in pathEnvironment.Split(pathSeparator))
            {
                var dir = rawDir.Trim();
                if (dir.Length == 0) continue;
                // Windows PATH entries may be quoted; after stripping, a "" entry becomes empty
                // and is skipped.
                if (os == ToolOs.Windows) dir = dir.Trim('"');
                if (dir.Length == 0) continue;

                string candidate;
                try { candidate = Join(os, dir, fileName); }
                catch { continue; }

                bool exists;
                // A throwing probe, e.g. a malformed path, skips that entry instead of aborting
                // the scan.
                try { exists = fileExists(candidate); }
                catch { continue; }

                if (exists)
                    return new ExternalToolResolution(candidate, ExternalToolTier.PathScan);
            }

            // The bare name, without a directory, lets process launch do its own lookup and fail
            // there.
            return new ExternalToolResolution(fileName, ExternalToolTier.BareName);
        }

        /// <summary>
        /// Join path segments with an explicit OS, which Path.Combine cannot: it
        /// always uses the host separator. Empty segments are skipped, and no
        /// separator is added after a segment that already ends in one.
        /// </summary>
        public static string Join(ToolOs os, params string[] parts)
        {
            var sep = os == ToolOs.Windows ? '\\' : '/';
            var sb = new StringBuilder();
            foreach (var part in parts)
            {
                // Empty parts are skipped: Join(Windows, "C:\\a\\", "", "x.exe") gives
                // "C:\\a\\x.exe".
                if (string.IsNullOrEmpty(part)) continue;
                if (sb.Length > 0)
                {
                    var last = sb[sb.Length - 1];
                    // Either slash counts as an existing separator, on any OS.
                    if (last != '\\' && last != '/') sb.Append(sep);
                }
                sb.Append(part);
            }
            return sb.ToString();
        }
    }
}
