namespace SelreRa.Core.Decut;

/// <summary>
/// The edge check: the first and the last frame of every Match region are compared pixel by pixel
/// (SSIM at 320×180). A region whose worse edge scores below the preset's threshold is demoted to
/// Replace; regions keep their number and order.
/// </summary>
public static class DecutBoundaryValidator
{
    /// <summary>One edge to score: region <paramref name="RegionIndex"/>'s start or end, as a
    /// frame of each clip.</summary>
    public sealed record Job(int RegionIndex, bool IsEnd, long FrameA, long FrameB);

    public static IReadOnlyList<Job> Jobs(IReadOnlyList<DecutRegion> regions)
    {
        var jobs = new List<Job>();
        for (var i = 0; i < regions.Count; i++)
        {
            var r = regions[i];
            if (r.Operation != DecutOperation.Match || r.AFrameIn is not { } aIn || r.BFrameIn is not { } bIn
                || r.AFrameOut is not { } aOut || r.BFrameOut is not { } bOut || aOut <= aIn || bOut <= bIn)
                continue;
            jobs.Add(new Job(i, false, aIn, bIn));
            jobs.Add(new Job(i, true, aOut - 1, bOut - 1));
        }
        return jobs;
    }

    public static IReadOnlyList<DecutRegion> Apply(IReadOnlyList<DecutRegion> regions,
        IReadOnlyDictionary<(int, bool), double> scores, AccuracyPreset preset)
    {
        var output = new List<DecutRegion>(regions.Count);
        for (var i = 0; i < regions.Count; i++)
        {
            var r = regions[i];
            double? start = scores.TryGetValue((i, false), out var s) ? s : null;
            double? end = scores.TryGetValue((i, true), out var e) ? e : null;
            if (start is null && end is null) { output.Add(r); continue; }
            r = r with { SsimStart = start, SsimEnd = end };
            if (r.Operation == DecutOperation.Match
                && Math.Min(start ?? double.PositiveInfinity, end ?? double.PositiveInfinity) < preset.SsimThreshold)
                r = r with { Operation = DecutOperation.Replace };
            output.Add(r);
        }
        return output;
    }

    /// <summary>Scores every edge through <paramref name="frame"/> (isB, frame index) and applies
    /// the result. An edge whose frames cannot be had stays unscored.</summary>
    public static IReadOnlyList<DecutRegion> Validate(IReadOnlyList<DecutRegion> regions, AccuracyPreset preset,
        Func<bool, long, byte[]?> frame)
    {
        var scores = new Dictionary<(int, bool), double>();
        foreach (var j in Jobs(regions))
        {
            var fa = frame(false, j.FrameA);
            var fb = frame(true, j.FrameB);
            if (fa == null || fb == null) continue;
            try { scores[(j.RegionIndex, j.IsEnd)] = DecutSsim.Compute(fa, fb, DecutBoundaryFrames.Width, DecutBoundaryFrames.Height); }
            catch (ArgumentException) { }
        }
        return Apply(regions, scores, preset);
    }
}
