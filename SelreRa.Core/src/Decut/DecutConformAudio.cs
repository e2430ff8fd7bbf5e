using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;

namespace SelreRa.Core.Decut;

/// <summary>
/// Refines a conform plan by comparing per-frame audio fingerprints of the render with
/// those of each candidate source take.
///
/// Two kinds of correction:
///   - where the candidates of a shot disagree, the shot is split into runs according to
///     which candidate the render sounds like; runs too short to trust are absorbed into
///     a neighbouring run, and adjacent runs of the same candidate are merged again;
///   - within each run, the candidate is shifted by its own measured offset, and the
///     boundaries between runs are moved to where the render fits best.
/// </summary>
public static class DecutConformAudio
{
    /// <summary>
    /// Returned for missing or silent frames; 16 is the expected differing-bit count of two
    /// unrelated 32-bit words, so such frames weigh like chance rather than like a match or a
    /// mismatch.
    /// </summary>
    const double Neutral = 16;
    public const double DefaultSoundMarginBits = 2;

    public sealed record Options(
        int AgreeBits = 8,          // per-frame differing bits at or below which two fingerprints agree
        int Window = 15,            // smoothing for the per-frame witness profile, frames
        double MarginBits = 3,      // best candidate must beat the runner-up by this much
        int MinRun = 24,            // runs shorter than this cannot be trusted on their own
        int SameAlignmentFrames = 12);  // candidates apart by less than this differ only by phase

    /// <summary>
    /// Splits shots with ambiguous candidates by audio agreement with the render and
    /// scores every candidate against the render. Without render audio the plan is
    /// returned unchanged.
    /// </summary>
    public static ConformPlan Refine(ConformPlan plan, uint[]? renderAudio,
        Func<string, uint[]?> audioOf, Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(audioOf);
        var o = options ?? new Options();
        if (renderAudio is null || renderAudio.Length == 0) return plan;

        var shots = new List<ConformShot>();
        foreach (var s in plan.Shots)
            if (s.Options.Any(x => x.Ambiguous))
                shots.AddRange(Split(s, renderAudio, audioOf, o).Select(x => Score(x, renderAudio, audioOf, o)));
            else
                shots.Add(Score(s, renderAudio, audioOf, o));

        return plan with { Shots = shots };
    }

    /// <summary>
    /// Places doubtful shots by sound: the first of their two leading normal-speed
    /// candidates whose source audio holds a clear best alignment with the render is
    /// moved there and marked as placed by sound. If the new place differs from the old
    /// one by more than a frame, the original candidate is kept as the next option.
    /// </summary>
    public static ConformPlan PlaceDoubtful(ConformPlan plan, uint[]? renderAudio,
        Func<string, uint[]?> audioOf, double marginBits = 2.0, Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(audioOf);
        var o = options ?? new Options();
        if (renderAudio is null || renderAudio.Length == 0
            || !plan.Shots.Any(x => x.Doubtful)) return plan;

        var shots = plan.Shots.Select(s =>
        {
            if (!s.Doubtful || s.Options.Count == 0) return s;
            // Only the first two options are tried, in plan order; the first that places cleanly
            // wins and the shot stops being doubtful.
            foreach (var op in s.Options.Take(2))
            {
                if (op.Speed != 1) continue;
                var src = audioOf(op.SourceId);
                // The source must hold at least as many frames as the shot, or no alignment can
                // cover it.
                if (src is null || src.Length < s.Frames) continue;
                var best = BestInFile(renderAudio, src, s.RenderStart, s.Frames, o.AgreeBits, marginBits, o);
                if (best is null) continue;
                var (at, _, margin) = best.Value;
                // A move of at most one frame counts as the same place, so the original is dropped
                // instead of being kept as a near-duplicate option.
                bool same = Math.Abs(at - op.SourceStartFrame) <= 1;
                var placed = op with { SourceStartFrame = at, PlacedBySound = true,
                    SoundMarginBits = Math.Round(margin, 2) };
                var rest = s.Options.Where(x => !ReferenceEquals(x, op)).ToList();
                var opts = same ? new[] { placed }.Concat(rest).ToList()
                                : new[] { placed, op }.Concat(rest).ToList();
                return s with { Options = opts, Doubtful = false };
            }
            return s;
        }).ToList();
        return plan with { Shots = shots };
    }

