using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>The run profiles you hand the site. Defined once, used by the desktop, the headless CLI, the daemon,
/// PowerShell (as scripts need it) and the scoring harness - so "the selrera" means exactly one thing
/// everywhere a broadcaster asks for it.</summary>
public static class DeliverRunProfile
{
    /// Groups that can never run in a delivery pass and must be declared as such on the record.
    public static IReadOnlyList<string> UnavailableGroups(AnalysisOptions used) => AnalyzerGroups.All
        .Where(g => g.Key != "ml" && !GroupRunStates.IsEnabledIn(g.Key, used)).Select(g => g.Title).ToList();

    /// <summary>
    /// Quick-pass facts carry neither the unavailable groups nor a blanking verdict: both are only
    /// recorded for a deep pass. PassCut is always false here, whatever the inputs.
    /// </summary>
    public static QcRunFacts RunFacts(AnalysisOptions used, bool deep, bool modelAvailable,
        IReadOnlyList<string> failedAnalyzers, BlankingVerdictState? blanking, int experimentalFindings)
        => new(PassCut: false, deep, modelAvailable, failedAnalyzers,
            deep ? UnavailableGroups(used) : null,
            deep ? blanking : null,
            experimentalFindings);

    /// <summary>
    /// What the daemon and PowerShell record in the QC envelope. `groups` (STATUS.analyzers) answers per
    /// analyzer which groups were skipped, which the resolved-skip list cannot.
    /// Falls back to `RunFacts(used, ...)` only when there is no per-analyzer table.
    /// </summary>
    public static QcRunFacts RunFacts(IReadOnlyList<GroupProgress>? groups, AnalysisOptions used, bool deep,
        bool modelAvailable, IReadOnlyList<string> failedAnalyzers, BlankingVerdictState? blanking,
        int experimentalFindings)
    {
        // With no per-analyzer table the resolved options are the only source, so the skip list
        // comes from which groups `used` left disabled rather than from what actually ran.
        if (groups is null) return RunFacts(used, deep, modelAvailable, failedAnalyzers, blanking, experimentalFindings);

        // Titles where known, key otherwise: an analyzer that dropped out of AnalyzerGroups must not vanish
        // from this list too.
        var unavailable = groups
            .Where(g => g.Phase == GroupPhase.Skipped && g.Key != "ml")
            .Select(g => AnalyzerGroups.All.FirstOrDefault(a => a.Key == g.Key)?.Title ?? g.Key).ToList();

        // The picture group "asked" for blanking. If it did not finish, its verdict is not a fact we know,
        // and a verdict of NotChecked is no verdict either.
        bool pictureRan = groups.Any(g => g.Key == "picture" && g.Phase is GroupPhase.Done or GroupPhase.Failed);

        // In a quick pass both lists stay null even when groups were skipped. A picture group
        // still Running or Skipped leaves the blanking verdict null, as does a NotChecked verdict;
        // Error counts as having run.
        return new QcRunFacts(PassCut: false, deep, modelAvailable, failedAnalyzers,
            deep ? unavailable : null,
            deep ? (pictureRan && blanking != BlankingVerdictState.NotChecked ? blanking : null) : null,
            experimentalFindings);
    }

    /// <summary>The fixed profile for a QC pass: the deep profile when deep, otherwise the defaults.</summary>
    public static AnalysisOptions For(bool deep) => deep ? Deep : AnalysisOptions.Default;

    /// <summary>
    /// The complete Deliver profile: what it runs, how it blanks for this programme type, and where
    /// the edges of THIS picture are.
    ///
    /// <paramref name="program"/>  - the programme type whose blanking defaults are applied.
    /// <paramref name="area"/>     - the known geometry to blank within. None = not known: the picture
    ///                               framing is measured instead of guessed.
    /// <paramref name="measured"/> - margins measured from the picture itself. These win over the
    ///                               declared area.
    /// </summary>
    public static AnalysisOptions ForRun(
        bool deep, BlankingProgramType program, ArPreset area, int videoW, int videoH, double pixelAspectRatio,
        EdgeMargins? measured = null, BlankingTuning? tuning = null,
        SignalTuning? signal = null, PaneTunings? panes = null)
    {
        // Order matters, each step overriding the one before: programme-type defaults on the fixed
        // profile, then the site tuning, then signal, then per-pane tunings. Geometry goes last so
        // no tuning can undo the picture margins.
        var o = BlankingProgramTypes.For(program).Apply(For(deep));
        // The site's own call per measure beats the programme type's defaults.
        if (tuning is not null) o = tuning.Apply(o);
        // The operator's signal tuning, then the per-pane tunings.
        if (signal is not null) o = signal.Apply(o);
        if (panes is not null) o = panes.Apply(o);
        // Margins are set after every tuning, so measured or preset edges always win over any
        // blanking margins a tuning carries.
        return WithPictureArea(o, area, videoW, videoH, pixelAspectRatio, measured);
    }

