namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// One lane's sample stream — time/frame provenance plus the (possibly derived)
/// per-frame value. Min and Max carry the band envelope for band lanes; for line
/// lanes both are zero and only Value is read.
/// </summary>
public sealed record LaneSample(
    double TimeMs,
    int FrameIndex,
    double Value,
    double Min = 0.0,
    double Max = 0.0);