    /// <summary>Exact placement within one source: the best alignment must agree to
    /// <paramref name="agreeBits"/> and beat every alignment more than 24 frames away
    /// by at least <paramref name="marginBits"/>.</summary>
    public static (int At, double Mean, double Margin)? BestInFile(uint[] render, uint[] src,
        int renderStart, int frames, int agreeBits, double marginBits, Options? options = null)
    {
        // Out-of-range windows, or a source shorter than the shot, give no placement rather than
        // throwing.
        if (renderStart < 0 || frames <= 0 || renderStart + frames > render.Length || src.Length < frames) return null;
        // Compare only frames both fingerprints actually have: silent frames prove nothing.
        int informative = 0;
        for (int k = 0; k < frames; k++) if (render[renderStart + k] != 0) informative++;
        if (informative < 8) return null;
        // At least half the informative frames (rounded up), and never fewer than 8, must also be
        // non-silent in the source for an alignment to count; for example, 30 informative frames
        // need 15.
        int need = Math.Max(8, (informative + 1) / 2);

        int candidates = src.Length - frames + 1;
        var mean = new double[candidates];
        Parallel.For(0, candidates, st =>
        {
            int n = 0, diff = 0;
            for (int k = 0; k < frames; k++)
            {
                uint q = render[renderStart + k], s = src[st + k];
                if (q == 0 || s == 0) continue;
                n++; diff += BitOperations.PopCount(q ^ s);
            }
            // Alignments with too little shared audio get MaxValue, so they can never win or act
            // as the runner-up.
            mean[st] = n >= need ? (double)diff / n : double.MaxValue;
        });

        int best = 0;
        for (int i = 1; i < candidates; i++) if (mean[i] < mean[best]) best = i;
        // If every alignment was MaxValue, this also rejects, because MaxValue exceeds any
        // agreeBits.
        if (mean[best] > agreeBits) return null;
        double second = double.MaxValue;
        for (int i = 0; i < candidates; i++)
            if (Math.Abs(i - best) > 24 && mean[i] < second) second = mean[i];
        // With no rival left, the margin is unbounded and any marginBits passes.
        double margin = second == double.MaxValue ? double.MaxValue : second - mean[best];
        if (margin < marginBits) return null;
        return (best, mean[best], margin);
    }

    static double Dist(uint[] render, uint[]? src, int q, int srcFrame)
    {
        if (src is null || q < 0 || q >= render.Length || srcFrame < 0 || srcFrame >= src.Length)
            return Neutral;
        uint a = render[q], b = src[srcFrame];
        if (a == 0 || b == 0) return Neutral;
        return BitOperations.PopCount(a ^ b);
    }

    static ConformShot Score(ConformShot s, uint[] render, Func<string, uint[]?> audioOf, Options o)
    {
        var opts = new List<ConformOption>();
        foreach (var c in s.Options)
        {
            var a = audioOf(c.SourceId);
            // Options without source audio are kept unchanged and unscored.
            if (a is null || a.Length == 0) { opts.Add(c); continue; }

            // Align the candidate to the render within a short reach before scoring it.
            int d = BestShift(render, a, s.RenderStart, s.Frames, c.SourceStartFrame, o.SameAlignmentFrames);
            var shifted = d != 0 ? c with { SourceStartFrame = c.SourceStartFrame + d } : c;
            // Frames without audio on either side are left out; with too few left the
            // candidate stays unscored.
            int informative = 0, agree = 0;
            for (int k = 0; k < s.Frames; k++)
            {
                double dist = Dist(render, a, s.RenderStart + k, shifted.SourceStartFrame + k);
                if (dist == Neutral) continue;
                informative++;
                if (dist <= o.AgreeBits) agree++;
            }
            if (informative < 8) { opts.Add(shifted); continue; }
            double score = (double)agree / informative;
            // A strong sound match replaces a partial coverage.
            double coverage = shifted.Coverage < 0.98 && informative >= 24 && score >= 0.90
                ? score : shifted.Coverage;
            opts.Add(shifted with { AudioScore = score, Coverage = coverage });
        }
        return s with { Options = opts };
    }

    static List<List<ConformOption>> Classes(ConformShot s, Options o)
    {
        var classes = new List<List<ConformOption>>();
        foreach (var x in s.Options)
        {
            // The first class holding an option within SameAlignmentFrames takes the new option,
            // so the grouping depends on option order.
            var home = classes.FirstOrDefault(c =>
                c.Any(y => Math.Abs(y.SourceStartFrame - x.SourceStartFrame) <= o.SameAlignmentFrames
                           && y.SourceId == x.SourceId)
                || c.Any(y => y.SourceId != x.SourceId
                           && !(Math.Abs(y.SourceStartFrame - x.SourceStartFrame) > o.SameAlignmentFrames)));
            if (home is not null) home.Add(x);
            else classes.Add([x]);
        }
        return classes;
    }

