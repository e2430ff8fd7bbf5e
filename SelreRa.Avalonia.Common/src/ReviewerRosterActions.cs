using Avalonia.Platform.Storage;
using SelreRa.Core.Review;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// What one reviewer's sheet holds and what their buttons do.
/// </summary>
public static class ReviewerRosterActions
{
    /// <summary>
    /// A sheet's buttons, whoever shows them. Passed in, because the ask
    /// has to parent to the sheet it came from.
    /// </summary>
    public delegate Task<int> Ask(string title, string body, params AskButton[] buttons);

    /// <summary>
    /// Whether a reviewer's sheet is open now.
    /// </summary>
    static bool _open;

    /// <summary>
    /// One reviewer's sheet, for whichever application is showing it.
    /// </summary>
    public static ReviewerSheetHost HostFor(
        ReviewingPerson who,
        string? reviewDir,
        Func<Reviewer, int> inMemory,
        Action<string> status,
        Func<string> readStatus,
        Func<global::Avalonia.Controls.Window, Ask>? askOver = null,
        Func<IDisposable?>? enterModal = null,
        Func<string?>? coverFrom = null)
        => new()
        {
            Roster = who.Roster,
            CurrentId = () => who.CurrentId,
            Typed = () => who.Typed(),
            SaveRoster = () => who.Save(),
            Choose = who.Choose,
            DeleteAsync = (sheet, person) => DeleteAsync(who, person,
                reviewDir, inMemory, askOver?.Invoke(sheet)
                    ?? ((t, b, buttons) => AskSheet.ShowAsync(sheet, t, b, buttons,
                        enterModal)), status),
            ExportAsync = sheet => ExportAsync(who, sheet, status, enterModal),
            ImportAsync = sheet => ImportAsync(who, sheet,
                askOver?.Invoke(sheet)
                    ?? ((t, b, buttons) => AskSheet.ShowAsync(sheet, t, b, buttons,
                        enterModal)), status, enterModal),
            Status = status,
            ReadStatus = readStatus,
            CoverFrom = coverFrom ?? (() => null),
            EnterModal = enterModal ?? (() => null),
        };

    /// <summary>
    /// Open one reviewer's sheet, unless one is open already.
    /// A second copy of the sheet is how a session ends with a roster
    /// that belongs to nobody: two verbs go out and the second copy's
    /// read of the file has not seen the first one's write.
    /// </summary>
    public static async Task OpenAsync(
        global::Avalonia.Controls.Window owner,
        ReviewerSheetHost host,
        string tab = "reviewer")
    {
        // Checked and set with no await between them, so two opens on the UI thread cannot both
        // get past; the finally clears it even when the sheet throws.
        if (_open) return;
        _open = true;
        try { await ReviewerSheet.ShowAsync(owner, host, tab); }
        finally { _open = false; }
    }

