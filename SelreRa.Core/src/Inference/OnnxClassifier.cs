using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SelreRa.Core;
using SelreRa.Core.Common;
using SelreRa.Core.Imaging;
using SelreRa.Core.Inference;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Threading.Tasks;

namespace SelreRa.Core.Inference;

/// <summary>
/// Classifies an image region into one of six verdicts using an image
/// classifier running through ONNX Runtime.
///
/// Pipeline:
///   1. Cover-resize the input RaldenixImage so its smaller dimension reaches
///      the contract's input size (+ resize margin).
///   2. Centre-crop to a square of the contract's input size.
///   3. Convert to an NCHW Float32 tensor with the contract's per-channel
///      mean/std normalization applied per pixel.
///   4. Feed through the ONNX inference session; output is one float per
///      class. Logits are turned into probabilities with softmax, and the
///      scores are remapped into canonical class order.
///   5. Argmax over the scores; report as {ClassName, Confidence, AllScores}.
/// </summary>
public sealed class OnnxClassifier : IDisposable
{
    private readonly InferenceSession _session;
    private bool _disposed;

    // Cumulative per-phase pipeline timings (resize / normalize / ONNX Runtime
    // inference), accumulated across all ClassifyBatch calls. Read via
    // GetAndResetTimingBreakdown(). Updated with Interlocked.Add from concurrent
    // workers. Stored as Stopwatch ticks and converted to ms only at the end,
    // so sub-millisecond phases are not truncated to 0.
    private long _ticksResize;
    private long _ticksNormalize;
    private long _ticksOrtRun;
    private int _classifyBatchCalls;
    private int _framesProcessed;

    public readonly record struct TimingBreakdown(long MsResize, long MsNormalize, long MsOrtRun,
                                                  int BatchCalls, int FramesProcessed);

    /// <summary>
    /// Returns the cumulative per-phase timings accumulated since the previous
    /// call (or since construction) and resets all counters to zero.
    /// </summary>
    public TimingBreakdown GetAndResetTimingBreakdown()
    {
        // Each counter is swapped on its own, so a batch that finishes during this call can be
        // split across two readings. Over successive reads, no ticks are lost.
        long ticksResize = Interlocked.Exchange(ref _ticksResize, 0);
        long ticksNormalize = Interlocked.Exchange(ref _ticksNormalize, 0);
        long ticksOrt = Interlocked.Exchange(ref _ticksOrtRun, 0);
        int calls = Interlocked.Exchange(ref _classifyBatchCalls, 0);
        int frames = Interlocked.Exchange(ref _framesProcessed, 0);
        // Convert ticks → ms once, at the end, on the whole-run totals.
        long msResize = ticksResize * 1000 / Stopwatch.Frequency;
        long msNormalize = ticksNormalize * 1000 / Stopwatch.Frequency;
        long msOrt = ticksOrt * 1000 / Stopwatch.Frequency;
        return new TimingBreakdown(msResize, msNormalize, msOrt, calls, frames);
    }

