/*
 * A command-line front end to Core that chooses one of four jobs by matching its arguments with
 * list patterns. It can quality-check a clip into an HTML or JSON report, conform a render against
 * source files, reconcile a folder's walk against the walk saved beside it, or extract stills from
 * a clip. Before any job runs, the licence runtime is set up as the provider of the secret that
 * seals reports. Each job leads to an exit code: 0 on success, 1 for a job that ran but failed or
 * for one of the caught exception kinds, whose message is printed, and 2 for arguments that match
 * no pattern.
 */
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using SelreRa.Avalonia.Common.Licensing;
using SelreRa.Core.Common;
using SelreRa.Core.Decode;
using SelreRa.Core.Decut;
using SelreRa.Core.Imaging;
using SelreRa.Core.Inference;
using SelreRa.Core.Library;
using SelreRa.Core.Licensing;
using SelreRa.Core.Prep;
using SelreRa.Core.QC;
using SelreRa.Core.Reports;

// Reports are sealed with the licence's core secret, as the desktop program has it.
var licence = new LicenseRuntime(new LicenseProduct("SelreRa DCP", "<keygen-product-id>", true, true, true));
// The provider is a lambda, so Core reads the secret when it asks for it rather than at startup.
// The lambda gives null when the licence has no core secret.
LicenseSecret.Provider = () => licence.TryGetCoreSecret(out var secret) ? secret : null;

try
{
    // Each list pattern matches the whole argument array, and its guard must also hold. Arguments
    // that fail every count or guard fall through to the usage text.
    switch (args)
    {
        // The guard needs a report path ending in .html or .json and at most one trailing model
        // note. For example, qc a.mp4 r.txt fails the guard and prints usage.
        case ["qc", var clip, var report, .. var note] when note.Length <= 1 && (report.EndsWith(".html") || report.EndsWith(".json")):
            await Qc(clip, report, note.FirstOrDefault());
            return 0;
        // The pattern takes the first argument after conform as the render, and the guard requires
        // at least one source after it.
        case ["conform", var render, .. var sources] when sources.Length > 0:
            await Conform(render, sources);
            return 0;
        // The folder is made absolute and loses its trailing slashes, so the saved walk's name
        // stays beside it. For example, data/ becomes /full/path/data, and its walk is saved as
        // /full/path/data.walk.json.
        case ["library", var folder] when folder != "":
            return Library(Path.GetFullPath(folder).TrimEnd('/'));
        case ["prep", var clip, var outDir]:
            return await Prep(clip, outDir);
        default:
            Console.Error.WriteLine("""
                usage: SelreRa.Core.Example qc CLIP REPORT.html|REPORT.json [MODEL_NOTE]
                       SelreRa.Core.Example conform RENDER SOURCE...
                       SelreRa.Core.Example library FOLDER
                       SelreRa.Core.Example prep CLIP OUTDIR
                """);
            // Exit code 2 marks a usage error, apart from the 1 of a job that failed.
            return 2;
    }
}
// A clip that ffprobe can't read, a model that can't load, or a report that can't be written, is Core's message, not a stack trace.
catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or LicenseRequiredException or OnnxRuntimeException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

