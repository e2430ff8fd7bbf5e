using SelreRa.Core.Common;
using SelreRa.Core.Review;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// Who is using SelreRa on this machine: the name that goes on marker
/// judgments and on review notes; a roster of people this app has seen
/// before; and keeping the stored reviewer in step with that roster.
///
/// The roster is shared by every host application on the machine.
/// </summary>
public sealed class ReviewingPerson
{
    /// <summary>
    /// Roster folder as given; nothing here creates it, so a machine with no roster writes nothing
    /// until a save.
    /// </summary>
    private readonly string _directory;
    private readonly Action<string> _log;
    private readonly Func<Exception, string> _plainReason;
    private ReviewerRoster _roster;
    private RosterStore _store;

    /// <summary>
    /// Where the roster lives on the reviewing machine: the shared dcp folder.
    /// Not created here: loading a machine with nothing in it writes nothing.
    /// </summary>
    public static string RosterFolder => AppDataFolders.DcpRoot;

    /// <param name="rosterDirectory">Where roster.json sits: the shared
    /// roster folder, so reviewers share who is reviewing.</param>
    /// <param name="log">The host app's session log: failed roster saves and
    /// the reviewer tidy-up are written there in plain words.</param>
    public ReviewingPerson(string rosterDirectory, Action<string> log, Func<Exception, string> plainSaveReason = null)
    {
        _directory = rosterDirectory;
        _log = log;
        // Callers may supply their own wording for save failures; without one, the shared plain
        // reasons are used.
        _plainReason = plainSaveReason ?? PlainSaveReason;
    }

    /// <summary>
    /// The reason a roster could not be saved, in the words a user can act on.
    /// </summary>
    public static string PlainSaveReason(Exception ex) => ex switch
    {
        UnauthorizedAccessException =>
            "the app is not allowed to write to its review folder.",
        IOException io when (io.HResult & 0xffff) is 28 or 112 =>
            "the disk is full.",
        DirectoryNotFoundException =>
            "the review folder is not there (a drive that was unplugged or a folder that was moved).",
        IOException =>
            "the file could not be written (another program may be using it, or the drive is not available).",
        _ => "the review could not be turned into a file."
    };

    /// <summary>
    /// Whether judging can start: there is a name, and, where the reviewer
    /// only chooses from the roster (`onRoster`), that they are on it and not archived.
    /// </summary>
    public bool IsReady(bool onRoster = false) => Name.Length > 0 && (!onRoster || Roster.Find(CurrentId) is { Archived: false });

    /// <summary>Raised when who is reviewing changes: the
    /// button's caption and where the session log writes.</summary>
    public event Action Changed;

    /// <summary>Raised when whether the roster can be saved changes, so an
    /// open manager offers Try again instead of telling people to use this
    /// machine.</summary>
    public event Action SaveProblemChanged;

    /// <summary>Whether the roster has been loaded yet.</summary>
    public bool Loaded => _roster is not null;

    /// <summary>The roster, loaded on first use.</summary>
    public ReviewerRoster Roster => _roster ??= LoadRoster();

    /// <summary>
    /// roster.json is in a shape this software does not know. Non-null means the
    /// panel shows the repair rather than a roster that can be written over it.
    /// </summary>
    public string RosterProblem => _store?.Problem;

    /// <summary>
    /// The last time the roster would not save, in plain words; null once a save
    /// worked again.
    /// </summary>
    public string SaveError { get; private set; }

    /// <summary>
    /// Loads once, through a store kept for later saves. The identity migration runs only when
    /// roster.json was understood, so a roster in an unknown shape is never written over by it.
    /// </summary>
    private ReviewerRoster LoadRoster()
    {
        // The same store instance is reused by Save, so its Problem stays visible to the panel.
        RosterStore store = _store ??= new RosterStore(_directory);
        ReviewerRoster roster = store.Load();
        // Identity moved from the reviewer's own preferences to where the roster is
        // the authority. Done once.
        if (store.Problem == null) { MigrateReviewerIdentity(roster); }
        return roster;
    }