    public static async Task<bool> DeleteAsync(
        ReviewingPerson who,
        Reviewer person,
        string? reviewDir,
        Func<Reviewer, int> inMemory,
        Ask ask,
        Action<string> status)
    {
        // Every review file in the folder is read, off the main thread.
        var dir = reviewDir;
        // The folder is copied to a local before the lambda so both searches use the same folder.
        var use = await Task.Run(() => RosterUse.Find(dir, person));

        // The review that is open right now may not be saved yet, so
        // a file search cannot see who is about to lose their name.
        // Count the records in memory too and say so.
        var live = inMemory(person);

        // Blocks when any file was unreadable, any saved review names them, or the open review
        // holds records of them; an unreadable file alone is enough, since the search cannot prove
        // the person is unused.
        if (!use.Clear || live > 0)
        {
            // The reason is picked in order: unreadable files first, then the open review when no
            // saved one matches, else up to five saved reviews with their record counts and a
            // tally of the rest, e.g. 7 reviews shows five and "and 2 more".
            var why = use.Unreadable > 0
                ? $"{use.Unreadable} review {(use.Unreadable == 1 ? "file" : "files")} could not be read, so there is no way to be sure nobody refers to {person.Name}."
                : use.Reviews.Count == 0
                    ? $"{person.Name} appears in the review that is open now ({live} {(live == 1 ? "record" : "records")})."
                    : $"{person.Name} appears in {use.Reviews.Count} "
                      + $"{(use.Reviews.Count == 1 ? "review" : "reviews")}: "
                      + string.Join("; ", use.Reviews.Take(5)
                            .Select(u => $"{u.Title} ({u.Records})"))
                      + (use.Reviews.Count > 5 ? $"; and {use.Reviews.Count - 5} more" : "")
                      + ".";
            // The only button is both default and cancel, so the answer carries nothing and is not
            // read.
            await ask(
                $"Cannot delete {person.Name}",
                why + $"\n\n{person.Name} stays archived: out of the lists, "
                    + "and still named on what they did.",
                new AskButton("OK", "Leave them archived.", IsDefault: true, IsCancel: true));
            status($"{person.Name} stays archived: "
                + (use.Unreadable > 0
                    ? "some review files could not be read."
                    : use.Reviews.Count == 0
                        ? "they appear in the open review."
                        : $"they appear in {use.Reviews.Count} "
                          + $"{(use.Reviews.Count == 1 ? "review." : "reviews.")}"));
            return false;
        }

        // The answer is the index of the button pressed; "Keep Archived" is 0 and also the default
        // and cancel, so only an explicit "Delete" gives 1.
        var choice = await ask(
            $"Delete {person.Name}?",
            $"None of the {use.FilesChecked} "
            + $"{(use.FilesChecked == 1 ? "review" : "reviews")} on this Mac refers "
            + $"to {person.Name}. Reviews kept on another Mac, and reports already sent, "
            + "keep the name they were made with.\n\nDelete them from the roster for good?",
            new AskButton("Keep Archived", "Do not delete.", IsDefault: true, IsCancel: true),
            new AskButton("Delete", $"Delete {person.Name} from the roster for good."));
        if (choice != 1) return false;

        // Held since the look above, and a review could have been
        // finished on under it. The count is read again off the main
        // thread, for the same reason the first one is.
        if (!(await Task.Run(() => RosterUse.Find(dir, person))).Clear
            || inMemory(person) > 0)
        {
            status($"{person.Name} was not deleted: a review now refers to them "
                + "or could not be read.");
            return false;
        }
        // Remove comes before Save so the file written no longer holds them; a throw from either
        // reaches the caller, unlike export and import.
        who.Roster.Remove(person.Id);
        who.Save();
        status($"{person.Name} is deleted from the roster.");
        return true;
    }