    /// Geometry only, everything else out - the mode the "Blanking geometry" window's Recalculate button
    /// runs, and the Panes' contract (blanking only, nothing else): when the operator has turned every pane
    /// off, Run must not turn the searches on behind their back. Exactly the blanking group's flags flip,
    /// the same flags the per-group switch uses.
    public static AnalysisOptions BlankingOnly(AnalysisOptions o) => o with
    {
        BlankingEnabled = true,
        ClassificationEnabled = false, LevelStatsEnabled = false, PseEnabled = false,
        TemporalFreezeEnabled = false, BlackFrameEnabled = false, CombingEnabled = false,
        CadenceEnabled = false, BandingEnabled = false, MacroblockEnabled = false,
        DeadPixelEnabled = false, HdrEnabled = false, ContainerProbeEnabled = false,
        As11CheckEnabled = false, LineUpPreset = LineUpPreset.None,
        // Caption, audio and extras searches are off too - and turning CaptionEnabled off already disables
        // the Whisper lane downstream - but the flags say the same thing regardless of that wiring:
        // "off" must be sayable from the options struct alone.
        CaptionEnabled = false, CaptionWhisperEnabled = false,
        AudioLevelEnabled = false, AudioLanguageEnabled = false, QrEnabled = false, UrlOcrEnabled = false,
        // Without OCR the delivery sees no claimed URLs at all - and OcrCaptureAllText's condition
        // (UrlOcrEnabled without the back-end) is already false, but the flag says the same thing regardless
        // of that wiring: one answer to "OCR is off, do we capture every bar at once".
        OcrCaptureAllText = false,
    };

    /// <summary>
    /// Picture geometry for a blanking run. Measured margins are used where available; otherwise the
    /// declared aspect-ratio preset is turned into pixel margins for this picture; with neither, the
    /// picture framing is measured instead of declaring edges that may exist nowhere.
    /// </summary>
    public static AnalysisOptions WithPictureArea(
        AnalysisOptions o, ArPreset preset, int videoW, int videoH, double pixelAspectRatio,
        EdgeMargins? measured = null)
    {
        // Measured margins are taken as they stand, even if all zero; a measurement beats both the
        // preset and framing detection, and framing is not switched on in that case.
        if (measured is { } m) return o with { BlankingTop = m.Top, BlankingBottom = m.Bottom, BlankingLeft = m.Left, BlankingRight = m.Right };
        // A zero or negative dimension cannot be turned into pixel margins, so it is handled
        // exactly like an undeclared area rather than producing bogus edges.
        if (preset == ArPreset.None || videoW <= 0 || videoH <= 0)
            return o with { BlankingFramingEnabled = true }; // measure the picture, do not guess at its geometry
        // The pixel aspect ratio is passed through so that anamorphic pictures get margins from
        // their display shape, not their stored width.
        var (t, b, l, r) = preset.ToPixelMargins(videoW, videoH, pixelAspectRatio);
        return o with { BlankingTop = t, BlankingBottom = b, BlankingLeft = l, BlankingRight = r };
    }

    /// <summary>The margins the picture group measures this delivery against, by the same rule as the
    /// pass itself: measured where available, else the declared preset, else known-to-be-nothing.</summary>
    public static EdgeMargins ExpectedMargins(
        ArPreset preset, int videoW, int videoH, double pixelAspectRatio, EdgeMargins? measured = null)
    {
        // Must follow the same precedence as WithPictureArea, or the expected margins would
        // disagree with what the pass blanked against.
        if (measured is { } m) return m;
        // The default value stands for "no known edges", matching the case where WithPictureArea
        // turns framing measurement on instead.
        if (preset == ArPreset.None || videoW <= 0 || videoH <= 0) return default;
        var (t, b, l, r) = preset.ToPixelMargins(videoW, videoH, pixelAspectRatio);
        // Named arguments because the tuple order (top, bottom, left, right) differs from the
        // constructor order (left, top, right, bottom).
        return new(Left: l, Top: t, Right: r, Bottom: b);
    }

    /// The deep pass: the defaults plus the frame-walking probes, the container probe, the AS-11 check,
    /// audio levels and blanking.
    public static AnalysisOptions Deep { get; } = AnalysisOptions.Default with
    {
        BlackFrameEnabled = true, TemporalFreezeEnabled = true, LevelStatsEnabled = true, PseEnabled = true,
        CombingEnabled = true, MacroblockEnabled = true, BandingEnabled = true, DeadPixelEnabled = true,
        ContainerProbeEnabled = true, As11CheckEnabled = true, AudioLevelEnabled = true,
        BlankingEnabled = true,
    };

    /// <summary>The common strip heights offered to the user.</summary>
    public static readonly IReadOnlyList<ArPreset> PictureAreas =
        new[] { ArPreset.None, ArPreset.TwoForty_1, ArPreset.TwoThirtyNine_1, ArPreset.TwoThirtyFive_1,
                ArPreset.TwoTwenty_1, ArPreset.Two_1, ArPreset.OneNinety_1, ArPreset.OneEightyFive_1,
                ArPreset.Sixteen_9, ArPreset.OneSixtySix_1, ArPreset.OneThirtyThree_1, ArPreset.OneThreeSevenFive_1,
                ArPreset.Five_4, ArPreset.One_1, ArPreset.Four_5, ArPreset.Nine_16 };
}
