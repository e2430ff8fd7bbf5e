/*
 * Compares two clips from their per-frame hashes and returns an analysis made of a report, an
 * evidence set and a verdict. Each entry point may first resample the second clip onto the first
 * clip's frame rate. It then runs Stage 1: the pair check, sequence alignment, move detection,
 * region building and accuracy enforcement. Next it may re-score region boundaries from decoded
 * frames, and finally it builds the summary, evidence and verdict in Finish. AnalyzeFilesAsync
 * hashes and identifies both files first and then hands off to AnalyzeAsync. The Stage1 record
 * carries the regions, the enforcement audit and the dHash channel choice from the first step to
 * the last.
 */
using System.Diagnostics;

namespace SelreRa.Core.Decut;

public static class DecutPairAnalyzer
{
    /// <summary>Fail fast on an unusable pair: differing frame rates, hashes made
    /// for another accuracy level, or a missing pHash channel.</summary>
    private static void CheckPair(DecutClipHashes a, DecutClipHashes b, DecutOptions opts)
    {
        // The tolerance is 0.5 fps, so 29.97 against 30 passes while 25 against 30 throws.
        if (Math.Abs(a.Clip.Fps - b.Clip.Fps) > 0.5)
            throw new InvalidOperationException(
                $"Frame rate mismatch: Clip A is {a.Clip.Fps:F2} fps, Clip B is {b.Clip.Fps:F2} fps. Raldenix Decut v1 requires both clips to share the same frame rate.");

        var preset = AccuracyPreset.For(opts.Accuracy);
        // Each clip must have been hashed at the accuracy level the options ask for, because
        // hashes from another preset have other grid sizes and channels.
        foreach (var c in new[] { a, b })
            if (c.Level != opts.Accuracy)
                throw new ArgumentException(
                    $"{c.Clip.Filename} was hashed for {c.Level} but the options ask for {opts.Accuracy}; hash it again for this preset.");
        // An empty pHash array counts as missing. The check applies only when the preset uses
        // pHash.
        if (preset.UsePHash && (a.PHash.Length == 0 || b.PHash.Length == 0))
            throw new ArgumentException("pHash channel missing.");
    }

    /// <summary>Alignment, moves, regions and accuracy enforcement. Pure and
    /// synchronous.</summary>
    private static Stage1 RunStage1(DecutClipHashes a, DecutClipHashes b, DecutOptions opts,
        Action<int>? alignProgress, Action<int>? moveProgress)
    {
        // The check runs first, so an unusable pair throws before any alignment work starts.
        CheckPair(a, b, opts);
        var preset = AccuracyPreset.For(opts.Accuracy);
        // A 9×8 grid selects the DHash64 channel; any other grid size selects DHashWide.
        bool wide = preset.DHashWidth != 9 || preset.DHashHeight != 8;

        EditStep[] edits;
        IReadOnlyList<MoveMatch> moves;
        if (wide)
        {
            // Move detection reads the alignment's edit steps, so both calls must use the same
            // hash channel.
            edits = DecutAligner.AlignSequences(a.DHashWide, b.DHashWide, opts, alignProgress);
            moves = DecutMoveDetector.DetectMoves(edits, a.DHashWide, b.DHashWide, opts, moveProgress);
        }
        else
        {
            edits = DecutAligner.AlignSequences(a.DHash64, b.DHash64, opts, alignProgress);
            moves = DecutMoveDetector.DetectMoves(edits, a.DHash64, b.DHash64, opts, moveProgress);
        }

        var regions = DecutRegionBuilder.BuildRegions(edits, moves, a.Clip, b.Clip);
        // When audio matching is off, empty audio arrays are passed, so the enforcer has no audio
        // to compare.
        var enforced = DecutAccuracyEnforcer.Enforce(regions, a.PHash, b.PHash, a.VHash, b.VHash,
            opts.UseAudioMatch ? a.Audio : Array.Empty<uint>(),
            opts.UseAudioMatch ? b.Audio : Array.Empty<uint>(),
            preset, opts);
        // The wide flag is kept so that Finish builds the guard evidence from the same channel the
        // alignment used.
        return new Stage1(enforced.Regions, enforced, wide);
    }

