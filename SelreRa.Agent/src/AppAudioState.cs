using SelreRa.Core.Audio;

namespace SelreRa.Agent;

/// <summary>
/// The sound result already on screen, whatever this request was asked for. A
/// copy was taken under the &lt;see cref="DesktopAppBridge"/> gate and no more
/// work is done once it is returned.
/// </summary>
/// <param name="OpenPackage">
/// The package directory the sound results belong to, or <c>null</c> when
/// none are on screen. <c>sound_results</c> verifies it against the
/// requested package's identity fields before serialising <see cref="Verdict"/>.
/// </param>
/// <param name="OpenCplIndex">
/// The CPL <paramref name="Verdict"/> was computed for, or -1. Stage 15b's
/// conformed path emits one verdict per registered CPL; the single objective
/// <c>loudness</c> block beside those verdicts is still the first CPL's, so
/// only that verdict may carry this index and only the first CPL may carry
/// that verdict.
/// </param>
/// <param name="HasSound">There was a sound block for this package.</param>
/// <param name="Analyzing">A run was still going when the copy was taken.</param>
/// <param name="Progress">The run's progress, 0..100.</param>
/// <param name="Status">The run's progress line.</param>
/// <param name="AnalysisPackage">
/// The package directory <paramref name="Analysis"/> belongs to, or
/// <c>null</c> when there is no analysis artifact to serialise. Stage 15b's
/// reporting-only path keeps a previously computed loudness artifact on
/// screen independently of the verdicts above, so this is its own
/// provenance rather than one borrowed from the verdicts (DECISION-36).
/// </param>
/// <param name="AnalysisCplIndex">
/// The CPL <paramref name="Analysis"/> measured during an objective batch,
/// or -1.
/// </param>
/// <param name="Analysis">
/// The sequence's <c>audio-analysis.json</c> provenance, or <c>null</c> when
/// no conformed validation or single objective verdict has run. Carried
/// independently of <paramref name="Verdict"/>: Stage 15b's objective batch
/// emits one loudness block per registered CPL while the underlying analysis
/// belongs to the first CPL only (DECISION-35).
/// </param>
/// <param name="Verdict">
/// The already-computed single verdict, or <c>null</c> when none has run for
/// this package.
/// </param>
public sealed record AppAudioState(
    string? OpenPackage,
    int OpenCplIndex,
    bool HasSound,
    bool Analyzing,
    int Progress,
    string Status,
    string? AnalysisPackage,
    int AnalysisCplIndex,
    AudioAnalysis? Analysis,
    LeqMVerdict? Verdict);
