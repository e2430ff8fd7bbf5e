using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SelreRa.Core.Review;

/// <summary>
/// Who may record a review, and who may sign off one.
/// </summary>
public sealed class ReviewerRoster
{
    public sealed record Check(Problem Kind, string Message, string? Suggestion = null)
    {
        public static readonly Check Fine = new(Problem.None, "");
        public bool Ok => Kind == Problem.None;
    }

    public enum Problem
    {
        None,
        NameRequired,
        Duplicate,
        InitialsTaken,
        BadEmail,
        EmailBelongsToSomeoneElse,
    }

    /// <summary>
    /// An email with the right shape: something, then an @, then something, then a full stop and a
    /// domain. This is not a test that the address receives mail, only that it is plausibly one, so
    /// a typo is caught before it is written into a signature block.
    /// </summary>
    public static bool EmailLooksRight(string? email)
    {
        // An empty address is accepted because the email is optional, as the message in Validate
        // tells the user.
        string e = (email ?? "").Trim();
        if (e.Length == 0)
        {
            return true;
        }
        int at = e.IndexOf('@');
        // This rejects a missing @, an @ at the very start, and more than one @.
        if (at <= 0 || at != e.LastIndexOf('@'))
        {
            return false;
        }
        if (e.Any(char.IsWhiteSpace))
        {
            return false;
        }
        int dot = e.IndexOf('.', at);
        return dot > at + 1 && dot < e.Length - 1;
    }