static async Task Qc(string clip, string reportPath, string? notePath)
{
    // A released model as Core finds one: its note, and the note's file checked against its checksum before it loads.
    var model = notePath is null ? null
        : ReleasedModels.ReadNote(notePath) ?? throw new InvalidOperationException($"{notePath}: not a model note (no file or checksum)");
    // A model file that fails its checksum stops the run before ONNX Runtime opens it, and the
    // message leads with the model path.
    if (model is not null && ReleasedModels.Check(model.ModelPath, model.Sha256) is { } problem)
        throw new InvalidOperationException($"{model.ModelPath}: {problem}");
    // Without a note there is no classifier, and classification is switched off in the options
    // below. The classifier runs on the CPU and logs through Console.WriteLine.
    using var classifier = model is null ? null : new OnnxClassifier(model.ModelPath, ExecutionProviderMode.Cpu, Console.WriteLine);
    var ffmpeg = FfmpegLocator.ResolveFfmpeg();
    var probe = await DecutFrameExtractor.ProbeAsync(clip);
    // The probe's duration is in seconds and becomes truncated milliseconds here. For example,
    // 3.0417 s gives 3041 ms.
    var info = new SessionInfo
    {
        FilePath = clip, Fps = probe.Fps, DurationMs = (long)(probe.Duration * 1000), Width = probe.Width, Height = probe.Height,
    };
    // Black-frame detection is always on, and classification is on only when a classifier was
    // made.
    var options = AnalysisOptions.Default with { BlackFrameEnabled = true, ClassificationEnabled = classifier is not null };
    // The frame source is passed as a factory that builds a ClipFrames over the probed info and
    // the resolved ffmpeg, and one worker runs the checks.
    var report = await new ParallelQcRunner(classifier!).RunAsync(() => new ClipFrames(info, ffmpeg), options, workerCount: 1);
    foreach (var e in report.Events)
        Console.WriteLine($"{e.CheckId}: frames {e.StartFrame}-{e.EndFrame}");
    Console.WriteLine($"{report.Events.Count} finding(s)");
    // Any path not ending in .json is written as HTML; the argument guard has already limited the
    // path to those two endings.
    File.WriteAllText(reportPath, reportPath.EndsWith(".json") ? ReportExporter.ToJson(report) : ReportExporter.ToHtml(report));
    Console.WriteLine($"report written to {reportPath}");
}

// Matches the render against the sources and keeps its cache under the application data folder. It
// prints each shot's best source and each gap no source covers, then each skipped source with its
// reason.
static async Task Conform(string render, string[] sources)
{
    var result = await DecutConformRun.RunAsync(render, sources, null, null, AppDataFolders.DecutConformCache);
    // The first option counts as the best. For example, a shot starting at render frame 100 that
    // is matched from source frame 340 prints offset 240, and a shot with no options prints no
    // source.
    foreach (var shot in result.Plan.Shots)
        Console.WriteLine(shot.Options is [var best, ..]
            ? $"render {shot.RenderStart}-{shot.RenderEnd}: {best.SourceId} from frame {best.SourceStartFrame} (offset {best.SourceStartFrame - shot.RenderStart})"
            : $"render {shot.RenderStart}-{shot.RenderEnd}: no source");
    foreach (var gap in result.Plan.Gaps)
        Console.WriteLine($"render {gap.RenderStart}-{gap.RenderEnd}: gap, no source matches its {gap.Frames} frame(s)");
    foreach (var (path, reason) in result.Skipped)
        Console.WriteLine($"skipped {path}: {reason}");
}

