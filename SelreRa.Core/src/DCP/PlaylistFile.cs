using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.DCP;

/// <summary>
/// One playlist entry as the file holds it. A plain object so it serialises straight, with
/// <see cref="Kind"/> and <see cref="Pattern"/> as names rather than enum numbers, so that
/// inserting a kind between existing ones does not renumber playlists already saved.
/// </summary>
public sealed class PlaylistFileEntry
{
    /// <summary>
    /// The kind's name, not its number, so a kind inserted in a later release does not change what
    /// a saved number means.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";                    // a name, not a number: see the summary
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("sourcePath")] public string? SourcePath { get; set; }
    [JsonPropertyName("cplIndex")] public int CplIndex { get; set; } = -1;
    [JsonPropertyName("durationMs")] public double DurationMs { get; set; }
    [JsonPropertyName("fps")] public double Fps { get; set; }
    [JsonPropertyName("format")] public string Format { get; set; } = "";
    [JsonPropertyName("audio")] public string Audio { get; set; } = "";
    [JsonPropertyName("pattern")] public string? Pattern { get; set; }                      // the pattern's name
    [JsonPropertyName("encrypted")] public bool Encrypted { get; set; }
    [JsonPropertyName("preflightOk")] public bool PreflightOk { get; set; } = true;
    [JsonPropertyName("preflightNote")] public string PreflightNote { get; set; } = "Ready";
    [JsonPropertyName("useProxy")] public bool UseProxy { get; set; } = true;
    [JsonPropertyName("cplUuid")] public string? CplUuid { get; set; }                      // which composition of a package
}

/// <summary>
/// The playlist as a file, so a lineup can be kept and reopened rather than rebuilt each time.
///
/// <para>Saved as a document (format name, version, items) rather than a bare array of items.
/// The older bare array is still read.</para>
///
/// <para>Parsing is pure: <see cref="Parse(string)"/> returns the entries as
/// <see cref="PlaylistFileEntry"/>s, with each item that cannot be what it claims refused with
/// why.</para>
/// </summary>
public static class PlaylistFile
{
    public const string FormatName = "selrera.playlist";

    /// <summary>
    /// The version this code writes, and the highest one it reads.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>Whether an item's kind is one that names a package to play.</summary>
    public static bool IsDcpKind(string kind)
        => kind is "Feature" or "Trailer" or "Short" or "Advert";

    /// <summary>
    /// Each new file gets the format name and the current version from Document's defaults, so a
    /// saved playlist always carries both.
    /// </summary>
    public static string Serialize(IEnumerable<PlaylistFileEntry> items) => JsonSerializer.Serialize(
        new Document { Items = new List<PlaylistFileEntry>(items) }, WriteOptions);

    /// <summary>
    /// Parses <paramref name="json"/> and resolves each item's <b>relative</b> package
    /// (<see cref="PlaylistFileEntry.SourcePath"/>) against <paramref name="playlistFolder"/>.
    /// Absolute and <c>~</c> paths are unchanged.
    /// </summary>
    public static LoadResult Parse(string json, string playlistFolder)
    {
        var r = Parse(json);
        // A failed parse or a blank folder leaves every path as the file holds it.
        if (!r.Ok || string.IsNullOrWhiteSpace(playlistFolder)) return r;
        foreach (var e in r.Items) e.SourcePath = ResolveAgainst(e.SourcePath, playlistFolder);
        return r;
    }

    /// <summary>
    /// A package's root turned into an absolute one against the playlist's own folder, when it is
    /// written relative. Null, blank, <c>~</c> and absolute roots, and any that cannot be
    /// resolved, come back unchanged.
    /// </summary>
    public static string? ResolveAgainst(string? sourcePath, string playlistFolder)
    {
        if (string.IsNullOrWhiteSpace(sourcePath)) return sourcePath;
        var p = sourcePath.Trim();
        try
        {
            // A leading ~ is left for whoever expands it; combining it with the folder would make
            // it a literal subfolder.
            if (Path.IsPathRooted(p) || p.StartsWith("~", StringComparison.Ordinal)) return sourcePath;
            return Path.GetFullPath(Path.Combine(playlistFolder, p));
        }
        catch { return sourcePath; }
    }

