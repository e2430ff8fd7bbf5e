using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.DCP;
using SelreRa.Core.Review;
using Avalonia.Threading;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    // ── Sign-off ────────────────────────────────────────────────────

    /// <summary>
    /// Sign the current run's review with the sign-off <paramref name="s"/>.
    /// Refuses without a validation on this screen. Returns null on success,
    /// else the message saying why the sign-off was refused.
    /// </summary>
    public string? SignReview(SignOff s)
    {
        if (_review == null || _lastReport == null)
            return "Run a validation first.";
        // The time is stored in UTC along with the local offset at signing, so the stamp can be
        // shown in the signer's local time.
        var fp = SignOffs.Sign(_review, _lastReport, CurrentAutomatedVerdict(_lastReport),
            s,
            DateTime.UtcNow, TimeZoneInfo.Local.GetUtcOffset(DateTime.Now));
        // A non-null result is the refusal message. Nothing is saved or logged in that case.
        if (fp != null)
            return fp;
        SaveReview();
        Log($"[review] signed: {SignOffs.Label(s.Meaning)} by {s.Name}, {s.Role}, {s.Company} — fingerprint {s.Fingerprint}");
        UpdateSignOffState();
        return null;
    }

    private void UpdateSignOffState()
    {
        var (sign, status) = SignOffs.StatusOf(_review, _lastReport);
        HasSignOff = sign != null;
        // The sign-off counts as edited when the review changed after signing. The tooltip then
        // asks for a re-sign.
        SignOffEdited = status == SignOffStatus.OutOfDate;
        SignOffText = sign == null ? null
            : SignOffEdited ? "EDITED AFTER SIGN-OFF"
            : "SIGNED · " + SignOffs.Label(sign.Meaning);
        // Earlier sign-offs are counted from the review. For example, 3 sign-offs produce "2
        // earlier sign-offs kept in the report."
        SignOffTip = sign == null ? null
            : (SignOffEdited
                ? "The findings, judgments or notes changed after this sign-off: re-sign required. "
                : "") +
              SignOffs.Label(sign.Meaning) + " by " + sign.Name + ", " + sign.Role + ", " + sign.Company + ", " + sign.WhenText + "." +
              (sign.Comment.Length > 0 ? "\n" + sign.Comment : "") +
              "\nFingerprint " + SignOffs.Grouped(sign.Fingerprint) +
              ((_review!.SignOffs.Count > 1)
                ? "\n" + (_review.SignOffs.Count - 1) + " earlier sign-off" + (_review.SignOffs.Count > 2 ? "s" : "") + " kept in the report."
                : "");
        // CanSignOff depends on the sign-off state just recomputed, so its binding is refreshed
        // here.
        OnPropertyChanged(nameof(CanSignOff));
    }

    // ── The review: findings screen + report embed ──────────────────

    public static string ResolveReviewDir() => Path.Combine(ResolveAppSupportDir(), "review");

    /// <summary>The reviewer's ID, for findings and notes. Roster is touched first so
    /// that it is loaded before the ID is read.</summary>
    internal string CurrentReviewerId { get { _ = Roster; return Person.CurrentId; } }
    /// <summary>The reviewer's name: the stamp on a finding's judgment when no other
    /// reviewer is given.</summary>
    public string ReviewerName => Person.Name;
    internal PackageReview? CurrentReview => _review;
    private ReviewStore Store => _reviewStore ??= new ReviewStore(ResolveReviewDir());

    /// <summary>Load the run's review from the store by folder, CPL id and title.
    /// A title choice already showing for this package is kept.</summary>
    private void LoadReviewForRun(DcpCheckReport report, DcpMetadata meta)
    {
        try
        {
            var look = Store.Lookup(report.FolderPath, meta?.CplId, meta?.Title);
            // The fresh record from the store replaces the open one, except in one case. When the
            // lookup is a title choice, a choice is showing, and the open review is for the same
            // package, the open review is kept so the choice is not lost.
            if (look.Kind != ReviewLookupKind.TitleChoice
                || _titleChoice == null
                || _review?.PackageKey != look.Review.PackageKey)
                _review = Adopt(look.Review);
            // The metadata title wins when present; otherwise the stored title stands.
            _review.Title = meta?.Title ?? _review.Title;
            SyncChecklist();
            NoteTitleChoice(look, meta?.Title);
            // a record that's there but didn't read is flagged too
            NoteReadProblems(look.Review.PackageKey);
        }
        catch (Exception ex)
        {
            // On any failure the review is dropped. ApplyReview below then clears the reviewed
            // verdict and updates the sign-off state with no review.
            _review = null;
            Log($"[review] could not load the package's review: {ex.Message}");
        }
        // This runs on both the success and failure paths, so the screen always reflects the
        // current _review.
        ApplyReview();
        RefreshNoteRows();
    }

    /// <summary>Update the findings rows' review state, the sign-off state, and the
    /// reviewed verdict (shown only when something is reviewed).</summary>
    private void ApplyReview()
    {
        UpdateSignOffState();
        OnPropertyChanged(nameof(ReviewerVerdictButtonText));
        OnPropertyChanged(nameof(ReviewerVerdictButtonTip));
        OnPropertyChanged(nameof(ChecklistButtonText));
        OnPropertyChanged(nameof(ChecklistButtonTip));

        var report = _lastReport;
        // Judgments are shown relative to the run's completion time, taken as UTC. With no report,
        // the current time is used.
        var now = report == null ? DateTime.UtcNow : DateTime.SpecifyKind(report.CompletedAt, DateTimeKind.Utc);
        foreach (var row in Findings)
            row.Review.Show(row.Source is { } s ? _review?.For(s) : null, now);

        // A reviewed verdict appears only when there is some review input. That means a finding
        // judged away from NotReviewed, a reviewer verdict in force, or an open note at Major
        // severity or above.
        bool anyReviewed = _review != null && (_review.Findings.Any(f => f.Status != FindingStatus.NotReviewed)
            || ReviewerVerdicts.InForce(_review) != null
            || _review.Notes.Any(n => n.Severity >= NoteSeverity.Major && n.Status == NoteStatus.Open));
        if (_review == null || report == null || !anyReviewed)
        {
            ClearReviewedVerdict();
            return;
        }

        var results = report.Results ?? new List<DcpCheckResult>();
        // When no run verdict has been set, the verdict is derived from the report, so the
        // reviewed verdict always has a base.
        var rv = ReviewedVerdict.Compute(_verdict.Kind == RunVerdictKind.NotRun ? DcpReportExport.ReportVerdict(report) : _verdict, results, _review);
        ReviewedVerdictText = rv.Headline;
        // The reviewed verdict sits beside the engine's; the automated verdict is never altered
        // here.
        ReviewedVerdictTip = rv.Line + " The automated verdict is the engine's and does not change.";
        HasReviewedVerdict = true;
        // Orphans are judgments that match no result of this run. For example, 1 gives "1 earlier
        // review matches…", and 3 gives "3 earlier reviews match…".
        var orphans = _review.Orphans(results).Count;
        ReviewOrphansText = orphans == 0 ? null
            : orphans + (orphans == 1 ? " earlier review matches" : " earlier reviews match") + " no finding of this run (kept; listed in the report).";
    }

    private void ClearReviewedVerdict()
    {
        HasReviewedVerdict = false;
        ReviewedVerdictText = null; ReviewedVerdictTip = null; ReviewOrphansText = null;
    }

    /// <summary>Findings list: set a judgment on one finding. Returns false if the
    /// row has no source finding or there is no review to hold it.</summary>
    public bool SetFindingReview(DcpFindingRow row, FindingStatus status, string reason)
        => row.Source != null && SetFindingJudgement(row.Source, status, reason, null, row);

    /// <summary>Set one finding's judgment, made by <paramref name="by"/>
    /// (null = the current reviewer), then save and refresh the review.
    /// Returns false when there's no review or the judgment could not be set.</summary>
    internal bool SetFindingJudgement(DcpCheckResult source,
        FindingStatus status, string reason, string? by, DcpFindingRow? row = null)
    {
        if (_review == null) return false;
        // A judgment recorded for someone else is flagged (by != null) and carries an empty
        // reviewer ID. Only the current reviewer's own judgments get CurrentReviewerId.
        if (!_review.Set(source, status, reason, by ?? ReviewerName, DateTime.UtcNow, by != null,
            by == null ? CurrentReviewerId : ""))
            return false;
        TrySaveReview();
        Log($"[review] {source.CheckName}{(string.IsNullOrEmpty(source.Asset) ? "" : $" ({source.Asset})")}: {PackageReview.Label(status)}{(reason.Length > 0 ? $" — {reason}" : "")}{(by == null ? "" : $" [{by}]")}");
        ApplyReview();
        return true;
    }

    /// <summary>The open review when it belongs to <paramref name="key"/>, else null.</summary>
    internal PackageReview? ReviewForKey(string key)
        => _review is { } r && r.PackageKey == key ? r : null;

    /// <summary>The current run's frame rate: the metadata's rate when it made
    /// sense, else the default (24).</summary>
    internal int AgentCompositionFps => _lastMeta is { Fps: > 0 } m ? (int)Math.Round(m.Fps) : 24;

    // ── Reviewer's checklist ────────────────────────────────────────

    /// <summary>Checklist: record one item reviewed/not reviewed.
    /// False without a review.</summary>
    internal bool SetChecklistItem(string item, bool done, string by)
    {
        if (_review == null || !Checklists.Set(_review, item, done, by, DateTime.UtcNow, true, ""))
            return false;
        SaveReview();
        Log($"[review] checklist: {item}{(done ? " reviewed" : " not reviewed")} [{by}]");
        ApplyReview();
        return true;
    }

    /// <summary>Notes: set a note's status. The change goes through
    /// <see cref="EditReviewNote"/>, keeping the note's other fields.</summary>
    internal bool SetReviewNoteStatus(string id, NoteStatus status, string by)
    {
        var n = _review?.Notes.FirstOrDefault(x => x.Id == id);
        if (n == null) return false;
        // The note's category, severity and text are passed back unchanged, so only the status
        // moves.
        if (!EditReviewNote(id, n.Category, n.Severity, n.Text, status, by, null)) return false;
        Log($"[review] note {n.Timecode} {ReviewNotes.Label(status)} [{by}]");
        return true;
    }

    // ── Run monitor ─────────────────────────────────────────────────

    /// <summary>Monotonic seconds for the progress model.</summary>
    private static double NowS() => Environment.TickCount64 / 1000.0;

    /// <summary>Busy and the run monitor is not running (while it runs, its card
    /// shows the progress).</summary>
    public bool ShowBusyStrip => IsBusy && !(RunMonitor?.running ?? false);

    private void RefreshBusyStrip()
    {
        ApplyBusyVisual(_busyVis.Request(ShowBusyStrip, Environment.TickCount64));
        ScheduleBusyCheck();
    }

    /// <summary>Set BusyStripVisible when it changes.</summary>
    private void ApplyBusyVisual(bool visible)
    {
        if (BusyStripVisible != visible) BusyStripVisible = visible;
    }

    /// <summary>Re-check the busy strip at the time the damper asks for; a newer
    /// request supersedes any pending check.</summary>
    private void ScheduleBusyCheck()
    {
        // The ticket is bumped even when no check is due, which also cancels any check still
        // pending.
        var ticket = ++_busyTicket;
        if (_busyVis.NextCheckAt is not { } dueAt) return;
        // The delay is at least 1 ms, so a due time already past still yields a short wait rather
        // than a negative delay. The continuation runs off the UI thread and is posted back to it
        // before touching the visual.
        Task.Delay((int)Math.Max(1, dueAt - Environment.TickCount64)).ContinueWith(_ =>
            Dispatcher.UIThread.Post(() =>
            {
                // A newer ScheduleBusyCheck has bumped the ticket since this one was queued. This
                // check is stale and does nothing, so only the latest request re-arms the timer.
                if (_busyTicket != ticket) return;
                ApplyBusyVisual(_busyVis.Update(Environment.TickCount64));
                ScheduleBusyCheck();
            }));
    }

    /// <summary>A run is underway: start the accounting, show the card and its
    /// first frame.</summary>
    private void RunMonitorBegin()
    {
        _runProgressModel = new RunProgressModel(NowS());
        // Categories seen are per run; stale entries would colour pips from an earlier run.
        _rpmCategoriesSeen.Clear();
        ShowRunMonitor = true;
        RunMonitorTick();
    }

    /// <summary>Fold one progress event into the model.</summary>
    private void RunMonitorEvent(DcpProgressEvent e)
    {
        if (_runProgressModel is not { } m) return;
        var now = NowS();
        switch (e.Kind)
        {
            case DcpProgressKind.ChecksDiscovered:
                // the run's discovered checks, when no plan is set yet
                if (m.TotalChecks == 0) m.SetPlan(e.DiscoveredChecks?.Count ?? 0, 0);
                break;
            case DcpProgressKind.Plan:
                // the real check and byte totals
                m.SetPlan(e.TotalSteps, e.Bytes);
                break;
            // Start and done events without a check name are ignored.
            case DcpProgressKind.CheckStarted when e.Text is { Length: > 0 }:
                m.CheckStarted(e.Text, e.CategoryKey, now);
                if (!string.IsNullOrEmpty(e.CategoryKey)) _rpmCategoriesSeen.Add(e.CategoryKey);
                break;
            case DcpProgressKind.CheckDone when e.Text is { Length: > 0 }:
                m.CheckDone(e.Text, e.ElapsedS, now);
                break;
            case DcpProgressKind.HashProgress:
                m.HashProgress(e.Text ?? "", e.Bytes, e.BytesTotal, e.BytesCumulative, now);
                break;
        }
    }

    /// <summary>The cadence while running: recompute the fraction, eta, pips
    /// and sentences and push one snapshot. No-op after completion.</summary>
    private void RunMonitorTick()
    {
        // Ticks stop once the model is complete, so a late tick cannot overwrite the finished
        // snapshot.
        if (_runProgressModel is not { } m || m.IsComplete) return;
        var now = NowS();
        var fraction = m.Fraction(now);

        // — THE SENTENCE —
        string sentence;
        string actioned;
        string caption;
        if (m.CurrentCheck is { } cur)
        {
            sentence = Progressive(CheckCategoryService.GetKnownCheckInfo(cur).Item1, cur);
            var catLabel = Categories.FirstOrDefault(c => c.Key == m.CurrentCategory)?.Label ?? m.CurrentCategory ?? "";
            actioned = catLabel.Length > 0 ? catLabel : "Validating";
            // while the PKL hashes are read, the caption is the bytes read so far
            if (m.CurrentCheck == "check_assets_pkl_hash" && m.HashTotalBytes > 0)
                caption = "Reading " + (m.HashFile is { Length: > 0 } hashFile ? hashFile + "  ·  " : "")
                        + RunProgressModel.FormatBytes(m.HashDoneBytes) + " of "
                        + RunProgressModel.FormatBytes(m.HashTotalBytes) + " read  ·  "
                        + RunProgressModel.FormatBytes((long)m.HashBytesPerSecond) + "/s";
            else if (m.QuietSeconds(now) >= 20)
                caption = $"Still working  ·  no output for {(int)m.QuietSeconds(now)} s  ·  {cur}";
            else
                caption = cur + (catLabel.Length > 0 ? "  ·  " + catLabel : "")
                        + (m.CurrentExecution > 1 ? "  ·  asset " + m.CurrentExecution : "");
        }
        else
        {
            // Before any check starts, the engine's chatty status is shown with its first letter
            // capitalised, or a fixed phrase when it is blank.
            sentence = string.IsNullOrWhiteSpace(ChattyStatus)
                ? "Preparing the package" : Capitalise(ChattyStatus!);
            actioned = "Preparing";
            caption = "Reading ASSETMAP, PKL and CPL; probing essence";
        }

        // — THE ACCOUNTING LINE — checks done and time so far.
        var counts = (m.FinishedChecks > 0 ? m.FinishedChecks + (m.FinishedChecks == 1 ? " check" : " checks") + " done  ·  " : "")
                   + RunProgressModel.FormatDuration(now - m.StartedAt);

        RunMonitor = new RunMonitorSnapshot(
            running: true,
            outcome: RunOutcome.None,
            actionedCaption: actioned,
            sentence: sentence,
            fraction: fraction,
            remainingText: m.RemainingText(now),
            caption: caption,
            counts: counts,
            pips: BuildPips(m.CurrentCategory, final: false),
            currentFraction: m.CurrentFraction);
        // The percentage is truncated, not rounded: 0.999 shows 99%, so 100% appears only at a
        // true fraction of 1.
        RunBadge = $"{(int)(fraction * 100)}%";
        Status = $"Validating  ·  {sentence}";

        // The row's bar: how far the current check is when it knows,
        // otherwise the row keeps its indeterminate state.
        if (_activeRow is { } row)
        {
            row.StatusGlyph = SpinnerGlyph;
            // With no per-check fraction, the row keeps its indeterminate bar.
            if (m.CurrentFraction is { } cf) { row.IsIndeterminate = false; row.RowProgress = cf * 100.0; }
        }
    }

    /// <summary>A run ended: complete the meter and show the outcome with its real
    /// total time. <paramref name="counts"/> replaces the monitor's own tally
    /// when given.</summary>
    private void RunMonitorFinish(RunOutcome outcome, string headline, string detail, string? counts = null)
    {
        // With no meter there is no run to time, so the last duration is cleared.
        if (_runProgressModel is not { } m) { _lastRunTook = null; return; }
        var now = NowS();
        // Only outcomes that reached an end mark the model complete. Failed and canceled runs keep
        // their partial fraction on the card.
        if (outcome is RunOutcome.Done or RunOutcome.Warnings or RunOutcome.Errors or RunOutcome.Incomplete) m.Complete(now);
        // The duration is clamped at zero.
        _lastRunTook = TimeSpan.FromSeconds(Math.Max(0, now - m.StartedAt));
        var took = RunProgressModel.FormatDuration(now - m.StartedAt);
        var word = outcome switch { RunOutcome.Canceled => "Canceled", RunOutcome.Failed => "Run failed", RunOutcome.Incomplete => "Incomplete", _ => "Complete" };
        RunMonitor = new RunMonitorSnapshot(
            running: false,
            outcome: outcome,
            actionedCaption: word,
            sentence: headline,
            fraction: outcome is RunOutcome.Failed or RunOutcome.Canceled ? m.Fraction(now) : 1.0,
            remainingText: $"{took} total",
            caption: detail,
            counts: counts ?? (m.FinishedChecks > 0 ? m.FinishedChecks + " checks done" : ""),
            pips: BuildPips(currentCategory: null, final: true),
            currentFraction: null);
        RunBadge = null;
    }

    /// <summary>Identity/folder change: the meter back to quiet.</summary>
    private void RunMonitorReset()
    {
        _runProgressModel = null;
        RunBadge = null;
        _rpmCategoriesSeen.Clear();
        RunMonitorIdle();
    }

    /// <summary>Show the card in its quiet "ready to validate" state when there is a
    /// package (or a package problem); otherwise hide it. With a run's meter still
    /// standing this is a no-op.</summary>
    private void RunMonitorIdle()
    {
        // While a run's meter is standing, its card is left as is.
        if (_runProgressModel != null) return;
        bool show = HasPackage || HasPackageProblem;
        if (ShowRunMonitor != show) ShowRunMonitor = show;
        if (!show) { RunMonitor = null; return; }
        var n = Categories.Count(c => c.IsOn);
        // With all categories on, the caption is "All 8 categories enabled"; otherwise "5 of 8
        // categories enabled".
        var all = n == Categories.Count;
        RunMonitor = new RunMonitorSnapshot(
            running: false,
            outcome: RunOutcome.None,
            actionedCaption: "Ready",
            sentence: "Ready to validate",
            fraction: 0,
            remainingText: null,
            caption: all ? $"All {n} categories enabled" : $"{n} of {Categories.Count} categories enabled",
            counts: "Run Validation  ·  ⌘R",
            pips: BuildPips(currentCategory: null, final: false),
            currentFraction: null);
    }

    /// <summary>One pip per category, in the checklist's order. final marks the
    /// last pass, where a group that ran with no findings passed.</summary>
    private IReadOnlyList<RunPip> BuildPips(string? currentCategory, bool final)
    {
        var pips = new List<RunPip>(Categories.Count);
        foreach (var c in Categories)
        {
            // Order: off, then running, then the finished group's findings,
            // then a category already seen in this run, else waiting.
            var group = CheckGroups.FirstOrDefault(g => g.Key == c.Key);
            RunPipState state;
            if (!c.IsOn) state = RunPipState.Off;
            else if (!final && c.Key == currentCategory) state = RunPipState.Running;
            else if (final && group is { Ran: true })
            {
                // The worst severity wins. A group where every check was skipped shows as Off, not
                // as a pass.
                state = group.SevError ? RunPipState.Error
                      : group.SevWarn  ? RunPipState.Warning
                      : group.SevInfo  ? RunPipState.Info
                      : group.AllSkipped ? RunPipState.Off   // skipped only — not configured, not a pass
                      : RunPipState.Done;
            }
            else if (_rpmCategoriesSeen.Contains(c.Key))   // seen during an in-flight run
                state = group == null ? RunPipState.Done
                      : group.Checks.Any(r => r.IsFail) ? RunPipState.Error
                      : group.Checks.Any(r => r.IsWarn) ? RunPipState.Warning
                      : group.Checks.Any(r => r.IsInfo) ? RunPipState.Info
                      : RunPipState.Done;
            else state = RunPipState.Waiting;
            var stateWord = state switch
            {
                RunPipState.Running => "running now",
                RunPipState.Done => final ? "passed" : "no findings yet (checks in this group can still add some)",
                RunPipState.Info => "passed, with info findings",
                RunPipState.Warning => "has warnings",
                RunPipState.Error => "has errors",
                RunPipState.Off => "not run (turned off, not applicable, or couldn't run — see REASONS)",
                _ => "waiting",
            };
            pips.Add(new RunPip(c.Label, state, $"{c.Label}  ·  {stateWord}"));
        }
        return pips;
    }

    private static string Capitalise(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>A check's description in the progressive voice — its leading verb
    /// carried to the -ing form, or "Checking &lt;name&gt;" otherwise.</summary>
    private static string Progressive(string description, string fallbackName)
    {
        var s = string.IsNullOrWhiteSpace(description) ? fallbackName : description.Trim();
        // the parenthetical carries the evidence; the sentence is the action
        var cut = s.IndexOf(" (", StringComparison.Ordinal);
        // The cut applies only when " (" is past the start, so a leading parenthesis is kept.
        if (cut > 0) s = s[..cut];
        (string verb, string ing)[] verbs =
        {
            ("Verify ", "Verifying "), ("Validate ", "Validating "), ("Check ", "Checking "),
            ("Confirm ", "Confirming "), ("Ensure ", "Ensuring "), ("Detect ", "Detecting "),
            ("Report ", "Reporting "), ("Compare ", "Comparing "), ("Read ", "Reading "),
        };
        // The verb match ignores case, and the trailing space stops it matching longer words such
        // as "Checksum".
        foreach (var (verb, ing) in verbs)
            if (s.StartsWith(verb, StringComparison.OrdinalIgnoreCase))
                return ing + s[verb.Length..];
        // With no known verb, the text is prefixed and lowercased. For example, "Reel durations"
        // becomes "Checking reel durations".
        return s.Length == 0 ? s : "Checking " + char.ToLowerInvariant(s[0]) + s[1..];
    }
}