    public static async Task ExportAsync(
        ReviewingPerson who, global::Avalonia.Controls.Window over,
        Action<string> status, Func<IDisposable?>? enterModal = null)
    {
        // The picker is the app's own sheet now, so without this the
        // window under it keeps answering while the panel is up and its
        // roster can be changed under the save.
        using var modal = enterModal?.Invoke();
        var files = over.StorageProvider;
        var file = await files.SaveFilePickerAsync(new()
        {
            Title = "Export reviewer roster",
            SuggestedFileName = "SelreRa reviewers.json",
            DefaultExtension = "json",
            FileTypeChoices = [new("Reviewer roster") { Patterns = ["*.json"] }],
        });
        // A local path is tried first; the URI's local form is the fallback, and a cancelled
        // picker leaves both null.
        var path = file?.TryGetLocalPath() ?? file?.Path.LocalPath;
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // The roster is read at write time, so anything changed while the picker was up is
            // what gets saved.
            File.WriteAllText(path, who.Roster.ToJson());
            status($"Roster exported: {who.Roster.Reviewers.Count} reviewers.");
        }
        catch (Exception e)
        {
            status($"The roster was not exported: {e.Message}");
        }
    }

    /// <summary>
    /// Ask for a roster and merge it in, telling the tester what will
    /// change first and doing nothing until they agree. Merge decides
    /// the conflicts; this decides whether to apply them.
    /// </summary>
    public static async Task ImportAsync(
        ReviewingPerson who, global::Avalonia.Controls.Window over,
        Ask ask, Action<string> status, Func<IDisposable?>? enterModal = null)
    {
        // The picker is the app's own sheet now, so without this the
        // window under it keeps answering while the panel is up and its
        // roster can be changed under the merge.
        using var modal = enterModal?.Invoke();
        var files = over.StorageProvider;
        var picked = await files.OpenFilePickerAsync(new()
        {
            Title = "Import reviewer roster",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new("Reviewer roster") { Patterns = ["*.json"] },
                new("All files") { Patterns = ["*"] },
            ],
        });
        // Cancelling gives an empty or null list; either way there is no path and nothing changes.
        var path = picked is { Count: > 0 }
            ? picked[0].TryGetLocalPath() ?? picked[0].Path.LocalPath
            : null;
        if (string.IsNullOrEmpty(path)) return;

        ReviewerRoster? theirs;
        // A read or parse failure is reported and stops here; a null result means the text parsed
        // but is not a roster.
        try { theirs = ReviewerRoster.FromJson(File.ReadAllText(path)); }
        catch (Exception e)
        {
            status($"The roster file could not be read: {e.Message}");
            return;
        }
        if (theirs == null)
        {
            status("That file is not a reviewer roster.");
            return;
        }

        // The plan only describes; the roster is untouched until Merge runs after the answer.
        var plan = who.Roster.PlanMerge(theirs);
        // An empty plan means the file listed nobody, which differs from a plan whose steps are
        // all "Same".
        if (plan.Count == 0)
        {
            status("That roster has nobody on it.");
            return;
        }

        // Steps are told apart by their Action text; anything that is neither "Same" nor "Add" is
        // shown as an update with its changes.
        var lines = plan.Where(s => s.Action != "Same").Select(s =>
            s.Action == "Add"
                ? $"Add: {s.Incoming.Display}"
                : $"Update: {s.Incoming.Name} "
                  + $"({string.Join("; ", s.Changes)})").ToList();
        var same = plan.Count(s => s.Action == "Same");
        // At most twelve lines are listed, e.g. 15 changes show twelve and "and 3 more".
        var shown = string.Join("\n", lines.Take(12))
                    + (lines.Count > 12 ? $"\nand {lines.Count - 12} more" : "");
        // With every step "Same" there is nothing to ask about, so no prompt is shown.
        if (lines.Count == 0)
        {
            status($"Roster not changed: all {same} people are on it "
                   + "already, as they are in the file.");
            return;
        }

        // Here Apply is index 0 and the default, while Cancel is the cancel button; only 0 goes
        // on.
        var choice = await ask(
            "Import this roster?",
            shown + (same > 0 ? $"\n\n{same} already the same." : "")
                  + "\n\nNobody is removed or archived by an import.",
            new AskButton("Apply", "Make these changes to the roster.", IsDefault: true,
                IsCancel: false),
            new AskButton("Cancel", "Leave the roster as it is.", IsCancel: true));
        if (choice != 0) return;

        try
        {
            // Merge is handed the parsed file, not the plan, so it decides again against the
            // roster as it is now.
            who.Roster.Merge(theirs);
            who.Save();
            // The people on it have changed, including the ones on
            // screen, so the lists and every line read from it go now.
            who.RefreshFromRoster();
            // Counts come from the shown line prefixes, so they match what the person agreed to.
            status($"Roster imported: {lines.Count(l => l.StartsWith("Add"))} added, "
                   + $"{lines.Count(l => l.StartsWith("Update"))} updated.");
        }
        catch (Exception e)
        {
            status($"The roster file could not be imported: {e.Message}");
        }
    }
}
