/*
 * Turns a PrepJobSpec into an ffmpeg command line that writes still images of the [in, out) time
 * window, optionally as several square crops per frame, and runs that command. The static helpers
 * compute the frame count, the crop windows, the file-name tag and the filter graph. RunAsync
 * validates the spec, probes the toolchain, then starts ffmpeg with stderr redirected. A
 * background task parses "frame=" lines into progress while the caller awaits exit, and the final
 * count is the last parsed value multiplied by the number of crop branches. Cancellation kills the
 * process tree and still reports the frames seen so far.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SelreRa.Core.Prep;

/// <summary>Streams the extraction ffmpeg process and maps its stderr
/// "frame=" counter to the single overall progress. NO own guess.</summary>
public sealed class ExtractionEngine
{
    /// <summary>Resolved ffmpeg executable path.</summary>
    public string FfmpegPath { get; set; } = PrepToolchain.ResolveFfmpeg().Path;

    /// <summary>Source video codec; passed by the caller (e.g. from a ffprobe query).</summary>
    public string? SourceCodec { get; set; }

    /// <summary>
    /// Captures the integer after "frame=" and any spaces; Match takes the first occurrence in a
    /// line.
    /// </summary>
    private static readonly Regex FrameRegex =
        new Regex(@"frame=\s*(\d+)", RegexOptions.Compiled);

    // Centered crop windows for the multi-angle extraction (pure math, headless-testable).
    // Landscape source → square windows sliding along X; portrait → along Y;
    // square source → one window at origin 0. count<=1 (or maxOffset==0) → one
    // centered window. Origins are rounded, evenly spaced integers over [0, maxOffset].
    public static IReadOnlyList<CropWindow> ComputeCropWindows(int effW, int effH, int count)
    {
        // Landscape example: effW 1920, effH 1080 and count 3 give size 1080, maxOffset 840 and X
        // origins 0, 420, 840. With count 1 the single window sits at X 420.
        if (effW > effH)
        {
            int size = effH, maxOffset = effW - effH;
            if (count <= 1 || maxOffset == 0)
                return new[] { new CropWindow(RoundAwayFromZero(maxOffset / 2.0), 0, size) };
            return Enumerable.Range(0, count)
                .Select(i => new CropWindow(RoundAwayFromZero((double)i * maxOffset / (count - 1)), 0, size))
                .ToList();
        }
        // Portrait mirrors landscape on Y: 1080×1920 with count 2 gives Y origins 0 and 840, each
        // window 1080 wide.
        if (effH > effW)
        {
            int size = effW, maxOffset = effH - effW;
            if (count <= 1 || maxOffset == 0)
                return new[] { new CropWindow(0, RoundAwayFromZero(maxOffset / 2.0), size) };
            return Enumerable.Range(0, count)
                .Select(i => new CropWindow(0, RoundAwayFromZero((double)i * maxOffset / (count - 1)), size))
                .ToList();
        }
        // Equal sides give one window covering the whole frame whatever the count, so multi-crop
        // then produces a single branch.
        return new[] { new CropWindow(0, 0, effW) };
    }

    // Expected output frames = max(1, round((Out-In) * fps)). Pure, headless-testable;
    // extraction math ownership (moved out of the panel).
    public static long ExpectedFrames(PrepJobSpec spec)
        => Math.Max(1L, (long)Math.Round((spec.OutTimeSec - spec.InTimeSec) * spec.OutputFps,
                                         MidpointRounding.AwayFromZero));

    // Unique output prefix per job so a re-run (new Ausschnitt/options) never
    // interleaves with an older job's frames in the same extract_<stem>_frames folder.
    // Last 8 hex chars of the job id (pure, headless-testable).
    public static string JobTag(string jobId)
    {
        // Hyphens are stripped first, so the job id "1234-5678-9abc" becomes "123456789abc" and
        // yields "56789abc". Ids of 8 or fewer characters are used whole.
        string h = jobId.Replace("-", "");
        return h.Length <= 8 ? h : h.Substring(h.Length - 8);
    }

    // A pre-crop is applied iff it is a non-zero / non-sentinel window. Pure predicate so the
    // decision is one testable surface shared by BuildArgs + RunAsync (was duplicated inline).
    public static bool HasPrecrop(PrepJobSpec s)
        => s.PreCropX != 0 || s.PreCropY != 0 || s.PreCropW != -1 || s.PreCropH != -1;

    // Two-stage graph when the Ausschnitt deviates: pre-crop → scale-cover
    // → centered crop. Single-window path is byte-identical to the old -vf.
    public static IReadOnlyList<string> BuildArgs(PrepJobSpec spec, string jobId)
    {
        // Invariant culture formats fps, seek time and duration with a decimal point regardless of
        // the user's locale, e.g. 12.5 never becomes "12,5".
        var inv = CultureInfo.InvariantCulture;
        var duration = spec.OutTimeSec - spec.InTimeSec;
        // -vframes gets five frames of slack over ExpectedFrames, so -t normally ends the output
        // rather than the cap. For example, 2.5 s at 10 fps gives 25 expected frames and a cap of
        // 30.
        var expected = ExpectedFrames(spec) + 5;
        var stem = Path.GetFileNameWithoutExtension(spec.VideoPath);
        var tag = JobTag(jobId);
        var ext = spec.ImageFormat == PrepStillFormat.Jpg ? "jpg" : "png";
        bool precrop = HasPrecrop(spec);
        var fpsF = $"fps={spec.OutputFps.ToString(inv)}";
        // Scaling with increase makes the image cover the output size, and the final crop then
        // trims the overflow to exactly OutputWidth×OutputHeight.
        var scaleStep = $"scale={spec.OutputWidth}:{spec.OutputHeight}:force_original_aspect_ratio=increase"; // scale-cover
        var finalCrop = $"crop={spec.OutputWidth}:{spec.OutputHeight}";

        var args = new List<string>
        {
            "-y",
            "-ss", duration >= 0 ? spec.InTimeSec.ToString(inv) : "0",
            "-i", spec.VideoPath
        };

        // Multi-crop applies only with a count above one; otherwise the single -vf path below is
        // used.
        if (spec.MultiCrop && spec.MultiCropCount > 1)
        {
            // Windows are computed in pre-cropped coordinates when a pre-crop exists, because the
            // window crops run on its output.
            int effW = precrop ? spec.PreCropW : spec.SourceWidth;
            int effH = precrop ? spec.PreCropH : spec.SourceHeight;
            var windows = ComputeCropWindows(effW, effH, spec.MultiCropCount);
            string pre = precrop
                ? $"[0:v]crop={spec.PreCropW.ToString(inv)}:{spec.PreCropH.ToString(inv)}:{spec.PreCropX.ToString(inv)}:{spec.PreCropY.ToString(inv)}[pre];"
                : "";
            string src = precrop ? "[pre]" : "[0:v]";
            // With three windows the graph reads
            // "[0:v]fps=…,split=3[v0][v1][v2];[v0]crop=…,scale=…,crop=…[out0];…", one chain per
            // window.
            var outLabels = string.Concat(windows.Select((_, i) => $"[v{i}]"));
            string graph = pre + $"{src}{fpsF},split={windows.Count}{outLabels};"
                + string.Join(";", windows.Select((w, i) =>
                    $"[v{i}]crop={w.Size.ToString(inv)}:{w.Size.ToString(inv)}:{w.X.ToString(inv)}:{w.Y.ToString(inv)}," +
                    $"{scaleStep},{finalCrop}[out{i}]"));
            args.Add("-filter_complex");
            args.Add(graph);
            // Each branch gets its own -map, -t, -vframes, quality and output path, since ffmpeg
            // output options apply to the following output only. The files differ by the _c{i}
            // suffix.
            for (int i = 0; i < windows.Count; i++)
            {
                args.Add("-map"); args.Add($"[out{i}]");
                args.Add("-t"); args.Add(duration.ToString(inv));
                args.Add("-vframes"); args.Add(expected.ToString(inv));
                if (spec.ImageFormat == PrepStillFormat.Jpg)
                { args.Add("-q:v"); args.Add(spec.JpegQuality.ToString(inv)); }
                args.Add("-an");
                args.Add(Path.Combine(spec.OutputDir, $"{stem}_r{tag}_c{i}_%05d.{ext}"));
            }
            return args;
        }

        // The pre-crop, when present, comes first so that fps, scale and the final crop operate on
        // the chosen region only.
        string singleGraph = (precrop
            ? $"crop={spec.PreCropW.ToString(inv)}:{spec.PreCropH.ToString(inv)}:{spec.PreCropX.ToString(inv)}:{spec.PreCropY.ToString(inv)},"
            : "") + $"{fpsF},{scaleStep},{finalCrop}";
        args.Add("-t"); args.Add(duration.ToString(inv));
        args.Add("-vf"); args.Add(singleGraph);
        args.Add("-vframes"); args.Add(expected.ToString(inv));
        if (spec.ImageFormat == PrepStillFormat.Jpg)
        { args.Add("-q:v"); args.Add(spec.JpegQuality.ToString(inv)); }
        args.Add("-an");
        args.Add(Path.Combine(spec.OutputDir, $"{stem}_r{tag}_%05d.{ext}"));
        return args;
    }

    public async Task<PrepExtractionResult> RunAsync(
        PrepJobSpec spec,
        string jobId,
        IProgress<PrepExtractionProgress>? progress = null,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        // Invalid input is reported as a failure result rather than thrown, and no process is
        // started.
        if (string.IsNullOrWhiteSpace(spec.VideoPath) || !File.Exists(spec.VideoPath))
            return new PrepExtractionResult(false, 0, false,
                $"Source video not found: {spec.VideoPath}");
        if (string.IsNullOrWhiteSpace(spec.OutputDir))
            return new PrepExtractionResult(false, 0, false, "Output directory is not set.");
        if (spec.OutTimeSec <= spec.InTimeSec)
            return new PrepExtractionResult(false, 0, false,
                "Out point must be after the in point ([in, out) window is empty).");

        PrepToolchainReport toolchain;
        // Cancellation during the probe is reported as Cancelled with no error; other probe
        // exceptions propagate.
        try { toolchain = await PrepToolchain.ProbeAsync(FfmpegPath, ct); }
        catch (OperationCanceledException) { return new PrepExtractionResult(false, 0, true, null); }

        // A non-null refusal text from the toolchain report stops the job for this image format
        // and source codec.
        var refusal = toolchain.Refusal(spec.ImageFormat, SourceCodec);
        if (refusal is not null)
        {
            log?.Invoke($"[ExtractionEngine] refused: {refusal}");
            return new PrepExtractionResult(false, 0, false, refusal);
        }

        Directory.CreateDirectory(spec.OutputDir);
        var args = BuildArgs(spec, jobId);
        var expected = ExpectedFrames(spec);
        // Repeats BuildArgs' window computation so the branch count matches the number of outputs.
        // FramesWritten is lastFrames times this value.
        int branches = spec.MultiCrop && spec.MultiCropCount > 1
            ? ComputeCropWindows(HasPrecrop(spec) ? spec.PreCropW : spec.SourceWidth,
                                 HasPrecrop(spec) ? spec.PreCropH : spec.SourceHeight,
                                 spec.MultiCropCount).Count
            : 1;

        var psi = new ProcessStartInfo(FfmpegPath)
        {
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each item as its own argument, so paths and the filter graph need no
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        log?.Invoke($"[ExtractionEngine] spawn: {FfmpegPath} {string.Join(' ', args)}");

        Process ffmpeg;
        // A null Process from Start is turned into an exception, so both kinds of start failure
        // share one failure result.
        try { ffmpeg = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg failed to start."); }
        catch (Exception ex)
        {
            log?.Invoke($"[ExtractionEngine] spawn FAILED: {ex.Message}");
            return new PrepExtractionResult(false, 0, false, $"Failed to start ffmpeg ({FfmpegPath}): {ex.Message}");
        }

        long lastFrames = 0;
        var stderrBuf = new StringBuilder();
        int lineCount = 0;
        // Stderr is drained on a separate task while WaitForExitAsync runs. lastFrames and the
        // buffer are written there and read after the task finishes.
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await ffmpeg.StandardError.ReadLineAsync()) != null)
            {
                stderrBuf.AppendLine(line);
                // Only every 20th stderr line goes to the log; the full text stays in stderrBuf
                // for the error tail.
                if (++lineCount % 20 == 0) log?.Invoke($"[ffmpeg] {line}");
                var m = FrameRegex.Match(line);
                if (m.Success)
                {
                    lastFrames = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    // Percent is capped at 99 while running, so 100 is reported only after a zero
                    // exit code. For example, with 200 expected frames, frame 150 gives 75 and
                    // frame 230 gives 99.
                    int pct = (int)Math.Min(99, lastFrames * 100 / Math.Max(1, expected));
                    progress?.Report(new PrepExtractionProgress(pct, lastFrames));
                }
            }
        });

        try
        {
            await ffmpeg.WaitForExitAsync(ct);
            // Awaiting the reader after exit ensures all stderr has been consumed before
            // lastFrames and the buffer are used.
            await stderrTask;
            log?.Invoke($"[ExtractionEngine] ffmpeg exited {ffmpeg.ExitCode}; " +
                        $"frames/branch={lastFrames}, branches={branches}");
            if (ffmpeg.ExitCode != 0)
            {
                var tail = stderrBuf.ToString();
                // Only the last 500 characters of stderr go into the error message.
                if (tail.Length > 500) tail = tail.Substring(tail.Length - 500);
                return new PrepExtractionResult(false, lastFrames * branches, false,
                    $"ffmpeg exited with code {ffmpeg.ExitCode}. {tail.Trim()}");
            }
            progress?.Report(new PrepExtractionProgress(100, lastFrames));
            return new PrepExtractionResult(true, lastFrames * branches, false, null);
        }
        catch (OperationCanceledException)
        {
            // Kill the whole process tree so a canceled task cannot keep feeding frames.
            try { ffmpeg.Kill(entireProcessTree: true); } catch { /* already gone */ }
            log?.Invoke("[ExtractionEngine] job canceled; process tree killed.");
            // A cancelled result still carries the partial count multiplied by branches.
            return new PrepExtractionResult(false, lastFrames * branches, true, null);
        }
        finally { ffmpeg.Dispose(); }
    }

    // Rounds half away from zero (not banker's rounding) for window origins.
    internal static int RoundAwayFromZero(double v)
        => (int)Math.Round(v, MidpointRounding.AwayFromZero);
}
