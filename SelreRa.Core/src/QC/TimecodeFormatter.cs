using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>Formats a media time in milliseconds as an hh:mm:ss:ff timecode at a frame rate.</summary>
public static class TimecodeFormatter
{
    public static string FromMs(double ms, double fps) => SmpteTimecode.FromSeconds(ms / 1000.0, fps);
}
