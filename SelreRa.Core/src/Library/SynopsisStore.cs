/*
 * Describes a library folder's descriptor as JSON with fixed property names, written indented and
 * read back leniently. The file also declares a library exception and a record of flags and counts
 * from opening a library.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreRa.Core.Library;

public sealed record LibraryInfo(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("formatVersion")] int FormatVersion,
    [property: JsonPropertyName("projectId")] Guid ProjectId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("createdUtc")] string CreatedUtc)
{
    /// <summary>
    /// One shared options instance serves every ToJson call; WriteIndented only affects writing.
    /// </summary>
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    public string ToJson() => JsonSerializer.Serialize(this, Opts);

    /// <summary>Tolerant parse for folder discovery: accepts only a
    /// "fplibrary" descriptor with a name and creation time.</summary>
    public static LibraryInfo? TryParse(string json)
    {
        try
        {
            var info = JsonSerializer.Deserialize<LibraryInfo>(json);
            // System.Text.Json leaves missing properties null even for non-nullable strings, so
            // {"format":"fplibrary","name":"A"} without createdUtc is rejected; the text null
            // deserializes to null and is rejected too.
            return info is not null && info.Format == "fplibrary"
                && info.Name is not null && info.CreatedUtc is not null ? info : null;
        }
        catch (JsonException) { return null; }
    }
}

public sealed class LibraryException : Exception
{
    public LibraryException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed record LibraryOpenReport(
    bool Created,
    bool ReadOnly,
    string? ReadOnlyReason,
    bool RecoveredFromUncleanShutdown,
    bool RestoredFromBackup,
    int WorkItemsReset,
    int MigrationsApplied,
    int FromVersion,
    int ToVersion,
    string? PreMigrateBackup,
    int JournalLinesAdded);