    private void MigrateReviewerIdentity(ReviewerRoster roster)
    {
        // A "1" marks the migration done; any failure below leaves it unset so it runs again next
        // load.
        if (UserPrefs.Get("review.identityMigrated", "") == "1") { return; }
        string id = UserPrefs.Get("review.id", "");
        string name = UserPrefs.Get("review.name", "");
        string role = UserPrefs.Get("review.role", ""), company = UserPrefs.Get("review.company", ""), email = UserPrefs.Get("review.email", "");
        ActiveReviewer.MigrationStep step = ActiveReviewer.PlanMigration(roster, id, name, role, company, email);
        // When the plan says the stored role, company and email are not this person's, they are
        // dropped rather than carried onto the roster entry.
        if (!step.DetailsAreTheirs) { role = ""; company = ""; email = ""; }
        try
        {
            bool changed = false;
            switch (step.Kind)
            {
                case ActiveReviewer.MigrationKind.SetId:
                    UserPrefs.Set("review.id", step.PersonId); break;
                // Tidy updates the existing roster entry; if the roster's check refuses, the
                // roster's details are kept and the stored id still moves to that person.
                case ActiveReviewer.MigrationKind.UpdateRoster:
                    (Reviewer tidied, ReviewerRoster.Check check) = ActiveReviewer.Update(roster, step.PersonId, name, role, company, email);
                    changed = tidied != null;
                    if (tidied is null)
                    {
                        _log($"[review] reviewer tidy-up: the roster's details are kept ({check.Message})");
                    }
                    UserPrefs.Set("review.id", step.PersonId); break;
                // Add is tried up to three ways: as stored; without an email that belongs to
                // someone else; then with the roster's suggestion and only an email that looks
                // right.
                case ActiveReviewer.MigrationKind.AddToRoster:
                    (Reviewer added, ReviewerRoster.Check at) = ActiveReviewer.Update(roster, "", name, role, company, email);
                    if (added is null && at.Kind == ReviewerRoster.Problem.EmailBelongsToSomeoneElse)
                    {
                        (added, at) = ActiveReviewer.Update(roster, "", name, role, company, "");
                    }
                    if (added is null && at.Suggestion is { Length: > 0 })
                    {
                        (added, at) = ActiveReviewer.Update(roster, "", name, role, company, ReviewerRoster.EmailLooksRight(email) ? email : "", at.Suggestion);
                    }
                    changed = added is not null;
                    if (added is not null)
                    {
                        UserPrefs.Set("review.id", added.Id);
                    }
                    else
                    {
                        _log($"[review] reviewer tidy-up: {name} was not added to the roster ({at.Message})");
                    }
                    break;
            }
            // The roster is written only when an entry was actually changed or added.
            if (changed) { _store.Save(roster); }
            ReviewerIdentity who = ActiveReviewer.Resolve(roster, UserPrefs.Get("review.id", ""), name, role, company, email);
            // The local copy is refreshed from the roster only when the reviewer resolved to a
            // roster entry, so an unresolved name keeps its typed details.
            if (who.OnRoster) { StoreReviewerCopy(who); }
            UserPrefs.Set("review.identityMigrated", "1");
            _log("[review] reviewer tidy-up (" + step.Kind + "): " + step.Note + ".");
        }
        catch (Exception ex)
        {
            // Any exception, including a failed save, ends the migration without the done flag, so
            // it is retried on the next load.
            _log($"[review] reviewer tidy-up did not finish and will run again: {ex.Message}");
        }
    }

    /// <summary>
    /// The review's own preferences, which nothing outside this panel needs to read by name.
    /// </summary>
    private static void StoreReviewerCopy(ReviewerIdentity who)
    {
        UserPrefs.Set("review.id", who.Id);
        UserPrefs.Set("review.name", who.Name);
        UserPrefs.Set("review.role", who.Role);
        UserPrefs.Set("review.company", who.Company);
        UserPrefs.Set("review.email", who.Email);
    }

    /// <summary>
    /// Every change of reviewer goes through here so the stored copy is written before Changed
    /// fires.
    /// </summary>
    private void SetReviewer(ReviewerIdentity who)
    {
        StoreReviewerCopy(who);
        Changed?.Invoke();
    }

    /// <summary>The current reviewer's name (may be empty).</summary>
    public string Name => UserPrefs.Get("review.name", "");

    /// <summary>The current reviewer's role or title (may be empty).</summary>
    public string Role => UserPrefs.Get("review.role", "");

    /// <summary>The current reviewer's company (may be empty).</summary>
    public string Company => UserPrefs.Get("review.company", "");

    /// <summary>
    /// The current reviewer's email (may be empty).
    /// </summary>
    public string Email => UserPrefs.Get("review.email", "");

    /// <summary>
    /// The current reviewer's identity on the roster, from the stored id and the name.
    /// </summary>
    public string CurrentId => Roster.IdFor(Name, UserPrefs.Get("review.id", ""));

