using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SelreRa.Core.DCP;

namespace SelreRa.Avalonia.Common.Telemetry;

/// <summary>
/// What the machine is and how it is doing, for the session log's header and the playback health line: its
/// identity, its state now, its thermal level, low-power mode and what kind of storage a file sits on. What this
/// system does not tell reads as unknown.
/// </summary>
public static class SystemProbe
{
    /// <summary>The machine in a few lines: system, runtime, processor, memory.</summary>
    public static IEnumerable<string> Identity()
    {
        yield return "os: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")";
        yield return "runtime: " + RuntimeInformation.FrameworkDescription + " (" + RuntimeInformation.ProcessArchitecture + ")";
        yield return "cpu: " + Environment.ProcessorCount + " logical processors";
        var mem = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        if (mem > 0) yield return "memory: " + (mem / (1024.0 * 1024 * 1024)).ToString("0.#") + " GB";
    }

    /// <summary>One line of how the machine stands now.</summary>
    public static string State()
    {
        var gc = GC.GetGCMemoryInfo();
        var parts = new List<string>
        {
            "managed heap " + (GC.GetTotalMemory(false) / (1024 * 1024)) + " MB",
            "memory load " + (gc.TotalAvailableMemoryBytes > 0 ? (100.0 * gc.MemoryLoadBytes / gc.TotalAvailableMemoryBytes).ToString("0") + " %" : "unknown"),
        };
        var thermal = Thermal();
        if (thermal != ThermalLevel.Unknown) parts.Add("thermal " + thermal);
        if (LowPower()) parts.Add("low power");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// The thermal level from the hottest sensor against its own trip points (Linux thermal zones): under the
    /// first passive trip nominal, then fair, serious at the hot trip, critical at the critical one.
    /// </summary>
    public static ThermalLevel Thermal()
    {
        try
        {
            const string root = "/sys/class/thermal";
            if (!Directory.Exists(root)) return ThermalLevel.Unknown;
            var level = ThermalLevel.Unknown;
            foreach (var zone in Directory.EnumerateDirectories(root, "thermal_zone*"))
            {
                if (!TryReadLong(Path.Combine(zone, "temp"), out long temp)) continue;
                var l = ThermalLevel.Nominal;
                for (int i = 0; i < 16; i++)
                {
                    string typeFile = Path.Combine(zone, $"trip_point_{i}_type");
                    if (!File.Exists(typeFile)) break;
                    if (!TryReadLong(Path.Combine(zone, $"trip_point_{i}_temp"), out long trip) || trip <= 0 || temp < trip) continue;
                    var t = File.ReadAllText(typeFile).Trim() switch
                    {
                        "critical" => ThermalLevel.Critical,
                        "hot" => ThermalLevel.Serious,
                        _ => ThermalLevel.Fair,
                    };
                    if (t > l) l = t;
                }
                if (l > level) level = l;
            }
            return level;
        }
        catch (Exception) { return ThermalLevel.Unknown; }
    }

    /// <summary>Whether the system runs in a power-saving profile (the platform profile says low-power).</summary>
    public static bool LowPower()
    {
        try
        {
            const string profile = "/sys/firmware/acpi/platform_profile";
            return File.Exists(profile) && File.ReadAllText(profile).Trim() is "low-power" or "quiet";
        }
        catch (Exception) { return false; }
    }

    /// <summary>The kind of storage <paramref name="path"/> sits on, its file system and its mount point.</summary>
    public static (StorageKind Kind, string FileSystem, string Where) Storage(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            var drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
            if (drive is null) return (StorageKind.Unknown, "", "");
            string fs = drive.DriveFormat;
            var kind = drive.DriveType switch
            {
                DriveType.Network => StorageKind.Network,
                DriveType.Removable => StorageKind.External,
                DriveType.Fixed or DriveType.Ram => StorageKind.Local,
                _ => fs is "nfs" or "nfs4" or "cifs" or "smb3" or "smbfs" or "fuse.sshfs" ? StorageKind.Network : StorageKind.Unknown,
            };
            return (kind, fs, drive.RootDirectory.FullName);
        }
        catch (Exception) { return (StorageKind.Unknown, "", ""); }
    }

    private static bool TryReadLong(string file, out long value)
    {
        value = 0;
        try { return File.Exists(file) && long.TryParse(File.ReadAllText(file).Trim(), out value); }
        catch (Exception) { return false; }
    }
}
