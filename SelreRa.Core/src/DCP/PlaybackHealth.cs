namespace SelreRa.Core.DCP;

using System;
using System.Collections.Generic;

/// <summary>
/// What the playback machinery says about one run, and what the user hears about it.
/// <para>
/// The raw counters live in the trace file; <see cref="TraceSummary"/> is what they mean
/// together. Decoding capacity only counts toward a verdict when the run was really under
/// pressure; on an idle run it says nothing about whether playback keeps up.
/// </para>
/// </summary>
public sealed record PlaybackHealthReport(
    PlaybackHealthKind Kind,
    string Headline,
    IReadOnlyList<string> Causes,
    IReadOnlyList<string> Advice)
{
    public bool CantKeepUp => Kind == PlaybackHealthKind.CantKeepUp;

    /// <summary>The lines the diagnostics window shows, headline first.</summary>
    public IReadOnlyList<string> Lines()
    {
        var lines = new List<string> { Headline };
        foreach (var cause in Causes) lines.Add("cause: " + cause);
        foreach (var advice in Advice) lines.Add("try: " + advice);
        return lines;
    }
}

/// <summary>The circumstances of one playback run: target rate, storage, heat, power and buffer setting.</summary>
public sealed record PlaybackConditions(
    double TargetFps,
    StorageKind Storage = StorageKind.Unknown,
    string? FileSystem = null,
    ThermalLevel Thermal = ThermalLevel.Unknown,
    bool LowPower = false,
    bool BufferIsAuto = true,
    int BufferFrames = 0,
    int AutoBufferFrames = 0);

public static class PlaybackHealth
{
    /// <summary>Decoding capacity below this multiple of the target rate leaves little room to spare.</summary>
    public const double Headroom = 1.15;

    /// <summary>Two percent of shown frames late already reads as a stutter to a person watching.</summary>
    public const double LateShare = 0.02;

    /// <summary>
    /// A run shorter than this many seconds does not claim the machine keeps up; it reports
    /// not enough data instead. Trouble is still reported at once.
    /// </summary>
    public const int MinSecondsToClaimKeepsUp = 3;

    /// <summary>
    /// Where the package is, from the drive's file system name, whether it reads as a
    /// network drive, and its mount point.
    /// </summary>
    public static StorageKind Classify(string? fileSystem, bool isNetworkDrive, string? mountPoint)
    {
        string fs = (fileSystem ?? "").Trim().ToLowerInvariant();
        if (isNetworkDrive || fs is "smbfs" or "afpfs" or "nfs" or "ftp" or "webdav" or "cifs" or "osxfuse" or "macfuse")
            return StorageKind.Network;
        // The network check runs first, so a network drive with no name or mount still classifies
        // as Network.
        if (fs.Length == 0 && string.IsNullOrEmpty(mountPoint)) return StorageKind.Unknown;
        string mount = (mountPoint ?? "").TrimEnd('/');
        // Any path under /Volumes/ counts as external. Everything else with a name or a mount
        // counts as local.
        return mount.StartsWith("/Volumes/", StringComparison.Ordinal) ? StorageKind.External : StorageKind.Local;
    }

    public static string Describe(StorageKind k, string? fileSystem) => k switch
    {
        StorageKind.Network => "a network drive" + Fs(fileSystem),
        StorageKind.External => "an external drive" + Fs(fileSystem),
        StorageKind.Local => "this Mac's drive" + Fs(fileSystem),
        _ => "an unknown drive",
    };

    private static string Fs(string? fs) => string.IsNullOrWhiteSpace(fs) ? "" : $" ({fs})";

    public static string Describe(ThermalLevel t) => t switch
    {
        ThermalLevel.Nominal => "normal",
        ThermalLevel.Fair => "warm",
        ThermalLevel.Serious => "hot (macOS is slowing the Mac down)",
        ThermalLevel.Critical => "very hot (macOS is slowing the Mac down hard)",
        _ => "unknown",
    };

