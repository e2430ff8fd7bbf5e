using System.Globalization;
using SelreRa.Core.Telemetry;

namespace SelreRa.Core.Audio;

/// <summary>
/// Turns the loudness, peak and phase readings into the telemetry rows the History panel paints.
/// Pure: no meter, no cores.
///
/// While a standard is chosen the readout shows a verdict, judged on the whole-package analysis
/// when one is available and on the program played so far otherwise.
/// </summary>
public static class AudioMeterReadout
{
    /// <summary>
    /// NaN means no reading yet and shows "-"; negative infinity (silence) shows "-inf" so it stays
    /// distinct.
    /// </summary>
    private static string Lu(double v) => double.IsNaN(v) ? "-"
        : double.IsNegativeInfinity(v) ? "-inf"
        : v.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>Bridges a live reading into the package model the verdict judges: Leq(m), the gated
    /// loudness with its range, and true peak, with the program's format (channels, rate) as
    /// context.</summary>
    public static AudioAnalysis ToAnalysis(LiveLoudness l, int channels, int sampleRate = 48000,
        IReadOnlyList<DcpChannel>? roles = null)
    {
        // A NaN integrated value becomes negative infinity, so the standards judge reads "no gated
        // loudness" rather than an undefined number.
        return new AudioAnalysis
        {
            Layout = LayoutOf(roles, channels),
            Channels = channels,
            SampleRate = sampleRate,
            DurationSeconds = l.Seconds,
            IntegratedLufs = double.IsNaN(l.IntegratedLufs) ? double.NegativeInfinity : l.IntegratedLufs,
            LoudnessRangeLu = l.LoudnessRangeLu,
            MaxShortTermLufs = l.MaxShortTermLufs,
            MaxMomentaryLufs = l.MaxMomentaryLufs,
            TruePeakDbtp = l.TruePeakDbtp,
            // The live meter holds one figure; the single entry carries it
            ChannelTruePeakDbtp = double.IsNaN(l.TruePeakDbtp) ? Array.Empty<float>() : new[] { (float)l.TruePeakDbtp },
            LeqM = l.LeqM
        };
    }

    /// <summary>The layout named from the channel count. Without roles matching the channel count
    /// the layout is not certain; with them, it is certain unless a role is uncertain.</summary>
    public static LoudnessLayout LayoutOf(IReadOnlyList<DcpChannel>? roles, int channels)
    {
        // Channel count names the band even without roles
        string label = channels switch { 1 => "Mono", 2 => "Stereo", 6 => "5.1", 8 => "7.1", _ => channels + " ch" };
        // Without a role for every channel the layout is marked uncertain. The third flag is
        // channels > 6, so 5.1 is false and 7.1 true.
        if (roles is null || roles.Count != channels)
            return new LoudnessLayout(label, false, channels > 6, true);
        bool uncertain = roles.Any(r => r.IsUncertain);
        // A single uncertain role makes both certainty flags false.
        return new LoudnessLayout(label, !uncertain, channels > 6, !uncertain);
    }

    /// <summary>The verdict for the whole-package analysis. Null without a standard or
    /// without any loudness or Leq(m) in the analysis.</summary>
    public static LoudnessVerdict? JudgePackage(AudioAnalysis? package, string standardId,
        string? contentKind = null) =>
        package is not null && !string.IsNullOrEmpty(standardId)
            && (package.HasLoudness || package.HasLeqM)
            ? LoudnessStandards.Judge(package, standardId, contentKind)
            : null;

    /// <summary>The verdict against a standard, computed on the same <see cref="AudioAnalysis"/>
    /// path the package metadata uses. Null when no standard is chosen.</summary>
    public static LoudnessVerdict? Judge(LiveLoudness l, int channels, string standardId,
        IReadOnlyList<DcpChannel>? roles = null, string? contentKind = null)
        => string.IsNullOrEmpty(standardId)
            ? null
            : LoudnessStandards.Judge(ToAnalysis(l, channels, roles: roles), standardId, contentKind);

