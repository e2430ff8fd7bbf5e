using SelreRa.Core.Common;
using SelreRa.Core.Decode;
using SelreRa.Core.QC;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelreRa.Core.Proof;

/// <summary>
/// Baseline runner for P1.3.b — proof corpus generation.
///
/// <para>
/// Owns the full ffmpeg choreography: probe the source, walk the recipes
/// in time order, cut the source between recipe windows with the codec
/// matched to the source pixel format (so color/bit-depth/HDR carry across
/// the boundary unchanged), project the recipe's <c>GeneratorArgs</c> +
/// <c>VerifyArgs</c> via <c>{placeholder}</c> substitution, concat-copy the
/// per-segment files into the final corpus, and emit a
/// <see cref="ProofManifest"/> JSON sidecar with
/// <c>SchemaVersion = 2</c>.
/// </para>
///
/// <para>
/// Each ffmpeg invocation runs as its own process inside a per-job temp
/// directory that is removed in a single <c>finally</c>; the run is
/// wrapped in <see cref="KeepAwakeScope"/> so long exports don't lock
/// the workstation.
/// </para>
///
/// <para>
/// Video recipes ride inside the corpus timeline, container / bitstream
/// recipes ride as post-passes over the concatenated corpus, and audio
/// recipes are skipped. Every manifest row is self-verified after
/// generation and annotated with the verdict.
/// </para>
///
/// Invariant C-2 (ExternalExecGuard): the manifest sidecar lives in the
/// same directory as the corpus, and per-recipe ffmpeg invocations write
/// only inside the temporary work directory.
/// Invariant C-3 (Hardware-Agnostic Execution): without an EncodeSpec the
/// per-segment encoder is software (<c>prores_ks</c> / <c>libx264</c> /
/// <c>ffv1</c>) so the corpus does not depend on the machine's hardware.
/// </summary>
public sealed class ProofRunner
{
    /// <summary>
    /// Path to the ffmpeg executable used for all subprocess invocations.
    /// Format(mb): default <c>"ffmpeg"</c> (PATH).
    /// </summary>
    public string FfmpegPath   { get; set; } = "ffmpeg";

    /// <summary>
    /// Path to the ffprobe executable used for self-verification.
    /// Format(mb): default <c>"ffprobe"</c> (PATH).
    /// </summary>
    public string FfprobePath  { get; set; } = "ffprobe";

    // ---- Core ------------------------------------------------------

