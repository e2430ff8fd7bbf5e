using System;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SelreRa.Avalonia.Common;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    // The badge is relative ("8 of 10"); unfiltered it stays the absolute total from the attempt header.
    public string ResultsBadge => FilterState.IsFiltered ? FilterState.Badge : Findings.Count.ToString(CultureInfo.InvariantCulture);

    // "Show all" on the empty state: check every box, then let the existing change path reset the findings list and rebuild the check groups.
    [RelayCommand]
    public void ShowAllFindings()
    {
        // All four severities are set before a single filter pass, so the list is rebuilt once
        // rather than after each box.
        SevErrorOn = SevWarnOn = SevInfoOn = SevNoteOn = true;
        ApplyFindingFilter();
    }

    // RUN END: the generated summary of the run just written to the session log, peer to RUN START and RUN COMPLETE. The headline is the verdict sentence, and the per-severity counts come from the same live grid the group expanders render from.
    private void LogRunEnd(DcpCheckReport report)
    {
        try
        {
            // The asset, when present, is appended in brackets so findings with the same
            // description on different assets stay distinct in the digest.
            var logged = Findings.Select(f => new LoggedFinding(f.CheckName, f.Severity,
                f.Description + (string.IsNullOrWhiteSpace(f.Asset) ? "" : " [" + f.Asset + "]"), f.IsNote)).ToList();
            var lines = new List<string>
            {
                _verdict.HeadlineFor(VerdictSurface.App),
                "took " + RunLogDigest.Took(_lastRunTook)
                        + " | " + report.PassedChecks + " of " + report.TotalChecks + " check runs passed | " + RunLogDigest.Counts(logged),
            };
            // The not-run line is added only when there is one, so a full run has no empty line.
            var notRun = NotRunText(report);
            if (!string.IsNullOrEmpty(notRun)) lines.Add(notRun);        // named so nothing silently disappears from the count line
            if (logged.Count > 0) lines.Add("findings by check:");       // between the counts and the first detail line, so the grouped list reads as a list of findings, not as another half of the count line
            lines.AddRange(RunLogDigest.Grouped(logged).Select(l => "  " + l));   // the run log, grouped by failing check
            // With no verdict badge, the boundary falls back to the verdict kind in upper case, so
            // the RUN END line always names an outcome.
            SessionLog.Boundary("RUN END  " + (string.IsNullOrEmpty(_verdict.Badge) ? _verdict.Kind.ToString().ToUpperInvariant() : _verdict.Badge), lines.ToArray());
        }
        catch (Exception ex) { SessionLog.Write("[run] could not write the run summary: " + ex.Message); }
    }

    // ── Logging — diagnostics only: never throws, never behavior.
    internal void Log(string line) => LogBuffer.Add(line, true);

    // Reconciles the discovered check names against what the run reported by name: every discovered
    // check should have run or been skipped, no reported check should be missing from discovery,
    // and no check should be both run and skipped.
    private void ReconcileChecks(IReadOnlyList<string> discovered, DcpCheckReport report)
    {
        // A report with no PerCheck gives an empty "ran" set instead of throwing, so
        // reconciliation still runs and logs every discovered check as never reported.
        var ran = new HashSet<string>(report.PerCheck?.Keys ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        // A skipped entry with no CheckName is counted under "". That keeps it visible in the
        // counts, and it then shows up as rendered but not discovered.
        var skipped = new HashSet<string>((report.SkippedChecks ?? new List<DcpSkippedCheck>()).Select(s => s.CheckName ?? ""), StringComparer.Ordinal);
        var disc = new HashSet<string>(discovered, StringComparer.Ordinal);
        // "Rendered" is the union of ran and skipped. A name in both sets is counted once here and
        // reported separately below.
        var rendered = new HashSet<string>(ran, StringComparer.Ordinal); rendered.UnionWith(skipped);
        Log($"[reconcile] discovered={disc.Count}  ran={ran.Count}  skipped={skipped.Count}  rendered={rendered.Count}");
        // The ordinal sort gives a stable log order from run to run, so two logs can be compared
        // line by line.
        var renderedNotDiscovered = rendered.Except(disc).OrderBy(x => x, StringComparer.Ordinal).ToList();   // should be empty by construction
        var discoveredNeverReported = disc.Except(rendered).OrderBy(x => x, StringComparer.Ordinal).ToList(); // discovered expansion never reached summary
        var bothRanAndSkipped = ran.Intersect(skipped).OrderBy(x => x, StringComparer.Ordinal).ToList();      // should be empty
        // The agreement line is written only when all three lists are empty. Otherwise, only the
        // disagreeing names follow.
        if (renderedNotDiscovered.Count == 0 && discoveredNeverReported.Count == 0 && bothRanAndSkipped.Count == 0)
            Log("[reconcile] the discovered list and the rendered rows agree exactly.");
        foreach (var n in renderedNotDiscovered) Log("[reconcile] RENDERED BUT NOT DISCOVERED: " + n);
        foreach (var n in discoveredNeverReported) Log("[reconcile] DISCOVERED BUT NEVER REPORTED: " + n);
        foreach (var n in bothRanAndSkipped) Log("[reconcile] BOTH RAN AND SKIPPED: " + n);
    }

    /// <summary>
    /// The catalog view: every theater check from CheckCategoryService, grouped by the same category
    /// keys, but with toggles LIVE. Before a run there is no report to project rows from, so this replaces only
    /// the empty state; the moment a report arrives BuildCheckRows takes over.
    /// </summary>
    private void BuildCatalogRows()
    {
        // Cleared before the index is read, so a failing index leaves the groups empty and the
        // "not loaded" state shows instead of stale rows.
        CheckGroups.Clear();
        IReadOnlyList<string> names;
        try { names = CheckCategoryService.GetToggleableCheckNames(); }
        catch { return; }                                    // index unavailable → the "not loaded" empty state stays
        var byCat = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var n in names)
        {
            // A check with no category is filed under "". It appears only if Categories has an
            // entry with that key.
            var key = CheckCategoryService.FindCategoryKey(n) ?? "";
            if (!byCat.TryGetValue(key, out var list)) byCat[key] = list = new List<string>();
            list.Add(n);
        }
        var filter = CheckFilter?.Trim() ?? "";
        // Groups follow the order of Categories, not discovery order. A category key missing from
        // Categories is never shown.
        foreach (var cat in Categories)
        {
            if (!byCat.TryGetValue(cat.Key, out var raw) || raw.Count == 0) continue;
            // The list is sorted in place into run order before filtering, so the filtered rows
            // keep the same relative order.
            raw.Sort(CheckRunOrder.Comparer);
            if (filter.Length > 0)
            {
                // A check matches when the search text appears, ignoring case, in either its name
                // or its known description. A category left with no matches is dropped entirely.
                raw = raw.Where(n => n.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || CheckCategoryService.GetKnownCheckInfo(n).Item1.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
                if (raw.Count == 0) continue;
            }
            var slow = CheckCategoryService.GetSlowWarning(cat.Key) ?? "";
            // No run yet: there is no census, no time and no outcome — the groups show none of it. What stays
            // LIVE is everything a filter does: run/not-run, fast/slow and the search box. The count is the
            // number of toggleable checks in the category.
            var g = new CheckCategoryGroup { Key = cat.Key, Category = cat, Label = cat.Label,
                CountText = raw.Count + (raw.Count == 1 ? " check" : " checks"),
                ElapsedText = "", IsSlow = slow.Length > 0, SlowTip = slow.Length > 0 ? slow : null,
                NotPassed = 0, NotPassedTip = "",
                IsExpanded = !_collapsedCats.Contains(cat.Key),
                OnExpandedChanged = OnGroupExpanded };
            foreach (var name in raw)
            {
                var (known, tip) = CheckCategoryService.GetKnownCheckInfo(name);
                // No outcome of any kind — not even a skipped one.
                g.Checks.Add(new CheckItemRow { Name = name, Description = known, Tip = tip,
                    IsPass = false, IsFail = false, IsSkipped = false, StatusGlyph = "", TimeText = "", FindingCount = 0, ExecCount = 0, IsOrphan = false,
                    IsSlow = CheckCategoryService.IsSlowCheck(name), IsOn = _selection.IsCheckOn(name),
                    OnToggle = OnCheckToggled });
            }
            CheckGroups.Add(g);
        }
    }

    /// <summary>
    /// Regroup theater checks for the result grid, driven by the backend's category assignment via CheckCategoryService.
    /// </summary>
    private void BuildCheckRows(DcpCheckReport report, IReadOnlyDictionary<string, int>? execCounts = null)
    {
        CheckGroups.Clear();
        var progress = report.CheckProgress ?? new Dictionary<string, DcpCategoryProgress>();
        // The row facts of every check the engine reported, keyed by check name.
        var facts = new Dictionary<string, CheckRowFacts>(StringComparer.Ordinal);
        // A name reported twice keeps only its last fact, so each check yields one row.
        foreach (var f in DcpRunProjection.ClassifyChecks(report, CheckCategoryService.FindCategoryKey)) facts[f.Name] = f;
        // Bucket findings by check name, in report order.
        var byName = new Dictionary<string, List<DcpFindingRow>>(StringComparer.Ordinal);
        // Findings are bucketed in the grid's current order, so each row's list and worst tone
        // reflect only the findings currently shown.
        foreach (var f in Findings)
        {
            if (!byName.TryGetValue(f.CheckName, out var list)) byName[f.CheckName] = list = new List<DcpFindingRow>();
            list.Add(f);
        }
        // Bucket the checks themselves under their category: every name the engine reported, executed or not.
        var byCat = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var f in facts.Values)
        {
            if (!byCat.TryGetValue(f.CategoryKey, out var list)) byCat[f.CategoryKey] = list = new List<string>();
            list.Add(f.Name);
        }
        var filter = CheckFilter?.Trim() ?? "";
        foreach (var cat in Categories)
        {
            if (!byCat.TryGetValue(cat.Key, out var raw) || raw.Count == 0) continue;
            raw.Sort(CheckRunOrder.Comparer);
            if (filter.Length > 0)
            {
                raw = raw.Where(n => n.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || CheckCategoryService.GetKnownCheckInfo(n).Item1.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
                if (raw.Count == 0) continue;
            }
            // With no progress entry, p is null. The total then falls back to the number of listed
            // rows, passed to 0, and the count and time text stay empty.
            progress.TryGetValue(cat.Key, out var p);
            // Denominators come from the engine, never the theater list: a cinema check appears even with zero findings,
            // and a theater check the engine never reported is deliberately not in this category's count.
            int catTotal = p?.Total ?? raw.Count;
            // Worked example: Total 5 and Passed 3 give a NotPassed pill of 2 and a CountText of
            // "3/5".
            int catPassed = p?.Passed ?? 0;
            // Not-passed count for the collapsed-row NotPassed pill, the per-group analogue of the status counts above.
            int notPassed = catTotal - catPassed;
            // Per-group outcome: the most serious finding per row in THIS view, through the same shared rule the blocker
            // summary uses.
            var tc = GuidanceService.WorstTone(
                raw.SelectMany(n => byName.TryGetValue(n, out var l) ? l : Enumerable.Empty<DcpFindingRow>())
                   .Select(f => (f.Severity, f.IsNote)));
            // Name what each wears in words: the pill gives reliable color, the tip says it.
            var tcWords = tc switch { FindingTone.Error => "an error", FindingTone.Warning => "a warning",
                                      FindingTone.Info => "an info finding", _ => "" };
            var slow = CheckCategoryService.GetSlowWarning(cat.Key) ?? "";
            // Every row in the category was skipped (the common case — a DCP-only category against an IMF package).
            // Decided from the row facts, never a text prefix.
            bool allSkipped = raw.Count > 0 && raw.All(n => facts[n].Status == CheckRowStatus.Skipped);
            var g = new CheckCategoryGroup { Key = cat.Key, Category = cat, Label = cat.Label,
                CountText = p != null ? (catPassed + "/" + catTotal) : "",
                // A category that only SKIPPED has no run clock to state — every row in it shows "—", so a "0.00s" group
                // figure would be the one false word on an honest skipped bucket.
                ElapsedText = (p != null && !allSkipped) ? RanSecs(p.Elapsed) : "",
                IsSlow = slow.Length > 0, SlowTip = slow.Length > 0 ? slow : null,
                NotPassed = notPassed,
                SevError = tc == FindingTone.Error,
                SevWarn = tc == FindingTone.Warning,
                SevInfo = tc == FindingTone.Info,
                AllSkipped = allSkipped,
                // This category contains at least one check the engine reported.
                Ran = true,
                // Gloss the count pill so a number is never left unexplained (skipped checks count; a finding means something).
                NotPassedTip = allSkipped
                    ? "No check in this category ran against this package, so none can pass — a skip is not a pass, and it never drags a run's score down."
                    : notPassed + " of " + catTotal + " check runs in this category did not pass"
                      + (tcWords.Length > 0 ? "; the most serious finding is " + tcWords + ". This counts runs, not errors — see RESULTS."
                         : " (no findings were reported for them; usually the severity rules set those findings to silent — see the log). This counts runs, not errors."),
                IsExpanded = !_collapsedCats.Contains(cat.Key),
                OnExpandedChanged = OnGroupExpanded,
            };
            foreach (var name in raw)
            {
                var (known, tip) = CheckCategoryService.GetKnownCheckInfo(name);
                var fact = facts[name];
                bool ran = fact.Status == CheckRowStatus.Skipped;
                // A skipped check's Time is "—": it did not run, so on this machine it took no time.
                // An orphaned run keeps its real cost: it DID run, it just verified nothing.
                bool orphanRun = fact.Status == CheckRowStatus.Orphaned;
                // A check with no findings gets an empty list, so its worst tone is computed from
                // nothing and ff.Count is 0.
                var ff = byName.TryGetValue(name, out var flist) ? flist : new List<DcpFindingRow>();
                // The final outcome combines the row status, the worst shown finding, whether any
                // finding exists, and the engine's own worst rating.
                var outcome = CheckRowSeverity.Final(fact.Status, GuidanceService.WorstTone(ff.Select(f => (f.Severity, f.IsNote))), ff.Count > 0, fact.EngineWorst);

                var row  = new CheckItemRow
                {
                    Name = name,
                    Description = ran ? fact.SkipReason ?? known : known,   // no skip reason → the plain definition
                    Tip = tip,
                    TimeText = ran || orphanRun ? Secs(fact.Elapsed) : RanSecs(fact.Elapsed),
                    FindingCount = fact.FindingCount, ExecCount = execCounts != null && execCounts.TryGetValue(name, out var ec) ? ec : 0,
                    Coverage = fact.Coverage,
                    IsOrphan = orphanRun,
                    RowProgress = 100,     // the run is complete: no row still that can be filled
                    IsSlow = CheckCategoryService.IsSlowCheck(name),
                    IsOn = _selection.IsCheckOn(name),    // the toggle is read from the selection model
                    OnToggle = OnCheckToggled,
                };
                // Wire the full row visual state from the final outcome.
                row.ApplyOutcome(outcome);
                g.Checks.Add(row);
            }
            CheckGroups.Add(g);
        }
    }

    private void BuildMetaRows(DcpMetadata meta, int cplIndex)
    {
        MetaRows.Clear();
        // No bullet and no "(none)": every row now says what it is (Film Title / Title), and a label that IS
        // the answer is said once, not twice.
        if (string.IsNullOrWhiteSpace(meta.ContentTitleText))
        {
            // ContentTitleText is a required, human-readable title and the string the ISDCF naming
            // convention is read from, so an empty one is always a finding.
            MetaRows.Add(new MetaRow { Label = "Title", Value = "EMPTY — the CPL has no ContentTitleText", IsBadge = true,
                Tip = "The CPL's ContentTitleText element is empty. It is a required, human-readable title and the string the ISDCF Digital Cinema Naming Convention is read from; see RESULTS for the finding." });
            // The composition fallback, shown when present so the panel never shows a blank cell while a usable
            // string is sitting unrendered.
            if (string.Equals(meta.TitleSource, "AnnotationText", StringComparison.Ordinal))
                MetaRows.Add(new MetaRow { Label = "Annotation Text", Value = OrDash(meta.Title),
                    Tip = "The CPL's AnnotationText. Shown because the ContentTitleText is empty; it is not the ContentTitle and is not used for the DCNC decode." });
        }
        else
        {
            var ft = DcpFilmTitle.Resolve(meta.FullContentTitleText, meta.ContentTitleText);
            MetaRows.Add(new MetaRow { Label = "Film Title",
                Value = ft.Text.Length == 0 ? "—" : ft.Text,
                IsTitle = true,           // the composition's most important name — its own voice
                Hint = ft.SourceLabel,    // findable without reading the tip: a one-word tell for which source won
                Tip  = ft.Explanation });
            MetaRows.Add(new MetaRow { Label = "Title", Value = OrDash(meta.ContentTitleText),
                Tip = "The CPL's ContentTitleText: the composition's official title, in practice its DCNC name." });
        }
        // Full Title: FullContentTitleText (SMPTE ST 429-16 composition metadata), the human-readable title.
        // Interop packages never carry it, and many SMPTE packages repeat the DCNC string here, so it is
        // dimmed when it says nothing new rather than omitted.
        var full = (meta.FullContentTitleText ?? "").Trim();
        // Both titles are trimmed and compared ordinally, so a difference only in case still
        // counts as a distinct full title.
        bool fullEqualsContent = full.Length > 0 && string.Equals(full, (meta.ContentTitleText ?? "").Trim(), StringComparison.Ordinal);
        MetaRows.Add(new MetaRow { Label = "Full Title",
            Value = full.Length == 0 ? "—" : (fullEqualsContent ? "same as Title" : full),
            IsDimValue = fullEqualsContent,
            Tip = "The CPL's FullContentTitleText (SMPTE ST 429-16 composition metadata): the full, human-readable title, such as \"Running Man\". Interop packages never carry it, and many SMPTE packages repeat the naming-convention title here. The DCI specification sets no format for titles; the ContentTitleText above is the package's official title, and its naming convention is ISDCF practice." });
        MetaRows.Add(new MetaRow { Label = "Content Kind",  Value = OrDash(meta.ContentKind) });
        MetaRows.Add(new MetaRow { Label = "Duration",      Value = OrDash(meta.DurationDisplay), IsMono = true,
            Tip = "Duration as HH:MM:SS:FF (hours, minutes, seconds, and frames at the composition's frame rate)." });
        // F3 keeps fractional rates visible: 24 shows as "24.000 fps" and 23.976 stays "23.976
        // fps".
        MetaRows.Add(new MetaRow { Label = "Frame Rate",    Value = $"{meta.Fps:F3} fps" });
        MetaRows.Add(new MetaRow { Label = "Picture Format", Value = OrDash(meta.PictureFormat) });
        // Max Bitrate — the highest bitrate measured in the picture MXF, in Mb/s, read from the picture probe
        // already run for this metadata; without a positive measurement it is "—".
        MetaRows.Add(new MetaRow { Label = "Max Bitrate",
            Value = meta.PictureProbe is { MaxBitRateMbs: > 0 } p ? $"{p.MaxBitRateMbs:F1} Mb/s" : "—",
            Tip = "Highest picture bitrate in the picture MXF (JPEG 2000), measured by asdcp-info. DCI allows up to 250 Mb/s; some servers accept more for high-frame-rate content — check with the exhibitor." });
        MetaRows.Add(new MetaRow { Label = "Audio Format",  Value = OrDash(meta.AudioFormat) });
        MetaRows.Add(new MetaRow { Label = "Timed Text",    Value = string.IsNullOrWhiteSpace(meta.TimedTextSummary) ? "None" : meta.TimedTextSummary,
            Tip = "Subtitle / closed-caption / open-caption tracks. 'None' means the DCP has no timed text at all." });
        MetaRows.Add(new MetaRow { Label = "Reels",         Value = meta.ReelCount.ToString() });
        MetaRows.Add(new MetaRow { Label = "Package Type",    Value = OrDash(meta.PackageType), IsChip = true,
            Tip = "SMPTE = the current DCP standard. Interop = the older format, being phased out; many distributors now require SMPTE." });
        MetaRows.Add(meta.Encrypted
            ? new MetaRow { Label = "Encrypted", Value = "YES — KDM required", IsBadge = true,
                Tip = "The picture and/or sound are encrypted. A KDM targeted to the playback server (or to this Mac, for preview — Tools › KDM) is needed to play it." }
            : new MetaRow { Label = "Encrypted",     Value = "No" });
        MetaRows.Add(new MetaRow { Label = "Authored",
            Value = OrDash(meta.IssueDate),
            Tip = "CPL IssueDate — the timestamp the authoring tool wrote when this package was finalized. The DCNC creation date in the composition title usually carries the same day; a re-issued CPL may be later." });
        MetaRows.Add(new MetaRow { Label = "Issuer",
            Value = OrDash(meta.Issuer),
            Tip = "CPL Issuer — free text naming the organization that issued this composition (often the mastering facility)." });
        MetaRows.Add(new MetaRow { Label = "Creator",
            Value = OrDash(meta.Creator),
            Tip = "CPL Creator — the authoring software that made this composition (e.g. easyDCP Creator+, DCP-o-matic)." });
        MetaRows.Add(new MetaRow { Label = "Package Size",    Value = HumanSize(meta.PackageSizeBytes),
            Tip = "Total bytes of all files inside the DCP folder (recursive). Useful for storage and bandwidth planning." });
        MetaRows.Add(new MetaRow { Label = "File Count",      Value = meta.FileCount.ToString(),
            Tip = "Number of files inside the DCP folder (recursive). Roughly: ASSETMAP, VOLINDEX, PKL and CPL, plus the picture and sound (and any subtitle) files for each reel." });
        MetaRows.Add(new MetaRow { Label = "CPL UUID",        Value = OrDash(meta.CplId), IsMono = true,
            Tip = "Composition Playlist UUID. Unique identifier for this CPL." });
        MetaRows.Add(new MetaRow { Label = "Folder",          Value = OrDash(meta.FolderPath), IsPath = true,
            Tip = "The package folder on disk. Click to reveal it in Finder." });
        // cplIndex is zero-based, so 0 with three CPLs reads "3 (viewing CPL 1 of 3)".
        MetaRows.Add(new MetaRow { Label = "CPLs in Package", Value = $"{meta.CplCount} (viewing CPL {cplIndex + 1} of {meta.CplCount})",
            Tip = "How many compositions the package holds. The COMPOSITION selector picks which one this tab shows; validation always covers the whole package." });
    }

    /// <summary>
    /// These properties are derived from the DCNC collections and the conformance text, so they
    /// must be raised after every rebuild or clear.
    /// </summary>
    private void RaiseDcncState()
    {
        OnPropertyChanged(nameof(HasDcnc));
        OnPropertyChanged(nameof(ShowDcncEmpty));
        OnPropertyChanged(nameof(DcncEmptyText));
        OnPropertyChanged(nameof(HasDcncErrors));
        OnPropertyChanged(nameof(HasDcncAdvisories));
        OnPropertyChanged(nameof(DcncConformance));
    }

    /// <summary>
    /// DcncConformance is assigned directly here, so the derived properties are raised explicitly
    /// afterwards.
    /// </summary>
    private void DcncClear() { DcncRows.Clear(); DcncErrors.Clear(); DcncAdvisories.Clear(); DcncConformance = ""; RaiseDcncState(); }

    private void BuildDcncRows(DcpMetadata meta)
    {
        // Cleared first, so a package with no decoded name (Isdcf null) shows the empty state
        // instead of the previous package's fields.
        DcncRows.Clear(); DcncErrors.Clear(); DcncAdvisories.Clear(); DcncConformance = "";
        if (meta.Isdcf != null)
        {
            // Every field, always — including the ones the convention names but this title did not carry.
            foreach (var f in meta.Isdcf.AllFields) DcncRows.Add(DcncFieldRow.From(f));
            foreach (var e in meta.Isdcf.Errors) DcncErrors.Add(e);
            // Advisories are flattened into "Field: message" strings using the friendly field
            // name.
            foreach (var a in meta.Isdcf.AdvisoryNotes) DcncAdvisories.Add(IsdcfParser.FriendlyFieldName(a.Field) + ": " + a.Message);
            DcncConformance = meta.Isdcf.ConformanceSummary;
        }
        RaiseDcncState();
    }

    // One info-strip paint from one metadata result; the loading indicator is cleared even if painting fails.
    private void InfoStripLoaded(DcpMetadata m)
    {
        // The finally block clears ShowLoading even when painting throws, so the spinner cannot
        // stick.
        try { InfoStripLoadedCore(m); }
        finally { ShowLoading = false; }
    }

    private void InfoStripLoadedCore(DcpMetadata m)
    {
        // The package problem is reset on every successful load, so a previous package's error
        // never lingers.
        PackageProblem = null;
        PackageProblemName = null;
        var parts = new List<string>();
        // Counts only: which CODECS a package uses is the Metadata tab's job.
        void Add(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            var t = s.Trim();
            // Parts are de-duplicated by exact trimmed text, so a format string equal to an
            // earlier part is shown once.
            if (!parts.Contains(t)) parts.Add(t);
        }
        Add(m.DurationDisplay);
        // The frame rate is always present, even when the other fields are blank.
        Add($"{m.Fps:F3} fps");
        Add(m.PictureFormat);
        Add(m.AudioFormat);
        // Timed text is added directly with its "TT: " prefix, so it never collides with another
        // part.
        if (!string.IsNullOrWhiteSpace(m.TimedTextSummary)) parts.Add("TT: " + m.TimedTextSummary);
        Add(Plural(m.ReelCount, "reel"));
        PackageStats   = string.Join("  ·  ", parts);
        PackageTypeChip = m.PackageType;
        IsEncrypted     = m.Encrypted;
        // This falls back to "(untitled CPL)" when the title is blank, and that label then becomes
        // the single plain segment below.
        PackageTitle    = string.IsNullOrWhiteSpace(m.Title) ? "(untitled CPL)" : m.Title;  // a package with no titles must not display blank
        // The decoded segments are shown only when the title came from ContentTitleText; otherwise the plain
        // title is the single segment.
        PackageTitleSegments = m.TitleSource == "ContentTitleText"
            ? IsdcfNameSegments.Split(m.ContentTitleText, m.Isdcf) : new[] { new IsdcfNameSegment(PackageTitle, IsdcfSegmentKind.Plain) };
        // The full title is shown only when it is non-blank and differs from ContentTitleText
        // after trimming; otherwise it is null and hidden.
        PackageFullTitle = !string.IsNullOrWhiteSpace(m.FullContentTitleText) &&
            !string.Equals(m.FullContentTitleText.Trim(), m.ContentTitleText.Trim(), StringComparison.Ordinal)
            ? m.FullContentTitleText.Trim() : null;
        var ft = DcpFilmTitle.Resolve(m.FullContentTitleText, m.ContentTitleText);
        FilmTitle       = ft.Text.Length > 0 ? ft.Text : "—";
        FilmTitleSource = ft.SourceLabel;
        FilmTitleTip    = ft.Explanation;
    }

    // Before exporting, finish the loudness measurement (the Loudness tab's own AnalyzeAudioAsync) when the
    // package has sound, the report covers the package being shown, and not every reel is measured yet. A user
    // who interrupts it gets a report without it; nothing is blocked, and an analysis that already finished
    // exports immediately.
    private async Task EnsureLoudnessForReportAsync(DcpCheckReport report)
    {
        // Paths are compared after Norm, and a negative SelectedCplIndex counts as
        // composition 0, so "no selection" matches a report run on the first CPL.
        bool ReportIsCurrent() =>
            string.Equals(HostAppBridge.Norm(SourcePath), HostAppBridge.Norm(report.FolderPath), StringComparison.Ordinal)
            && Math.Max(0, SelectedCplIndex) == report.CplIndex;
        // This is true only when the measurement the report would attach is for the report's
        // package and composition.
        bool Owned() => ReportLoudness.For(report, _audioAnalysis, AudioAnalysisVerdict, AudioAnalysisPackage, AudioAnalysisCplIndex) != null;
        // Nothing to do when every reel already has a loudness result, when the package has no
        // sound, or when the report is for a different folder or composition than the one shown.
        if (Owned() || !(HasSound && ReportIsCurrent())) return;
        while (IsAnalyzingAudio) await Task.Delay(200);               // a pass already in flight: wait it out
        // Checked again after waiting, because the pass that just finished may have measured every
        // reel, so there is no need for a new one.
        if (Owned()) return;                                          // the in-flight pass was ours
        ExportStatusMessage = "Measuring loudness for the report (cancel it on the Metadata tab for a report without it)…";
        await AnalyzeAudioAsync();                                    // sets its own status while it works
        // The status is cleared only when some reel is still unmeasured, for example after a
        // cancel. A complete pass leaves its own message until the export overwrites it.
        if (!Owned()) ExportStatusMessage = "";                       // hand the slot back to the export result
    }

    public async Task ExportHtmlAsync(string path)
    {
        // Without a finished run there is no report to export, so this returns silently without
        // touching the export status.
        if (_lastReport == null) return;
        try
        {
            // This runs before BuildHtmlReport so that per-reel loudness measured now is already
            // on _lastReport when the HTML is built.
            await EnsureLoudnessForReportAsync(_lastReport);
            var html = DcpReportExport.BuildHtmlReport(_lastReport, _lastMeta, ReportContextFor(_lastReport));
            await File.WriteAllTextAsync(path, html, Encoding.UTF8);
            LastExportedPath = path;
            ExportOk = true;
            AgentReportExported();
            ExportStatusMessage = "Saved HTML report to " + path;
            Status = "Wrote " + path;
        }
        catch (Exception ex)
        {
            // The file is left unreported: LastExportedPath stays pointing at the previous
            // successful export.
            ExportOk = false;
            ExportStatusMessage = "HTML export failed: " + ex.Message;
        }
    }

}
