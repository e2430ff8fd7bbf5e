using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Avalonia.Common;
using SelreRa.Core.DCP;
using SelreRa.Core.Imaging;
using SelreRa.Core.Review;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    internal long PlaylistVersion { get; private set; }
    internal string? PlaylistSavedPath { get; private set; }
    internal bool AgentEditing { get; set; }
    internal PlaylistItem AddTimedToPlaylist(PlaylistItemKind kind, int? seconds, TestPatterns.Kind? pattern, int? at)
    {
        PlaylistItem row;
        if (kind == PlaylistItemKind.Black)
        {
            int sec = seconds ?? SelreRa.Avalonia.Common.UserPrefs.Get(PrefBlackSeconds, 5);
            // Durations are clamped to 1–3600 s. A stored 0 becomes 1 s (1000 ms), and 5000
            // becomes 3600 s (3,600,000 ms).
            row = new PlaylistItem { Kind = PlaylistItemKind.Black, Title = "Black", DurationMs = Math.Clamp(sec, 1, 3600) * 1000.0 };
        }
        else
        {
            // A stored pattern name that no longer parses falls back to Bars.
            var pat = pattern ?? (Enum.TryParse<TestPatterns.Kind>(SelreRa.Avalonia.Common.UserPrefs.Get(PrefPatternKind, "Bars"), out var p) ? p : TestPatterns.Kind.Bars);
            int sec = seconds ?? SelreRa.Avalonia.Common.UserPrefs.Get(PrefPatternSeconds, 10);
            row = new PlaylistItem { Kind = PlaylistItemKind.Pattern, Title = TestPatterns.DisplayName(pat), Pattern = pat, DurationMs = Math.Clamp(sec, 1, 3600) * 1000.0 };
        }
        InsertPlaylistItem(row, at);
        return row;
    }

    /// <summary>Swap a DCP composition for its new delivery. Returns the new row and a task
    /// that re-reads it; the same row and a completed task when the row isn't a DCP in the playlist.</summary>
    internal (PlaylistItem row, Task reading) ReplaceDcpComposition(PlaylistItem row, string cplUuid, int cplIndex)
    {
        int idx = Playlist.IndexOf(row);
        // A row that is not in the playlist, is not a DCP, or has no source gets back the same row
        // and a completed task. Nothing changes.
        if (idx < 0 || !row.IsDcp || string.IsNullOrWhiteSpace(row.SourcePath)) return (row, Task.CompletedTask);
        var fresh = new PlaylistItem
        {
            Kind = row.Kind,
            Title = row.Title,
            SourcePath = row.SourcePath,
            UseProxy = row.UseProxy,
            PreflightOk = true,
            PreflightNote = ReadingNote,
            CplUuid = cplUuid,
            CplIndex = cplIndex
        };
        // Replacing by index keeps the row's position. The fresh row shows the reading note until
        // its preflight finishes.
        Playlist[idx] = fresh;
        PlaylistChanged(edit: true);
        // Listeners hear of the swap only after the structural change is signalled.
        ItemReplaced?.Invoke(row, fresh);
        return (fresh, PreflightDcpItemAsync(fresh, row.SourcePath));
    }

    /// <summary>Called by the window once the playlist has actually landed on disk. Only clears
    /// Dirty when nothing changed since the write started. (`version` says which edits the
    /// write covered.)</summary>
    internal void MarkPlaylistSaved(string? path, long version)
    {
        // The version check keeps Dirty set when edits arrived after the write began. A save that
        // started at version 7 and lands while the playlist is at version 9 leaves the playlist
        // dirty, but it still records the path and status.
        if (version == PlaylistVersion) PlaylistDirty = false;
        PlaylistSavedPath = path;
        Status = "Saved playlist to " + path;
    }

    private static double RunClockNow() => Environment.TickCount64 / 1000.0;

    /// <summary>The exact frame count an item must show, from its probed duration and rate.</summary>
    internal static long ExpectedFrames(double durationMs, double fps)
        => durationMs > 0 && fps > 0 ? (long)Math.Round(durationMs / 1000.0 * fps) : 0;

    /// <summary>A recipe + audio label for the panel header (e.g. "HEVC H.265 HD · no audio").</summary>
    internal string ProxyRunRecipeLabel(bool hasSound)
    {
        var r = ProxyRecipe;
        string name = "";
        if (r != null)
        {
            var e = r.Encoder.ToLowerInvariant();
            // The order of the checks matters: ProRes first, then HEVC or "265", then "264", then
            // MJPEG. Any other encoder shows its raw name.
            name = e.Contains("prores") ? "ProRes" : e.Contains("hevc") || e.Contains("265") ? "HEVC" : e.Contains("264") ? "H.264" : e.Contains("mjpeg") ? "MJPEG" : r.Encoder;
            if (!string.IsNullOrWhiteSpace(r.Purpose)) name += " " + r.Purpose;
        }
        // With no sound, or layout 2, the label is "no audio". Layout 1 gives Lo/Ro, and every
        // other index gives 5.1.
        string audio = !hasSound || ProxyAudioLayoutIndex == 2 ? "no audio" : ProxyAudioLayoutIndex == 1 ? "Lo/Ro" : "5.1";
        return name.Length > 0 ? name + " · " + audio : audio;
    }

    /// <summary>Opens the panel for a run: <paramref name="items"/> are the same (restricted)
    /// items the proxy command will encode, in running order.</summary>
    private void ProxyRunBegin(IReadOnlyList<ProxyRunItem> items, string recipe, bool batch)
    {
        string folder = ResolveProxyDir();
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A folder under the user's home is shown with a tilde, e.g. "/home/u/proxies" becomes
        // "~/proxies". The comparison is ordinal, so it is case-sensitive.
        if (home.Length > 0 && folder.StartsWith(home, StringComparison.Ordinal)) folder = "~" + folder.Substring(home.Length);
        _proxyRunModel = new ProxyRunModel(items, RunClockNow()) { Recipe = recipe, Folder = folder };
        ShowProxyRun = true;
        ProxyRunActive = true;
        ShowToolsProxyRun = !batch;
        ShowPlaylistProxyRun = batch;
        PlaylistProxyRunActive = batch;
        // Stopping any earlier timer keeps a second run from leaving two timers publishing.
        _proxyRunTick?.Stop();
        // Every 500 ms the panel republishes even without progress events, so elapsed times keep
        // moving.
        _proxyRunTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _proxyRunTick.Tick += (_, _) => ProxyRunPublish();
        _proxyRunTick.Start();
        ProxyRunPublish();
    }

    private void ProxyRunItemStarted(int index) { _proxyRunModel?.ItemStarted(index, RunClockNow()); ProxyRunPublish(); }

    /// <summary>The progress sink: who/when on the UI thread (the panel reads the model from
    /// there), with the file size read here — the model does no I/O, [io.400].</summary>
    private IProgress<ProxyFrameProgress> ProxyRunFrames() => new UiProgress(p =>
    {
        long bytes = 0;
        // The size is read on the progress thread before posting. A missing or unreadable file
        // reports 0 bytes rather than failing the progress callback.
        try { var fi = new FileInfo(p.OutputPath); if (fi.Exists) bytes = fi.Length; } catch { }
        // The model is updated and published on the UI thread, because the panel reads it there.
        Dispatcher.UIThread.Post(() => { _proxyRunModel?.Frames(p.FramesDone, p.FramesTotal, bytes, p.Thumb, RunClockNow()); ProxyRunPublish(); });
    });

    private void ProxyRunItemFinished(int index, ProxyItemState state, string? path, string? why)
    {
        long bytes = 0;
        if (path != null) try { var fi = new FileInfo(path); if (fi.Exists) bytes = fi.Length; } catch { }
        _proxyRunModel?.ItemFinished(index, state, bytes, why, RunClockNow());
        ProxyRunPublish();
    }

    private void ProxyRunEnd(bool canceled)
    {
        _proxyRunModel?.Finish(canceled, RunClockNow());
        // The timer is stopped and released before the final publish, so no tick follows the
        // finished snapshot.
        _proxyRunTick?.Stop(); _proxyRunTick = null;
        ProxyRunActive = false; PlaylistProxyRunActive = false;
        ProxyRunPublish();
    }

    private void ProxyRunPublish()
    {
        // The snapshot is taken with the current time. With no run model, nothing is published.
        var m = _proxyRunModel; if (m != null) ProxyRun = m.Snapshot(RunClockNow());
    }

    [RelayCommand]
    private void SelectPackage(PackageTab? tab)
    {
        // A null tab, a missing package list or an out-of-range index leaves the current view
        // unchanged.
        if (tab is null || _packages is null || tab.Index < 0 || tab.Index >= _packages.Count) return;
        foreach (var t in PackageTabs) t.IsSelected = ReferenceEquals(t, tab);
        PackageFindings.Clear();
        PackageSkipped.Clear();
        // Index 0 is the Combined tab.
        if (tab.Index == 0)
        {
            // The Combined tab is the composite view — nothing of its own to repeat here.
            IsPackageView = false;
            PackageViewNote = null;
            PackageHasFindings = false;
            PackageHasSkipped = false;
            PackageSkippedHeader = null;
            return;
        }
        var p = _packages[tab.Index];
        // Errors come first, then warnings, then info. Results with any other severity are not
        // listed.
        foreach (var sev in new[] { "error", "warning", "info" })
            foreach (var r in p.Results.Where(x => string.Equals(x.Severity, sev, StringComparison.OrdinalIgnoreCase)))
                PackageFindings.Add(MakeFindingRow(r));
        var skipped = p.SkippedChecks;
        if (skipped is { Count: > 0 })
            foreach (var s in skipped.OrderByDescending(x => (int)SkipClassifier.Classify(x.Reason))
                                     .ThenBy(x => x.CategoryKey, StringComparer.Ordinal)
                                     .ThenBy(x => x.CheckName, StringComparer.Ordinal))
                PackageSkipped.Add(new SkippedRow(s.CategoryKey ?? "", s.CheckName ?? "", s.Reason ?? ""));
        PackageHasFindings = PackageFindings.Count > 0;
        PackageHasSkipped = PackageSkipped.Count > 0;
        PackageSkippedHeader = PackageHasSkipped ? $"Checks not run for this Original Version ({PackageSkipped.Count})" : null;
        PackageViewNote = PackageNote(p);
        IsPackageView = true;
        Log($"[results] showing the Original Version's own findings: {p.Name} ({p.Counts.Error}E {p.Counts.Warning}W {p.Counts.Info}I)");
    }

    /// <summary>One line saying where a package's own findings come from — so a findings list
    /// that's much shorter (or rawer) than the composite reads as deliberate, not as a loss.</summary>
    internal static string PackageNote(DcpPackageResult p)
    {
        // The count gets an "s" except at 1, so 1 error but 2 errors. Info is never pluralized.
        string N(int n, string one) => n + " " + one + (n == 1 ? "" : "s");
        int sk = p.SkippedChecks?.Count ?? 0;
        return $"Original Version ‘{p.Name}’ on its own: {p.PassedChecks} of {p.TotalChecks} check runs passed; "
             + $"{N(p.Counts.Error, "error")}, {N(p.Counts.Warning, "warning")}, {p.Counts.Info} info"
             + (sk > 0 ? "; " + N(sk, "check") + " not run" : "")
             + ". Read-only here: the verdict, the review and the reports are the delivery's.";
    }

    // ---- Report customization: who signs it (the center + the review), the logo on the cover.
    /// <summary>Anyone can set these — the Review panel's stamp then carries the firm — and
    /// reports include them as the review block's identity.</summary>
    public string ReviewerRole => Person.Role;
    public string ReviewerCompany => Person.Company;
    public string ReviewerEmail => Person.Email;

    /// <summary>The company logo (absolute path, "" when none), remembered in the app's own
    /// preferences — per "Reports: logo on the report cover sheet, remembered globally for every
    /// project".</summary>
    public string ReportLogoPath
    {
        get => SelreRa.Avalonia.Common.UserPrefs.Get<string>("report.logo", "");
        set
        {
            SelreRa.Avalonia.Common.UserPrefs.Set("report.logo", value ?? "");
            OnPropertyChanged(nameof(ReportLogoPath));
            OnPropertyChanged(nameof(ReportLogoText));
            OnPropertyChanged(nameof(HasReportLogo));
        }
    }

    public bool HasReportLogo => ReportLogoPath.Length > 0;
    public string ReportLogoText => ReportLogoPath.Length == 0 ? "No logo" : Path.GetFileName(ReportLogoPath) + (File.Exists(ReportLogoPath) ? "" : " (not found)");

    /// <summary>The logo bytes for a report — a PNG or JPEG under 1 MB keeps a one-file html
    /// report a sane size; anything else is ignored.</summary>
    internal (byte[] Bytes, string Mime)? ReportLogo()
    {
        var p = ReportLogoPath;
        try
        {
            // 1L << 20 is 1,048,576 bytes, and a file of exactly that size is still accepted. A
            // missing file, or any I/O failure, gives no logo.
            if (p.Length == 0 || !File.Exists(p) || new FileInfo(p).Length > 1L << 20) return null;
            // Only the extension is checked. Other extensions return null.
            var mime = Path.GetExtension(p).ToLowerInvariant() switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => null };
            return mime is null ? null : (File.ReadAllBytes(p), mime);
        }
        catch { return null; }
    }

    // Report layout, remembered in the app's own preferences (the same bag the playlist's
    // black/pattern settings live in) — you shouldn't have to re-pick how you report on
    // every deliverable.
    public string ReportPreset
    {
        get
        {
            var preset = SelreRa.Avalonia.Common.UserPrefs.Get<string>("report.preset", "Full");
            // A stored preset that is no longer one of the preset names reads as Full.
            return ReportOptions.PresetNames.Contains(preset) ? preset : "Full";
        }
        set
        {
            SelreRa.Avalonia.Common.UserPrefs.Set("report.preset", value);
            OnPropertyChanged(nameof(ReportPreset));
            OnPropertyChanged(nameof(ReportOptionsText));
        }
    }

    public IReadOnlyCollection<ReportSection> ReportCustomOmit
    {
        // Stored names that no longer parse as a section are dropped silently. An empty string
        // gives an empty list.
        get => SelreRa.Avalonia.Common.UserPrefs.Get<string>("report.omit", "")
                   .Split(',', StringSplitOptions.RemoveEmptyEntries)
                   .Select(x => Enum.TryParse<ReportSection>(x, out var s) ? s : (ReportSection?)null)
                   .Where(x => x.HasValue).Select(x => x!.Value).ToList();
        set
        {
            SelreRa.Avalonia.Common.UserPrefs.Set("report.omit", string.Join(",", value));
            OnPropertyChanged(nameof(ReportOptionsText));
        }
    }

    public bool ReportCoverOn
    {
        get => SelreRa.Avalonia.Common.UserPrefs.Get<bool>("report.cover", false);
        set
        {
            SelreRa.Avalonia.Common.UserPrefs.Set("report.cover", value);
            OnPropertyChanged(nameof(ReportOptionsText));
        }
    }

    // The cover's recipient + note — like the logo/layout, remembered globally (the recipient
    // is usually the same house for a set of reports; the note is per job).
    public string ReportCoverToName
    {
        get => SelreRa.Avalonia.Common.UserPrefs.Get<string>("report.toName", "");
        // Recipient fields are trimmed. The message below is stored as typed.
        set => SelreRa.Avalonia.Common.UserPrefs.Set("report.toName", (value ?? "").Trim());
    }
    public string ReportCoverToCompany
    {
        get => SelreRa.Avalonia.Common.UserPrefs.Get<string>("report.toCompany", "");
        set => SelreRa.Avalonia.Common.UserPrefs.Set("report.toCompany", (value ?? "").Trim());
    }
    public string ReportCoverMessage
    {
        get => SelreRa.Avalonia.Common.UserPrefs.Get<string>("report.message", "");
        set => SelreRa.Avalonia.Common.UserPrefs.Set("report.message", value ?? "");
    }

    /// <summary>
    /// The store and the template set are each created once and then cached. Later reads do not
    /// reload from disk.
    /// </summary>
    internal ReportTemplateSet ReportTemplatesSet => _tpls ??= (_tplStore ??= new ReportTemplateStore(ResolveAppSupportDir())).Load();

    /// <summary>Saves the current customization as a named template. Error → message; success → null.</summary>
    internal string? SaveReportTemplate(string name, IEnumerable<ReportSection> omit, bool cover, string toName, string toCompany, string message)
    {
        var err = ReportTemplatesSet.Save(name, omit, cover, toName, toCompany, message);
        // Templates are written to disk only when the save succeeded.
        if (err is null) PersistTemplates();
        return err;
    }

    /// <summary>Removes a saved report template; true when it existed.</summary>
    internal bool RemoveReportTemplate(string name)
    {
        var removed = ReportTemplatesSet.Remove(name);
        if (removed) PersistTemplates();
        return removed;
    }

    private void PersistTemplates()
    {
        // A write failure is only logged. The in-memory set keeps the change.
        try { (_tplStore ??= new ReportTemplateStore(ResolveAppSupportDir())).Save(ReportTemplatesSet); }
        catch (Exception x) { Log("[report] could not save the report templates: " + x.Message); }
    }
    public string ReportOptionsText
        => "Report: " + ReportPreset + (ReportCoverOn ? " + cover sheet" : "");

    internal ReportOptions CurrentReportOptions()
    {
        var omits = ReportOptions.PresetOmits(ReportPreset, ReportCustomOmit);
        ReportCover? cover = null;
        if (ReportCoverOn)
        {
            var logo = ReportLogo();
            cover = new ReportCover(ReportCoverToName, ReportCoverToCompany, ReviewerName, ReviewerRole, ReviewerCompany, ReviewerEmail, ReportCoverMessage,
                Logo: logo?.Bytes, LogoMime: logo?.Mime ?? "image/png");
        }
        return new ReportOptions(omits.ToList(), ReportPreset, cover);
    }

    /// <summary>The plain-text cover summary for the loaded package (the share text).</summary>
    public string? ReportSummaryText()
    {
        if (_lastReport is not { } r) return null;
        return ReportSummary.PlainText(r, _lastMeta, ReportContextFor(r), ReportCoverOn ? ReportCoverMessage : null);
    }

    public event Action? ReviewNotesChanged;
    public bool CanTakeNotes => _review != null;
    internal string? ReviewNotesDirectory => _review is null ? null : Store.NotesDirectory(_review.PackageKey);
    internal string ReviewTitle => _review?.Title is { Length: > 0 } t ? t : Path.GetFileName((SourcePath ?? "").TrimEnd('/'));

    private void LoadReviewForPackage(string folder, SelreRa.Core.DCP.DcpMetadata meta)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        try
        {
            var lk = Store.Lookup(folder.Trim(), meta.CplId, meta.Title);
            // The review object is kept when the package key is unchanged, and it is replaced only
            // for a different package.
            if (_review?.PackageKey != lk.Review.PackageKey) _review = Adopt(lk.Review);
            _review.Title = meta.Title ?? _review.Title;
            SyncChecklist();
            NoteTitleChoice(lk, meta.Title);
            NoteReadProblems(lk.Review.PackageKey);
        }
        catch (Exception x) { _review = null; Log("[review] could not load the package's review: " + x.Message); }
        RefreshNoteRows();
    }

    private void EndTitleChoice()
    {
        _titleChoice = null;
        // Cancel can throw once the source is disposed. That exception is ignored.
        try { _titleChoiceCts?.Cancel(); } catch { }
        _titleChoiceCts = null;
    }

    /// <summary>The package's IDs match a reviewed package with a different title: ask once
    /// whether to use that review or to start a separate one.</summary>
    private void NoteTitleChoice(ReviewLookup lk, string? title)
    {
        if (lk.Kind != ReviewLookupKind.TitleMismatch) { EndTitleChoice(); return; }
        // When the same package key comes back, the pending question is kept and no second dialog
        // opens.
        if (_titleChoice?.Review.PackageKey == lk.Review.PackageKey) return; // already asked about this one
        EndTitleChoice();
        _titleChoice = lk;
        _titleChoiceCts = new CancellationTokenSource();
        Log($"[review] the IDs match a reviewed package titled \"{lk.Existing?.Title}\", this one is titled \"{title}\": asking which review to use.");
        AskTitleChoice(lk, title ?? "");
    }

    /// <summary>
    /// This is async void, so nothing above it sees its exceptions. The await and the store calls
    /// are each wrapped so that a failure only logs.
    /// </summary>
    private async void AskTitleChoice(ReviewLookup lk, string newTitle)
    {
        if (ChooseReviewForTitle is not { } ask || lk.Existing is null) return;
        bool? use;
        var token = _titleChoiceCts?.Token ?? default;
        try { use = await ask(lk.Existing.Title, newTitle, token); }
        catch (Exception x) { Log("[review] the title question failed: " + x.Message); return; }

        // EndTitleChoice, or a newer NoteTitleChoice, replaces _titleChoice, so an answer to an
        // older question is dropped here. A null answer means the question was cancelled, and
        // nothing changes.
        if (!ReferenceEquals(_titleChoice, lk) || use is null) return; // a newer answer won already, or it was cancelled
        EndTitleChoice();
        try
        {
            _review = use.Value ? Store.UseExisting(lk, newTitle) : Store.StartSeparate(lk);
            _review.Title = newTitle;
            SyncChecklist();
            // Run history is recorded only when the existing review is adopted. A separate review
            // starts without it.
            if (use.Value && _lastReport is { } r) _sinceLastRun = RecordRunHistory(r);
            Log($"[review] the title \"{newTitle}\" differs from the reviewed \"{lk.Existing.Title}\": "
                + (use.Value ? "using the existing review." : "started a separate review."));
        }
        catch (Exception x) { Log("[review] could not record the choice: " + x.Message); }
        RefreshNoteRows();
    }

    /// <summary>Drops the loaded review: ends any pending title question, resets the note
    /// filters and the author choices, and clears the reviewed verdict.</summary>
    private void ForgetReview()
    {
        EndTitleChoice();
        _review = null;
        ShowNoteFilters = false;
        // While the flag is set, FilterChanged skips its refresh, so resetting five filters
        // refreshes the rows once, at the end, instead of five times.
        _refreshingNoteChoices = true;
        NoteStatusFilter = NoteStatusChoices[0];
        NoteSeverityFilter = NoteSeverityChoices[0];
        NoteAuthorFilter = AnyAuthor;
        NoteAssignedToMe = false;
        NoteSearch = "";
        // Removing from the end keeps the remaining indices valid. Index 0 is never removed, so
        // the first author choice always survives.
        for (var i = NoteAuthorChoices.Count - 1; i >= 1; i--) NoteAuthorChoices.RemoveAt(i);
        _refreshingNoteChoices = false;
        ClearReviewedVerdict();
        RefreshNoteRows();
    }

    public bool ShowNoteFilterPanel => ShowNoteFilters && HasReviewNotes;

    private void FilterChanged() { if (!_refreshingNoteChoices) RefreshNoteRows(); }

    private bool NoteFilterOn
        => NoteStatusFilter != NoteStatusChoices[0] || NoteSeverityFilter != NoteSeverityChoices[0]
           || NoteAuthorFilter != AnyAuthor || NoteAssignedToMe || NoteSearch.Trim().Length > 0;

    [RelayCommand]
    private void ClearNoteFilters()
    {
        _refreshingNoteChoices = true;
        NoteStatusFilter = NoteStatusChoices[0];
        NoteSeverityFilter = NoteSeverityChoices[0];
        NoteAuthorFilter = AnyAuthor;
        NoteAssignedToMe = false;
        NoteSearch = "";
        _refreshingNoteChoices = false;
        RefreshNoteRows();
    }

    private bool NoteMatches(ReviewNote n)
    {
        switch (NoteStatusFilter)
        {
            // "Open" = still new, not yet fixed.
            case "Open": if (n.Status != NoteStatus.Open) return false; break;
            // "Fixed" = fixed, awaiting the reviewer's check.
            case "Fixed": if (n.Status != NoteStatus.Fixed || n.IsVerified) return false; break;
            case "Verified": if (!n.IsVerified) return false; break;
            case "Won't fix": if (n.Status != NoteStatus.WontFix) return false; break;
        }
        if (NoteSeverityFilter != NoteSeverityChoices[0]
            && ReviewNotes.Label(n.Severity) != NoteSeverityFilter) return false;

        if (NoteAuthorFilter == AgentAuthors)
        {
            if (!n.AuthorIsAgent) return false;
        }
        else if (NoteAuthorFilter != AnyAuthor
                 && (n.AuthorIsAgent || !string.Equals(n.Author, NoteAuthorFilter, StringComparison.OrdinalIgnoreCase)))
            return false;

        if (NoteAssignedToMe)
        {
            string me = CurrentReviewerId;
            // An assignee id takes precedence, and the name is compared only when there is no id.
            // An empty reviewer id matches nothing.
            bool mine = n.AssigneeId.Length > 0
                ? me.Length > 0 && n.AssigneeId == me
                : n.AssigneeName.Length > 0 && string.Equals(n.AssigneeName, ReviewerName, StringComparison.OrdinalIgnoreCase);
            if (!mine) return false;
        }

        string q = NoteSearch.Trim();
        // The search is case-insensitive across the text, number, assignee, status reason and
        // replies. A blank search matches every note.
        if (q.Length > 0 && !n.Text.Contains(q, StringComparison.OrdinalIgnoreCase)
            && !n.NumberLabel.Contains(q, StringComparison.OrdinalIgnoreCase)
            && !n.AssigneeName.Contains(q, StringComparison.OrdinalIgnoreCase)
            && !n.StatusReason.Contains(q, StringComparison.OrdinalIgnoreCase)
            && !n.Replies.Any(r => r.Text.Contains(q, StringComparison.OrdinalIgnoreCase))) return false;
        return true;
    }
}