    /// <summary>The standard, loudness, peak and phase groups. With a package verdict the
    /// loudness figures come from the whole-package analysis; otherwise they are the running values
    /// played so far. With no verdict the Standard group is left out, unless a package measurement
    /// is required, in which case it asks for one.</summary>
    public static IReadOnlyList<TelemetryGroup> Build(LiveLoudness l, PhaseSnapshot p,
        double? targetLufs = null, double tolerance = 1.0, double? maxTruePeak = null,
        LoudnessVerdict? verdict = null, AudioAnalysis? reference = null,
        LoudnessVerdict? packageVerdict = null, bool requirePackage = false,
        string? analyze = null, bool analyzing = false, bool scrubbing = false)
    {
        // Unlike Lu, infinities also print "-" here, so a silent package shows no figure instead
        // of "-inf".
        string Rf(double v, string unit) => double.IsNaN(v) || double.IsInfinity(v) ? "-"
            : v.ToString("0.0", CultureInfo.InvariantCulture) + " " + unit;

        // Scrubbing plays grains, not a program: nothing is measured while it runs
        if (scrubbing) l = LiveLoudness.None;
        // A package verdict always wins. When a package is required the live verdict is dropped,
        // so only whole-program figures get judged.
        LoudnessVerdict? verdictEff = packageVerdict ?? (requirePackage ? null : verdict);
        // Whether the verdict came from the whole-package analysis
        bool packageBacked = packageVerdict != null;

        // With no limit given, warn above -1 dBTP
        double warnAt = maxTruePeak ?? -1.0;

        // The live integrated value stays uncoloured because a part of the program is not the
        // whole, so it is never marked good or bad against the target.
        TelemetryVariant Integrated() => TelemetryVariant.Neutral;
        // Above 0 dBTP is always bad, whatever limit is given; warnAt only adds a warning band
        // beneath it.
        TelemetryVariant Peak() => double.IsNaN(l.TruePeakDbtp) ? TelemetryVariant.Neutral
            : l.TruePeakDbtp > 0.0 ? TelemetryVariant.Bad
            : l.TruePeakDbtp > warnAt ? TelemetryVariant.Warn : TelemetryVariant.Neutral;
        // Example: -0.3 warns, -0.6 is bad, and 0.2 is good.
        TelemetryVariant Corr() => double.IsNaN(p.Correlation) ? TelemetryVariant.Neutral
            : p.Correlation < -0.5 ? TelemetryVariant.Bad
            : p.Correlation < 0.0 ? TelemetryVariant.Warn
            : TelemetryVariant.Good;
        // Within the tolerance of the target is good, within twice it a warning
        TelemetryVariant IntegratedOf(double s) => targetLufs is not { } t || double.IsNaN(s) || double.IsInfinity(s)
            ? TelemetryVariant.Neutral
            : Math.Abs(s - t) <= tolerance ? TelemetryVariant.Good
            : Math.Abs(s - t) <= tolerance * 2.0 ? TelemetryVariant.Warn
            : TelemetryVariant.Bad;
        // Unlike Peak, finite package values at or below warnAt read Good rather than Neutral.
        TelemetryVariant PeakOf(double s) => double.IsNaN(s) || double.IsInfinity(s) ? TelemetryVariant.Neutral : s > 0.0 ? TelemetryVariant.Bad
            : s > warnAt ? TelemetryVariant.Warn : TelemetryVariant.Good;

        // Leq(m) is coloured, and placed first, only when the effective standard measures in
        // Leq(m).
        bool rfForFm = verdictEff?.Standard?.Measure == LoudnessMeasure.LeqM;
        // The Leq(m) figure wears the verdict's color only when the whole package was judged
        TelemetryVariant gateForFm = packageVerdict == null
            ? TelemetryVariant.Neutral
            : packageVerdict.State == LeqMVerdictState.Pass ? TelemetryVariant.Good
            : packageVerdict.State == LeqMVerdictState.Fail ? TelemetryVariant.Bad
            : TelemetryVariant.Neutral;

        // The package analysis counts only when it holds loudness or Leq(m)
        AudioAnalysis? measured = reference is { } r && (r.HasLoudness || r.HasLeqM) ? r : null;

        // The package is required but has not been analyzed, so the rows show a "-" placeholder;
        // measured is null here and is never dereferenced on that branch.
        bool loudnessPrint = requirePackage && measured is null;
        TelemetryRow leqmRow = loudnessPrint || measured is not null
            // Package-backed: the whole-program Leq(m), or the pending placeholder when the
            // package has not been analyzed yet
            ? new TelemetryRow("Leq(m)",
                loudnessPrint ? "-" : measured.HasLeqM ? $"{Rf(measured.LeqM, "dB")}" : "-",
                TelemetryKind.Number,
                rfForFm && !loudnessPrint ? gateForFm : TelemetryVariant.Neutral,
                "The cinema measure (ISO 21727, M-weighted) over the whole program, from the package analysis." +
                (loudnessPrint ? " Whole-program measure: it appears once the package has been analyzed (Metadata tab, Analyze Audio)." : ""))
            : new TelemetryRow("Leq(m)", Lu(l.LeqM) + " dB", TelemetryKind.Number,
                rfForFm ? gateForFm : TelemetryVariant.Neutral,
                "The cinema measure (ISO 21727, M-weighted) since the start, with the "
                + "surround and LFE weights of the channel layout.");
        // Momentary and short-term always come from the live meter, even when a package is
        // measured, since they have no whole-program meaning.
        var reads = new List<TelemetryRow>
        {
            new("Momentary", Lu(l.MomentaryLufs) + " LUFS", TelemetryKind.Number,
                TelemetryVariant.Neutral,
                "Loudness over the last 400 ms (ITU-R BS.1770, K-weighted)."),
            new("Short-term", Lu(l.ShortTermLufs) + " LUFS", TelemetryKind.Number,
                TelemetryVariant.Neutral,
                "Loudness over the last 3 seconds."),
            loudnessPrint || measured is not null
                ? new TelemetryRow("Integrated",
                    loudnessPrint ? "-" : measured.HasLoudness ? $"{Rf(measured.IntegratedLufs, "LUFS")}" : "-",
                    TelemetryKind.Number,
                    loudnessPrint || !measured.HasLoudness ? TelemetryVariant.Neutral : IntegratedOf(measured.IntegratedLufs),
                    "Gated loudness of the whole program (BS.1770: -70 LUFS absolute gate, then -10 LU relative), from the package analysis." +
                    (targetLufs is { } tgt ? $" Target {Lu(tgt)} LUFS, tolerance {Lu(tolerance)} LU." : "") +
                    (loudnessPrint ? " Whole-program measure: it appears once the package has been analyzed (Metadata tab, Analyze Audio)." : ""))
                : new TelemetryRow("Integrated", Lu(l.IntegratedLufs) + " LUFS", TelemetryKind.Number,
                    Integrated(),
                    "Gated loudness of everything played since the last start or seek "
                    + "(BS.1770: -70 LUFS absolute gate, then -10 LU relative)."
                    + (targetLufs is { } tgtLive ? $" Target {Lu(tgtLive)} LUFS, tolerance {Lu(tolerance)} LU." : "")),
            loudnessPrint || measured is not null
            ? new TelemetryRow("Range", loudnessPrint ? "-" : measured.HasLoudness ? $"{Rf(measured.LoudnessRangeLu, "LU")}" : "-", TelemetryKind.Number,
                TelemetryVariant.Neutral,
                "Loudness range (EBU Tech 3342) over the whole programme, from the "
                + "package analysis." +
                (loudnessPrint ? " Whole-program measure: it appears once the package has been analyzed (Metadata tab, Analyze Audio)." : ""))
            : new TelemetryRow("Range", Lu(l.LoudnessRangeLu) + " LU", TelemetryKind.Number,
                TelemetryVariant.Neutral,
                "Loudness range (EBU Tech 3342, approximate): the spread of short-term "
                + "loudness. Needs 3 seconds of programme.")
        };
        // Leq(m) leads the group when the standard judges it
        if (rfForFm) reads.Insert(0, leqmRow);
        else reads.Add(leqmRow);
        // "Loudness so far" when the figures are the played-so-far running values rather than a
        // whole-package measurement
        var loudness = new TelemetryGroup(loudnessPrint || measured is not null
            ? "Loudness"
            : "Loudness so far", reads);
        // This branches on requirePackage rather than on measured, so an available but optional
        // package analysis leaves the live true peak showing. When required, measured is null only
        // if loudnessPrint is true, so the short-circuit guards the dereference.
        var level = new TelemetryGroup("Peak",
        [
            requirePackage
                // Package-backed: the whole-program true peak over every decoded channel
                ? new TelemetryRow("True peak",
                    loudnessPrint || !measured.HasTruePeak ? "-" : $"{Rf(measured.TruePeakDbtp, "dBTP")}",
                    TelemetryKind.Number,
                    (loudnessPrint || !measured.HasTruePeak) ? TelemetryVariant.Neutral : PeakOf(measured.TruePeakDbtp),
                    "The largest peak between samples (4x oversampled, BS.1770) " +
                    "in any channel over the whole program, from the package analysis." +
                    (loudnessPrint ? " Whole-program measure: it appears once the package has been analyzed (Metadata tab, Analyze Audio)." : ""))
                : new TelemetryRow("True peak", Lu(l.TruePeakDbtp) + " dBTP",
                    TelemetryKind.Number, Peak(),
                    "The largest peak between samples (4x oversampled, BS.1770) "
                    + "in any channel since the start. Held until reset or a new start.")
        ]);
        // Balance warns past 3 dB either way and is never bad.
        var phase = new TelemetryGroup("Phase",
        [
            new TelemetryRow("Correlation",
                double.IsNaN(p.Correlation) ? "-" : p.Correlation.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture),
                TelemetryKind.Number, Corr(),
                "Left against right: +1 identical (mono-safe), 0 unrelated, "
                + "-1 opposite (cancels in mono). Needs two channels."),
            new TelemetryRow("Balance", double.IsNaN(p.BalanceDb) ? "-"
                : p.BalanceDb.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " dB",
                TelemetryKind.Number,
                double.IsNaN(p.BalanceDb) ? TelemetryVariant.Neutral
                : Math.Abs(p.BalanceDb) > 3.0 ? TelemetryVariant.Warn : TelemetryVariant.Good,
                "Left level against right: positive means left is louder.")
        ]);
        // With no usable verdict the Standard group is omitted, except when a package is required
        // and a live verdict names the standard: then it asks for the analysis.
        if (verdictEff == null)
        {
            if (requirePackage && verdict != null)
            {
                // When analyze is given, the Verdict row becomes a button carrying that text, and
                // turns to plain text while the analysis runs.
                var gateOnly = new TelemetryGroup("Standard",
                [
                    new TelemetryRow("", verdict.Standard?.Name ?? "-", TelemetryKind.Text,
                        TelemetryVariant.Neutral, verdict.Tip),
                    // The verdict needs the whole program: it appears once the package has been
                    // analyzed
                    analyze == null
                        ? new TelemetryRow("Verdict", "-", TelemetryKind.Text, TelemetryVariant.Neutral,
                            "A standard judges the whole program. Whole-program measure: it appears once "
                            + "the package has been analyzed (Metadata tab, Analyze Audio).")
                        : new TelemetryRow("Verdict", analyze,
                            analyzing ? TelemetryKind.Text : TelemetryKind.Button,
                            TelemetryVariant.Neutral,
                            analyzing ? "Measuring the whole program: integrated loudness, Leq(m), range "
                                + "and true peak. The verdict follows."
                                : "A standard judges the whole program, so the verdict, the integrated loudness, "
                                + "Leq(m), range and true peak come from one measurement of the whole composition. "
                                + "Click to measure it (it reads all the audio, so it can take a few seconds). "
                                + "The Metadata tab shows the same result.")
                ]);
                // Standard comes first so the panel leads with the missing verdict.
                return [gateOnly, loudness, level, phase];
            }
            return [loudness, level, phase];
        }

