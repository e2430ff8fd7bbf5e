using System.Collections.Concurrent;

namespace SelreRa.Core.Decut;

/// <summary>
/// The timing nudge. A shot placed from a source played at another speed maps render frames onto
/// source frames with a phase the hashes cannot settle: the same picture repeats or skips. Here each
/// such placement is checked against the movement in the picture: the frame-to-frame change of the
/// render over the shot is compared with the source's at shifts of up to <see cref="Reach"/> source
/// frames, and a shift that follows the movement clearly better is taken. Placements at unity speed
/// are left as they are.
/// </summary>
public static class DecutConformNudge
{
    public const int Reach = 3;
    private const int Width = 32;
    private const int Height = 18;

    /// <summary>How many placements were checked, and how many were moved.</summary>
    public sealed record Report(int Checked, int Nudged);

    public static async Task<(ConformPlan, Report)> RefineAsync(ConformPlan plan, string renderPath, DecutProbe renderProbe,
        string renderKey, ConcurrentDictionary<string, DecutProbe> probes, Func<string, string> keyOf, string cacheDir,
        string? ffmpeg, CancellationToken ct)
    {
        static bool Retimed(ConformOption o) => o.Speed > 0 && Math.Abs(o.Speed - 1.0) > 1e-9;
        if (!plan.Shots.Any(s => s.Options.Any(Retimed)))
            return (plan, new Report(0, 0));

        var render = await MotionAsync(renderPath, renderProbe, renderKey, cacheDir, ffmpeg, ct).ConfigureAwait(false);
        var curves = new Dictionary<string, float[]>(StringComparer.Ordinal);
        int checkedCount = 0, nudged = 0;
        var shots = new List<ConformShot>(plan.Shots.Count);
        foreach (var shot in plan.Shots)
        {
            var options = new List<ConformOption>(shot.Options.Count);
            foreach (var o in shot.Options)
            {
                if (!Retimed(o) || !probes.TryGetValue(o.SourceId, out var pr)) { options.Add(o); continue; }
                ct.ThrowIfCancellationRequested();
                if (!curves.TryGetValue(o.SourceId, out var source))
                    curves[o.SourceId] = source = await MotionAsync(o.SourceId, pr, keyOf(o.SourceId), cacheDir, ffmpeg, ct).ConfigureAwait(false);
                checkedCount++;
                var shift = BestShift(render, shot.RenderStart, shot.RenderEnd, source, o.SourceStartFrame, o.Speed);
                if (shift == 0) { options.Add(o with { NudgedFrames = o.NudgedFrames ?? 0 }); continue; }
                nudged++;
                options.Add(o with { SourceStartFrame = o.SourceStartFrame + shift, NudgedFrames = shift });
            }
            shots.Add(shot with { Options = options });
        }
        return (plan with { Shots = shots }, new Report(checkedCount, nudged));
    }

    /// <summary>The source shift whose movement follows the render's best, or 0 when no shift
    /// follows it clearly better than the placement as it stands.</summary>
    private static int BestShift(float[] render, int renderStart, int renderEnd, float[] source, int sourceStart, double speed)
    {
        double Score(int shift)
        {
            var xs = new List<double>();
            var ys = new List<double>();
            for (var t = Math.Max(1, renderStart); t <= renderEnd && t < render.Length; t++)
            {
                var s = sourceStart + shift + (int)Math.Floor((t - renderStart) * speed + 1e-9);
                if (s < 1 || s >= source.Length) continue;
                xs.Add(render[t]);
                ys.Add(source[s]);
            }
            return xs.Count < 4 ? double.NaN : Correlation(xs, ys);
        }

        var here = Score(0);
        int best = 0;
        var bestScore = double.IsNaN(here) ? double.NegativeInfinity : here;
        for (var d = -Reach; d <= Reach; d++)
        {
            if (d == 0) continue;
            var sc = Score(d);
            if (!double.IsNaN(sc) && sc > bestScore) { bestScore = sc; best = d; }
        }
        return best != 0 && bestScore >= 0.5 && (double.IsNaN(here) || bestScore - here >= 0.1) ? best : 0;
    }

    private static double Correlation(List<double> x, List<double> y)
    {
        double mx = x.Average(), my = y.Average(), sxy = 0, sxx = 0, syy = 0;
        for (var i = 0; i < x.Count; i++)
        {
            sxy += (x[i] - mx) * (y[i] - my);
            sxx += (x[i] - mx) * (x[i] - mx);
            syy += (y[i] - my) * (y[i] - my);
        }
        return sxx <= 0 || syy <= 0 ? double.NaN : sxy / Math.Sqrt(sxx * syy);
    }

    /// <summary>Per frame, the mean change of a 32×18 gray picture from the frame before (0 for
    /// frame 0). Kept in the cache folder under the file's key.</summary>
    private static async Task<float[]> MotionAsync(string path, DecutProbe probe, string key, string cacheDir,
        string? ffmpeg, CancellationToken ct)
    {
        var cache = Path.Combine(cacheDir, key + ".motion");
        if (File.Exists(cache))
        {
            var bytes = await File.ReadAllBytesAsync(cache, ct).ConfigureAwait(false);
            var cached = new float[bytes.Length / sizeof(float)];
            Buffer.BlockCopy(bytes, 0, cached, 0, cached.Length * sizeof(float));
            return cached;
        }
        var motion = new List<float>();
        var prev = new byte[Width * Height];
        var first = true;
        await DecutFrameExtractor.ExtractAsync(path, Width, Height, px =>
        {
            long sum = 0;
            for (var i = 0; i < prev.Length; i++) sum += Math.Abs(px[i] - prev[i]);
            motion.Add(first ? 0f : sum / (float)prev.Length);
            px[..prev.Length].CopyTo(prev);
            first = false;
        }, probe.PixFmt, null, ffmpeg, ct).ConfigureAwait(false);
        var result = motion.ToArray();
        var raw = new byte[result.Length * sizeof(float)];
        Buffer.BlockCopy(result, 0, raw, 0, raw.Length);
        var tmp = cache + ".tmp";
        await File.WriteAllBytesAsync(tmp, raw, ct).ConfigureAwait(false);
        File.Move(tmp, cache, overwrite: true);
        return result;
    }
}
