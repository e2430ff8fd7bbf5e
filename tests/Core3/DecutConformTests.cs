/*
 * Tests the decut code in three places. DecutConformRun matches a render cut back to its source.
 * DecutAligner handles two sequences that have nothing in common. DecutPicture.FindMoment works
 * under a frame-rate ratio whose floating-point product falls just under an integer. Ffmpeg is
 * shared with CoreExampleTests: it runs ffmpeg from PATH with -v error -y and fails the test with
 * ffmpeg's stderr on a non-zero exit.
 */
using System.Diagnostics;
using SelreRa.Core.Decut;
using Xunit;

namespace SelreRa.Tests.Core3;

public class DecutConformTests
{
    internal static void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-v", "error", "-y" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is the only redirected stream and is read to the end before WaitForExit, so
        // ffmpeg cannot block on a full pipe.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    [Fact]
    public async Task ConformPlacesTheCutAtItsSourceOffset()
    {
        var dir = Directory.CreateTempSubdirectory("core3-conform-").FullName;
        try
        {
            var source = Path.Combine(dir, "source.mp4");
            var render = Path.Combine(dir, "render.mp4");
            // The source is 4 s at 25 fps, 100 frames. The render re-encodes its seconds 1 to 3, 2
            // s or 50 frames, so the shot should sit about 25 source frames in.
            Ffmpeg("-f", "lavfi", "-i", "mandelbrot=size=320x180:rate=25", "-f", "lavfi", "-i", "sine=frequency=440",
                "-t", "4", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", source);
            Ffmpeg("-i", source, "-ss", "1", "-t", "2", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", render);

            var result = await DecutConformRun.RunAsync(render, new[] { source }, null, null,
                Path.Combine(dir, "cache"), pictureSearch: false);

            Assert.Empty(result.Skipped);
            var shot = Assert.Single(result.Plan.Shots);
            // The ranges allow about a frame of slack from re-encoding. The 50-frame render spans
            // roughly 0 to 49, and its source offset is 25 ± 1.
            Assert.InRange(shot.RenderStart, 0, 2);
            Assert.InRange(shot.RenderEnd, 47, 49);
            var best = shot.Options[0];
            Assert.Equal(source, best.SourceId);
            Assert.InRange(best.SourceStartFrame - shot.RenderStart, 24, 26);
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void AlignerEndsAnUnmatchedTailAtEachSidesLength()
    {
        // No element of a equals any element of b. The expected steps are one Delete covering all
        // 3 of a and one Insert covering all 100 of b, each tail ending at its own side's length.
        var a = new ulong[3];
        var b = Enumerable.Repeat(ulong.MaxValue, 100).ToArray();

        var steps = DecutAligner.AlignSequences(a, b);

        Assert.Equal(new[] { new EditStep(EditOp.Delete, 0, 0, 3), new EditStep(EditOp.Insert, 3, 0, 100) }, steps);
    }

    [Fact]
    public void FindMomentAt2997Over23976KeepsTheLastStartsSpanInsideTheClip()
    {
        // A moving gradient. Nine reference frames at 29.97 over 23.976 reach 8 × 1.25 = 10 source frames past the first,
        // a product that lands just below 10 in floating point.
        float[] Thumb(int f) => Enumerable.Range(0, PictureFeatures.ThumbW * PictureFeatures.ThumbH)
            .Select(i => (float)((i % PictureFeatures.ThumbW * 3 + i / PictureFeatures.ThumbW + f * 7) % 256)).ToArray();
        var clip = PictureFeatures.Build(30, Thumb);
        // Reference frame f shows clip frame floor(f × 1.25) + 5, with the epsilon guarding the
        // floor. For example, frame 8 maps to 10 + 5 = 15.
        var render = PictureFeatures.Build(9, f => Thumb((int)Math.Floor(f * 1.25 + 1e-9) + 5));
        // The speed is built from both 1001 fractions rather than written as 1.25, which yields
        // the near-1.25 value described above.
        double speed = (30000.0 / 1001) / (24000.0 / 1001);

        var m = DecutPicture.FindMoment(render, 0, 9, clip, speed, 1);

        Assert.NotNull(m);
        // The match's last sampled clip frame, Start + floor(8 × speed), must be a valid index, 0
        // to 29, of the 30-frame clip.
        Assert.InRange(m.Start + (int)Math.Floor(8 * speed + 1e-9), 0, clip.Count - 1);
    }
}
