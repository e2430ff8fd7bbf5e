namespace SelreRa.Core.Review;

/// <summary>
/// Deciding who is at this checker's keyboard, and keeping the room's file of names in step.
///
/// A reviewer has an ID and a set of initials made when they joined the roster. This is where those are decided.
/// </summary>
public static class ActiveReviewer
{
    /// <summary>
    /// Null becomes empty before trimming, so every caller can pass unset fields and compare
    /// lengths without a null check.
    /// </summary>
    static string T(string s) => (s ?? "").Trim();

    /// <summary>Who <paramref name="name"/> is on <paramref name="roster"/>, with the remembered ID preferred.</summary>
    public static ReviewerIdentity Resolve(ReviewerRoster roster, string rememberedId, string name, string role, string company, string email)
    {
        var who = T(name);
        if (who.Length == 0) return ReviewerIdentity.None;
        var id = roster.IdFor(who, T(rememberedId));
        // An ID the roster hands back but no longer finds falls through to the typed details
        // rather than failing.
        if (id.Length > 0 && roster.Find(id) is { } person)
            return new(person.Id, person.Name, person.Role, person.Company, person.Email, person.Initials, true);
        // Not on the roster: the typed details stand, and the initials are whatever they work out to.
        return new("", who, T(role), T(company), T(email), Reviewer.InitialsOf(who), false);
    }

    /// <summary>
    /// Add <paramref name="name"/> (or correct the entry already at <paramref name="id"/>) to the roster, keeping
    /// the initials they have stamped with if nothing about them has changed. Returns the person's entry, or
    /// <c>null</c> if the roster rejects the change, together with the roster's check. When <paramref name="id"/>
    /// is empty a new entry is made.
    /// </summary>
    public static (Reviewer? Person, ReviewerRoster.Check) Update(ReviewerRoster roster, string id, string name, string role, string company, string email,
                                                                  string? initials = null, bool? canApprove = null)
    {
        // An ID that is blank or unknown leaves this with no prior entry, so the change is written
        // as a new person with an empty ID.
        var have = T(id).Length > 0 ? roster.Find(T(id)) : null;
        var person = new Reviewer
        {
            Id = have?.Id ?? "",
            Name = T(name),
            Role = T(role),
            Company = T(company),
            Email = T(email),
            // No initials asked for, and their name unchanged: keep the ones they already have. A name change is a
            // different person's mark, so their initials are made again.
            Initials = initials is null ? KeptInitials(have, T(name)) : T(initials),
            CanApprove = canApprove ?? have?.CanApprove ?? true,
        };

        var check = roster.Validate(person);
        // The roster is only written when its check passes; a rejected change leaves it untouched
        // and hands the check back for the caller to show.
        return check.Ok ? (roster.Upsert(person), check) : ((Reviewer?)null, check);
    }

    /// <summary>
    /// Initials are only dropped for remaking when they still equal what the old name produced and
    /// the name itself has changed; hand-picked initials survive a rename.
    /// </summary>
    static string KeptInitials(Reviewer? have, string newName)
        => have != null && string.Equals(have.Initials, Reviewer.InitialsOf(have.Name), StringComparison.OrdinalIgnoreCase)
           && !string.Equals(have.Name, newName, StringComparison.OrdinalIgnoreCase)
            // They kept their automatic initials but changed their name: let it be remade from the new name.
            ? ""
            : have?.Initials ?? "";

    /// <summary>
    /// Say who is reviewing now, and keep the roster in step with them.
    ///
    /// When the name is someone not yet on the roster, that person is added, with any free set of initials if
    /// their automatic ones are taken. When the name is already on the roster and the details are asserted, the
    /// typed role, company and email are written back so the marks that follow carry them.
    /// </summary>
    public static Applied Apply(ReviewerRoster roster, string currentId, string currentName, string currentRole, string currentCompany, string currentEmail,
                                string name, string role, string company, string email, bool detailsAsserted)
    {
        var current = Resolve(roster, currentId, currentName, currentRole, currentCompany, currentEmail);
        var who = T(name);
        if (who.Length == 0) return new(ReviewerIdentity.None, ReviewerRoster.Check.Fine, false);

        // Comparison ignores case, so retyping the same name in other capitals still counts as the
        // same reviewer and keeps the remembered ID.
        var same = string.Equals(who, T(currentName), StringComparison.OrdinalIgnoreCase);
        var asserted = detailsAsserted || same;
        // The others only move when they are being asserted. A name typed while the role, company and email shown
        // are still someone else's must not carry them over; what has been asserted is taken, a blank included.
        var newRole = asserted ? T(role) : "";
        var newCompany = asserted ? T(company) : "";
        var newEmail = asserted ? T(email) : "";

        // The remembered ID is only reused when the name is unchanged; a different name elsewhere on the roster
        // has to resolve to its own person, never to the name just given up.
        var id = roster.IdFor(who, same ? T(currentId) : "");
        if (id.Length > 0 && roster.Find(id) is { } person)
        {
            // An archived entry is only refused when switching to them by a new name; the reviewer
            // already at the keyboard keeps working under it.
            if (!same && person.Archived)
                return new(current, new(ReviewerRoster.Problem.Duplicate, $"{person.Display} is archived: restore them on the roster to review as them.", null), false);
            if (!asserted)
                // Nothing about them is asserted, so there is nothing to correct.
                return new(Of(person), ReviewerRoster.Check.Fine, false);
            // A snapshot of the roster is taken so the result can say whether this correction
            // changed anything at all, not just whether it passed.
            var before = roster.ToJson();
            // A name that differs from the remembered one keeps the roster's spelling of it.
            var (corrected, check) = Update(roster, person.Id, same ? who : person.Name, newRole, newCompany, newEmail);
            return corrected is null
                ? new(current, check, false)
                : new(Of(corrected), check, roster.ToJson() != before);
        }

        // A name the roster knows but could not settle on one entry for is not added again: the typed details stand.
        if (roster.FindByName(who) is not null)
            return new(new("", who, newRole, newCompany, newEmail, Reviewer.InitialsOf(who), false), ReviewerRoster.Check.Fine, false);

        // An empty ID makes Update create an entry rather than correct one.
        var (added, addCheck) = Update(roster, "", who, newRole, newCompany, newEmail);
        // Their name's automatic initials may be taken: let them have the suggested free set rather than none.
        if (added is null && addCheck.Kind == ReviewerRoster.Problem.InitialsTaken
            && addCheck.Suggestion is { Length: > 0 } free)
            (added, addCheck) = Update(roster, "", who, newRole, newCompany, newEmail, free);

        // On failure the previous reviewer stays current, so a rejected name never leaves the
        // keyboard with nobody on it.
        return added is not null
            ? new(Of(added), addCheck, true)
            : new(current, addCheck, false);
    }

