using System.Text.Json;

namespace SelreRa.Core.Review;

/// <summary>
/// Reads and writes package reviews, one JSON file per package key in one folder.
/// </summary>
public sealed class ReviewStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _dir;
    private readonly Dictionary<string, string> _unreadable = new(StringComparer.Ordinal);

    public ReviewStore(string directory) => _dir = directory;

    private string FileFor(string key) => Path.Combine(_dir, key + ".json");

    /// <summary>The folder a package's note stills are kept in.</summary>
    public string NotesDirectory(string key) => Path.Combine(_dir, key + ".notes");

    /// <summary>The file name of this key's review when it could not be read on load, else null.</summary>
    public string? UnreadableFor(string key) => _unreadable.TryGetValue(key, out var f) ? f : null;

    /// <summary>The review stored under this key, or a blank one when there is none or it would not read.</summary>
    public PackageReview Load(string key)
    {
        var file = FileFor(key);
        _unreadable.Remove(key);
        if (File.Exists(file))
        {
            try
            {
                if (JsonSerializer.Deserialize<PackageReview>(File.ReadAllText(file), Json) is { } r)
                {
                    r.PackageKey = key;
                    r.EnsureNoteNumbers();
                    return r;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
            }
            _unreadable[key] = Path.GetFileName(file);
        }
        return new PackageReview { PackageKey = key };
    }

    private bool Exists(string key) => File.Exists(FileFor(key));

    /// <summary>
    /// Write the review under its key. A file that could not be read is kept beside it as
    /// .unreadable-&lt;time&gt; rather than overwritten.
    /// </summary>
    public void Save(PackageReview review)
    {
        Directory.CreateDirectory(_dir);
        var file = FileFor(review.PackageKey);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(review, Json));
        if (_unreadable.Remove(review.PackageKey) && File.Exists(file))
            File.Copy(file, file + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), true);
        File.Move(tmp, file, true);
    }

    /// <summary>
    /// The review for a package, found by its composition and packing lists. A review filed under
    /// the same ids with another title is offered as <see cref="ReviewLookup.Existing"/> beside a
    /// blank separate one, unless a separate review was already started for this title. A review
    /// that would not read is found blank, so its read problem is reported under its own key.
    /// </summary>
    public ReviewLookup Lookup(string folder, string? cplId, string? title)
    {
        var (key, cpl, pkls) = ReviewPackageKey.Of(folder, cplId ?? "");
        var norm = ReviewPackageKey.NormaliseTitle(title);
        if (norm.Length > 0 && Exists(ReviewPackageKey.Variant(key, norm)))
            return new ReviewLookup(ReviewLookupKind.Found, Load(ReviewPackageKey.Variant(key, norm)), null);
        if (!Exists(key))
            return new ReviewLookup(ReviewLookupKind.New, Fill(Load(key), cpl, pkls, title), null);
        var existing = Fill(Load(key), cpl, pkls, null);
        if (norm.Length == 0 || existing.KnowsTitle(norm) || UnreadableFor(key) is not null)
            return new ReviewLookup(ReviewLookupKind.Found, existing, null);
        var separate = new PackageReview { PackageKey = ReviewPackageKey.Variant(key, norm), CplId = cpl, PklIds = pkls, Title = title ?? "" };
        return new ReviewLookup(ReviewLookupKind.TitleMismatch, separate, existing);
    }

    /// <summary>File this title under the existing review and return it.</summary>
    public PackageReview UseExisting(ReviewLookup lookup, string newTitle)
    {
        var review = lookup.Existing ?? lookup.Review!;
        review.AddKnownTitle(ReviewPackageKey.NormaliseTitle(newTitle));
        Save(review);
        return review;
    }

    /// <summary>Start a separate review for this title, keyed apart from the existing one.</summary>
    public PackageReview StartSeparate(ReviewLookup lookup)
    {
        var review = lookup.Review!;
        review.SeparateChosen = true;
        Save(review);
        return review;
    }

    private static PackageReview Fill(PackageReview r, string cpl, List<string> pkls, string? title)
    {
        if (r.CplId.Length == 0) r.CplId = cpl;
        if (r.PklIds.Count == 0) r.PklIds = pkls;
        if (r.Title.Length == 0 && title is not null) r.Title = title;
        return r;
    }
}
