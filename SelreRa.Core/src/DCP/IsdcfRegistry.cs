/*
 * Loads the ISDCF naming tables from JSON resources embedded in this assembly into
 * case-insensitive lookups, once, on the first read of any public table property through a Lazy.
 * Load reads each resource through Read, which throws on a missing resource or on anything but a
 * non-empty JSON array. Fields are pulled with Str and StrList, which yield empty values instead
 * of throwing when a property is absent or has the wrong JSON type. CurrentReplacement follows
 * obsoletedBy links in any of the code tables to the codes currently in force.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelreRa.Core.DCP;

/// <summary>
/// One entry of the ISDCF DCNC registry, loaded from embedded data. Read-only.
/// </summary>
public sealed record IsdcfRegistryEntry(
    string Code, string Name, IReadOnlyList<string> ObsoletedBy, string MetadataTag)
{
    /// <summary>
    /// LoadCodeTable gives a flagged entry that has no replacements a single empty-string
    /// successor, so that entry reports obsolete here but names "" as what replaces it.
    /// </summary>
    public bool IsObsolete => ObsoletedBy.Count > 0;
}

public static class IsdcfRegistry
{
    /// <summary>
    /// Resource names are this prefix plus the file name, e.g.
    /// "SelreRa.Core.DCP.Isdcf.languages.json".
    /// </summary>
    const string ResourcePrefix = "SelreRa.Core.DCP.Isdcf.";

    /// <summary>Label shown next to registry-derived values so the data's provenance is never hidden.</summary>
    public const string SourceLabel = "ISDCF DCNC (online registry, https://www.isdcf.com/registry/)";

    // ---- Tables (loaded once, from the embedded resources) ----

    public static IReadOnlyDictionary<string, IsdcfRegistryEntry> Languages                   => Data.Value.Languages;
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> ObsoleteLanguages       => Data.Value.ObsoleteLanguages;
    public static IReadOnlyDictionary<string, IsdcfRegistryEntry> Territories                => Data.Value.Territories;
    /// <summary>TSR codes of every rating in the registry, normalised by RatingLabelToCode.</summary>
    public static IReadOnlySet<string> RatingCodes                                           => Data.Value.RatingCodes;
    public static IReadOnlyDictionary<string, IsdcfRegistryEntry> Studios                     => Data.Value.Studios;
    public static IReadOnlyDictionary<string, IsdcfRegistryEntry> Facilities                  => Data.Value.Facilities;
    public static IReadOnlyDictionary<string, IsdcfRegistryEntry> ContentTypes                => Data.Value.ContentTypes;
    public static IReadOnlyList<string> ContentModifiers                                      => Data.Value.ContentModifiers;
    public static IReadOnlyDictionary<string, IsdcfRegistryEntry> AudioConfigs                => Data.Value.AudioConfigs;
    public static IReadOnlyDictionary<string, IsdcfRegistryEntry> AspectRatios                => Data.Value.AspectRatios;

    /// <summary>Derives a TSR code from a rating label — strip non-alphanumerics, uppercase,
    /// first 5.</summary>
    public static string RatingLabelToCode(string label)
    {
        // A null label gives "". "PG-13" becomes "PG13", and "NC 17 Restricted" becomes
        // "NC17RESTRICTED" and is then cut to "NC17R".
        var s = Regex.Replace(label ?? string.Empty, @"[^A-Za-z0-9]", string.Empty).ToUpperInvariant();
        return s.Length > 5 ? s[..5] : s;
    }

    /// <summary>
    /// Walk a registry code through its obsoletedBy chain, returning every code that CURRENTLY
    /// stands for what this one did as a single code. Cycle-guarded, so self-referencing data
    /// cannot loop.
    /// </summary>
    public static IReadOnlyList<string> CurrentReplacement(
        IReadOnlyDictionary<string, IsdcfRegistryEntry> table, string code)
    {
        // The seen set is shared across rounds, so a code met again in a later round is dropped
        // and a cycle stops the walk.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var work = new List<string> { code };
        // The walk stops after at most 8 rounds, so a longer chain returns the codes reached by
        // then, even if they are still obsolete.
        for (int hops = 0; hops < 8; hops++)
        {
            var next = new List<string>();
            bool anyObsolete = false;
            foreach (var c in work)
            {
                if (!seen.Add(c)) continue;
                // A code missing from the table, or not obsolete, is carried forward unchanged, so
                // an unknown code returns itself. For example, with X obsoletedBy [Y, Z] and both
                // current, round one yields [Y, Z], round two finds nothing obsolete, and [Y, Z]
                // is returned.
                if (table.TryGetValue(c, out var e) && e.IsObsolete)
                {
                    next.AddRange(e.ObsoletedBy);
                    anyObsolete = true;
                }
                else next.Add(c);
            }
            if (!anyObsolete) break;
            // The walk continues only when at least one code was replaced, and duplicates reached
            // through different branches are merged case-insensitively.
            work = next.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        return work;
    }

    // ---- Loading ----

    static JsonElement Read(string name)
    {
        // A missing resource throws here, inside the Lazy factory, so the failure appears on the
        // first table access and later accesses rethrow it.
        using var stream = typeof(IsdcfRegistry).Assembly.GetManifestResourceStream($"{ResourcePrefix}{name}")
            ?? throw new InvalidOperationException($"ISDCF registry resource '{ResourcePrefix}{name}' is missing from SelreRa.Core.");
        using var doc = JsonDocument.Parse(stream);
        if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
            throw new InvalidOperationException($"ISDCF registry resource '{name}' is not a non-empty JSON array.");
        // Clone detaches the element from the JsonDocument, which is disposed when this method
        // returns.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Returns "" when the property is absent, is not a JSON string, or is null.
    /// </summary>
    static string Str(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    /// <summary>
    /// Non-string items are skipped, and items are trimmed with empty ones removed. An absent or
    /// non-array property gives the shared empty None list.
    /// </summary>
    static IReadOnlyList<string> StrList(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => (x.GetString() ?? "").Trim())
                .Where(x => x.Length > 0).ToList()
            : None;

    /// <summary>
    /// Only the JSON literal true counts. A string "true" or the number 1 does not.
    /// </summary>
    static bool IsObsoleteFlag(JsonElement e) =>
        e.TryGetProperty("obsolete", out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>Loads a table keyed by "code" with a "description" and an optional obsoletedBy list.</summary>
    static void LoadCodeTable(string file, Dictionary<string, IsdcfRegistryEntry> into)
    {
        foreach (var e in Read(file).EnumerateArray())
        {
            var code = Str(e, "code").Trim();
            if (code.Length == 0) continue;
            // A hollow entry carries "obsolete": true with an empty obsoletedBy. Normalised to a
            // one-element placeholder so callers test IsObsolete alone instead of re-deriving it.
            var by = StrList(e, "obsoletedBy");
            if (IsObsoleteFlag(e) && by.Count == 0) by = [""];
            // A later entry with the same code, compared case-insensitively, overwrites an earlier
            // one.
            into[code] = new IsdcfRegistryEntry(code, Str(e, "description").Trim(), by, "");
        }
    }

    static Tables Load()
    {
        var t = new Tables();

        foreach (var e in Read("languages.json").EnumerateArray())
        {
            var tag = Str(e, "dcncTag").Trim();
            if (tag.Length == 0) continue;
            // MetadataTag holds the RFC 5646 tag. ObsoletedBy is empty, so language entries never
            // report obsolete; obsolete tags are kept in ObsoleteLanguages instead.
            t.Languages[tag] = new IsdcfRegistryEntry(tag, Str(e, "dcncLanguage").Trim(), None, Str(e, "rfc5646Tag").Trim());
            foreach (var old in StrList(e, "obsoleteDCNCTags"))
            {
                // Deduplicated: an obsolete tag may be listed by more than one current value.
                var list = t.ObsoleteLanguages.TryGetValue(old, out var prev) ? prev.ToList() : [];
                // The stored list is copied, extended only with a tag it does not already hold,
                // and written back. An old tag listed under current tags A and B ends up mapping
                // to [A, B].
                if (!list.Contains(tag, StringComparer.OrdinalIgnoreCase)) list.Add(tag);
                t.ObsoleteLanguages[old] = list;
            }
        }

        foreach (var e in Read("territories.json").EnumerateArray())
        {
            var tag = Str(e, "dcncTag").Trim();
            if (tag.Length == 0) continue;
            // MetadataTag here holds the entry's "tag" field.
            t.Territories[tag] = new IsdcfRegistryEntry(tag, Str(e, "dcncTerritory").Trim(), None, Str(e, "tag").Trim());
        }

        // TSR label → code, via RatingLabelToCode(label).
        foreach (var e in Read("ratings.json").EnumerateArray())
            foreach (var label in StrList(e, "ratings"))
            {
                // Different labels can reduce to the same code, and the set keeps that code once.
                // Labels with no letters or digits give no code.
                var code = RatingLabelToCode(label);
                // The set uses an ordinal comparer, which matches because codes are always
                // uppercase. Callers should pass labels through RatingLabelToCode before any
                // lookup.
                if (code.Length > 0) t.RatingCodes.Add(code);
            }

        LoadCodeTable("studios.json", t.Studios);
        LoadCodeTable("facilities.json", t.Facilities);

        foreach (var e in Read("contenttypes.json").EnumerateArray())
        {
            var code = Str(e, "dcncCode").Trim();
            // cplContentKind is the CPL element a content type maps to.
            var kind = e.TryGetProperty("cplContentKind", out var k) ? Str(k, "value") : "";
            // Entries without a dcncCode are skipped. The kind is "" when cplContentKind is absent
            // or its value is not a string.
            if (code.Length > 0) t.ContentTypes[code] = new IsdcfRegistryEntry(code, Str(e, "description").Trim(), None, kind);
        }

        foreach (var e in Read("contentmodifiers.json").EnumerateArray())
        {
            var code = Str(e, "dcncCode").Trim();
            // This is a list, not a keyed table, so file order is kept, duplicates remain, and
            // there are no descriptions.
            if (code.Length > 0) t.ContentModifiers.Add(code);
        }

        foreach (var e in Read("audioconfigs.json").EnumerateArray())
        {
            var code = Str(e, "dcncCode").Trim();
            if (code.Length > 0) t.AudioConfigs[code] = new IsdcfRegistryEntry(code, Str(e, "description").Trim(), None, "");
        }
        foreach (var e in Read("projectoraspectratios.json").EnumerateArray())
        {
            var code = Str(e, "dcncCode").Trim();
            if (code.Length > 0) t.AspectRatios[code] = new IsdcfRegistryEntry(code, Str(e, "description").Trim(), None, "");
        }

        return t;
    }

    /// <summary>
    /// All public tables come from this one Tables instance, built the first time any of them is
    /// read.
    /// </summary>
    static readonly Lazy<Tables> Data = new(Load);

    /// <summary>
    /// A shared empty list used for every entry without replacements, and by StrList when a
    /// property is absent.
    /// </summary>
    static readonly IReadOnlyList<string> None = Array.Empty<string>();

    sealed class Tables
    {
        /// <summary>
        /// Tables are filled only inside Load, before the Lazy publishes them. Callers see them
        /// only through the read-only public interfaces.
        /// </summary>
        public Dictionary<string, IsdcfRegistryEntry> Languages = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, IReadOnlyList<string>> ObsoleteLanguages = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, IsdcfRegistryEntry> Territories = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> RatingCodes = new(StringComparer.Ordinal);
        public Dictionary<string, IsdcfRegistryEntry> Studios = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, IsdcfRegistryEntry> Facilities = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, IsdcfRegistryEntry> ContentTypes = new(StringComparer.OrdinalIgnoreCase);
        public List<string> ContentModifiers = [];
        public Dictionary<string, IsdcfRegistryEntry> AudioConfigs = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, IsdcfRegistryEntry> AspectRatios = new(StringComparer.OrdinalIgnoreCase);
    }
}