    /// <summary>
    /// Parses <paramref name="json"/>. Old-format files (a bare array, with the kind and pattern
    /// possibly written as numbers) are read too. Items are checked one by one; those that cannot
    /// be what they claim are refused with a note rather than guessed.
    /// </summary>
    public static LoadResult Parse(string json)
    {
        JsonDocument doc;
        // Trailing commas and comments are allowed so a hand-edited file still opens.
        try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
        catch (JsonException e) { return Fail("This is not a playlist file (" + e.Message + ")."); }

        using (doc)
        {
            var root = doc.RootElement;
            // A bare top-level array is the old format, which carries no format name or version.
            if (root.ValueKind == JsonValueKind.Array) return ParseLegacy(root);
            if (root.ValueKind != JsonValueKind.Object) return Fail("This is not a playlist file.");

            // Refused by what is inside, not by the file's name.
            if (!root.TryGetProperty("format", out var fmt) || fmt.ValueKind != JsonValueKind.String ||
                fmt.GetString() != FormatName)
                return Fail("This is not a SelreRa playlist file.");

            // A missing, non-integer or out-of-range version reads as 0, which is refused below
            // rather than taken as version 1.
            int version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
                ? n : 0;
            // Newer versions are refused as a whole, not item by item, since their item shape may
            // have changed.
            if (version > CurrentVersion)
                return Fail($"This playlist was saved by a newer version of SelreRa (playlist format {version}; this version reads up to {CurrentVersion}). Update SelreRa to open it.");
            if (version < 1) return Fail("This playlist file has no valid format version.");

            if (!root.TryGetProperty("items", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
                return Fail("This playlist file has no items list.");

            var items = new List<PlaylistFileEntry>();
            var refused = new List<string>();
            int n0 = 0;
            foreach (var el in itemsEl.EnumerateArray())
            {
                n0++;
                PlaylistFileEntry? e;
                // A malformed item, such as a wrong type for a field, is refused on its own; the
                // rest of the list still loads.
                try { e = JsonSerializer.Deserialize<PlaylistFileEntry>(el); }
                catch (JsonException) { e = null; }
                if (e is null) { refused.Add($"Item {n0}: could not be read."); continue; }

                // Refused, not mended: an unknown kind or pattern is named and left out rather
                // than guessed.
                var problem = Check(e);
                if (problem != null) { refused.Add($"Item {n0} ({Label(e)}): {problem}"); continue; }

                // Check has just accepted the kind, so Canonical cannot return null here.
                e.Kind = Canonical(e.Kind)!;
                // A non-null pattern on a non-pattern item is not checked; if it does not name a
                // pattern it becomes null here.
                if (e.Pattern != null) e.Pattern = CanonicalPattern(e.Pattern);
                items.Add(e);
            }

            return new LoadResult(items, refused);
        }
    }

    /// <summary>The legacy shape: a bare array, with the kind and pattern possibly written as numbers.</summary>
    private static LoadResult ParseLegacy(JsonElement root)
    {
        var items = new List<PlaylistFileEntry>();
        var refused = new List<string>();
        int n = 0;
        foreach (var el in root.EnumerateArray())
        {
            n++;
            // A non-object element, such as a number or a string, cannot be read as an item and is
            // refused on its own.
            if (el.ValueKind != JsonValueKind.Object) { refused.Add($"Item {n}: could not be read."); continue; }
            var e = new PlaylistFileEntry
            {
                Title = Str(el, "Title") ?? "",
                SourcePath = Str(el, "SourcePath"),
                DurationMs = Num(el, "DurationMs"),
                Fps = Num(el, "Fps"),
                Format = Str(el, "Format") ?? "",
                Audio = Str(el, "Audio") ?? "",
                Encrypted = Bool(el, "Encrypted", false),
                PreflightOk = Bool(el, "PreflightOk", true),
                PreflightNote = Str(el, "PreflightNote") ?? "Ready",
                UseProxy = Bool(el, "UseProxy", true),
            };
            // A writer may have chosen either shape, a name or the index; an index outside
            // KnownKinds is kept as "#n" so that Check refuses it by name. Absent is a Feature.
            string? kind = null;
            if (el.TryGetProperty("Kind", out var kk))
            {
                // A kind index maps into KnownKinds by position, so the list's order must never
                // change, or old files would load as other kinds.
                if (kk.ValueKind == JsonValueKind.Number && kk.TryGetInt32(out var idx))
                    kind = idx >= 0 && idx < KnownKinds.Count ? KnownKinds[idx] : "#" + idx;
                else if (kk.ValueKind == JsonValueKind.String) kind = kk.GetString();
            }
            else kind = "Feature";
            // A kind that is neither a number nor a string becomes empty, which Check refuses as
            // unknown.
            e.Kind = kind ?? "";
            if (el.TryGetProperty("Pattern", out var pp))
            {
                // A pattern number is taken by TestPatterns.Kind's present numbering, so inserting
                // a value into that enum changes what legacy numbers mean.
                if (pp.ValueKind == JsonValueKind.Number && pp.TryGetInt32(out var pi))
                    // one the enum lacks is kept as the number, where Check refuses it by name
                    e.Pattern = Enum.IsDefined(typeof(TestPatterns.Kind), pi) ? ((TestPatterns.Kind)pi).ToString() : "#" + pi;
                else if (pp.ValueKind == JsonValueKind.String) e.Pattern = pp.GetString();
            }
            var problem = Check(e);
            if (problem != null) { refused.Add($"Item {n} ({Label(e)}): {problem}"); continue; }
            e.Kind = Canonical(e.Kind)!;
            if (e.Pattern != null) e.Pattern = CanonicalPattern(e.Pattern);
            items.Add(e);
        }
        // The legacy flag lets the caller tell the file came in the old shape.
        return new LoadResult(items, refused, Legacy: true);
    }

    /// <summary>
    /// Whether an item can be the one it claims: a known kind, a package kind with a folder, and
    /// a pattern item with a known pattern. Null if it can, otherwise why not.
    /// </summary>
    private static string? Check(PlaylistFileEntry e)
    {
        // Kind matching ignores case and surrounding spaces, so " feature" is a Feature.
        var kind = Canonical(e.Kind);
        if (kind == null)
            return "unknown item kind \"" + e.Kind + "\" — it may come from a newer version of SelreRa, so it was left out rather than guessed.";
        // Only the four package kinds need a source folder; Leader, Black and Pattern do not.
        if (IsDcpKind(kind) && string.IsNullOrWhiteSpace(e.SourcePath))
            return "a DCP item with no package folder.";
        if (kind == "Pattern")
        {
            if (string.IsNullOrWhiteSpace(e.Pattern))
                return "a pattern item with no pattern.";
            if (CanonicalPattern(e.Pattern) == null)
                return "unknown test pattern \"" + e.Pattern + "\" — left out rather than shown as a different pattern.";
        }
        return null;
    }

    /// <summary>
    /// The kind's name as this release spells it, matched in either case, or null if it is
    /// one this release does not know.
    /// </summary>
    public static string? Canonical(string? kind)
    {
        foreach (var name in KnownKinds)
            if (string.Equals(name, kind?.Trim(), StringComparison.OrdinalIgnoreCase)) return name;
        return null;
    }

    private static string? CanonicalPattern(string? name)
    {
        // A name only: a number names no pattern, and is left out.
        if (!Enum.TryParse(name?.Trim(), true, out TestPatterns.Kind p) || !Enum.IsDefined(p) ||
            int.TryParse(name?.Trim(), out _)) return null;
        return p.ToString();
    }

    private static string Label(PlaylistFileEntry e)
        => !string.IsNullOrWhiteSpace(e.Title) ? e.Title : "untitled";

    /// <summary>
    /// A failed file has no items and no refused notes; the error alone says why.
    /// </summary>
    private static LoadResult Fail(string why)
        => new(Array.Empty<PlaylistFileEntry>(), Array.Empty<string>(), Error: why);

    private static string? Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double Num(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    private static bool Bool(JsonElement el, string name, bool dflt)
        => el.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : dflt;

    /// <summary>The kinds this release knows: a legacy kind outside this range is left out rather
    /// than taken for the kind its number might have named.</summary>
    public static readonly IReadOnlyList<string> KnownKinds =
        new[] { "Feature", "Trailer", "Short", "Advert", "Leader", "Black", "Pattern" };

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <param name="Items">What loaded, with kind and pattern in their canonical names.</param>
    /// <param name="Refused">Items left out, one note each. Empty when every item was read.</param>
    /// <param name="Legacy">The file was the older bare array.</param>
    /// <param name="Error">Why this is not a playlist at all: nothing in the file read, as opposed
    /// to its read with some items dropped (which is what <see cref="Refused"/> says).</param>
    public sealed record LoadResult(
        IReadOnlyList<PlaylistFileEntry> Items,
        IReadOnlyList<string> Refused,
        bool Legacy = false,
        string? Error = null)
    {
        /// <summary>Whether the file was read as a playlist at all.</summary>
        public bool Ok => Error == null;
    }

    private sealed class Document
    {
        [JsonPropertyName("format")] public string Format { get; set; } = FormatName;
        [JsonPropertyName("version")] public int Version { get; set; } = CurrentVersion;
        [JsonPropertyName("items")] public List<PlaylistFileEntry> Items { get; set; } = new();
    }
}
