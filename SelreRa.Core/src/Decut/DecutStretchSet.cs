/*
 * Records pair a list of stretches with per-clip accounting of frames, seconds, and per-kind frame
 * counts and percentages.
 */
using System.Collections.Generic;

namespace SelreRa.Core.Decut;

public sealed record DecutClipAccounting(
    long Frames,
    double Seconds,
    IReadOnlyDictionary<DecutStretchKind, long> FramesByKind,
    IReadOnlyDictionary<DecutStretchKind, double> PercentByKind);

/// <summary>
/// Holds the accounting for both clips plus one net running time in seconds.
/// </summary>
public sealed record DecutAccounting(
    DecutClipAccounting A,
    DecutClipAccounting B,
    double NetRunningSeconds);

public sealed record DecutStretchSet(
    IReadOnlyList<DecutStretch> Stretches,
    DecutAccounting Accounting);