    /// <summary>Everything after Stage 1: summary, the three analytic opinions,
    /// the classification. No file IO.</summary>
    private static DecutAnalysis Finish(DecutClipHashes a, DecutClipHashes b, DecutOptions opts,
        Stage1 s1, IReadOnlyList<DecutRegion> finalRegions, DecutIdentityEvidence? identity,
        long elapsedMs)
    {
        var preset = AccuracyPreset.For(opts.Accuracy);
        // Final and Stage 1 regions are paired by position, and each region that was Match after
        // Stage 1 but is Replace now counts as one boundary demotion. For example, if only region
        // 3 flips this way, the count is 1. Zip stops at the shorter list.
        int boundaryDemotions = finalRegions.Zip(s1.Regions).Count(t =>
            t.First.Operation == DecutOperation.Replace && t.Second.Operation == DecutOperation.Match);
        var summary = DecutRegionBuilder.BuildSummary(finalRegions);

        // With a 9×8 preset, pHash on, vHash off and audio on, this gives "dHash(9×8)+pHash+audio
        // [level]", where level is the accuracy name in lower case.
        string algo = $"dHash({preset.DHashWidth}×{preset.DHashHeight})" +
                      (preset.UseVHash ? "+vHash" : "") +
                      (preset.UsePHash ? "+pHash" : "") +
                      (opts.UseAudioMatch ? "+audio" : "") + $" [{opts.Accuracy.ToString().ToLowerInvariant()}]";

        // The timestamp is UTC with milliseconds and uses the invariant culture. The
        // audio-availability flags are null when audio matching is off.
        var report = new DecutReport(
            a.Clip, b.Clip, finalRegions, summary, elapsedMs, algo,
            DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            opts.UseAudioMatch ? a.AudioAvailable : null,
            opts.UseAudioMatch ? b.AudioAvailable : null);

        var coverage = DecutEvidenceRules.Coverage(finalRegions, a.Clip, b.Clip, a.Frames, b.Frames);
        var guard = s1.Wide
            ? DecutEvidenceRules.Guard(a.DHashWide, b.DHashWide)
            : DecutEvidenceRules.Guard(a.DHash64, b.DHash64);
        // Audio evidence reads both clips' full audio arrays and the threshold, whatever
        // UseAudioMatch is set to.
        var audioEv = DecutEvidenceRules.Audio(finalRegions, a.Audio, b.Audio, opts.AudioThreshold);
        // A caller that supplies no identity evidence gets the Unknown value, so Classify always
        // receives an identity argument.
        identity ??= DecutIdentityEvidence.Unknown;
        var enforcement = new DecutEnforcement(s1.Enforced.Demoted, s1.Enforced.AudioSkipped, boundaryDemotions);
        var verdict = DecutEvidenceRules.Classify(coverage, guard, audioEv, identity);
        return new DecutAnalysis(report, coverage, guard, audioEv, identity, enforcement, verdict);
    }

    /// <summary>Synchronous pipeline over caller-supplied <see cref="DecutClipHashes"/>.
    /// Boundary validation runs only when a <paramref name="boundaryFrame"/>
    /// source is supplied.</summary>
    public static DecutAnalysis Analyze(DecutClipHashes a, DecutClipHashes b, DecutOptions opts,
        DecutIdentityEvidence? identity = null,
        Func<bool, long, byte[]?>? boundaryFrame = null, bool convertRates = false)
    {
        // The elapsed time covers resampling, Stage 1 and boundary validation, and it is read when
        // Finish is called.
        var sw = Stopwatch.StartNew();
        string? rateNote = null;
        // This uses the same 0.5 fps tolerance as CheckPair.
        if (convertRates && Math.Abs(a.Clip.Fps - b.Clip.Fps) > 0.5)
        {
            // The note is built before b is reassigned, because RateNote must read the second
            // clip's original frame rate.
            rateNote = RateNote(a, b);
            b = b.ResampleTo(a.Clip.Fps);
        }
        // The synchronous path reports no alignment or move progress.
        var s1 = RunStage1(a, b, opts, null, null);

        // Without a frame source, the Stage 1 regions are final as they stand.
        IReadOnlyList<DecutRegion> final = boundaryFrame == null
            ? s1.Regions
            : DecutBoundaryValidator.Validate(s1.Regions, AccuracyPreset.For(opts.Accuracy), boundaryFrame);

        return WithNote(Finish(a, b, opts, s1, final, identity, sw.ElapsedMilliseconds), rateNote);
    }

