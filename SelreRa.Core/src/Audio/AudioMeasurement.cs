using SelreRa.Core.DCP;

namespace SelreRa.Core.Audio;

/// <summary>
/// The reading loop behind a whole-program audio measurement: decoded PCM is run through
/// <see cref="AudioLevelAnalyzer"/>.
///
/// The loop reads in chunks of up to 48000 samples on the caller's thread. Cancellation and the
/// decode yield are both checked between chunks, and progress is reported per chunk. A read that
/// returns nothing ends the loop, and the span actually read is returned.
/// </summary>
public static class AudioMeasurement
{
    /// <summary>
    /// Measures the span from startSample over sampleCount samples, clamped to the stream; a count
    /// of zero or less means to the end. Channel count and rate fall back to 1 and 48000 for the
    /// analyzer only, since ReadLoop rejects non-positive metadata anyway.
    /// </summary>
    public static AudioMeasurementResult Measure(
        IPcmFrameReader reader,
        long startSample,
        long sampleCount,
        IReadOnlyList<DcpChannel> roles,
        LoudnessLayout layout,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        Action<bool>? onYield = null)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        AudioLevelAnalyzer analyzer = new AudioLevelAnalyzer(
            reader.ChannelCount > 0 ? reader.ChannelCount : 1,
            reader.SampleRate > 0 ? reader.SampleRate : 48_000,
            roles: roles,
            layout: layout);
        (long start, long count, long read) = ReadLoop(reader, startSample, sampleCount,
            (f32, got) => analyzer.Feed(f32, got), progress, ct, onYield);
        // The result reports the span asked for and the span read separately, so a short read is
        // visible to the caller.
        return new AudioMeasurementResult(analyzer.Finish(), start, count, read, reader.SampleRate);
    }

    /// <summary>Bit depths the loop reads: 16, 24 and 32-bit integer PCM.</summary>
    internal static (long start, long count, long read) ReadLoop(
        IPcmFrameReader reader,
        long startSample,
        long sampleCount,
        Action<float[], int> feed,
        IProgress<int>? progress,
        CancellationToken ct,
        Action<bool>? onYield)
    {
        int channels = reader.ChannelCount;
        int bits = reader.BitsPerSample;
        int sampleRate = reader.SampleRate;
        long totalSamples = reader.TotalSamples;
        // Bad metadata throws before anything is read; a zero channel count would also divide by
        // zero in the frame count below.
        if (channels <= 0 || sampleRate <= 0 || totalSamples <= 0L)
            throw new InvalidOperationException(
                $"Audio reports invalid metadata: ch={channels}, sr={sampleRate}, total={totalSamples}");
        switch (bits)
        {
            case 16:
            case 24:
            case 32: break;
            default: throw new NotSupportedException($"Unsupported bit depth: {bits}.");
        }

        // The start is clamped into [0, totalSamples]; a start at the end gives a span of zero and
        // the loop never runs.
        if (startSample < 0L) startSample = 0L;
        if (startSample > totalSamples) startSample = totalSamples;
        // Example: total 100000, start 90000, count 48000 gives end 100000 and span 10000.
        long end = sampleCount <= 0L ? totalSamples : Math.Min(totalSamples, startSample + sampleCount);
        long span = end - startSample;

        // Fixed scratch, sized for one full chunk
        float[] scratch = new float[48_000 * channels];
        long cursor = startSample;
        while (cursor < end)
        {
            ct.ThrowIfCancellationRequested();
            // Runs before every read, so a busy decoder pauses measurement between chunks, never
            // inside one.
            DecodeBudget.WaitForQuiet(ct, onYield);
            long want = Math.Min(48_000L, end - cursor);
            // The cast is safe because want never exceeds 48000.
            byte[] slice = reader.ReadSamples(cursor, (int)want);
            // Frames come from the bytes actually returned, capped at want; a short slice yields
            // fewer frames and the cursor advances only by those.
            int frames = Math.Min(
                (int)want, slice.Length / (channels * (bits / 8)));
            if (frames <= 0) break; // nothing more to read: count what we got
            int values = frames * channels;
            // Only the first values entries of scratch are filled; feed must read just frames ×
            // channels of them, since the tail keeps the previous chunk.
            for (int i = 0; i < values; i++) scratch[i] = ReadSampleAsFloat(slice, i * (bits / 8), bits);
            feed(scratch, frames);
            cursor += frames;
            // Percent of the requested span. Example: 24000 of 96000 read reports 25. A span of
            // zero cannot reach here, so the 100 branch is a guard only.
            progress?.Report(span > 0L ? (int)((cursor - startSample) * 100L / span) : 100);
        }
        return (startSample, span, cursor - startSample);
    }

    /// <summary>
    /// Little-endian signed PCM scaled to [-1, 1). For 24-bit, shifting left 8 and then
    /// arithmetically right 8 sign-extends bit 23: bytes FF FF FF give -1, scaled to about
    /// -1.19e-7. Unlisted depths yield 0.
    /// </summary>
    internal static float ReadSampleAsFloat(byte[] b, int o, int bits) => bits == 16
        ? (short)(b[o] | (b[o + 1] << 8)) * (1.0f / 32768)
        : bits == 24
        ? ((b[o] | (b[o + 1] << 8) | (b[o + 2] << 16)) << 8 >> 8) * (1.0f / (1 << 23))
        : bits == 32
        ? BitConverter.ToInt32(b, o) * (1.0f / (1L << 31))
        : 0f;
}
