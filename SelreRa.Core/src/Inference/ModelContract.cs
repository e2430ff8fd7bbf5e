using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SelreRa.Core.Common;

namespace SelreRa.Core.Inference;

/// <summary>
/// Resolved preprocessing contract for an ONNX classifier.
///
/// Decouples the live radar path from trainer defaults by binding every
/// session-load constant (input size, normalization, class-index mapping,
/// logits-vs-probabilities hint) to actual ONNX metadata emitted by the
/// trainer.
///
/// When a model lacks the new metadata, the contract falls back to the
/// v6 grace defaults so existing .onnx files continue to work without
/// silent topology changes.
/// </summary>
public sealed record ModelContract
{
    public int InputSize { get; init; } = 640;
    public NormalizationSpec Normalization { get; init; } = NormalizationSpec.Scale255;

    /// <summary>
    /// Class names in the order the model emits logits, e.g.
    /// ["artifact","countdown_slate","normal","offline_slug","test_signal"] for
    /// a v6-style alphabetical model loaded against the canonical
    /// ["countdown_slate","test_signal","offline_slug","artifact","normal"]
    /// ClassNames.All list.
    /// </summary>
    public string[] ModelClassNames { get; init; } = [];

    /// <summary>
    /// Mapping from a model's logit index (i) to the ClassNames.All index that
    /// downstream QC code expects. <c>modelToClassIndex[i] = ClassNames.IndexOf(ModelClassNames[i])</c>.
    /// </summary>
    public int[] ModelToClassIndex { get; init; } = [];

    /// <summary>
    /// True when the trainer's output activation was Identity (logits).
    /// False when it was Softmax (already a probability vector). null when
    /// the model predates the trainer's metadata writer; the runtime must
    /// auto-detect in that case.
    /// </summary>
    public bool? OutputIsLogits { get; init; }

    /// <summary>
    /// preprocessing_version.md `architecture` -- "customcnn",
    /// "yolov8-cls-v11", "efficientnet_b0", etc. The runtime needs this to
    /// decide whether the +32 px resize margin applies.
    /// </summary>
    public string Architecture { get; init; } = "unknown";

    /// <summary>
    /// preprocessing_version.md `resize_margin_px` -- the +32 px
    /// resize margin YOLO-cls trainers apply before square-crop and
    /// inference. Always 0 for non-YOLO
    /// architectures.
    ///
    /// When metadata lacks the resize_margin field but the architecture is
    /// YOLO-cls, the runtime falls back to 32 px so the +32 px margin
    /// remains in effect even before the trainer is rebuilt against this
    /// contract. The fallback is documented in
    /// preprocessing_version.md.
    /// </summary>
    public int ResizeMargin { get; init; } = 0;

    /// <summary>
    /// Architecture-driven default for ResizeMargin when the metadata field
    /// is absent. Mirrors src/train_nexus_brain.py:CustomCNN._get_eval_resize_size.
    /// </summary>
    public static int DefaultResizeMargin(string architecture) =>
        !string.IsNullOrEmpty(architecture)
            && !architecture.StartsWith("yolo", StringComparison.OrdinalIgnoreCase)
            && !architecture.Equals("unknown", StringComparison.Ordinal)
                ? 0
                : 32;

    /// <summary>
    /// v6 alphabetical-to-canonical index mapping. Index i holds the
    /// ClassNames.All index of v6 logit i.
    /// </summary>
    public static readonly int[] V6AlphaToCanonical = [3, 0, 4, 2, 1];

    /// <summary>
    /// Default contract matching the trainer defaults that produced every
    /// .onnx in the field before this contract. ClassNames ordering is the canonical
    /// alphabetical order ["artifact","countdown_slate","normal","offline_slug","test_signal"]
    /// that the v6 trainer emitted (use_class_weights = False but the dataset
    /// directory walk preserved that order downstream of ImageFolder).
    /// </summary>
    public static readonly ModelContract V6GraceDefaults = new()
    {
        InputSize         = 640,
        Normalization     = NormalizationSpec.Scale255,
        ModelClassNames   = ["artifact", "countdown_slate", "normal", "offline_slug", "test_signal"],
        ModelToClassIndex = V6AlphaToCanonical,
        OutputIsLogits    = null,  // legacy models can't be trusted; auto-detect
        Architecture      = "yolov8-cls-legacy",  // grace defaults assume old YOLO-cls
    };

