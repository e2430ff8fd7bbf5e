using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreRa.Core.Review;

/// <summary>
/// Reads saved reviews to report where one person appears in them, without writing anything back.
/// </summary>
public static class RosterUse
{
    public sealed record Use(string Title, string File, int Records);

    public sealed record Result(IReadOnlyList<Use> Reviews, int Unreadable, int FilesChecked)
    {
        public bool Clear => Reviews.Count == 0 && Unreadable == 0;
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Walk every review in the folder and say what it says about this person. Nothing is changed: the file is loaded, read, and dropped.
    /// </summary>
    public static Result Find(string reviewDir, Reviewer person)
    {
        var found = new List<Use>();
        var unreadable = 0;
        var looked = 0;
        // A missing folder reads as an empty result with nothing looked at, so Clear is true.
        if (!Directory.Exists(reviewDir)) return new Result(found, 0, 0);

        // Only .json files at the top level of the folder are read; subfolders are not searched.
        foreach (var file in Directory.EnumerateFiles(reviewDir, "*.json"))
        {
            looked++;
            PackageReview? r;
            try { r = JsonSerializer.Deserialize<PackageReview>(File.ReadAllText(file), Json); }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            { unreadable++; continue; }
            // A file holding the JSON literal null loads without error but gives no review, so it
            // is counted as unreadable too.
            if (r is null) { unreadable++; continue; }

            var n = Count(r, person);
            if (n > 0)
                found.Add(new Use(r.Title.Length > 0 ? r.Title : Path.GetFileNameWithoutExtension(file),
                                  Path.GetFileName(file), n));
        }
        // Titles are sorted ignoring case; a review without a title is listed under its file name.
        return new Result(found.OrderBy(u => u.Title, StringComparer.OrdinalIgnoreCase).ToList(), unreadable, looked);
    }

    /// <summary>
    /// An account id, when the record has one, decides alone; the name, trimmed and compared
    /// ignoring case, is used only when the id is empty. An agent's entry never matches anyone.
    /// </summary>
    private static bool Is(Reviewer p, string id, string name, bool agent)
        => !agent && (id.Length > 0 ? id == p.Id
                                    : string.Equals((name ?? "").Trim(), p.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// How many things in a review say this person wrote or changed them — notes, the changes the history recorded, verdicts, checklist ticks, and the sign-off. A sign-off that carries no account to match is counted by name. An automated change is never theirs, so an agent's writing as them cannot make a person look to have given the work.
    /// </summary>
    public static int Count(PackageReview r, Reviewer p)
    {
        var n = 0;
        foreach (var x in r.Notes.Concat(r.RemovedNotes))
        {
            if (Is(p, x.AuthorId, x.Author, x.AuthorIsAgent)) n++;
            if (x.StatusBy.Length > 0 && Is(p, x.StatusById, x.StatusBy, x.StatusByAgent)) n++;
        }
        foreach (var f in r.Findings)
        {
            if (f.Status != FindingStatus.Unreviewed && Is(p, f.ReviewerId, f.Reviewer, f.ByAgent)) n++;
            n += f.History.Count(h => Is(p, h.ReviewerId, h.Reviewer, h.ByAgent));
        }
        n += r.Verdicts.Count(v => Is(p, v.ReviewerId, v.Reviewer, v.ByAgent));
        n += r.Checklist.Count(c => c.Done && Is(p, c.ReviewerId, c.Reviewer, c.ByAgent));
        // Sign-offs have no agent flag, so they are matched on id or name directly.
        n += r.SignOffs.Count(s => s.ReviewerId.Length > 0 ? s.ReviewerId == p.Id
                                                           : string.Equals(s.Name.Trim(), p.Name, StringComparison.OrdinalIgnoreCase));
        return n;
    }

    /// <summary>
    /// Did one person, as the text says they are, make every change this review holds? The sign-off is not counted. Judged on the record alone.
    /// </summary>
    public static bool AllByOnePerson(PackageReview review, string name, string id)
    {
        // Ids are compared only when both sides have one; otherwise names are compared trimmed and
        // ignoring case.
        bool mine(string rid, string rname)
            => rid.Length > 0 && id.Length > 0 ? rid == id
                                               : string.Equals((rname ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        var n = 0;
        foreach (var x in review.Notes.Concat(review.RemovedNotes).Where(x => !x.AuthorIsAgent)) { n++; if (!mine(x.AuthorId, x.Author)) return false; }
        foreach (var x in review.Notes.Concat(review.RemovedNotes).Where(x => x.StatusBy.Length > 0 && !x.StatusByAgent)) { n++; if (!mine(x.StatusById, x.StatusBy)) return false; }
        foreach (var x in review.Findings.Where(x => x.Status != FindingStatus.Unreviewed && !x.ByAgent)) { n++; if (!mine(x.ReviewerId, x.Reviewer)) return false; }
        foreach (var x in review.Findings.SelectMany(f => f.History).Where(x => !x.ByAgent)) { n++; if (!mine(x.ReviewerId, x.Reviewer)) return false; }
        foreach (var x in review.Verdicts.Where(x => !x.ByAgent)) { n++; if (!mine(x.ReviewerId, x.Reviewer)) return false; }
        foreach (var x in review.Checklist.Where(x => x.Done && !x.ByAgent)) { n++; if (!mine(x.ReviewerId, x.Reviewer)) return false; }
        // A review with no human change at all is not "all by one person", so this is false.
        return n > 0;
    }
}
