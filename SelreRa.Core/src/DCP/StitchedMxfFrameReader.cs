using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.DCP;

/// <summary>
/// Concatenates several <see cref="IMxfFrameReader"/> instances as one
/// logical track, so reels of a multi-reel composition can be read as a
/// single contiguous reader without the caller needing to know that the
/// reel boundaries exist.
/// </summary>
/// <remarks>
/// <para>
/// A global frame index is mapped to the owning reel and the frame index
/// within that reel, so frames past the end of the first reel are read from
/// the following reels.
/// </para>
/// <para>
/// The edit rate must be constant across all reels. The composer enforces
/// this by asserting edit-rate equality on construction; a mixed-rate input
/// throws rather than silently producing an off-by-N-frame timeline.
/// </para>
/// </remarks>
public sealed class StitchedMxfFrameReader : IMxfFrameReader
{
    private readonly IMxfFrameReader[] _readers;
    /// <summary>
    /// Running totals: reel i covers global frames from the previous entry up to but not including
    /// this one.
    /// </summary>
    private readonly int[] _cumFrames; // exclusive upper bound per reel
    private readonly int _totalFrameCount;
    private readonly double _editRateFps;
    private readonly bool _isSmpte;
    private bool _disposed;

    public int FrameCount => _totalFrameCount;
    public double EditRateFps => _editRateFps;
    public bool IsSMPTE => _isSmpte;

    /// <summary>
    /// Constructs a stitched reader that exposes the concatenation of
    /// <paramref name="readers"/> as a single logical track.
    /// </summary>
    /// <param name="readers">Reel readers in program order. Must be non-empty,
    /// every reader's <see cref="IMxfFrameReader.EditRateFps"/> must agree
    /// (within 0.001 fps), and every reader's <see cref="IMxfFrameReader.FrameCount"/>
    /// must be ≥ 1.</param>
    /// <exception cref="ArgumentNullException">The reader list is null.</exception>
    /// <exception cref="ArgumentException">The reader list is empty.</exception>
    /// <exception cref="InvalidOperationException">Edit rates differ across
    /// at least one reel; or any reel reports a non-positive FrameCount.</exception>
    public StitchedMxfFrameReader(IReadOnlyList<IMxfFrameReader> readers)
    {
        if (readers == null) throw new ArgumentNullException(nameof(readers));
        if (readers.Count == 0) throw new ArgumentException("At least one reader is required.", nameof(readers));

        // The list is copied, so later changes to the caller's list do not alter the stitched
        // track.
        _readers = readers.ToArray();
        _editRateFps = _readers[0].EditRateFps;
        // SMPTE flavour is taken from reel 0 only and is not compared across reels.
        _isSmpte     = _readers[0].IsSMPTE;
        _cumFrames   = new int[_readers.Length];

        int running = 0;
        for (int i = 0; i < _readers.Length; i++)
        {
            int f = _readers[i].FrameCount;
            // A zero-length reel would give two equal running totals and break the reel lookup, so
            // it is rejected.
            if (f <= 0)
                throw new InvalidOperationException(
                    $"Reel {i} reports non-positive FrameCount ({f}); cannot stitch.");
            if (i > 0)
            {
                double rate = _readers[i].EditRateFps;
                // The 0.001 fps tolerance lets 23.976 and 24000/1001 count as equal while still
                // rejecting 24 against 25.
                if (Math.Abs(rate - _editRateFps) > 0.001)
                    throw new InvalidOperationException(
                        $"Reel edit-rate mismatch: reel 0 = {_editRateFps:F3} fps, " +
                        $"reel {i} = {rate:F3} fps. SMPTE ST 429-7 requires equal " +
                        "edit rates across all reels of a composition.");
            }
            running += f;
            _cumFrames[i] = running;
        }
        _totalFrameCount = running;
    }

    public byte[] ReadFrame(int frameIndex)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(StitchedMxfFrameReader));
        if (frameIndex < 0 || frameIndex >= _totalFrameCount)
            throw new ArgumentOutOfRangeException(nameof(frameIndex),
                $"frameIndex {frameIndex} not in [0, {_totalFrameCount}).");

        // Binary-search for the owning reel — _cumFrames is monotonic.
        int reelIdx = LocateReel(frameIndex);
        // With totals {100, 250}, global frame 180 lands in reel 1 at local frame 80.
        int startInReel = reelIdx == 0 ? 0 : _cumFrames[reelIdx - 1];
        int localFrame = frameIndex - startInReel;
        return _readers[reelIdx].ReadFrame(localFrame);
    }

    private int LocateReel(int globalFrameIndex)
    {
        int lo = 0, hi = _readers.Length - 1;
        while (lo < hi)
        {
            // The unsigned shift halves the sum without going negative on overflow.
            int mid = (lo + hi) >>> 1;
            // A total equal to the index means the frame is past that reel, hence less-or-equal
            // moves right.
            if (_cumFrames[mid] <= globalFrameIndex) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before the reels are disposed so a second call returns at once.
        _disposed = true;
        foreach (var r in _readers)
        {
            // Every reel is disposed even if an earlier one throws.
            try { r.Dispose(); } catch { /* suppress secondary exceptions */ }
        }
    }
}