    /// <summary>
    /// The verdict for one run. <see cref="PlaybackHealthKind.NotEnoughData"/> when the run was
    /// too short or too little was decoded.
    /// </summary>
    public static PlaybackHealthReport Assess(TraceSummary s, PlaybackConditions c)
    {
        double fps = c.TargetFps > 0 ? c.TargetFps : 24.0;
        double framePeriodMs = 1000.0 / fps;
        string target = Num(fps, "0.###");
        // Less than a second shown, or too few frames decoded: nothing to judge yet.
        if (s.Shown < (int)Math.Ceiling(fps) || s.Decoded < 10)
            return new PlaybackHealthReport(PlaybackHealthKind.NotEnoughData,
                "Not enough playback to judge yet.", Array.Empty<string>(), Array.Empty<string>());

        var causes = new List<string>();
        var advice = new List<string>();
        bool cantKeepUp = false;
        bool reasons = false;

        // Decoding capacity only counts when the run was under pressure.
        double reserve = s.UnderPressure ? s.CapacityFps / fps : double.PositiveInfinity;
        if (s.CapacityFps > 0 && reserve < 1.0)
        {
            cantKeepUp = true;
            causes.Add("Decoding runs at " + Num(s.CapacityFps, "0.#") + " fps, slower than the "
                + target + " fps the picture needs.");
        }
        else if (s.CapacityFps > 0 && reserve < Headroom)
        {
            reasons = true;
            causes.Add("Decoding has little room to spare: "
                + Num(s.CapacityFps, "0.#") + " fps for a " + target + " fps picture.");
        }

        // A read counts as slow when it averages over half a frame, or when any single read passes
        // three frames. At 24 fps that is about 21 ms on average or 125 ms at the slowest.
        bool diskSlow = s.ReadAvgMs > framePeriodMs * 0.5 || s.ReadMaxMs > framePeriodMs * 3.0;
        if (diskSlow)
        {
            // Not a verdict by itself: the buffer absorbs slow reads.
            reasons = true;
            causes.Add("Reading frames from " + Describe(c.Storage, c.FileSystem)
                + " is slow: " + Num(s.ReadAvgMs, "0") + " ms on average, the slowest "
                + Num(s.ReadMaxMs, "0") + " ms (a frame lasts " + Num(framePeriodMs, "0") + " ms).");
        }
        else if (c.Storage == StorageKind.Network && s.Dry > 0)
        {
            reasons = true;
            causes.Add("The package is on " + Describe(c.Storage, c.FileSystem)
                + ", and the buffer ran dry " + Times(s.Dry) + ".");
        }

        if (c.Thermal >= ThermalLevel.Serious)
        {
            reasons = true;
            causes.Add("The Mac is " + Describe(c.Thermal) + ".");
        }
        if (c.LowPower)
        {
            reasons = true;
            causes.Add("Low Power Mode is on, which slows the processor.");
        }

        // Too many late frames is a verdict of its own, whatever the buffer did.
        if (s.Shown > 0 && (double)s.Late / s.Shown > LateShare) cantKeepUp = true;
        // Only fires when nothing else explained the dry buffer, so this cause never sits beside
        // another one.
        if (s.Dry > 0 && causes.Count == 0)
        {
            reasons = true;
            causes.Add("The buffer ran dry " + Times(s.Dry) + " although decoding keeps up on average.");
        }
        // Late frames show no matter where the time went, so any late frame counts,
        // even with no cause found above.
        if (s.Late > 0 && !cantKeepUp) reasons = true;

        // The reserve test is only true under pressure, because otherwise reserve is infinite.
        if (cantKeepUp || s.CapacityFps > 0 && reserve < Headroom)
            advice.Add("Play this package as PROXY, an alternate that plays the whole picture smoothly (Make Proxy here, or Tools > Proxies).");
        if (diskSlow || (c.Storage == StorageKind.Network && s.Dry > 0))
            advice.Add("Copy the package to this Mac's drive or a fast local SSD, or play its PROXY.");
        if (!c.BufferIsAuto && c.AutoBufferFrames > c.BufferFrames && s.Dry > 0)
            advice.Add("Set the playback buffer to Auto (the gear > Playback buffer): Auto holds "
                + c.AutoBufferFrames + " frames on this Mac, the current setting " + c.BufferFrames + ".");
        if (c.Thermal >= ThermalLevel.Serious)
            advice.Add("Let the Mac cool down: close other heavy apps and keep the vents clear.");
        if (c.LowPower)
            advice.Add("Turn off Low Power Mode (System Settings > Battery), and keep the Mac plugged in.");
        // The fallback advice comes only when no specific advice applied, so a verdict with
        // trouble never comes without advice.
        if ((cantKeepUp || reasons) && advice.Count == 0)
            advice.Add("Lower RES to 1/2 for preview, or play as PROXY.");

        PlaybackHealthKind kind = cantKeepUp ? PlaybackHealthKind.CantKeepUp
                                 : reasons ? PlaybackHealthKind.Marginal
                                 : PlaybackHealthKind.KeepsUp;
        // A short run says "not enough data" rather than "this Mac keeps up". Trouble shows immediately.
        if (kind == PlaybackHealthKind.KeepsUp && s.Shown < (int)Math.Ceiling(fps) * MinSecondsToClaimKeepsUp)
            return new PlaybackHealthReport(PlaybackHealthKind.NotEnoughData,
                "Not enough playback to judge yet: no problem seen so far.",
                Array.Empty<string>(), Array.Empty<string>());
        string headline = kind switch
        {
            PlaybackHealthKind.CantKeepUp =>
                "Playback can't keep up on this Mac: " + Num(s.ShownFps, "0.#") + " of " + target
                + " fps shown" + (s.Late > 0 ? ", " + Plural(s.Late, "late frame") : "") + ".",
            PlaybackHealthKind.Marginal =>
                "Playback is close to its limit on this Mac: " + Num(s.ShownFps, "0.#") + " of " + target
                + " fps shown" + (s.Late > 0 ? ", " + Plural(s.Late, "late frame") : "") + ".",
            _ => "This Mac keeps up: " + Num(s.ShownFps, "0.#") + " of " + target + " fps shown"
                + (s.Depth > 0 ? ", the buffer never below " + s.BufferMin + " of " + s.Depth + " frames." : "."),
        };
        return new PlaybackHealthReport(kind, headline, causes, advice);
    }

    private static string Num(double v, string fmt = "0.#") => v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
    private static string Times(int n) => n switch { 1 => "once", 2 => "twice", _ => n + " times" };
    private static string Plural(int n, string one) => n + " " + one + (n == 1 ? "" : "s");
}
