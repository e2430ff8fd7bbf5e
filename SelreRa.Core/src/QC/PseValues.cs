/*
 * Carries the nine PSE knobs and a preset id as one record, read from a live tuning or a named
 * preset. Record equality compares every member, PresetId included.
 */
namespace SelreRa.Core.QC;

/// <summary>
/// The PSE values a delivery preset sets, as one value.
/// </summary>
public sealed record PseValues(double FlashPct, long WindowMs, int Cap, double Michelson, double Area,
    int Grid, int RedMinR, double RedRatio, double RedFrac, string? PresetId)
{
    public static PseValues Of(PseTuning t) => new(t.FlashPct, t.WindowMs, t.Cap, t.Michelson, t.Area,
        t.Grid, t.RedMinR, t.RedRatio, t.RedFrac, t.PresetId);

    public static PseValues Of(PsePreset p) => new(p.FlashPct, p.WindowMs, p.Cap, p.Michelson, p.Area,
        p.Grid, p.RedMinR, p.RedRatio, p.RedFrac, p.Id);

    /// <summary>
    /// Returns a copy of t with these ten members replaced. Its other members carry over.
    /// </summary>
    public PseTuning ApplyTo(PseTuning t) => t with
    {
        FlashPct = FlashPct, WindowMs = WindowMs, Cap = Cap, Michelson = Michelson, Area = Area,
        Grid = Grid, RedMinR = RedMinR, RedRatio = RedRatio, RedFrac = RedFrac, PresetId = PresetId,
    };
}
