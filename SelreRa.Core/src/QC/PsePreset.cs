using System.Collections.Generic;

namespace SelreRa.Core.QC;

/// <summary>
/// One row of the 9-tunable PSE (flicker) preset table. The presets name
/// the spec they follow: BT.1702-3 section 5.2, the W3C Three-Flashes rule,
/// the Ofcom Section 2.12 guidance, and the BT.1702-3 section 2.1 HDR-strict
/// mode. Where a spec variant needs it, a preset retargets a physics value
/// (the contrast threshold) to that spec's environment.
///
/// The 9 layers:
///   - 3 Primary: FlashPct, WindowMs, Cap. Mirror the W3C WCAG 2.3.1 /
///     Ofcom / BT.1702-3 framing: "more than 3 flashes per second".
///   - 6 Advanced: Michelson, Area, Grid, RedMinR, RedRatio, RedFrac.
///     Encode redness, flicker amplitude and flash area details.
/// </summary>
/// <param name="Id">Stable preset key, also the persisted setting value.</param>
/// <param name="Label">Operator-facing display label.</param>
/// <param name="Tip">Tooltip / description string. Quotes the
/// originating spec / section so the operator sees the provenance.</param>
/// <param name="FlashPct">Primary: luma rate threshold as a fraction.
/// 0.10 means the luma delta must exceed 10% of the pre-flash mean.</param>
/// <param name="WindowMs">Primary: rate window width in milliseconds.
/// The shipped presets use 1000 ms (per-second window).</param>
/// <param name="Cap">Primary: maximum transitions per window. The shipped
/// presets use 3.</param>
/// <param name="Michelson">Advanced: Michelson contrast floor
/// (peak - trough) / (peak + trough).</param>
/// <param name="Area">Advanced: flash area threshold, as a fraction of
/// the screen. The shipped presets use 0.25.</param>
/// <param name="Grid">Advanced: spatial region grid (N x N).</param>
/// <param name="RedMinR">Advanced: red threshold on the red channel.</param>
/// <param name="RedRatio">Advanced: red-dominance ratio threshold.
/// Identical across the shipped presets.</param>
/// <param name="RedFrac">Advanced: fraction of a saturated red flash
/// that must exceed the (RedMinR, RedRatio) gate. Identical across the
/// shipped presets.</param>
public sealed record PsePreset(
    string Id,
    string Label,
    string Tip,
    double FlashPct,
    long WindowMs,
    int Cap,
    double Michelson,
    double Area,
    int Grid,
    int RedMinR,
    double RedRatio,
    double RedFrac);

/// <summary>
/// Shipped presets, one per delivery environment.
///
/// Numerics for the four shipped presets:
///   - Default = BT.1702-3 defaults (area 0.25, contrast 0.1).
///   - WCAG    = Default; follows W3C WCAG 2.3.1 Level A.
///   - UkOfcom = Default; follows Ofcom Broadcasting Code section 2.12.
///   - Hdr     = Default + BT.1702-3 HDR contrast threshold 1/17.
/// </summary>
public static class PsePresets
{
    /// <summary>The shipped presets, in display order.</summary>
    public static readonly IReadOnlyList<PsePreset> All = new[]
    {
        new PsePreset(
            Id: "default",
            Label: "Default",
            Tip: "Snap all 9 PSE tunables back to the analyzer's shipped values (3 Primary + 6 Advanced). Calibrated against ITU-R BT.1702-3 section 5.2 + Ofcom Section 2.12 per existing engine comments.",
            FlashPct: 0.10,
            WindowMs: 1000,
            Cap: 3,
            Michelson: 0.1,
            Area: 0.25,
            Grid: 16,
            RedMinR: 128,
            RedRatio: 2.0,
            RedFrac: 0.1),

        // W3C WCAG 2.3.1: "Three Flashes" (Level A, web accessibility):
        // no more than three flashes of any content per one-second
        // period, with red flashes counted separately. Numerically
        // equivalent to the default preset.
        //
        // Pass this preset when the delivery is web-first; pass "Default"
        // when the delivery is broadcast-first.
        new PsePreset(
            Id: "wcag",
            Label: "WCAG 2.3.1",
            Tip: "W3C WCAG 2.3.1 (Level A): web accessibility flash threshold. " +
                 "'No more than three general flashes or three red flashes within any one-second period.' " +
                 "Numerically identical to the BT.1702-3 defaults: the preset records which spec the delivery follows.",
            FlashPct: 0.10,
            WindowMs: 1000,
            Cap: 3,
            Michelson: 0.1,
            Area: 0.25,
            Grid: 16,
            RedMinR: 128,
            RedRatio: 2.0,
            RedFrac: 0.1),

        // Ofcom Broadcasting Code section 2.12 (UK).
        // Numerically equivalent to BT.1702-3 defaults but with the
        // UK broadcast obligation framing.
        new PsePreset(
            Id: "ofcom-uk",
            Label: "Ofcom UK",
            Tip: "Ofcom Broadcasting Code section 2.12: UK broadcast obligation. " +
                 "Numerical thresholds follow the Ofcom guidance (BT.1702-3-aligned). " +
                 "Channel 4 v5.2 section 3.2.1: file delivery PSE testing requires a DPP-approved device.",
            FlashPct: 0.10,
            WindowMs: 1000,
            Cap: 3,
            Michelson: 0.1,
            Area: 0.25,
            Grid: 16,
            RedMinR: 128,
            RedRatio: 2.0,
            RedFrac: 0.1),

        // BT.1702-3 section 2.1 "HDR-strict".
        //
        // The shipped preset is Default plus the BT.1702-3 section 2.1
        // contrast threshold: Hdr = Default values except Michelson
        // drops from 0.1 to 1/17 (~0.0588), a stricter contrast gate.
        new PsePreset(
            Id: "bt1702-hdr-strict",
            Label: "HDR (BT.1702-3)",
            Tip: "ITU-R BT.1702-3 section 2.1 HDR-strict mode: a difference of more than 1/17 Michelson contrast is a potentially harmful flash when the darker image is at least 160 cd/m2. " +
                 "Sets the contrast to 1/17 (about 0.0588), stricter than the default. Choose it by hand for HDR (PQ / HLG) sources.",
            FlashPct: 0.10,
            WindowMs: 1000,
            Cap: 3,
            Michelson: 1.0 / 17.0,
            Area: 0.25,
            Grid: 16,
            RedMinR: 128,
            RedRatio: 2.0,
            RedFrac: 0.1)
    };

    /// <summary>Resolves a preset id to the matching <see cref="PsePreset"/>, or null when unknown.</summary>
    public static PsePreset? ById(string id)
    {
        // A linear scan is enough for four entries; matching is ordinal and case-sensitive, and a
        // null id matches nothing.
        foreach (var p in All)
            if (p.Id == id) return p;
        return null;
    }
}