    /// <summary>
    /// Generate a corpus + sidecar manifest. Logs every ffmpeg invocation and its exit code through <paramref name="log"/>
    /// so the host can render them in its console panel; never throws for
    /// soft failures (out-of-catalog recipes, missing source codec hints,
    /// etc.) — every soft failure is a per-recipe skip + log entry per P0.9.
    /// </summary>
    /// <param name="job">
    /// Source path + output path + recipe list. <c>Recipes</c> is read in
    /// any order; the runner sorts it by <c>StartMs</c> internally.
    /// </param>
    /// <param name="log">Per-job log sink. Null is treated as no-op.</param>
    /// <param name="progress">
    /// Progress sink invoked at each major pipeline stage (generating
    /// segments, concatenating, post-pass, verifying, writing manifest).
    /// Null is treated as no-op.
    /// </param>
    public ProofRunResult Run(ProofJob job, Action<string>? log = null, Action<RunProgress>? progress = null)
    {
        // Null sinks become no-ops here so every later call can invoke log and progress without
        // null checks.
        log      ??= _ => { };
        progress ??= _ => { };

        // P0.8: prevent OS sleep / display dim during the ffmpeg storm.
        using var keepAwake = KeepAwakeScope.Acquire();

        // Validation failures return before any temp directory exists, so they need no cleanup.
        if (job is null)
            return Fail(null, null, null, "ProofJob is null.", 0, 0);
        if (string.IsNullOrWhiteSpace(job.SourcePath))
            return Fail(null, null, null, "ProofJob.SourcePath is empty.", 0, 0);
        if (!File.Exists(job.SourcePath))
            return Fail(null, null, null, "Source file not found: " + job.SourcePath, 0, 0);
        if (string.IsNullOrWhiteSpace(job.OutputPath))
            return Fail(null, null, null, "ProofJob.OutputPath is empty.", 0, 0);

        log("[Proof] probing source: " + job.SourcePath);
        var probe = MediaProbe.Probe(job.SourcePath, FfprobePath);
        if (probe.Error is not null)
            return Fail(null, null, null, "MediaProbe failed: " + probe.Error, 0, 0);

        // Width/Height/FPS aren't exposed on MediaProbeResult — re-run a
        // narrow ffprobe to pick them up. Cheap on short reference media.
        var sessionInfo = ProbeForRunner(job.SourcePath, log);

        if (sessionInfo.Error is not null)
            return Fail(null, null, null, sessionInfo.Error, 0, 0);

        log($"[Proof] source: {sessionInfo.Width}x{sessionInfo.Height} " +
            $"@{sessionInfo.Fps:F3} fps, {sessionInfo.DurationMs} ms, " +
            $"pix_fmt={probe.PixelFormat}");

        // Per-job temp directory keeps segment files isolated so parallel
        // runs don't collide on filenames.
        string tmpDir = Path.Combine(Path.GetTempPath(), "raldenix-proof", Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(tmpDir);
        log("[Proof] temp dir: " + tmpDir);

        try
        {
            // Every return path, including Fail results from inside, passes through finally, so
            // segment files are never left behind by this runner.
            return RunInternal(job, probe, sessionInfo, tmpDir, log, progress);
        }
        catch (Exception ex)
        {
            // Surface unhandled exceptions as a structured failure rather
            // than letting them bubble into the host's UI thread.
            return Fail(null, null, null, "ProofRunner internal exception: " + ex.Message, 0, 0);
        }
        finally
        {
            TryCleanTempDir(tmpDir, log);
        }
    }

    private ProofRunResult RunInternal(
        ProofJob job,
        MediaProbeResult probe,
        RunnerSessionInfo session,
        string tmpDir,
        Action<string> log,
        Action<RunProgress> progress)
    {
        // ---- Resolve the encoder args from the job's EncodeSpec ------
        //
        // P1.3.c: when the host has supplied a validated EncodeSpec on
        // the ProofJob, its codec / options / pix_fmt / color-tag
        // bundle is the authoritative encoder plan. Without a Spec
        // (legacy host, tests) we fall back to the hardcoded software
        // path keyed off `Codec`, using the source's pix_fmt. An empty
        // Color block on a Spec means "leave ffmpeg's auto-default."
        string[] encoderArgs = job.Spec is not null
            ? EncoderArgsFromSpec(job.Spec, probe.PixelFormat)
            : EncoderArgsFor(job.Codec, probe.PixelFormat);

        log("[Proof] encoder: " + string.Join(' ', encoderArgs));

        // When the Spec names a known container that disagrees with the
        // output extension, rewrite the output path so the final concat
        // muxer matches the per-segment encoder.
        if (job.Spec is not null && !string.IsNullOrWhiteSpace(job.Spec.Container)
            && !string.IsNullOrWhiteSpace(job.OutputPath))
        {
            string outExt  = Path.GetExtension(job.OutputPath).TrimStart('.').ToLowerInvariant();
            string specExt = job.Spec.Container.ToLowerInvariant();
            // Rewriting only happens for mov, mp4, mkv and mxf; any other container name leaves
            // the output path as given.
            if (!string.Equals(outExt, specExt, StringComparison.OrdinalIgnoreCase)
                && (specExt == "mov" || specExt == "mp4" || specExt == "mkv" || specExt == "mxf"))
            {
                string rewritten = Path.Combine(
                    Path.GetDirectoryName(job.OutputPath) ?? "",
                    Path.GetFileNameWithoutExtension(job.OutputPath) + "." + specExt);
                log($"[Proof] WARN: OutputPath extension '.{outExt}' disagrees with " +
                    $"Spec.Container '{specExt}'. Rewriting to '{rewritten}' so the " +
                    "final concat muxer matches the per-segment encoder.");
                // The record is copied with a new OutputPath; every later step, including the
                // manifest path, uses the rewritten name.
                job = job with { OutputPath = rewritten };
            }
        }

        // ---- Walk recipes in StartMs order ----------------------------
        //
        // Video recipes are generated as timeline segments. Container /
        // bitstream recipes run as a post-pass directly on the concat
        // output, chained in StartMs order — output of pass N becomes the
        // input of pass N+1 — and the last pass is copied to the
        // user-supplied OutputPath. Audio recipes are skipped for now.
        var sortedRecipes = job.Recipes
            .Where(r => !string.IsNullOrEmpty(r.RecipeId))
            .OrderBy(r => r.StartMs)
            .ToList();

        // ---- Per-recipe generation ----------------------------------
        //
        // The recipes list already surfaces the subset that matches the
        // export setup — the runner does not re-filter by mode.
        var segments = new List<string>();
        var truth = new List<ManifestEntry>();
        var expectedCuts = new List<ExpectedCut>();
        // Count of recipes the runner actually produced (video segment or
        // container post-pass); verification verdicts do not change it.
        int generated         = 0;
        int skipped           = 0;

        // Container post-pass list — populated in the walk below.
        var containerRecipes = new List<(ViolationRecipe rec, RecipeTemplate tpl)>();

        // Walk in time-ascending order; gap video fills in the source bytes
        // between recipe windows using the same encoder the recipe uses.
        long videoEndMs = 0;

        // progress: total steps = recipes + concat + verify + manifest.
        // The post-pass stage reports without advancing the step index.
        int estTotalSteps = Math.Max(1, sortedRecipes.Count) + 3; // generate-loop + concat + verify + manifest
        int stepIndex = 0;

        foreach (var rec in sortedRecipes)
        {
            stepIndex++;
            progress(new RunProgress(
                Stage: "Generating",
                CurrentIndex: stepIndex,
                TotalCount: estTotalSteps,
                CurrentFile: rec.RecipeId,
                StatusMessage: $"Generating recipe {stepIndex} of {sortedRecipes.Count}"));

            var tpl = RecipeCatalog.FindByRecipeId(rec.RecipeId);
            if (tpl is null)
            {
                log($"[Proof] SKIP {rec.RecipeId}: not in RecipeCatalog");
                skipped++;
                continue;
            }

            // Container / bitstream-only recipes (those with PostPassArgs)
            // are bundled into a post-pass. We do NOT generate a video
            // segment for them — the concat output is the foundation, and
            // each container recipe edits it directly.
            if (tpl.PostPassArgs is not null)
            {
                // Container recipes are deferred and use no timeline slot, so they add no cut
                // points and the next gap runs straight across their time.
                containerRecipes.Add((rec, tpl));
                continue;
            }

            // P1.2.c: audio recipes are not yet muxed into the video
            // timeline, so they are skipped here.
            if (tpl.CheckId.StartsWith("audio.", StringComparison.Ordinal))
            {
                log($"[Proof] SKIP {rec.RecipeId}: audio recipes are P1.2.c (video-timeline muxing pending)");
                skipped++;
                continue;
            }

            // Cut the source up to recipe.StartMs, encode with the same
            // encoder the recipe will use, append as ONE input segment.
            // We then encode the recipe itself and append a SECOND input
            // segment. Both go into segments[].
            long gapStart = videoEndMs;
            if (rec.StartMs < gapStart)
            {
                log($"[Proof] SKIP {rec.RecipeId}: window starts before the previous recipe window ends");
                skipped++;
                continue;
            }
            // A recipe that starts exactly where the previous one ends gives a zero gap, so no
            // gap segment is cut.
            long gapDur   = rec.StartMs - gapStart;

            if (gapDur > 0)
            {
                // Source bytes in [gapStart..rec.StartMs)
                string gapPath = Path.Combine(tmpDir, $"g{segments.Count:D3}.mov");
                if (!CutSource(job.SourcePath, gapStart, gapDur, encoderArgs,
                               gapPath, log, out string? gapErr))
                    return Fail(null, null, null, gapErr, generated, skipped);
                segments.Add(gapPath);
                // The cut is logged at the recipe start, the join between this gap and the recipe
                // segment that follows.
                expectedCuts.Add(MakeCut(rec.StartMs, session.Fps));
            }

            string outPath = Path.Combine(tmpDir, $"v{segments.Count:D3}.mov");
            if (!GenerateSegment(tpl, rec, session, probe, encoderArgs,
                                 outPath, log, out string? genErr, out string cmdEcho))
                return Fail(null, null, null, genErr, generated, skipped);

            segments.Add(outPath);
            generated++;

            long endMs = rec.StartMs + rec.DurationMs;
            // No cut is recorded at or after the source end, since the trailing gap is skipped
            // there and the corpus simply ends.
            if (endMs < session.DurationMs)
                expectedCuts.Add(MakeCut(endMs, session.Fps));

            truth.Add(BuildManifestEntry(rec, tpl, session, cmdEcho));
            // Advances the timeline to the recipe end, so the next gap starts where this recipe's
            // segment stops rather than where the source would be.
            videoEndMs = endMs;
        }

        // After the last recipe, emit the trailing gap so the timeline
        // is contiguous from 0 to source.DurationMs. The gap is encoded
        // with the same encoder for codec consistency across segments.
        if (videoEndMs < session.DurationMs)
        {
            // Distinct "_tail" suffix keeps this name apart from the in-loop gap names even when
            // the counts match.
            string tailPath = Path.Combine(tmpDir, $"g{segments.Count:D3}_tail.mov");
            if (!CutSource(job.SourcePath, videoEndMs, session.DurationMs - videoEndMs,
                           encoderArgs, tailPath, log, out string? tailErr))
                return Fail(null, null, null, tailErr, generated, skipped);
            segments.Add(tailPath);
        }

        // Only reachable when no recipe made a segment and the source duration is 0, since
        // otherwise the trailing gap adds one.
        if (segments.Count == 0)
            return Fail(null, null, null, "No segments generated — all recipes were skipped or invalid.", generated, skipped);

        // ---- Concat -----------------------------------------------------
        //
        // The concat step is the visible artifact. Skipped recipes produce
        // a clean source-passthrough so the timeline stays contiguous.
        // The concat output at OutputPath is the base for container
        // post-passing — this ensures the expected-cuts manifest still
        // lines up.
        stepIndex++;
        progress(new RunProgress(
            Stage: "Concatenating",
            CurrentIndex: stepIndex,
            TotalCount: estTotalSteps,
            CurrentFile: null,
            StatusMessage: $"Concatenating {segments.Count} segments into corpus"));

        string listPath = Path.Combine(tmpDir, "list.txt");
        // Backslashes become forward slashes because the concat demuxer list treats backslash as
        // an escape character inside quoted entries.
        File.WriteAllLines(listPath, segments.Select(p => "file '" + p.Replace('\\', '/') + "'"));

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(job.OutputPath))!);
        string concatArgs =
            $"-v error -f concat -safe 0 -i {Quote(listPath)} " +
            $"-c copy -y {Quote(job.OutputPath)}";
        // Output goes straight to OutputPath; a failure after this point can leave a partial
        // corpus there with no manifest.
        var (concatExit, _, concatErr) = Exec(FfmpegPath, concatArgs, log);
        if (concatExit != 0)
            return Fail(null, null, null, $"ffmpeg concat failed (exit={concatExit}): {TailLines(concatErr, 12)}", generated, skipped);

