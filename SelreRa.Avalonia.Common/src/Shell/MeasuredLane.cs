using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SelreRa.Core.QC.Lanes;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// One reading while it is still being measured, drawn from the samples the machine
/// has reported so far, so it fills in as the pass computes. Each point keeps the
/// largest value that reached it, so a spike stays visible at the width it is drawn at.
/// For the colour channels the envelope keeps the dimmest and the brightest value alongside
/// the typical reach, so the waveform-style lane can draw the range rather than a single line.
/// </summary>
internal static class MeasuredLane
{
    // The design token each channel is painted with, returned as the token's key.
    private static string Colour(string id) => id switch
    {
        "luma" or "pse_luma" => "Raldenix.Scope.LumaBrush",
        "rgb_r" or "cr"      => "Raldenix.Scope.RedBrush",
        "rgb_g"              => "Raldenix.Scope.GreenBrush",
        "rgb_b" or "cb"      => "Raldenix.Scope.BlueBrush",
        "rgb_clip"           => "Raldenix.Scope.ClipBBrush",
        "brng"               => "Raldenix.Scope.ClipABrush",
        _                    => "Raldenix.AccentBrush",
    };

    /// <summary>
    /// Builds the lane from whatever samples have arrived so far, so it can be called again as the
    /// pass goes on. bitDepthMax scales the zero-to-one colour readings into code values for the
    /// pointer readout only.
    /// </summary>
    public static CurveLane Build(ILaneSource src, double bitDepthMax = 255)
    {
        var lane = new CurveLane
        {
            Height = src.Kind == LaneKind.Colour ? 64 : 44,
            FillOpacity = 0,
        };
        var samples = src.GetSamples();
        var count = src.LaneId == "pse_density";
        lane.LineTokenKey = Colour(src.LaneId);
        lane.BandTokenKey = lane.LineTokenKey;
        // With no samples there is no spacing to measure, so the lane goes back with its hint and
        // no line, band, scale or guides.
        if (samples.Count == 0) { lane.EmptyHint = "Not measured in this run"; return lane; }

        // A "counting" lane (the detected-field density) is a rate, not a share, so its values
        // are shown in its own unit rather than as a zero-to-one level.
        string Label(double v) => count ? FmtCount(v) : Fmt(v);

        // The typical spacing of the measurements and where the work ends. Readings closer
        // together than a slot share that slot.
        var gaps = new List<double>(Math.Min(samples.Count, 512));
        for (int k = 1; k < samples.Count && gaps.Count < 512; k++)
        {
            // Only forward steps count; repeated or out-of-order timestamps would drag the median
            // spacing to zero.
            var g = samples[k].TimeMs - samples[k - 1].TimeMs;
            if (g > 0) gaps.Add(g);
        }
        gaps.Sort();
        // The median of at most 512 gaps, held to at least 1 ms. Gaps of 40, 40 and 41 ms give
        // 0.04 s per slot. With one sample, or all at the same time, it falls back to one frame at
        // 24 per second.
        var stepSeconds = gaps.Count > 0 ? Math.Max(1, gaps[gaps.Count / 2]) / 1000.0 : 1.0 / 24;
        // One slot per step up to the last sample, plus two for rounding, capped at two million. A
        // last sample at 10 s with 40 ms steps gives 250 + 2 = 252 slots.
        var n = (int)Math.Min(2_000_000, Math.Floor(samples[^1].TimeMs / 1000.0 / stepSeconds) + 2);

        var val = new float[n];
        var lo = new float[n];
        var hi = new float[n];
        var seen = new bool[n];
        double peak = 0;
        var band = src.Kind == LaneKind.Colour;
        foreach (var s in samples)
        {
            // Rounds to the nearest slot and clamps, so samples past the cap or at negative times
            // pile into the end slots instead of throwing.
            var i = Math.Clamp((int)Math.Round(s.TimeMs / 1000.0 / stepSeconds), 0, n - 1);
            float v = (float)s.Value;
            // Colour channels carry a range per pass; other lanes draw it flat as the value.
            float lower = band ? (float)s.Min : v;
            float upper = band ? (float)s.Max : v;
            // The first sample in a slot sets all three values; later ones widen them, so a spike
            // inside a slot is never averaged away.
            if (!seen[i]) { val[i] = v; lo[i] = lower; hi[i] = upper; seen[i] = true; }
            else { val[i] = Math.Max(val[i], v); lo[i] = Math.Min(lo[i], lower); hi[i] = Math.Max(hi[i], upper); }
            peak = Math.Max(peak, Math.Max(v, upper));
        }
        // Empty slots become NaN, so the line breaks where nothing has been measured rather than
        // dropping to zero.
        for (int i = 0; i < n; i++) { if (!seen[i]) { val[i] = float.NaN; lo[i] = float.NaN; hi[i] = float.NaN; } }
        lane.SetLine(val, stepSeconds);
        if (band) lane.SetBand(lo, hi, stepSeconds);

        var limit = src.LegalMax;
        var floor = src.LegalMin;
        if (band)
        {
            // A colour channel is a share of full scale, so it always reads zero to the top.
            lane.Min = 0; lane.Max = 1;
        }
        else
        {
            // Counting and index-difference lanes are unbounded, so the scale has to reach past the
            // limit (or the work so far, whichever is higher); otherwise the limit line falls off
            // the graph and the reading is flattened against it.
            double scaleCap = Math.Max(Math.Max(peak * 1.15, (limit ?? 0) * 1.5), 0.02);
            // Worked example: peak 0.3 with limit 0.5 gives max(0.345, 0.75, 0.02) = 0.75. The
            // 0.02 floor keeps an all-zero lane from having zero height.
            lane.Min = 0; lane.Max = scaleCap;
            lane.TopLabel = src.Title + "  scale 0 to " + Label(scaleCap);
            if (limit is { } over) lane.Over = over;
        }

        var guides = new List<CurveGuide>();
        // The floor's tag is left off on colour channels.
        if (floor is { } lowGuide) guides.Add(new CurveGuide(lowGuide, "Raldenix.Overlay.White40Brush", true, band ? string.Empty : Label(lowGuide)));
        if (limit is { } line) guides.Add(new CurveGuide(line, "Raldenix.Overlay.White40Brush", true, Label(line)));
        lane.Guides = guides;
        lane.HoverText = t =>
        {
            // Floors where the build rounds, so a pointer in the later half of a slot reads the
            // slot after the one the sample landed in.
            var at = (int)Math.Floor(t / stepSeconds);
            // Outside the lane or over an empty slot there is no readout.
            if (at < 0 || at >= n || !seen[at]) return null;
            var name = src.Title + "  " + LaneText.Clock(t);
            return band ? $"{name}\nlowest {lo[at] * bitDepthMax:0}  typical {val[at] * bitDepthMax:0}  highest {hi[at] * bitDepthMax:0}  (of {bitDepthMax:0})" :
                $"{name}\n{Label(val[at])}{(limit is { } cap ? (val[at] > cap ? "  over the " + Label(cap) + " threshold" : "  under the " + Label(cap) + " threshold") : "")}";
        };

        return lane;
    }

    // How a count reads: small ones with a rounded fraction, larger ones whole, tagged as a rate.
    private static string FmtCount(double v) => v.ToString(v >= 10 ? "0" : "0.##", CultureInfo.InvariantCulture) + "/s";

    // How a measured value reads: a whole number for a big count, a rounded fraction for a small one,
    // and a percentage below one.
    private static string Fmt(double v) => v >= 10 ? v.ToString("0", CultureInfo.InvariantCulture)
                                         : v >= 1  ? v.ToString("0.#", CultureInfo.InvariantCulture)
                                         : (v * 100).ToString("0.#", CultureInfo.InvariantCulture) + " %";
}
