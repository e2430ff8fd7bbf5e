using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SelreRa.Core.Common;
namespace SelreRa.Core.Decut;

/// <summary>Picture-embedding conformity: the embedder that turns a decut's pictures
/// into vectors, so a cut can be compared against its context.</summary>
public sealed class DecutPictureEmbedder : IDisposable
{
    /// <summary>The environment variable that overrides the model location.</summary>
    public const string ModelEnv = "SELRERA_CONFORM_MODEL";

    /// <summary>The conformity encoder: the timm ConvNeXt-Tiny model
    /// <c>convnext_tiny.in12k_ft_in1k</c>, exported to ONNX.</summary>
    public const string ModelName = "convnext_tiny.in12k_ft_in1k";

    public const int Size = 224;

    public string Tag { get; }
    public int Dimensions { get; }

    public static string? ModelPath()
    {
        string? env = Environment.GetEnvironmentVariable(ModelEnv);
        // A set but missing override yields null rather than falling back to the bundled or
        // per-user model.
        if (!string.IsNullOrEmpty(env))
            return File.Exists(env) ? env : null;
        // The bundled model first — inside the app, beside the executable.
        string? bundled = AppBundle.Resource("conform-model", ModelName + ".onnx");
        if (bundled is not null && File.Exists(bundled))
            return bundled;
        // Fallback: the per-user application-support location.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "Raldenix", "conform-model", ModelName + ".onnx");
        return File.Exists(path) ? path : null;
    }

    public DecutPictureEmbedder(string modelPath)
    {
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = Environment.ProcessorCount,
        };
        _session = new InferenceSession(modelPath, options);
        _input = _session.InputMetadata.Keys.First();
        int[] outDims = _session.OutputMetadata.Values.First().Dimensions;
        // A rank-1 output or a dynamic (non-positive) last dimension falls back to 768; Embed
        // slices by the actual output length, not by this value.
        Dimensions = outDims.Length > 1 && outDims[^1] > 0 ? outDims[^1] : 768;
        var fi = new FileInfo(modelPath);
        // The file length joins the name so a replaced model with the same name gets a different
        // tag.
        Tag = Path.GetFileNameWithoutExtension(modelPath) + "-"
            + fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private readonly InferenceSession _session;
    private readonly string _input;

    /// <summary>One embedding per picture (each 224×224 RGB) — one batched
    /// inference.</summary>
    public float[][] Embed(IReadOnlyList<byte[]> pictures)
    {
        // An empty batch skips the session, whose batch dimension cannot be zero.
        if (pictures.Count == 0)
            return Array.Empty<float[]>();
        const int plane = Size * Size;
        var tensor = new DenseTensor<float>([pictures.Count, 3, Size, Size]);
        var buffer = tensor.Buffer.Span;
        for (int i = 0; i < pictures.Count; i++)
        {
            byte[] p = pictures[i];
            int baseIdx = i * 3 * plane;
            // Input is interleaved RGB (3 bytes per pixel, 150528 per picture); output is planar
            // CHW, each channel in its own 50176-float plane, scaled to 0..1 with no mean or
            // deviation applied.
            for (int px = 0; px < plane; px++)
            {
                buffer[baseIdx + px] = p[px * 3] / 255f;
                buffer[baseIdx + plane + px] = p[px * 3 + 1] / 255f;
                buffer[baseIdx + 2 * plane + px] = p[px * 3 + 2] / 255f;
            }
        }
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs = _session.Run(
            [NamedOnnxValue.CreateFromTensor(_input, tensor)]);
        float[] flat = outputs.First().AsEnumerable<float>().ToArray();
        // Per-picture width comes from the real output, so Dimensions is never used here; with 3
        // pictures and 2304 floats, each vector is 768 long.
        int dims = flat.Length / pictures.Count;
        var result = new float[pictures.Count][];
        for (int i = 0; i < pictures.Count; i++)
            result[i] = flat.AsSpan(i * dims, dims).ToArray();
        return result;
    }

    public void Dispose() => _session.Dispose();
}

/// <summary>One picture option's embeddings: the seconds and one vector per frame
/// step over the option's context, in clip order. An empty Vectors array is no
/// context to read.</summary>
public sealed record PictureEmbeddings(double[] Seconds, float[][] Vectors);
