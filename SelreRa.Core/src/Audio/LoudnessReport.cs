using System.Globalization;

namespace SelreRa.Core.Audio;

/// <summary>
/// One titled block of a loudness report. <see cref="LoudnessReport"/> builds the
/// rows; the shells print them.
/// </summary>
public sealed record LoudnessReportSection(
    string? Lead,
    IReadOnlyList<(string Name, string Value)> Rows,
    IReadOnlyList<string> Notes);

/// <summary>
/// How a reading climbed over time, for the shell to draw.
/// </summary>
/// <param name="Limit">The ceiling drawn through the series, or null when there is none.</param>
/// <param name="Guide">An aim named in the hover text when there is no ceiling.</param>
/// <param name="Name">The name of the reading, shown in the hover text.</param>
public sealed record LoudnessSeries(
    float[] Values,
    double StepSeconds,
    double Min,
    double Max,
    double? Guide,
    double? Limit,
    string Unit,
    string Name)
{
    /// <summary>The series to draw for an analysis under a standard: Leq(m) per
    /// second for a cinema standard, otherwise short-term loudness; null when there
    /// is nothing to draw.</summary>
    public static LoudnessSeries? For(AudioAnalysis? a, LoudnessStandard? std)
    {
        if (a is null) return null;
        // A cinema standard whose per-second Leq(m) is empty falls through to the short-term
        // series rather than drawing nothing.
        if (std?.Measure == LoudnessMeasure.LeqM && a.LeqMPerSecond.Length > 0)
        {
            // Leq(m) per second on a 50-100 dB axis, against the standard's ceiling,
            // or 85 dB when it names none; silence floors at 40 dB.
            var limit = std.LeqM?.MaxDb ?? 85.0;
            // Limit and guide are the same value here, so the hover text always speaks of the
            // limit and never of a target.
            return new LoudnessSeries(Clean(a.LeqMPerSecond, 40), 1, 50, 100, limit, limit, "dB", "Leq(m)");
        }
        if (a.ShortTermLufs.Length == 0) return null;
        // Short-term loudness on a 0.1 s tick, on a -40 to -8 LUFS axis; silence
        // floors at -70 LUFS.
        return new LoudnessSeries(
            Clean(a.ShortTermLufs, -70),
            0.1,
            -40,
            -8,
            std?.Target,
            std?.MaxShortTerm,
            "LUFS",
            "Short-term");
    }

    /// <summary>Replace NaN and infinite readings with a floor that reads as
    /// silence on the axis without stretching it.</summary>
    private static float[] Clean(float[] v, float floor)
    {
        // Works on a copy, so the analysis arrays keep their NaN and infinite readings.
        var v2 = new float[v.Length];
        for (int i = 0; i < v.Length; i++)
            v2[i] = float.IsNaN(v[i]) || float.IsInfinity(v[i]) ? floor : v[i];
        return v2;
    }

    /// <summary>The tick at or before a position in the clip, or null before its
    /// start or off its end.</summary>
    public float? At(double seconds)
    {
        // Floor maps each position to the tick at or before it: at a 0.1 s step, 2.37 s gives tick
        // 23 and -0.05 s gives -1, which is off the series.
        var i = (int)Math.Floor(seconds / StepSeconds);
        // A position at or past Values.Length × StepSeconds falls off the end and yields null, not
        // the last tick.
        return i < 0 || i >= Values.Length ? null : Values[i];
    }

    /// <summary>The tip text a surface shows at a position: the reading and its
    /// distance from the ceiling, or the guide when there is no ceiling; null off
    /// the series.</summary>
    public string? TextAt(double seconds)
    {
        // The ceiling is compared against the cleaned value, so a silent tick shows the floor (40
        // dB or -70 LUFS) and never reads as over.
        if (At(seconds) is not { } db) return null;
        var text = $"{Name} {db.ToString("0.0", CultureInfo.InvariantCulture)} {Unit}";
        // The ceiling wins over the guide; the guide is named only when no ceiling is set.
        if (Limit is { } limit)
            text += db > limit ? $" ({db - limit:0.0} over the {limit:0.#} limit)"
                               : $" (limit {limit:0.#})";
        else if (Guide is { } guide)
            text += $" (target {guide:0.#})";
        return text;
    }
}

