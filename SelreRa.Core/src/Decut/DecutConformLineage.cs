using System.Numerics;

namespace SelreRa.Core.Decut;

/// <summary>
/// Which copies of a shot hold the whole take. Where several files carry the same shot, the frames
/// just past the shot's end (and just before its start) are compared between them: a copy whose
/// picture carries on where another copy stops or cuts to other footage <see cref="ConformLineage.Continues"/>,
/// and the copy that stops <see cref="ConformLineage.CutOff"/>. Variants of one real file are never
/// weighed against each other.
/// </summary>
public static class DecutConformLineage
{
    private const int MaxDistance = 5;

    public static ConformPlan Annotate(ConformPlan plan, Func<string, ulong[]?> hashesOf, int? reach,
        Func<string, string> realIdOf)
    {
        var n = Math.Max(1, reach ?? 24);
        var shots = new List<ConformShot>(plan.Shots.Count);
        foreach (var shot in plan.Shots)
        {
            var options = shot.Options;
            if (options.Count < 2) { shots.Add(shot); continue; }
            var hashes = options.Select(o => hashesOf(o.SourceId)).ToList();
            var continues = new bool[options.Count];
            var cutOff = new bool[options.Count];
            for (var i = 0; i < options.Count; i++)
                for (var j = 0; j < options.Count; j++)
                {
                    if (i == j || hashes[i] is not { } hi || hashes[j] is not { } hj) continue;
                    if (string.Equals(realIdOf(options[i].SourceId), realIdOf(options[j].SourceId), StringComparison.Ordinal)) continue;
                    var endI = options[i].SourceStartFrame + options[i].Frames;
                    var endJ = options[j].SourceStartFrame + options[j].Frames;
                    if (Carries(hi, endI, hj, endJ, n, +1) || Carries(hi, options[i].SourceStartFrame - 1, hj, options[j].SourceStartFrame - 1, n, -1))
                    {
                        continues[i] = true;
                        cutOff[j] = true;
                    }
                }
            var annotated = options.Select((o, k) => o with
            {
                Lineage = cutOff[k] ? ConformLineage.CutOff : continues[k] ? ConformLineage.Continues : o.Lineage,
            }).ToList();
            shots.Add(shot with { Options = annotated });
        }
        return plan with { Shots = shots };
    }

    /// <summary>True when <paramref name="a"/> holds <paramref name="n"/> more frames from
    /// <paramref name="fromA"/> on (in <paramref name="step"/>'s direction) and
    /// <paramref name="b"/> from <paramref name="fromB"/> stops or shows other pictures for most of them.</summary>
    private static bool Carries(ulong[] a, int fromA, ulong[] b, int fromB, int n, int step)
    {
        var lastA = fromA + step * (n - 1);
        if (fromA < 0 || fromA >= a.Length || lastA < 0 || lastA >= a.Length) return false;
        var differ = 0;
        for (var k = 0; k < n; k++)
        {
            var ib = fromB + step * k;
            if (ib < 0 || ib >= b.Length || BitOperations.PopCount(a[fromA + step * k] ^ b[ib]) > MaxDistance) differ++;
        }
        return differ * 2 > n;
    }
}
