using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;

namespace SelreRa.Core.Prep;

/// <summary>
/// The record of a released model: what it was made from and who made it.
///
/// Everything but the inputs handed in is read for the lineage in a fixed order: the ONNX
/// file's own key/value metadata → the training run folder's run.json. The training log is
/// the record of which dataset folder was used.
///
/// "not recorded" for a field that isn't kept plainly. A note that reads "not recorded" is
/// doing its job; a guessed one is not - so every reader falls through to NotRecorded.
/// </summary>
public static class ModelReleaseNote
{
    public const string NotRecorded = "not recorded";

    // Keys in the ONNX file's key/value metadata for the lineage fields.
    public const string KeyStartingWeights   = "lineage.starting_weights";
    public const string KeyDatasetFingerprint = "lineage.dataset_fingerprint";
    public const string KeyTrainer           = "lineage.trainer";
    public const string KeyDevice            = "lineage.device";
    public const string KeyPrecision         = "lineage.precision";
    public const string KeyRunId             = "lineage.run_id";
    public const string KeyWeightsLicence    = "licence.weights";

    public static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The record, with its fields in a fixed order.</summary>
    public static Dictionary<string, object?> Build(ModelReleaseInputs i)
    {
        var lineage = i.Lineage;

        // Dictionary keeps insertion order while nothing is removed, so the JSON fields come out
        // in exactly this order.
        var note = new Dictionary<string, object?>
        {
            ["file"] = i.FileName,
            ["sha256"] = i.Sha256,
            ["status"] = "released",
            ["releasedOn"] = i.ReleasedOn,
            ["architecture"] = i.Architecture,
            ["inputSize"] = i.InputSize,
            ["classes"] = i.Classes,
            ["trainedOn"] = "This Mac, SelreRa Lab (run " + i.RunName + "), dataset " + i.TrainedFromDataset,
            ["startingWeights"] = i.StartingWeightsLabel,
            ["source"] = i.SourcePath,
            ["heldOutTestSet"] = i.HeldOutTestSet,
            ["recall"] = i.Recall,
            ["lineage"] = new Dictionary<string, object?>
            {
                ["startingWeights"] = lineage.StartingWeights,
                ["datasetFingerprint"] = lineage.DatasetFingerprint,
                ["trainer"] = lineage.Trainer,
                ["device"] = lineage.Device,
                ["precision"] = lineage.Precision,
                ["runId"] = lineage.RunId,
                ["sources"] = lineage.Sources,
            },
            ["weightsLicence"] = lineage.WeightsLicence,
            ["notes"] = "",
        };

        return note;
    }

    /// <summary>The record as indented JSON.</summary>
    public static string ToJson(Dictionary<string, object?> note) => JsonSerializer.Serialize(note, JsonOptions);

    /// <summary>
    /// The root folder the training dataset lives in, recorded in the run's log. run.json says
    /// which images (a fingerprint), but the fingerprint does not say where they were.
    /// </summary>
    public static string ReadDatasetPathFromLog(string runFolder)
    {
        // Any I/O failure gives NotRecorded, never an exception, in keeping with the fall-through
        // rule.
        try
        {
            var log = Path.Combine(runFolder, "training-log.txt");
            if (!File.Exists(log)) return NotRecorded;

            // Only the first 40 lines are searched, and the first "dataset path:" line wins. The
            // match is ordinal and case-sensitive, with no leading spaces allowed.
            foreach (var line in File.ReadLines(log).Take(40))
            {
                if (!line.StartsWith("dataset path:", StringComparison.Ordinal)) continue;

                var path = line["dataset path:".Length..].Trim();
                // A label with nothing after it counts as not recorded, never as an empty path.
                return path.Length > 0 ? path : NotRecorded;
            }
        }
        catch
        {
            // fall through to NotRecorded
        }

        return NotRecorded;
    }

