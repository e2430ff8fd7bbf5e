namespace SelreRa.Core.Decut;

/// <summary>
/// Shuttle label for the JKL playback state, returned as string ("▶ 2×" etc.).
/// </summary>
public static class DecutShuttle
{
    /// <summary>
    /// An empty string means no label is shown. That covers stopped playback and plain forward play
    /// at 1× or slower.
    /// </summary>
    public static string Label(bool playing, int speed, bool reverse, bool slow)
    {
        if (!playing) return "";
        string arrow = reverse ? "◀" : "▶";
        // Slow takes priority over speed, so any slow state reads as quarter speed.
        if (slow) return $"{arrow} ¼×";
        if (!reverse && speed <= 1) return "";
        // Speeds below 1 are shown as 1×. This applies in reverse, where a label is still shown.
        return $"{arrow} {Math.Max(1, speed)}×";
    }
}
