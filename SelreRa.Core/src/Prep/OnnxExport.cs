/*
 * Turns the JSON printed by a Python probe script into a LabEnvironment record of tool versions,
 * GPU flags and missing packages, and renders it as one header line. Empty output, output that is
 * not JSON and JSON that is not an object all give an Unavailable record carrying a problem
 * message instead of throwing. Fields the script leaves out or gives with the wrong JSON type
 * simply read as null or false. The export result record only carries the outcome and is not used
 * by the parsing code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SelreRa.Core.Prep
{
    /// <summary>The outcome of exporting a model to ONNX.</summary>
    public record PrepOnnxExportResult(
        bool Ok,
        string? OnnxPath,
        int? ExitCode,
        string? Error);

    /// <summary>What the same Python environment that runs the labs can do about GPUs.</summary>
    public sealed record LabEnvironment(
        bool ScriptFound,
        bool Ok,
        string? Problem,
        string? PythonVersion,
        string? Executable,
        string? Torch,
        string? Timm,
        string? Ultralytics,
        string? Onnx,
        bool Mps,
        bool Cuda,
        string? RecommendedDevice,
        IReadOnlyList<string> Missing,
        string? Platform)
    {
        /// <summary>A state in which the environment cannot be probed.</summary>
        public static LabEnvironment Unavailable(bool scriptFound, string? problem) =>
            new(scriptFound, false, problem, null, null, null, null, null, null,
                false, false, null, Array.Empty<string>(), null);

        /// <summary>Decodes what ``scripts/probe_env.py`` printed.</summary>
        public static LabEnvironment Parse(string? json)
        {
            // The script did run, so ScriptFound stays true even though nothing could be read.
            if (string.IsNullOrWhiteSpace(json))
                return Unavailable(true, "probe_env.py printed nothing.");

            try
            {
                // JsonDocument.Parse throws JsonException on malformed text, which the catch below
                // turns into an Unavailable record.
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return Unavailable(true, "probe_env.py did not print a JSON object.");

                var mps = false;
                var cuda = false;
                string? recommended = null;
                // The device block is optional: if it is absent or not an object, both GPU flags
                // stay false and no device is recommended.
                if (root.TryGetProperty("device", out var device)
                    && device.ValueKind == JsonValueKind.Object)
                {
                    mps = Flag(device, "mps");
                    cuda = Flag(device, "cuda");
                    recommended = StringOrNull(device, "recommended");
                }

                var missing = new List<string>();
                if (root.TryGetProperty("missing", out var list)
                    && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (var name in list.EnumerateArray())
                    {
                        // Non-string and empty entries are dropped, so ["torch", "", 3] yields
                        // just ["torch"].
                        if (name.ValueKind == JsonValueKind.String
                            && name.GetString() is { Length: > 0 } text)
                            missing.Add(text);
                    }
                }

                // Ok is true here even when packages are missing; callers must look at Missing and
                // the version fields.
                return new LabEnvironment(
                    ScriptFound: true,
                    Ok: true,
                    Problem: null,
                    PythonVersion: StringOrNull(root, "python"),
                    Executable: StringOrNull(root, "executable"),
                    Torch: StringOrNull(root, "torch"),
                    Timm: StringOrNull(root, "timm"),
                    Ultralytics: StringOrNull(root, "ultralytics"),
                    Onnx: StringOrNull(root, "onnx"),
                    Mps: mps,
                    Cuda: cuda,
                    RecommendedDevice: recommended,
                    Missing: missing,
                    Platform: StringOrNull(root, "platform"));
            }
            catch (JsonException error)
            {
                return Unavailable(true, $"probe_env.py printed text that is not JSON: {error.Message}");
            }
        }

        /// <summary>One line describing what the environment offers, for the header.</summary>
        public string Summary()
        {
            // A failed probe shows only its problem text, or a fixed default when the problem is
            // null.
            if (!Ok)
                return Problem ?? "The Python environment was not probed.";

            var facts = new List<string>();
            if (PythonVersion is not null) facts.Add($"Python {PythonVersion}");
            // Torch and timm are always mentioned, as a version or as missing, while other
            // packages are left out of the line.
            facts.Add(Torch is null ? "torch missing" : $"torch {Torch}");
            facts.Add(Timm is null ? "timm missing" : $"timm {Timm}");
            // MPS is tested first, so if both flags are true the line says only "MPS available".
            facts.Add(Mps ? "MPS available" : Cuda ? "CUDA available" : "no GPU backend");
            if (RecommendedDevice is not null) facts.Add($"recommended device {RecommendedDevice}");
            return string.Join(", ", facts);
        }

        /// <summary>
        /// A key holding null, a number or an object reads the same as an absent key, so "torch":
        /// null later shows as "torch missing".
        /// </summary>
        internal static string? StringOrNull(JsonElement element, string key) =>
            element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        /// <summary>
        /// Only a JSON true literal counts; the string "true" or the number 1 gives false.
        /// </summary>
        internal static bool Flag(JsonElement element, string key) =>
            element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
    }
}
