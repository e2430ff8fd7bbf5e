/*
 * Holds one immutable value record for a run of frames on one edge, with frame, millisecond and
 * timecode bounds, measured and reference pixel figures, and a severity.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SelreRa.Core.Diagnostics;
using SkiaSharp;

namespace SelreRa.Core.QC;

/// <summary>
/// Parameters after TolerancePx have defaults, so callers may omit them: OccurrenceCount starts at
/// 1, the rest at zero or false.
/// </summary>
public sealed record BlankingRunReport(
    string Edge,
    int StartFrameIndex,
    int EndFrameIndex,
    long StartMs,
    long EndMs,
    string StartTimecode,
    string EndTimecode,
    int DetectedAtStart,
    int PeakDeviationPx,
    int ReferencePx,
    QcSeverity Severity,
    int TolerancePx,
    int MinDetected = 0,
    int MaxDetected = 0,
    bool IsFringe = false,
    bool IsReferenceAdvisory = false,
    int OccurrenceCount = 1,
    long AggregateDeviantMs = 0,
    bool IsTransientRecession = false,
    bool IsUnexpectedBar = false)
{
    /// <summary>
    /// Optional map from string keys to integers, settable only in an object initializer; null when
    /// unset.
    /// </summary>
    public IReadOnlyDictionary<string, int>? EdgeDetections { get; init; }

    /// <summary>
    /// Holds reports of this same type, so one report can group others; null when unset.
    /// </summary>
    public IReadOnlyList<BlankingRunReport>? Parts { get; init; }
}
