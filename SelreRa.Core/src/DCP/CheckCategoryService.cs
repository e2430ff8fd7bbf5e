/*
 * Loads two embedded JSON lists from a caller-supplied assembly into static fields and answers
 * lookups against them. Check names map to category keys, and keys map to labels, tooltips and
 * slow warnings. Check names also map to a description, tip, slow flag and skipped context.
 * Initialize must run before any lookup; every lookup reaches EnsureInitialized, directly or
 * through another lookup, and otherwise throws. A missing or unparsable resource becomes an empty
 * list, so lookups fall back to defaults instead of failing.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreRa.Core.DCP;

/// <summary>Static category definition from check_categories.json.</summary>
public sealed record CheckCategoryDef(
    [property: JsonPropertyName("key")]         string Key,
    [property: JsonPropertyName("label")]       string Label,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("tooltip")]     string Tooltip,
    [property: JsonPropertyName("prefixes")]    List<string> Prefixes,
    [property: JsonPropertyName("slowWarning")] string SlowWarning
);

/// <summary>
/// One entry of the known-checks list, keyed by Name; the last two properties may be absent from
/// the JSON and then stay null.
/// </summary>
sealed record JsonKnownCheck(
    [property: JsonPropertyName("name")]            string Name,
    [property: JsonPropertyName("desc")]            string Desc,
    [property: JsonPropertyName("cat")]             string Cat,
    [property: JsonPropertyName("tip")]             string Tip,
    [property: JsonPropertyName("skipped_context")] string? SkippedContext = null,
    [property: JsonPropertyName("slow")]            bool? Slow = null
);

/// <summary>
/// Loads check category data from embedded JSON resources in the Settings assembly.
/// Call <see cref="Initialize"/> once at startup (App.OnStartup) before any lookup.
/// </summary>
public static class CheckCategoryService
{
    static List<CheckCategoryDef>?          _categories;
    /// <summary>
    /// Keyed by exact check name with ordinal (case-sensitive) comparison.
    /// </summary>
    static Dictionary<string, JsonKnownCheck>? _knownChecks;
    /// <summary>
    /// Set only after both lists have loaded, so a throw while building the dictionary leaves it
    /// false on a first call.
    /// </summary>
    static bool _initialized;

    /// <summary>
    /// Load JSON from <paramref name="resourceAssembly"/> (the Settings DLL or exe).
    /// Calling it again reloads the data.
    /// </summary>
    public static void Initialize(Assembly resourceAssembly)
    {
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        _categories = LoadList<CheckCategoryDef>(resourceAssembly,
            "Raldenix.DCP.App.Resources.check_categories.json", opts);
        // A duplicate or null Name makes ToDictionary throw here, outside LoadList's catch, so the
        // exception escapes Initialize.
        _knownChecks = LoadList<JsonKnownCheck>(resourceAssembly,
            "Raldenix.DCP.App.Resources.known_checks.json", opts)
            .ToDictionary(c => c.Name, c => c, StringComparer.Ordinal);
        _initialized = true;
    }

    // ── Category mapping ─────────────────────────────────────────────────────

    /// <summary>Map a check name to its category key.</summary>
    public static string FindCategoryKey(string checkName)
    {
        EnsureInitialized();
        // An exact entry in the known-checks list takes precedence over any prefix match.
        if (_knownChecks is not null &&
            _knownChecks.TryGetValue(checkName, out var entry))
            return entry.Cat;
        // Categories are scanned in list order and the first matching prefix wins, so a broader
        // prefix listed earlier shadows a narrower one listed later.
        if (_categories is not null)
            foreach (var cat in _categories)
                foreach (var prefix in cat.Prefixes)
                    if (checkName.StartsWith(prefix, StringComparison.Ordinal))
                        return cat.Key;
        // A name matching neither an entry nor a prefix falls into this fixed key.
        return "other";
    }

    public static string GetCategoryLabel(string categoryKey)
    {
        EnsureInitialized();
        if (_categories is null) return categoryKey;
        // Key matching here ignores case, unlike the ordinal lookups on check names.
        var label = _categories.FirstOrDefault(
            c => c.Key.Equals(categoryKey, StringComparison.OrdinalIgnoreCase))?.Label;
        // Without a defined label, the key is title-cased on its first character, e.g. "other"
        // becomes "Other"; an empty key throws here.
        return label ?? char.ToUpperInvariant(categoryKey[0]) + categoryKey[1..];
    }

    public static string GetCategoryDisplayName(string checkName) =>
        GetCategoryLabel(FindCategoryKey(checkName));

    public static IReadOnlyList<CheckCategoryDef> GetAllCategories()
    {
        EnsureInitialized();
        // Returns the loaded list itself, typed as read-only.
        return _categories ?? (IReadOnlyList<CheckCategoryDef>)Array.Empty<CheckCategoryDef>();
    }

    public static string? GetCategoryTooltip(string categoryKey)
    {
        EnsureInitialized();
        return _categories?.FirstOrDefault(
            c => c.Key.Equals(categoryKey, StringComparison.OrdinalIgnoreCase))?.Tooltip;
    }

    public static string? GetSlowWarning(string categoryKey)
    {
        EnsureInitialized();
        return _categories?.FirstOrDefault(
            c => c.Key.Equals(categoryKey, StringComparison.OrdinalIgnoreCase))?.SlowWarning;
    }

    // ── Check metadata ────────────────────────────────────────────────────────

    public static IReadOnlyList<string> GetToggleableCheckNames() =>
        GetAllKnownCheckNames().Where(n => n.StartsWith("check_", StringComparison.Ordinal)).ToList();

    public static IReadOnlyList<string> GetAllKnownCheckNames()
    {
        EnsureInitialized();
        // Returns a new list of the keys, so callers cannot change the dictionary through it.
        return _knownChecks is null ? Array.Empty<string>() : _knownChecks.Keys.ToList();
    }

    public static (string Desc, string? Tip) GetKnownCheckInfo(string checkName)
    {
        EnsureInitialized();
        // An unknown check reports its own name as the description and no tip.
        return _knownChecks is not null && _knownChecks.TryGetValue(checkName, out var e)
            ? (e.Desc, e.Tip)
            : (checkName, null);
    }

    public static bool IsSlowCheck(string checkName)
    {
        EnsureInitialized();
        // A missing or null "slow" value counts as not slow.
        return _knownChecks is not null && _knownChecks.TryGetValue(checkName, out var e)
            && e.Slow == true;
    }

    public static string? GetSkippedContext(string checkName)
    {
        EnsureInitialized();
        return _knownChecks is not null && _knownChecks.TryGetValue(checkName, out var e)
            ? e.SkippedContext
            : null;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    static List<T> LoadList<T>(Assembly asm, string resourceName, JsonSerializerOptions opts)
    {
        // Any failure while reading or parsing is swallowed and treated as an empty list.
        try
        {
            using var stream = asm.GetManifestResourceStream(resourceName);
            // An absent resource name yields an empty list rather than an error.
            if (stream is null) return [];
            // A JSON document holding a literal null also becomes an empty list.
            return JsonSerializer.Deserialize<List<T>>(stream, opts) ?? [];
        }
        catch { return []; }
    }

    static void EnsureInitialized()
    {
        // Guards every lookup so an uninitialized service fails loudly instead of returning
        // fallback values.
        if (!_initialized)
            throw new InvalidOperationException(
                "CheckCategoryService.Initialize(assembly) must be called before any lookup. " +
                "Call it from App.xaml.cs OnStartup.");
    }
}