    static ReviewerIdentity Of(Reviewer p)
        => new(p.Id, p.Name, p.Role, p.Company, p.Email, p.Initials, true);

    /// <summary>Who is reviewing after <see cref="Apply"/>, the roster's check, and whether the roster was changed.</summary>
    public sealed record Applied(ReviewerIdentity Who, ReviewerRoster.Check Check, bool RosterChanged);

    /// <summary>What should happen to the roster when the remembered ID no longer matches the name, or nothing does.</summary>
    public sealed record MigrationStep(MigrationKind Kind, string PersonId, string Note,
        bool DetailsAreTheirs = true);

    /// <summary>
    /// The steps PlanMigration can propose; it only plans, and changes nothing on the roster
    /// itself.
    /// </summary>
    public enum MigrationKind
    {
        /// <summary>Nothing to do: remembered and roster agree.</summary>
        Nothing,

        /// <summary>The name is on the roster under an entry the remembered ID had drifted from.</summary>
        SetId,

        /// <summary>The remembered details are the newest known for this reviewer: write them back to the roster.</summary>
        UpdateRoster,

        /// <summary>A name typed by hand that the roster does not have: add it, letting the name make the initials.</summary>
        AddToRoster,

        /// <summary>The name is on the roster more than once; nothing is chosen for them.</summary>
        Ambiguous,
    }

    /// <summary>
    /// Work out what to do about a remembered reviewer (ID, name, role, company and email) against the roster:
    /// nothing, remember their roster ID, write the remembered details back, add them, or refuse when the name
    /// is ambiguous. Remembered details only count as the person's own when the remembered ID names them.
    /// </summary>
    public static MigrationStep PlanMigration(ReviewerRoster roster, string rememberedId, string name, string role, string company, string email)
    {
        var who = T(name);
        var id = T(rememberedId);
        if (who.Length == 0)
            return new(MigrationKind.Nothing, "", "no reviewer is remembered");

        // An ID the roster no longer has gives no remembered person, so the details are treated as
        // this name's own.
        var remembered = id.Length > 0 ? roster.Find(id) : null;
        // The remembered details only mean the roster person they were resolved for when they name them.
        var namesSee = remembered is not null && !string.Equals(remembered.Name, who, StringComparison.OrdinalIgnoreCase);
        // Blank role, company and email are taken as nothing remembered, so they never overwrite
        // the roster with blanks.
        var bare = T(role).Length == 0 && T(company).Length == 0 && T(email).Length == 0;

        var target = roster.IdFor(who, id);
        if (target.Length > 0 && roster.Find(target) is { } person)
        {
            var same = Same(person.Role, role) && Same(person.Company, company) && Same(person.Email, email);
            // Remembered details win only when they differ, belong to this name and are not all
            // blank.
            if (!same && !namesSee && !bare)
                return new(MigrationKind.UpdateRoster, person.Id,
                    $"the remembered role, company or email of {person.Name} differs from the roster's; the remembered ones are what has been printed, so the roster takes them");
            var kept = same ? "" : namesSee ? " (the remembered role, company and email were another person's: the roster's are kept)"
                                            : " (no role, company or email was remembered: the roster's are kept)";
            // SetId only when the roster settled on a different entry from the remembered ID; with
            // a drifted ID the details flag is false when they were another person's.
            return target != id
                ? new(MigrationKind.SetId, person.Id, $"{person.Name} is on the roster; their ID is now remembered{kept}", !namesSee)
                : new(MigrationKind.Nothing, person.Id, $"{person.Name} is on the roster and remembered by ID", true);
        }

        // A name the roster holds but could not resolve to one entry: adding another would make a third, so
        // the reviewer has to choose themselves.
        if (roster.FindByName(who) is not null)
            return new(MigrationKind.Ambiguous, "", $"more than one person on the roster is named {who}; choose yourself on the roster");
        return new(MigrationKind.AddToRoster, "", $"{who} was typed but is not on the roster; they are added" + (namesSee ? " without the remembered role, company and email, which were another person's" : ""), !namesSee);
    }

    /// <summary>
    /// Case-sensitive, unlike the name checks, so a change of capitals in a role or email still
    /// counts as a difference to write back.
    /// </summary>
    static bool Same(string a, string b)
        => string.Equals(T(a), T(b), StringComparison.Ordinal);
}
