using System;

namespace SelreRa.Core.DCP;

/// <summary>One projector cycle.</summary>
/// <param name="Frame">Frame number, a zero-based timeline read at roughly 24 fps. On VF ratings it follows the reel rather than counting frames.</param>
/// <param name="AtMs">Milliseconds from the start of the run at which this cycle fell.</param>
/// <param name="GapMs">Milliseconds since the previous cycle. <c>0</c> for the first.</param>
/// <param name="Buffer">Frames ready in the ring when this cycle began. On VF a cycle can fill several ring slots, so this need not fall by one each time.</param>
/// <param name="Depth">Ring capacity, or <c>-1</c> when unknown (the projector path, which holds one prepared frame).</param>
/// <param name="Kind">What reached the lens.</param>
public readonly record struct PresentSample(
    long Frame,
    double AtMs,
    double GapMs,
    int Buffer,
    int Depth,
    PresentKind Kind);

/// <summary>One decoder cycle.</summary>
/// <param name="Frame">Frame number the cycle produced, on the same timeline as <see cref="PresentSample.Frame"/>.</param>
/// <param name="AtMs">Milliseconds from the start of the run at which the cycle finished.</param>
/// <param name="ReadMs">Time reading the bytes from the mapped stream.</param>
/// <param name="DecodeMs">Time expanding them into pixels.</param>
public readonly record struct DecodeSample(
    long Frame,
    double AtMs,
    double ReadMs,
    double DecodeMs);

/// <summary>What one play-out run cost, in the terms that say why it was choppy.</summary>
/// <remarks>
/// Which decoder did the feeding - the background producer or the projector itself - is not recorded:
/// <c>--direct</c> exists to measure without the producer, and a version that could not switch it off could not
/// have made that comparison. Its time is spent either way, so <see cref="DecodeAvgMs"/> is good before and
/// after.
/// </remarks>
/// <param name="Shown">Cycles that composed a fresh picture.</param>
/// <param name="Seconds">Wall time from first to last cycle.</param>
/// <param name="ShownFps">Fresh pictures per second over the run.</param>
/// <param name="Late">Cycles that waited longer for a frame than the decoder's whole budget for it.</param>
/// <param name="MaxGapMs">Longest wait for a frame, in milliseconds.</param>
/// <param name="BufferMin">Lowest count found ready at a cycle, or <c>-1</c> when the ring's capacity was not recorded.</param>
/// <param name="Depth">Ring capacity, or <c>-1</c> when unknown.</param>
/// <param name="Waited">Cycles that stalled on an empty ring.</param>
/// <param name="Inline">Frames one projector thread found nothing prepared for, and produced itself with a synchronous read. This is the projector path's own fallback (<c>DcpShow.EnsureFrame</c>), not a sign of an under-provisioned ring: a projector that
/// holds one prepared frame will take it whenever the producer happens to be one behind.</param>
/// <param name="Decoded">Producer iterations recorded. Not every one of them became a frame - they can all have been repeats - so an empty trace writer reports <c>0</c> here.</param>
/// <param name="ReadAvgMs">Reading bytes from the mapped stream, averaged over those iterations.</param>
/// <param name="ReadMaxMs">The same, slowest iteration.</param>
/// <param name="DecodeAvgMs">Expanding bytes into pixels, averaged.</param>
/// <param name="DecodeMaxMs">The same, slowest.</param>
/// <param name="CapacityFps">What the decoder could have managed had it never waited, from its own time per iteration rather than from the net wall time of the run.</param>
public readonly record struct TraceSummary(
    int Shown,
    double Seconds,
    double ShownFps,
    int Late,
    double MaxGapMs,
    int BufferMin,
    int Depth,
    int Waited,
    int Inline,
    int Decoded,
    double ReadAvgMs,
    double ReadMaxMs,
    double DecodeAvgMs,
    double DecodeMaxMs,
    double CapacityFps)
{
    /// <summary>
    /// Times the projector went without a prepared frame: it either stalled on an empty ring
    /// (<see cref="Waited"/>) or produced the frame itself (<see cref="Inline"/>).
    /// </summary>
    public int Dry => Waited + Inline;

    /// <summary>
    /// True when the decoders did not keep up. Decides the closing wording of <see cref="Describe"/>.
    /// </summary>
    /// <remarks>
    /// <see cref="Inline"/> is checked on its own rather than only through the buffer-min test below, because the
    /// projector path does not record a buffer at all (<see cref="DcpShow.EnsureFrame"/> holds one prepared
    /// frame): its ring depth is <c>-1</c>, so that test could never fire there and a run that paused for a
    /// synchronous read still read as keeping up.
    /// </remarks>
    public bool UnderPressure => Dry > 0 || Depth > 0 && BufferMin < Depth / 2d;

    /// <summary>
    /// One sentence, for the place a run's numbers are read.
    /// </summary>
    public string Describe()
    {
        // Pressure switches the ending to the decoder's capacity, because once the ring ran low or
        // dry the shown rate only reflects how fast decoding went. When nothing ran dry and the
        // buffer stayed at or above half its depth, capacity says nothing about the run, so only
        // the buffer is mentioned. The invariant culture keeps the decimal point a dot whatever
        // the machine's locale, so the sentence reads the same everywhere.
        var wording = UnderPressure
            ? $"decoding flat out at about {CapacityFps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} fps"
            : "decoders kept the buffer full";

        // The format is fixed to the invariant culture for the same reason, so the one-decimal and
        // whole-millisecond figures never pick up a comma separator. BufferMin and Depth print as
        // they stand, so a run whose ring capacity was not recorded shows "buffer min -1/-1"; that
        // pair means unknown, not empty. Example: 2400 shown in 100.0 s gives 24.0 fps; with 3
        // waited and 2 inline, Dry is 5 and the run reads as under pressure even when depth is -1.
        // Averages print rounded to whole milliseconds, so an average of 0.4 ms appears as 0. The
        // pipe separators keep the groups (frames, lateness, buffer, decoder timing, verdict)
        // apart so the line can be split on them.
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0} shown in {1:0.0} s ({2:0.0} fps) | {3} late, worst gap {4:0} ms | " +
            "buffer min {5}/{6}, {7} waited, {8} decoded on the spot | " +
            "read {9:0} ms (max {10:0}) decode {11:0} ms (max {12:0}) | {13}",
            Shown, Seconds, ShownFps, Late, MaxGapMs, BufferMin, Depth, Waited, Inline,
            ReadAvgMs, ReadMaxMs, DecodeAvgMs, DecodeMaxMs, wording);
    }
}
