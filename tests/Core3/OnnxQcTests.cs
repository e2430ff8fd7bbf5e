/*
 * Runs the example program's qc end to end with a model built by a Python script. Ffmpeg makes a
 * three-second black clip with a red box during the middle second, Python writes the ONNX model
 * and its released note, and the red frames must come out as the test_signal class. Then one byte
 * is appended to the model, and the run must exit with code 1 and the checksum message, because
 * the note's SHA-256 no longer matches.
 */
using System.Diagnostics;
using Xunit;

namespace SelreRa.Tests.Core3;

/// <summary>examples/SelreRa.Core.Example's qc with a model made here, given by its released note.</summary>
public class OnnxQcTests
{
    // The mean of each colour channel into five logits, with the contract's metadata, and its note: red reads as
    // test_signal, black as normal.
    private const string MakeModel = """
        import hashlib, json, os, sys, onnx
        from onnx import helper as h, TensorProto as T
        w = [0, 20, 0, 0, 0, 0, -10, 0, 0, 0, 0, -10, 0, 0, 0]
        g = h.make_graph([h.make_node("ReduceMean", ["x"], ["m"], axes=[2, 3], keepdims=0), h.make_node("Gemm", ["m", "w", "b"], ["y"])],
            "mean", [h.make_tensor_value_info("x", T.FLOAT, ["n", 3, 32, 32])], [h.make_tensor_value_info("y", T.FLOAT, ["n", 5])],
            [h.make_tensor("w", T.FLOAT, [3, 5], w), h.make_tensor("b", T.FLOAT, [5], [-10, -5, -10, -10, 0])])
        m = h.make_model(g, opset_imports=[h.make_opsetid("", 13)], ir_version=7)
        h.set_model_props(m, {"preprocessing.schema": "2", "preprocessing.input_size": "32", "preprocessing.normalization": "scale255",
            "preprocessing.class_names": "countdown_slate,test_signal,offline_slug,artifact,normal",
            "preprocessing.output_is_logits": "true", "preprocessing.architecture": "customcnn"})
        onnx.save(m, sys.argv[1])
        sha = hashlib.sha256(open(sys.argv[1], "rb").read()).hexdigest()
        json.dump({"file": os.path.basename(sys.argv[1]), "sha256": sha, "status": "released"}, open(sys.argv[2], "w"))
        """;

    [Fact]
    public void QcFindsTheRedSectionAsTheModelsClassAndRefusesAModelItsNoteDoesNotMatch()
    {
        var dir = Directory.CreateTempSubdirectory("core3-onnx-").FullName;
        try
        {
            // Red only in the centre of a 4:1 frame, so a model with no resize margin must see the centre.
            var clip = Path.Combine(dir, "clip.mp4");
            // At 24 fps, the box shows for 1 s ≤ t < 2 s, which is why the expected finding spans
            // frames 24 to 48.
            DecutConformTests.Ffmpeg("-f", "lavfi", "-i", "color=black:size=320x80:rate=24:duration=3",
                "-vf", "drawbox=x=120:y=0:w=80:h=80:c=red:t=fill:enable='gte(t,1)*lt(t,2)'", "-c:v", "libx264", "-pix_fmt", "yuv420p", clip);
            var (model, note) = (Path.Combine(dir, "mean.onnx"), Path.Combine(dir, "mean.model.json"));
            // The script takes the model path and the note path as its two arguments, and a
            // non-zero exit code means they were not written.
            using (var python = Process.Start("/usr/bin/python3", ["-c", MakeModel, model, note]))
            {
                python.WaitForExit();
                Assert.Equal(0, python.ExitCode);
            }
            string[] qc = ["qc", clip, Path.Combine(dir, "r.html"), note];

            var found = CoreExampleTests.Example(dir, qc);
            Assert.Equal(0, found.Code);
            Assert.Contains("classification.test_signal: frames 24-48", found.Out);

            // Appending one byte changes the hash, so the checksum check refuses the model before
            // it loads. The example then exits with code 1 and prints the message on standard
            // error.
            File.AppendAllText(model, "x");
            var refused = CoreExampleTests.Example(dir, qc);
            Assert.Equal((1, model + ": the file is not the model that was chosen: its SHA-256 changed (it was replaced or edited)"),
                (refused.Code, refused.Err.Trim()));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
