/*
 * Defines the JSON shape of a registry of classes and a plain result type for a classification.
 * Property names are mapped explicitly to camelCase keys. ActiveClasses and FindById read the list
 * in memory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.QC;

namespace SelreRa.Core.Inference;

public sealed class ClassRegistry
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;
    [JsonPropertyName("producedBy")]
    public string? ProducedBy { get; set; }
    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get; set; }
    [JsonPropertyName("classes")]
    public List<ClassDefinition> Classes { get; set; } = new();

    /// <summary>
    /// Keeps only classes in the Active state that carry an Index, sorted ascending by it. An
    /// active class with a null Index is left out, so Indexes 2 and 0 come back in the order 0, 2.
    /// </summary>
    public IEnumerable<ClassDefinition> ActiveClasses()
    {
        return Classes
            .Where(c => c.State == ClassState.Active && c.Index.HasValue)
            .OrderBy(c => c.Index!.Value);
    }

    /// <summary>
    /// The match on Id is exact and case-sensitive. When ids repeat, the first in the list wins;
    /// when none matches, the result is null.
    /// </summary>
    public ClassDefinition? FindById(string id)
    {
        return Classes.FirstOrDefault(c => c.Id == id);
    }
}

public sealed class ClassDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
    [JsonPropertyName("label")]
    public string Label { get; set; } = "";
    /// <summary>
    /// Severity and State are written and read as enum member names rather than numbers.
    /// </summary>
    [JsonPropertyName("severity")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public QcSeverity Severity { get; set; }
    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ClassState State { get; set; }
    [JsonPropertyName("index")]
    public int? Index { get; set; }
    [JsonPropertyName("builtIn")]
    public bool BuiltIn { get; set; }
    [JsonPropertyName("color")]
    public string Color { get; set; } = "#888888";
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
    [JsonPropertyName("addedAt")]
    public string? AddedAt { get; set; }
}

public sealed class ClassificationResult
{
    public string ClassName { get; init; } = "";
    public float Confidence { get; init; }
    public float[] AllScores { get; init; } = Array.Empty<float>();
}
