/*
 * Immutable per-viewer snapshot of load and motion flags, delivered versus target frame rate,
 * frame timings, late frames and shuttle settings.
 */
namespace SelreRa.Core.Decut;

public sealed record DecutViewerTelemetry(
    bool Loaded,
    bool Moving,
    double DeliveredFps,
    double TargetFps,
    double MeanMs,
    double WorstMs,
    int LateFrames,
    int WindowFrames,
    bool UsingCopy,
    bool HasCopy,
    int ShuttleSpeed,
    bool Reverse,
    bool Slow);
