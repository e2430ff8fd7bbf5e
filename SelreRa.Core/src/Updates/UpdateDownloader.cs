using System;

namespace SelreRa.Core.Updates;

/// <summary>
/// Progress snapshot of an update download.
/// </summary>
public readonly record struct UpdateProgress(long Received, long Total, long ResumedFrom,
                                              double BytesPerSecond, TimeSpan? Remaining);

/// <summary>
/// Result of an update download attempt.
/// </summary>
public sealed record UpdateDownloadResult(
    UpdateDownloadOutcome Outcome,
    string Path,
    long Received,
    long Total,
    string Detail,
    long FreeBytes = 0);
