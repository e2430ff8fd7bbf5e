/*
 * Turns a clip path into per-frame hashes. HashAsync probes and hashes the picture first, then the
 * sound, because the audio pass needs the frame rate that the video probe put into the ClipInfo.
 * The picture is decoded once at the preset's dHash grid, and a second time at the pHash size only
 * when the preset asks for pHash. One progress callback spans both decodes. The sound is decoded
 * whole and cut into windows one video frame long, and each window is tapered, run through an
 * in-place FFT and reduced to band energies.
 */
using System.Numerics;

namespace SelreRa.Core.Decut;

/// <summary>
/// Decodes one clip with ffmpeg and fingerprints it for the accuracy preset: a difference hash per
/// frame on the preset's grid (9×8 as 64 bits, otherwise as a wide hash), a vertical hash on the
/// same grid when the preset uses it, a 32×32 DCT hash when the preset uses pHash, and one 32-bit
/// audio fingerprint per video frame.
/// </summary>
public static class DecutClipHasher
{
    private const int AudioRate = 8000;
    private const int AudioBands = 33;
    private const int FftSize = 1024;

    public static async Task<DecutClipHashes> HashAsync(string path, AccuracyLevel level, bool audio,
        IProgress<int>? progress, string? ffmpegPath = null, string? ffprobePath = null, CancellationToken ct = default)
    {
        var v = await HashVideoAsync(path, level, progress, ffmpegPath, ffprobePath, ct).ConfigureAwait(false);
        // Audio runs after video and takes v.Clip, so its frame count follows the probed frame
        // rate; with audio off, Compose gets null.
        var a = audio ? await HashAudioAsync(path, v.Clip, ffmpegPath, ct).ConfigureAwait(false) : null;
        return DecutClipHashes.Compose(v, a);
    }

    public static async Task<DecutVideoHashes> HashVideoAsync(string path, AccuracyLevel level,
        IProgress<int>? progress, string? ffmpegPath = null, string? ffprobePath = null, CancellationToken ct = default)
    {
        var pr = await DecutFrameExtractor.ProbeAsync(path, ffprobePath, ct).ConfigureAwait(false);
        var clip = new ClipInfo(path, Path.GetFileName(path), pr.Duration, pr.Fps,
            pr.Width, pr.Height, pr.Codec, pr.BitrateKbps, pr.FrameCount);
        var preset = AccuracyPreset.For(level);
        int passes = preset.UsePHash ? 2 : 1;
        int pass = 0;
        // Percent makes a fresh reporter for each decode that reads pass at report time and maps
        // each pass to its share of 0–99. With two passes and 1000 frames, 500 frames into pass 1
        // give (100 + 50) / 2 = 75. The 99 cap leaves 100 for the final report, and Math.Max
        // guards a zero frame count.
        IProgress<int>? Percent() => progress == null ? null : new SyncProgress(frames =>
            progress.Report((int)Math.Min(99, (pass * 100L + frames * 100L / Math.Max(1, pr.FrameCount)) / passes)));

        var w = preset.DHashWidth;
        var h = preset.DHashHeight;
        // Only the 9×8 grid fits 64 bits (8 rows of 8 differences), so exactly one of d64 and wide
        // is filled and the other stays empty.
        bool narrow = w == 9 && h == 8;
        var d64 = new List<ulong>();
        var wide = new List<BigInteger>();
        var vhash = new List<BigInteger>();
        await DecutFrameExtractor.ExtractAsync(path, w, h, px =>
        {
            if (narrow) d64.Add(FrameHasher.DHash(px));
            else wide.Add(FrameHasher.DHashN(px, w, h));
            if (preset.UseVHash) vhash.Add(FrameHasher.VHashN(px, w, h));
        }, pr.PixFmt, Percent(), ffmpegPath, ct).ConfigureAwait(false);

        var phash = new List<ulong>();
        if (preset.UsePHash)
        {
            // Set before the second decode so that its reports fill the upper half of the range.
            pass = 1;
            await DecutFrameExtractor.ExtractAsync(path, FrameHasher.PHashSize, FrameHasher.PHashSize,
                px => phash.Add(FrameHasher.PHash(px)), pr.PixFmt, Percent(), ffmpegPath, ct).ConfigureAwait(false);
        }
        progress?.Report(100);
        return new DecutVideoHashes(clip, pr.PixFmt, level, d64.ToArray(), wide.ToArray(), phash.ToArray(), vhash.ToArray());
    }