    public int Version { get; set; } = 1;
    public List<Reviewer> Reviewers { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// This lets Load tell a file written by a later format apart from a damaged one, so the user
    /// gets the right message. Anything that does not parse counts as not newer.
    /// </summary>
    public static bool IsNewerVersion(string text)
    {
        try
        {
            ReviewerRoster? r = JsonSerializer.Deserialize<ReviewerRoster>(text, Json);
            return r is not null && r.Version > 1;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return false;
        }
    }

    public static ReviewerRoster? FromJson(string text)
    {
        try
        {
            ReviewerRoster? r = JsonSerializer.Deserialize<ReviewerRoster>(text, Json);
            // Only version 1 is read. A higher version is refused here rather than read in part,
            // and IsNewerVersion then reports it.
            if (r?.Reviewers is null || r.Version != 1)
            {
                return null;
            }
            // JSON may hold null entries or null strings. Clearing them here lets every later Trim
            // and comparison assume non-null text.
            r.Reviewers.RemoveAll(x => x is null);
            foreach (Reviewer x in r.Reviewers)
            {
                x.Id ??= "";
                x.Name ??= "";
                x.Role ??= "";
                x.Company ??= "";
                x.Email ??= "";
                x.Initials ??= "";
            }
            return r;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    // ---- Identity -------------------------------------------------------------------------------

    public Reviewer? Find(string id) => Reviewers.FirstOrDefault(r => r.Id == id);

    /// <summary>Who a name belongs to when reviews stored only a name, matched without regard to case and surrounding spaces.</summary>
    public Reviewer? FindByName(string name)
    {
        return Reviewers.FirstOrDefault(r => string.Equals(r.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds, or, when the person is already there, replaces. Returns the stored record.</summary>
    public Reviewer? Upsert(Reviewer r)
    {
        bool canApprove = r.CanApprove;
        string name = (r.Name ?? "").Trim();
        if (name.Length == 0)
        {
            return null;
        }
        var fresh = new Reviewer
        {
            Id = (r.Id ?? "").Trim(),
            Name = name,
            Role = (r.Role ?? "").Trim(),
            Company = (r.Company ?? "").Trim(),
            Email = (r.Email ?? "").Trim(),
            Initials = (r.Initials ?? "").Trim().ToUpperInvariant(),
            CanApprove = canApprove,
        };
        if (fresh.Initials.Length == 0)
        {
            fresh.Initials = Reviewer.InitialsOf(name);
        }

        // Without an id there is nothing to match, so the person is always added as new.
        Reviewer? existing = fresh.Id.Length > 0 ? Find(fresh.Id) : null;
        if (existing is null)
        {
            if (fresh.Id.Length == 0)
            {
                // A new id is ten hex characters taken from a fresh Guid.
                fresh.Id = Guid.NewGuid().ToString("N")[..10];
            }
            Reviewers.Add(fresh);
            return fresh;
        }

        // The existing object is updated in place, so references already handed out stay valid.
        // Archived and ArchivedUtc are left as they were.
        existing.Name = fresh.Name;
        existing.Role = fresh.Role;
        existing.Company = fresh.Company;
        existing.Email = fresh.Email;
        existing.Initials = fresh.Initials;
        existing.CanApprove = fresh.CanApprove;
        return existing;
    }

    /// <summary>
    /// The identifier to store for a person a review names. Matched first by the id already held in
    /// the review (the same person, even when their name was later corrected), then by the name alone
    /// when exactly one reviewer carries it. Several reviewers sharing a name yield the empty
    /// identifier, so a person is never attached to some record of someone else's with the same name,
    /// and a person no longer on the roster keeps the name but holds the empty identifier.
    /// </summary>
    public string IdFor(string? name, string? rememberedId)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0)
        {
            return "";
        }
        if (!string.IsNullOrEmpty(rememberedId))
        {
            Reviewer? byId = Find(rememberedId);
            // A name no one on the roster carries is taken as this person's name before a correction.
            if (byId is not null && (string.Equals(byId.Name, name, StringComparison.OrdinalIgnoreCase) || FindByName(name) is null))
            {
                return byId.Id;
            }
        }
        // Two matches are enough to know the name is ambiguous, so the search stops there.
        List<Reviewer> named = Reviewers.Where(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        return named.Count == 1 ? named[0].Id : "";
    }

    public bool Remove(string id) => Reviewers.RemoveAll(r => r.Id == id) > 0;

    /// <summary>
    /// Stops using a person, while keeping them. A review names the person and their initials, so a
    /// removed record would leave a signature nobody could account for, and the reports that carry
    /// the record would no longer reconcile against the roster. Archiving keeps the record exactly as
    /// it was and simply stops the person being offered for new reviews.
    /// </summary>
    public bool Archive(string id, DateTime atUtc)
    {
        Reviewer? r = Find(id);
        if (r is null)
        {
            return false;
        }
        // Archiving again keeps the first archive time.
        if (!r.Archived)
        {
            r.Archived = true;
            r.ArchivedUtc = atUtc;
        }
        return true;
    }

    /// <summary>Puts an archived person back on the roster. If their initials have been taken in that time, new ones are given to them rather than refused.</summary>
    public bool Restore(string id)
    {
        Reviewer? r = Find(id);
        if (r is null)
        {
            return false;
        }
        r.Archived = false;
        r.ArchivedUtc = null;
        // Archived people never hold initials in these checks, so someone may have taken these
        // initials while this person was away. Only active holders other than this person count.
        if (Reviewers.Any(x => !x.Archived && x.Id != r.Id && string.Equals(x.Initials, r.Initials, StringComparison.OrdinalIgnoreCase)))
        {
            r.Initials = FreeInitials(r.Name, r.Id);
        }
        return true;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public IReadOnlyList<Reviewer> InOrder(bool includeArchived = false) =>
        Reviewers.Where(r => includeArchived || !r.Archived).OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();

    // ---- Checking a new person ------------------------------------------------------------------

    /// <summary>
    /// Says, before anything is written, whether a person may be added, and why not when not.
    ///
    /// <para>Initials carry the meaning once a printed review is shared, so two reviewers holding the
    /// same ones would be ambiguous. When these are taken, a free pair is suggested.</para>
    /// </summary>
    public Check Validate(Reviewer r)
    {
        string name = (r.Name ?? "").Trim();
        if (name.Length == 0)
        {
            return new Check(Problem.NameRequired, "A name is needed.");
        }
        if (!EmailLooksRight(r.Email))
        {
            return new Check(Problem.BadEmail,
                "That email address does not look right (it needs a name, an @ and a domain). Leave it empty if you would rather not give one.");
        }
        string company = (r.Company ?? "").Trim();
        // An archived twin still counts as a duplicate, so the user is sent to Restore instead of
        // creating a second record.
        Reviewer? twin = Reviewers.FirstOrDefault(x => x.Id != (r.Id ?? "")
            && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Company, company, StringComparison.OrdinalIgnoreCase));
        if (twin is not null)
        {
            return new Check(Problem.Duplicate,
                twin.Archived
                    ? twin.Display + " is on the roster but archived. Restore them instead of adding them again."
                    : twin.Display + " is already on the roster. Choose them from the list instead of adding them again.");
        }
        string email = (r.Email ?? "").Trim();
        Reviewer? owner = email.Length == 0 ? null : Reviewers.FirstOrDefault(x => x.Id != (r.Id ?? "")
            && string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
        if (owner is not null)
        {
            return new Check(Problem.EmailBelongsToSomeoneElse, "That email address is already " + owner.Display + "'s.");
        }
        string ini = (r.Initials ?? "").Trim().ToUpperInvariant();
        if (ini.Length == 0)
        {
            ini = Reviewer.InitialsOf(name);
        }
        // Unlike the duplicate check, archived reviewers do not block initials, and the person
        // being edited is excluded by id.
        Reviewer? holder = Reviewers.FirstOrDefault(x => !x.Archived && x.Id != (r.Id ?? "")
            && string.Equals(x.Initials, ini, StringComparison.OrdinalIgnoreCase));
        if (holder is not null)
        {
            string pair = FreeInitials(name, r.Id ?? "");
            return new Check(Problem.InitialsTaken,
                "The initials " + ini + " are already " + holder.Name + "'s. " + pair + " is free.",
                pair);
        }
        return Check.Fine;
    }

    /// <summary>Initials free for this name, preferring one the form would have offered.</summary>
    public string FreeInitials(string name, string exceptId)
    {
        // The person named by exceptId is ignored, so their own current initials count as free for
        // them.
        bool Free(string s) => s.Length > 0 && !Reviewers.Any(x => !x.Archived && x.Id != exceptId
            && string.Equals(x.Initials, s, StringComparison.OrdinalIgnoreCase));
        string two = Reviewer.InitialsOf(name);
        string[] words = (name ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        // The fallback is the first two letters of the first word; for example, "Anna" gives "AN".
        string first = words.Length == 0 ? "" : words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant();
        if (Free(two))
        {
            return two;
        }
        if (Free(first))
        {
            return first;
        }
        // Numbered forms 2 to 99 are tried next, such as "AL2". After those, three random hex
        // characters are appended, which are not checked for a clash.
        for (int n = 2; n < 100; n++)
        {
            if (Free(two + n))
            {
                return two + n;
            }
        }
        return two + Guid.NewGuid().ToString("N")[..3].ToUpperInvariant();
    }

    // ---- Backup and merging ---------------------------------------------------------------------

    /// <summary>One person from a backup, and what would happen to them here.</summary>
    public sealed record MergeStep(string Action, Reviewer Incoming, Reviewer? Mine, IReadOnlyList<string> Changes);

    /// <summary>
    /// Who in a backup is already held here, and as what, so the screen can say <em>Update</em> rather
    /// than <em>Add</em> before anything is written. A person the backup remembers by id is matched on
    /// that id first, then by name and company, so they are kept as one person rather than becoming
    /// a second signature line.
    /// </summary>
    private Reviewer? MatchFor(Reviewer o) =>
        (o.Id.Length > 0 ? Find(o.Id) : null)
        ?? Reviewers.FirstOrDefault(r => string.Equals(r.Name, o.Name.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Company, (o.Company ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Nothing is written here. It reports per person what Merge would do, using the same matching.
    /// </summary>
    public IReadOnlyList<MergeStep> PlanMerge(ReviewerRoster other)
    {
        List<MergeStep> steps = new();
        // Nameless entries are skipped here exactly as in Merge, so the plan and the result list
        // the same people.
        foreach (Reviewer o in other.Reviewers.Where(o => (o.Name ?? "").Trim().Length > 0))
        {
            Reviewer? have = MatchFor(o);
            if (have is null)
            {
                steps.Add(new MergeStep("Add", o, null, Array.Empty<string>()));
                continue;
            }
            List<string> ch = new();
            void Diff(string what, string a, string b)
            {
                // Values are trimmed but compared by case, so a change in capitalisation alone is
                // reported as an update.
                if (!string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal))
                {
                    ch.Add(what + ": " + ((a ?? "").Length == 0 ? "(empty)" : a) + " to " + ((b ?? "").Length == 0 ? "(empty)" : b));
                }
            }
            // Initials are derived the same way Upsert stores them, so a backup without initials
            // does not show a false change.
            string oIni = (o.Initials ?? "").Trim().ToUpperInvariant();
            if (oIni.Length == 0)
            {
                oIni = Reviewer.InitialsOf(o.Name);
            }
            Diff("Name", have.Name, o.Name.Trim());
            Diff("Role", have.Role, o.Role);
            Diff("Company", have.Company, o.Company);
            Diff("Email", have.Email, o.Email);
            Diff("Initials", have.Initials, oIni);
            if (have.CanApprove != o.CanApprove)
            {
                ch.Add("May sign approvals: " + (have.CanApprove ? "yes" : "no") + " to " + (o.CanApprove ? "yes" : "no"));
            }
            steps.Add(new MergeStep(ch.Count == 0 ? "Same" : "Update", o, have, ch));
        }
        return steps;
    }

    /// <summary>
    /// Takes a roster of the same shape, adding whoever is unknown and updating whoever is recognised.
    /// A backup reviewer is recognised by id, or else by name and company, so the same person on two
    /// computers does not become two.
    /// </summary>
    public (int added, int updated) Merge(ReviewerRoster other)
    {
        int added = 0, updated = 0;
        foreach (Reviewer o in other.Reviewers.Where(o => (o.Name ?? "").Trim().Length > 0))
        {
            Reviewer? have = MatchFor(o);
            var fresh = new Reviewer
            {
                Id = have?.Id ?? o.Id,
                Name = o.Name,
                Role = o.Role,
                Company = o.Company,
                Email = o.Email,
                Initials = o.Initials,
                CanApprove = o.CanApprove,
            };
            if (have is null)
            {
                string ini = (o.Initials ?? "").Trim().ToUpperInvariant();
                if (ini.Length == 0)
                {
                    ini = Reviewer.InitialsOf(o.Name);
                }
                if (Reviewers.Any(x => !x.Archived && string.Equals(x.Initials, ini, StringComparison.OrdinalIgnoreCase)))
                {
                    fresh.Initials = FreeInitials(o.Name, "");
                }
            }
            // Because Upsert returns null only for an empty name, which was filtered out above,
            // every entry counts as added or updated.
            Upsert(fresh);
            if (have is null)
            {
                added++;
            }
            else
            {
                updated++;
            }
        }
        return (added, updated);
    }
}

/// <summary>Reads and writes the roster.</summary>
public sealed class RosterStore
{
    public string Path { get; }
    public RosterStore(string directory) => Path = System.IO.Path.Combine(directory, "reviewers.json");

    /// <summary>Why the last load came back empty, or empty when it was the normal case; a caller must not write an empty roster over one it could not read.</summary>
    public string? Problem { get; private set; }

    public ReviewerRoster Load()
    {
        // Problem is cleared first so that a successful load leaves no stale reason behind. A
        // missing file is the normal empty case and sets no problem.
        Problem = null;
        try
        {
            if (File.Exists(Path))
            {
                string text = File.ReadAllText(Path);
                ReviewerRoster? r = ReviewerRoster.FromJson(text);
                if (r is not null)
                {
                    return r;
                }
                Problem = ReviewerRoster.IsNewerVersion(text)
                    ? "The reviewer roster was made by a newer SelreRa, so this one cannot read it. An empty roster is in use; the file is kept."
                    : "The reviewer roster file could not be read. An empty roster is in use; the file is kept as "
                      + System.IO.Path.GetFileName(Path) + ".unreadable-<time> when you next change it.";
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Problem = "The reviewer roster file could not be read (" + ex.Message + "). An empty roster is in use.";
        }
        return new ReviewerRoster();
    }

    public void Save(ReviewerRoster roster)
    {
        // The new roster is written to a temporary file and then moved into place, so a failed
        // write never leaves a half-written roster file.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        string tmp = Path + ".tmp";
        File.WriteAllText(tmp, roster.ToJson());
        // Never overwrite a file that could not be read: a roster with the lists the reviews were
        // taken against has to be kept somewhere, or a damaged file would take them down with it.
        if (File.Exists(Path) && !(Problem is null && ReviewerRoster.FromJson(File.ReadAllText(Path)) is not null))
        {
            File.Copy(Path, Path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), true);
        }
        File.Move(tmp, Path, true);
        // The file on disk now holds what was just written, so any earlier load problem no longer
        // applies.
        Problem = null;
    }
}
