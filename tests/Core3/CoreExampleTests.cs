/*
 * Runs the example program's built DLL under dotnet as a child process, with HOME set to a temp
 * folder. It checks exit codes and console text for inputs a user gets wrong: a missing file, a
 * report folder that does not exist, a render with no matching source, an offline library folder,
 * an empty folder argument and a model that cannot load. It also checks that a walk which loses
 * most of the known files leaves the saved walk untouched. Example fails any run that printed an
 * unhandled exception.
 */
using System.Diagnostics;
using Xunit;

namespace SelreRa.Tests.Core3;

/// <summary>examples/SelreRa.Core.Example, run as a user runs it, on the inputs a user gets wrong.</summary>
public class CoreExampleTests
{
    internal static (int Code, string Out, string Err) Example(string home, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // HOME points at the test's folder, so the child resolves its home there and not under the
        // real user's.
        psi.Environment["HOME"] = home;
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "SelreRa.Core.Example.dll") }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is read on a task while stdout is read here. Reading both synchronously, one
        // after the other, could deadlock if the child filled the pipe not being read.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.DoesNotContain("Unhandled exception", err.Result);
        return (p.ExitCode, output, err.Result);
    }

    [Fact]
    public void AMissingInputAGapAnOfflineFolderAndAnUnwritableReportAreReportedWithoutAStackTrace()
    {
        var dir = Directory.CreateTempSubdirectory("core3-example-").FullName;
        try
        {
            var clip = Path.Combine(dir, "clip.mp4");
            // Half a second of black followed by half a second of test pattern at 24 fps gives 12
            // black frames and then 12 pattern frames, 24 in all. That is the count the gap
            // message below reports.
            DecutConformTests.Ffmpeg("-f", "lavfi", "-i", "color=black:size=160x120:rate=24:duration=0.5", "-f", "lavfi",
                "-i", "testsrc=size=160x120:rate=24:duration=0.5", "-filter_complex", "[0:v][1:v]concat=n=2:v=1:a=0[v]",
                "-map", "[v]", "-c:v", "libx264", "-pix_fmt", "yuv420p", clip);

            var missing = Example(dir, "qc", Path.Combine(dir, "missing.mp4"), Path.Combine(dir, "r.html"));
            // A missing input stops at the ffprobe stage with exit code 1, leaving only that
            // one-line message on stderr.
            Assert.Equal((1, "ffprobe failed (exit 1)"), (missing.Code, missing.Err.Trim()));

            // The report's folder does not exist. The QC findings still print to stdout, and then
            // writing the report fails with code 1 and names the path on stderr.
            var qc = Example(dir, "qc", clip, Path.Combine(dir, "no-folder", "r.html"));
            Assert.Equal(1, qc.Code);
            Assert.Contains("temporal.black_frames: frames 0-", qc.Out);
            Assert.Contains("no-folder", qc.Err);

            // The only source does not exist, so it is listed as skipped and all 24 render frames,
            // 0 to 23, form one gap. This is reported as a result, not an error, so the exit code
            // is 0.
            var conform = Example(dir, "conform", clip, Path.Combine(dir, "missing.mp4"));
            Assert.Equal(0, conform.Code);
            Assert.Contains("render 0-23: gap, no source matches its 24 frame(s)", conform.Out);
            Assert.Contains("skipped " + Path.Combine(dir, "missing.mp4"), conform.Out);

            var library = Path.Combine(dir, "library");
            Directory.CreateDirectory(library);
            File.Copy(clip, Path.Combine(library, "clip.mp4"));
            Assert.Equal(0, Example(dir, "library", library).Code);
            // The first walk saves its state beside the folder as library.walk.json. After the
            // folder is moved away, the next walk must fail with code 1 and leave that file byte
            // for byte as it was.
            var saved = File.ReadAllText(library + ".walk.json");
            Directory.Move(library, library + "-offline");
            var offline = Example(dir, "library", library);
            Assert.Equal(1, offline.Code);
            Assert.Contains(library, offline.Err);
            Assert.Equal(saved, File.ReadAllText(library + ".walk.json"));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void AnEmptyFolderAndAModelThatCannotLoadAreReportedWithoutAStackTrace()
    {
        var dir = Directory.CreateTempSubdirectory("core3-model-").FullName;
        try
        {
            // An empty folder argument is a usage error with code 2, separate from the runtime
            // failures that give 1.
            Assert.Equal(2, Example(dir, "library", "").Code);
            var (model, note) = (Path.Combine(dir, "text.onnx"), Path.Combine(dir, "text.model.json"));
            File.WriteAllText(model, "not a model");
            // The note records the model file's true SHA-256, so the hash check passes. Any
            // failure then comes from loading text that is not a model, and the error must name
            // the model path.
            File.WriteAllText(note, $$"""{"file": "text.onnx", "sha256": "{{SelreRa.Core.Inference.ReleasedModels.Sha256Of(model)}}"}""");
            // clip.mp4 is never created in this folder; the assertion looks only for the model
            // path on stderr.
            var qc = Example(dir, "qc", Path.Combine(dir, "clip.mp4"), Path.Combine(dir, "r.html"), note);
            Assert.Equal(1, qc.Code);
            Assert.Contains(model, qc.Err);
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void LibraryPrintsAFileChangedInPlaceAndKeepsTheSavedWalkWhenMostKnownFilesAreGone()
    {
        var dir = Directory.CreateTempSubdirectory("core3-library-").FullName;
        try
        {
            var library = Path.Combine(dir, "library");
            Directory.CreateDirectory(library);
            // Twenty-four files, f00 to f23, make up the baseline walk.
            for (var i = 0; i < 24; i++) File.WriteAllText(Path.Combine(library, $"f{i:00}.txt"), $"file {i}");
            Assert.Equal(0, Example(dir, "library", library).Code);

            // One file is rewritten and one deleted out of 24. This small change is reported line
            // by line with code 0.
            File.WriteAllText(Path.Combine(library, "f00.txt"), "file 0, written again");
            File.Delete(Path.Combine(library, "f23.txt"));
            var small = Example(dir, "library", library);
            Assert.Equal(0, small.Code);
            Assert.Contains("changed f00.txt", small.Out);
            Assert.Contains("gone f23.txt", small.Out);

            var saved = File.ReadAllText(library + ".walk.json");
            // After the previous walk, 23 files are known, f00 to f22. Deleting f11 to f22, 12
            // files, leaves 11 of those 23. The walk must be flagged as suspicious with code 1,
            // print no gone lines and keep the saved walk unchanged.
            for (var i = 11; i < 23; i++) File.Delete(Path.Combine(library, $"f{i:00}.txt"));
            var mass = Example(dir, "library", library);
            Assert.Equal(1, mass.Code);
            Assert.Contains("11 of 23 known file(s) found; the walk is suspicious", mass.Out);
            Assert.DoesNotContain("gone", mass.Out);
            Assert.Equal(saved, File.ReadAllText(library + ".walk.json"));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
