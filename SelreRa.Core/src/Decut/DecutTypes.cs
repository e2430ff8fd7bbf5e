/*
 * Declares the shared vocabulary of the decut comparison: clip checks, load status, edit
 * operations, outcomes, phases, transport and shuttle modes, stretch kinds, telemetry thresholds
 * and a frame pixel callback.
 */
namespace SelreRa.Core.Decut;

public enum DecutClipCheck { Same, Changed, Missing }

public enum DecutComparisonLoadStatus { Ok, NotAComparison, NewerSchema, Damaged }

public static class DecutHashSchema { public const int Version = 1; }

public enum DecutOperation { Match, Move, Replace, Insert, Delete }

public enum DecutOutcome { Identical, SameFootageNotIdentical, Reordered, Edited, NoSharedFootage }

public enum DecutPhase { ExtractingA, ExtractingB, Hashing, Aligning, DetectingMoves, Complete }

public enum DecutShuttleKind
{
    Forward,
    Reverse,
    SlowForward,
    SlowReverse,
}

public enum DecutStretchKind
{
    /// <summary>Common to both files.</summary>
    Match,
    /// <summary>Common to both but at different places.</summary>
    Moved,
    /// <summary>Only in the first file.</summary>
    AOnly,
    /// <summary>Only in the second file.</summary>
    BOnly,
    /// <summary>
    /// Replaced has value 4, after Match 0, Moved 1, AOnly 2 and BOnly 3.
    /// </summary>
    Replaced,
    /// <summary>
    /// Deleted and Inserted are aliases equal to AOnly and BOnly, so they compare equal to those
    /// members.
    /// </summary>
    Deleted = AOnly,
    Inserted = BOnly,
}

/// <summary>
/// Each Good threshold lies above its Warn counterpart: 0.95 over 0.8 for confidence and 0.95 over
/// 0.85 for delivered; SSIM has no warn level.
/// </summary>
public static class DecutTelemetryThresholds
{
    public const double ConfidenceGood = 0.95;
    public const double ConfidenceWarn = 0.8;
    public const double SsimGood = 0.95;
    public const double DeliveredGood = 0.95;
    public const double DeliveredWarn = 0.85;
}

public enum DecutTransportMode { Sync, Match, Free, Link }

public enum EditOp { Equal, Insert, Delete }

/// <summary>
/// A ReadOnlySpan cannot be stored on the heap, so a sink that keeps pixels past the call must copy
/// them.
/// </summary>
public delegate void FrameSink(ReadOnlySpan<byte> pixels);
