namespace SelreRa.Core.Decut;

/// <summary>One region found on the timeline, with its times and frames in clips A and B.</summary>
public sealed record DecutRegion(
    string Id, DecutOperation Operation,
    double? AIn, double? AOut, double? BIn, double? BOut,
    long? AFrameIn, long? AFrameOut, long? BFrameIn, long? BFrameOut,
    double Confidence, double HashSimilarity, string MoveSourceId = null,
    double? SsimStart = null, double? SsimEnd = null);
