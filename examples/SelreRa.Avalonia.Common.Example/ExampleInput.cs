using System.Diagnostics;
using SelreRa.Core.Common;

namespace SelreRa.Avalonia.Common.Example;

/// <summary>The example's input: two clips with sound, and a folder tree holding them for a library walk, in a temporary
/// work folder that the window removes when it closes. Clip A is one second of black and silence, then a second and a half
/// of a test pattern and as much of a zoom into the Mandelbrot set, with a tone in each channel; clip B, the render of a
/// re-edit of A (its frames 48-95, then 24-47), conforms to A.</summary>
public sealed record ExampleInput(string ClipA, string ClipB, string Tree, string WorkDir)
{
    /// <summary>The clips given (two paths), else clips made with ffmpeg in a new temporary folder. A clip that does not
    /// exist, or ffmpeg failing, is an IOException or InvalidOperationException with its message.</summary>
    public static async Task<ExampleInput> FromArgsAsync(string[] args)
    {
        if (args is not ([] or [not "", not ""])) throw new InvalidOperationException("usage: SelreRa.Avalonia.Common.Example [CLIP_A CLIP_B]");
        foreach (var clip in args)
            if (!File.Exists(clip)) throw new FileNotFoundException($"No such clip: {Path.GetFullPath(clip)}");
        var work = Directory.CreateTempSubdirectory("selrera-common-example-").FullName;
        string a, b;
        if (args is [var givenA, var givenB]) (a, b) = (Path.GetFullPath(givenA), Path.GetFullPath(givenB));
        else
        {
            a = Path.Combine(work, "a.mp4");
            b = Path.Combine(work, "b.mp4");
            await Ffmpeg("-f", "lavfi", "-i", "color=black:size=320x180:rate=24:duration=1", "-f", "lavfi",
                "-i", "testsrc2=size=320x180:rate=24:duration=1.5", "-f", "lavfi", "-i", "mandelbrot=size=320x180:rate=24", "-f", "lavfi",
                "-i", "aevalsrc=if(gte(t\\,1)\\,0.3*sin(2*PI*440*t)\\,0)|if(gte(t\\,1)\\,0.2*sin(2*PI*660*t)\\,0):s=48000:d=4",
                "-filter_complex", "[2:v]trim=duration=1.5[m];[0:v][1:v][m]concat=n=3:v=1:a=0[v]", "-map", "[v]", "-map", "3:a",
                "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", a);
            await Ffmpeg("-i", a, "-filter_complex",
                "[0:v]trim=start_frame=48:end_frame=96,setpts=PTS-STARTPTS[v1];[0:v]trim=start_frame=24:end_frame=48,setpts=PTS-STARTPTS[v2];" +
                "[0:a]atrim=2:4,asetpts=PTS-STARTPTS[a1];[0:a]atrim=1:2,asetpts=PTS-STARTPTS[a2];" +
                "[v1][a1][v2][a2]concat=n=2:v=1:a=1[v][a]", "-map", "[v]", "-map", "[a]",
                "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", b);
        }

        var tree = Directory.CreateDirectory(Path.Combine(work, "tree")).FullName;
        File.Copy(a, Path.Combine(Directory.CreateDirectory(Path.Combine(tree, "camera")).FullName, Path.GetFileName(a)));
        File.Copy(b, Path.Combine(Directory.CreateDirectory(Path.Combine(tree, "renders")).FullName, "render" + Path.GetExtension(b)));
        return new ExampleInput(a, b, tree, work);
    }

    /// <summary>Runs the ffmpeg that Core locates (with none beside the program, the one on PATH); its failure is an
    /// InvalidOperationException with its exit code and errors.</summary>
    internal static async Task Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo(FfmpegLocator.ResolveFfmpeg()) { RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(args)) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi)!;
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new InvalidOperationException($"ffmpeg failed (exit {p.ExitCode}): {err.Trim()}");
    }
}
