/*
 * Holds a fixed table of loudness standards and grades an AudioAnalysis against one of them,
 * returning a LoudnessVerdict. Judge resolves the id to a standard, falling back to the content
 * kind through LeqMLimits when the id matches nothing. Leq(m) standards and the unresolved case go
 * to JudgeLeqM, where LeqMLimits supplies the state, limit and tip. The rest go to JudgeBs1770,
 * which checks integrated loudness, maximum short-term loudness and true peak against their
 * tolerances. Any id that matches no entry in All, "auto" included, counts as Auto and puts an
 * Auto prefix on the verdict subject.
 */
namespace SelreRa.Core.Audio;

public static class LoudnessStandards
{
    /// <summary>
    /// No entry in All has this id, so ById returns null for it and IsAuto reports it as Auto.
    /// </summary>
    public const string AutoId = "auto";

    /// <summary>
    /// The match is on Id and ignores case, so "R128" finds R128; when nothing matches, the result
    /// is null.
    /// </summary>
    public static LoudnessStandard? ById(string id) =>
        All.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A known id wins outright. Otherwise the content kind picks Tasa or Sawa when LeqMLimits.For
    /// returns their limit, and gives null for any other kind.
    /// </summary>
    public static LoudnessStandard? Resolve(string id, string contentKind)
    {
        var fixedOne = ById(id);
        if (fixedOne is not null) return fixedOne;

        var limit = LeqMLimits.For(contentKind);
        return limit == LeqMLimits.Tasa ? Tasa
             : limit == LeqMLimits.Sawa ? Sawa
             : null;
    }

    /// <summary>
    /// "Auto" defers the call to the material. It is its own setting rather than one entry
    /// among the standards, and the callers that care say so on every verdict.
    /// </summary>
    public static bool IsAuto(string id) => ById(id) is null;

    /// <summary>
    /// The prefix follows the id, not the resolved standard, so an unknown id that resolves to Tasa
    /// by content kind still reads "Auto  ·  ". A null standard takes the Leq(m) branch, so std! on
    /// the other branch only ever sees a non-null standard whose measure is not Leq(m).
    /// </summary>
    public static LoudnessVerdict Judge(AudioAnalysis? a, string id, string contentKind)
    {
        var std = Resolve(id, contentKind);
        var prefix = IsAuto(id) ? "Auto  ·  " : "";

        return std is null or { Measure: LoudnessMeasure.LeqM }
            ? JudgeLeqM(a, std, contentKind, prefix)
            : JudgeBs1770(a, std!, prefix);
    }

    private static LoudnessVerdict JudgeLeqM(AudioAnalysis? a, LoudnessStandard? std, string contentKind, string prefix)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // This maps the standard back to the content kind LeqMLimits.Judge expects: Tasa's limit
        // becomes "trailer" and Sawa's becomes "advertisement". With any other standard, the
        // caller's contentKind passes through, and null becomes empty.
        var c = std?.LeqM == LeqMLimits.Tasa ? "trailer"
              : std?.LeqM == LeqMLimits.Sawa ? "advertisement"
              : contentKind ?? "";
        // LeqMLimits.Judge decides the state, limit and tip, and this method only formats them. A
        // null analysis returns "not available" below before any field of a is read.
        var raw = LeqMLimits.Judge(a, c);
        var state = raw.State;
        var verdict = state switch { LeqMVerdictState.Pass => "PASS", LeqMVerdictState.Fail => "FAIL", LeqMVerdictState.Informative => "REFERENCE", _ => "N/A" };
        if (a is null)
            return new LoudnessVerdict(raw.State, verdict, "Leq(m) not available", null, prefix + "Leq(m)", raw.Tip, std);

        var measured    = a.HasLeqM ? a.LeqM.ToString("F1", inv) + " dB Leq(m)" : "Leq(m) n/a";
        var limit = raw.Limit;
        // When there is a limit and a Pass or Fail state, delta compares the rounded Leq(m) with
        // MaxDb. If RoundForVerdict returns 86 against a limit of 85, the detail reads "1 dB
        // over"; a delta of exactly 0 reads "at the limit".
        if (limit is not null && (state is LeqMVerdictState.Pass or LeqMVerdictState.Fail))
        {
            var delta = LeqMLimits.RoundForVerdict(a.LeqM) - limit.MaxDb;
            var detail = delta != 0
                ? $"{Math.Abs(delta).ToString("F0", inv)} dB {(delta < 0 ? "under" : "over")}"
                : $"at the limit (rounds to {limit.MaxDb.ToString("F0", inv)})";
            return new LoudnessVerdict(raw.State, verdict,
                $"{measured}  ·  limit {limit.MaxDb.ToString("F0", inv)} dB", detail,
                prefix + $"Leq(m)  ·  {limit.Body}  ·  {limit.Applies}", raw.Tip, std);
        }

