using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SelreRa.Core.QC;
using Microsoft.ML.OnnxRuntime;

namespace SelreRa.Core.Inference;

/// <summary>
/// Reads the authoritative class registry from an ONNX model file's
/// custom metadata. The registry is stored under the key <see cref="OnnxRegistryKey"/>
/// ("raldenix_class_registry") as a JSON string produced by Python's ClassRegistry.to_json().
/// </summary>
/// <remarks>
/// <para>
/// Usage in <c>OnnxClassifier</c>: pass <c>customMetadata</c> from
/// <c>_session.ModelMetadata.CustomMetadataMap</c> and register the returned
/// <see cref="ClassRegistry"/> in <see cref="RetentionDefaults.Instance"/>.
/// </para>
/// <para>
/// When the key is absent (legacy model), the reader falls back to the canonical
/// <see cref="DefaultRegistry"/> -- the same five-class set used in v6.
/// </para>
/// </remarks>
public static class ClassRegistryReader
{
    /// <summary>ONNX custom metadata key under which the registry JSON is stored.</summary>
    public const string OnnxRegistryKey = "raldenix_class_registry";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true) },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { UseSnakeCaseClassState }
        }
    };

    private static void UseSnakeCaseClassState(JsonTypeInfo typeInfo)
    {
        foreach (var property in typeInfo.Properties)
        {
            if (property.PropertyType == typeof(ClassState))
            {
                property.CustomConverter = new JsonStringEnumConverter<ClassState>(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true);
            }
        }
    }

    /// <summary>
    /// Canonical fallback registry -- the five active classes matching ClassNames.All,
    /// plus one built-in class pending training.
    /// Severity values match RetentionPolicy.GetDefaultSeverity() so that blocking
    /// predicates produce identical results whether or not a .onnx registry is present.
    /// </summary>
    public static readonly ClassRegistry DefaultRegistry = new()
    {
        Version    = 1,
        ProducedBy = "raldenix-shared-defaults",
        Classes    = new List<ClassDefinition>
        {
            new()
            {
                Id       = "countdown_slate",
                Label    = "Countdown Slate",
                Color    = "#E74C3C",
                Severity = QcSeverity.Warning,   // RetentionPolicy.CountdownSlate = Warning
                State    = ClassState.Active,
                Index    = 0,
                BuiltIn  = true,
            },
            new()
            {
                Id       = "test_signal",
                Label    = "Test Signal",
                Color    = "#3498DB",
                Severity = QcSeverity.Error,     // RetentionPolicy.TestSignal = Error
                State    = ClassState.Active,
                Index    = 1,
                BuiltIn  = true,
            },
            new()
            {
                Id       = "offline_slug",
                Label    = "Offline / Slug",
                Color    = "#E67E22",
                Severity = QcSeverity.Critical,  // RetentionPolicy.Offline = Critical, Slug = Critical
                State    = ClassState.Active,
                Index    = 2,
                BuiltIn  = true,
            },
            new()
            {
                Id       = "artifact",
                Label    = "Video Artifact",
                Color    = "#F39C12",
                Severity = QcSeverity.Warning,   // RetentionPolicy.ElaArtifact = Warning
                State    = ClassState.Active,
                Index    = 3,
                BuiltIn  = true,
            },
            new()
            {
                Id       = "normal",
                Label    = "Normal Content",
                Color    = "#95A5A6",
                Severity = QcSeverity.Ok,        // RetentionPolicy.Normal = Ok
                State    = ClassState.Active,
                Index    = 4,
                BuiltIn  = true,
            },
            new()
            {
                Id       = "show_slate",
                Label    = "Show Slate",
                Color    = "#06b6d4",
                Severity = QcSeverity.Info,      // default for PendingTrain classes
                State    = ClassState.PendingTrain,
                Index    = null,                 // no index until trained
                BuiltIn  = true,
            },
        },
    };

    /// <summary>
    /// Reads the class registry from ONNX model custom metadata.
    /// If the metadata key is absent or the JSON is malformed, returns
    /// <see cref="DefaultRegistry"/> and optionally invokes <paramref name="warn"/>.
    /// </summary>
    /// <param name="customMetadata">The dictionary from <c>OnnxModelMetadata.CustomMetadataMap</c>.</param>
    /// <param name="warn">
    /// Optional warning sink. Called with a human-readable message when falling back to
    /// <see cref="DefaultRegistry"/> (key absent or JSON parse failure).
    /// </param>
    /// <returns>A non-null <see cref="ClassRegistry"/>.</returns>
    public static ClassRegistry FromOnnxMetadata(
        IReadOnlyDictionary<string, string> customMetadata,
        Action<string>? warn = null)
    {
        if (!customMetadata.TryGetValue(OnnxRegistryKey, out var json) || string.IsNullOrWhiteSpace(json))
        {
            return DefaultRegistry;
        }

        return ParseJson(json, warn);
    }

    /// <summary>
    /// Parses a registry from a raw JSON string. Returns <see cref="DefaultRegistry"/>
    /// on any error and invokes <paramref name="warn"/> with a description.
    /// </summary>
    public static ClassRegistry ParseJson(string json, Action<string>? warn = null)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return DefaultRegistry;
        }

        try
        {
            var registry = JsonSerializer.Deserialize<ClassRegistry>(json, JsonOptions);
            if (registry?.Classes is null || registry.Classes.Count == 0)
            {
                warn?.Invoke("[ClassRegistryReader] Parsed registry has no classes -- using defaults.");
                return DefaultRegistry;
            }
            return registry;
        }
        catch (Exception ex)
        {
            warn?.Invoke($"[ClassRegistryReader] Failed to parse registry JSON: {ex.Message} -- using defaults.");
            return DefaultRegistry;
        }
    }

    /// <summary>
    /// Opens an ONNX model file and reads the registry from its custom metadata.
    /// This is a convenience wrapper around <see cref="FromOnnxMetadata"/> that handles
    /// session lifecycle so callers do not need to manage an InferenceSession.
    /// </summary>
    /// <param name="modelPath">Absolute or relative path to the <c>.onnx</c> file.</param>
    /// <param name="warn">Optional warning sink forwarded to <see cref="FromOnnxMetadata"/>.</param>
    /// <returns>
    /// The parsed registry, or <see langword="null"/> if the ONNX session could not be opened.
    /// Returns <see cref="DefaultRegistry"/> if the file opens but lacks registry metadata
    /// (backward-compatible).
    /// </returns>
    public static ClassRegistry? ReadFromOnnxFile(string modelPath, Action<string>? warn = null)
    {
        if (string.IsNullOrWhiteSpace(modelPath) || !System.IO.File.Exists(modelPath))
        {
            warn?.Invoke($"[ClassRegistryReader] ReadFromOnnxFile: file not found '{modelPath}'.");
            return null;
        }

        try
        {
            using var session = new InferenceSession(modelPath);
            return FromOnnxMetadata(session.ModelMetadata.CustomMetadataMap, warn);
        }
        catch (Exception ex)
        {
            warn?.Invoke($"[ClassRegistryReader] ReadFromOnnxFile failed for '{modelPath}': {ex.Message}");
            return null;
        }
    }
}
