using SelreRa.Core.Telemetry;

namespace SelreRa.Core.Scopes;

/// <summary>
/// The plain-English readout beside a scope. <see cref="Build"/> turns one frame's numbers into telemetry groups the UI
/// renders with its single renderer: Level (where the picture sits), Channel clipping, Chroma, and — when the chromaticity
/// is in hand — Gamut, the share of the picture outside each of the three gamuts. This sees the picture AS SHOWN (full-range RGB);
/// the pre-conversion measurement that tells the truth about the file is planned, and the row says that.
/// </summary>
public static class ScopeReadout
{
    /// <summary>
    /// Formats with the invariant culture so the decimal separator is always a point, whatever the
    /// machine's locale.
    /// </summary>
    private static string F(double x, string f) => x.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

    // A single channel at its maximum is legal in saturated color, so only a LARGE share is worth noticing. For pure black,
    // pure white and out-of-gamut color, a trace already warns and a whole percent is bad.
    private static TelemetryVariant ChannelShare(double pct) => pct >= 5 ? TelemetryVariant.Warn : TelemetryVariant.Neutral;
    /// <summary>
    /// Thresholds are in percent, not fractions: 0.01 means one pixel in ten thousand already
    /// warns, and 1 or more is bad.
    /// </summary>
    private static TelemetryVariant Share(double pct) =>
        pct >= 1 ? TelemetryVariant.Bad : pct >= 0.01 ? TelemetryVariant.Warn : TelemetryVariant.Neutral;

    public static IReadOnlyList<TelemetryGroup> Build(ScopeFrame? frame)
    {
        // Zero samples is treated the same as no frame, so the percentages and extremes below are
        // never read from an empty measurement.
        if (frame is null || frame.Stats.Samples == 0)
            return new[] { new TelemetryGroup("Scope", new[] { new TelemetryRow("Picture", "none", TelemetryKind.Flag, TelemetryVariant.Neutral, "Load a clip to see its levels.") }) };

        var s = frame.Stats;
        var interp = frame.Interpretation;

        // Numbers stay in the picture's own 10-bit code values: the axes use the same yardstick regardless of bit depth, so the
        // readout agrees with the graticule instead of quoting a hidden 8-bit scale.
        string Code(double level) => F(interp.Code10(level), "0");

        TelemetryRow Out(ScopeGamut g)
        {
            // Chromaticity is non-null here only because Out is called after the null check below;
            // calling it earlier would dereference null.
            var pct = ScopeGamuts.PercentOutside(frame.Chromaticity!, 512, g);
            return new TelemetryRow("Outside " + g.Name, $"{F(pct, "0.00")} %", TelemetryKind.Number, Share(pct),
                "Pixels whose chromaticity falls outside the " + g.Name + " triangle, reading the picture as shown with BT.709 primaries. Color a display cannot show is already clipped, so a picture shown in 709 reads inside 709 by construction; the pre-conversion measurement (planned) tells the truth about the file.");
        }

        // Group order is fixed: Level, Channel clipping, Chroma, then Gamut when present.
        var levels = new TelemetryGroup("Level (this frame)", new[]
        {
            new TelemetryRow("Reading", interp.Label, TelemetryKind.Text, TelemetryVariant.Neutral,
                "How the picture is read: the luma matrix and the code range. The axis labels are 10-bit codes of this reading. The scope sees the picture as it is shown (already decoded to full-range RGB), so levels below black or above white that the decoder clipped cannot appear."),
            new TelemetryRow("Luma min", Code(s.YMin), TelemetryKind.Number, TelemetryVariant.Neutral, "The darkest luma in the picture, as a 10-bit code."),
            new TelemetryRow("Luma avg", Code(s.YAvg), TelemetryKind.Number, TelemetryVariant.Neutral, "The average luma, as a 10-bit code."),
            new TelemetryRow("Luma max", Code(s.YMax), TelemetryKind.Number, TelemetryVariant.Neutral, "The brightest luma in the picture, as a 10-bit code."),
            new TelemetryRow("At floor", $"{F(s.PctFloor, "0.00")} %", TelemetryKind.Number, Share(s.PctFloor), "Pixels that are pure black in all three channels. Some black is normal; a large share can mean crushed shadows."),
            new TelemetryRow("At ceiling", $"{F(s.PctCeiling, "0.00")} %", TelemetryKind.Number, Share(s.PctCeiling), "Pixels that are pure white in all three channels: blown highlights if more than a trace."),
        });

        var clip = new TelemetryGroup("Channel clipping (this frame)", new[]
        {
            new TelemetryRow("Red at 255", $"{F(s.PctRedClipped, "0.00")} %", TelemetryKind.Number, ChannelShare(s.PctRedClipped), "Pixels whose red channel is at its maximum. A pure red is legal, so this only warns when a large share of the picture is like that."),
            new TelemetryRow("Green at 255", $"{F(s.PctGreenClipped, "0.00")} %", TelemetryKind.Number, ChannelShare(s.PctGreenClipped), "Pixels whose green channel is at its maximum. Legal in saturated color; it only warns for a large share."),
            new TelemetryRow("Blue at 255", $"{F(s.PctBlueClipped, "0.00")} %", TelemetryKind.Number, ChannelShare(s.PctBlueClipped), "Pixels whose blue channel is at its maximum. Legal in saturated color; it only warns for a large share."),
        });

        // Cb and Cr are centered on zero, so adding 0.5 maps neutral to 50 %; for example CbMin of
        // -0.2 reads as 30 %.
        var chroma = new TelemetryGroup("Chroma (this frame)", new[]
        {
            new TelemetryRow("Max saturation", $"{F(s.MaxSaturation * 100, "0")} %",
                TelemetryKind.Number, s.MaxSaturation > 0.95 ? TelemetryVariant.Warn : TelemetryVariant.Neutral,
                "How far the most colorful pixel sits from the center of the vectorscope; 100 % is the edge."),
            new TelemetryRow("Cb range", $"{F((s.CbMin + 0.5) * 100, "0")} to {F((s.CbMax + 0.5) * 100, "0")} %", TelemetryKind.Text, TelemetryVariant.Neutral, "The spread of blue-difference across the picture, 50 % being neutral."),
            new TelemetryRow("Cr range", $"{F((s.CrMin + 0.5) * 100, "0")} to {F((s.CrMax + 0.5) * 100, "0")} %", TelemetryKind.Text, TelemetryVariant.Neutral, "The spread of red-difference across the picture, 50 % being neutral."),
        });

        // Without chromaticity the Gamut group is left out entirely rather than shown empty, so
        // callers get three groups instead of four.
        if (frame.Chromaticity is null) return new[] { levels, clip, chroma };

        // Each gamut is graded on its own, so a picture can be bad against 709 and neutral against
        // 2020.
        var gamut = new TelemetryGroup("Gamut (this frame)", new[]
        {
            Out(ScopeGamuts.Rec709),
            Out(ScopeGamuts.P3D65),
            Out(ScopeGamuts.Rec2020),
        });
        return new[] { levels, clip, chroma, gamut };
    }
}