        // A limit without a Pass or Fail state means the verdict was withheld, and the subject
        // asks for the channels to be labelled.
        if (limit is not null)
            return new LoudnessVerdict(raw.State, verdict, $"{measured}  ·  verdict withheld", null,
                prefix + $"Leq(m)  ·  {limit.Body}  ·  unlabeled channels — label to judge", raw.Tip, std);

        // With no limit the figure is only informational, and Leq(m10) is appended only when the
        // analysis reports it.
        var note = a.HasLeqM ? $"{measured}  ·  no mandated limit" : "Leq(m) not available";
        if (a.HasLeqM10)
            note += $"  ·  Leq(m10) {a.LeqM10Max.ToString("F1", inv)} dB";
        return new LoudnessVerdict(raw.State, verdict, note, null,
            prefix + $"Leq(m)  ·  ISO 21727 / TASA — informational ({LeqMLimits.NoLimitFor(c)})", raw.Tip, std);
    }

    /// <summary>Rounded the way we display and grade (half a unit up), so a value printed as
    /// "89.5" gets the verdict the sentence beside it implies.</summary>
    public static double Round1(double v) => Math.Round(v, 1, MidpointRounding.AwayFromZero);

    /// <summary>The loudness is BS.1770 gated; the true peak is judged against the limit with
    /// its stated tolerance.</summary>
    private static LoudnessVerdict JudgeBs1770(AudioAnalysis? a, LoudnessStandard s, string prefix)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Every return below shares this subject and explanation; a caveat, when the standard has
        // one, follows the citation after a blank line.
        var subject     = prefix + s.Name + "  ·  " + s.Applies;
        var explanation = s.Citation + (s.Caveat is null ? "" : "\n\n" + s.Caveat);
        // A missing analysis, or one without loudness, ends here as N/A before the layout or any
        // figure is read.
        if (a is null || !a.HasLoudness)
            return new LoudnessVerdict(LeqMVerdictState.NotAvailable, "N/A",
                "Loudness (BS.1770) not available", null, subject, explanation, s);

        // Refuse to score a mix whose channel layout we do not recognize rather than grade it PASS/FAIL.
        if (!a.Layout.VerdictReliable)
            return new LoudnessVerdict(LeqMVerdictState.Informative, "REFERENCE",
                $"{a.IntegratedLufs.ToString("F1", inv)} LUFS  ·  verdict withheld", null,
                subject + "  ·  unlabeled channels — label to judge", explanation, s);

        // The figures the panel prints are one decimal; the verdict rides on the same figures, so the
        // sentence beside them can never contradict the gauge.
        var lufs  = Round1(a.IntegratedLufs);
        // lines collects one printed entry per criterion, and failed turns true if any criterion
        // falls outside its tolerance. graded records that at least one criterion was actually
        // judged, so a standard whose checks were all skipped ends as REFERENCE rather than PASS.
        var lines = new List<string>();
        var failed = false;
        var graded = false;
        string? note = null;

        double delta;
        if (s.Target is { } tgt)
        {
            // delta is rounded again so floating-point residue from the subtraction cannot turn an
            // exact match into a tiny nonzero value. For example, -22.8 against -23 gives 0.2,
            // which is "0.2 LU over" and inside R128's ±0.2.
            delta = Round1(lufs - tgt);
            // The "0.0#" format prints 0.2 as "±0.2" and 2 as "±2.0".
            var span    = "±" + s.Tolerance.ToString("0.0#", inv);
            lines.Add($"{lufs.ToString("F1", inv)} LUFS  ·  target {tgt.ToString("F0", inv)} {span}");
            // A dialogue-gated standard says so and withholds the go/no-go: the whole-program
            // figure is not what it measures.
            if (s.Measure == LoudnessMeasure.DialogueGated)
                note = "approximate (not dialogue-gated)";
            else
            {
                graded = true;
                // The 1e-9 margin lets a delta exactly at the tolerance pass despite
                // floating-point error.
                var inTol = Math.Abs(delta) <= s.Tolerance + 1e-9;
                failed |= !inTol;
                note = delta == 0 ? "on target" : $"{Math.Abs(delta).ToString("F1", inv)} LU {(delta < 0 ? "under" : "over")}"
                                                  + (inTol ? "" : $" (outside {span})");
            }
        }

        // This check is skipped when the analysis reports NaN for max short-term.
        if (s.MaxShortTerm is { } maxSt && !double.IsNaN(a.MaxShortTermLufs))
        {
            var st = Round1(a.MaxShortTermLufs);
            // With a limit of -18, -17.8 passes and -17.7 fails.
            var inTol = st <= maxSt + 0.2 + 1e-9;               // ± one display step (R 128 s1's QC)
            graded = true;
            failed |= !inTol;
            lines.Add($"max short-term {st.ToString("F1", inv)}{(inTol ? " ≤ " : " > ")}{maxSt.ToString("F0", inv)}");
        }

        // The standard's true-peak tolerance is added to its limit. With A/85's -2 and 0.5, a TP
        // of -1.6 passes and is marked as within the meter tolerance, while -1.4 fails.
        if (s.MaxTruePeak is { } maxTp && a.HasTruePeak)
        {
            var tp    = Round1(a.TruePeakDbtp);
            var inTol = tp <= maxTp + s.TruePeakTolerance + 1e-9;
            graded = true;
            failed |= !inTol;
            lines.Add($"TP {tp.ToString("F1", inv)}{(inTol ? " ≤ " : " > ")}{maxTp.ToString("F0", inv)} dBTP"
                      + ((inTol && tp > maxTp) ? " (within the meter tolerance)" : ""));
        }

        // Any failure wins; a pass needs at least one graded criterion.
        var state = failed ? LeqMVerdictState.Fail
                  : graded && s.Measure != LoudnessMeasure.DialogueGated ? LeqMVerdictState.Pass
                  : LeqMVerdictState.Informative;
        // A dialogue-gated criterion that cleared its own lines is still not a go/no-go: the
        // whole program loud enough is not the norm the standard sets.
        if (s.Measure == LoudnessMeasure.DialogueGated && !failed) state = LeqMVerdictState.Informative;
        // Informative maps to REFERENCE; N/A cannot occur here because that case returned earlier.
        var verdict = state switch { LeqMVerdictState.Pass => "PASS", LeqMVerdictState.Fail => "FAIL", _ => "REFERENCE" };
        return new LoudnessVerdict(state, verdict, string.Join("  ·  ", lines), note, subject, explanation, s);
    }

    /// <summary>Trailer limit, judged on Leq(m).</summary>
    public static readonly LoudnessStandard Tasa = new(
        "tasa", "TASA (trailers, Leq(m) 85)", "Cinema",
        LoudnessMeasure.LeqM, null, 0, null, null, 0,
        LeqMLimits.Tasa.Applies, LeqMLimits.Tasa.Citation, null, LeqMLimits.Tasa);

    /// <summary>
    /// Like Tasa, this carries its LeqMLimits entry, which JudgeLeqM matches to choose the
    /// "advertisement" content kind, and its Leq(m) measure routes it to JudgeLeqM.
    /// </summary>
    public static readonly LoudnessStandard Sawa = new(
        "sawa", "SAWA (cinema ads, Leq(m) 82)", "Cinema",
        LoudnessMeasure.LeqM, null, 0, null, null, 0,
        LeqMLimits.Sawa.Applies, LeqMLimits.Sawa.Citation, null, LeqMLimits.Sawa);

    /// <summary>
    /// R128Live and R128S1 copy this with "with" and change only the properties they list, so the
    /// target, true-peak limit and tolerances they do not override carry over.
    /// </summary>
    public static readonly LoudnessStandard R128 = new(
        "r128", "EBU R 128 (-23 LUFS)", "Broadcast",
        LoudnessMeasure.Programme, -23, .2, null, -1, 0,
        "broadcast programmes (Europe)",
        "EBU R 128-2020: Programme Loudness normalised to -23.0 LUFS; a tolerance of "
        + "+/-0.2 LU is allowed in Quality Control for measurement error (+/-1.0 LU only where "
        + "the target is not practicable, e.g. live: choose 'EBU R 128 live'); True Peak shall not "
        + "exceed -1 dBTP; BS.1770 gated, the program measured in its entirety.",
        null, null);

    /// <summary>
    /// This keeps R128's target but widens the tolerance: -22.3 LUFS is 0.7 LU over and passes
    /// here, but fails under R128.
    /// </summary>
    public static readonly LoudnessStandard R128Live = R128 with
    {
        Id = "r128live",
        Name = "EBU R 128 live (-23 LUFS, ±1 LU)",
        Tolerance = 1.0,
        Applies = "live or not-practicable programmes (Europe)",
        Citation = "EBU R 128-2020 item h: where attaining the Target Level is not achievable "
                 + "practically (for example, live programmes), a tolerance of +/-1.0 LU is "
                 + "permitted, and should not become standard practice. True Peak <= -1 dBTP.",
    };

    /// <summary>
    /// This adds the maximum short-term check on top of R128's loudness and true-peak checks.
    /// </summary>
    public static readonly LoudnessStandard R128S1 = R128 with
    {
        Id = "r128s1",
        Name = "EBU R 128 s1 (short-form)",
        MaxShortTerm = -18,
        Applies = "advertisements, trailers and promos (Europe)",
        Citation = "EBU R 128 s1-2020 (V3): Programme Loudness -23.0 LUFS (+/-0.2 LU QC); "
                 + "Maximum Short-term Loudness shall not exceed -18.0 LUFS (+0.2 LU QC); "
                 + "True Peak <= -1 dBTP.",
    };

    /// <summary>
    /// Its 0.5 true-peak tolerance is what lets a peak slightly above -2 dBTP still pass in
    /// JudgeBs1770.
    /// </summary>
    public static readonly LoudnessStandard AtscA85 = new(
        "a85", "ATSC A/85 (US, -24 LKFS)", "Broadcast",
        LoudnessMeasure.Programme, -24, 2, null, -2, 0.5,
        "television (United States, CALM Act)",
        "ATSC A/85:2026-07 section 6: Target Loudness -24 LKFS with a measurement tolerance of "
        + "up to approximately +/-2 dB (content should not be targeted to either side); True Peak "
        + "kept below -2 dBTP, +/-0.5 dBTP meter tolerance.",
        "A/85 measures long-form content on its anchor element (dialogue); this is the whole-program figure, "
        + "which is the A/85 measure for short-form content.",
        null);

    public static readonly LoudnessStandard Op59 = new(
        "op59", "Free TV OP-59 (Australia, -24 LKFS)", "Broadcast",
        LoudnessMeasure.Programme, -24, 1, null, -2, 0,
        "television (Australia)",
        "Free TV Australia OP-59 Issue 4 (October 2018): target -24 LKFS, deviation generally "
        + "not to exceed +/-1 loudness unit; True Peak not to exceed -2 dBTP; BS.1770-3 gated.",
        null, null);

    public static readonly LoudnessStandard AribB32 = new(
        "arib", "ARIB TR-B32 (Japan, -24 LKFS)", "Broadcast",
        LoudnessMeasure.Programme, -24, 1, null, -1, 0,
        "television (Japan)",
        "ARIB TR-B32 (Operational Guidelines for Loudness of Digital Television Programs) "
        + "2.1.4-2.2.4: target -24 LKFS, operating range target +/-1 dB; maximum true peak -1 dBTP.",
        null, null);

    /// <summary>
    /// Being dialogue-gated, its target is printed but never graded, and its verdict is never PASS;
    /// only an out-of-limit true peak can make it FAIL.
    /// </summary>
    public static readonly LoudnessStandard Netflix = new(
        "netflix", "Netflix (-27 LKFS dialogue-gated)", "Streaming",
        LoudnessMeasure.DialogueGated, -27, 2, null, -2, 0,
        "Netflix deliveries",
        "Netflix Sound Mix Specifications & Best Practices v1.6: -27 LKFS +/-2 LU, "
        + "dialogue-gated (Dolby Dialogue Intelligence, BS.1770-1); peaks must not exceed -2 dB True Peak.",
        "Netflix gates on dialogue, which SelreRa cannot detect: "
        + "the loudness shown is the whole program and is approximate, never a verdict. True peak is judged.",
        null);

    /// <summary>
    /// ById, and through it IsAuto and Resolve, search only this list, so an id missing from it is
    /// treated as Auto.
    /// </summary>
    public static readonly IReadOnlyList<LoudnessStandard> All =
    [
        Tasa, Sawa, R128, R128Live, R128S1, AtscA85, Op59, AribB32, Netflix,
    ];

    /// <summary>
    /// The standards in the order a file-delivery picker offers them. "Auto" is not in this list:
    /// it is no standard.
    /// </summary>
    public static readonly IReadOnlyList<LoudnessStandard> FileDeliveryOrder =
    [
        R128, AtscA85, Netflix, R128Live, R128S1, Op59, AribB32, Tasa, Sawa,
    ];
}