        // Scrubbing already cleared the live readings, so only a package verdict can still stand.
        if (scrubbing && !packageBacked)
        {
            var gateOnly = new TelemetryGroup("Standard",
            [
                new TelemetryRow("", verdictEff.Standard?.Name ?? "-", TelemetryKind.Text,
                    TelemetryVariant.Neutral, verdictEff.Tip),
                new TelemetryRow("Verdict", "-", TelemetryKind.Text, TelemetryVariant.Neutral,
                    "No verdict while scrubbing: a standard judges a stretch of program, and a "
                    + "scrub plays short grains from scattered places. Scrubbing: levels and phase only. Loudness is not measured while you scrub. Play the clip to measure it.")
            ]);
            return [gateOnly, loudness, level, phase];
        }

        // Any state other than pass or fail, such as a missing reading, stays neutral.
        TelemetryVariant sv = verdictEff.State == LeqMVerdictState.Pass ? TelemetryVariant.Good
            : verdictEff.State == LeqMVerdictState.Fail ? TelemetryVariant.Bad : TelemetryVariant.Neutral;
        // Only a package-backed verdict is coloured and shown as a flag. A live one is prefixed
        // "so far:" and stays neutral because it can still change.
        string sField = packageBacked
            ? "The whole package, judged once with the same limits and wording as the audio "
            + "card and the metadata banner, so they can never disagree. The readings "
            + "below are the program played so far: they settle toward this, and a loud "
            + "stretch can read above a limit that the whole program meets."
            : "Judged on the program played so far, with the same limits and wording as "
            + "the DCP audio card, and shown uncolored because a verdict on part of a "
            + "program is not the program's: it can change as more plays. Integrated "
            + "loudness needs a few seconds of audio.";
        var rows = new TelemetryGroup("Standard",
        [
            new TelemetryRow("", verdictEff.Standard?.Name ?? "-", TelemetryKind.Text,
                TelemetryVariant.Neutral, verdictEff.Tip),
            packageBacked
                ? new TelemetryRow("Verdict", verdictEff.Badge, TelemetryKind.Flag, sv, sField)
                : new TelemetryRow("Verdict", "so far: " + verdictEff.Badge, TelemetryKind.Text,
                    TelemetryVariant.Neutral, sField),
            new TelemetryRow("", verdictEff.Headline + (verdictEff.Delta is { Length: > 0 } dl
                ? (dl.Contains('(') ? "  ·  " + dl : "  (" + dl + ")") : ""), TelemetryKind.Text,
                TelemetryVariant.Neutral, "What was measured against what the standard allows: " + verdictEff.Cite)
        ]);
        // The group is rebuilt so a comparison row can follow the verdict rows.
        var rowsList = rows.Rows.ToList();
        // The package figures appear here only when they are not already the main rows; with
        // requirePackage set they already are.
        if (reference is not null && !requirePackage)
        {
            rowsList.Add(new TelemetryRow("Package",
                (reference.HasLoudness ? $"{Rf(reference.IntegratedLufs, "LUFS")}" : "-") + "  ·  " +
                (reference.HasLeqM ? $"{Rf(reference.LeqM, "dB Leq(m)")}" : "-") + "  ·  " +
                (reference.HasTruePeak ? $"{Rf(reference.TruePeakDbtp, "dBTP")}" : "-"),
                    TelemetryKind.Text, TelemetryVariant.Neutral,
                "The whole-package analysis (integrated loudness, Leq(m), true peak), for comparison: the live readings above settle toward these as the program plays."));
        }
        // The group is rebuilt from the extended list, keeping Standard first.
        return [new TelemetryGroup("Standard", rowsList), loudness, level, phase];
    }
}