    /// <summary>Pull the lineage out of the metadata baked into the ONNX and the run it came from.</summary>
    public static ModelLineage ReadLineage(IReadOnlyDictionary<string, string>? onnxMeta, string runFolder)
    {
        // Disposed when ReadLineage returns; every Resolve call runs before then, so the
        // JsonElements the readers use stay valid.
        using var runDoc = ReadRunJson(runFolder);

        var sources = new Dictionary<string, string>(StringComparer.Ordinal);

        // Each field is taken from the first source holding a non-blank value, and sources[field]
        // records which one won, so the map always ends up with exactly one entry for each field
        // resolved below.
        string Resolve(string field, string onnxKey, Func<JsonElement, string?> fromRun)
        {
            if (onnxMeta is not null
                && onnxMeta.TryGetValue(onnxKey, out var fromFile)
                && !string.IsNullOrWhiteSpace(fromFile))
            {
                sources[field] = "onnx";
                return fromFile.Trim();
            }

            if (runDoc is not null)
            {
                string? fromJson = null;
                // A reader that throws on an unexpected shape counts the same as one that returns
                // null, so the field falls through to NotRecorded.
                try { fromJson = fromRun(runDoc.RootElement); } catch { }
                if (!string.IsNullOrWhiteSpace(fromJson))
                {
                    sources[field] = "run.json";
                    return fromJson.Trim();
                }
            }

            sources[field] = "none";
            return NotRecorded;
        }

        return new ModelLineage(
            Resolve("startingWeights", KeyStartingWeights, root => StartingWeightsFromRun(root)),
            Resolve("datasetFingerprint", KeyDatasetFingerprint, root => DatasetFromRun(root)),
            Resolve("trainer", KeyTrainer, root => TrainerFromRun(root)),
            Resolve("device", KeyDevice, root => Str(root, "device")),
            Resolve("precision", KeyPrecision, root => Str(root, "precision")),
            Resolve("runId", KeyRunId, root => Str(root, "run_id")),
            Resolve("weightsLicence", KeyWeightsLicence,
                root =>
                {
                    if (Obj(root, "starting_weights") is not { } starting) return null;
                    // Both spellings of the key are accepted; "licence" is tried first and wins
                    // when both are present.
                    return Str(starting, "licence") ?? Str(starting, "license");
                }),
            sources);
    }

    /// <summary>
    /// The ONNX file's own key/value metadata, name → value. Null, with the reason in problem,
    /// if the file cannot be opened.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? ReadOnnxMetadata(string onnxPath, out string? problem)
    {
        problem = null;

        try
        {
            using var session = new InferenceSession(onnxPath);
            // The map is copied before the session is disposed, so the result does not depend on
            // the session.
            return new Dictionary<string, string>(session.ModelMetadata.CustomMetadataMap, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            // Only the message is kept. The caller decides whether a null result means falling
            // back to run.json alone.
            problem = ex.Message;
            return null;
        }
    }

    private static JsonDocument? ReadRunJson(string runFolder)
    {
        // A blank run folder means there is no run.json. The metadata, if any, is still used.
        if (string.IsNullOrWhiteSpace(runFolder)) return null;

        var path = Path.Combine(runFolder, "run.json");
        if (!File.Exists(path)) return null;

        try
        {
            var doc = JsonDocument.Parse(File.ReadAllText(path));
            // A document whose root isn't an object is disposed here, because the caller only ever
            // disposes a document it gets back.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                return null;
            }
            return doc;
        }
        catch
        {
            return null;
        }
    }

    private static string? Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static JsonElement? Obj(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.Object
            ? v
            : null;

    private static string? Num(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.Number
            ? v.GetRawText()
            : null;

    private static string? StartingWeightsFromRun(JsonElement r)
    {
        if (Obj(r, "starting_weights") is not { } w) return null;

        var name = Str(w, "name");
        var sha = Str(w, "sha256");

        if (name is null && sha is null) return null;
        // With a hash present the value reads "name@sha", or "weights@sha" when the name is
        // missing; with only a name, the bare name is used.
        return sha is null ? name : (name ?? "weights") + "@" + sha;
    }

    private static string? DatasetFromRun(JsonElement r)
    {
        if (Obj(r, "dataset") is not { } d) return null;

        var fingerprint = Str(d, "fingerprint");
        var count = Num(d, "images");
        // A count is never shown without a fingerprint. For example, fingerprint "abc" with 1200
        // images reads "abc (1200 images)".
        if (fingerprint is null) return null;

        return count is null ? fingerprint : $"{fingerprint} ({count} images)";
    }

    private static string? TrainerFromRun(JsonElement r)
    {
        if (Obj(r, "trainer") is not { } t) return null;

        var parts = new List<string>();
        var torch = Str(t, "torch");
        if (torch != null) parts.Add("torch " + torch);
        var timm = Str(t, "timm");
        if (timm != null) parts.Add("timm " + timm);
        var python = Str(t, "python");
        if (python != null) parts.Add("python " + python);
        var commit = Str(t, "scripts_commit");
        if (commit != null) parts.Add("scripts commit " + commit);

        // Versions appear in a fixed order (torch, timm, python, scripts commit), joined with ",
        // ". If none of them is present, the result is null, not an empty string.
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }
}
