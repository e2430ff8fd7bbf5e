namespace SelreRa.Core.QC;

/// <summary>
/// The per-group switches, and how each one contributes to a run.
/// </summary>
/// <remarks>
/// Kept beside the run-state classification rather than inside the UI because every surface
/// that has to say why a group contributed nothing reads it.
/// </remarks>
public static class GroupRunStates
{
    /// <summary>True when the named group contributes to a run with these options. Groups with no
    /// switch in the catalog always contribute.</summary>
    public static bool IsEnabledIn(string groupKey, AnalysisOptions o) => groupKey switch
    {
        "signal" => o.LevelStatsEnabled,
        "frames" => o.TemporalFreezeEnabled || o.BlackFrameEnabled,
        "artifact" => o.CombingEnabled || o.CadenceEnabled || o.BandingEnabled || o.MacroblockEnabled || o.DeadPixelEnabled,
        "picture" => o.BlankingEnabled,
        "pse" => o.PseEnabled,
        "hdr" => o.HdrEnabled,
        "audio" => o.AudioLevelEnabled || o.AudioLanguageEnabled,
        "caption" => o.CaptionEnabled,
        "codes" => o.QrEnabled || o.UrlOcrEnabled,
        "container" => o.ContainerProbeEnabled || o.LineUpWanted,
        "ml" => o.ClassificationEnabled,
        _ => true,
    };

    /// <summary>The same options with this group's checks switched off.</summary>
    public static AnalysisOptions Disable(string groupKey, AnalysisOptions o) => groupKey switch
    {
        "signal" => o with { LevelStatsEnabled = false },
        "frames" => o with { TemporalFreezeEnabled = false, BlackFrameEnabled = false },
        "artifact" => o with { CombingEnabled = false, CadenceEnabled = false, BandingEnabled = false, MacroblockEnabled = false, DeadPixelEnabled = false },
        "picture" => o with { BlankingEnabled = false },
        "pse" => o with { PseEnabled = false },
        "hdr" => o with { HdrEnabled = false },
        "audio" => o with { AudioLevelEnabled = false, AudioLanguageEnabled = false },
        "caption" => o with { CaptionEnabled = false, CaptionWhisperEnabled = false },
        "codes" => o with { QrEnabled = false, UrlOcrEnabled = false, OcrCaptureAllText = false },
        "container" => o with { ContainerProbeEnabled = false, As11CheckEnabled = false, LineUpPreset = LineUpPreset.None },
        "ml" => o with { ClassificationEnabled = false },
        _ => o,
    };

    /// <summary>
    /// The one classifier for a group's run state, so the snapshot, the group page, and the
    /// export can never disagree about the same facts.
    /// </summary>
    /// <param name="groupKey">The registry key.</param>
    /// <param name="hasRun">Whether any scan has produced a report at all.</param>
    /// <param name="used">The received report's switches; null before any scan.</param>
    /// <param name="ifDeep">What the settings would be with Deep on — this machine's potential.</param>
    /// <param name="modelAvailable">False on a machine without the ML model.
    /// <b>Only consulted for <c>ml</c>.</b></param>
    /// <remarks>
    /// Resolved at the group's extreme (Deep on) rather than against what was asked: the
    /// question is what this machine contributes to a run, which is Deep's answer.
    /// The model-less branch wins over a plain Off, so the common machine answer ("no model, not its fault")
    /// never reads as a deliberate choice it wasn't.
    /// </remarks>
    public static GroupRunInfo For(
        string groupKey, bool hasRun, AnalysisOptions used, AnalysisOptions ifDeep, bool modelAvailable)
    {
        // The model check comes first so a model-less machine reads No model even when the group
        // is also switched off.
        if (groupKey == "ml" && !modelAvailable)
            return new(GroupRunState.NoModel, "No model",
                "The machine-learning checks need a model and none is installed on this machine, " +
                "so they did not run" + (hasRun ? "." : " and will not."));
        // Tested against the Deep-on settings: a group that is off even at its extreme is Off,
        // whatever this run asked for.
        if (!IsEnabledIn(groupKey, ifDeep))
            return new(GroupRunState.Off, "Off",
                "These checks are not switched on (see this group's settings), so they did not run.");
        // Off must be decided before this, so a switched-off group never shows as merely not run
        // yet.
        if (!hasRun)
            return new(GroupRunState.NotRunYet, "", "Not run yet.");
        // Reached only when Deep would enable the group but the received report's switches did
        // not, so the gap is Deep being off.
        if (!IsEnabledIn(groupKey, used))
            return new(GroupRunState.DeepOff, "Deep off",
                "These checks run only with Deep analysis, which was off, so nothing here means all clear.");
        // Every layer is on and a report exists, so the group contributed.
        return new(GroupRunState.Ran, "", "These checks ran.");
    }
}
