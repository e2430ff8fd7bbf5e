/*
 * Groups one region's analysis, accuracy level and transport mode with telemetry for viewers A and
 * B.
 */
namespace SelreRa.Core.Decut;

public sealed record DecutTelemetryInput(
    DecutAnalysis Analysis,
    DecutRegion Region,
    int RegionNumber,
    AccuracyLevel Level,
    DecutTransportMode Mode,
    DecutViewerTelemetry A,
    DecutViewerTelemetry B,
    long LinkOffsetFrames);
