/*
 * Drives the live display of an assessment, tracks the progress of an export run, and works out
 * what the export will produce. While a check runs, a 90 ms timer animates the spinner and the
 * elapsed times, and ApplyLiveStatus folds parsed log lines into the catalogue rows. An export run
 * begins with ExportRunBegin, gets item and frame updates, and is closed by ExportRunEnd. A
 * half-second timer publishes snapshots of the shared _exportRunModel throughout. Overlay styles
 * and presets share the _applyingExportPreset guard, so bulk writes skip preset matching.
 * ExportSummary combines frame size, codec, audio, copies, disk estimate and a measured encode
 * speed into one line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Platform.Storage;
using SelreRa.Avalonia.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Core.DCP;
using SelreRa.Core.TimedText;
using Avalonia.Threading;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// A run needs a non-blank source path, no work in progress and no playout going on.
    /// </summary>
    private bool CanRun() => !IsBusy && !string.IsNullOrWhiteSpace(SourcePath) && !IsPlayingOut;

    /* Absolute form of a folder path without a trailing separator; empty when the path
     * is blank or cannot be resolved. */
    private static string FullPathOrEmpty(string path)
    {
        // A null path is treated the same as a blank one.
        string t = path?.Trim() ?? "";
        if (t.Length == 0) return "";
        try
        {
            // GetFullPath resolves relative paths and throws on malformed ones, which the catch
            // turns into an empty result; for example "media/out/" becomes the absolute folder
            // without its trailing slash.
            return Path.GetFullPath(t).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return "";
        }
    }

    /* The assessment is running, and not because a further folder is being opened. */
    public bool IsChecking => IsBusy && !IsOpening;

    /* Live feedback while a run is in progress: every row is reset, the run clock starts,
     * and a timer animates the spinner and refreshes the elapsed times. */
    private void StartRunFeedback()
    {
        /* Build the catalogue rows first if there are none yet. */
        if (CheckGroups.Count == 0)
            BuildCatalogRows();

        // The lookups are rebuilt for each run, so rows and tones from the previous catalogue do
        // not carry over; _rowByName is what ApplyLiveStatus uses to find a row by its check name.
        _rowByName.Clear();
        _liveWorst.Clear();
        _liveTime.Clear();
        foreach (CheckCategoryGroup g in CheckGroups)
            foreach (CheckItemRow r in g.Checks)
            {
                // Assigning through the indexer lets a repeated check name overwrite the earlier
                // entry instead of throwing as Add would.
                _rowByName[r.Name] = r;
                /* A new run, every row back to 'not yet'. */
                r.IsActive = false;
                r.IsIndeterminate = false;
                r.IsPass = false;
                r.IsFail = false;
                r.IsSkipped = false;
                r.IsWarn = false;
                r.IsInfo = false;
                r.StatusGlyph = "";
                r.TimeText = "";
                r.FindingCount = 0;
                r.ExecCount = 0;
                r.RowProgress = 0;
            }
        // No row is active until one is reported; the tick updates a row's time only when both
        // _activeRow and _activeWatch are set.
        _activeRow = null;
        _runWatch = Stopwatch.StartNew();
        _activeWatch = null;
        AdvisoryText = null;
        ActiveCheckName = null;
        ChattyStatus = null;
        ChattyElapsed = "0:00";
        // A DispatcherTimer raises Tick on the UI thread, so the handler can set bound properties
        // directly.
        _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        _ticker.Tick += (_, _) =>
        {
            // The modulo wraps the index; with eight frames, index 7 goes back to 0.
            _spinIndex = (_spinIndex + 1) % SpinFrames.Length;
            SpinnerGlyph = SpinFrames[_spinIndex];

            /* The run's overall elapsed time. */
            if (_runWatch is { } run)
            {
                TimeSpan e = run.Elapsed;
                // Minutes are total minutes, so a run past an hour reads like 75:03; seconds are
                // padded to two digits.
                ChattyElapsed = ((int)e.TotalMinutes) + ":" + e.Seconds.ToString("D2");
            }

            /* The active row's time: its earlier requests plus the one in flight. */
            if (_activeRow is { } row && _activeWatch is { } watch)
                row.TimeText = Secs(_liveTime.GetValueOrDefault(row.Name) + watch.Elapsed.TotalSeconds);

            // The run monitor is refreshed on the same 90 ms cadence as the spinner.
            RunMonitorTick();
        };
        _ticker.Start();
    }

    private void StopRunFeedback()
    {
        // Null-conditional, so stopping works even when feedback was never started.
        _ticker?.Stop();
        _ticker = null;
        _runWatch = null;
        _activeWatch = null;

        // Only the activity flags of the last active row are cleared; its pass, fail or warning
        // outcome stays visible.
        if (_activeRow is not null)
        {
            _activeRow.IsActive = false;
            _activeRow.IsIndeterminate = false;
        }
        _activeRow = null;
        ActiveCheckName = null;
        AdvisoryText = null;
    }

    private void ApplyLiveStatus(string logLine)
    {
        // Lines that are not live status, or that name a check missing from the catalogue, are
        // ignored.
        if (!CheckRowSeverity.TryParseLive(logLine, out string name, out var tone)) return;
        if (!_rowByName.TryGetValue(name, out var row)) return;

        // The worst tone seen so far is kept per check, so a milder later line cannot downgrade a
        // row; the first line is combined with the enum's default value.
        FindingTone worst = CheckRowSeverity.Worse(_liveWorst.GetValueOrDefault(name), tone);
        _liveWorst[name] = worst;

        row.IsIndeterminate = false;
        // Any reported outcome marks the row as complete.
        row.RowProgress = 100;
        row.ApplyOutcome(CheckRowSeverity.Live(worst));
    }

    /* -------- export run progress -------- */

    private void ExportRunBegin(IReadOnlyList<ProxyRunItem> items, string recipeLabel, string outputPath)
    {
        // The folder is shown with the home directory replaced by "~", matched by an ordinal
        // prefix; for example a file in the user's Movies folder shows as "~/Movies".
        string folder = Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? "";
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (home.Length > 0 && folder.StartsWith(home, StringComparison.Ordinal))
            folder = "~" + folder.Substring(home.Length);

        // _ermDone counts the items finished so far; ExportRunEnd closes every item from that
        // index on.
        _exportRunModel = new ProxyRunModel(items, RunClockNow()) { Recipe = recipeLabel, Folder = folder, IsExport = true };
        _ermDone = 0;
        ShowExportRun = true;
        // Any earlier publish timer is stopped before it is replaced, so two cannot run at once.
        _exportRunTick?.Stop();
        _exportRunTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _exportRunTick.Tick += (_, _) => ExportRunPublish();
        _exportRunTick.Start();
        // The first item is marked started here, so callers report starts only for later items.
        _exportRunModel.ItemStarted(0, RunClockNow());
        ExportRunPublish();
    }

    private void ExportRunItemStarted(int index)
    {
        _exportRunModel?.ItemStarted(index, RunClockNow());
        ExportRunPublish();
    }

    /// <summary>
    /// The size of the partly written output is read before posting and stays 0 if the file is
    /// missing or cannot be read; the model update itself is posted to the UI thread.
    /// </summary>
    private IProgress<ProxyFrameProgress> ExportRunFrames() => new UiProgress(p =>
    {
        long bytes = 0;
        try
        {
            var file = new FileInfo(p.OutputPath);
            if (file.Exists) bytes = file.Length;
        }
        catch
        {
        }
        Dispatcher.UIThread.Post(() =>
        {
            _exportRunModel?.Frames(p.FramesDone, p.FramesTotal, bytes, p.Thumb, RunClockNow());
            ExportRunPublish();
        });
    });

    private void ExportRunItemFinished(int index, ProxyItemState state, string? path = null, string? error = null)
    {
        ProxyRunModel? run = _exportRunModel;
        // Calls with no active run or an index outside the run are ignored.
        if (run is null || index < 0 || index >= run.Count) return;

        long bytes = 0;
        // Without a path, the finished item is recorded with 0 bytes.
        if (path != null)
        {
            try
            {
                var file = new FileInfo(path);
                if (file.Exists) bytes = file.Length;
            }
            catch
            {
            }
        }
        run.ItemFinished(index, state, bytes, error, RunClockNow());
        // Max keeps _ermDone from moving back; finishing item 3 and then item 1 leaves it at 4.
        _ermDone = Math.Max(_ermDone, index + 1);
        ExportRunPublish();
    }

    private void ExportRunEnd(bool canceled, string? why)
    {
        ProxyRunModel? run = _exportRunModel;
        if (run is not null)
        {
            // Items not yet finished are closed with the given reason; with 5 items and _ermDone
            // at 2, items 2, 3 and 4 become Canceled or Failed.
            for (int i = _ermDone; i < run.Count; i++)
                run.ItemFinished(i, canceled ? ProxyItemState.Canceled : ProxyItemState.Failed, 0, why, RunClockNow());
            run.Finish(canceled, RunClockNow());
            // A speed is recorded only for an uncancelled run with no error and a measured rate;
            // ExportSummary reads it back under the same recipe and resolution key to estimate how
            // long an export takes.
            if (!canceled && why == null && run.EncodeFps > 0)
                _exportFpsByRecipe[ExportSpeedKey()] = run.EncodeFps;
        }
        _exportRunTick?.Stop();
        _exportRunTick = null;
        // A final publish after the timer stops makes the finished snapshot visible.
        ExportRunPublish();
    }

    private void ExportRunPublish()
    {
        ProxyRunModel? run = _exportRunModel;
        if (run is not null)
            ExportRun = run.Snapshot(RunClockNow());
    }

    /* -------- burned-in subtitles -------- */

    /* One choice per kind and language, with all of its reels together. */
    private List<SubtitleChoice> SubtitleChoices()
    {
        var choices = new List<SubtitleChoice>();
        // Tracks are grouped by the pair of kind and language, so all reels of one language form a
        // single choice, in order of first appearance.
        foreach (var group in TimedTextTracks.GroupBy(t => (t.Kind, t.Language)))
        {
            TimedTextTrack first = group.First();
            string kind = first.Kind switch
            {
                TimedTextKind.Subtitle => "Subtitle",
                TimedTextKind.ClosedCaption => "Caption (CC)",
                _ => "Open caption",
            };
            // An empty or "??" language adds no suffix; French subtitles over three reels read
            // "Subtitle (FR) · 3 reels".
            string language = string.IsNullOrEmpty(first.Language) || first.Language == "??"
                ? ""
                : " (" + first.Language.ToUpperInvariant() + ")";
            int reels = group.Count();
            choices.Add(new SubtitleChoice(
                kind + language + (reels > 1 ? " · " + reels + " reels" : ""),
                group.ToList()));
        }
        return choices;
    }

    /// <summary>
    /// The choices are rebuilt on every read, so the labels follow the current tracks.
    /// </summary>
    public IReadOnlyList<string> ExportSubtitleLabels =>
        SubtitleChoices().ConvertAll(c => c.Label);
    public bool HasExportSubtitles => TimedTextTracks.Count > 0;

    public bool ExportSlateAccepted { get; set; }

    /* -------- slate and leader -------- */

    public PreRollSpec ExportPreRollSpec(Func<int, int, int, byte[]>? render = null)
    {
        // The slate lasts between 2 and 10 seconds and the black after it lasts 1 second; the
        // default renderer returns a zeroed w × h × bpp buffer, and the multiplication is done in
        // long to avoid int overflow.
        double slateSeconds = Math.Clamp(ExportSlateSeconds, 2, 10);
        double blackSeconds = 1;
        return new PreRollSpec(slateSeconds, blackSeconds,
            render ?? ((w, h, bpp) => new byte[(long)w * h * bpp]));
    }

    /// <summary>
    /// Falls back to 24 fps when there is no metadata or its rate is not positive.
    /// </summary>
    public double ExportLeaderFps => _lastMeta?.Fps is double fps && fps > 0 ? fps : 24;

    /// <summary>
    /// Zero when no slate is chosen, otherwise the spec's length at the leader rate.
    /// </summary>
    public double ExportPreRollSeconds =>
        ExportSlate ? ExportPreRollSpec().SecondsAt(ExportLeaderFps) : 0;

    /// <summary>
    /// Captures the slate text so the renderer can be passed as the render argument of
    /// ExportPreRollSpec.
    /// </summary>
    private static Func<int, int, int, byte[]> SlateRenderer(IReadOnlyList<string> lines) =>
        (w, h, bpp) => SlateCard.Render(w, h, bpp, lines);

    public string ExportSlateNote
    {
        get
        {
            if (!ExportSlate) return "";
            // The invariant culture always gives a point as the decimal separator, with up to
            // three decimals, so 3.5 reads "3.5".
            string seconds = ExportPreRollSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            return "The program will start " + seconds + " s into the file (a slate, then black). "
                + "The timecode on the picture is the program's own and still starts at 00:00:00:00 "
                + "with the program; a player's own clock will read " + seconds + " s more. "
                + "You will be asked to accept this before the export starts. A clean copy never has a slate.";
        }
    }

    public IReadOnlyList<string> ExportSlateLines(string? recipient, string title)
    {
        ExportFields fields = ExportTokenFields(recipient);
        // The watermark text comes from a burn list built with only the watermark enabled, so its
        // tokens resolve the same way they do in the export; it is empty when the watermark is off
        // or not found.
        string watermark = ExportShowWatermark
            ? ExportPreview.Burns(false, false, true, ExportWatermarkText, false, ExportStyles(), fields)
                  .Find(x => x.Source == BurnInSource.Watermark)?.Text ?? ""
            : "";
        return SlateCard.Lines(title, fields.Recipient, fields.Version, watermark, fields.DateText,
            ExportPreRollSeconds, ExportSlateExtra);
    }

    public (int, int) MeasureExportBand(IReadOnlyList<BurnIn> burns, int pictureWidth, int pictureHeight)
    {
        // A band is measured only when the band option is on and there is something to burn;
        // otherwise it is (0, 0). Without a chosen recipe, the Review recipe is used.
        if (ExportOverlayBand && burns.Count != 0)
            return new BurnInCompositor(burns, MakeExportContext(null, ExportRecipe ?? EncodeRecipe.Review, null))
                .MeasureBand(pictureWidth, pictureHeight, 0);
        return (0, 0);
    }

    public SubtitleBurner? BuildExportSubtitles()
    {
        if (!ExportShowSubtitles) return null;
        List<SubtitleChoice> choices = SubtitleChoices();
        if (ExportSubtitleIndex < 0 || ExportSubtitleIndex >= choices.Count) return null;

        var sources = new List<SubtitleSource>();
        foreach (TimedTextTrack track in choices[ExportSubtitleIndex].Tracks)
        {
            // A track with no reel number gets reel 0, which spans frame 0 to long.MaxValue; reel
            // n ends at _reelStartFrames[n] when that entry exists.
            int reel = track.ReelNumber.GetValueOrDefault();
            long start = reel >= 1 ? ReelStartFrame(reel) : 0;
            long end = reel >= 1 && reel < _reelStartFrames.Length ? _reelStartFrames[reel] : long.MaxValue;
            sources.Add(new SubtitleSource(track, start, end));
        }
        var burner = new SubtitleBurner(sources, _lastMeta?.Fps ?? 24);
        // An empty burner is still returned when cues were skipped, so ExportSubtitleNote can
        // report them; null means there is nothing at all.
        return !burner.IsEmpty || burner.SkippedCues != 0 ? burner : null;
    }

    public string ExportSubtitleLabel()
    {
        if (!ExportShowSubtitles) return "";
        List<SubtitleChoice> choices = SubtitleChoices();
        // An index outside the current choices gives no label, matching BuildExportSubtitles.
        if (ExportSubtitleIndex < 0 || ExportSubtitleIndex >= choices.Count) return "";
        return choices[ExportSubtitleIndex].Label;
    }

    public string ExportSubtitleNote
    {
        get
        {
            if (!ExportShowSubtitles) return "";
            SubtitleBurner? burner = BuildExportSubtitles();
            if (burner is null) return "";
            // Every cue was skipped, so the burner would draw nothing.
            if (burner.IsEmpty)
                return burner.SkippedCues + " subtitle cue(s) use images, vertical text or ruby and are not burned in; nothing would be drawn.";
            if (burner.SkippedCues <= 0) return "";
            // The total counts drawable and skipped cues; 3 skipped next to 40 drawable reads "3
            // of 43".
            return burner.SkippedCues + " of " + (burner.Cues + burner.SkippedCues)
                + " cues use images, vertical text or ruby and are not burned in.";
        }
    }

    /* -------- overlay styles -------- */

    public OverlayStyleVm ExportIdentityStyle { get; private set; } = null!;
    public OverlayStyleVm ExportTimecodeStyle { get; private set; } = null!;
    public OverlayStyleVm ExportWatermarkStyle { get; private set; } = null!;
    public OverlayStyleVm ExportProvenanceStyle { get; private set; } = null!;

    /* The four overlay styles, built once; any edit re-evaluates the preset. */
    private void InitExportStyles()
    {
        // Every style reports its edits through NoteExportEdited, so changing a style can move the
        // settings off a preset.
        ExportIdentityStyle = new OverlayStyleVm(() => NoteExportEdited());
        ExportTimecodeStyle = new OverlayStyleVm(() => NoteExportEdited());
        ExportWatermarkStyle = new OverlayStyleVm(() => NoteExportEdited());
        ExportProvenanceStyle = new OverlayStyleVm(() => NoteExportEdited());
        // The guard keeps loading the defaults from starting preset matching; finally clears it
        // even if loading throws.
        _applyingExportPreset = true;
        try { LoadExportStyles(SelreRa.Core.DCP.OverlayStyles.Default); }
        finally { _applyingExportPreset = false; }

        /* These depend on the audio layout, the export summary or the timed text tracks. */
        PropertyChanged += (_, e) =>
        {
            // These are computed properties, so their change notices are raised by hand when what
            // they read changes.
            if (e.PropertyName == nameof(ProxyAudioLayoutIndex))
                OnPropertyChanged(nameof(ExportEncodeLine));
            if (e.PropertyName == nameof(ExportSummary))
            {
                OnPropertyChanged(nameof(ExportEncodeLine));
                OnPropertyChanged(nameof(ExportButtonLabel));
                OnPropertyChanged(nameof(ExportCustomTip));
            }

            if (e.PropertyName == nameof(TimedTextTracks))
            {
                // Resets the index when the track list shrinks below the selected choice.
                if (ExportSubtitleIndex >= SubtitleChoices().Count)
                    ExportSubtitleIndex = 0;
                OnPropertyChanged(nameof(ExportSubtitleLabels));
                OnPropertyChanged(nameof(HasExportSubtitles));
                OnPropertyChanged(nameof(ExportSubtitleNote));

                /* With no tracks left there is nothing to burn in. */
                if (!HasExportSubtitles && ExportShowSubtitles)
                    ExportShowSubtitles = false;
            }
        };
    }

    /// <summary>
    /// Before InitExportStyles has run, the styles are null and the defaults are returned.
    /// </summary>
    public OverlayStyles ExportStyles() => ExportIdentityStyle is not null
        ? new OverlayStyles(ExportIdentityStyle.ToStyle(), ExportTimecodeStyle.ToStyle(),
            ExportWatermarkStyle.ToStyle(), ExportProvenanceStyle.ToStyle())
        : OverlayStyles.Default;

    /* The recipient falls back to the first one entered. */
    public ExportFields ExportTokenFields(string? recipient = null)
    {
        // A recipient that is passed in, even an empty one, is used as is; only null falls back to
        // the first parsed recipient.
        string who = recipient!;
        if (recipient == null)
        {
            IReadOnlyList<string>? recipients = ExportRecipients.Parse(ExportRecipient);
            who = recipients != null && recipients.Count > 0 ? recipients[0] : "";
        }
        // The version is trimmed, and the date is the local date as yyyy-MM-dd in the invariant
        // culture.
        return new ExportFields(who, ExportVersion?.Trim() ?? "",
            DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    public int ExportRecipientCount => ExportRecipients.Parse(ExportRecipient).Count;

    public List<BurnIn> ExportBurnsWith(OverlayStyles styles, string? recipient) =>
        ExportPreview.Burns(ExportShowIdentity, ExportShowTimecode, ExportShowWatermark, ExportWatermarkText,
            ExportShowProvenance, styles, ExportTokenFields(recipient));

    /// <summary>
    /// Unlike InitExportStyles and ApplyExportPreset, this loads without setting the preset guard.
    /// </summary>
    public void ApplyOverlayStyles(OverlayStyles s) => LoadExportStyles(s);

    private void LoadExportStyles(SelreRa.Core.DCP.OverlayStyles v)
    {
        ExportIdentityStyle.Load(v.Identity);
        ExportTimecodeStyle.Load(v.Timecode);
        ExportWatermarkStyle.Load(v.Watermark);
        ExportProvenanceStyle.Load(v.Provenance);
    }

    /* -------- presets -------- */

    public bool IsExportCustom => ExportPresetIndex < 0;

    public event EventHandler? ExportPresetApplied;

    public void RaiseExportPresetApplied() => ExportPresetApplied?.Invoke(this, EventArgs.Empty);

    /* Choosing a preset writes all of its settings behind the re-entrancy guard and resets
     * the overlay styles to their defaults. */
    public void ApplyExportPreset(int index)
    {
        // An index outside the preset list does nothing.
        if (index < 0 || index >= ExportPresets.All.Count) return;
        ExportPreset p = ExportPresets.All[index];
        _applyingExportPreset = true;
        try
        {
            ExportShowIdentity = p.Identity;
            ExportShowTimecode = p.Timecode;
            ExportShowWatermark = p.Watermark;
            ExportShowProvenance = p.Provenance;
            ExportRecipe = p.Recipe;
            ExportResIndex = p.Lowres;
            // Choosing a preset also puts the four overlay styles back to their defaults.
            LoadExportStyles(SelreRa.Core.DCP.OverlayStyles.Default);
        }
        finally { _applyingExportPreset = false; }
        // Set after the guard is cleared; _lastPresetIndex keeps naming the chosen preset for
        // ExportCustomTip after edits move ExportPresetIndex away from it.
        ExportPresetIndex = index;
        _lastPresetIndex = index;
        // The choice is saved under "export.preset".
        UserPrefs.Set<int>("export.preset", index);
        ExportPresetApplied?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(ExportSummary));
    }

    /* Re-evaluates which preset, if any, the current settings match. */
    public void NoteExportEdited()
    {
        // Writes made under the guard are skipped; otherwise the preset index is recomputed from
        // the current settings.
        if (_applyingExportPreset) return;
        ExportPresetIndex = ExportPresets.Match(CurrentExportSettings());
        OnPropertyChanged(nameof(ExportSummary));
    }

    private ExportSettings CurrentExportSettings() => new(
        ExportRecipe, ExportResIndex,
        ExportShowIdentity, ExportShowTimecode, ExportShowWatermark, ExportShowProvenance,
        ExportStyles());

    public bool ExportStylesChanged => ExportStyles() != OverlayStyles.Default;

    public string ExportEncodeLine =>
        ExportPresets.EncodeLine(ExportRecipe, ExportResIndex, ProxyAudioLayoutIndex);

    /// <summary>
    /// At least one copy is counted even with no recipients; the flag for a clean copy needs that
    /// option plus at least one overlay or subtitles.
    /// </summary>
    public string ExportButtonLabel =>
        ExportPresets.ButtonText(Math.Max(1, ExportRecipientCount),
            ExportWriteClean && (ExportShowIdentity || ExportShowTimecode || ExportShowWatermark
                                 || ExportShowProvenance || ExportShowSubtitles));

    public string ExportCustomTip
    {
        get
        {
            IReadOnlyList<string> changes = ExportPresets.Differences(_lastPresetIndex, CurrentExportSettings());
            // The clamp keeps the lookup in range when no preset has been chosen, so -1 reads
            // preset 0.
            string name = ExportPresets.All[Math.Clamp(_lastPresetIndex, 0, ExportPresets.All.Count - 1)].Name;
            if (changes.Count != 0)
                return "Not the " + name + " preset any more: " + string.Join("; ", changes)
                    + ". Pick a preset to set them all at once.";
            return "The settings below no longer equal a preset. Pick one to set them all at once.";
        }
    }

    /// <summary>
    /// The key combines the recipe description with the resolution index, for example "…|1", so
    /// speeds are remembered per combination.
    /// </summary>
    private string ExportSpeedKey() =>
        (ExportRecipe ?? EncodeRecipe.Review).Describe() + "|" + ExportResIndex;

    /* One line describing what the export will make: size, codec, audio, length, copies,
     * disk space and, once a run with this recipe has been timed, how long it takes. */
    public string ExportSummary
    {
        get
        {
            DcpMetadata? meta = _lastMeta;
            if (!HasEssence || meta is null)
                return "Open a DCP to see what the export will make.";

            EncodeRecipe recipe = ExportRecipe ?? EncodeRecipe.Review;
            // Each lowres step halves both sides, rounding up; 2048 × 858 at step 1 becomes 1024 ×
            // 429.
            int lowres = Math.Clamp(ExportResIndex, 0, 5);
            (int width, int height) = ProxySpaceCheck.ParseFrameSize(meta.PictureFormat);
            var parts = new List<string>();

            if (width > 0 && height > 0)
            {
                int scaledWidth = (int)Math.Ceiling(width / Math.Pow(2, lowres));
                int scaledHeight = (int)Math.Ceiling(height / Math.Pow(2, lowres));
                // Clearing the low bit makes the dimensions even, so 429 becomes 428.
                int outWidth = scaledWidth & ~1;
                int outHeight = scaledHeight & ~1;
                if (ExportOverlayBand)
                {
                    OverlayStyles styles = ExportStyles();
                    IReadOnlyList<string> recipients = ExportRecipients.Parse(ExportRecipient);
                    int top = 0, bottom = 0;
                    // With no recipients, one empty name is measured; the band is the largest over
                    // all recipients, so one size fits every copy.
                    IReadOnlyList<string> names = recipients.Count != 0 ? recipients : new List<string> { "" };
                    foreach (string name in names)
                    {
                        (int bandTop, int bandBottom) = MeasureExportBand(
                            ExportBurnsWith(styles, name), scaledWidth, scaledHeight);
                        top = Math.Max(top, bandTop);
                        bottom = Math.Max(bottom, bandBottom);
                    }
                    // Bands are added above and below the picture, so only the height grows.
                    outHeight += top + bottom;
                }
                parts.Add(outWidth + " × " + outHeight);
            }

            // The codec name is chosen by substring of the lower-cased encoder, and an unknown
            // encoder is shown as is.
            string encoder = recipe.Encoder.ToLowerInvariant();
            string codec = encoder.Contains("prores") ? "ProRes"
                : encoder.Contains("264") ? "H.264"
                : encoder.Contains("mjpeg") ? "MJPEG"
                : recipe.Encoder;
            parts.Add(codec + " " + recipe.Purpose + " (." + recipe.Container + ")");

            bool hasSound = false;
            // Any failure while reading the sound selection counts as no audio.
            try { hasSound = SelectedSoundMxfs().Count > 0; }
            catch { }
            int layout = ProxyAudioLayoutIndex;
            // Layout index 2 means no audio, 1 means Lo/Ro stereo, and any other value means 5.1.
            parts.Add(!hasSound || layout == 2 ? "no audio" : layout == 1 ? "Lo/Ro stereo" : "5.1 audio");

            if (meta.DurationMs > 0)
                parts.Add(RunProgressModel.FormatDuration(meta.DurationMs / 1000.0) + " long");

            ProxyAudioLayout audio = !hasSound || layout == 2 ? ProxyAudioLayout.None
                : layout == 1 ? ProxyAudioLayout.LoRoStereo
                : ProxyAudioLayout.Multichannel51;
            // The estimate gets the unscaled frame size together with the lowres step.
            long bytes = ProxySpaceCheck.EstimateBytes(new ProxySizeInput(
                meta.DurationMs / 1000.0, meta.Fps, width, height, lowres, recipe, audio,
                ProxySpaceCheck.ParseChannelCount(meta.AudioFormat)));

            if (ExportSlate)
                parts.Add("with a " + ExportPreRollSeconds.ToString("0.###", CultureInfo.InvariantCulture)
                    + " s leader (the program starts that far in)");

            if (ExportOverlayBand
                && (ExportShowIdentity || ExportShowTimecode || ExportShowWatermark || ExportShowProvenance))
                parts.Add("with an overlay band");

            bool clean = ExportWriteClean
                && (ExportShowIdentity || ExportShowTimecode || ExportShowWatermark || ExportShowProvenance);
            int copies = Math.Max(1, ExportRecipientCount);
            // Each copy after the first adds the estimate less 256,000,000 bytes; with
            // 2,000,000,000 bytes and 3 copies, the total is 2,000,000,000 + 2 × 1,744,000,000.
            long perCopy = bytes - 256000000L;
            if (copies > 1)
            {
                parts.Insert(0, copies + " copies, one for each recipient");
                if (bytes > 0) bytes += perCopy * (copies - 1);
            }
            // A clean copy adds one more such amount.
            if (bytes > 0 && clean) bytes += perCopy;
            if (clean) parts.Add("+ a clean copy");
            if (bytes > 0) parts.Add("up to about " + ProxySpaceCheck.Gb(bytes));

            // The time is frame count divided by the measured rate; 5,400 s at 24 fps with 48 fps
            // measured gives 2,700 s.
            if (_exportFpsByRecipe.TryGetValue(ExportSpeedKey(), out double fps) && fps > 0
                && meta.Fps > 0 && meta.DurationMs > 0)
                parts.Add("about " + RunProgressModel.FormatDuration(meta.DurationMs / 1000.0 * meta.Fps / fps)
                    + " to make");

            return string.Join(" · ", parts);
        }
    }

    /* -------- findings and packages -------- */

    private static DcpFindingRow MakeFindingRow(DcpCheckResult r)
    {
        // Missing fields become empty strings, and a missing severity becomes "info".
        string name = r.CheckName ?? "";
        GuidanceEntry guidance = GuidanceService.GetCheckGuidance(name, r.Description);
        // Only the second element of the known-check info is used.
        string? known = CheckCategoryService.GetKnownCheckInfo(name).Item2;
        return new DcpFindingRow(
            r.Severity ?? "info",
            r.CategoryKey ?? r.Category ?? "",
            name,
            FindingText.Clean(r.Description),
            guidance.ImpactLabel ?? "",
            guidance.ImpactColor ?? "",
            guidance.ImpactSummary ?? "",
            guidance.Meaning ?? "",
            guidance.Action ?? "",
            guidance.IsFalsePositive,
            known ?? "",
            r.Asset ?? "",
            GuidanceService.IsNote(guidance, r.Severity))
        {
            Source = r
        };
    }

    /// <summary>
    /// Resets all package state so that a report without several packages shows no tabs.
    /// </summary>
    private void ClearPackages()
    {
        _packages = null;
        PackageTabs.Clear();
        PackageFindings.Clear();
        PackageSkipped.Clear();
        HasPackages = false;
        IsPackageView = false;
        PackageViewNote = null;
        PackageHasFindings = false;
        PackageHasSkipped = false;
        PackageSkippedHeader = null;
    }

    /* A delivery with Original Versions gets one tab for the whole and one for each OV. */
    private void BuildPackageTabs(DcpCheckReport report)
    {
        ClearPackages();
        IReadOnlyList<DcpPackageResult>? packages = report.Packages;
        // With one package or none, no tabs are built.
        if (packages == null || packages.Count <= 1) return;

        _packages = packages;
        PackageTabs.Add(new PackageTab(0, "DELIVERY",
            "The delivery as a whole: the Version File's own findings, with one line for each Original Version. "
            + "The verdict, the review and the reports are about this.")
        {
            IsSelected = true
        });
        for (int i = 1; i < packages.Count; i++)
        {
            DcpPackageResult ov = packages[i];
            // Each tab's index equals its package index; a single OV is labelled "OV", and several
            // are numbered from 1.
            PackageTabs.Add(new PackageTab(i, packages.Count == 2 ? "OV" : "OV " + i,
                "The findings of the Original Version ‘" + ov.Name
                + "’, validated on its own as a complete package. Read-only: the verdict above is the delivery's."));
        }
        HasPackages = true;
    }
}