    /// <summary>The reviewer exactly as typed, resolved against the roster without the stored id.</summary>
    public ReviewerIdentity Typed() => ActiveReviewer.Resolve(Roster, "", Name, Role, Company, Email);

    /// <summary>
    /// Put the active reviewer down as they were typed. Typing someone already on the roster takes that person;
    /// when the roster changed and the check passed, the roster is saved.
    /// </summary>
    public ReviewerRoster.Check Apply(string name, string role, string company, string email, bool detailsAsserted)
    {
        // Apply works from both the stored reviewer and the newly typed one, so the roster check
        // can tell an edit of the same person from choosing someone else.
        ActiveReviewer.Applied done = ActiveReviewer.Apply(Roster, UserPrefs.Get("review.id", ""), Name, Role, Company, Email,
            name, role, company, email, detailsAsserted);
        // Saves only when the check passed and the roster changed; a failed check leaves the
        // roster file untouched.
        if (done.Check.Ok && done.RosterChanged) { Save(); }
        // On a failed check the reviewer is re-resolved from what was stored, so Changed still
        // fires with the current person.
        SetReviewer(done.Check.Ok ? done.Who : ActiveReviewer.Resolve(Roster, UserPrefs.Get("review.id", ""), Name, Role, Company, Email));
        return done.Check;
    }

    /// <summary>
    /// Take up whatever the roster now says about ourselves - a new name,
    /// a new email, a new spelling - but only when the person is a known one.
    /// Nothing when the roster does not know us.
    /// </summary>
    public void RefreshFromRoster()
    {
        // The stored id wins: a known id takes up the roster's current name, email and spelling.
        Reviewer known = Roster.Find(UserPrefs.Get("review.id", ""));
        if (known is not null)
        {
            SetReviewer(new ReviewerIdentity(known.Id, known.Name, known.Role, known.Company, known.Email, known.Initials, true));
        }
        else
        {
            // Without a known id, the stored details are matched against the roster and taken up
            // only on a match; otherwise nothing changes.
            ReviewerIdentity on = ActiveReviewer.Resolve(Roster, UserPrefs.Get("review.id", ""), Name, Role, Company, Email);
            if (on.OnRoster) { SetReviewer(on); }
        }
    }

    /// <summary>Take a roster entry: the active reviewer is then that person.</summary>
    public void Choose(Reviewer r) => SetReviewer(new ReviewerIdentity(r.Id, r.Name, r.Role, r.Company, r.Email, r.Initials, true));

    /// <summary>
    /// Write the roster; true when it is on disk.
    /// Raises SaveProblemChanged on a failure, and when a good save follows a failure.
    /// </summary>
    public bool Save()
    {
        try
        {
            (_store ??= new RosterStore(_directory)).Save(Roster);
            if (SaveError is not null)
            {
                _log("[review] roster saved after an earlier failure.");
                SaveError = null;
                SaveProblemChanged?.Invoke();
            }
            return true;
        }
        catch (Exception ex)
        {
            // Only the first failure in a run is logged; repeated failures update SaveError and
            // raise the event without flooding the log.
            bool firstMiss = SaveError is null;
            SaveError = _plainReason(ex);
            if (firstMiss) { _log($"[review] could not save the roster: {ex.Message}"); }
            SaveProblemChanged?.Invoke();
            return false;
        }
    }

    /// <summary>Caption for the top bar: two initials once there is a name.</summary>
    public string ButtonText
    {
        get
        {
            if (Name.Length <= 0)
            {
                return "Reviewer…";
            }

            string id = CurrentId;
            // With no roster id, the name is looked up instead; if neither finds an entry,
            // initials come from the name itself.
            Reviewer onRoster = id is { Length: > 0 } ? Roster.Find(id) : Roster.FindByName(Name);
            string initials = onRoster?.Initials is { Length: > 0 } ? onRoster.Initials : Reviewer.InitialsOf(Name);
            return $"Reviewer: {initials}";
        }
    }

    /// <summary>Tooltip: the full name and where the click leads (roster
    /// included), and what the click is for while nobody is set.</summary>
    public string ButtonTip => Name.Length > 0
        ? $"Reviewing as {Name}"
          + (Role.Length > 0 ? ", " + Role : "")
          + (Company.Length > 0 ? ", " + Company : "")
          + ". Click to change who is reviewing, change your details or manage the roster."
        : "Choose who is reviewing, or add yourself. Their name goes on every judgment, note, verdict and sign-off.";
}