        // ---- Container post-pass -----------------------------------------
        //
        // For each container-only recipe, re-invoke ffmpeg directly on the
        // corpus with the recipe's PostPassArgs (which contain the inputs,
        // output, and writer codec). Passes chain — output of pass N
        // becomes input of pass N+1. Each pass is its own clean ffmpeg
        // invocation; ffmpeg's own validation rejects malformed output.
        if (containerRecipes.Count > 0)
        {
            progress(new RunProgress(
                Stage: "Post-processing",
                CurrentIndex: stepIndex,
                TotalCount: estTotalSteps,
                CurrentFile: null,
                StatusMessage: $"Applying {containerRecipes.Count} container post-pass recipe(s)"));

            // Post-pass files keep the output extension so ffmpeg picks the same muxer from the
            // file name at every pass.
            string ppExt    = Path.GetExtension(job.OutputPath);
            string ppCurrent = job.OutputPath; // ffmpeg's own input from this point forward
            int    ppIndex   = 0;

            foreach (var (rec, tpl) in containerRecipes)
            {
                // Merge default + override params, then bind codec / in / out.
                var ppParams = new Dictionary<string, string>(tpl.DefaultParams);
                foreach (var (k, v) in rec.Params)
                    ppParams[k] = v;
                string ppOut = Path.Combine(tmpDir, $"pp{ppIndex++}{ppExt}");
                // Codec choice for a pass is the job's Codec, else the source video codec, else
                // "copy".
                ppParams["codec"] = !string.IsNullOrWhiteSpace(job.Codec)
                    ? job.Codec
                    : (string.IsNullOrWhiteSpace(probe.VideoCodec) ? "copy" : probe.VideoCodec);
                // in and out are quoted before substitution, so templates must use {in} and {out}
                // bare, without their own quotes.
                ppParams["in"]    = Quote(ppCurrent);
                ppParams["out"]   = Quote(ppOut);
                string ppCmd = "-v error " + SubstitutePlaceholders(tpl.PostPassArgs!, ppParams);

                var (ppExit, _, ppErr) = Exec(FfmpegPath, ppCmd, log);
                if (ppExit != 0)
                {
                    return Fail(null, null, null,
                        $"container post-pass {rec.RecipeId} " +
                        $"failed (exit={ppExit}): {TailLines(ppErr, 12)}",
                        generated, skipped);
                }

                // Each pass reads the previous pass's file, so passes apply cumulatively in
                // StartMs order.
                ppCurrent = ppOut;
                // This counter covers video segments and post-passes alike, so it can exceed the
                // count of video segments in the timeline.
                generated++;   // post-pass success counts as a recipe generated.
                truth.Add(BuildManifestEntry(rec, tpl, session, ppCmd));
                if (tpl.CheckId == "container.packet_noise")
                {
                    log("[Proof] QUARANTINE: " + rec.RecipeId +
                        " produced a deliberately damaged bitstream -- keep it out "
                      + "of general media directories.");
                }
            }

            // Final rename to user-supplied output path.
            if (!string.Equals(ppCurrent, job.OutputPath, StringComparison.OrdinalIgnoreCase))
                File.Copy(ppCurrent, job.OutputPath, overwrite: true);
        }

        // ---- Self-verification (P1.3.b) ---------------------------------
        //
        // Every generated recipe gets verified against the final corpus and
        // the verifier outcome (true / false / null) is recorded on its
        // manifest row.
        stepIndex++;
        progress(new RunProgress(
            Stage: "Verifying",
            CurrentIndex: stepIndex,
            TotalCount: estTotalSteps,
            CurrentFile: null,
            StatusMessage: $"Self-verifying {truth.Count} recipe(s)"));

        var verifiedTruth = new List<ManifestEntry>(truth.Count);
        foreach (var entry in truth)
        {
            var tpl2 = RecipeCatalog.FindByRecipeId(entry.RecipeId);
            // Entries here all came from the catalog, so this branch is reached only if the
            // catalog changes during the run.
            if (tpl2 is null)
            {
                // Shouldn't happen (we generated this entry from the
                // catalog), but defensive fallback leaves the entry
                // un-annotated rather than dropping it.
                verifiedTruth.Add(entry with
                {
                    Verified     = null,
                    VerifyDetail = "recipe not found in catalog (skipped)",
                });
                continue;
            }

            // Verification reads the final corpus after all post-passes, so video recipes are
            // measured with container damage already applied. An unknown bit depth is taken as 8,
            // which turns off threshold scaling.
            var (verdicts, detail, observed) = SelfVerifyOne(
                tpl2, entry, job.OutputPath!, log,
                sourceBitDepth: probe.BitDepth > 0 ? probe.BitDepth : 8);

            // P1.3.b: merge observed measurements from ffprobe into
            // the manifest row so the sidecar carries
            // {measured, expected, verified} not just the frozen
            // expectation.
            var combinedMeasurements = new Dictionary<string, string>(entry.ExpectedMeasurements);
            // Observed values overwrite expected keys with the same name; in this runner
            // ExpectedMeasurements starts empty, so the row ends up holding only observed values.
            foreach (var (k, v) in observed)
                combinedMeasurements[k] = v;

            verifiedTruth.Add(entry with
            {
                Verified             = verdicts,
                VerifyDetail         = detail,
                ExpectedMeasurements = combinedMeasurements,
            });
        }
        truth = verifiedTruth;

        // ---- Manifest sidecar --------------------------------------------
        stepIndex++;
        progress(new RunProgress(
            Stage: "Writing manifest",
            CurrentIndex: stepIndex,
            TotalCount: estTotalSteps,
            CurrentFile: null,
            StatusMessage: "Writing manifest"));

        string ffmpegVersion = QueryFfmpegVersion(log);
        // P1.3.a: build the one-line summary from the (now-populated)
        // manifest and ffmpeg version, so a reader glances at one line
        // and knows what the corpus is about.
        string summary = ComposeSummary(
            job, session, probe, truth, generated, skipped, ffmpegVersion);
        var manifest   = new ProofManifest
        {
            SchemaVersion   = 2,
            SourcePath      = job.SourcePath,
            SourceSha256    = ComputeSha256(job.SourcePath),
            SourceProbe     = new ProofProbeSummary(
                Width: session.Width,
                Height: session.Height,
                Fps: session.Fps,
                BitDepth: probe.BitDepth,
                Codec: probe.VideoCodec,
                PixelFormat: probe.PixelFormat,
                ColorRange: probe.ColorRange,
                ColorTransfer: probe.ColorTransfer,
                ColorPrimaries: probe.ColorPrimaries,
                ColorMatrix: probe.ColorMatrix,
                ContainerFormat: probe.ContainerFormat,
                IsHdr: probe.IsHdr),
            FfmpegVersion   = ffmpegVersion,
            // CorpusId is a deterministic 16-hex hash of the ordered recipes +
            // ffmpeg version + codec + source SHA. Two builds with identical
            // inputs produce identical CorpusIds, so back-to-back generations
            // can be compared via sidecar.corpusId without diffing the video.
            CorpusId        = ComputeCorpusId(job, sortedRecipes, probe.VideoCodec),
            Truth           = truth,
            ExpectedCuts    = expectedCuts,
            Creator         = job.Creator ?? "",
            Notes           = job.Notes   ?? "",
            Summary         = summary,
        };

