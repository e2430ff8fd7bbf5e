using System.Collections.Concurrent;

namespace SelreRa.Core.Decut;

// The picture searcher: every gap stretch between picture cuts, and every
// shot whose fine fit was not close, is searched by picture. Source files
// are shortlisted by how well their vectors cover the stretch, the framing
// is fitted at the strongest-matching frame, and the per-frame fit finds the
// moment and its speed. Finds fill the gaps or join the shot's options.
public static class DecutPictureConform
{
    public sealed record Options(
        double PlainNcc = 0.01,     // fine fit within this of the best-of-box one → plain
        int DoubtBits = 20,         // a shot's fine fit this close is not searched again
        int MinFrames = 8,          // stretch shorter than that can't run
        int Clips = 3,              // source clips tried per stretch
        int RunFrames = 72,         // positions that vote
        double MinMotion = 0.35,    // speed check inside one span
        double MotionMargin = 0.15,
        double MaxNormMoving = 60,  // bits per thumb pixel left at the best fit
        double MaxNormStill = 30,
        double MinFitNcc = 0.45,    // below this the candidate is a guess
        int MinCutBits = 70);       // cut-scan sensitivity on displaced footage

    private sealed record Candidate(string Path, PictureBox Box, DecutPicture.Moment Moment,
        double Speed, double Fit, int FineBits, PictureFeatures Clip);

    private static bool Accepted(DecutPicture.Moment m, Options o) =>
        m.NormBits <= (m.Moving ? o.MaxNormMoving : o.MaxNormStill);

    // Moving beats still; among stills the closer fit wins.
    private static double Strength(DecutPicture.Moment m) =>
        m.Moving ? m.Motion : -m.NormBits / 256.0;

    public static PictureBox? BoxOf(ConformFraming f, int srcW, int srcH, int renW, int renH) => f switch
    {
        ConformFraming.Full => PictureBox.Whole,
        ConformFraming.Fill => PictureBox.Fill(srcW, srcH, renW, renH),
        ConformFraming.OneToOne when renW <= srcW && renH <= srcH => new PictureBox(
            (1 - (double)renW / srcW) / 2, (1 - (double)renH / srcH) / 2,
            (double)renW / srcW, (double)renH / srcH),
        _ => null,
    };

    private static IEnumerable<double> Speeds(double srcFps, double renFps) =>
        srcFps <= 0 || renFps <= 0 || Math.Abs(srcFps - renFps) <= 0.5
            ? new[] { 1.0 }
            : new[] { srcFps / renFps, 1.0 };

