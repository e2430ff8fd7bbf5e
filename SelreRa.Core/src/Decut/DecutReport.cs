namespace SelreRa.Core.Decut;

/// <summary>Audio comparison evidence for a clip pair.</summary>
public sealed record DecutAudioEvidence(
    AudioState State,
    int ComparedFrames,
    double RejectShare,
    double MeanDistance,
    double SilentShare);

/// <summary>Guard-lane evidence: distinct and shared shares and whether the guard passes.</summary>
public sealed record DecutGuardEvidence(
    double DistinctShare,
    double SharedShare,
    bool Passes);