    /// <summary>Where within the run a take best sits, looking only a little off where
    /// the cut put it.</summary>
    static int BestShift(uint[] render, uint[] src, int renderStart, int frames, int srcStart, int reach)
    {
        double Mean(int shift)
        {
            double sum = 0; int n = 0;
            for (int i = 0; i < frames; i++)
            {
                double d = Dist(render, src, renderStart + i, srcStart + shift + i);
                if (d == Neutral) continue;
                sum += d; n++;
            }
            // Offsets with fewer than 8 shared frames score Neutral, so they cannot beat a real
            // match.
            return n >= 8 ? sum / n : Neutral;  // too little in common to speak of an offset
        }
        if (src is null) return 0;
        double center = Mean(0), best = center;
        int at = 0;
        // The search spans -reach to +reach. Ties keep the earlier shift, because only a strict
        // improvement moves it.
        for (int shift = -reach; shift <= reach; shift++)
        {
            if (shift == 0) continue;
            double d = Mean(shift);
            if (d < best) { best = d; at = shift; }
        }
        // An offset less than two bits better than no offset is not worth taking
        return center - best < 2.0 ? 0 : at;
    }

    static IEnumerable<ConformShot> Split(ConformShot s, uint[] render,
        Func<string, uint[]?> audioOf, Options o)
    {
        // Candidates that agree in alignment count as one witness.
        var classes = Classes(s, o);
        int frames = s.Frames;
        var e = classes.Count;
        // With fewer than two classes there is nothing to choose between, and the shot is passed
        // through whole.
        if (e < 2) { yield return s; yield break; }

        // Per-frame witness agreement, smoothed below: single outliers carry no signal.
        var score = new double[e][];
        for (int i = 0; i < e; i++)
        {
            score[i] = new double[frames];
            for (int f = 0; f < frames; f++)
            {
                // A class agrees where its closest present member does.
                double best = Neutral;
                foreach (var c in classes[i])
                    best = Math.Min(best, Dist(render, audioOf(c.SourceId), s.RenderStart + f, c.SourceStartFrame + f));
                score[i][f] = best;
            }
        }

        var smoothed = new int[frames];
        // With Window 15, each frame averages 7 frames on either side, fewer at the shot edges.
        int half = o.Window / 2;
        for (int f = 0; f < frames; f++)
        {
            int lo = Math.Max(0, f - half), hi = Math.Min(frames - 1, f + half);
            var m = new double[e];
            for (int i = 0; i < e; i++)
            {
                double t = 0;
                for (int k = lo; k <= hi; k++) t += score[i][k];
                m[i] = t / (hi - lo + 1);
            }
            int best = 0;
            for (int i = 1; i < e; i++) if (m[i] < m[best]) best = i;
            var margin = double.MaxValue;
            // With exactly one other class, the margin is that class's mean; frames with no clear
            // winner are marked -1.
            for (int i = 0; i < e; i++) if (i != best && m[i] < margin) margin = m[i];
            // Too weak to call: filled in from the neighbours below.
            smoothed[f] = margin - m[best] >= o.MarginBits ? best : -1;
        }
        // If no frame is decided anywhere, the shot is returned unsplit.
        if (smoothed.All(x => x < 0)) { yield return s; yield break; }

        // An undetermined frame belongs to what it is between.
        for (int f = 1; f < frames; f++) if (smoothed[f] < 0) smoothed[f] = smoothed[f - 1];
        // The forward pass fills each gap from the left. This backward pass covers only leading
        // gaps, which take the first decided class.
        for (int f = frames - 2; f >= 0; f--) if (smoothed[f] < 0) smoothed[f] = smoothed[f + 1];

        var runs = new List<(int From, int To, int Variant)>();
        var start = 0;
        while (start < frames)
        {
            var end = start;
            while (end + 1 < frames && smoothed[end + 1] == smoothed[start]) end++;
            runs.Add((start, end, smoothed[start]));
            start = end + 1;
        }

        // Absorb runs too short to trust into a neighbour, then merge adjacent runs
        // of the same variant.
        bool changed = true;
        // Each pass absorbs one short run and then restarts, because indices shift after a
        // removal. The loop stops at a single run even if it is short.
        while (changed && runs.Count > 1)
        {
            changed = false;
            for (int r = 0; r < runs.Count; r++)
            {
                if (runs[r].To - runs[r].From + 1 >= o.MinRun) continue;
                // A short run goes into the previous run when there is one, otherwise into the
                // next, and takes that neighbour's variant.
                int into = r > 0 ? r - 1 : r + 1;
                var merged = (Math.Min(runs[into].From, runs[r].From),
                              Math.Max(runs[into].To, runs[r].To), runs[into].Variant);
                runs[Math.Min(into, r)] = merged;
                runs.RemoveAt(Math.Max(into, r));
                changed = true;
                break;
            }
        }
        // Absorption can leave equal variants side by side; they are joined here. r-- re-checks
        // the joined run against the next one.
        for (int r = 1; r < runs.Count; r++)
            if (runs[r].Variant == runs[r - 1].Variant)
            {
                runs[r - 1] = (runs[r - 1].From, runs[r].To, runs[r].Variant);
                runs.RemoveAt(r--);
            }

        // Each variant's own offset, measured over its longest run: the first class
        // member that shows a clear offset there decides it.
        int[] delta = new int[e];
        foreach (var g in runs.GroupBy(r => r.Variant))
        {
            // The longest run gives the most frames for the offset measurement; ties go to the
            // first run of that variant.
            var run = g.OrderByDescending(r => r.To - r.From).First();
            int best = 0;
            foreach (var member in classes[g.Key])
            {
                int d = BestShift(render, audioOf(member.SourceId), s.RenderStart + run.From,
                    run.To - run.From + 1, member.SourceStartFrame + run.From, o.SameAlignmentFrames);
                if (d != 0) { best = d; break; }
            }
            delta[g.Key] = best;
        }
        if (delta.Any(x => x != 0))
        {
            // Recompute the per-frame witness profile at each variant's own offset
            // before the boundaries are placed.
            for (int i = 0; i < e; i++)
                for (int f = 0; f < frames; f++)
                {
                    double best = Neutral;
                    foreach (var c in classes[i])
                        best = Math.Min(best, Dist(render, audioOf(c.SourceId), s.RenderStart + f,
                            c.SourceStartFrame + delta[i] + f));
                    score[i][f] = best;
                }
        }

        // Where two variants trade places, the boundary is placed where fitting the
        // render is best over a window on either side of it.
        for (int r = 1; r < runs.Count; r++)
        {
            int armed = runs[r].From, before = runs[r - 1].Variant, after = runs[r].Variant;
            // lo stays at least one frame past the previous run's start, so the previous run
            // always keeps a frame.
            int lo = Math.Max(runs[r - 1].From + 1, armed - o.Window);
            int hi = Math.Min(runs[r].To, armed + o.Window);
            double bestC = double.MaxValue; int bestP = armed;
            for (int p = lo; p <= hi; p++)
            {
                double c = 0;
                // The cost is the previous variant's distances over up to Window frames before p,
                // plus the next variant's over up to Window frames from p; the lowest total sets
                // the boundary.
                for (int f = Math.Max(runs[r - 1].From, p - o.Window); f < p; f++)
                    c += score[before][f];
                for (int f = p; f <= Math.Min(runs[r].To, p + o.Window - 1); f++)
                    c += score[after][f];
                if (c < bestC) { bestC = c; bestP = p; }
            }
            // Runs stay contiguous: the previous run ends just before the new boundary.
            runs[r - 1] = (runs[r - 1].From, bestP - 1, runs[r - 1].Variant);
            runs[r] = (bestP, runs[r].To, runs[r].Variant);
        }

        foreach (var run in runs)
        {
            int dest = s.RenderStart + run.From;
            // Source starts advance by the run's offset within the shot, so each piece stays in
            // step with the render.
            int shift = run.From;
            var opts = classes[run.Variant].Select(x => x with
            {
                SourceStartFrame = x.SourceStartFrame + shift + delta[run.Variant],
                Frames = run.To - run.From + 1,
                Ambiguous = false
            }).ToList();

            // When only one run remains, the other classes stay on as further options.
            var fromOther = runs.Count == 1 ? classes
                .Where((_, c) => c != run.Variant)
                .SelectMany(c => c)
                .Select(x => x with { SourceStartFrame = x.SourceStartFrame + shift, Frames = run.To - run.From + 1 })
                .ToList() : [];
            // Start and end render frames are inclusive, matching Frames = To - From + 1.
            yield return new ConformShot(dest, s.RenderStart + run.To,
                [.. opts, .. fromOther]);
        }
    }
}
