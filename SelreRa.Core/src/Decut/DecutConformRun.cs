using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using SelreRa.Core.CameraRaw;

namespace SelreRa.Core.Decut;

/// <summary>The multi-source conform: every source file is read ONCE into video
/// signatures, a fine signature, and an audio fingerprint, all cached by path,
/// size and modified time. The reference then finds each of its shots anywhere
/// across them, the placements are refined and confirmed, and a shot the hashes
/// could not place is searched for by picture and by sound.</summary>
public static class DecutConformRun
{
    /// <summary>Video containers the conform reads. RED's R3D is one of them:
    /// <see cref="SelreRa.Core.CameraRaw.R3dReader"/> reads its headers.</summary>
    public static readonly string[] VideoExtensions =
    { ".mov", ".mp4", ".m4v", ".mxf", ".mkv", ".avi", ".mpg", ".mpeg", ".mts", ".m2ts", ".webm", ".r3d" };

    /// <summary>Every readable video file under a folder, searched top to bottom,
    /// hidden and system entries skipped. Companions are not files: AppleDouble's
    /// <c>._</c> twins, and a RED clip's later spans — the span open reads them
    /// its own way.</summary>
    public static IReadOnlyList<string> EnumerateVideoFiles(string folder)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };
        return Directory.EnumerateFiles(folder, "*", options)
            .Where(p => !Path.GetFileName(p).StartsWith("._", StringComparison.Ordinal)
                        && VideoExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase)
                        && !R3dReader.IsLaterSpan(p))
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>A stable cache key for a file: its path, size and modified time —
    /// a changed file is read again, an unchanged one from the cache. A RED R3D
    /// extends its key with its analysis settings, so new settings are a new reading.</summary>
    private static string Key(string path)
    {
        var fi = new FileInfo(path);
        var suffix = R3dReader.IsR3d(path) ? "|" + R3dReader.AnalysisSettings.Key : "";
        // The key covers path, size, modified ticks and, for R3D, the analysis settings, so a
        // change to any of them gives a new key. Only the first 20 hex characters (80 bits) of the
        // MD5 are kept.
        var raw = Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(
            path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + suffix))).AsSpan(0, 20);
        return raw.ToString();
    }

    /// <summary>Everything the conform knows about a file beyond its name: what it
    /// is, how it was coded and shot, and how long it runs. The bitrate is the
    /// video stream's, or the file's overall one when the probe has none.</summary>
    private static ConformFacts FactsOf(string path, DecutProbe pr) => new(path,
        pr.Width, pr.Height, pr.Codec,
        pr.VideoBitrateKbps > 0 ? pr.VideoBitrateKbps : pr.BitrateKbps,
        pr.Fps, pr.Duration, new FileInfo(path).Length, pr.AudioChannels, pr.AudioRate,
        pr.Profile, pr.Timecode, pr.Reel);

    /// <summary>A file's two cache files for one decode lane: its signatures and
    /// its fine sampling. Signatures are only comparable within one decode path,
    /// so the VideoToolbox lane is cached apart from the software one. A
    /// <paramref name="framing"/>d variant gets its own pair, tagged by its
    /// framing and rendered size.</summary>
    private static (string V, string F) CachePaths(string cacheDir, string k, string path, string framing = "")
    {
        // Here path is the lane name, not a file path. Only "vt" is tagged, so a software pair is
        // "<key>.v.bin" and a framed VideoToolbox pair is like
        // "<key>.vt.<framing>-1920x1080.v.bin".
        var tag = k + (path == "vt" ? ".vt" : "") + (framing.Length > 0 ? "." + framing : "");
        return (Path.Combine(cacheDir, $"{tag}.v.bin"), Path.Combine(cacheDir, $"{tag}.f.bin"));
    }

    /// <summary>The lane's signatures are cached for this file, framed variants included.</summary>
    private static bool Cached(string cacheDir, string k, string path, IEnumerable<string>? framings = null)
    {
        // The empty framing is the full frame, which is always required. A lane counts as cached
        // only when every framing has both its files.
        foreach (var f in new[] { "" }.Concat(framings ?? []))
        {
            var (v, fi) = CachePaths(cacheDir, k, path, f);
            if (!File.Exists(v) || !File.Exists(fi)) return false;
        }
        return true;
    }

    /// <summary>A variant's cache tag: its framing and its rendered size.</summary>
    private static string FramingTag(ConformFraming f, int renW, int renH) =>
        f + "-" + renW.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x"
        + renH.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static ulong[] ReadWords(string file)
    {
        var bytes = File.ReadAllBytes(file);
        // Each word is 8 bytes; trailing bytes short of a whole word are dropped.
        var words = new ulong[bytes.Length / 8];
        for (var i = 0; i < words.Length; i++) words[i] = BitConverter.ToUInt64(bytes, i * 8);
        return words;
    }

    private static void WriteWords(string file, ulong[] words)
    {
        var bytes = new byte[words.Length * 8];
        for (var i = 0; i < words.Length; i++) BitConverter.TryWriteBytes(bytes.AsSpan(i * 8), words[i]);
        // Written to a temporary name and then moved over the final one, so an interrupted write
        // never leaves a partial file that Cached would accept.
        File.WriteAllBytes(file + ".tmp", bytes);
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>Any failure that makes a file unreadable shouldn't sink the run:
    /// processes that can't start, files that won't open, hardware decoders that
    /// refuse a stream — the file is skipped and the rest proceed. Genuine
    /// cancellation still takes the run down.</summary>
    private static bool Readable(Exception e) =>
        e is InvalidOperationException or IOException or ArgumentException
            or System.ComponentModel.Win32Exception;

    /// <summary>One file, fully read: its signatures in every framing and its
    /// audio fingerprint, from cache when nothing about the file has changed —
    /// otherwise decoded, by the VideoToolbox lane when <paramref name="vtFormat"/>
    /// picks one. The two lanes' caches are never mixed.</summary>
    private static async Task<Read> ReadFileAsync(string path, DecutProbe pr, string cacheDir,
        string? vtFormat, bool useVt, string? ffmpeg, CancellationToken ct,
        (int Width, int Height) renderSize = default)
    {
        var k = Key(path);
        var abin = Path.Combine(cacheDir, $"{k}.a.bin");
        var meta = Path.Combine(cacheDir, $"{k}.json");
        // The file's framed variants against the reference's size, each cached
        // beside its full frame.
        var framings = DecutConformVariants.Framings(pr.Width, pr.Height, renderSize.Width, renderSize.Height);
        // Tags carry the reference's rendered size, so a new reference size gives new variant
        // caches.
        var tags = framings.Select(f => FramingTag(f, renderSize.Width, renderSize.Height)).ToList();
        // The software lane wins when both lanes are cached; the VideoToolbox cache is only looked
        // at when this run may use that lane. A null lane means the file must be decoded.
        var lane = Cached(cacheDir, k, "sw", tags) ? "sw"
            : useVt && Cached(cacheDir, k, "vt", tags) ? "vt" : null;
        if (lane is null)
        {
            var filters = framings
                .Select(f => DecutConformVariants.FramingFilter(f, pr.Width, pr.Height, renderSize.Width, renderSize.Height))
                .ToList();
            // Frames the picture index wants small are extracted by the same
            // decode and adopted into it.
            var small = DecutPictureIndex.SmallFramesTarget(cacheDir, k, pr);
            (string Dir, int Width, int Height)? target = small?.TargetDir is { } dir
                ? (dir, small.Value.Width, small.Value.Height) : null;
            var hashes = await DecutFrameExtractor.ExtractConformHashesAsync(
                path, pr.PixFmt, vtFormat, ffmpeg, ct, filters, target).ConfigureAwait(false);
            if (small is { } sm)
                DecutPictureIndex.AdoptSmallFrames(sm.TargetDir, sm.Hashes, sm.Width, sm.Height,
                    hashes.DecodePath == "sw" && hashes.Coarse.Length > 0 ? hashes.Coarse.Length : -1);
            // The extractor's own decode path names the cache pair, so a requested VideoToolbox
            // decode that ran in software is cached as software.
            lane = hashes.DecodePath;
            var (v, f) = CachePaths(cacheDir, k, lane);
            WriteWords(v, hashes.Coarse);
            WriteWords(f, hashes.Fine);
            for (var i = 0; i < tags.Count; i++)
            {
                var (fv, ff) = CachePaths(cacheDir, k, lane, tags[i]);
                WriteWords(fv, hashes.Framed[i].Coarse);
                WriteWords(ff, hashes.Framed[i].Fine);
            }
            // The metadata is written after all signature files, and only when a decode happened.
            File.WriteAllText(meta, JsonSerializer.Serialize(new { path, pr.Fps, lane, framings = tags }));
        }
        var (cv, cf) = CachePaths(cacheDir, k, lane);
        var video = ReadWords(cv);
        var fine = ReadWords(cf);
        var framed = framings.Select((f, i) =>
        {
            var (vp, fp) = CachePaths(cacheDir, k, lane, tags[i]);
            return (f, ReadWords(vp), ReadWords(fp));
        }).ToList();
        // Audio is cached per key and not per lane, so both decode lanes share one fingerprint.
        if (!File.Exists(abin))
        {
            var clip = new ClipInfo(path, Path.GetFileName(path), pr.Duration, pr.Fps,
                pr.Width, pr.Height, pr.Codec, pr.BitrateKbps, pr.FrameCount);
            var ha = await DecutClipHasher.HashAudioAsync(path, clip, ffmpeg, ct).ConfigureAwait(false);
            // A file with no audio fingerprint is still cached, as a zero-byte file, so it is not
            // hashed again on the next run and reads back as a null fingerprint.
            var ab = new byte[ha.Available ? ha.Hashes.Length * 4 : 0];
            if (ha.Available)
                for (var i = 0; i < ha.Hashes.Length; i++) BitConverter.TryWriteBytes(ab.AsSpan(i * 4), ha.Hashes[i]);
            // The temporary file and move mean a half-written fingerprint is never found under the
            // final name and taken as cached.
            File.WriteAllBytes(abin + ".tmp", ab);
            File.Move(abin + ".tmp", abin, overwrite: true);
        }
        var audioBytes = File.ReadAllBytes(abin);
        var audio = audioBytes.Length == 0 ? null : new uint[audioBytes.Length / 4];
        if (audio is not null)
            for (var i = 0; i < audio.Length; i++) audio[i] = BitConverter.ToUInt32(audioBytes, i * 4);
        // The facts come from the probe on every call, so they are current even when the
        // signatures come from cache.
        return new Read(video, fine, audio, FactsOf(path, pr), pr.Fps, lane)
        {
            Framed = framed,
        };
    }

    /// <summary>The run: probe the reference and every source path (the
    /// reference itself excluded), read each one once — in parallel, and by the
    /// VideoToolbox lane where the app supports one — and let the reference find
    /// and place itself among them. Unreadable files are skipped and named,
    /// never fatal.</summary>
    public static async Task<ConformRunResult> RunAsync(
        string renderPath, IReadOnlyList<string> sourcePaths, ISet<string>? inProject,
        IReadOnlyDictionary<string, int>? rank, string cacheDir,
        IProgress<(string Stage, int Percent)>? progress = null, CancellationToken ct = default,
        string? ffmpeg = null, string? ffprobe = null, int concurrency = 2, int videoEngineLanes = 0,
        bool pictureSearch = true)
    {
        Directory.CreateDirectory(cacheDir);
        // The reference is not its own source; a path given twice is read once.
        var sources = sourcePaths
            .Where(p => !string.Equals(Path.GetFullPath(p), Path.GetFullPath(renderPath), StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // One unit per file read (signatures and audio together) plus the
        // reference's own decode — progress climbs per finished file.
        var total = sources.Count + 1;
        var done = 0;
        void Report(string stage) =>
            progress?.Report((stage, Math.Min(99, done * 100 / Math.Max(1, total))));

        var skipped = new ConcurrentBag<(string Path, string Reason)>();
        var reads = new ConcurrentDictionary<string, Read>();

        // The reference is probed and read first; its size is what the sources'
        // framed variants are rendered to.
        Report("Reading the reference");
        var rp = await DecutFrameExtractor.ProbeAsync(renderPath, ffprobe, ct).ConfigureAwait(false);
        // The reference is read with no VideoToolbox format and without the hardware cache check.
        // It also gets no render size, since it is the size the sources are framed to.
        var render = await ReadFileAsync(renderPath, rp, cacheDir, null, false, ffmpeg, ct).ConfigureAwait(false);
        done++;

        // Probe every source concurrently; an unreadable one is skipped here
        // and named in the result.
        var probes = new ConcurrentDictionary<string, DecutProbe>();
        await Parallel.ForEachAsync(sources, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
            async (p, token) =>
            {
                try
                {
                    probes[p] = await DecutFrameExtractor.ProbeAsync(p, ffprobe, token).ConfigureAwait(false);
                }
                catch (Exception e) when (Readable(e))
                {
                    // Error text is cut to 160 characters for the result.
                    skipped.Add((p, e.Message.Length > 160 ? e.Message[..160] : e.Message));
                    // A file that fails its probe is never queued, so it is counted as done here
                    // to keep progress reaching its total.
                    Interlocked.Increment(ref done);
                }
            }).ConfigureAwait(false);

        var useVt = videoEngineLanes > 0;
        string? VtOf(string p) => useVt
            ? DecutFrameExtractor.VideoToolboxDownloadFormat(probes[p].Codec, probes[p].PixFmt)
            : null;
        // A file whose signatures are already cached needs no decode at all —
        // plain file reads — so a hardware lane may take it as readily as one
        // it can decode.
        bool IsCached(string p)
        {
            var k = Key(p);
            var tags = DecutConformVariants.Framings(probes[p].Width, probes[p].Height, rp.Width, rp.Height)
                .Select(f => FramingTag(f, rp.Width, rp.Height)).ToList();
            return Cached(cacheDir, k, "sw", tags) || (useVt && Cached(cacheDir, k, "vt", tags));
        }
        // The decode pool: one shared queue, taken in order by two kinds of
        // lane — software readers and, when the app has them, hardware ones.
        object gate = new();
        // Only files that probed are queued, so probes[p] is always present inside Next, VtOf and
        // IsCached.
        var pending = new LinkedList<string>(sources.Where(probes.ContainsKey));
        string? Next(bool hardware)
        {
            lock (gate)
            {
                for (var n = pending.First; n is not null; n = n.Next)
                    if (!hardware || VtOf(n.Value) is not null || IsCached(n.Value))
                    { pending.Remove(n); return n.Value; }
                return null;
            }
        }
        async Task Lane(bool hardware)
        {
            for (var p = Next(hardware); p is not null; p = Next(hardware))
            {
                // Cancellation is checked between files; a file already started runs to its own
                // token checks.
                ct.ThrowIfCancellationRequested();
                Report($"Reading file {Volatile.Read(ref done) + 1} of {total}: " + Path.GetFileName(p));
                try
                {
                    reads[p] = await ReadFileAsync(p, probes[p], cacheDir,
                        hardware ? VtOf(p) : null, useVt, ffmpeg, ct,
                        (rp.Width, rp.Height)).ConfigureAwait(false);
                }
                catch (Exception e) when (Readable(e))
                {
                    // A failed read is named here and then still counted as done below.
                    skipped.Add((p, e.Message.Length > 160 ? e.Message[..160] : e.Message));
                }
                Interlocked.Increment(ref done); // atomic: the lanes run in parallel
            }
        }
        // At least one software lane always runs, since a hardware lane may refuse every remaining
        // file. A negative lane count yields no hardware lanes.
        await Task.WhenAll(Enumerable.Range(0, Math.Max(1, concurrency)).Select(a => Task.Run(() => Lane(false), ct))
            .Concat(Enumerable.Range(0, Math.Max(0, videoEngineLanes)).Select(a => Task.Run(() => Lane(true), ct)))).ConfigureAwait(false);
        Report("Matching the shots");

        var facts = new Dictionary<string, ConformFacts>(StringComparer.Ordinal);
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        var inputs = new List<ConformInput>();
        // Iterating over sources keeps the inputs in the original order, not in the order the
        // reads finished.
        foreach (var p in sources.Where(reads.ContainsKey))
        {
            var r = reads[p];
            facts[p] = r.Facts;
            paths[p] = r.DecodePath;
            inputs.Add(new ConformInput(p, r.Fps, r.Video, r.Fine, r.Audio,
                inProject?.Contains(p) == true, rank is not null && rank.TryGetValue(p, out var rk) ? rk : 0)
            { Framed = r.Framed });
        }

        var plan = Match(render.Video, render.Fine, render.Audio, render.Fps, inputs);

        // The picture search: the hash graph is the cheap pass; what it could
        // not place is then searched for by the visual embedder.
        DecutPictureConform.Report? picture = null;
        if (pictureSearch)
        {
            var modelPath = DecutPictureEmbedder.ModelPath();
            if (modelPath is null)
                picture = new DecutPictureConform.Report(0, 0, 0, 0, 0,
                    "The picture search did not run: its model is not installed " +
                    "(SELRERA_CONFORM_MODEL).");
            else
            {
                using var embedder = new DecutPictureEmbedder(modelPath);
                var sourcesFacts = inputs.Select(x => new PictureSource(
                    x.Path, probes[x.Path], Key(x.Path), x.InProject, x.Rank)).ToList();
                // Picture-search phases are reported at 99 so the bar does not reach 100 before
                // the nudge.
                var phases = new Progress<string>(m => progress?.Report((m, 99)));
                (plan, picture) = await DecutPictureConform.SearchAsync(
                    plan, renderPath, rp, Key(renderPath), render.Fine, sourcesFacts, cacheDir,
                    embedder, ffmpeg, phases, ct, lanes: Math.Max(1, concurrency)).ConfigureAwait(false);
            }
        }

        // The audio repair: a shot still Doubtful has no placement by picture,
        // so placing it by its sound cannot fight the hashes.
        {
            // The count is taken before the audio placement so that SoundPlaced is the number of
            // shots it resolved.
            var doubtful = plan.Shots.Count(x => x.Doubtful);
            var byPath = inputs.ToDictionary(x => x.Path, x => x.Audio, StringComparer.Ordinal);
            plan = DecutConformAudio.PlaceDoubtful(plan, render.Audio,
                id => byPath.GetValueOrDefault(id), marginBits: 2.0);
            // The counts are patched only when a picture report exists, including the one saying
            // the model is absent.
            if (picture is not null)
                picture = picture with
                {
                    Doubtful = plan.Shots.Count(x => x.Doubtful),
                    SoundPlaced = doubtful - plan.Shots.Count(x => x.Doubtful),
                };
        }

        // The timing nudge: each placement is checked against the movement in
        // the picture around it.
        progress?.Report(("Checking the timing of each shot by its movement", 99));
        ConformRunResult RunResult(ConformPlan finalPlan, DecutConformNudge.Report? nudge) =>
            new ConformRunResult(finalPlan, facts, renderPath, render.Fps,
                skipped.ToList())
            {
                DecodePaths = paths,
                RenderWidth = rp.Width,
                RenderHeight = rp.Height,
                Measure = MeasureOf(render.Fine, inputs),
                Picture = picture,
                Nudge = nudge,
            };
        // Only these two failure types fall back to the unnudged plan; anything else, including
        // cancellation, propagates.
        try
        {
            var (nudgedPlan, nudge) = await DecutConformNudge.RefineAsync(plan, renderPath, rp,
                Key(renderPath), probes, Key, cacheDir, ffmpeg, ct).ConfigureAwait(false);
            progress?.Report(("Done", 100));
            return RunResult(nudgedPlan, nudge);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException)
        {
            // A failed read loses the refinement, not the plan it sits on.
            progress?.Report(("Done", 100));
            return RunResult(plan, null);
        }
    }

    /// <summary>Every input's fine sampling per framing — the full frame and each
    /// of its <see cref="Read.Framed"/> variants — keyed by path and framing,
    /// beside the reference's own.</summary>
    public static ConformMeasure MeasureOf(ulong[] renderFine, IReadOnlyList<ConformInput> inputs)
    {
        var byLane = new Dictionary<(string, ConformFraming), ulong[]>();
        foreach (var c in inputs)
        {
            byLane[(c.Path, ConformFraming.Full)] = c.Fine;
            // Framed variants share the path and differ by framing; a repeated framing overwrites
            // the earlier entry.
            foreach (var (f, _, fine) in c.Framed) byLane[(c.Path, f)] = fine;
        }
        return new ConformMeasure(renderFine, byLane);
    }

    /// <summary>Expand every source into its rate and framing variants, place the
    /// reference's shots among them, and settle which variant each shot keeps.</summary>
    public static ConformPlan Match(ulong[] render, ulong[] renderFine, uint[]? renderAudio,
        double renderFps, IReadOnlyList<ConformInput> inputs)
    {
        // Each source under each framing it was read in and each rate it could
        // play at; every variant's lanes are resampled to its frame count.
        var index = new DecutLibraryIndex(DecutConform.IndexOptions(4));
        var cs = new Dictionary<string, ConformSource>(StringComparer.Ordinal);
        var hashes = new Dictionary<string, ulong[]>(StringComparer.Ordinal);
        var audio = new Dictionary<string, uint[]>(StringComparer.Ordinal);
        var fine = new Dictionary<string, ulong[]>(StringComparer.Ordinal);
        var variants = new Dictionary<string, ConformVariant>(StringComparer.Ordinal);
        foreach (var d in inputs)
            foreach (var (framing, frame, frameFine) in new[] { (ConformFraming.Full, d.Video, d.Fine) }.Concat(d.Framed))
                foreach (var (rate, span, inRate) in DecutConformVariants.Rates(d.Fps, renderFps))
                {
                    var v = new ConformVariant(d.Path, framing, rate, span, d.Fps, inRate);
                    var (frames, framesFine) = DecutConformVariants.Resample(frame, frameFine, v);
                    // A variant whose resampling yields no frames is never indexed or offered to
                    // later steps.
                    if (frames.Length == 0) continue;
                    var id = v.Id;
                    variants[id] = v;
                    hashes[id] = frames;
                    fine[id] = framesFine;
                    audio[id] = DecutConformVariants.ResampleAudio(d.Audio, v);
                    // The source's own rate is kept when within 0.5 fps of the reference,
                    // otherwise the reference's. For example, 23.976 against 24 keeps 23.976,
                    // while 25 against 24 uses 24.
                    cs[id] = new ConformSource(id, Math.Abs(d.Fps - renderFps) <= 0.5 ? d.Fps : renderFps,
                        frames.Length, d.InProject, d.Rank);
                    index.Add(id, frames);
                }
        // The steps run in order: place by hashes, refine by audio, confirm by fine sampling,
        // rescue, reselect among siblings, collapse, annotate lineage, resolve. Each step takes
        // the previous plan.
        var planned = DecutConform.Plan(render, renderFps, index, cs, id => hashes[id]);
        var refined = DecutConformAudio.Refine(planned, renderAudio, id => audio.GetValueOrDefault(id));
        var confirmed = DecutConformConfirm.Confirm(refined, render, renderFine,
            id => fine.GetValueOrDefault(id));
        var rescued = DecutConformConfirm.Rescue(confirmed, render, renderFine, hashes,
            id => fine.GetValueOrDefault(id),
            id => cs.GetValueOrDefault(id), null, 12, 5, 24, 3);
        // The variant's siblings for Reselect — its own framings and its twin
        // rates, the same file's other reads.
        var siblings = variants.Values.GroupBy(v => v.RealId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ConformVariant>)g.ToList(), StringComparer.Ordinal);
        // Reselect uses tighter margins (6 and 2) than Collapse (12 and 4).
        var tight = DecutConformVariants.Reselect(rescued, renderFine,
            id => variants.GetValueOrDefault(id),
            id => (IReadOnlyList<ConformVariant>?)siblings.GetValueOrDefault(id) ?? [],
            id => fine.GetValueOrDefault(id),
            reach: 6, moveBits: 2);
        var collapsed = DecutConformVariants.Collapse(tight, id => variants.GetValueOrDefault(id),
            sameAlignmentFrames: 12, interpretedPenaltyBits: 4);
        return DecutConformVariants.Resolve(
            DecutConformLineage.Annotate(collapsed, id => hashes.GetValueOrDefault(id), null,
                id => variants.GetValueOrDefault(id)?.RealId ?? id),
            id => variants.GetValueOrDefault(id));
    }

    /// <summary>One file as read: its signatures, fine sampling, audio
    /// fingerprint, facts, rate and decode lane, and its framed variants.</summary>
    private sealed record Read(ulong[] Video, ulong[] Fine, uint[]? Audio, ConformFacts Facts, double Fps, string DecodePath)
    {
        public IReadOnlyList<(ConformFraming Framing, ulong[] Video, ulong[] Fine)> Framed { get; init; } = [];
    }
}
