/*
 * Makes a 2 s test clip with ffmpeg and builds a still-extraction job for it with PrepJobBuilder.
 * ExtractionEngine runs the job under a fresh id, and PrepJobVerifier then judges that job
 * complete.
 */
using System.Diagnostics;
using SelreRa.Core.Prep;
using Xunit;

namespace SelreRa.Tests.Core3;

public class PrepExtractionTests
{
    [Fact]
    public async Task ExtractionWritesTheExpectedStillsAndVerifiesComplete()
    {
        var dir = Directory.CreateTempSubdirectory("core3-prep-").FullName;
        try
        {
            var video = Path.Combine(dir, "clip.mp4");
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in new[] { "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=320x180:rate=25", "-t", "2",
                         "-c:v", "libx264", "-pix_fmt", "yuv420p", video })
                psi.ArgumentList.Add(a);
            // Stderr is drained before WaitForExit so that ffmpeg cannot stall on a full pipe.
            using (var p = Process.Start(psi)!) { p.StandardError.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); }

            var settings = new PrepExtractionSettings
            {
                OutputFps = 5, OutputWidth = 64, OutputHeight = 64, ImageFormat = PrepStillFormat.Png,
            };
            // At 5 stills a second over 2000 ms, with no in or out point (-1), the job expects 2 ×
            // 5 = 10 stills. That is the count asserted below.
            var spec = PrepJobBuilder.Build(video, "normal", Path.Combine(dir, "out"), settings,
                320, 180, durationMs: 2000, inPointMs: -1, outPointMs: -1, cropActive: false);
            // The same id must go to RunAsync and to Verify, which judges the output of that job.
            var jobId = Guid.NewGuid().ToString();

            var result = await new ExtractionEngine().RunAsync(spec, jobId);

            Assert.True(result.Ok, result.Error);
            var outcome = PrepJobVerifier.Verify(spec, jobId);
            Assert.Equal(PrepJobVerdict.Complete, outcome.Verdict);
            Assert.Equal(10, outcome.Written);
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