    private static string RateNote(DecutClipHashes a, DecutClipHashes b) =>
        $"frame rates differ ({a.Clip.Fps:0.###} and {b.Clip.Fps:0.###} fps): " +
        $"the second clip was compared at {a.Clip.Fps:0.###} fps by nearest frame, audio was not compared";

    private static DecutAnalysis WithNote(DecutAnalysis an, string? note)
    {
        // With no note, the analysis is returned unchanged.
        if (note == null) return an;
        // The note goes first among the reasons. A headline gets the sentence appended, and a null
        // headline stays null.
        var v = an.Verdict with
        {
            Reasons = new[] { note }.Concat(an.Verdict.Reasons).ToList(),
            Headline = an.Verdict.Headline == null
                ? null
                : an.Verdict.Headline + " The frame rates differ, so the second clip was compared by nearest frame and its audio was not compared.",
        };
        return an with { Verdict = v };
    }

    /// <summary>Boundary-frame seek supplier: (isB, frameIndex). The app passes a
    /// lambda over its own decoder.</summary>
    public delegate Task<byte[]?> BoundaryFrameSource(bool isB, long frame, CancellationToken ct);

    /// <summary>Async pipeline over caller-supplied hashes. Stage 1 runs off the
    /// calling thread; boundary frames are then scored concurrently when the
    /// preset asks for SSIM boundary checks and a frame source is supplied.</summary>
    public static async Task<DecutAnalysis> AnalyzeAsync(DecutClipHashes a, DecutClipHashes b,
        DecutOptions opts, DecutIdentityEvidence? identity = null,
        BoundaryFrameSource? boundaryFrame = null, int concurrency = 4,
        IProgress<int>? progress = null, CancellationToken ct = default,
        bool convertRates = false)
    {
        var sw = Stopwatch.StartNew();
        string? rateNote = null;
        if (convertRates && Math.Abs(a.Clip.Fps - b.Clip.Fps) > 0.5)
        {
            rateNote = RateNote(a, b);
            b = b.ResampleTo(a.Clip.Fps);
        }
        // Task.Run moves Stage 1 off the caller's thread. The token only stops the task from
        // starting, because RunStage1 itself takes no token.
        var s1 = await Task.Run(() => RunStage1(a, b, opts,
            null, null), ct).ConfigureAwait(false);

        var preset = AccuracyPreset.For(opts.Accuracy);
        IReadOnlyList<DecutRegion> final = s1.Regions;
        // Boundaries are re-scored only when the preset asks for SSIM checks and a frame source is
        // supplied.
        if (preset.SsimBoundary && boundaryFrame != null)
        {
            // Each job names one boundary and is keyed by region index plus whether it is the
            // region's end.
            var jobs = DecutBoundaryValidator.Jobs(s1.Regions);
            // A concurrent dictionary is used because several workers write scores at once.
            var scores = new System.Collections.Concurrent.ConcurrentDictionary<(int, bool), double>();
            int done = 0;
            // Parallelism is capped by concurrency, with a floor of 1 for zero or negative values.
            await Parallel.ForEachAsync(jobs, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, concurrency),
                CancellationToken = ct,
            }, async (j, token) =>
            {
                // Both grabs are started before either is awaited, so the two frames decode
                // together.
                var f1 = boundaryFrame(false, j.FrameA, token);
                var f2 = boundaryFrame(true, j.FrameB, token);
                var (fa, fb) = (await f1.ConfigureAwait(false), await f2.ConfigureAwait(false));
                // A job with a missing frame stores no score, and Apply receives no entry for that
                // boundary.
                if (fa != null && fb != null)
                {
                    // Frames are compared at 320×180. An ArgumentException leaves that boundary
                    // unscored and lets the other jobs carry on.
                    try { scores[(j.RegionIndex, j.IsEnd)] = DecutSsim.Compute(fa, fb, 320, 180); }
                    catch (ArgumentException) { }
                }
                // Every finished job counts toward progress, scored or not. For example, 3 of 8
                // jobs reports 37. Interlocked keeps the count right across workers, and Math.Max
                // avoids a division by zero when there are no jobs.
                progress?.Report(Interlocked.Increment(ref done) * 100 / Math.Max(1, jobs.Count));
            }).ConfigureAwait(false);
            // The scores are copied into a plain dictionary for Apply.
            final = DecutBoundaryValidator.Apply(s1.Regions, new Dictionary<(int, bool), double>(scores), preset);
        }

        return WithNote(Finish(a, b, opts, s1, final, identity, sw.ElapsedMilliseconds), rateNote);
    }

    /// <summary>Hash two files and read their identity concurrently, then run the
    /// async pipeline with boundary frames grabbed from the files. Pass a
    /// <paramref name="hashes"/> service to reuse hashes; add a
    /// <paramref name="tracker"/> for per-file progress.</summary>
    public static async Task<DecutAnalysis> AnalyzeFilesAsync(string pathA, string pathB,
        DecutOptions opts, bool includeAudio = true,
        string? ffmpegPath = null, string? ffprobePath = null, CancellationToken ct = default,
        DecutHashService? hashes = null, bool convertRates = false, DecutProgressTracker? tracker = null)
    {
        // Audio is hashed when either flag asks for it.
        bool audioNeeded = includeAudio || opts.UseAudioMatch;
        // Each file reports to the tracker under its own side: false for the first file, true for
        // the second.
        var pa = tracker == null ? null : new Progress<int>(p => tracker.Video(false, p));
        var pb = tracker == null ? null : new Progress<int>(p => tracker.Video(true, p));
        // A hash service, when given, is asked for the hashes; otherwise the file is hashed
        // directly with the given tool paths.
        var ha = hashes != null
            ? hashes.GetAsync(pathA, opts.Accuracy, audioNeeded, pa, ct)
            : DecutClipHasher.HashAsync(pathA, opts.Accuracy, audioNeeded, pa, ffmpegPath, ffprobePath, ct);
        var hb = hashes != null
            ? hashes.GetAsync(pathB, opts.Accuracy, audioNeeded, pb, ct)
            : DecutClipHasher.HashAsync(pathB, opts.Accuracy, audioNeeded, pb, ffmpegPath, ffprobePath, ct);
        // Reading the identities runs concurrently with hashing.
        var ia = DecutFileIdentity.ReadAsync(pathA, ffprobePath, ct);
        var ib = DecutFileIdentity.ReadAsync(pathB, ffprobePath, ct);
        // All four tasks are awaited here, so the Result reads below do not block.
        await Task.WhenAll(ha, hb, ia, ib).ConfigureAwait(false);
        var a = ha.Result; var b = hb.Result;
        // Both video bars are set to 100 before the comparison phase begins.
        tracker?.Video(false, 100);
        tracker?.Video(true, 100);
        tracker?.Comparing();

        // Each grab uses its own clip's pixel format. With convertRates set and differing rates,
        // the second clip is resampled onto the first clip's rate, so its frames are seeked at that rate.
        double bSeekFps = convertRates && Math.Abs(a.Clip.Fps - b.Clip.Fps) > 0.5 ? a.Clip.Fps : b.Clip.Fps;
        // The first clip is always seeked at its own rate and pixel format; the second clip uses
        // bSeekFps.
        BoundaryFrameSource src = (isB, frame, token) => isB
            ? DecutBoundaryFrames.GrabAsync(pathB, frame, bSeekFps, b.PixFmt, ffmpegPath, token)
            : DecutBoundaryFrames.GrabAsync(pathA, frame, a.Clip.Fps, a.PixFmt, ffmpegPath, token);

        // The identity evidence comes from comparing both files, four boundary jobs run at a time,
        // and boundary progress goes to the tracker's Edges.
        return await AnalyzeAsync(a, b, opts, DecutFileIdentity.Compare(ia.Result, ib.Result),
            src, 4, tracker == null ? null : new Progress<int>(tracker.Edges), ct, convertRates).ConfigureAwait(false);
    }

    /// <summary>Output of Stage 1 — regions plus their enforcement audit and
    /// whether the wide dHash grid was used. Finish() turns it into an analysis.</summary>
    private sealed record Stage1(IReadOnlyList<DecutRegion> Regions, EnforceResult Enforced, bool Wide);
}
