using System;
using System.IO;
using SelreRa.Core.Prep;

namespace SelreRa.Core.Common
{
    /// <summary>
    /// Uses fixed folders only (override, FFmpeg/ or tools/, then next to the exe), with no
    /// conventional-dir or PATH scan, unlike ExternalToolLocator.
    /// </summary>
    public static class FfmpegLocator
    {
        public static string ResolveFfmpeg(string? overridePath = null)
            => Resolve("ffmpeg", overridePath);

        public static string ResolveFfprobe(string? overridePath = null)
            => Resolve("ffprobe", overridePath);


        // dovi_tool / hdr10plus_tool: Dolby Vision RPU / HDR10+ metadata tooling,
        // staged into the tools folder next to the exe or beside the exe itself.
        public static string ResolveDoviTool(string? overridePath = null) => ResolveTool("dovi_tool", overridePath);
        public static string ResolveHdr10PlusTool(string? overridePath = null) => ResolveTool("hdr10plus_tool", overridePath);

        /// <summary>
        /// Whether a resolved tool path is a rooted path to an existing file rather
        /// than a bare name left for PATH to resolve.
        /// </summary>
        public static bool IsBundledTool(string resolvedPath) =>
            Path.IsPathRooted(resolvedPath) && File.Exists(resolvedPath);

        private static string ResolveTool(string exeBaseName, string? overridePath)
        {
            if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
                return overridePath;

            var ext = OperatingSystem.IsWindows() ? ".exe" : "";
            var bundled = Path.Combine(AppContext.BaseDirectory, "tools", exeBaseName + ext);
            if (File.Exists(bundled)) return bundled;

            var nextToExe = Path.Combine(AppContext.BaseDirectory, exeBaseName + ext);
            if (File.Exists(nextToExe)) return nextToExe;

            // A bare name falls to the OS lookup at launch.
            return exeBaseName;
        }

        private static string Resolve(string exeBaseName, string? overridePath)
        {
            if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
                return overridePath;

            var ext = OperatingSystem.IsWindows() ? ".exe" : "";

            var bundled = Path.Combine(AppContext.BaseDirectory, "FFmpeg", exeBaseName + ext);
            if (File.Exists(bundled)) return bundled;

            var nextToExe = Path.Combine(AppContext.BaseDirectory, exeBaseName + ext);
            if (File.Exists(nextToExe)) return nextToExe;

            return exeBaseName;
        }
    }
}
