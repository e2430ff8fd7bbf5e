namespace SelreRa.Core.Library;

/// <summary>A sampling position: its id, its kind and its nominal source time in microseconds.</summary>
public sealed record SignatureSlot(int Slot, SlotKind Kind, long NominalUs);

/// <summary>
/// The versioned sampling policy. A file's plan is a function of its duration and nothing else.
/// </summary>
public static class SamplingPlan
{
    /// <summary>
    /// Slot ids are tied to this plan; changing the plan means changing the version so old and new
    /// signatures are not compared.
    /// </summary>
    public const int ExtractorVersion = 1;

    private static readonly int[] AbsSeconds = [2, 10, 30, 60, 120, 300];
    private static readonly int[] FracPct = [25, 50, 75];
    public const double ShortClipSeconds = 20; // absolute slots are not sampled on a clip shorter than this
    private static readonly int[] ShortFracPct = [10, 25, 40, 50, 60, 75, 90];

    /// <summary>
    /// Absolute slot ids are their seconds, and fractional ids start at 1000, so the two ranges
    /// stay apart while absolute positions stay below 1000.
    /// </summary>
    public static int AbsSlotId(int seconds) => seconds;
    public static int FracSlotId(int percent) => 1000 + percent;

    /// <summary>
    /// The full plan for a file. <paramref name="durationSeconds"/> is the container's duration; on a file
    /// that reports none, the plan is empty.
    /// </summary>
    public static IReadOnlyList<SignatureSlot> Tier1(double durationSeconds)
    {
        var slots = new List<SignatureSlot>();
        // A zero or negative duration gives an empty plan, so the file never takes part in
        // retrieval.
        if (durationSeconds <= 0) return slots;
        if (durationSeconds >= ShortClipSeconds)
            foreach (var s in AbsSeconds)
                if (s < durationSeconds - 0.5) slots.Add(new(AbsSlotId(s), SlotKind.Abs, s * 1_000_000L));
        // A clip under 20 s has no absolute slots, so it gets seven fractional positions instead
        // of three.
        var frac = durationSeconds < ShortClipSeconds ? ShortFracPct : FracPct;
        foreach (var pct in frac)
            slots.Add(new(FracSlotId(pct), SlotKind.Frac, (long)Math.Round(durationSeconds * pct / 100.0 * 1_000_000)));
        return slots;
    }

    /// <summary>Every other slot of a plan, starting with the first.</summary>
    public static IReadOnlyList<SignatureSlot> Halved(IReadOnlyList<SignatureSlot> plan) => plan.Where((_, i) => i % 2 == 0).ToList();
}
