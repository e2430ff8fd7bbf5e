using System;
using System.IO;

namespace SelreRa.Core.DCP;

/// <summary>
/// <see cref="IPcmFrameReader"/> over a raw interleaved PCM byte stream — no
/// container, no header — exposing it as N interleaved tracks of
/// <c>bitsPerSample / 8</c> bytes per sample at a fixed sample rate.
/// </summary>
/// <remarks>
/// <para>
/// Interleaving: sample 0 of channel 0, sample 0 of channel 1, ..., sample 0
/// of channel N-1, sample 1 of channel 0, ...
/// </para>
/// <para>
/// Reads are sequential: <see cref="ReadSamples"/> must be called with a
/// <paramref name="startSample"/> equal to the number of samples read so far.
/// Random seek is rejected, since the underlying stream may be non-seekable.
/// </para>
/// <para>
/// <see cref="TotalSamples"/> reports <see cref="long.MaxValue"/> — the stream
/// length isn't always known up front.
/// </para>
/// </remarks>
public sealed class StreamPcmFrameReader : IPcmFrameReader
{
    private readonly Stream _stream;
    private readonly int _channelCount;
    private readonly int _sampleRate;
    private readonly int _bitsPerSample;
    private readonly double _editRateFps;
    private readonly string[] _channelLabels;
    private long _nextSample;
    private bool _eof;
    private bool _disposed;

    public int ChannelCount   => _channelCount;
    public int SampleRate     => _sampleRate;
    public int BitsPerSample  => _bitsPerSample;
    /// <summary>
    /// Callers must treat the stream's end as known only when a read comes back short or empty.
    /// </summary>
    public long TotalSamples  => long.MaxValue; // see remarks
    public double EditRateFps => _editRateFps;
    public string[] ChannelLabels => _channelLabels;
    public bool IsSMPTE       => false;

    /// <summary>
    /// Number of samples that have been read so far.
    /// </summary>
    public long NextSample => _nextSample;

    /// <param name="stream">Non-null readable stream positioned at the start
    /// of the interleaved PCM payload.</param>
    /// <param name="channelCount">Number of tracks the stream contains.</param>
    /// <param name="sampleRate">Samples per second per track.</param>
    /// <param name="bitsPerSample">Supported values: 16, 24, 32.</param>
    /// <param name="editRateFps">Edit rate reported by <see cref="EditRateFps"/>.</param>
    /// <param name="channelLabels">Optional per-channel labels. Defaults to
    /// <c>"Ch1"</c>..<c>"Ch&lt;N&gt;"</c> when null or when the count does not
    /// match <paramref name="channelCount"/>.</param>
    public StreamPcmFrameReader(
        Stream stream,
        int channelCount,
        int sampleRate,
        int bitsPerSample,
        double editRateFps,
        string[]? channelLabels = null)
    {
        // The stream is owned from here on and is disposed with this reader.
        _stream          = stream ?? throw new ArgumentNullException(nameof(stream));
        if (channelCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(channelCount));
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        // Only byte-aligned depths are accepted so that bitsPerSample / 8 gives the exact byte
        // width.
        if (bitsPerSample != 16 && bitsPerSample != 24 && bitsPerSample != 32)
            throw new ArgumentOutOfRangeException(nameof(bitsPerSample), "Expected 16, 24 or 32.");

        _channelCount  = channelCount;
        _sampleRate    = sampleRate;
        _bitsPerSample = bitsPerSample;
        _editRateFps   = editRateFps;

        // Labels of the wrong count are ignored entirely rather than padded or cut.
        if (channelLabels is not null && channelLabels.Length == channelCount)
        {
            _channelLabels = channelLabels;
        }
        else
        {
            _channelLabels = new string[channelCount];
            for (int i = 0; i < channelCount; i++)
                _channelLabels[i] = "Ch" + (i + 1);
        }
    }

    public byte[] ReadSamples(long startSample, int count)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(StreamPcmFrameReader));
        if (startSample < 0)  throw new ArgumentOutOfRangeException(nameof(startSample));
        if (count <= 0)       throw new ArgumentOutOfRangeException(nameof(count));
        // Sequential only: the start must equal the samples already returned, so a retry of the
        // same range after a read throws.
        if (startSample != _nextSample)
            throw new NotSupportedException(
                $"StreamPcmFrameReader is sequential: expected sample {_nextSample}, asked for {startSample}.");
        // Once the end is seen, later calls return empty without touching the stream again.
        if (_eof)
            return Array.Empty<byte>();

        int sampleSize = _channelCount * (_bitsPerSample / 8);
        // count times sampleSize is int arithmetic and can overflow for very large counts.
        byte[] buf = new byte[count * sampleSize];

        // Fill the buffer fully. Track how many bytes were actually read; if
        // EOF hits mid-fill, drop the partial sample at the boundary and mark
        // EOF so the next call returns empty.
        int read = 0;
        while (read < buf.Length)
        {
            // Stream.Read may return fewer bytes than asked without being at the end, so the loop
            // keeps reading until full or zero.
            int r = _stream.Read(buf, read, buf.Length - read);
            if (r <= 0) { _eof = true; break; }
            read += r;
        }

        // Partial trailing bytes are dropped: 10 bytes with a 4-byte sample keeps 2 samples and
        // discards 2 bytes.
        int wholeSamples = read / sampleSize;
        int truncated    = wholeSamples * sampleSize;
        if (truncated < buf.Length)
            System.Array.Resize(ref buf, truncated);

        // The position advances by whole samples only, so the next call must start exactly here.
        _nextSample += wholeSamples;
        return buf;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _stream.Dispose(); } catch { /* suppress secondary exceptions */ }
    }
}
