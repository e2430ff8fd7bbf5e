/*
 * Resolves explanatory guidance for validation findings from four JSON resources that Initialize
 * loads once into static fields shared by every lookup. GetCheckGuidance, GetImpactMeta and
 * Build-based paths call EnsureInitialized and throw until Initialize has run, while
 * ImpactKeyOrEmpty and IsNote return "" or false instead. A lookup tries false-positive regexes on
 * the description, then the exact check name, then the longest matching name prefix, then a fixed
 * fallback. Build turns the chosen entry's impact key into a PlaybackImpact and attaches that
 * impact's label, color and summary. The remaining helpers classify Info findings as notes and
 * reduce a set of findings to one tone.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelreRa.Core.DCP;

/// <summary>
/// One guidance entry as stored in the JSON; Impact is a key string that Build converts with
/// PlaybackImpactHelper.FromKey.
/// </summary>
internal sealed record JsonCheckGuidance(
    [property: System.Text.Json.Serialization.JsonPropertyName("impact")] string Impact,
    [property: System.Text.Json.Serialization.JsonPropertyName("meaning")] string Meaning,
    [property: System.Text.Json.Serialization.JsonPropertyName("action")] string Action);

/// <summary>
/// A prefix rule; a check name that starts with Prefix (ordinal, case-sensitive) can take this
/// Guidance when no exact name entry exists.
/// </summary>
internal sealed record JsonPrefixGuidance(
    [property: System.Text.Json.Serialization.JsonPropertyName("prefix")] string Prefix,
    [property: System.Text.Json.Serialization.JsonPropertyName("guidance")] JsonCheckGuidance Guidance);

/// <summary>
/// Pattern is compiled with IgnoreCase in Initialize and tested against a finding's description,
/// not its check name.
/// </summary>
internal sealed record JsonFalsePositivePattern(
    [property: System.Text.Json.Serialization.JsonPropertyName("pattern")] string Pattern,
    [property: System.Text.Json.Serialization.JsonPropertyName("flags")] string Flags,
    [property: System.Text.Json.Serialization.JsonPropertyName("guidance")] JsonCheckGuidance Guidance);

/// <summary>
/// Entries are keyed by the string PlaybackImpactHelper.ToKey produces; Summary is returned as the
/// Description element of GetImpactMeta.
/// </summary>
internal sealed record JsonImpactMeta(
    [property: System.Text.Json.Serialization.JsonPropertyName("label")] string Label,
    [property: System.Text.Json.Serialization.JsonPropertyName("color")] string Color,
    [property: System.Text.Json.Serialization.JsonPropertyName("icon")] string Icon,
    [property: System.Text.Json.Serialization.JsonPropertyName("summary")] string Summary);

/// <summary>
/// Loads guidance_by_check.json, guidance_by_prefix.json, false_positive_patterns.json, and impact_meta.json from the host
/// assembly that embeds them as resources.
/// </summary>
public static class GuidanceService
{
    /// <summary>
    /// Used when no pattern, check name or prefix matches; its impact key goes through FromKey and
    /// GetImpactMeta like any loaded entry.
    /// </summary>
    private static readonly JsonCheckGuidance Fallback = new(
        Impact: "best-practice",
        Meaning: "A compliance issue was detected during validation.",
        Action: "Review the error description and consult the DCI specification or your mastering facility for guidance.");

    /// <summary>
    /// All four fields stay null until Initialize runs; EnsureInitialized treats any null one as
    /// not initialized.
    /// </summary>
    private static Dictionary<string, JsonCheckGuidance>? _byCheck;
    private static List<JsonPrefixGuidance>? _byPrefix;
    /// <summary>
    /// Patterns are compiled once, kept in resource order, and the first match wins.
    /// </summary>
    private static List<(Regex Regex, JsonCheckGuidance Guidance)>? _falsePositives;
    private static Dictionary<string, JsonImpactMeta>? _impactMeta;

    /// <summary>Call during app startup with the assembly that embeds the guidance_*.json resources.</summary>
    public static void Initialize(Assembly resourceAssembly)
    {
        // Case-insensitive binding lets JSON property names that differ only in case from the
        // JsonPropertyName attributes still fill the records.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // Load returns default for a missing or unreadable resource, so each field falls back to
        // an empty collection and initialization still completes.
        _byCheck = Load<Dictionary<string, JsonCheckGuidance>>(resourceAssembly,
            "Raldenix.DCP.App.Resources.guidance_by_check.json", opts)
                   ?? new Dictionary<string, JsonCheckGuidance>(StringComparer.Ordinal);

        _byPrefix = Load<List<JsonPrefixGuidance>>(resourceAssembly,
            "Raldenix.DCP.App.Resources.guidance_by_prefix.json", opts)
                    ?? new List<JsonPrefixGuidance>();

        var fpList = Load<List<JsonFalsePositivePattern>>(resourceAssembly,
            "Raldenix.DCP.App.Resources.false_positive_patterns.json", opts)
                     ?? new List<JsonFalsePositivePattern>();
        // The Regex constructor runs outside Load's catch, so an invalid pattern throws out of
        // Initialize.
        _falsePositives = fpList
            .Select(fp => (new Regex(fp.Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled), fp.Guidance))
            .ToList();

        _impactMeta = Load<Dictionary<string, JsonImpactMeta>>(resourceAssembly,
            "Raldenix.DCP.App.Resources.impact_meta.json", opts)
                      ?? new Dictionary<string, JsonImpactMeta>(StringComparer.Ordinal);
    }

    // ------------------------------------------------------------------
    //  Guidance lookup --
    //  Resolution order:
    //    1. Check description against false_positive_patterns.json (regex suppression)
    //    2. Look up by check name in guidance_by_check.json
    //    3. Match the longest CheckName prefix in guidance_by_prefix.json
    //    4. Fall back to the generic best-practice entry
    // ------------------------------------------------------------------
    public static GuidanceEntry GetCheckGuidance(string checkName, string? description = null)
    {
        EnsureInitialized();

        // 1. False positive pattern check (applies regardless of severity)
        if (!string.IsNullOrEmpty(description) && _falsePositives is not null)
        {
            // Applies before any name lookup, so a description match overrides guidance for the
            // check name and marks the result as a false positive.
            foreach (var (regex, guidance) in _falsePositives)
            {
                if (regex.IsMatch(description))
                    return Build(guidance, isFalsePositive: true);
            }
        }

        // 2. Exact check name match
        if (_byCheck is not null && _byCheck.TryGetValue(checkName, out var g))
            return Build(g, isFalsePositive: false);

        // 3. Prefix match (longest prefix wins)
        if (_byPrefix is not null)
        {
            JsonCheckGuidance? best = null;
            int bestLen = 0;
            foreach (var p in _byPrefix)
            {
                // Strict greater-than keeps the first of equal-length prefixes. Example: for
                // "CPL.Meta.Title", prefixes "CPL." (4) and "CPL.Meta." (9) both match and the
                // 9-character one wins.
                if (checkName.StartsWith(p.Prefix, StringComparison.Ordinal) && p.Prefix.Length > bestLen)
                {
                    best = p.Guidance;
                    bestLen = p.Prefix.Length;
                }
            }
            if (best is not null)
                return Build(best, isFalsePositive: false);
        }

        // 4. Fallback
        return Build(Fallback, isFalsePositive: false);
    }

    // ------------------------------------------------------------------
    //  Impact color / label – from impact_meta.json
    // ------------------------------------------------------------------
    public static (string Label, string Color, string Description) GetImpactMeta(PlaybackImpact impact)
    {
        EnsureInitialized();

        var key = PlaybackImpactHelper.ToKey(impact);
        if (_impactMeta is not null && _impactMeta.TryGetValue(key, out var m))
            return (m.Label, m.Color, m.Summary);

        // Returned when the impact has no entry in impact_meta.json, including when that resource
        // was missing.
        return ("Unknown", "#6b7280", "Impact classification not found.");
    }

    /// <summary>
    /// Impact key of the guidance resolved for a finding, for grouping.
    /// Returns empty string when guidance is not loaded or the lookup fails.
    /// </summary>
    public static string ImpactKeyOrEmpty(string checkName, string description)
    {
        // Only _byCheck is tested here; if another field were null, EnsureInitialized would throw
        // inside the try and the catch returns "".
        if (_byCheck is null) return "";
        try
        {
            var entry = GetCheckGuidance(checkName ?? "", description ?? "");
            return PlaybackImpactHelper.ToKey(entry.Impact);
        }
        catch { return ""; }
    }

    /// <summary>
    /// True when an Info finding's guidance classifies it as a note.
    /// </summary>
    public static bool IsNote(string checkName, string description, string severity)
    {
        // Non-Info severities are rejected before any lookup, so they never reach
        // GetCheckGuidance.
        if (!string.Equals(severity, "info", StringComparison.OrdinalIgnoreCase)
            || _byCheck is null)
            return false;

        try
        {
            var entry = GetCheckGuidance(checkName ?? "", description ?? "");
            return IsNote(entry, severity);
        }
        catch { return false; }
    }

    /// <summary>
    /// A description matched by a false-positive pattern is never a note, even if its guidance
    /// impact is Note.
    /// </summary>
    public static bool IsNote(GuidanceEntry guidance, string severity) =>
        string.Equals(severity, "info", StringComparison.OrdinalIgnoreCase)
        && !guidance.IsFalsePositive
        && guidance.Impact == PlaybackImpact.Note;

    /// <summary>Counts of raw <see cref="DcpCheckResult"/> rows for Info parser notes vs metadata Info notes.</summary>
    public static (int ParserInfoCount, int MetadataNoteCount) SplitInfo(IEnumerable<DcpCheckResult> results)
    {
        int parser = 0;
        int metadata = 0;
        foreach (var r in results)
        {
            // Only Info rows are counted; each one lands in exactly one of the two totals.
            if (!string.Equals(r.Severity, "info", StringComparison.OrdinalIgnoreCase))
                continue;
            if (IsNote(r.CheckName, r.Description, r.Severity))
                metadata++;
            else
                parser++;
        }
        return (parser, metadata);
    }

    /// <summary>
    /// Worst severity across findings. An Info note (<paramref name="isNote"/>) neither
    /// produces info tone nor masks a warning.
    /// </summary>
    public static FindingTone WorstTone(IEnumerable<(string Severity, bool IsNote)> findings)
    {
        // Error returns at once. Warning overrides Info, and Info is set only by a non-note
        // finding while no tone is set yet. Any severity other than error or warning counts as
        // Info. Example: ("info", note) then ("warning", not note) gives Warning; a lone ("info",
        // note) gives None.
        var tone = FindingTone.None;
        foreach (var (severity, isNote) in findings)
        {
            if (string.Equals(severity, "error", StringComparison.OrdinalIgnoreCase))
                return FindingTone.Error;
            if (string.Equals(severity, "warning", StringComparison.OrdinalIgnoreCase))
                tone = FindingTone.Warning;
            else if (!isNote && tone == FindingTone.None)
                tone = FindingTone.Info;
        }
        return tone;
    }

    private static GuidanceEntry Build(JsonCheckGuidance g, bool isFalsePositive)
    {
        var impact = PlaybackImpactHelper.FromKey(g.Impact);
        var (label, color, summary) = GetImpactMeta(impact);
        return new GuidanceEntry(impact, label, color, summary, g.Meaning, g.Action, isFalsePositive);
    }

    private static T? Load<T>(Assembly asm, string resourceName, JsonSerializerOptions opts)
    {
        try
        {
            // The stream is disposed when the method returns; a null stream means no resource is
            // embedded under that exact name.
            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream is null) return default;
            // Any deserialization failure is caught below and also yields default, so callers
            // can't tell a malformed file from a missing one.
            return JsonSerializer.Deserialize<T>(stream, opts);
        }
        catch { return default; }
    }

    /// <summary>
    /// Checked at the start of every guidance lookup so an uninitialized service fails loudly
    /// instead of silently returning the fallback.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (_byCheck is null || _byPrefix is null || _falsePositives is null || _impactMeta is null)
            throw new InvalidOperationException(
                "GuidanceService.Initialize(assembly) must be called before GetCheckGuidance(). " +
                "Call it from App.xaml.cs OnStartup.");
    }
}
