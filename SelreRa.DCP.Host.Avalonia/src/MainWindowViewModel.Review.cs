using System;
using System.Collections.Generic;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SelreRa.Core.DCP;

using Common = SelreRa.Avalonia.Common;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The reviewing-package verbs of <see cref="MainWindowViewModel"/>: review notes, the
/// checklist, the reviewer's verdict, sign-off, and the saving and reading of them.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>Rebuilds the notes list from the saved notes with the author filter applied,
    /// keeps the filter's author choices in step with the notes, and updates the filter line
    /// and the notes summary.</summary>
    private void RefreshNoteRows()
    {
        ReviewNoteRows.Clear();

        var shown = 0;
        var total = _review?.Notes.Count ?? 0;
        if (_review is not null)
        {
            var dir = ReviewNotesDirectory;
            foreach (var n in SelreRa.Core.Review.ReviewNotes.InOrder(_review.Notes).Where(NoteMatches))
            {
                ReviewNoteRows.Add(new Common.ReviewNoteRow(
                    n, ReelCount, dir, n.AuthorId.Length > 0 ? Roster.Find(n.AuthorId)?.Name : null));
                shown++;
            }
            // Authors are compared ignoring case, so names differing only in case give one choice.
            // Agent notes are grouped under the single agent entry, not listed by name.
            var authors = _review.Notes.Where(n => !n.AuthorIsAgent && n.Author.Length > 0).Select(n => n.Author)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            var wanted = new List<string> { AnyAuthor };
            if (_review.Notes.Any(n => n.AuthorIsAgent))
                wanted.Add(AgentAuthors);
            wanted.AddRange(authors);
            // A filter naming an author with no notes left stays in the list, so the selection is
            // not lost and the filter can show zero matches.
            if (!wanted.Contains(NoteAuthorFilter))
                wanted.Add(NoteAuthorFilter); // keep it the same even when it is absent
            if (!wanted.SequenceEqual(NoteAuthorChoices))
            {
                _refreshingNoteChoices = true;
                // Removing or inserting choices can make the ComboBox write a different or empty
                // value back into NoteAuthorFilter; the flag lets the filter's change handler tell
                // those writes from the reviewer's, and the saved value is put back once the list
                // is rebuilt.
                var keep = NoteAuthorFilter; // removing a selected item can clear the ComboBox's selection
                // Walk backwards so a RemoveAt does not shift the index of items still to be
                // checked.
                for (var i = NoteAuthorChoices.Count - 1; i >= 0; i--)
                    if (!wanted.Contains(NoteAuthorChoices[i]))
                        NoteAuthorChoices.RemoveAt(i);
                // Entries already in place are left where they are, so the selected item is never
                // removed and re-added. With choices [Any, B] and wanted [Any, A, B], only A is
                // inserted, at index 1.
                for (var i = 0; i < wanted.Count; i++)
                    if (i >= NoteAuthorChoices.Count || NoteAuthorChoices[i] != wanted[i])
                        if (!NoteAuthorChoices.Contains(wanted[i]))
                            NoteAuthorChoices.Insert(Math.Min(i, NoteAuthorChoices.Count), wanted[i]);
                NoteAuthorFilter = keep;
                _refreshingNoteChoices = false;
            }
        }

        // The filter line shows only when a filter is on and there are notes to filter, so an
        // empty review never says "Showing 0 of 0".
        var filtering = NoteFilterOn && total > 0;
        NoteFilterLine = filtering
            ? $"Showing {shown} of {total}" + (total == 1 ? " note" : " notes")
            : "";
        HasNoteFilterLine = filtering;
        // True only when notes exist but the filter hides every one of them, as opposed to there
        // being no notes at all.
        NoNotesMatch = total > 0 && shown == 0;
        // ApplyReview runs before the summary and CanTakeNotes are raised, and ReviewNotesChanged
        // is raised last, once every property reflects the new notes.
        ApplyReview();

        HasReviewNotes = total > 0;
        ReviewNotesSummary = SelreRa.Core.Review.ReviewNotes.Summary(_review?.Notes ?? new List<SelreRa.Core.Review.ReviewNote>());
        OnPropertyChanged(nameof(CanTakeNotes));
        ReviewNotesChanged?.Invoke();
    }

    /// <summary>The reel holding an absolute frame and the frame within that reel.</summary>
    public (int Reel, long ReelFrame) ReelOf(long frame)
    {
        var reel = 1;
        // Starts from reel 1 and keeps the last reel whose start is at or before the frame; a
        // frame before reel 2's start stays in reel 1. If reel 2 starts at 1000, frame 1200 gives
        // (2, 200).
        for (var r = 2; r <= ReelCount; r++)
            if (ReelStartFrame(r) <= frame)
                reel = r;
        // A frame before reel 1's start gives a negative reel frame.
        return (reel, frame - ReelStartFrame(reel));
    }

    /// <summary>Takes a note at a frame of the open package and saves the review. A
    /// <paramref name="pin"/> (normalized x,y on the frame) is where the note was pinned.
    /// A note with an <paramref name="outFrame"/> is a timed issue (a range), not a dot.
    /// A non-null <paramref name="by"/> records the note as the agent's (its name printed,
    /// and as <c>AuthorIsAgent</c>); null records it as the reviewer's own. Returns
    /// the saved note, or null when none was written.</summary>
    public SelreRa.Core.Review.ReviewNote? AddReviewNote(long frame, int fps, SelreRa.Core.Review.NoteCategory category,
        SelreRa.Core.Review.NoteSeverity severity, string text, byte[]? jpeg, string? by = null, (double X, double Y)? pin = null, long? outFrame = null)
    {
        if (_review is null)
            return null;
        var (reel, reelFrame) = ReelOf(frame);
        var note = new SelreRa.Core.Review.ReviewNote
        {
            Frame = frame, Fps = fps,
            Reel = reel, ReelFrame = reelFrame,
            Category = category, Severity = severity, Text = text,
            Author = by ?? ReviewerName, // the agent's name as given, or the reviewer's own
            AuthorId = by is null ? CurrentReviewerId : "", // the agent has no roster identity
            AuthorIsAgent = by is not null,
            X = pin?.X, Y = pin?.Y,
            OutFrame = outFrame,
        };
        // Nothing is saved, logged or written to disk when the review turns the note down.
        if (!_review.AddNote(note, DateTime.UtcNow))
            return null;
        // The picture is written only after the note is taken, so its file name can use the note's
        // Id. A failed write is logged and the note is kept without a thumbnail, not lost.
        if (jpeg is { Length: > 0 } && ReviewNotesDirectory is { } dir)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, note.Id + ".jpg"), jpeg);
                // Thumbnail holds the bare file name, relative to the notes directory, and is set
                // only once the write has worked.
                note.Thumbnail = note.Id + ".jpg";
            }
            catch (Exception ex)
            {
                Log("[review] could not keep the note's picture: " + ex.Message);
            }
        }
        // The save runs after Thumbnail is set, so the saved note names its picture.
        SaveReview();
        Log($"[review] note at {note.Timecode} ({SelreRa.Core.Review.ReviewNotes.Label(severity)}, {SelreRa.Core.Review.ReviewNotes.Label(category)}): {note.Text}");
        RefreshNoteRows();
        return note;
    }

    /// <summary>Edits a note's category, severity, text, the work it asks for (the status),
    /// and by whom - the editor and the agent's changes both come through here.</summary>
    public bool EditReviewNote(string id, SelreRa.Core.Review.NoteCategory category, SelreRa.Core.Review.NoteSeverity severity, string text,
        SelreRa.Core.Review.NoteStatus? status = null, string? statusBy = null, string? statusReason = null)
    {
        // A non-null statusBy marks the status change as the agent's, with no roster id; the last
        // two arguments always name this reviewer as the one making the edit.
        if (_review is null || !_review.EditNote(id, category, severity, text, DateTime.UtcNow,
                status, statusBy ?? ReviewerName, statusBy is not null, statusBy is null ? CurrentReviewerId : "", statusReason, ReviewerName, CurrentReviewerId))
            return false;
        SaveReview();
        RefreshNoteRows();
        return true;
    }

    /// <summary>Moves a note to a new timestamp and moves an issue's other end
    /// (<paramref name="outFrame"/>; null turns an issue back into a point) with it; the
    /// reel and reel frame go with it. False when nothing changed.</summary>
    public bool MoveReviewNote(string id, long frame, long? outFrame, long totalFrames)
    {
        if (_review is null)
            return false;
        var (reel, reelFrame) = ReelOf(frame);
        if (!_review.MoveNote(id, frame, outFrame, reel, reelFrame, totalFrames, DateTime.UtcNow, ReviewerName, CurrentReviewerId))
            return false;
        SaveReview();
        RefreshNoteRows();
        return true;
    }

    /// <summary>Answers a note as this reviewer; false when nothing is open or the reply
    /// was not taken.</summary>
    public bool AddNoteReply(string noteId, string text)
    {
        if (_review is null || !_review.AddReply(noteId, text, ReviewerName, CurrentReviewerId,
                byAgent: false, DateTime.UtcNow))
            return false;
        SaveReview();
        RefreshNoteRows();
        return true;
    }

    /// <summary>Records this reviewer's verification of a note; false when nothing is open
    /// or the note was not verified.</summary>
    public bool VerifyReviewNote(string noteId)
    {
        if (_review is null ||
            !_review.VerifyNote(noteId, ReviewerName, CurrentReviewerId, byAgent: false, DateTime.UtcNow))
            return false;
        SaveReview();
        RefreshNoteRows();
        return true;
    }

    /// <summary>Assigns or reassigns a note to one reviewer (null clears it).</summary>
    public bool SetNoteAssignee(string noteId, SelreRa.Core.Review.Reviewer? person)
    {
        if (_review is null || !_review.SetNoteAssignee(noteId, person?.Id ?? "", person?.Name ?? ""))
            return false;
        SaveReview();
        RefreshNoteRows();
        return true;
    }

    /// <summary>Removes a note's spot on the picture, keeping the note.</summary>
    public bool ClearNotePin(string id)
    {
        if (_review is null || !_review.SetNotePin(id, null, null, DateTime.UtcNow))
            return false;
        SaveReview();
        RefreshNoteRows();
        return true;
    }

    /// <summary>Removes a note and logs where it was.</summary>
    public bool RemoveReviewNote(string id)
    {
        if (_review is null)
            return false;
        // The note is looked up before removal because its timecode is needed for the log line
        // afterwards.
        var n = _review.Notes.FirstOrDefault(x => x.Id == id);
        if (n is null || !_review.RemoveNote(id, DateTime.UtcNow))
            return false;
        SaveReview();
        Log($"[review] note at {n.Timecode} removed");
        RefreshNoteRows();
        return true;
    }

    private void SaveReview() { if (_review is not null) TrySaveReview(); }
    private string? _rosterSaveError => Person.SaveError;

    /// <summary>Why a save has failed and has not since been overcome, shown where the reviewer sees
    /// it and offering the retry (null when all is written). A retry writes pending ones in
    /// their order first (<see cref="TrySaveReview"/>).</summary>
    public string? SaveProblemText
    {
        get
        {
            string? mine = null;
            if (_reviewSaveError is not null)
            {
                // Any failed review other than the open one makes the message say a review is
                // unsaved and name that one, so the reviewer knows opening another package will
                // not lose it.
                var other = _unsaved.FirstOrDefault(u => !ReferenceEquals(u, _review));
                mine = other is null
                    ? "Your review is not saved: " + _reviewSaveError + " It stays here until it is saved."
                    : "A review is not saved" + (other.Title.Length > 0 ? " (" + other.Title + ")" : "") + ": " + _reviewSaveError
                      + " It stays here until it is saved, even if you open another package.";
            }
            // Both failures give the review message with one sentence added for the roster; the
            // roster message stands alone only when every review is saved.
            return (mine, _rosterSaveError) switch
            {
                (null, null) => null,
                (var m, null) => m,
                (null, var r) => "The reviewer roster is not saved: " + r! + " It stays here until it is saved.",
                (var m, _) => m + " The reviewer roster is not saved either.",
            };
        }
    }

    public bool HasSaveProblem => SaveProblemText is not null;

    /// <summary>The failing save <b>for this package's review only</b> - null while the
    /// review is written, and also while a failure is only of another package's review.</summary>
    internal string? ReviewSaveError =>
        _review is not null && _unsaved.Contains(_review) ? _reviewSaveError : null;

    private void NotifySaveProblem()
    {
        OnPropertyChanged(nameof(SaveProblemText));
        OnPropertyChanged(nameof(HasSaveProblem));
    }

    /// <summary>The review of a package already being reviewed stands - the unsaved copy over
    /// a fresh read of the same file, which is what opening it again means. Returns what the
    /// caller should keep using.</summary>
    private SelreRa.Core.Review.PackageReview Adopt(SelreRa.Core.Review.PackageReview loaded) =>
        _unsaved.FirstOrDefault(u => u.PackageKey == loaded.PackageKey) ?? loaded;

    /// <summary>Saves every earlier review whose write failed, in the order they were taken,
    /// and then the current one. Returns whether everything is written; re-shows the
    /// problem otherwise.</summary>
    private bool TrySaveReview()
    {
        // Older failures are written first and the open review last, in the order they failed, so
        // a later write of the same package never comes before an earlier one.
        var all = _unsaved.Where(u => !ReferenceEquals(u, _review)).ToList();
        if (_review is not null)
            all.Add(_review);
        string? why = null;
        foreach (var r in all)
            try
            {
                Store.Save(r);
                // Remove does nothing for a review that was never in the list, such as an open
                // review saving for the first time.
                _unsaved.Remove(r);
            }
            catch (Exception ex)
            {
                // The first failure's reason is the one shown; later failures in the same pass do
                // not replace it.
                why ??= PlainSaveReason(ex);
                // Each review is logged only the first time it fails, so repeated retries do not
                // fill the log.
                if (!_unsaved.Contains(r))
                {
                    _unsaved.Add(r);
                    Log("[review] could not save the review: " + ex.Message);
                }
            }
        if (_unsaved.Count == 0)
        {
            // The problem is cleared and announced only when one was showing, so normal saves
            // raise no change events.
            if (_reviewSaveError is not null)
            {
                Log("[review] saved after an earlier failure.");
                _reviewSaveError = null;
                NotifySaveProblem();
            }
            return true;
        }
        // When nothing failed in this pass but reviews are still unsaved, the earlier reason is
        // kept; a fixed text is used only when there is none.
        _reviewSaveError = why ?? _reviewSaveError ?? "the review could not be written.";
        NotifySaveProblem();
        return false;
    }

    /// <summary>Tries the writes again (the reviewer's button shown with a save problem).</summary>
    [RelayCommand]
    private void RetrySave() => RetrySaves();

    /// <summary>Tries the unsaved review and roster writes again and reports whether
    /// everything is written now.</summary>
    internal bool RetrySaves()
    {
        var ok = TrySaveReview();
        // The roster is written again only when it has a standing error; ok stays false if either
        // write fails.
        if (_rosterSaveError is not null)
            ok &= Person.Save();
        return ok;
    }

    /// <summary>How many records in the reviews still in memory (the open one and the
    /// unsaved ones) name this reviewer.</summary>
    internal int InMemoryRecordsOf(SelreRa.Core.Review.Reviewer person) =>
        (_review is null ? 0 : SelreRa.Core.Review.RosterUse.Count(_review, person))
        + _unsaved.Where(u => !ReferenceEquals(u, _review)).Sum(u => SelreRa.Core.Review.RosterUse.Count(u, person));

    /// <summary>Whether a standing read problem (an unreadable review or roster) is showing.</summary>
    public bool HasReadProblem => ReadProblemText is not null;
    [RelayCommand]
    private void DismissReadProblem()
    {
        // The dismissed text is remembered so NoteReadProblems does not show it again while the
        // same problem stands.
        _dismissedReadProblem = ReadProblemText;
        ReadProblemText = null;
    }

    /// <summary>Sets the standing read-problem text from the current state (the review
    /// for this package and the roster), or clears it when there is none, and logs a problem
    /// only once per distinct text. A dismissed text is not shown again until the problem
    /// clears.</summary>
    private void NoteReadProblems(string? reviewKey)
    {
        var problems = new List<string>();
        // A null reviewKey skips the review check, so this call reflects only the roster part.
        if (reviewKey is not null)
        {
            var reviewBad = Store.UnreadableFor(reviewKey);
            if (reviewBad is not null)
                problems.Add("The saved review for this package (" + reviewBad +
                    ") could not be read. A blank review is in use; the old file is kept beside it as .unreadable-<time> when you next change the review.");
        }
        if (_person?.RosterProblem is { } rosterBad)
            problems.Add(rosterBad);

        var combined = problems.Count == 0 ? null : string.Join(" ", problems);
        if (combined is null)
        {
            ReadProblemText = null;
            // Clearing the dismissal here means a problem that comes back later is shown again.
            _dismissedReadProblem = null; // a later problem starts over from the banner
            return;
        }
        // Comparing the whole combined text means a change in either part, such as a new roster
        // problem, shows the banner again even after a dismissal.
        if (combined == _dismissedReadProblem || combined == ReadProblemText)
            return; // dismissed or already shown: do not nag (or re-log) every target switch
        Log("[review] " + combined);
        ReadProblemText = combined;
    }

    /// <summary>Why a save failed, in one line the reviewer can act on (the shared
    /// <see cref="Common.ReviewingPerson.PlainSaveReason"/>).</summary>
    internal static string PlainSaveReason(Exception ex) => Common.ReviewingPerson.PlainSaveReason(ex);

    /// <summary>Records a run in the package's review, saving it when the record changed, and
    /// returns the one line comparing with the previous run - null when there is nothing to
    /// compare with or the comparison failed.</summary>
    private string? RecordRunHistory(DcpCheckReport report)
    {
        if (_review is null)
            return null;
        try
        {
            // The review is saved only when Record reports the history changed, so running the
            // same check again does not rewrite the file.
            if (SelreRa.Core.Review.RunHistory.Record(_review, report, CurrentAutomatedVerdict(report)))
                SaveReview();
            var comparison = SelreRa.Core.Review.RunHistory.Compare(_review, report);
            if (comparison is null)
                return null;
            Log("[review] " + comparison.Sentence);
            // With a changed verdict but no finding counts the line names the verdict change;
            // otherwise it gives the counts.
            return comparison.AnyChange
                ? (comparison.New.Count + comparison.Resolved.Count + comparison.Changed.Count == 0
                    ? $"verdict {comparison.PreviousVerdict} → {comparison.CurrentVerdict}"
                    : comparison.Counts) + " since the last run"
                : "no change since the last run";
        }
        catch (Exception ex)
        {
            // Nothing to say about the run is preferable to a comparison failure breaking it.
            Log("[review] could not compare with the last run: " + ex.Message);
            return null;
        }
    }

    /// <summary>The one place the app-wide chosen reviewer is read and written: the roster and its
    /// file under the app's support folder. Lazily created on first use.</summary>
    internal Common.ReviewingPerson Person
    {
        get
        {
            // Built on first use. Its events are hooked up once, here, so they are never attached
            // twice.
            if (_person is not null)
                return _person;
            _person = new Common.ReviewingPerson(ResolveAppSupportDir(), Log, PlainSaveReason);
            _person.Changed += () =>
            {
                OnPropertyChanged(nameof(ReviewerName));
                OnPropertyChanged(nameof(ReviewerRole));
                OnPropertyChanged(nameof(ReviewerCompany));
                OnPropertyChanged(nameof(ReviewerEmail));
                OnPropertyChanged(nameof(ReviewerButtonText));
                OnPropertyChanged(nameof(ReviewerButtonTip));
                OnPropertyChanged(nameof(ReviewerFromLine));
                OnPropertyChanged(nameof(HasReviewerEmail));
            };
            // A problem showing or clearing puts the save chip on and off.
            _person.SaveProblemChanged += () => NotifySaveProblem();
            return _person;
        }
    }

    /// <summary>The app-wide reviewer roster (read on first use, which also shows any
    /// standing read problem).</summary>
    internal SelreRa.Core.Review.ReviewerRoster Roster
    {
        get
        {
            // Checked before reading Person.Roster, because that read is what loads the roster and
            // sets Loaded.
            var justRead = !Person.Loaded;
            var r = Person.Roster;
            if (justRead)
                NoteReadProblems(null); // keep the review part, refresh the roster part
            return r;
        }
    }

    /// <summary>Stores the identity through the reviewing person and returns the roster
    /// write's outcome.</summary>
    internal SelreRa.Core.Review.ReviewerRoster.Check ApplyReviewer(string name, string role, string company, string email, bool detailsAsserted) =>
        Person.Apply(name, role, company, email, detailsAsserted);

    /// <summary>Carries the roster's current record of the chosen reviewer into the app's
    /// name, role, company and email.</summary>
    internal void RefreshReviewerFromRoster() => Person.RefreshFromRoster();

    /// <summary>Who the app is reviewing as, compact - name, role and company, or
    /// "No reviewer chosen" while nobody is chosen.</summary>
    public string ReviewerFromLine
    {
        get
        {
            if (ReviewerName.Length == 0) return "No reviewer chosen";
            return string.Join(", ",
                new[] { ReviewerName, ReviewerRole, ReviewerCompany }.Where(s => s.Length > 0));
        }
    }

    /// <summary>Whether a reviewer is chosen and has an email address.</summary>
    public bool HasReviewerEmail => ReviewerName.Length > 0 && ReviewerEmail.Length > 0;

    /// <summary>Saves the roster through the reviewing person.</summary>
    internal void SaveRoster() => Person.Save();

    /// <summary>The reviewer control's text.</summary>
    public string ReviewerButtonText => Person.ButtonText;

    /// <summary>The reviewer control's tooltip.</summary>
    public string ReviewerButtonTip => Person.ButtonTip;

    /// <summary>Picks a reviewer from the list as the app's current one, or clears it (null).</summary>
    internal void ChooseReviewer(SelreRa.Core.Review.Reviewer? r) => Person.Choose(r);

    // ---- review checklist (the settings, the package's copy, the tools window) ----

    /// <summary>The default set, one line per item, as the dialog's list shows it.</summary>
    internal string ChecklistItemsText
    {
        get
        {
            var stored = Common.UserPrefs.Get<string>("review.checklistItems", OvUnset);
            // OvUnset stands for no stored setting, so an unset list falls back to the default
            // items; a stored list, even an empty one, is used as it is.
            return stored is null || stored == OvUnset
                ? SelreRa.Core.Review.Checklists.ToText(SelreRa.Core.Review.Checklists.DefaultItems)
                : stored;
        }
        set
        {
            // The text is parsed and written back so what is stored is always in the normal
            // one-item-per-line form.
            Common.UserPrefs.Set("review.checklistItems", SelreRa.Core.Review.Checklists.ToText(SelreRa.Core.Review.Checklists.Parse(value)));
        }
    }

    /// <summary>Whether approving needs the checklist reviewed - an app-wide setting.</summary>
    internal bool ChecklistRequiredPref
    {
        // Any stored value other than "true" counts as off.
        get => Common.UserPrefs.Get<string>("review.checklistRequired", "false") == "true";
        set => Common.UserPrefs.Set("review.checklistRequired", value ? "true" : "false");
    }

    /// <summary>Updates the open package's checklist to match the default set and setting.</summary>
    private void SyncChecklist()
    {
        if (_review is null)
            return;
        SelreRa.Core.Review.Checklists.Sync(_review, SelreRa.Core.Review.Checklists.Parse(ChecklistItemsText), ChecklistRequiredPref);
    }

    /// <summary>"Checklist 2/5" when the package has one (reviewed over the total), else
    /// "Checklist…" - the button's own text, like the reviewer's.</summary>
    public string ChecklistButtonText
    {
        get
        {
            if (_review?.Checklist is not { Count: > 0 } list) return "Checklist…";
            return $"Checklist {list.Count(c => c.Done)}/{list.Count}";
        }
    }

    public string ChecklistButtonTip
    {
        get
        {
            if (_review?.Checklist is not { Count: > 0 } list)
                return "A checklist of what to look at by eye (picture at the start, middle and end, subtitles, audio sync). Click to set one up.";
            return "The manual-review checklist: " + SelreRa.Core.Review.Checklists.Summary(_review)
                + (_review.ChecklistRequired ? "; approval needs every item reviewed" : "")
                + ". Click to tick items or edit the list.";
        }
    }

    /// <summary>Applies the checklist dialog: its items (one per line), whether approving
    /// needs them reviewed, and the ticks on the items - stored as the defaults, synced into
    /// the open package's copy, and saved.</summary>
    internal void SaveChecklist(string itemsText, bool required, IReadOnlyList<(string Id, bool Done)> ticks)
    {
        // Without an open review nothing is stored, not even the defaults.
        if (_review is null) return;
        ChecklistItemsText = itemsText;
        ChecklistRequiredPref = required;
        // The sync runs before the ticks are applied, so ticks on newly added items land on items
        // that already exist. Ticks whose id is not in the list after the sync are passed on as
        // they are.
        SyncChecklist();
        foreach (var (id, done) in ticks)
            SelreRa.Core.Review.Checklists.Set(_review, id, done, ReviewerName, DateTime.UtcNow, false, CurrentReviewerId);
        SaveReview();
        Log("[review] checklist: " + SelreRa.Core.Review.Checklists.Summary(_review));
        ApplyReview();
    }

    // ---- the reviewer's verdict ----

    /// <summary>"Verdict: Pass with exceptions" when a verdict is in force on the package,
    /// else "Verdict…" - the button's own text, like the reviewer's and the checklist's.</summary>
    public string ReviewerVerdictButtonText
    {
        get
        {
            var v = SelreRa.Core.Review.ReviewerVerdicts.InForce(_review);
            return v is null ? "Verdict…" : "Verdict: " + SelreRa.Core.Review.ReviewerVerdicts.Label(v.Disposition);
        }
    }

    public string ReviewerVerdictButtonTip
    {
        get
        {
            var v = SelreRa.Core.Review.ReviewerVerdicts.InForce(_review);
            return v is null
                ? "Give your own verdict on this package (Pass, Pass with exceptions, Fail, Needs rework) for a reason the tests cannot know about. It counts in the Reviewed verdict; the automated one never changes."
                : "Your verdict: " + SelreRa.Core.Review.ReviewerVerdicts.Describe(v)
                  + " (" + (v.Reviewer.Length > 0 ? v.Reviewer + ", " : "") + v.AtUtc.ToString("yyyy-MM-dd HH:mm") + " UTC). Click to change it.";
        }
    }

    /// <summary>The verdict in force on the open package (for pre-filling the verdict dialog).</summary>
    internal SelreRa.Core.Review.ReviewerVerdict? ReviewerVerdictInForce => SelreRa.Core.Review.ReviewerVerdicts.InForce(_review);

    /// <summary>Records the reviewer's verdict - or, with <see cref="SelreRa.Core.Review.ReviewerDisposition.None"/>, withdraws the current one.
    /// A non-null <paramref name="by"/> records it as the agent's; null as this reviewer's.
    /// Returns null on success, else the reason it was not recorded (nothing open, or a
    /// missing reason), which the dialog shows.</summary>
    public string? SetReviewerVerdict(SelreRa.Core.Review.ReviewerDisposition d, SelreRa.Core.Review.VerdictReason reason, string text, string? by = null)
    {
        if (_review is null) return "Open a package first.";
        // By this method's own contract, a false result means a reason was needed, so the message
        // asks for one.
        if (!_review.SetVerdict(d, reason, text, by ?? ReviewerName, DateTime.UtcNow, by is not null,
                by is null ? CurrentReviewerId : ""))
            return "Say why: a reason is needed for " + SelreRa.Core.Review.ReviewerVerdicts.Label(d) + ".";
        SaveReview();
        // When a verdict is set, the one just recorded is the last entry in Verdicts.
        Log("[review] verdict: " + (d == SelreRa.Core.Review.ReviewerDisposition.None ? "withdrawn" : SelreRa.Core.Review.ReviewerVerdicts.Describe(_review.Verdicts[^1])));
        ApplyReview();
        return null;
    }

    // ---- sign-off ----

    /// <summary>The meaning the reviewer's verdict in force supports, to pre-select in the dialog:
    /// none without a verdict, Cleared for Pass, Conditionally for Pass with exceptions,
    /// Not cleared for Fail or Needs rework.</summary>
    internal SelreRa.Core.Review.SignOffMeaning? SuggestedMeaning() => SelreRa.Core.Review.ReviewerVerdicts.InForce(_review)?.Disposition switch
    {
        SelreRa.Core.Review.ReviewerDisposition.Pass => SelreRa.Core.Review.SignOffMeaning.ApprovedForDelivery,
        SelreRa.Core.Review.ReviewerDisposition.PassWithExceptions => SelreRa.Core.Review.SignOffMeaning.ApprovedWithExceptions,
        SelreRa.Core.Review.ReviewerDisposition.Fail or SelreRa.Core.Review.ReviewerDisposition.NeedsRework => SelreRa.Core.Review.SignOffMeaning.Rejected,
        _ => null,
    };

    /// <summary>Whether a sign-off can be composed at all: a review is open and a run exists
    /// to sign over (the button's enabled state).</summary>
    public bool CanSignOff => _review is not null && _lastReport is not null;

    /// <summary>The automated verdict the sign-off is composed against - the current verdict
    /// when there is one, else the run's own (<see cref="DcpReportExport.ReportVerdict"/>).</summary>
    private RunVerdict CurrentAutomatedVerdict(DcpCheckReport run) =>
        _verdict.Kind != RunVerdictKind.NotRun ? _verdict : DcpReportExport.ReportVerdict(run);

    /// <summary>What the reviewer is offered to sign: the meanings the current review state
    /// supports and, when one is refused, why.</summary>
    public (IReadOnlyList<SelreRa.Core.Review.SignOffMeaning> Allowed, string? Reason) SignOffChoices()
    {
        if (_review is null || _lastReport is null)
            return (Array.Empty<SelreRa.Core.Review.SignOffMeaning>(), "Run a validation first.");
        // Off the automated verdict with the reviewer's resolutions applied.
        var reviewed = SelreRa.Core.Review.ReviewedVerdict.Compute(CurrentAutomatedVerdict(_lastReport), _lastReport.Results ?? new(), _review);
        var allowed = SelreRa.Core.Review.SignOffs.Meanings
            .Where(m => SelreRa.Core.Review.SignOffs.Refusal(m, reviewed) is null).ToList();
        // Only the first refusal among the meanings that are not allowed is given as the reason.
        var reason = SelreRa.Core.Review.SignOffs.Meanings.Where(m => !allowed.Contains(m))
            .Select(m => SelreRa.Core.Review.SignOffs.Refusal(m, reviewed))
            .FirstOrDefault(x => x is not null);
        return (allowed, reason);
    }

    /// <summary>The sign-off's one-line subject over the current review state and run -
    /// empty without one.</summary>
    public string SignOffSubject()
    {
        if (_review is null || _lastReport is null)
            return "";
        var automated = CurrentAutomatedVerdict(_lastReport);
        var reviewed = SelreRa.Core.Review.ReviewedVerdict.Compute(automated, _lastReport.Results ?? new(), _review);
        // The reviewed headline is added only once at least one finding has been reviewed; the
        // note count is added only when there are notes.
        return "automated " + automated.Badge +
            (_review.Findings.Any(f => f.Status != SelreRa.Core.Review.FindingStatus.Unreviewed) ? ", " + reviewed.Headline.ToLowerInvariant() : "") +
            (_review.Notes.Count > 0 ? $", {_review.Notes.Count} " + (_review.Notes.Count == 1 ? "note" : "notes") : "");
    }
}
