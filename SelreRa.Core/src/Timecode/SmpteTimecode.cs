namespace SelreRa.Core.Timecode;

/// <summary>
/// SMPTE timecode string conversions. <see cref="FromSeconds"/> and
/// <see cref="FromTicks"/> give non-drop-frame output at the nominal frame base
/// (23.976 → 24, 29.97 → 30); <see cref="FromTimeSpan"/>,
/// <see cref="TicksToMs"/>, <see cref="TicksToSeconds"/> and
/// <see cref="FormatDuration"/> round out the family.
/// </summary>
public static class SmpteTimecode
{
    /// <summary>Format a number of seconds as hh:mm:ss:ff.</summary>
    public static string FromSeconds(double seconds, double fps)
    {
        if (seconds < 0) seconds = 0;
        if (fps <= 0 || double.IsNaN(fps)) fps = 24;
        // Fractional rates are counted at the rounded base: 29.97 fps becomes 30 frames per second
        // of label, with no drop-frame correction.
        int frBase = (int)Math.Round(fps);
        if (frBase <= 0) frBase = 1;

        // Frames are computed from the true rate: 1 s at 29.97 gives 30 frames, which prints as
        // 00:00:01:00.
        int totalFrames = (int)Math.Round(seconds * fps);
        int frames = totalFrames % frBase;
        int s = (totalFrames / frBase) % 60;
        int min = (totalFrames / frBase / 60) % 60;
        int h = totalFrames / frBase / 3600;
        return $"{h:D2}:{min:D2}:{s:D2}:{frames:D2}";
    }

    /// <summary>Format a 100ns .NET tick count as hh:mm:ss:ff.</summary>
    public static string FromTicks(long ticks100ns, double fps)
        => FromSeconds(ticks100ns / 10_000_000.0, fps);

    /// <summary>Format a <see cref="TimeSpan"/> as hh:mm:ss:ff.</summary>
    public static string FromTimeSpan(TimeSpan ts, double fps)
        => FromSeconds(ts.TotalSeconds, fps);

    /// <summary>Convert a 100ns .NET tick count to milliseconds.</summary>
    public static double TicksToMs(long ticks100ns)
        => ticks100ns / 10000.0;

    /// <summary>Convert a 100ns .NET tick count to seconds.</summary>
    public static double TicksToSeconds(long ticks100ns)
        => ticks100ns / 10_000_000.0;

    /// <summary>Human-readable duration: m:ss under an hour, h:mm:ss otherwise.</summary>
    public static string FormatDuration(double totalSeconds)
    {
        var ts = TimeSpan.FromSeconds(totalSeconds);
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Minutes}:{ts.Seconds:D2}";
    }
}