// Walks the folder and reconciles the walk against the last saved walk, if one exists. The new
// walk is saved only when it completed and was not found suspicious, so a failed or suspicious
// walk never replaces the saved one.
static int Library(string folder)
{
    var saved = folder + ".walk.json";
    var walk = LibraryWalker.Walk(folder, "", new WalkOptions(), CancellationToken.None);
    // Hashes a found file by opening it under the folder. The reconciler calls this, and the save
    // below calls it too, so each saved entry carries its file's sampled hash.
    BlockHashes Hash(FoundFile f)
    {
        using var s = File.OpenRead(Path.Combine(folder, f.RelPath));
        return BlockHasher.Compute(s);
    }
    ReconcileResult? result = null;
    if (File.Exists(saved))
    {
        var known = JsonSerializer.Deserialize<List<KnownFile>>(File.ReadAllText(saved))!;
        // File ids are declared unstable, the walk's completeness is passed on, and the volume is
        // given as online. The reconciler is given Hash to call on the files it needs to compare.
        result = Reconciler.Reconcile(known, walk.Files,
            new ReconcileOptions(1_000_000, FileIdsStable: false, WalkCompleted: walk.Completed, VolumeOnline: true), Hash);
        // Only new, replaced-in-place, moved and missing actions are printed, and any other kind
        // passes silently.
        foreach (var a in result.Actions)
            if (a.Kind is ReconcileKind.New) Console.WriteLine($"new {a.Found!.RelPath}");
            else if (a.Kind is ReconcileKind.ReplacedInPlace) Console.WriteLine($"changed {a.Found!.RelPath}");
            else if (a.Kind is ReconcileKind.Moved) Console.WriteLine($"moved {a.Known!.RelPath} -> {a.Found!.RelPath}");
            else if (a.Kind is ReconcileKind.Missing) Console.WriteLine($"gone {a.Known!.RelPath}");
    }
    // Paths the walk could not read go to standard error under the folder's name, and a null list
    // counts as none.
    foreach (var error in walk.ErrorPaths ?? [])
        Console.Error.WriteLine($"{folder}/{error}");
    // An incomplete walk is still reconciled and its errors are still printed, but it is never
    // saved.
    if (!walk.Completed)
    {
        Console.WriteLine($"{walk.Files.Count} file(s) walked; the walk did not complete, so it is not saved");
        return 1;
    }
    // Core marks nothing missing when most known files are gone at once: the last walk stays the one to reconcile against.
    if (result is { Suspicious: true })
    {
        Console.WriteLine($"{result.FoundCount} of {result.PresentBefore} known file(s) found; the walk is suspicious, so it is not saved");
        return 1;
    }
    // Ids are numbered from 1 in walk order on each save, so they restart with every saved walk.
    long id = 0;
    File.WriteAllText(saved, JsonSerializer.Serialize(walk.Files.Select(f =>
        new KnownFile(++id, f.RelPath, f.SizeBytes, f.MtimeNs, f.FsFileId, Hash(f).Sampled, true))));
    Console.WriteLine($"{walk.Files.Count} file(s) walked; the walk is saved in {saved}");
    return 0;
}

// Builds an extraction job for one 224 by 224 PNG still per second of the clip, with in and out
// points of -1, and runs it under a fresh job id. It then lists the stills whose names carry that
// id's tag and prints the verifier's summary.
static async Task<int> Prep(string clip, string outDir)
{
    var probe = await DecutFrameExtractor.ProbeAsync(clip);
    var settings = new PrepExtractionSettings { OutputFps = 1, OutputWidth = 224, OutputHeight = 224, ImageFormat = PrepStillFormat.Png };
    var spec = PrepJobBuilder.Build(clip, "example", outDir, settings, probe.Width, probe.Height,
        durationMs: probe.Duration * 1000, inPointMs: -1, outPointMs: -1, cropActive: false, sourceFps: probe.Fps);
    var jobId = Guid.NewGuid().ToString();
    var result = await new ExtractionEngine { SourceCodec = probe.Codec }.RunAsync(spec, jobId);
    if (!result.Ok)
    {
        Console.Error.WriteLine(result.Error);
        return 1;
    }
    // Matching the job's tag in the file name leaves out stills from earlier runs in the same
    // folder, and Order sorts the paths so the listing is stable.
    foreach (var still in Directory.GetFiles(outDir, $"*_r{ExtractionEngine.JobTag(jobId)}_*").Order())
        Console.WriteLine(still);
    Console.WriteLine(PrepJobVerifier.Verify(spec, jobId).Summary);
    return 0;
}

/// <summary>The clip's frames, each decoded by ffmpeg at its position.</summary>
sealed class ClipFrames(SessionInfo info, string ffmpeg) : IFrameSource
{
    public SessionInfo Info => info;

    public Task<RaldenixImage?> GetFrameAtAsync(long positionMs, CancellationToken ct = default)
        => SingleFrameProbe.DecodeFrameAtAsync(info.FilePath, positionMs, ffmpeg, ct);

    /// <summary>
    /// This source has no current frame, only frames at positions, so it gives null.
    /// </summary>
    public Task<RaldenixImage?> GetCurrentFrameAsync(CancellationToken ct = default)
        => Task.FromResult<RaldenixImage?>(null);

    /// <summary>
    /// Nothing is held open: each frame is decoded by its own call.
    /// </summary>
    public void Dispose() { }
}
