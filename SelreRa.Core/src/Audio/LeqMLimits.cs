namespace SelreRa.Core.Audio;

/// <summary>
/// The interior sound level specifications, and the judgement of a measured
/// program loudness against them. Measurement exists in <see cref="AudioAnalyzer"/>
/// and is never here: this class only names the limits and states the math.
/// </summary>
public static class LeqMLimits
{
    private const string CitationTip =
        "Leq(m): ISO 21727 / TASA section 1.4 — M-weighting (BS.468 at 0 dB / 2 kHz), each channel's "
        + "power summed, surrounds -3 dB, LFE counted, -20 dBFS = 85 dBC, whole program, no gating.";

    /// <summary>TASA: the current upper limit for trailers and teasers, Leq(m) 85.</summary>
    public static readonly LeqMLimit Tasa = new(
        85.0,
        "TASA",
        "trailers and teasers",
        "TASA Standard (Trailer Audio Standards Association, tasatrailers.org): the current "
        + "upper limit is Leq(m) 85, judged to the nearest 1 dB. Measured per ISO 21727 / TASA "
        + "section 1.4: M-weighting, every channel's power summed with surrounds 3 dB down and "
        + "the LFE counted, -20 dBFS = 85 dBC, the whole program with its silences.");

    /// <summary>SAWA: advertisements, not greater than 82 dB Leq(m), adopted by SAWA
    /// member companies from 2000-01-01 (BS 5550-7.4.2).</summary>
    public static readonly LeqMLimit Sawa = new(
        82.0,
        "SAWA",
        "screen advertising",
        "SAWA 'Screen Advertising Guide to Sound in Cinema': not greater than 82 dB "
        + "Leq(m) (BS 5550-7.4.2), adopted by SAWA member companies from 2000-01-01. Same "
        + "measurement as the TASA trailer figure; judged to the nearest 1 dB.");

    /// <summary>The limit that applies to this ContentKind, or null when the code
    /// promises no number. The caller decides what null means: <see cref="Judge"/>
    /// says so in words rather than guessing.</summary>
    public static LeqMLimit? For(string? contentKind) => Normalise(contentKind) switch
    {
        "trailer" or "teaser" => Tasa,
        "advertisement" => Sawa,
        _ => null,
    };

    /// <summary>Whole decibels for the verdict, halves away from zero. One rule for
    /// every Leq(m) verdict, so no two surfaces disagree about which way 84.5 rounds.</summary>
    public static double RoundForVerdict(double leqm) =>
        Math.Round(leqm, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Judge a measured Leq(m). No limit to judge against yields Informative, never
    /// a guessed PASS/FAIL.
    ///
    /// Rounding convention: the verdict judges the whole-dB value under
    /// away-from-zero, so against 85 the value 85.49 passes and 85.5 fails; the text
    /// shows the one decimal measured.
    /// </summary>
    public static LeqMVerdict Judge(AudioAnalysis? a, string? contentKind)
    {
        // No analysis at all carries no limit and only the general citation.
        if (a is null)
        {
            return new LeqMVerdict(LeqMVerdictState.NotAvailable, "Leq(m) n/a",
                CitationTip, null);
        }

        if (!a.HasLeqM)
        {
            // With a counted channel, negative infinity can only come from digital silence; any
            // other miss at a supported rate means no channel could be counted at all.
            var cause = a.SampleRate is 48000 or 96000
                ? (double.IsNegativeInfinity(a.LeqM) ? "digital silence in every counted channel" : "no channel could be counted")
                : $"no M-weighting for {a.SampleRate} Hz (DCP sound is 48 or 96 kHz)";
            return new LeqMVerdict(LeqMVerdictState.NotAvailable, "Leq(m) n/a — " + cause,
                CitationTip, null);
        }

        // Normalised once here so the limit lookup and the no-limit wording see the same kind, so
        // " Trailer " finds the TASA limit.
        var kind = Normalise(contentKind);
        var limit = For(kind);
        // One rounding rule for every verdict; the text still shows the unrounded figure to one
        // decimal.
        var rounded = RoundForVerdict(a.LeqM);
        var value = $"Leq(m) {a.LeqM:F1} dB";

        if (limit is null)
        {
            // No published number for this content: Informative, never guessed.
            return new LeqMVerdict(LeqMVerdictState.Informative,
                value + " — " + NoLimitFor(kind)
                    + " (TASA 85 applies to trailers, SAWA 82 to advertisements)",
                CitationTip, null);
        }

        // This check comes after the missing-limit case, so content with no limit reads as having
        // no limit rather than as withheld for its labels.
        if (!a.Layout.VerdictReliable)
        {
            // Unlabeled channels make the summed figure unreliable, and it could
            // swing the verdict across the line, so show it and refuse to judge it.
            return new LeqMVerdict(LeqMVerdictState.Informative,
                value + " — verdict withheld: unlabeled channels make the "
                + limit.Body + " sum unreliable. Label the bed (MCA) to judge against "
                + limit.Body + " " + limit.MaxDb.ToString("F0") + ".",
                limit.Citation, limit);
        }

        // Judged on the rounded value, so against 85 a measured 85.49 rounds to 85 and passes,
        // while 85.5 rounds to 86 and fails.
        var met = rounded <= limit.MaxDb;
        var text = $"{value} -> {rounded:F0} against the {limit.Body} limit of {limit.MaxDb:F0} for {limit.Applies}: " + (met ? "PASS" : "FAIL");
        return new LeqMVerdict(met ? LeqMVerdictState.Pass : LeqMVerdictState.Fail, text, limit.Citation, limit);
    }

    /// <summary>The reason a verdict says there is no limit, always in the same words.</summary>
    public static string NoLimitFor(string? contentKind)
    {
        // With no ContentKind set, the reason reads as missing rather than as the
        // kind being wrong.
        var kind = Normalise(contentKind);
        // An empty or whitespace-only kind normalises to "", which is worded as missing rather
        // than quoted as ''.
        return "no published limit for "
            + (kind.Length == 0 ? "no ContentKind" : "ContentKind '" + kind + "'");
    }

    /// <summary>
    /// Null, padding and case all collapse, so null, "" and "  " read the same and "TEASER" matches
    /// "teaser".
    /// </summary>
    private static string Normalise(string? contentKind)
        => (contentKind ?? "").Trim().ToLowerInvariant();
}
