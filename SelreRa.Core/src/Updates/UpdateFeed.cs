using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SelreRa.Core.Updates;

/// <summary>One update feed:
/// <c>{"version":"1.1.0","url":"…/SelreRa-1.1.0.dmg",
/// "notes":"Sharpens …","published":"2026-05-10"}</c>.
///
/// Optional additive fields that old readers ignore: <c>sha256</c>
/// (hex of the published file), <c>size</c> (that file's exact
/// byte count) and <c>signature</c> (base64 over <see cref="CanonicalText"/>),
/// plus <c>product</c>, <c>variant</c> and <c>signature2</c>
/// (base64 over <see cref="CanonicalText2"/>).</summary>
public sealed record UpdateFeed(string Version, string? Url, string? Notes, string? Published)
{
    /// <summary>Hex SHA-256 of the published file; or null.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Exact published file length in bytes; or null.</summary>
    public long? Size { get; init; }

    /// <summary>Base64 signature over <see cref="CanonicalText"/>; or null.</summary>
    public string? Signature { get; init; }

    /// <summary>The product the feed is for; or null.</summary>
    public string? Product { get; init; }

    /// <summary>
    /// The build variant the feed is for; or null.
    /// </summary>
    public string? Variant { get; init; }

    /// <summary>Base64 signature over <see cref="CanonicalText2"/>; or null.</summary>
    public string? Signature2 { get; init; }

    /// <summary>The text <c>signature</c> must match: one value per line,
    /// the notes as base64 of their UTF-8 bytes.</summary>
    public string CanonicalText
    {
        get
        {
            // Invariant culture keeps the digits identical on every machine. A null size gives an
            // empty "size=" line.
            var size = Size?.ToString(CultureInfo.InvariantCulture);
            // The line order and the trailing newline are part of the signed text. Changing either
            // one breaks every existing signature.
            return string.Join('\n', new[]
            {
                "selrera-update-feed/1",
                "version=" + Version,
                "url=" + Url,
                "sha256=" + Sha256,
                "size=" + size,
                "published=" + Published,
                "notes=" + Convert.ToBase64String(global::System.Text.Encoding.UTF8.GetBytes(Notes ?? "")),
            }) + "\n";
        }
    }

    /// <summary>The text <c>signature2</c> must match: the same values as
    /// <see cref="CanonicalText"/>, with the build target prepended on its own
    /// lines so a v1 value cannot be re-labelled.</summary>
    public string CanonicalText2
        => "selrera-update-feed/2\n" +
           "product=" + Product + "\n" +
           "variant=" + Variant + "\n" +
           CanonicalText.Substring("selrera-update-feed/1\n".Length);

    /// <summary>
    /// Returns null for empty text, malformed JSON, a non-object root, or a missing or blank
    /// version. No exception escapes.
    /// </summary>
    public static UpdateFeed? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // A key that is present but not a string, such as a number or null, counts as absent.
            static string? Str(JsonElement e, string k)
                => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            var version = Str(root, "version");
            if (string.IsNullOrWhiteSpace(version)) return null;

            // `size` is lenient: a fractional or string size is simply ignored.
            long? size = root.TryGetProperty("size", out var sizeElement)
                && sizeElement.ValueKind == JsonValueKind.Number
                && sizeElement.TryGetInt64(out var bytes) ? bytes : null;

            // Only the version is trimmed. The other strings are kept exactly, because they go
            // into the signed canonical text.
            return new UpdateFeed(version.Trim(), Str(root, "url"), Str(root, "notes"), Str(root, "published"))
            {
                Sha256 = Str(root, "sha256"),
                Size = size,
                Signature = Str(root, "signature"),
                Product = Str(root, "product"),
                Variant = Str(root, "variant"),
                Signature2 = Str(root, "signature2"),
            };
        }
        catch (JsonException) { return null; }
    }
}
