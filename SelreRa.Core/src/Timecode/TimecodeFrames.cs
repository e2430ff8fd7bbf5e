using System.Globalization;
using System.Text.RegularExpressions;

namespace SelreRa.Core.Timecode;

/// <summary>
/// Source-timecode math without a TimeSpan round trip: frame counts at an exact
/// nominal base (29.97 → 30) and SMPTE drop-frame accounting, which keeps the
/// straight field count (hh*108000 + mm*1800 + ss*30 + ff at 29.97) on the true
/// timeline by dropping 2 frame numbers each minute except every tenth.
/// </summary>
public static class TimecodeFrames
{
    private static readonly Regex Label = new(
        @"^(\d{1,2}):(\d{2}):(\d{2})([:;.,])(\d{2,3})$",
        RegexOptions.Compiled);

    /// <summary>Frame count for nominal fps — 23.976→24, 29.97→30.</summary>
    public static int Base(double fps) => Math.Max(1, (int)Math.Round(fps));

    /// <summary>Frame numbers skipped per minute by SMPTE drop-frame: 2 per 30 frames of base, 0 when the base is not a multiple of 30.</summary>
    public static int DropPerMinute(int tcBase)
        => tcBase % 30 == 0 ? 2 * (tcBase / 30) : 0;

    public static bool IsDropFrameLabel(string? label)
    {
        var m = Label.Match((label ?? "").Trim());
        // Any separator other than ':' (';', '.' or ',') marks drop-frame, whatever the rate.
        return m.Success && m.Groups[4].Value != ":";
    }

    /// <summary>Parses hh:mm:ss:ff or hh:mm:ss;ff when ff is below the frame base.</summary>
    public static bool TryParse(string? label, double fps, out long frames, out bool dropFrame)
    {
        frames = 0;
        dropFrame = false;
        var m = Label.Match((label ?? "").Trim());
        if (!m.Success)
            return false;

        int h = int.Parse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        int minute = int.Parse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        int second = int.Parse(m.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        int ff = int.Parse(m.Groups[5].Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        int tcBase = Base(fps);
        // A frame number at or above the base is rejected, for example ff=30 at 29.97 fps.
        if (minute >= 60 || second >= 60 || ff >= tcBase)
            return false;

        // A drop separator at a base that is not a multiple of 30 is read as non-drop.
        dropFrame = m.Groups[4].Value != ":" && DropPerMinute(tcBase) > 0;
        frames = ToFrames(h, minute, second, ff, tcBase, dropFrame);
        return true;
    }

    public static long ToFrames(int h, int m, int s, int f, int tcBase, bool dropFrame)
    {
        long totalMin = h * 60L + m;
        long frames = (totalMin * 60 + s) * tcBase + f;
        if (dropFrame && DropPerMinute(tcBase) > 0)
            frames -= DropPerMinute(tcBase) * (totalMin - totalMin / 10);
        return frames;
    }

    /// <summary>
    /// hh:mm:ss:ff for absolute frames at a nominal base. dropFrame restores the
    /// label convention; the 24h wrap keeps a long file on one clock day.
    /// </summary>
    public static string Format(long frames, double fps, bool dropFrame)
    {
        int tcBase = Base(fps);
        long f = frames;
        int drop = dropFrame ? DropPerMinute(tcBase) : 0;
        if (drop > 0 && f >= 0)
        {
            // Each ten-minute block holds 17982 frames at base 30, and each dropped minute holds
            // 1798.
            long perTenMin = 10L * 60 * tcBase - 9 * drop;
            long perMin = 60L * tcBase - drop;
            long tenMins = f / perTenMin;
            long rem = f % perTenMin;
            // Skipped labels are added back so the plain hh:mm:ss:ff split below yields the
            // drop-frame label. For example, frame 1800 becomes 1802, which prints as 00:01:00;02.
            f += 9L * drop * tenMins + (rem > drop ? drop * ((rem - drop) / perMin) : 0);
        }

        // A negative count still gives a frame field between 0 and base − 1; the hours wrap at 24.
        long ff = ((f % tcBase) + tcBase) % tcBase;
        long totalSec = f / tcBase;
        long ss = totalSec % 60;
        long mm = (totalSec / 60) % 60;
        long h = (totalSec / 3600) % 24;
        return string.Create(CultureInfo.InvariantCulture, $"{h:00}:{mm:00}:{ss:00}{(drop > 0 ? ';' : ':')}{ff:00}");
    }
}