    /// <summary>
    /// Resolve the contract from ONNX custom metadata. Inputs must be the
    /// dictionary returned by InferenceSession.ModelMetadata.CustomMetadataMap.
    ///
    /// When the metadata is absent, returns V6GraceDefaults.
    /// When the schema version is unrecognized, fails fast with a clear error.
    /// </summary>
    public static ModelContract ResolveFromMetadata(
        IReadOnlyDictionary<string, string> meta,
        Action<string>? warn = null)
    {
        if (!meta.TryGetValue("preprocessing.schema", out var schemaRaw))
        {
            // Pre-contract model: silent default would be the v6 footgun the
            // contract was designed to eliminate. Surface it once at load.
            warn?.Invoke(
                "[OnnxClassifier] No preprocessing.schema in ONNX metadata. " +
                "Assuming v6 YOLOv8 defaults (scale255, 640px, alphabetical " +
                "class order). Re-train or re-export with the current " +
                "trainer to adopt the I-31 contract.");
            return V6GraceDefaults;
        }

        // Fail-fast on unfamiliar schema versions: better to reject the model
        // than guess at semantics.
        if (schemaRaw != "1" && schemaRaw != "2")
        {
            throw new InvalidOperationException(
                $"[OnnxClassifier] Unsupported preprocessing schema version '{schemaRaw}'. " +
                $"This build of SelreRa.Core only understands schema versions 1 and 2. " +
                $"Update the Raldenix.NET assemblies to match the trainer version.");
        }

        if (!meta.TryGetValue("preprocessing.input_size", out var sizeRaw)
            || !int.TryParse(sizeRaw, out var size)
            || size <= 0)
        {
            // Schema present but required field is missing/corrupt: warn and
            // fall back to the v6 defaults.
            warn?.Invoke(
                $"[OnnxClassifier] Invalid preprocessing.input_size='{sizeRaw}'. " +
                "Falling back to V6 defaults.");
            return V6GraceDefaults;
        }

        meta.TryGetValue("preprocessing.normalization", out var normTag);
        normTag ??= "scale255";
        if (normTag != "scale255" && normTag != "imagenet")
        {
            warn?.Invoke($"[OnnxClassifier] Unknown normalization tag '{normTag}'. Defaulting to scale255.");
            normTag = "scale255";
        }
        var norm = NormalizationSpec.FromTag(normTag);

        // Class list -> model-index -> ClassNames.All index map.
        meta.TryGetValue("preprocessing.class_names", out var namesRaw);
        var modelNames = string.IsNullOrWhiteSpace(namesRaw)
            ? V6GraceDefaults.ModelClassNames
            : namesRaw.Split(',', StringSplitOptions.TrimEntries);

        // Validate that every model class name is a known canonical class; this
        // catches a corrupted model that declares a name we can't map.
        foreach (var cn in modelNames)
        {
            if (ClassNames.IndexOf(cn) < 0)
            {
                warn?.Invoke(
                    $"[OnnxClassifier] Model class name '{cn}' is not in ClassNames.All. " +
                    "This model may have been trained with a different class set.");
            }
        }

        var mapping = modelNames
            .Select(cn =>
            {
                var idx = ClassNames.IndexOf(cn);
                return idx < 0 ? 0 : idx;  // 0 = countdown_slate as a safe-ish fallback
            })
            .ToArray();

        // Output activation marker.
        bool? isLogits = null;
        if (meta.TryGetValue("preprocessing.output_is_logits", out var logitsRaw))
        {
            if (logitsRaw.Equals("true", StringComparison.OrdinalIgnoreCase))  isLogits = true;
            if (logitsRaw.Equals("false", StringComparison.OrdinalIgnoreCase)) isLogits = false;
        }

        // Architecture and resize margin.
        meta.TryGetValue("preprocessing.architecture", out var architecture);
        architecture ??= "unknown";
        var resizeMargin = DefaultResizeMargin(architecture);
        if (meta.TryGetValue("preprocessing.resize_margin", out var marginRaw))
        {
            // InvariantCulture avoids locale-driven misparses (e.g. "1,024").
            if (int.TryParse(marginRaw, NumberStyles.None, CultureInfo.InvariantCulture, out var m) && m <= size)
            {
                resizeMargin = m;
            }
            else
            {
                warn?.Invoke(
                    $"[OnnxClassifier] Invalid preprocessing.resize_margin='{marginRaw}'. " +
                    $"Using {resizeMargin} for '{architecture}'.");
            }
        }

        return new ModelContract
        {
            InputSize         = size,
            Normalization     = norm,
            ModelClassNames   = modelNames,
            ModelToClassIndex = mapping,
            OutputIsLogits    = isLogits,
            Architecture      = architecture,
            ResizeMargin      = resizeMargin,
        };
    }
}

/// <summary>
/// Normalization recipe applied to each [0,1] RGB tensor before inference.
/// </summary>
public sealed record NormalizationSpec(
    float MeanR, float MeanG, float MeanB,
    float StdR,  float StdG,  float StdB)
{
    /// <summary>Ultralytics default. (x - 0) / 1 per channel = identity.</summary>
    public static readonly NormalizationSpec Scale255 = new(0f, 0f, 0f, 1f, 1f, 1f);

    /// <summary>Standard timm/torchvision ImageNet recipe (CustomCNN backbones).</summary>
    public static readonly NormalizationSpec ImageNet =
        new(0.485f, 0.456f, 0.406f, 0.229f, 0.224f, 0.225f);

    public static NormalizationSpec FromTag(string tag) => tag switch
    {
        "imagenet" => ImageNet,
        "scale255" => Scale255,
        _          => Scale255,
    };
}