    // Searches the gaps and the loosely matched shots, returns the plan with
    // the new options on their shots, and says what it could be sure of.
    public static async Task<(ConformPlan, Report)> SearchAsync(
        ConformPlan plan,
        string renderPath, DecutProbe renderProbe, string? renderKey, ulong[] renderFine,
        IReadOnlyList<PictureSource> sources, string cacheDir,
        DecutPictureEmbedder embedder, string? ffmpeg,
        IProgress<string>? progress, CancellationToken ct,
        Options? options = null, int lanes = 2)
    {
        var o = options ?? new Options();
        double fps = plan.RenderFps;
        // Candidate moments are kept at least about one second of reference frames apart; at least
        // one frame even for a zero or tiny rate.
        int apart = Math.Max(1, (int)Math.Round(fps));

        var stretches = new List<(int Start, int End, ConformShot? Shot)>();
        foreach (var g in plan.Gaps)
        {
            int from = g.RenderStart;
            foreach (int to in DecutPicture.Cuts(renderFine, g.RenderStart, g.RenderEnd, o.MinCutBits)
                .Append(g.RenderEnd + 1))
            {
                // Cut positions split a gap into stretches; each runs from one cut up to the frame
                // before the next, and pieces shorter than MinFrames are dropped.
                if (to - from >= o.MinFrames)
                    stretches.Add((from, to - 1, null));
                from = to;
            }
        }
        // Then every shot whose fine fit was not close.
        foreach (var s in plan.Shots)
        {
            if (s.Frames < o.MinFrames || s.Options.Count == 0)
                continue;
            // A shot with no fine-fit figure on its first option is searched, the same as a loose
            // one.
            if (s.Options[0].FineBits is { } bits && bits <= o.DoubtBits)
                continue;
            stretches.Add((s.RenderStart, s.RenderEnd, s));
        }
        if (stretches.Count == 0)
            return (plan, new Report(0, 0, 0, 0, 0, "Nothing to search by picture: every shot matched closely."));

        // Feature caches, shared across every stretch, all in memory: the
        // reference's thumbs, per-source vectors, greyscale for displacement
        // reads, and per-position clip fits.
        var byPath = sources.ToDictionary(x => x.Path, StringComparer.Ordinal);
        var emb = new ConcurrentDictionary<string, PictureEmbeddings>(StringComparer.Ordinal);
        int read = 0;
        await Parallel.ForEachAsync(sources, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, lanes),
            CancellationToken = ct,
        }, async (src, token) =>
        {
            progress?.Report($"Indexing pictures, file {Interlocked.Increment(ref read)} of {sources.Count}: {Path.GetFileName(src.Path)}");
            try { emb[src.Path] = await DecutPictureIndex.EmbeddingsAsync(
                src.Path, src.Probe, false, src.Key, cacheDir, embedder, ffmpeg, token); }
            catch (InvalidOperationException) { /* unreadable source, skipped */ }
        });
        progress?.Report("Indexing the reference's pictures");
        var renEmb = await DecutPictureIndex.EmbeddingsAsync(
            renderPath, renderProbe, true, renderKey, cacheDir, embedder, ffmpeg, ct);
        var renF = await DecutPictureIndex.FeaturesAsync(renderPath, renderProbe, PictureBox.Whole, ffmpeg, ct);
        var renFrames = renEmb.Seconds.Select(Frame).ToArray();
        var features = new Dictionary<(string, PictureBox), PictureFeatures>();
        var small = new Dictionary<string, DecutPictureIndex.SmallFrames>(StringComparer.Ordinal);
        // Greyscale frames of a source can run to gigabytes — bound them to
        // the few sources this search is actually checking.
        var recent = new List<string>();
        var boxes = new Dictionary<string, List<PictureBox>>(StringComparer.Ordinal);
        var renFitCache = new Dictionary<int, float[]>();
        var shots = new List<ConformShot>();
        var replaced = new Dictionary<ConformShot, ConformShot>();
        int found = 0, added = 0, confirmed = 0;

        async Task<PictureFeatures> FeaturesOf(string path, PictureBox box)
        {
            if (features.TryGetValue((path, box), out var f)) return f;
            if (!small.TryGetValue(path, out var sf))
            {
                progress?.Report($"Reading {Path.GetFileName(path)} for the picture search");
                small[path] = sf = await DecutPictureIndex.GreyFramesAsync(
                    path, byPath[path].Probe, byPath[path].Key, cacheDir, ffmpeg, ct);
            }
            // The most recently used path moves to the end, so the front of the list is always the
            // least recently used.
            recent.Remove(path); recent.Add(path);
            // At most four sources keep their greyscale frames, and evicting one also drops every
            // framing's features built from it, so a later stretch re-reads the file.
            while (recent.Count > 4)
            {
                string old = recent[0]; recent.RemoveAt(0);
                small.Remove(old);
                foreach (var k in features.Keys.Where(x => x.Item1 == old).ToList()) features.Remove(k);
            }
            // Features are cached per path and box, so the same source under two framings is
            // computed twice but read once.
            return features[(path, box)] = sf.Features(box);
        }

        int Frame(double s) => (int)Math.Round(s * fps);

        async Task<float[]> RenderFit(int frame)
        {
            if (!renFitCache.TryGetValue(frame, out var t))
            {
                var (px, rw, rh) = await DecutPictureIndex.GreyFrameAsync(renderPath, renderProbe, frame, ffmpeg, ct);
                renFitCache[frame] = t = DecutPicture.Thumb(px, rw, rh, PictureBox.Whole, 96, 54);
            }
            return t;
        }

        Candidate? Candidate(string path, PictureBox box, PictureFeatures clip,
            int start, int end, double fit, IReadOnlyList<int>? only = null, double? speed = null)
        {
            // A short stretch votes with all its frames.
            int run = Math.Min(o.RunFrames, end - start + 1);
            int length = end - start + 1;
            Candidate? best = null;
            // A given speed is tried alone; otherwise the rate ratio, then
            // the plain one.
            foreach (double sp in speed is { } s0 ? new[] { s0 } : Speeds(byPath[path].Probe.Fps, fps))
            {
                var m = DecutPicture.FindMoment(renF, start, run, clip, sp,
                    apart, o.MinMotion, o.MotionMargin, only);
                // The source frame for the last reference frame must lie inside the clip; e.g. 48
                // frames at speed 1.25 need Start + 58 < clip.Count, or the candidate is dropped.
                if (m == null || m.Start + (int)Math.Floor((length - 1) * sp + 1e-9) >= clip.Count )
                    continue;
                var bits = new List<int>();
                for (int k = 0; k < length && start + k < renF.Count; k++)
                    bits.Add(DecutPicture.Bits(renF.Plain(start + k),
                        clip.Plain(m.Start + (int)Math.Floor(k * sp + 1e-9))));
                bits.Sort();
                // FineBits is the median per-frame distance over the whole stretch, not only the
                // voting run; with no comparable frames it is 256.
                var c = new Candidate(path, box, m, sp, fit,
                    bits.Count == 0 ? 256 : bits[bits.Count / 2], clip);
                if (best == null || Strength(c.Moment) > Strength(best.Moment)) best = c;
            }
            return best;
        }

        ConformOption Option(Candidate c, int frames)
        {
            var src = byPath[c.Path];
            bool sameRate = Math.Abs(src.Probe.Fps - fps) <= 0.5;
            var fill = PictureBox.Fill(src.Probe.Width, src.Probe.Height, renderProbe.Width, renderProbe.Height);
            // Only an exact Fill box that differs from Whole is reported as Fill framing; any
            // other fitted box is stored in Box below.
            var framing = c.Box == fill && fill != PictureBox.Whole ? ConformFraming.Fill : ConformFraming.Full;
            return new ConformOption(c.Path, c.Moment.Start, frames, 0, 1.0, src.InProject, src.Rank, false, null,
                ConformLineage.Unknown, c.FineBits, c.Speed, sameRate ? 0 : src.Probe.Fps, framing, false)
            {
                Found = ConformFound.Picture,
                Box = c.Box != PictureBox.Whole && c.Box != fill ? c.Box : null,
                MotionScore = c.Moment.Moving ? Math.Round(c.Moment.Motion, 3) : null,
                NormBits = Math.Round(c.Moment.NormBits, 1),
            };
        }

        for (int i = 0; i < stretches.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (start, end, searched) = stretches[i];
            progress?.Report($"Searching by picture, stretch {i + 1} of {stretches.Count}");

            var votes = Enumerable.Range(0, renFrames.Length)
                .Where(i => renFrames[i] >= start && renFrames[i] <= end).ToList();
            // A stretch shorter than the spacing of the reference's embedded frames can hold none
            // of them; the nearest one to its middle then votes alone.
            if (votes.Count == 0 && renFrames.Length != 0)
                votes.Add(Enumerable.Range(0, renFrames.Length)
                    .MinBy(i => Math.Abs(renFrames[i] - (start + end) / 2)));

            // Source shortlist by coverage.
            var scored = new List<(string Path, double Coverage, double At, int Ref)>();
            foreach (var (by, cb) in emb)
            {
                double cov = 0, peak = double.MinValue, at = 0; int rf = (start + end) / 2;
                foreach (int ri in votes)
                {
                    float top = float.MinValue; int bi = 0;
                    for (int ci = 0; ci < cb.Vectors.Length; ci++)
                    {
                        float d = DecutPicture.Dot(renEmb.Vectors[ri], cb.Vectors[ci]);
                        if (d > top) { top = d; bi = ci; }
                    }
                    cov += top;
                    if (top > peak) { peak = top; at = cb.Seconds[bi]; rf = renFrames[ri]; }
                }
                // Coverage is the mean best-match score over the voting frames, and At is the
                // source second of the single strongest match and Ref its reference frame, the
                // pair of frames that decides the framing.
                if (votes.Count > 0) scored.Add((by, cov / votes.Count, at, rf));
            }

            var cands = new List<Candidate>();
            foreach (var (path, _, at, rf) in scored
                .OrderByDescending(x => x.Coverage).ThenBy(x => x.Path, StringComparer.Ordinal)
                .Take(o.Clips))
            {
                var src = byPath[path];
                // Fit at the strongest-matching moment — rough, decides the box and
                // whether this source shows the moment at all.
                int probeFrame = (int)Math.Round(at * src.Probe.Fps);
                byte[] px; int srcW, srcH;
                try { (px, srcW, srcH) = await DecutPictureIndex.GreyFrameAsync(
                    path, src.Probe, probeFrame, ffmpeg, ct); }
                catch (InvalidOperationException) { continue; }
                var renF0 = await RenderFit(rf);
                var (box, mid_) = DecutPicture.FitFraming(px, srcW, srcH, renF0,
                    renderProbe.Width, renderProbe.Height);
                // A plainer framing is preferred when it fits almost as well,
                // and a box this source already used for another stretch is
                // reused.
                foreach (var plainer in new[] { PictureBox.Whole,
                    PictureBox.Fill(src.Probe.Width, src.Probe.Height, renderProbe.Width, renderProbe.Height) })
                {
                    double pf = DecutPicture.Ncc(renF0,
                        DecutPicture.Thumb(px, srcW, srcH, plainer, 96, 54));
                    // Whole is tried before Fill, so when both come within PlainNcc of the fitted
                    // box, Whole wins; e.g. a fitted score of 0.80 and Whole at 0.795 gives Whole.
                    if (pf >= mid_ - o.PlainNcc)
                    {
                        box = plainer; mid_ = Math.Max(mid_, pf);
                        break;
                    }
                }
                if (!boxes.TryGetValue(path, out var bs)) boxes[path] = bs = new List<PictureBox>();
                foreach (var old in bs)
                {
                    double of = DecutPicture.Ncc(renF0, DecutPicture.Thumb(px, srcW, srcH, old, 96, 54));
                    // A box already used by this source is taken when it scores within 0.02 of the
                    // current best, keeping one source's framing steady across stretches; its
                    // score then replaces the old one even if lower.
                    if (of >= mid_ - 0.02) { box = old; mid_ = of; break; }
                }
                // The threshold is checked after any plainer or reused box has been swapped in, so
                // it applies to the box actually kept.
                if (mid_ < o.MinFitNcc) continue;
                if (!bs.Contains(box)) bs.Add(box);

                PictureFeatures feat;
                try { feat = await FeaturesOf(path, box); } catch (InvalidOperationException) { continue; }
                var c = Candidate(path, box, feat, start, end, mid_);
                if (c != null && Accepted(c.Moment, o))
                {
                    cands.Add(c);
                    // A moving find is sure enough for this stretch.
                    if (c.Moment.Moving)
                        break;
                }
            }

            var best = cands.OrderByDescending(c => Strength(c.Moment)).FirstOrDefault();

            if (searched == null) // plain gap
            {
                if (best != null)
                {
                    shots.Add(new ConformShot(start, end, new[] { Option(best, end - start + 1) })
                        { Doubtful = !best.Moment.Moving });
                    found++;
                }
                continue;
            }

            // A searched shot already has options: its first two are
            // re-measured, and the picture find joins them as an alternative.
            var itemised = new List<(ConformOption, Candidate?)>();
            foreach (var o2 in searched.Options.Take(2))
            {
                var spBox = byPath.GetValueOrDefault(o2.SourceId);
                PictureBox? openBox = spBox is null ? null
                    : o2.Box ?? BoxOf(o2.Framing, spBox.Probe.Width, spBox.Probe.Height,
                        renderProbe.Width, renderProbe.Height);
                Candidate? c = null;
                if (spBox is not null && openBox is { } ob)
                {
                    try
                    {
                        var f = await FeaturesOf(o2.SourceId, ob);
                        // Re-measured at its own start and speed.
                        c = Candidate(o2.SourceId, ob, f, start, end, 0, new[] { o2.SourceStartFrame }, o2.Speed);
                    }
                    catch (InvalidOperationException) { }
                }
                itemised.Add((o2, c));
            }
            var fin = itemised[0];
            // Two frames either way of the old start count as the same find, so a re-found pick is
            // not listed twice.
            bool same = best != null && best.Path == fin.Item1.SourceId &&
                Math.Abs(best.Moment.Start - fin.Item1.SourceStartFrame) <= 2;
            var finOpt = fin.Item2 == null ? fin.Item1 : fin.Item1 with
            {
                MotionScore = fin.Item2.Moment.Moving ? Math.Round(fin.Item2.Moment.Motion, 3) : null,
                NormBits = Math.Round(fin.Item2.Moment.NormBits, 1),
            };

            // The old pick is confirmed only when its re-measure shows motion; a still re-measure
            // leaves the shot doubtful unless the picture search lands on it with motion.
            bool ok = fin.Item2 is { Moment.Moving: true };
            List<ConformOption> keep;
            if (best == null || same)
            {
                // The picture search found the old pick again (or nothing):
                // the re-measured pick stays at the head, the rest behind it.
                if (same && best!.Moment.Moving) ok = true;
                keep = new[] { finOpt }.Concat(searched.Options.Skip(1)).ToList();
            }
            else if (fin.Item2 == null || Strength(best.Moment) > Strength(fin.Item2.Moment) + 0.1)
            {
                // Different footage that clearly beats the old pick goes
                // first; the old pick follows.
                keep = new[] { Option(best, searched.Frames), finOpt }
                    .Concat(searched.Options.Skip(1)).ToList();
                added++;
                ok = best.Moment.Moving;
            }
            else
            {
                keep = new[] { finOpt, Option(best, searched.Frames) }
                    .Concat(searched.Options.Skip(1)).ToList();
            }
            if (ok) confirmed++;
            // Shots are records, so the replacement is a copy; the plan's original shot is the key
            // used to swap it back in below.
            replaced[searched] = searched with { Options = keep, Doubtful = !ok };
        }

        var final = plan.Shots.Select(s => replaced.TryGetValue(s, out var r) ? r : s)
            .Concat(shots)
            .OrderBy(s => s.RenderStart).ToList();
        var result = plan with
        {
            Shots = final,
            Gaps = DecutConform.GapsFor(plan.RenderFrames, final, 6),
        };
        int doubtful = final.Count(s => s.Doubtful);
        return (result, new Report(stretches.Count, found, added, confirmed, doubtful, ""));
    }

    public sealed record Report(int Stretches, int Found, int Added, int Confirmed,
        int Doubtful, string Note)
    {
        public int SoundPlaced { get; init; }
    }
}
