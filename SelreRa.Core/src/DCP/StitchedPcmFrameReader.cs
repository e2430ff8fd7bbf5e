using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.DCP;

/// <summary>
/// Concatenates several <see cref="IPcmFrameReader"/> instances as one logical
/// PCM track, mirroring <see cref="StitchedMxfFrameReader"/> for audio. Reels
/// of a multi-reel composition share channel count, sample rate, and bit
/// depth; the composer asserts that contract on construction and exposes
/// the combined sample budget. <see cref="ReadSamples"/> transparently
/// crosses reel boundaries by finding the right underlying reader and
/// reading through its boundary if the requested range spans it.
/// </summary>
public sealed class StitchedPcmFrameReader : IPcmFrameReader
{
    private readonly IPcmFrameReader[] _readers;
    /// <summary>
    /// Running sample totals per reel, exclusive upper bounds, used just like the frame totals in
    /// the picture reader.
    /// </summary>
    private readonly long[] _cumSamples;
    private readonly int _channelCount;
    private readonly int _sampleRate;
    private readonly int _bitsPerSample;
    private readonly long _totalSamples;
    private readonly double _editRateFps;
    private readonly bool _isSmpte;
    private readonly string[] _channelLabels;
    private bool _disposed;

    public int ChannelCount        => _channelCount;
    public int SampleRate          => _sampleRate;
    public int BitsPerSample       => _bitsPerSample;
    public long TotalSamples       => _totalSamples;
    public double EditRateFps      => _editRateFps;
    public string[] ChannelLabels  => _channelLabels;
    public bool IsSMPTE            => _isSmpte;

    public StitchedPcmFrameReader(IReadOnlyList<IPcmFrameReader> readers)
    {
        if (readers == null) throw new ArgumentNullException(nameof(readers));
        if (readers.Count == 0) throw new ArgumentException("At least one reader is required.", nameof(readers));

        _readers = readers.ToArray();
        var first = _readers[0];
        _channelCount  = first.ChannelCount;
        _sampleRate    = first.SampleRate;
        _bitsPerSample = first.BitsPerSample;
        _editRateFps   = first.EditRateFps;
        _isSmpte       = first.IsSMPTE;
        // Channel labels and edit rate come from reel 0 and are not checked against later reels.
        _channelLabels = first.ChannelLabels;
        _cumSamples    = new long[_readers.Length];

        long running = 0;
        for (int i = 0; i < _readers.Length; i++)
        {
            var r = _readers[i];
            if (i > 0)
            {
                if (r.ChannelCount != _channelCount)
                    throw new InvalidOperationException(
                        $"Reel audio channel-count mismatch: reel 0 = {_channelCount}, " +
                        $"reel {i} = {r.ChannelCount}.");
                if (r.SampleRate != _sampleRate)
                    throw new InvalidOperationException(
                        $"Reel audio sample-rate mismatch: reel 0 = {_sampleRate} Hz, " +
                        $"reel {i} = {r.SampleRate} Hz.");
                if (r.BitsPerSample != _bitsPerSample)
                    throw new InvalidOperationException(
                        $"Reel audio bit-depth mismatch: reel 0 = {_bitsPerSample} bit, " +
                        $"reel {i} = {r.BitsPerSample} bit.");
            }
            // A reel reporting long.MaxValue, as the stream reader does, saturates this running
            // total.
            long ts = r.TotalSamples;
            if (ts <= 0)
                throw new InvalidOperationException(
                    $"Reel {i} audio reports non-positive TotalSamples ({ts}); cannot stitch.");
            running = ts > long.MaxValue - running ? long.MaxValue : running + ts;
            _cumSamples[i] = running;
        }
        _totalSamples = running;
    }

    public byte[] ReadSamples(long startSample, int count)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(StitchedPcmFrameReader));
        if (startSample < 0)         throw new ArgumentOutOfRangeException(nameof(startSample));
        if (count <= 0)              throw new ArgumentOutOfRangeException(nameof(count));
        // Reading at or beyond the end returns empty rather than throwing.
        if (startSample >= _totalSamples) return Array.Empty<byte>();

        // Clamp count to end-of-stitched-stream.
        long remainingTotal = _totalSamples - startSample;
        // After clamping, count never exceeds the samples left, so the cast cannot overflow.
        if (count > remainingTotal) count = (int)remainingTotal;

        // One sample is a frame across all channels: 6 channels at 24 bit is 18 bytes.
        int sampleSize = _channelCount * (_bitsPerSample / 8);
        // The product is int arithmetic, so very large counts overflow here.
        byte[] result = new byte[count * sampleSize];
        int written = 0;
        int need = count;
        long cursor = startSample;

        while (need > 0)
        {
            int reelIdx = LocateReel(cursor);
            long reelStart = reelIdx == 0 ? 0 : _cumSamples[reelIdx - 1];
            long inReelStart = cursor - reelStart;
            long inReelRemaining = _readers[reelIdx].TotalSamples - inReelStart;
            if (inReelRemaining <= 0)
                break; // shouldn't happen given _cumSamples invariant but safe
            // A range that crosses a boundary is split; the loop then continues in the next reel.
            int inReelCount = (int)Math.Min(need, inReelRemaining);

            byte[] slice = _readers[reelIdx].ReadSamples(inReelStart, inReelCount);
            // A partial trailing sample from a reel is dropped by the division.
            int copied = slice.Length / sampleSize;
            int copyBytes = copied * sampleSize;
            // No whole sample returned means no progress, so the loop stops instead of spinning.
            if (copyBytes == 0)
                break;

            System.Buffer.BlockCopy(slice, 0, result, written, copyBytes);
            written += copyBytes;
            need -= copied;
            cursor += copied;

            // If the underlying reader returned fewer samples than requested
            // (EOF mid-stream), stop — the stitched stream can't extend past
            // the last reel's EOF.
            if (copied < inReelCount) break;
        }
        // Trim result if we got fewer samples than asked (EOF).
        if (written < result.Length)
            System.Array.Resize(ref result, written);
        return result;
    }

    private int LocateReel(long globalSampleIndex)
    {
        int lo = 0, hi = _readers.Length - 1;
        while (lo < hi)
        {
            // The unsigned shift halves the sum without going negative on overflow.
            int mid = (lo + hi) >>> 1;
            if (_cumSamples[mid] <= globalSampleIndex) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var r in _readers)
        {
            // Every reel is disposed even if an earlier one throws.
            try { r.Dispose(); } catch { /* suppress secondary exceptions */ }
        }
    }
}
