/*
 * Loads a codec class table from an embedded JSON resource and classifies a codec and profile
 * against it. FromJson parses the version and the rows, lowercasing the codec and profile entries,
 * and Classify scans those rows in document order. The first matching row wins; with no match the
 * result is "unclassified" with a null tier.
 */
using System.Text.Json;

namespace SelreRa.Core.Library;

/// <summary>
/// The per-codec class table, embedded as data (resource codec-tiers-1.json).
/// The rules execute no literal thresholds: every magic number lives in this
/// document. Unresolved formats stay 'unclassified'.
/// </summary>
public sealed class CodecTiers
{
    private readonly List<Row> _rows = new();
    public int Version { get; private set; } = 1;

    /// <summary>
    /// Each access re-reads the resource and parses it again, giving a fresh instance.
    /// </summary>
    public static CodecTiers Default => FromJson(ReadEmbedded());
    public static string EmbeddedJson => ReadEmbedded();

    private static string ReadEmbedded()
    {
        using var s = typeof(CodecTiers).Assembly
            .GetManifestResourceStream("SelreRa.Core.Library.codec-tiers-1.json")
            ?? throw new InvalidOperationException("the codec class table is not embedded");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>Parse the class table JSON into a CodecTiers instance.</summary>
    public static CodecTiers FromJson(string json)
    {
        var t = new CodecTiers();
        using var doc = JsonDocument.Parse(json);
        // If "version" is absent, the version stays 1.
        if (doc.RootElement.TryGetProperty("version", out var v))
            t.Version = v.GetInt32();
        // "codec", "tier" and "class" are required on every row; a missing "constantRate" becomes
        // false, and a missing "profileAny" becomes null, meaning any profile matches.
        foreach (var row in doc.RootElement.GetProperty("rows").EnumerateArray())
            t._rows.Add(new Row(
                row.GetProperty("codec").GetString()!.ToLowerInvariant(),
                row.TryGetProperty("profileAny", out var pa)
                    ? pa.EnumerateArray().Select(x => x.GetString()!.ToLowerInvariant()).ToArray()
                    : null,
                row.GetProperty("tier").GetInt32(),
                row.GetProperty("class").GetString()!,
                row.TryGetProperty("constantRate", out var cr) && cr.GetBoolean()));
        return t;
    }

    public CodecClass Classify(string codec, string profile)
    {
        // A null codec or profile becomes empty before comparing.
        string c = (codec ?? "").ToLowerInvariant();
        string p = (profile ?? "").ToLowerInvariant();
        foreach (var r in _rows)
        {
            if (r.Codec != c) continue;
            // A profile matches if it contains any listed substring. For example, the entry "main"
            // matches the profile "Main 10", because "main 10" contains "main".
            if (r.ProfileAny != null && !r.ProfileAny.Any(p.Contains)) continue;
            return new CodecClass(r.Tier, r.Class, r.ConstantRate);
        }
        return new CodecClass(null, "unclassified", false);
    }

    private sealed record Row(string Codec, string[]? ProfileAny, int Tier,
        string Class, bool ConstantRate);
}