        // The sidecar sits next to the corpus under its full file name plus ".proof.json", e.g.
        // "out.mov.proof.json".
        string manifestPath = job.OutputPath + ".proof.json";
        // Enums are written as names, so severity values in the sidecar read as text rather than
        // numbers.
        var jsonOpts = new JsonSerializerOptions { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, jsonOpts));
        log("[Proof] manifest: " + manifestPath);
        progress(new RunProgress(
            Stage: "Done",
            CurrentIndex: estTotalSteps,
            TotalCount: estTotalSteps,
            CurrentFile: null,
            StatusMessage: $"Done: {generated} recipe(s) generated, {skipped} skipped"));

        return new ProofRunResult(
            Success: true,
            OutputPath: job.OutputPath,
            ManifestPath: manifestPath,
            ErrorMessage: null,
            Manifest: manifest,
            GeneratedRecipeCount: generated,
            SkippedRecipeCount: skipped);
    }

    // ---- Probe ------------------------------------------------------

    private sealed class RunnerSessionInfo
    {
        public int    Width { get; init; }
        public int    Height { get; init; }
        public double Fps { get; init; }
        public string FpsRational { get; init; } = "";
        public long   DurationMs { get; init; }
        public string? Error { get; init; }
    }

    private RunnerSessionInfo ProbeForRunner(string sourcePath, Action<string> log)
    {
        string args = "-v error -select_streams v -show_entries stream=width,height,r_frame_rate " +
                      "-show_entries format=duration -of json " + Quote(sourcePath);
        var (exit, stdout, stderr) = Exec(FfprobePath, args, log);
        if (exit != 0)
            return new RunnerSessionInfo { Error = $"ffprobe (session info) failed (exit={exit}): {TailLines(stderr, 6)}" };

        try
        {
            using var doc = JsonDocument.Parse(stdout);
            var root = doc.RootElement;
            var stream = root.GetProperty("streams")[0];
            int w = stream.GetProperty("width").GetInt32();
            int h = stream.GetProperty("height").GetInt32();
            // ffprobe uses index 0 of the video streams. A missing r_frame_rate string falls back
            // to 25/1 and a zero denominator to 25 fps, so later frame math never divides by zero.
            string rfr = stream.GetProperty("r_frame_rate").GetString() ?? "25/1";
            var parts = rfr.Split('/');
            double num = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
            double den = parts.Length > 1 ? double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 1;
            double fps = den != 0 ? num / den : 25.0;

            var formatNode = root.GetProperty("format");
            var durField = formatNode.GetProperty("duration");
            double durationSec = double.Parse(durField.GetString() ?? "0", System.Globalization.CultureInfo.InvariantCulture);

            return new RunnerSessionInfo
            {
                Width = w, Height = h, Fps = fps, FpsRational = rfr,
                DurationMs = (long)Math.Round(durationSec * 1000.0),
                Error = null,
            };
        }
        catch (Exception ex)
        {
            return new RunnerSessionInfo { Error = "ffprobe JSON parse failed: " + ex.Message };
        }
    }

    // ---- Encoder selection ------------------------------------------

    private static string[] EncoderArgsFor(string codec, string sourcePixFmt)
    {
        // With no source pix_fmt, yuv422p10le is used.
        string pixArg = string.IsNullOrWhiteSpace(sourcePixFmt) ? "yuv422p10le" : sourcePixFmt;
        return codec switch
        {
            "prores_ks" => new[] { "-c:v", "prores_ks", "-profile:v", "3", "-pix_fmt", pixArg },
            "libx264"   => new[] { "-c:v", "libx264", "-g", "50",         "-pix_fmt", pixArg },
            "ffv1"      => new[] { "-c:v", "ffv1",                        "-pix_fmt", pixArg },
            _           => new[] { "-c:v", codec,                        "-pix_fmt", pixArg },
        };
    }

    /// <summary>
    /// Translate a host-validated EncodeSpec into the video encoder
    /// portion of the ffmpeg command line. The runner emits no hardcoded
    /// preset flags whose values aren't reachable from the Spec.
    /// </summary>
    /// <remarks>
    /// Defensive behavior: a null/empty field on the Spec is treated as
    /// "let ffmpeg default" rather than synthesized. Specifically we
    /// always emit -c:v &lt;codec&gt; and -pix_fmt &lt;pix fmt&gt;, and -color_range /
    /// -colorspace / -color_primaries / -color_trc only when their
    /// corresponding Spec field is non-empty — never fabricated. This
    /// means a Spec with no defaults selected still produces a valid
    /// ffmpeg invocation that defers to the encoder's own defaults.
    ///
    /// The <paramref name="sourcePixFmt"/> argument is consulted only when
    /// the Spec's PixelFormat is empty — in normal export this never
    /// happens because the spec validator requires a known format for
    /// the codec, but the fallback is defensive against synthesised
    /// test specifications.
    /// </remarks>
    private static string[] EncoderArgsFromSpec(SelreRa.Core.Encoding.EncodeSpec spec, string sourcePixFmt)
    {
        var args = new List<string>(capacity: 16);

        // Video codec assignment.
        args.Add("-c:v");
        // A blank Spec codec falls back to prores_ks, matching the software default.
        args.Add(string.IsNullOrWhiteSpace(spec.Video.Codec) ? "prores_ks" : spec.Video.Codec);

        // Video codec options — driven entirely by the Spec dictionary.
        // The quality knob (profile / crf / preset / level) lands here
        // too.
        foreach (var (key, value) in spec.Video.Options)
        {
            // Options are emitted in dictionary order as "-key value" pairs; a blank key is
            // skipped along with its value.
            if (string.IsNullOrWhiteSpace(key)) continue;
            args.Add("-" + key);
            args.Add(value);
        }

        // Pixel format: Spec first, source fallback only if Spec is blank.
        // Validator guarantees a non-blank PixelFormat for known codecs,
        // so this fallback is unreachable in normal export.
        string pp = !string.IsNullOrWhiteSpace(spec.Video.PixelFormat)
            ? spec.Video.PixelFormat
            : (string.IsNullOrWhiteSpace(sourcePixFmt) ? "yuv422p10le" : sourcePixFmt);
        args.Add("-pix_fmt");
        args.Add(pp);

        // Color tags. Each is emitted only when the Spec carries a
        // non-blank value; an empty Color block means "leave the
        // encoder's auto-default" rather than a fabricated guess.
        var ct = spec.Color;
        if (!string.IsNullOrWhiteSpace(ct.Range))
        {
            args.Add("-color_range");
            args.Add(ct.Range);
        }
        if (!string.IsNullOrWhiteSpace(ct.Colorspace))
        {
            args.Add("-colorspace");
            args.Add(ct.Colorspace);
        }
        if (!string.IsNullOrWhiteSpace(ct.Primaries))
        {
            args.Add("-color_primaries");
            args.Add(ct.Primaries);
        }
        if (!string.IsNullOrWhiteSpace(ct.Transfer))
        {
            args.Add("-color_trc");
            args.Add(ct.Transfer);
        }

        return args.ToArray();
    }

    // ---- Per-recipe generation --------------------------------------

    /// <summary>
    /// Render one recipe segment: resolve the recipe's GeneratorArgs
    /// against default + override params plus the session geometry, cap
    /// the output at the recipe's frame count, and encode with the shared
    /// encoder args.
    /// </summary>
    private bool GenerateSegment(
        RecipeTemplate tpl, ViolationRecipe rec, RunnerSessionInfo session, MediaProbeResult probe,
        string[] encoder, string outputPath, Action<string> log, out string? error, out string cmdLineEcho)
    {
        var subs = new Dictionary<string, string>(tpl.DefaultParams);
        foreach (var (k, v) in rec.Params)
            subs[k] = v;

        double durSec = rec.DurationMs / 1000.0;
        // Frame cap uses the rounded frame count. Example: 2000 ms at 29.97 fps gives 59.94,
        // capped at 60 frames, so segment length snaps to whole frames.
        int frames = (int)Math.Round(durSec * session.Fps);
        subs["size"]   = $"{session.Width}x{session.Height}";
        // The exact rational from ffprobe is preferred so NTSC rates such as 30000/1001 are not
        // rounded to 29.97.
        subs["rate"]   = !string.IsNullOrEmpty(session.FpsRational)
            ? session.FpsRational
            : session.Fps.ToString("0.###", CultureInfo.InvariantCulture);
        subs["dur"]    = durSec.ToString("0.###", CultureInfo.InvariantCulture);
        subs["pixfmt"] = string.IsNullOrWhiteSpace(probe.PixelFormat) ? "yuv422p10le" : probe.PixelFormat;
        if (!subs.ContainsKey("activeW")) subs["activeW"] = session.Width.ToString();
        // The activeH default is the height minus 200 pixels. A recipe that needs a different
        // value must supply activeH in its params.
        if (!subs.ContainsKey("activeH")) subs["activeH"] = (session.Height - 200).ToString();
        if (!subs.ContainsKey("size_w"))  subs["size_w"]  = session.Width.ToString();
        if (!subs.ContainsKey("size_h"))  subs["size_h"]  = session.Height.ToString();

        string generator = SubstitutePlaceholders(tpl.GeneratorArgs, subs);
        var sb = new StringBuilder();
        sb.Append("-v error ");
        sb.Append(generator);
        sb.Append(" -frames:v ").Append(frames);
        // Encoder args come after the generator and frame cap so they apply to the output file,
        // not to the generator input.
        sb.Append(' ').Append(string.Join(' ', encoder));
        sb.Append(" -y ").Append(Quote(outputPath));
        string args = sb.ToString();

        var (exit, _, stderr) = Exec(FfmpegPath, args, log);
        cmdLineEcho = FfmpegPath + " " + args;
        if (exit != 0)
        {
            error = $"Generator failed for {rec.RecipeId} (exit={exit}): {TailLines(stderr, 12)}";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Re-encode the source span [startMs, startMs + durationMs) with the
    /// shared encoder args (video only) so it concatenates cleanly with
    /// the recipe segments.
    /// </summary>
    private bool CutSource(
        string sourcePath, long startMs, long durationMs, string[] encoder,
        string outputPath, Action<string> log, out string? error)
    {
        var sb = new StringBuilder();
        sb.Append("-v error ");
        // -ss before -i seeks the input. Times are written in invariant culture with at most 3
        // decimals, so millisecond values survive exactly.
        sb.Append("-ss ").Append((startMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" -i ").Append(Quote(sourcePath));
        sb.Append(" -t ").Append((durationMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(' ').Append(string.Join(' ', encoder));
        // Gaps drop audio because segments are video only; concat-copy needs every segment to have
        // the same set of streams.
        sb.Append(" -an");
        sb.Append(" -y ").Append(Quote(outputPath));
        string args = sb.ToString();

        var (exit, _, stderr) = Exec(FfmpegPath, args, log);
        if (exit != 0)
        {
            error = $"Source cut failed [{startMs}..{startMs + durationMs} ms] " +
                    $"(exit={exit}): {TailLines(stderr, 12)}";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Run a recipe's VerifyArgs against the corpus, pull the numeric
    /// per-frame values out of ffprobe's output, and compare them with
    /// the recipe's <c>VerifyExpect</c> expression.
    ///
    /// Returns (verdict, detail, observed) where verdict is null when
    /// verification is not applicable (no verifier, deferred sentinel or
    /// unsupported expectation shape), bool for actionable PASS/FAIL.
    /// </summary>
    private (bool? verdict, string detail, Dictionary<string, string> observed) SelfVerifyOne(
        RecipeTemplate tpl, ManifestEntry entry, string outputPath, Action<string> log,
        int sourceBitDepth = 8)
    {
        var observed = new Dictionary<string, string>();
        // A missing command or expectation yields a null verdict, which the summary counts as
        // neither verified nor failed.
        if (string.IsNullOrWhiteSpace(tpl.VerifyArgs) || string.IsNullOrWhiteSpace(tpl.VerifyExpect))
            return (null, "no verifier defined", observed);

        // STDERR sentinel detection — audio recipes (P1.2.c) use
        // "STDERR <filter> <wav>". The video-side parser doesn't know how
        // to execute this shape (it would call ffprobe with "STDERR" as
        // an argument). Skip with a clear "deferred" detail so the
        // manifest row records the deferral rather than confusing
        // it with an out-of-catalog drop.
        if (tpl.VerifyArgs.StartsWith("STDERR ", StringComparison.Ordinal))
            return (null, "STDERR sentinel: audio verify deferred (P1.2.c)", observed);

        // Handle DECODE_ERRORS sentinel for container/bitstream-noise recipes.
        // These are generated via container post-pass (PostPassArgs), and
        // verification is: decode to null and check that stderr contains
        // decoder-error markers.
        if (tpl.VerifyArgs.StartsWith("DECODE_ERRORS ", StringComparison.Ordinal))
        {
            string outName = Path.GetFileName(outputPath);
            string decodeDir = Path.GetDirectoryName(outputPath)!;
            // Decode to null muxer: ffmpeg will print decoder warnings/errors
            // to stderr but still exit 0. We then check stderr for known
            // decoder-error strings.
            string decodeArgs = "-v error -i " + Quote(outName) + " -f null -";
            // Runs in the corpus directory with a bare file name, so the path passed to ffmpeg
            // carries no directory part and needs quoting only for the file name itself.
            var (dmExit, dmStdout, dmStderr) = Exec(FfmpegPath, decodeArgs, log, workingDir: decodeDir);

            // Markers are searched in stdout as well as stderr, and the recipe's own VerifyExpect
            // text is tried as an extra marker alongside the fixed list.
            string haystack = dmStderr + "\n" + dmStdout;
            string hintStr = tpl.VerifyExpect ?? "";
            var markers = new[]
            {
                hintStr,
                "error while decoding", "ac-tex damaged", "concealing",
                "corrupt", "could not decode", "damaged",
            };
            // Empty markers are skipped, since IndexOf with an empty string always returns 0 and
            // would make every decode look damaged.
            bool foundFault = markers.Any(mk =>
                !string.IsNullOrEmpty(mk) &&
                haystack.IndexOf(mk, StringComparison.OrdinalIgnoreCase) >= 0);

            observed["decode_exit"]   = dmExit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            observed["decode_stderr"] = TailLines(dmStderr ?? "", 3);

            // Container / packet-noise recipes are the whole point of the
            // quarantined lane: the damage must be detected at decode time.
            // A stream that decodes cleanly is NOT usable as a packet-noise
            // stress clip, so require a genuine decoder fault marker rather
            // than treating "no errors" as success.
            return (
                foundFault,
                foundFault
                    ? $"DECODE_ERRORS: decoder reported damage on decode-to-null (expected '{hintStr}')"
                    : "DECODE_ERRORS: clean decode -- no decoder errors (expected damage)",
                observed
            );
        }

        // P1.3.a: apply the recipe's BitDepthScaledKeys to the substitution
        // dict before parsing the expectation. The verifier sees the
        // SCALED threshold, e.g. "YMAX == 940" becomes 940 * 4 = 3760 on a
        // 10-bit corpus.
        var mergedRecipe = new Dictionary<string, string>(tpl.DefaultParams);
        foreach (var (k, v) in entry.RecipeParams)
            mergedRecipe[k] = v;

        // Scaling applies only above 8 bits and only to keys that parse as numbers. Example: 940
        // at 10 bits gives extraBits 2, multiplier 4, so 3760; at 12 bits the multiplier is 16.
        if (tpl.BitDepthScaledKeys.Count > 0 && sourceBitDepth > 8)
        {
            int extraBits = sourceBitDepth - 8;
            int multiplier = 1 << extraBits;
            foreach (var key in tpl.BitDepthScaledKeys)
            {
                if (!mergedRecipe.TryGetValue(key, out var raw)) continue;
                if (double.TryParse(raw,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var raw8bit))
                {
                    double scaled = raw8bit * multiplier;
                    // Written back as invariant-culture text because the expectation parsers and
                    // verifier command read these values as strings through placeholder
                    // substitution.
                    mergedRecipe[key] = scaled.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        // Shapes are tried in a fixed order: simple comparison, then ALTERNATES, then ZERORUN; the
        // first that parses wins and the others stay null.
        var parsedExpect = ParseSimpleExpectation(tpl.VerifyExpect, mergedRecipe);
        var rangePairExpect = parsedExpect is null
            ? ParseAlternatesExpectation(tpl.VerifyExpect, mergedRecipe)
            : null;
        var zeroRunExpect = parsedExpect is null && rangePairExpect is null
            ? ParseZeroRunExpectation(tpl.VerifyExpect, mergedRecipe)
            : null;

        if (parsedExpect is null && rangePairExpect is null && zeroRunExpect is null)
            return (null, "expectation parser scope — '" + tpl.VerifyExpect + "' (substring shape unsupported; P1.3.c sentinels deferred)", observed);

        // Project + run the verifier command. The substitution merge is
        // the same dict used for the expectation parser, so any {bs} /
        // {ls} etc. resolve to the recipe's actual values.
        var subs = new Dictionary<string, string>(mergedRecipe)
        {
            ["out"] = Path.GetFileName(outputPath),
        };
        string args = "-v error " + SubstitutePlaceholders(tpl.VerifyArgs, subs);

        // Verifier commands are ffprobe invocations that print numeric
        // per-frame values (e.g. lavfi.signalstats.YMAX). When the command
        // asks for frame_tags only, widen it to frame=pts_time:frame_tags=
        // so each value carries its timestamp and can be bounded to the
        // recipe's span.
        bool ffprobeFrameTags = args.Contains("-show_entries frame_tags=");
        if (ffprobeFrameTags)
        {
            args = args.Replace(
                "-show_entries frame_tags=",
                "-show_entries frame=pts_time:frame_tags=");
        }

        string outDir = Path.GetDirectoryName(outputPath)!;
        var (exit, stdout, stderr) = Exec(FfprobePath, args, log, workingDir: outDir);
        // A verifier that fails to run is a FAIL (false), unlike an unsupported shape, which is
        // null.
        if (exit != 0)
            return (false, $"ffprobe failed (exit={exit}): {TailLines(stderr, 6)}", observed);

        // pts_time is in seconds.
        double spanStartSec = entry.StartMs / 1000.0;
        double spanEndSec   = entry.EndMs / 1000.0;
        var matches         = new List<double>();
        var fallbackParsed  = new List<double>();
        foreach (var line in stdout.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            var parts = trimmed.Split(',');
            if (parts.Length >= 2
                && double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var ts)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var v))
            {
                fallbackParsed.Add(v);
                // A 1 ms slack on both ends keeps frames whose pts_time lands exactly on a cut
                // boundary after rounding, e.g. a frame at 2.9995 s still counts for a span ending
                // at 3000 ms.
                if (ts >= spanStartSec - 0.001 && ts <= spanEndSec + 0.001)
                    matches.Add(v);
            }
            else if (parts.Length == 1
                     && double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out var v2)
                     && !ffprobeFrameTags)
            {
                // Untimestamped single-column output.
                matches.Add(v2);
                fallbackParsed.Add(v2);
            }
        }

        // When no value falls inside the span, fall back to the full
        // per-frame list.
        if (matches.Count == 0 && fallbackParsed.Count > 0)
            matches = fallbackParsed;

        // No numeric output at all is a FAIL, not "not applicable".
        if (matches.Count == 0)
            return (false, "ffprobe returned no parseable numeric values", observed);

        // P1.3.c "ALTERNATES(lo, hi, n)" shape (alternating-flash work).
        //
        //   Min ≈ lo AND Max ≈ hi (± 8 tolerance)
        //   AND the values fall into at least two distinct magnitude
        //   clusters (bucketed by 50).
        if (rangePairExpect is not null)
        {
            double seriesMin = matches.Min();
            double seriesMax = matches.Max();
            observed["min"] = seriesMin.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            observed["max"] = seriesMax.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

            const double tol = 8.0;
            bool endsClose = Math.Abs(seriesMin - rangePairExpect.Lo) <= tol
                          && Math.Abs(seriesMax - rangePairExpect.Hi) <= tol;

            // Values are bucketed by rounding v/50, so 16 and 235 fall in buckets 0 and 5; two
            // values within about 25 of each other can share a bucket and not count as distinct.
            int clusterCount = matches
                .Select(v => (int)Math.Round(v / 50.0))
                .Distinct()
                .Count();
            bool distinctAB = clusterCount >= 2;

            bool ok = endsClose && distinctAB;
            string detail = $"ALTERNATES min={seriesMin:F0} max={seriesMax:F0} clusters={clusterCount} " +
                            $"(expect lo≈{rangePairExpect.Lo:F0}, hi≈{rangePairExpect.Hi:F0}, " +
                            $"≥2 clusters, tol ±{tol:F0})";
            return (ok, detail, observed);
        }

        // P1.3.b zero-run expectation.
        //
        // The "ZERORUN(n)" shape asserts the longest consecutive run of
        // samples whose magnitude is essentially zero (< 0.05) is at
        // least n. Computed via a single linear pass over per-frame
        // magnitudes.
        if (zeroRunExpect is not null)
        {
            int  best = 0;
            int  run  = 0;
            const double eps = 0.05;
            foreach (var v in matches)
            {
                // A sample counts as zero when it is below 0.05, so negative values also extend
                // the run; any other value resets the run to 0.
                if (v < eps) { run++; if (run > best) best = run; }
                else run = 0;
            }
            observed["bestRun"] = best.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool ok = best >= zeroRunExpect.N;
            string detail = $"ZERORUN longest={best} (need ≥{zeroRunExpect.N}, eps {eps})";
            return (ok, detail, observed);
        }

        if (parsedExpect is not null)
        {
            // Collapse the series to one representative by Kind: MAX for
            // YMAX / SATMAX / y (a single out-of-range frame must not be
            // averaged away), MIN for YMIN, AVERAGE otherwise.
            double agg;
            // MAX for YMAX, SATMAX and y so one bad frame cannot be averaged away; MIN for YMIN;
            // the mean otherwise.
            switch (parsedExpect.Kind)
            {
                case "YMAX":
                case "SATMAX":
                case "y":
                    agg = matches.Max();
                    break;
                case "YMIN":
                    agg = matches.Min();
                    break;
                default:
                    agg = matches.Average();
                    break;
            }

            // Persist the per-row observation for the writer.
            observed[parsedExpect.Kind] = agg.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

            // P1.3.a tolerance: max(1.0, 2% of the bound).
            double tol = Math.Max(1.0, 0.02 * Math.Abs(parsedExpect.Value));

            bool ok = parsedExpect.Op switch
            {
                "==" => Math.Abs(agg - parsedExpect.Value) <= tol,
                ">"  => agg >  parsedExpect.Value,
                "<"  => agg <  parsedExpect.Value,
                ">=" => agg >= parsedExpect.Value,
                "<=" => agg <= parsedExpect.Value,
                _    => false,
            };

            string detail = $"{parsedExpect.Kind}={agg.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} " +
                            $"(expect {parsedExpect.Op}{parsedExpect.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                            $"tol ±{tol.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})";
            return (ok, detail, observed);
        }

        return (null, "expectation parser fell through (bug)", observed);
    }

    /// <summary>
    /// Render a manifest row for the recipe. The verified-status half stays
    /// null until <see cref="SelfVerifyOne"/> runs and we replace the
    /// returned <see cref="ManifestEntry"/> with the verifier's verdict.
    /// P1.3.b: the replacement writes both the boolean verdict and a short
    /// detail string so the sidecar JSON carries the comparison
    /// {measured, expected, verified} directly.
    /// </summary>
    private static ManifestEntry BuildManifestEntry(
        ViolationRecipe rec, RecipeTemplate tpl, RunnerSessionInfo session, string cmdLineEcho)
    {
        long end = rec.StartMs + rec.DurationMs;
        return new ManifestEntry
        {
            RecipeId             = rec.RecipeId,
            CheckId              = tpl.CheckId,
            StartMs              = rec.StartMs,
            EndMs                = end,
            StartTimecode        = Smpte(rec.StartMs, session.Fps),
            EndTimecode          = Smpte(end,         session.Fps),
            ExpectedSeverity     = tpl.ExpectedSeverity,
            ExpectedMeasurements = new Dictionary<string, string>(),
            ExpectEvent          = rec.ExpectEvent,
            FfmpegCommand        = cmdLineEcho,
            RecipeParams         = new Dictionary<string, string>(rec.Params),
        };
    }

    private static ExpectedCut MakeCut(long ms, double fps)
    {
        // Frame index is rounded from time. Example: 4000 ms at 25 fps gives frame 100.
        int  frame = (int)Math.Round(ms / 1000.0 * fps);
        return new ExpectedCut(FrameIndex: frame, PosMs: ms, Timecode: Smpte(ms, fps));
    }

    private static string Smpte(long ms, double fps)
    {
        int totalFrames = (int)Math.Round(ms / 1000.0 * fps);
        // Non-drop-frame timecode on the rounded rate. At 29.97 the rate is 30, so labels drift
        // from wall time; a rate under 1 is clamped to 1 to avoid division by zero.
        int framesPerSec = (int)Math.Round(fps);
        if (framesPerSec < 1) framesPerSec = 1;
        int totalSeconds = totalFrames / framesPerSec;
        int frame        = totalFrames % framesPerSec;
        int minutes      = totalSeconds / 60;
        int seconds      = totalSeconds % 60;
        int hours        = minutes / 60;
        minutes          = minutes % 60;

        return $"{hours:D2}:{minutes:D2}:{seconds:D2}:{frame:D2}";
    }

    // ---- Expectation parser (P1.3.b subset) -------------------------

    /// <summary>
    /// Parsed "Kind &lt;Op&gt; &lt;Value&gt;" expectation. Kind is any word token
    /// (e.g. YMAX, YMIN, SATMAX, y). Operators are ==, &gt;, &lt;, &gt;=, &lt;=.
    /// Substitution placeholders are resolved against the recipe's merged
    /// params before parsing.
    /// </summary>
    private sealed record SimpleExpectation(string Kind, string Op, double Value);

    /// <summary>
    /// P1.3.c ALTERNATES expectation. The verifier measures an observed
    /// series (Min, Max) and asserts:
    ///   - Min ≈ lo (± tol)
    ///   - Max ≈ hi (± tol)
    ///   - at least two distinct magnitude clusters
    ///
    /// The runner distinguishes this shape by the "ALTERNATES" prefix
    /// rather than the simple-expectation Op-token grammar.
    /// </summary>
    private sealed record AlternatesExpectation(double Lo, double Hi, int HalfCycle);

    /// <summary>
    /// P1.3.c ZERORUN expectation. Longest run of near-zero per-frame
    /// magnitudes must be at least n consecutive frames. Computed
    /// by a single linear pass.
    /// </summary>
    private sealed record ZeroRunExpectation(int N);

    private static SimpleExpectation? ParseSimpleExpectation(string? expectExpr, IDictionary<string, string> subs)
    {
        string resolved = SubstitutePlaceholders(expectExpr, subs).Trim();

        // Match Kind op Value where Kind is a stats/field probe name or
        // a simple y identifier, op is one of ==, >, <, >=, <=, and
        // Value is a parsable decimal.
        var m = Regex.Match(resolved, @"^(\w+)\s*(==|>=|<=|>|<)\s*([-\d.]+)$");
        if (!m.Success) return null;

        var kindRaw = m.Groups[1].Value;
        var op      = m.Groups[2].Value;
        if (!double.TryParse(m.Groups[3].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value))
            return null;

        return new SimpleExpectation(kindRaw, op, value);
    }

    /// <summary>
    /// Parse "ALTERNATES(lo, hi, n)" — comma-separated, parenthesized
    /// arguments after placeholder resolution. Used by the
    /// alternating-flash luma class.
    /// </summary>
    private static AlternatesExpectation? ParseAlternatesExpectation(string? expectExpr, IDictionary<string, string> subs)
    {
        string resolved = SubstitutePlaceholders(expectExpr, subs).Trim();
        // The third argument is parsed and kept but the verifier does not check it.
        var m = Regex.Match(resolved,
            @"^ALTERNATES\s*\(\s*([-\d.]+)\s*,\s*([-\d.]+)\s*,\s*(\d+)\s*\)\s*$",
            RegexOptions.IgnoreCase);
        if (!m.Success) return null;

        if (!double.TryParse(m.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var lo))
            return null;
        if (!double.TryParse(m.Groups[2].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var hi))
            return null;
        if (!int.TryParse(m.Groups[3].Value, out var cycle))
            return null;

        return new AlternatesExpectation(lo, hi, cycle);
    }

    /// <summary>
    /// Parse "ZERORUN(n)" — asserts the longest run of near-zero
    /// per-frame magnitudes is at least n.
    /// </summary>
    private static ZeroRunExpectation? ParseZeroRunExpectation(string? expectExpr, IDictionary<string, string> subs)
    {
        string resolved = SubstitutePlaceholders(expectExpr, subs).Trim();
        var m = Regex.Match(resolved,
            @"^ZERORUN\s*\(\s*(\d+)\s*\)\s*$",
            RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        if (!int.TryParse(m.Groups[1].Value, out var n))
            return null;
        return new ZeroRunExpectation(n);
    }

    // ---- Aggregation (P1.2.b) ---------------------------------------

    /// <summary>
    /// Compose the one-line proof summary stored in Manifest.Summary.
    /// </summary>
    /// <remarks>
    /// Format:
    /// <code>
    /// "{N} recipes ({SeverityTally}) injected into {SourceFilename}
    ///  ({Width}x{Height} @{Fps}fps, {Codec}). {Verified}/{Total} verified, {FailCount} failed self-verify, {Skipped} skipped.
    ///  Generated {date} by Raldenix.Proof on {ffmpegVersion}."
    /// </code>
    /// The verification tail is omitted when there are no manifest rows.
    /// </remarks>
    private static string ComposeSummary(
        ProofJob job,
        RunnerSessionInfo session,
        MediaProbeResult probe,
        List<ManifestEntry> truth,
        int recipesGenerated,
        int recipesSkipped,
        string ffmpegVersion)
    {
        int total = truth.Count;
        int verified = 0;
        int failedVerify = 0;
        var byCheck = new Dictionary<QcSeverity, int>();
        foreach (var e in truth)
        {
            if (e.Verified == true) verified++;
            else if (e.Verified == false) failedVerify++;

            // Severity tally for the summary line.
            byCheck.TryGetValue(e.ExpectedSeverity, out int cur);
            byCheck[e.ExpectedSeverity] = cur + 1;
        }

        // Severities are listed highest enum value first. Example: "2x Error, 1x Warning".
        string tally = string.Join(", ",
            byCheck.OrderByDescending(kv => (int)kv.Key)
                   .Select(kv => $"{kv.Value}x {kv.Key}"));
        if (string.IsNullOrEmpty(tally)) tally = "no recipes";

        string filename = Path.GetFileName(job?.SourcePath ?? "");
        var sb = new System.Text.StringBuilder();
        sb.Append(total).Append(total == 1 ? " recipe " : " recipes ");
        sb.Append('(').Append(tally).Append(") injected into ");
        sb.Append(filename);
        if (session.Width > 0 && session.Height > 0)
        {
            sb.Append(" (")
              .Append(session.Width).Append('x').Append(session.Height)
              .Append(" @").Append(session.Fps.ToString("F2", System.Globalization.CultureInfo.InvariantCulture))
              .Append("fps, ")
              .Append(probe.VideoCodec)
              .Append(')');
        }
        sb.Append(". ");

        // The verified tail is shown only when there are rows, so skips alone are not reported in
        // the summary.
        if (total > 0)
        {
            sb.Append(verified).Append('/').Append(total).Append(" verified");
            if (failedVerify > 0)
                sb.Append(", ").Append(failedVerify).Append(" failed self-verify");
            if (recipesSkipped > 0)
                sb.Append(", ").Append(recipesSkipped).Append(" skipped");
            sb.Append('.');
        }

        sb.Append(" Generated ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        sb.Append(" by Raldenix.Proof on ").Append(ffmpegVersion).Append('.');

        return sb.ToString();
    }

    // ---- Utility ----------------------------------------------------

    /// <summary>
    /// Compute SHA-256 of a file. Returns "" on failure (source SHA is
    /// informational, not load-bearing for verification).
    /// </summary>
    private static string ComputeSha256(string path)
    {
        try
        {
            using var fs  = File.OpenRead(path);
            using var sha = System.Security.Cryptography.SHA256.Create();
            // The hash is lowercase hex. Any read failure yields an empty string, which still
            // feeds the CorpusId.
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Deterministic corpus identifier. Two back-to-back generations with
    /// the same recipe set, ffmpeg version, source and codec produce the
    /// SAME CorpusId, so two exports can be called "the same corpus"
    /// without diffing the video bytes.
    ///
    /// First 16 hex chars of SHA-256("ffmpeg-version|source-sha|job-codec|
    /// source-codec|recipe-list").
    /// </summary>
    private string ComputeCorpusId(ProofJob job, List<ViolationRecipe> sorted, string sourceCodec)
    {
        // Provenance hash so the same corpus across re-runs is reproducible.
        var sb = new System.Text.StringBuilder();
        // The version is re-queried here with a silent log, adding one more ffmpeg run per job
        // beyond the manifest query.
        sb.Append(QueryFfmpegVersion(_ => { })).Append('|');
        sb.Append(ComputeSha256(job.SourcePath)).Append('|');
        // Only job.Codec feeds the hash, not the EncodeSpec, so two runs with different Specs but
        // the same Codec get the same id.
        sb.Append(job.Codec).Append('|').Append(sourceCodec).Append('|');
        foreach (var r in sorted)
        {
            sb.Append(r.RecipeId).Append('@').Append(r.StartMs).Append('+').Append(r.DurationMs);
            // Params in the recipe's own enumeration order.
            foreach (var (k, v) in r.Params)
                sb.Append('|').Append(k).Append('=').Append(v);
            sb.Append(';');
        }

        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
        // The id is the first 16 hex characters, 64 bits, of the SHA-256.
        return hash[..16];
    }

    private string QueryFfmpegVersion(Action<string> log)
    {
        try
        {
            var (exit, stdout, _) = Exec(FfmpegPath, "-version", log);
            if (exit != 0) return "unknown";
            // First line typically "ffmpeg version N-xxxx-gXXXXXXX Copyright ...".
            return stdout.Split('\n', 2)[0].Trim();
        }
        catch
        {
            return "unknown";
        }
    }

    private (int exit, string stdout, string stderr) Exec(string exe, string args, Action<string> log, string? workingDir = null)
    {
        log("[Proof] exec: " + exe + " " + args);
        var psi = new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true,
        };
        if (!string.IsNullOrEmpty(workingDir)) psi.WorkingDirectory = workingDir;
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start " + exe);
        // Both streams are read at the same time before waiting, so a child that fills one pipe
        // buffer cannot block while the other is drained.
        var stdoutTask = p.StandardOutput.ReadToEndAsync();
        var stderrTask = p.StandardError.ReadToEndAsync();
        // The wait has no timeout; a hung ffmpeg blocks the run.
        p.WaitForExit();
        var stdout = stdoutTask.GetAwaiter().GetResult();
        var stderr = stderrTask.GetAwaiter().GetResult();
        log($"[Proof] exit={p.ExitCode}");
        return (p.ExitCode, stdout, stderr);
    }

    private static string SubstitutePlaceholders(string? template, IDictionary<string, string> subs)
    {
        if (string.IsNullOrEmpty(template)) return "";
        // Plain text replace, one key at a time in dictionary order: a value containing "{other}"
        // can be expanded again by a later key, and placeholders with no key stay in the output
        // verbatim.
        var sb = new StringBuilder(template);
        foreach (var (key, val) in subs)
            sb.Replace("{" + key + "}", val);
        return sb.ToString();
    }


    private static string Quote(string path)
    {
        if (string.IsNullOrEmpty(path)) return "\"\"";
        // Arguments are quoted when they contain spaces, tabs or shell-like characters, or start
        // with '-', so ffmpeg does not read a file name as an option.
        if (path.IndexOfAny(new[] { ' ', '\t', '&', '|', '<', '>', '^' }) < 0 &&
            !path.StartsWith('-')) return path;
        return "\"" + path.Replace("\"", "\\\"") + "\"";
    }

    private static string TailLines(string text, int maxLines)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var lines = text.Split('\n');
        // Keeps the last maxLines entries of the split. A trailing newline counts as an empty
        // line, so one fewer line of real text may appear.
        var tail = Math.Max(0, lines.Length - maxLines);
        return string.Join('\n', lines, tail, lines.Length - tail).Trim();
    }

    private static void TryCleanTempDir(string dir, Action<string> log)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                // Cleanup errors are only logged, so a failed delete never hides the run result
                // returned by the try block.
                Directory.Delete(dir, recursive: true);
                log("[Proof] cleaned temp dir: " + dir);
            }
        }
        catch (Exception ex)
        {
            log("[Proof] WARN: temp dir cleanup failed: " + ex.Message);
        }
    }

    private static ProofRunResult Fail(
        string? outPath, string? manifestPath, ProofManifest? manifest, string? error,
        int generated, int skipped) =>
        new ProofRunResult(
            Success: false,
            OutputPath: outPath,
            ManifestPath: manifestPath,
            ErrorMessage: error ?? "ProofRunner failed (no error message captured).",
            Manifest: manifest,
            GeneratedRecipeCount: generated,
            SkippedRecipeCount: skipped);
}