    // On Windows, make sure the application base directory is the first PATH
    // entry so that native ONNX Runtime provider libraries shipped next to the
    // application can be resolved by name.
    static OnnxClassifier()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            string baseDir = AppContext.BaseDirectory;
            string current = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Only a prefix check is done, so an existing first entry is left alone and repeated
            // loads do not prepend the directory again.
            if (!current.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                Environment.SetEnvironmentVariable("PATH", baseDir + Path.PathSeparator + current);
                Console.WriteLine("[OnnxClassifier] DirectML shadow fix: prepended " + baseDir + " to PATH");
            }
        }
        catch (Exception ex)
        {
            // Non-fatal: if PATH cannot be modified, inference still runs.
            Console.WriteLine("[OnnxClassifier] DirectML PATH fix skipped (non-fatal): " + ex.Message);
        }
    }

    /// <summary>
    /// Load a model file into an ONNX Runtime session on the given execution provider (DirectML
    /// is Windows'). The contract and the class registry are read from the model's custom
    /// metadata; their warnings go to <paramref name="log"/>.
    /// </summary>
    public OnnxClassifier(string modelPath, ExecutionProviderMode mode = ExecutionProviderMode.Cpu, Action<string>? log = null)
    {
        using var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        if (mode == ExecutionProviderMode.DirectML)
        {
            options.AppendExecutionProvider_DML();
        }
        _session = new InferenceSession(modelPath, options);
        var meta = _session.ModelMetadata.CustomMetadataMap;
        Contract = ModelContract.ResolveFromMetadata(meta, log);
        Registry = ClassRegistryReader.FromOnnxMetadata(meta, log);
    }

    /// <summary>The contract the model was loaded with, including preprocessing.</summary>
    public ModelContract Contract { get; }

    /// <summary>The class registry the model was loaded with.</summary>
    public ClassRegistry Registry { get; }

    /// <summary>
    /// Classify a capture region into one of the verdicts.
    /// </summary>
    public ClassificationResult Classify(in RaldenixImage frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        int sz = Contract.InputSize;
        RaldenixImage preprocessed = Preprocess(frame, sz, Contract.ResizeMargin);
        float[] nchw = ImageToNchwFloat(preprocessed, sz, Contract.Normalization);
        return RunInference(nchw, sz);
    }


    /// <summary>
    /// Classify a flat BGRA-bytes buffer. Convenience wrapper that builds a
    /// <see cref="RaldenixImage"/> from the raw bytes and forwards to Classify.
    /// </summary>
    public ClassificationResult ClassifyBgra(byte[] bgraData, int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var sample = new RaldenixImage(width, height, bgraData);
        return Classify(sample);
    }

    /// <summary>
    /// Classify a batch of regions in a single ONNX Run. Preprocessing
    /// (resize, crop, NCHW/norm) runs in parallel across CPU cores via
    /// Parallel.For; the resulting tensors are concatenated into a
    /// [N, 3, size, size] tensor and sent to ORT in one Run call.
    ///
    /// Output index order matches input order, result[i] classifies
    /// frames[i]. Empty input returns an empty list (no ORT round-trip).
    /// </summary>
    public IReadOnlyList<ClassificationResult> ClassifyBatch(IReadOnlyList<RaldenixImage> frames)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (frames is null) { throw new ArgumentNullException(nameof(frames)); }
        // An empty batch returns before any counter changes, so it is not counted as a batch call.
        if (frames.Count == 0) { return Array.Empty<ClassificationResult>(); }

        int sz = Contract.InputSize;
        int b = frames.Count;
        int frameElements = 3 * sz * sz;

        // Per-frame preprocess + NCHW transpose, written into disjoint slices
        // of one preallocated buffer.
        float[] batched = new float[b * frameElements];
        // Parallel.For would otherwise wrap worker failures in an AggregateException. Only the
        // first exception is kept and rethrown after the join, and inference is skipped if any
        // region failed.
        Exception? firstWorkerEx = null;
        Parallel.For(0, b, i =>
        {
            try
            {
                long ts0 = Stopwatch.GetTimestamp();
                RaldenixImage preprocessed = Preprocess(frames[i], sz, Contract.ResizeMargin);
                long ts1 = Stopwatch.GetTimestamp();
                float[] nchw = ImageToNchwFloat(preprocessed, sz, Contract.Normalization);
                long ts2 = Stopwatch.GetTimestamp();

                // Each worker writes only to its own slice, which starts at i * 3 * sz * sz, so no
                // locking is needed. The slice position is also what keeps result[i] matched to
                // frames[i].
                Array.Copy(nchw, 0, batched, i * frameElements, frameElements);
                Interlocked.Add(ref _ticksResize, ts1 - ts0);
                Interlocked.Add(ref _ticksNormalize, ts2 - ts1);
            }
            catch (Exception ex)
            {
                // Capture the first worker exception to rethrow after the join.
                Interlocked.CompareExchange(ref firstWorkerEx, ex, null);
            }
        });
        if (firstWorkerEx is not null) { throw firstWorkerEx; }

        long ticksInferStart = Stopwatch.GetTimestamp();
        IReadOnlyList<ClassificationResult> results = RunBatchedInference(batched, b, sz);
        long ticksInferEnd = Stopwatch.GetTimestamp();
        Interlocked.Add(ref _ticksOrtRun, ticksInferEnd - ticksInferStart);
        Interlocked.Increment(ref _classifyBatchCalls);
        Interlocked.Add(ref _framesProcessed, b);
        return results;
    }

    // --------------------------- inference ---------------------------

    private ClassificationResult RunInference(float[] nchwData, int inputSize)
    {
        // Only the first input and output of the model are used. The input name is taken from the
        // session rather than hard-coded, so models exported with different tensor names still
        // load.
        string inputName = _session.InputNames[0];
        string outputName = _session.OutputNames[0];

        var inputTensor = new DenseTensor<float>(nchwData, new[] { 1, 3, inputSize, inputSize });
        var inputValues = new[] { NamedOnnxValue.CreateFromTensor(inputName, inputTensor) };

        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = _session.Run(inputValues);
        // The output is copied into a managed array before the results collection is disposed at
        // the end of the method.
        DisposableNamedOnnxValue outputVal = results.First(o => o.Name == outputName);
        float[] modelOut = outputVal.AsTensor<float>().ToArray();

        // Get probabilities in model-output order first (logits or probabilities,
        // per the contract), then remap to canonical class index order so the
        // argmax and ClassName are both expressed in canonical class order
        // regardless of the model's own training order.
        float[] modelProbs = EnsureProbabilities(modelOut, Contract.OutputIsLogits);
        float[] probs = RemapModelOutput(modelProbs, Contract.ModelToClassIndex);

        // Ties keep the lowest canonical index because the comparison is strict. Confidence is
        // that class's score after remapping.
        int argmax = 0;
        float best = probs[0];
        for (int i = 1; i < probs.Length; i++)
        {
            if (probs[i] > best)
            {
                best = probs[i];
                argmax = i;
            }
        }

        return new ClassificationResult
        {
            ClassName = ClassNames.NameOf(argmax),
            Confidence = best,
            AllScores = probs,
        };
    }

    /// <summary>
    /// Batched counterpart of <see cref="RunInference"/>. Wraps N pre-built
    /// preprocessed regions in a [N, 3, size, size] tensor and a single ORT
    /// Run, then unpacks the [N, K] output into N ClassificationResult.
    /// </summary>
    private IReadOnlyList<ClassificationResult> RunBatchedInference(
        float[] nchwBatched, int batchSize, int inputSize)
    {
        string inputName = _session.InputNames[0];
        string outputName = _session.OutputNames[0];

        var inputTensor = new DenseTensor<float>(
            nchwBatched,
            new[] { batchSize, 3, inputSize, inputSize });
        var inputValues = new[] { NamedOnnxValue.CreateFromTensor(inputName, inputTensor) };

        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = _session.Run(inputValues);
        DisposableNamedOnnxValue outputVal = results.First(o => o.Name == outputName);
        float[] modelOut = outputVal.AsTensor<float>().ToArray();

        // Output is [batchSize, K] where K = number of classes. Decompose
        // into per-region ClassificationResult.
        if (modelOut.Length % batchSize != 0)
        {
            throw new InvalidOperationException(
                $"OnnxClassifier.RunBatchedInference: output length {modelOut.Length} " +
                $"is not divisible by batch size {batchSize}. Model output shape " +
                $"is inconsistent with batched input.");
        }
        int kClasses = modelOut.Length / batchSize;

        var results2 = new ClassificationResult[batchSize];
        for (int i = 0; i < batchSize; i++)
        {
            var perFrameModel = new float[kClasses];
            Array.Copy(modelOut, i * kClasses, perFrameModel, 0, kClasses);
            // Probabilities in model-output order (logits or probabilities per
            // the contract), then remapped to canonical class index order, see
            // the single-frame RunInference above.
            float[] perFrameModelProbs = EnsureProbabilities(perFrameModel, Contract.OutputIsLogits);
            float[] perFrameProbs = RemapModelOutput(perFrameModelProbs, Contract.ModelToClassIndex);

            int argmax = 0;
            float best = perFrameProbs[0];
            for (int k = 1; k < perFrameProbs.Length; k++)
            {
                if (perFrameProbs[k] > best)
                {
                    best = perFrameProbs[k];
                    argmax = k;
                }
            }
            results2[i] = new ClassificationResult
            {
                ClassName = ClassNames.NameOf(argmax),
                Confidence = best,
                AllScores = perFrameProbs,
            };
        }
        return results2;
    }

    // --------------------- preprocessing helpers ---------------------

    /// <summary>
    /// Cover-resize into a portable <see cref="RaldenixImage"/>: scale so the smaller
    /// dimension equals <paramref name="targetSize"/> using Catmull-Rom
    /// interpolation.
    /// </summary>
    /// <remarks>
    /// Delegates to the <see cref="PortableCoverResize"/> kernel.
    /// </remarks>
    internal static RaldenixImage CoverResize(in RaldenixImage source, int targetSize)
        => PortableCoverResize.CatmullRom(source, targetSize);


    /// <summary>
    /// Resize so the smaller dimension reaches (targetSize + margin) preserving
    /// aspect, then centre-crop back to targetSize. With margin == 0 the
    /// crop takes only the long side's surplus.
    /// </summary>
    internal static RaldenixImage Preprocess(in RaldenixImage source, int targetSize, int margin)
    {
        if (margin <= 0)
        {
            return CentreCrop(CoverResize(source, targetSize), targetSize);
        }
        // Resizing to targetSize + margin and then cropping removes margin / 2 pixels from each
        // edge of the short side. For example, 224 + 32 gives 256, which is then cropped to the
        // central 224.
        RaldenixImage resized = CoverResize(source, targetSize + margin);
        return CentreCrop(resized, targetSize);
    }


    /// <summary>
    /// Centre-crop a portable <see cref="RaldenixImage"/> to a square of side
    /// <paramref name="size"/>, picking the window centred on both axes.
    /// </summary>
    internal static RaldenixImage CentreCrop(in RaldenixImage src, int size)
    {
        // The offset splits the surplus evenly between both sides. For example, a width of 240
        // cropped to 224 gives x = 8. The source must be at least size wide and tall, otherwise
        // the row copies go out of bounds.
        int x = (int)Math.Round((src.Width - size) / 2.0);
        int y = (int)Math.Round((src.Height - size) / 2.0);
        // Copy whole rows at a time.
        var cropped = new byte[size * size * 4];
        int srcStride = src.Stride;
        for (int row = 0; row < size; row++)
        {
            // The row offset uses the source stride rather than width * 4, so any row padding in
            // the source is skipped. The destination is packed tightly at size * 4 bytes per row.
            Buffer.BlockCopy(src.Pixels, (y + row) * srcStride + x * 4,
                             cropped, row * size * 4, size * 4);
        }
        return new RaldenixImage(size, size, cropped);
    }


    /// <summary>
    /// Apply the contract's per-channel normalization and lay out the tensor as
    /// NCHW (batch=1, channels=3, height, width). Float32, x in [0, 1] before
    /// normalization.
    ///
    /// Normalization order is (mean, std). Channel order is RGB even though
    /// RaldenixImage stores BGRA, this method swizzles to RGB at read time.
    /// </summary>
    internal static float[] ImageToNchwFloat(in RaldenixImage image, int size, NormalizationSpec norm)
    {
        int planeSize = size * size;
        var data = new float[3 * planeSize];
        float meanR = norm.MeanR;
        float meanG = norm.MeanG;
        float meanB = norm.MeanB;
        float stdR = norm.StdR;
        float stdG = norm.StdG;
        float stdB = norm.StdB;
        int gOffset = planeSize;
        int bOffset = planeSize * 2;
        for (int row = 0; row < size; row++)
        {
            // Read one row span at a time.
            ReadOnlySpan<byte> rowPixels = image.RowSpan(row);
            int idxRowBase = row * size;
            for (int col = 0; col < size; col++)
            {
                int p = col * 4;
                // BGRA byte order in a RaldenixImage; the model expects RGB.
                float rF = rowPixels[p + 2] / 255f;
                float gF = rowPixels[p + 1] / 255f;
                float bF = rowPixels[p] / 255f;
                int idx = idxRowBase + col;
                // A pixel value x becomes (x / 255 - mean) / std. For example, a byte of 255 with
                // mean 0.5 and std 0.5 gives 1.0. The planes are laid out as R, then G, then B,
                // each size * size floats long.
                data[idx] = (rF - meanR) / stdR;
                data[gOffset + idx] = (gF - meanG) / stdG;
                data[bOffset + idx] = (bF - meanB) / stdB;
            }
        }
        return data;
    }


    // ------------------------ output post-processing ------------------------

    /// <summary>
    /// Permute the model's output-ordered vector into canonical class-index
    /// order using the contract's <c>ModelToClassIndex</c>, so everything
    /// downstream consistently uses canonical class order. Entries whose
    /// mapped index is out of range are dropped.
    /// </summary>
    internal static float[] RemapModelOutput(float[] modelOrderProbs, int[] modelToClassIndex)
    {
        // Always six slots in canonical class order; a canonical class that no model output maps
        // to keeps a score of 0. Model outputs beyond the mapping's length are ignored.
        var classProbs = new float[6];
        for (int i = 0; i < modelOrderProbs.Length && i < modelToClassIndex.Length; i++)
        {
            int classIdx = modelToClassIndex[i];
            if (classIdx >= 0 && classIdx < classProbs.Length)
            {
                classProbs[classIdx] = modelOrderProbs[i];
            }
        }
        return classProbs;
    }

    internal static float[] EnsureProbabilities(float[] raw, bool? outputIsLogits)
    {
        if (outputIsLogits == true)
        {
            return Softmax(raw);
        }
        if (outputIsLogits == false)
        {
            return raw; // model already emits probabilities
        }
        // Heuristic: looks probability-shaped?
        float sum = 0f;
        bool inRange = true;
        foreach (float v in raw)
        {
            sum += v;
            if (v < -0.01f || v > 1.01f)
            {
                inRange = false;
            }
        }
        if (inRange && MathF.Abs(sum - 1f) < 0.05f)
        {
            return raw;
        }
        return Softmax(raw);
    }


    internal static float[] Softmax(float[] logits)
    {
        // Subtracting the maximum before MathF.Exp keeps every exponent at or below 0, so large
        // logits cannot overflow to infinity. The largest term is exp(0) = 1, so the sum is at
        // least 1 and never zero. An empty array throws here.
        float max = logits[0];
        foreach (float v in logits)
        {
            if (v > max)
            {
                max = v;
            }
        }
        var exps = new float[logits.Length];
        float sum = 0f;
        for (int i = 0; i < logits.Length; i++)
        {
            exps[i] = MathF.Exp(logits[i] - max);
            sum += exps[i];
        }
        for (int i = 0; i < exps.Length; i++)
        {
            exps[i] /= sum;
        }
        return exps;
    }

    public void Dispose()
    {
        // Dispose is idempotent. Later Classify calls throw ObjectDisposedException because of the
        // _disposed flag.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _session.Dispose();
    }
}

/// <summary>
/// Describes a released model bundle on disk: the <c>.onnx</c> model, its note,
/// checksum, status, release date, architecture, input size and summary.
/// </summary>
public sealed record ReleasedModel(
    string ModelPath,
    string NotePath,
    string Sha256,
    string Status,
    string ReleasedOn,
    string Architecture,
    int? InputSize,
    string Summary)
{
    public string FileName => Path.GetFileName(ModelPath);
    public string Label => FileName + "  ·  " + Summary;
}
