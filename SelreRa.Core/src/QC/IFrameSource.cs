using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.QC;

/// <summary>
/// Managed video frame reader. Positions are presentation timestamps in <b>milliseconds</b>.
/// </summary>
public interface IFrameSource : IDisposable
{
    SessionInfo Info { get; }

    /// <summary>Returns null when no frame exists at (or before) the requested position.</summary>
    Task<RaldenixImage?> GetFrameAtAsync(long positionMs, CancellationToken ct = default);

    /// <summary>The frame at the source's current read position, or null at end of stream.</summary>
    Task<RaldenixImage?> GetCurrentFrameAsync(CancellationToken ct = default);

    /// <summary>
    /// Presentation timestamps (ms, ascending) of every decodable VIDEO frame of
    /// <paramref name="filePath"/>. Empty when unknown, so callers skip the verification instead of
    /// mistaking "could not be checked" for "the container dropped nothing".
    /// </summary>
    IReadOnlyList<long> ReadVideoFramePtsMs(string filePath) => Array.Empty<long>();

    /// <summary>
    /// Presentation timestamps (ms, ascending) the video stream's declared sample table says are
    /// CORRUPT. Empty when the container has no sample table or no corrupt sample.
    /// </summary>
    IReadOnlyList<long> ReadCorruptFramePtsMs(string filePath) => Array.Empty<long>();

    /// <summary>Same scan, reporting how far the packet walk has got.
    /// <paramref name="progress"/> is (offsetBytes, totalBytes); it is called on the scan thread,
    /// so an implementation that forwards it must marshal before it touches UI. The default
    /// ignores it.</summary>
    IReadOnlyList<long> ReadCorruptFramePtsMs(string filePath, Action<long, long> progress) =>
        ReadCorruptFramePtsMs(filePath);
}
