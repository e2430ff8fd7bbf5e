using SelreRa.Core.DCP;

namespace SelreRa.Core.Decode;

/// <summary>
/// Adapter that wraps any <see cref="IPcmFrameReader"/> as an
/// <see cref="IAudioSource"/>. Bridges PCM-reader sources to the
/// pipeline's audio interface.
///
/// Position is tracked locally so callers don't need random access to
/// the underlying reader. ReadFrame() pulls up to <c>samplesPerFrame</c>
/// samples per call, converts source-bit-depth samples to 32-bit
/// little-endian IEEE float, and returns the resulting frame.
/// </summary>
public sealed class PcmReaderAudioSource : IAudioSource
{
    /// <summary>
    /// Samples per channel per ReadFrame() call (10 ms at 48 kHz).
    /// Callers can override at construction.
    /// </summary>
    public const int DefaultSamplesPerFrame = 480;

    private readonly IPcmFrameReader _reader;
    private readonly int _samplesPerFrame;
    /// <summary>
    /// Position is counted in per-channel sample frames, not in bytes or interleaved samples.
    /// </summary>
    private long _position;
    private bool _disposed;

    public PcmReaderAudioSource(IPcmFrameReader reader, int samplesPerFrame = DefaultSamplesPerFrame)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        if (samplesPerFrame <= 0)
            throw new ArgumentOutOfRangeException(nameof(samplesPerFrame),
                "samplesPerFrame must be positive (typical: 480 for 10 ms at 48 kHz).");
        _samplesPerFrame = samplesPerFrame;
        _position = 0;
    }

    public int ChannelCount => _reader.ChannelCount;
    public int SampleRate => _reader.SampleRate;
    public int BitsPerSample => 32; // Samples are written as 32-bit float.
    public string[] ChannelLabels => _reader.ChannelLabels;

    public long TotalSamples => _reader.TotalSamples;
    public long Position
    {
        get { ThrowIfDisposed(); return _position; }
    }
    public bool IsAtEnd
    {
        get { ThrowIfDisposed(); return _position >= _reader.TotalSamples; }
    }

    public void Seek(long sampleOffset)
    {
        ThrowIfDisposed();
        if (sampleOffset < 0) sampleOffset = 0;
        // Seek clamps to [0, TotalSamples] instead of throwing. Seeking to the end makes the next
        // ReadFrame return null.
        if (sampleOffset > _reader.TotalSamples) sampleOffset = _reader.TotalSamples;
        _position = sampleOffset;
    }

    public AudioFrame? ReadFrame()
    {
        ThrowIfDisposed();
        if (_position >= _reader.TotalSamples) return null;

        long remaining = _reader.TotalSamples - _position;
        // The last frame can be shorter than samplesPerFrame. For example, with 1000 total samples
        // and 480 per frame, the reads are 480, 480 and 40.
        int take = (int)Math.Min(_samplesPerFrame, remaining);

        long startSample = _position;
        byte[] sourceBytes = _reader.ReadSamples(_position, take);

        int sourceBitsPerSample = _reader.BitsPerSample;
        int sourceBytesPerSample = sourceBitsPerSample / 8;
        int channelCount = _reader.ChannelCount;
        int sourceFrameBytes = channelCount * sourceBytesPerSample;

        // The sample count comes from the bytes actually returned, not from take, so a short read
        // from the reader shrinks the frame. Any leftover partial sample frame is dropped.
        int sampleCountActual = sourceFrameBytes > 0
            ? sourceBytes.Length / sourceFrameBytes
            : 0;

        // An empty read ends the stream with null even if Position is below TotalSamples, so
        // Position never advances past data the reader did not return.
        if (sampleCountActual == 0) return null;

        // Convert source samples to float32 LE. Source format is little-endian
        // 16/24/32-bit signed PCM (other depths throw).
        int totalSamples = sampleCountActual * channelCount;
        var encoded = new byte[totalSamples * 4];
        // Interleaved samples are converted one at a time. Output keeps the source channel order,
        // with 4 bytes per sample.
        for (int s = 0; s < totalSamples; s++)
        {
            int sourceOffset = s * sourceBytesPerSample;
            float value = ReadSampleAsFloat(sourceBytes, sourceOffset, sourceBitsPerSample);

            // Store the float's IEEE-754 bit pattern.
            int sample32 = BitConverter.SingleToInt32Bits(value);

            int outOffset = s * 4;
            // The bytes are written least significant first, so the output is little-endian
            // whatever the host byte order.
            encoded[outOffset + 0] = (byte)(sample32 & 0xFF);
            encoded[outOffset + 1] = (byte)((sample32 >> 8) & 0xFF);
            encoded[outOffset + 2] = (byte)((sample32 >> 16) & 0xFF);
            encoded[outOffset + 3] = (byte)((sample32 >> 24) & 0xFF);
        }

        // Position advances by what was decoded, which can be less than take.
        _position += sampleCountActual;
        return new AudioFrame(encoded, sampleCountActual, startSample);
    }

    private static float ReadSampleAsFloat(byte[] bytes, int byteOffset, int bitsPerSample)
    {
        switch (bitsPerSample)
        {
            case 16:
                short s16 = (short)(bytes[byteOffset] | (bytes[byteOffset + 1] << 8));
                // Dividing by 2^15 maps the range to [-1, 1). For example, -32768 gives -1.0 and
                // 32767 gives about 0.99997.
                return s16 / 32768.0f;
            case 24:
                int s24 = (bytes[byteOffset] | (bytes[byteOffset + 1] << 8) | (bytes[byteOffset + 2] << 16));
                // Copies bit 23 into the top byte so negative 24-bit values stay negative. For
                // example, 0xFFFFFF gives -1.
                if ((s24 & 0x800000) != 0) s24 |= unchecked((int)0xFF000000); // sign extend
                return s24 / 8388608.0f;
            case 32:
                int s32 = BitConverter.ToInt32(bytes, byteOffset);
                // The int is converted to float before the divide, so 32-bit precision drops to
                // about 24 bits. BitConverter uses host byte order, while the 16- and 24-bit cases
                // are explicitly little-endian.
                return s32 / 2147483648.0f;
            default:
                throw new NotSupportedException(
                    $"PcmReaderAudioSource: unsupported source bit depth {bitsPerSample}. " +
                    $"Supported: 16, 24, 32.");
        }
    }

    public void Dispose()
    {
        // Dispose can be called more than once, and the wrapped reader is disposed only the first
        // time. This object owns the reader.
        if (_disposed) return;
        _disposed = true;
        _reader.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(PcmReaderAudioSource));
    }
}