    /// <summary>
    /// One fingerprint per video frame from the clip's 8 kHz mono sound: the frame's spectrum in 33
    /// bands between 300 Hz and 3 kHz, and bit m set when the energy step from band m to m+1 grew
    /// since the previous frame. Silence gives zero. A clip without sound is not available.
    /// </summary>
    public static async Task<DecutAudioHashes> HashAudioAsync(string path, ClipInfo clip, string? ffmpegPath = null,
        CancellationToken ct = default)
    {
        var audio = await DecutFrameExtractor.ExtractAudioAsync(path, ffmpegPath, ct).ConfigureAwait(false);
        if (!audio.Available || clip.Fps <= 0) return new DecutAudioHashes(false, []);
        var s = audio.Samples;
        // One hash per whole video frame of sound: 80,000 samples at 25 fps is 10 s, which gives
        // 250 frames; a trailing part frame is dropped.
        var frames = (int)Math.Floor(s.Length / (double)AudioRate * clip.Fps);
        var hashes = new uint[frames];
        var prev = new double[AudioBands];
        var edges = new int[AudioBands + 1];
        for (var m = 0; m <= AudioBands; m++)
            edges[m] = (int)Math.Round(300 * Math.Pow(10, m / (double)AudioBands) * FftSize / AudioRate);
        var re = new double[FftSize];
        var im = new double[FftSize];
        var energy = new double[AudioBands];
        for (var f = 0; f < frames; f++)
        {
            ct.ThrowIfCancellationRequested();
            var from = (int)Math.Floor(f / clip.Fps * AudioRate);
            var to = Math.Min(s.Length, (int)Math.Floor((f + 1) / clip.Fps * AudioRate));
            // A frame spans 8000 / fps samples (320 at 25 fps); more than 1024 is cut and fewer is
            // zero-padded.
            var n = Math.Min(FftSize, to - from);
            // Fft overwrites both arrays in place, so without clearing, the last frame's spectrum
            // would fill this frame's padding.
            Array.Clear(re);
            Array.Clear(im);
            for (var i = 0; i < n; i++)
                re[i] = s[from + i] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / Math.Max(1, n - 1)));
            Fft(re, im);
            for (var m = 0; m < AudioBands; m++)
            {
                var e = 0.0;
                // Each band sums at least one bin even where rounding puts two edges on the same
                // bin.
                for (var k = edges[m]; k < Math.Max(edges[m] + 1, edges[m + 1]); k++)
                    e += re[k] * re[k] + im[k] * im[k];
                energy[m] = e;
            }
            uint bits = 0;
            // Frame 0 has no previous energies and stays zero. Only 32 of the 33 band steps fit a
            // uint, so m runs to 31. The 1e-9 margin keeps unchanged energies, such as all-zero
            // silence, from setting bits.
            if (f > 0)
                for (var m = 0; m < AudioBands - 1; m++)
                    if (energy[m] - energy[m + 1] - (prev[m] - prev[m + 1]) > 1e-9)
                        bits |= 1u << m;
            hashes[f] = bits;
            // Copied rather than shared, because energy is overwritten by the next frame.
            Array.Copy(energy, prev, AudioBands);
        }
        return new DecutAudioHashes(true, hashes);
    }

    /// <summary>
    /// In-place forward radix-2 transform; the array length must be a power of two, which FftSize
    /// is.
    /// </summary>
    private static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // Bit-reversal permutation: j steps as a reversed counter, and each pair is swapped once,
        // only when i < j.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        // Butterfly stages of doubling length. The twiddle (cr, ci) starts at 1 and is turned by
        // e^(−2πi/len) at each step; the negative angle gives the forward transform.
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            double wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    double tr = re[b] * cr - im[b] * ci, ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    (cr, ci) = (cr * wr - ci * wi, cr * wi + ci * wr);
                }
            }
        }
    }

    /// <summary>
    /// Calls the delegate directly on the reporting thread, so pass and the frame count are read at
    /// the moment of each report.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
