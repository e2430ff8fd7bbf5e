namespace SelreRa.Core.QC;

/// <summary>One per-sample reading of the signal levels for a given asset.</summary>
public sealed record LevelSample(
    double TimeMs,
    int    FrameIndex,
    double Mean,
    double Min,
    double Max,
    double P10,
    double P90,
    double BrngPct,
    // Additional signal metrics (0 when not measured)
    double CbMean       = 0, double CbMin      = 0, double CbMax      = 0,
    double CrMean       = 0, double CrMin      = 0, double CrMax      = 0,
    double SatMean      = 0, double SatMin     = 0, double SatMax     = 0,
    double RgbClipFrac  = 0,
    double RMean        = 0, double RMin       = 0, double RMax       = 0,
    double GMean        = 0, double GMin       = 0, double GMax       = 0,
    double BMean        = 0, double BMin       = 0, double BMax       = 0,
    double RedFraction  = 0,
    double Michelson    = 0,
    double SpatialExtent = 0,
    double FrameLumaDelta = 0);

/// <summary>Thresholds used to decide PASS / WARN / FAIL for the legality check.</summary>
public sealed record LegalityLimits(
    double YminLegal,
    double YmaxLegal,
    double BrngWarnPct,
    string Mode,
    double LumaPeakAreaPct = 0.01,
    int    BitDepth        = 8);
