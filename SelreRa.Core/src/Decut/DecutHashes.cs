/*
 * Defines records that hold a clip's per-frame video hashes (a 64-bit and a wide difference hash,
 * plus PHash and VHash arrays), optional audio fingerprints, and a file stamp. Compose merges
 * separately produced video and audio results into one record, and ResampleTo re-times those
 * stored frames to a new rate.
 */
using System;
using System.Linq;
using System.Numerics;

namespace SelreRa.Core.Decut;

public sealed record DecutVideoHashes (ClipInfo Clip, string PixFmt, AccuracyLevel Level, ulong[] DHash64, BigInteger[] DHashWide, ulong[] PHash, BigInteger[] VHash)
{
    /// <summary>
    /// Counts frames from DHash64 and falls back to DHashWide when DHash64 is empty. PHash and
    /// VHash lengths are never consulted.
    /// </summary>
    public int Frames => DHash64.Length > 0 ? DHash64.Length : DHashWide.Length;
}

public sealed record DecutAudioHashes (bool Available, uint[] Hashes);

public sealed record DecutClipHashes (ClipInfo Clip, string PixFmt, AccuracyLevel Level, ulong[] DHash64, BigInteger[] DHashWide, ulong[] PHash, BigInteger[] VHash, uint[] Audio, bool AudioAvailable, bool AudioRequested)
{
    public int Frames => DHash64.Length > 0 ? DHash64.Length : DHashWide.Length;

    public static DecutClipHashes Compose(DecutVideoHashes v, DecutAudioHashes? audio) =>
        new(v.Clip, v.PixFmt, v.Level, v.DHash64, v.DHashWide, v.PHash, v.VHash, audio?.Hashes ?? [], audio?.Available ?? false, audio is not null);

    /// <summary>Re-time these hashes from <c>Clip.Fps</c> to <paramref name="fps"/> by picking a stored frame for each target frame.
    /// No decode takes place. Audio fingerprints are dropped and their available and requested flags cleared.</summary>
    public DecutClipHashes ResampleTo (double fps)
    {
        if (fps <= 0)
            throw new ArgumentOutOfRangeException(nameof(fps));
        var n = Frames;
        // An empty clip or a matching rate returns this unchanged, so its audio is kept.
        if (n is 0 || Math.Abs(Clip.Fps - fps) < 1e-9)
            return this;

        // For example, 100 frames at 25 fps resampled to 30 fps gives round(4 × 30) = 120 frames.
        var count = Math.Max(1, (int) Math.Round(n / Clip.Fps * fps));
        // Maps the centre of target frame i to a source index. At 25 to 30 fps, i = 119 gives
        // floor(119.5 / 30 × 25) = 99, clamped to n − 1.
        int At (int i) => Math.Min(n - 1, (int) Math.Floor((i + 0.5) / fps * Clip.Fps));
        T[] Pick <T> (T[] a) => a.Length is 0 ? a : [.. Enumerable.Range(0, count).Select(i => a[Math.Min(a.Length - 1, At(i))])];

        return this with {
            Clip            = Clip with { Fps = fps, FrameCount = (long) Math.Ceiling(Clip.Duration * fps) },
            DHash64         = Pick(DHash64),
            DHashWide       = Pick(DHashWide),
            PHash           = Pick(PHash),
            VHash           = Pick(VHash),
            Audio           = [],
            AudioAvailable  = false,
            AudioRequested  = false
        };
    }
}

public sealed record DecutClipStamp (string Path, string RelativePath, long Size, long ModifiedUtcTicks, long FrameCount, double Fps);
