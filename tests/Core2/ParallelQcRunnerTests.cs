/*
 * Exercises QC pieces on real media that ffmpeg writes into a temp folder. ParallelQcRunner runs
 * over a black clip, TimecodeProbe and TimecodeAnalyzer read an MPEG-2 stream carrying GOP
 * timecode, and MediaProbe is checked for its timeout on a hung ffprobe. The first two tests need
 * an ffmpeg that FfmpegLocator can resolve. The third marks a shell script executable with Unix
 * file modes, so it needs a Unix shell. DecodedFrames adapts SingleFrameProbe to the IFrameSource
 * that the runner pulls frames from.
 */
using System.Diagnostics;
using SelreRa.Core.Common;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.QC;
using Xunit;

namespace SelreRa.Tests.Core2;

public sealed class ParallelQcRunnerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-qc-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task BlackVideoIsReportedAsOneBlackFramesFinding()
    {
        var ffmpeg = FfmpegLocator.ResolveFfmpeg(null);
        var path = Path.Combine(_dir, "black.mkv");
        // The color source at 10 fps for 2 s gives 20 black frames, numbered 0 to 19. Lossless
        // ffv1 keeps every frame pure black.
        var make = Process.Start(new ProcessStartInfo(ffmpeg,
            $"-v error -nostdin -f lavfi -i color=c=black:s=160x90:r=10:d=2 -c:v ffv1 -y \"{path}\"")
        { RedirectStandardError = true, UseShellExecute = false })!;
        await make.WaitForExitAsync();
        Assert.Equal(0, make.ExitCode);

        var info = new SessionInfo { FilePath = path, Fps = 10, DurationMs = 2000, Width = 160, Height = 90 };
        // The 20-frame black run far exceeds the 5-frame minimum. Classification is off, so only
        // the black-frame detector's finding is looked for.
        var options = AnalysisOptions.Default with
        {
            BlackFrameEnabled = true,
            BlackFrameMinFrames = 5,
            ClassificationEnabled = false,
        };

        // The runner is handed a factory rather than a source. With workerCount 1 the result does
        // not depend on how work is shared among workers.
        var report = await new ParallelQcRunner(null!).RunAsync(
            () => new DecodedFrames(path, info, ffmpeg), options, workerCount: 1);

        var black = Assert.Single(report.Events, e => e.CheckId == "temporal.black_frames");
        Assert.Equal(0, black.StartFrame);
        // EndFrame is bounded only from below, at 19, the last of the 20 frames. The run must
        // therefore cover the whole clip, and any overshoot is tolerated.
        Assert.True(black.EndFrame >= 19, $"the run ends at frame {black.EndFrame}");
    }

    [Fact]
    public async Task GopTimecodeOnKeyframesOnlyRunsOnWithoutBreaks()
    {
        var path = Path.Combine(_dir, "gop.m2v");
        // testsrc at 25 fps for 2 s gives 50 frames. With a GOP of at most 12 frames, several GOP
        // headers carry timecode starting from 01:00:00:00.
        var make = Process.Start(new ProcessStartInfo(FfmpegLocator.ResolveFfmpeg(null),
            $"-v error -nostdin -f lavfi -i testsrc=s=160x90:r=25:d=2 -c:v mpeg2video -g 12 -timecode 01:00:00:00 -y \"{path}\"")
        { RedirectStandardError = true, UseShellExecute = false })!;
        await make.WaitForExitAsync();
        Assert.Equal(0, make.ExitCode);

        var tc = TimecodeProbe.Read(MediaProbe.Probe(path), 25);

        Assert.Equal("GOP timecode", tc.SampleKind);
        // More than one sample gives the analyzer gaps between keyframe timecodes to judge. Gaps
        // the length of a GOP must not be read as breaks.
        Assert.True(tc.Samples.Count > 1, $"{tc.Samples.Count} sample(s)");
        Assert.DoesNotContain(TimecodeAnalyzer.Analyze(tc, 25, 2000), e => e.CheckId == TimecodeAnalyzer.BreakCheckId);
    }

    [Fact]
    public void AProbeThatStallsWithItsOutputOpenEndsAtTheTimeout()
    {
        var path = Path.Combine(_dir, "clip.mov");
        // The file is left empty, since the script ignores its arguments and never reads it.
        File.WriteAllText(path, "");
        // Stands in for an ffprobe stuck on a slow share: it neither writes nor exits.
        var ffprobe = Path.Combine(_dir, "ffprobe");
        File.WriteAllText(ffprobe, "#!/bin/sh\nsleep 20\n");
        File.SetUnixFileMode(ffprobe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var clock = Stopwatch.StartNew();
        // The timeout is one second against a 20-second sleep. The 10-second bound below shows
        // that Probe stops waiting instead of reading until the child exits.
        var probe = MediaProbe.Probe(path, ffprobe, TimeSpan.FromSeconds(1));

        Assert.StartsWith("ffprobe timed out", probe.Error);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), $"took {clock.Elapsed}");
    }

    /// <summary>Frames of a file as the program's single-frame decoder gives them.</summary>
    private sealed class DecodedFrames(string path, SessionInfo info, string ffmpeg) : IFrameSource
    {
        public SessionInfo Info => info;

        /// <summary>
        /// Every request decodes one frame afresh at the asked position in milliseconds.
        /// </summary>
        public Task<RaldenixImage?> GetFrameAtAsync(long positionMs, CancellationToken ct = default)
            => SingleFrameProbe.DecodeFrameAtAsync(path, positionMs, ffmpeg, ct);

        /// <summary>
        /// No current frame is offered; only decoding by position is provided.
        /// </summary>
        public Task<RaldenixImage?> GetCurrentFrameAsync(CancellationToken ct = default)
            => Task.FromResult<RaldenixImage?>(null);

        public void Dispose() { }
    }
}
