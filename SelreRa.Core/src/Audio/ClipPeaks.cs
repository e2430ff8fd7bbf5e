using System;
using System.IO;
using System.Linq;

namespace SelreRa.Core.Audio;

/// <summary>
/// What the interface needs to draw one clip in the cut list: its audio channels,
/// here so that the cache has somewhere to write it and so that the round trip to
/// it is tested apart from any display.
///
/// A <see cref="AudioAnalysis"/> is more than a drawing asks of it, so what comes
/// off disk is only the part that draws.
/// </summary>
public sealed record ClipPeaks(
    int Channels,
    double DurationSeconds,
    double HopSeconds,
    string[] ChannelNames,
    float[][] PeakDb,
    float[][] RmsDb)
{
    /// <summary>What a clip looks like when there is nothing to draw in it.</summary>
    public static ClipPeaks None(double duration) => new(0, duration, 0.1,
        Array.Empty<string>(), Array.Empty<float[]>(), Array.Empty<float[]>());

    /// <summary>
    /// Both a channel count and at least one hop are needed, so None and a zero-length clip draw
    /// nothing.
    /// </summary>
    public bool HasSound => Channels > 0 && PeakDb.Length > 0 && PeakDb[0].Length > 0;

    /// <summary>
    /// From a whole-file analysis. The hop is copied out of it rather than
    /// re-measured, so a cut and the file it came from draw from the same numbers.
    /// </summary>
    public static ClipPeaks From(AudioAnalysis a, double duration) =>
        a == null || a.ChannelPeakDbfsHop.Length == 0 ? None(duration) : new ClipPeaks(
            Channels: Math.Min(a.ChannelPeakDbfsHop.Length, a.ChannelRmsDbfs.Length),
            DurationSeconds: a.DurationSeconds > 0 ? a.DurationSeconds : duration,
            HopSeconds: a.HopSeconds > 0 ? a.HopSeconds : 0.1,
            ChannelNames: Enumerable.Range(0, Math.Min(a.ChannelPeakDbfsHop.Length, a.ChannelRmsDbfs.Length))
                .Select(k => k < a.ChannelNames.Length ? a.ChannelNames[k] : $"Ch {k + 1}").ToArray(),
            PeakDb: a.ChannelPeakDbfsHop.Take(Math.Min(a.ChannelPeakDbfsHop.Length, a.ChannelRmsDbfs.Length))
                .Select(x => (float[])x.Clone()).ToArray(),
            RmsDb: a.ChannelRmsDbfs.Take(Math.Min(a.ChannelPeakDbfsHop.Length, a.ChannelRmsDbfs.Length))
                .Select(x => (float[])x.Clone()).ToArray()
        );

    /// <summary>
    /// An <see cref="AudioAnalysis"/> carrying just the hop, which is all a drawing of
    /// it asks for. Integrated loudness is NaN: a clip is not measured for it.
    /// </summary>
    public AudioAnalysis AsAnalysis() => new()
    {
        Channels = Channels,
        DurationSeconds = DurationSeconds,
        HopSeconds = HopSeconds,
        ChannelNames = ChannelNames,
        ChannelPeakDbfsHop = PeakDb,
        ChannelRmsDbfs = RmsDb,
        IntegratedLufs = double.NaN,
    };

    // Raw little-endian rather than JSON: two floats per channel per hop means
    // thousands of clips of hundreds of numbers each, and a reload must not cost
    // a second.
    public void Write(BinaryWriter w)
    {
        // The hop count is taken from the first channel; longer channels are cut to it and shorter
        // ones padded with -120.
        var hops = Channels == 0 ? 0 : PeakDb[0].Length;
        w.Write(Channels);
        w.Write(hops);
        // The field order here must match Read exactly, because the format carries no tags.
        w.Write(HopSeconds);
        w.Write(DurationSeconds);
        // Exactly Channels names are expected back; if ChannelNames held a different number, the
        // stream would be misread.
        foreach (var n in ChannelNames) w.Write(n);
        for (int c = 0; c < Channels; c++)
        {
            for (int i = 0; i < hops; i++) w.Write(i < PeakDb[c].Length ? PeakDb[c][i] : -120f);
            for (int i = 0; i < hops; i++) w.Write(i < RmsDb[c].Length ? RmsDb[c][i] : -120f);
        }
    }

    public static ClipPeaks? Read(BinaryReader r)
    {
        try
        {
            var chans = r.ReadInt32();
            var hops = r.ReadInt32();
            var hop = r.ReadDouble();
            var dur = r.ReadDouble();
            // Bounds reject a corrupt header before any allocation; a zero or NaN hop fails the
            // !(hop > 0) test.
            if (chans < 0 || chans > 64 || hops < 0 || hops > 50_000_000 || !(hop > 0) || dur < 0) return null;
            var names = new string[chans];
            for (int c = 0; c < chans; c++) names[c] = r.ReadString();
            var peak = new float[chans][];
            var rms = new float[chans][];
            for (int c = 0; c < chans; c++)
            {
                peak[c] = new float[hops];
                for (int i = 0; i < hops; i++) peak[c][i] = r.ReadSingle();
                rms[c] = new float[hops];
                for (int i = 0; i < hops; i++) rms[c][i] = r.ReadSingle();
            }
            // Leftover bytes mean the record does not match the format, so it is rejected instead
            // of trusted.
            if (r.BaseStream.Position != r.BaseStream.Length) return null;
            return new ClipPeaks(chans, dur, hop, names, peak, rms);
        }
        catch (EndOfStreamException) { return null; }
    }
}
