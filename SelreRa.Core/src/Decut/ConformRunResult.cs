namespace SelreRa.Core.Decut;

/// <summary>What conform resolves to: the plan plus the evidence every report
/// reads.</summary>
/// <remarks>
/// Exists so a verdict, a per-rail name and a cut are derived <i>once</i> and read
/// onward. Nothing here is an approximation — the shifts are the cuts, and the
/// <see cref="Facts"/> are the measurements the window search actually scored.
/// </remarks>
public sealed record ConformRunResult(
    ConformPlan Plan,
    System.Collections.Generic.IReadOnlyDictionary<string, ConformFacts> Facts,
    string RenderPath,
    double RenderFps,
    System.Collections.Generic.IReadOnlyList<(string Path, string Reason)> Skipped)
{
    /// <summary>Each input's discrete decode path: what the optimizer measured, and
    /// therefore what conformance must be judged against. They differ wherever
    /// rational resampling interpolates.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string> DecodePaths { get; init; } =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

    /// <summary>What the run measured the conformed render at (it is <i>probed</i>,
    /// not assumed — their point is to catch what a model got wrong).</summary>
    public int RenderWidth { get; init; }

    /// <summary>See <see cref="RenderWidth"/>.</summary>
    public int RenderHeight { get; init; }

    /// <summary>The per-rail-per-output <i>measured</i> picture differences behind
    /// <see cref="Plan"/>'s windows, which were chosen to minimise its sum. Carried
    /// so a verdict can report <i>how well optimised</i> the windows are rather than
    /// quoting only the raw diff their shifts are applied against. Null where no
    /// optimizer ran. Only the synthesized joint conform (<see cref="Synthesize"/>)
    /// measures picture, so the picture-less <see cref="Create"/> leaves it null and
    /// no region cache is paid for it there.</summary>
    public ConformMeasure Measure { get; init; }

    /// <summary>Picture-level recovery, when the pipeline ran it. Carried so a
    /// verdict can report what the picture steps contributed; null when they were
    /// unavailable.</summary>
    public DecutPictureConform.Report Picture { get; init; }

    /// <summary>Layout-only placement, when <i>external</i> conform's verdict asked
    /// for it. Dormant at unity and by default.</summary>
    public DecutConformNudge.Report Nudge { get; init; }
}