/// <summary>
/// Plain-text measurement report: every measured number as "Name: value" rows.
/// </summary>
public static class LoudnessReport
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// NaN and either infinity print as "Not available", so silence measured as -∞ LUFS never shows
    /// as a number.
    /// </summary>
    private static string F(double v, string unit) =>
        double.IsNaN(v) || double.IsInfinity(v) ? "Not available" : v.ToString("0.0", Inv) + " " + unit;
    private static string Plural(int n, string word) => n + " " + word + (n == 1 ? "" : "s");

    /// <summary>The cinema analysis rows: Leq(m) with its verdict, the BS.1770
    /// figures for reference, and what was measured.</summary>
    public static IReadOnlyList<(string Name, string Value)> Cinema(
        AudioAnalysis a, string? leqVerdictText)
    {
        var rows = new List<(string Name, string Value)>
        {
            ("Leq(m)", a.HasLeqM ? a.LeqM.ToString("0.0", Inv) + " dB" : "Not available"),
        };
        if (!string.IsNullOrWhiteSpace(leqVerdictText))
            rows.Add(("Leq(m) verdict", leqVerdictText!));
        // The loudest ten-minute stretch of the programme.
        if (a.HasLeqM10)
            rows.Add(("Loudest 10 minutes, Leq(m)", a.LeqM10Max.ToString("0.0", Inv) + " dB"));
        rows.Add(("Integrated loudness (BS.1770, reference)",
            a.HasLoudness ? a.IntegratedLufs.ToString("0.0", Inv) + " LUFS" : "Not available"));
        if (a.HasLoudness)
            rows.Add(("Loudness range", a.LoudnessRangeLu.ToString("0.0", Inv) + " LU"));
        if (!double.IsNaN(a.MaxShortTermLufs))
            rows.Add(("Loudest short-term (3 s)", a.MaxShortTermLufs.ToString("0.0", Inv) + " LUFS"));
        if (!double.IsNaN(a.MaxMomentaryLufs))
            rows.Add(("Loudest momentary (400 ms)", a.MaxMomentaryLufs.ToString("0.0", Inv) + " LUFS"));
        if (a.HasTruePeak)
            rows.Add(("True peak", a.TruePeakDbtp.ToString("0.0", Inv) + " dBTP"));
        // The last line says how much was looked at.
        rows.Add(("Measured",
            Plural(a.Channels, "channel") + " at " + (a.SampleRate / 1000.0).ToString("0.#", Inv) + " kHz, "
            + TimeSpan.FromSeconds(Math.Max(0, a.DurationSeconds)).ToString(@"h\:mm\:ss", Inv)));
        return rows;
    }

    /// <summary>One measurement under a standard, with its verdict and its notes.
    /// <paramref name="channelsNote"/>, when given, is added to the notes.</summary>
    public static LoudnessReportSection ForStandard(
        AudioMeasurementResult r, LoudnessStandard standard, LoudnessVerdict? verdict,
        string spanSentence, string? channelsNote = null)
    {
        var a = r.Analysis;
        var rows = new List<(string Name, string Value)>
        {
            ("Standard", standard.Name),
        };
        if (verdict is not null)
            rows.Add(("Verdict", verdict.Badge + ": " + verdict.Headline
                + (string.IsNullOrWhiteSpace(verdict.Cite) ? "" : " (" + verdict.Cite + ")")));

        rows.Add(("Integrated loudness", F(a.IntegratedLufs, "LUFS")));
        rows.Add(("True peak", F(a.TruePeakDbtp, "dBTP")));
        // Per-channel peaks are listed only for more than one channel; channels past the known
        // names are called Ch1, Ch2… by position.
        if (a.ChannelTruePeakDbtp.Length > 1)
            rows.Add(("True peak per channel", string.Join(", ",
                a.ChannelTruePeakDbtp.Select((v, i) =>
                    (i < a.ChannelNames.Length ? a.ChannelNames[i] : "Ch" + (i + 1)) + " " + F(v, "dBTP")))));
        rows.Add(("Loudness range", F(a.LoudnessRangeLu, "LU")));
        rows.Add(("Loudest short-term (3 s)", F(a.MaxShortTermLufs, "LUFS")));
        rows.Add(("Loudest momentary (400 ms)", F(a.MaxMomentaryLufs, "LUFS")));
        // The ratio needs both figures finite; a true peak of -∞ would still pass this check, and
        // the row would then show an infinite value.
        if (!double.IsNaN(a.TruePeakDbtp) && !double.IsInfinity(a.IntegratedLufs)
            && !double.IsNaN(a.IntegratedLufs))
            rows.Add(("Peak-to-loudness ratio",
                (a.TruePeakDbtp - a.IntegratedLufs).ToString("0.0", Inv) + " LU"));
        // Leq(m) is listed for reference under every standard.
        rows.Add(("Leq(m) (cinema, reference)",
            a.HasLeqM ? a.LeqM.ToString("0.0", Inv) + " dB" : "Not available"));
        rows.Add(("Measured", spanSentence));

        var notes = new List<string>();
        if (r.IsPartial)
            notes.Add("Partial: the audio ended before the span did, so these figures cover less than was asked for.");
        if (!string.IsNullOrWhiteSpace(standard.Caveat))
            notes.Add(standard.Caveat);
        if (!string.IsNullOrWhiteSpace(channelsNote))
            notes.Add(channelsNote!);
        notes.Add("Dialogue-gated loudness is not measured.");

        return new LoudnessReportSection(verdict?.Badge, rows, notes);
    }

    /// <summary>The per-bus section: the selected bus's own figures and verdict,
    /// with a row for every bus after the standard.</summary>
    public static LoudnessReportSection ForBuses(
        IReadOnlyList<BusLoudnessResult> buses, MediaChannelIdentityResult identity,
        BusLoudnessResult selected, LoudnessStandard standard, string spanSentence)
    {
        // A bus with no result cannot head the section, so this throws instead of printing empty
        // figures.
        var result = selected.Result
            ?? throw new ArgumentException("the selected bus was not measured", nameof(selected));
        // The selected bus is judged under the same standard as every row below, so its badge
        // matches its own row.
        var verdict = LoudnessStandards.Judge(result.Analysis, standard.Id, null);
        var section = ForStandard(result, standard, verdict, spanSentence,
            "The figures are those of bus " + selected.Bus.Name + " ("
            + BusLoudness.DetailOf(selected, identity) + ")" + (selected.Note.Length > 0 ? ". " + selected.Note : "."));
        // Rows[0] is the Standard row from ForStandard; the per-bus rows go straight after it, and
        // then the rest of the rows follow in order.
        var rows = new List<(string Name, string Value)> { section.Rows[0] };
        foreach (var bus in buses)
        {
            // An unmeasured bus still gets a row, so every bus is listed even when only some were
            // measured.
            var text = bus.Result is { } r
                ? F(r.Analysis.IntegratedLufs, "LUFS") + ", true peak " + F(r.Analysis.TruePeakDbtp, "dBTP") + " — "
                  + LoudnessStandards.Judge(r.Analysis, standard.Id, null).Badge
                : "not measured";
            rows.Add(("Bus " + bus.Bus.Name, BusLoudness.DetailOf(bus, identity) + " — " + text
                + (bus.Note.Length > 0 ? " (" + bus.Note + ")" : "")));
        }
        rows.AddRange(section.Rows.Skip(1));
        // The lead and notes come from the selected bus's section, so the bus note and the partial
        // warning refer only to that bus.
        return new LoudnessReportSection(section.Lead, rows, section.Notes);
    }
}
