using System.Globalization;

namespace SelreRa.Core.TimedText;

/// <summary>
/// Interop &lt;Timecode&gt; parsing, shared by cue timing and fade lengths so both read the same tolerant parse.
///
/// TICKS: the four-field form `hh:mm:ss:ttt` counts 4-ms ticks (0-249); the three-field form takes a decimal
/// seconds value.
/// </summary>
public static class TimedTextTimecode
{
    /// <summary>Length of one Interop timecode tick, in milliseconds.</summary>
    public const int InteropTickMs = 4;

    /// <summary>Parse an SMPTE <c>hh:mm:ss:ff</c> timecode to a TimeSpan using the given frame rate.
    /// Hours and frames must be non-negative, minutes/seconds 0-59; integer frame counts only, drop-frame
    /// ignored. Returns false on any malformed or out-of-range field.</summary>
    public static bool TryParseHmsf(string hmsf, double fps, out TimeSpan ts)
    {
        ts = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(hmsf)) return false;
        if (fps <= 0) return false;
        // Only the four-field form is accepted; a three-field or decimal-seconds spelling returns
        // false here.
        var clockTime = hmsf.Trim().Split(':');
        if (clockTime.Length != 4) return false;
        if (!int.TryParse(clockTime[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var clock)) return false;
        if (!int.TryParse(clockTime[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute)) return false;
        if (!int.TryParse(clockTime[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var second)) return false;
        if (!int.TryParse(clockTime[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var frame)) return false;
        if (clock < 0 || minute < 0 || minute > 59 || second < 0 || second > 59 || frame < 0) return false;
        // The frame count is not bounded by fps, so for example 00:00:01:30 at 25 fps gives 2.2
        // seconds.
        var total = (double)clock * 3600 + minute * 60 + second + frame / fps;
        ts = TimeSpan.FromSeconds(total);
        return true;
    }

    /// <summary>Convenience wrapper returning TimeSpan.Zero when the timecode does not parse.</summary>
    public static TimeSpan ParseHmsfOrZero(string hmsf, double fps) =>
        TryParseHmsf(hmsf, fps, out var ts) ? ts : TimeSpan.Zero;

    /// <summary>Tolerant parse over the Interop spellings: `hh:mm:ss:ttt` with 4-ms ticks and `hh:mm:ss`
    /// with fractional seconds. The minute/second ranges are exactly 0-59 for every shape.</summary>
    public static bool TryParseInterop(string? text, out TimeSpan ts)
    {
        ts = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var inv = CultureInfo.InvariantCulture;
        var parts = text.Trim().Split(':');
        // Three fields take decimal seconds and four fields take ticks; any other field count
        // fails.
        if (parts.Length is < 3 or > 4) return false;
        if (!int.TryParse(parts[0], NumberStyles.Integer, inv, out var hour) || hour < 0) return false;
        if (!int.TryParse(parts[1], NumberStyles.Integer, inv, out var minute) || minute is < 0 or > 59) return false;
        double sec;
        if (parts.Length == 4)
        {
            if (!int.TryParse(parts[2], NumberStyles.Integer, inv, out var whole) || whole is < 0 or > 59) return false;
            // For example 00:00:01:125 gives 1 + 125 × 0.004 = 1.5 seconds; 249 is the last tick
            // below a whole second.
            if (!int.TryParse(parts[3], NumberStyles.Integer, inv, out var fraction) || fraction is < 0 or > 249) return false;
            sec = whole + fraction * (InteropTickMs / 1000d);
        }
        else if (double.TryParse(parts[2], NumberStyles.Float, inv, out var secValue) && secValue is >= 0 and < 60)
            sec = secValue;
        else
            return false;
        ts = TimeSpan.FromSeconds(hour * 3600.0 + minute * 60 + sec);
        return true;
    }

    /// <summary>`Timecode Fade="25"` -> 100 ms: a bare integer counts 4-ms ticks, while a value containing a
    /// colon is read as a full Interop timecode. Anything unparseable or negative gives zero.</summary>
    public static TimeSpan InteropFadeToTimeSpan(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return TimeSpan.Zero;
        var value = text.Trim();
        // A colon switches to the full timecode parse, so "00:00:01:000" gives one second, not a
        // tick count.
        if (value.Contains(':'))
            return TryParseInterop(value, out var t) ? t : TimeSpan.Zero;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks) || ticks < 0)
            return TimeSpan.Zero;
        // For example 25 ticks × 4 ms gives 100 ms.
        return TimeSpan.FromMilliseconds(ticks * (double)InteropTickMs);
    }

    /// <summary>Durations authored in frames; converted without applying timecode drop-frame labelling.</summary>
    public static TimeSpan FramesToTimeSpan(string? frames, double fps)
    {
        if (string.IsNullOrWhiteSpace(frames) || fps <= 0) return TimeSpan.Zero;
        if (!int.TryParse(frames.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) || count < 0)
            return TimeSpan.Zero;
        // For example 48 frames at 24 fps gives 2 seconds; a non-positive fps or a negative count
        // gives zero rather than failing.
        return TimeSpan.FromSeconds(count / fps);
    }
}
