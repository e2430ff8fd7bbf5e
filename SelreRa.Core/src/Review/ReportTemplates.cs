using System.Text.Json;
using SelreRa.Core.DCP;

namespace SelreRa.Core.Review;

/// <summary>A named report customisation: the sections left out, the cover sheet and its addressee.</summary>
public sealed class ReportTemplate
{
    public string Name { get; set; } = "";
    public List<ReportSection> OmitSections { get; set; } = [];
    public bool Cover { get; set; }
    public string ToName { get; set; } = "";
    public string ToCompany { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class ReportTemplateSet
{
    public List<ReportTemplate> Templates { get; set; } = [];

    /// <summary>Save or replace a template by name (case ignored). Returns the refusal, or null.</summary>
    public string? Save(string name, IEnumerable<ReportSection> omit, bool cover, string toName, string toCompany, string message)
    {
        // The name is trimmed first, so " Dailies " and "dailies" replace the same template.
        name = (name ?? "").Trim();
        if (name.Length == 0) return "A template needs a name.";
        // Remove then Add, so a replaced template moves to the end of the list.
        Remove(name);
        Templates.Add(new ReportTemplate
        {
            Name = name, OmitSections = [.. (omit ?? []).Distinct()], Cover = cover,
            ToName = (toName ?? "").Trim(), ToCompany = (toCompany ?? "").Trim(), Message = message ?? "",
        });
        return null;
    }

    /// <summary>
    /// True when at least one template matched, ignoring case and surrounding spaces.
    /// </summary>
    public bool Remove(string name)
        => Templates.RemoveAll(t => string.Equals(t.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) > 0;
}

/// <summary>Keeps the report templates in report-templates.json in the app's data folder.</summary>
public sealed class ReportTemplateStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;

    public ReportTemplateStore(string directory) => _path = Path.Combine(directory, "report-templates.json");

    public ReportTemplateSet Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or one holding JSON null, loads as an empty
            // set. The next Save then overwrites that file.
            if (File.Exists(_path) && JsonSerializer.Deserialize<ReportTemplateSet>(File.ReadAllText(_path), Json) is { } s)
                return s;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        return new ReportTemplateSet();
    }

    public void Save(ReportTemplateSet set)
    {
        // Save does not catch write errors; they reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(set, Json));
    }
}
