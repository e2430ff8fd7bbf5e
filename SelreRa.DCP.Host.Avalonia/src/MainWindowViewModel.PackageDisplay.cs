using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Avalonia.Common;
using SelreRa.Core.Common;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;
using SelreRa.Core.TimedText;
using FontWeight = Avalonia.Media.FontWeight;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    /// The cache key: the audio MXFs plus the composition (CPL) they play in.
    /// Choosing another composition, or re-muxing any of these files, misses the cache.
    private string AudioCacheKey(System.Collections.Generic.IReadOnlyList<string> sound)
    {
        // The "v2" prefix versions the key format, so changing what goes into the key orphans old
        // cache files instead of misreading them. The index is clamped like
        // AudioAnalysisTargetCplIndex, so "no selection" (-1) and the first composition share a
        // key.
        var sb = new System.Text.StringBuilder("v" + 2 + "|" + System.Math.Max(0, SelectedCplIndex) + "|");
        void Add(string p)
        {
            // Length and last-write ticks go into the key, so rewriting a file in place misses the
            // cache even at the same path. A file that cannot be stat'ed contributes its path
            // alone and still yields a key.
            try { var f = new FileInfo(p); sb.Append(p).Append('|').Append(f.Length).Append('|').Append(f.LastWriteTimeUtc.Ticks).Append(';'); }
            catch { sb.Append(p).Append(';'); }
        }
        // The sound files come first and the composition last. The order matters, because the same
        // files in another order hash differently.
        foreach (var s in sound) Add(s);
        int ci = SelectedCplIndex;
        // An out-of-range selection adds no composition to the key. The key is still stable, but
        // it cannot tell compositions apart.
        if (ci >= 0 && ci < _cplPaths.Count) Add(_cplPaths[ci]);
        // Only the first 16 bytes of the SHA-256 are kept, giving 32 lowercase hex characters that
        // serve as the cache file name.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())), 0, 16).ToLowerInvariant();
    }
    private static string AudioCachePath(string key)
    {
        // One JSON file per key under the app support folder, for example ".../audio-analysis/<32
        // hex>.json".
        return Path.Combine(ResolveAppSupportDir(), "audio-analysis", key + ".json");
    }

    [RelayCommand]
    private async Task AnalyzeAudioAsync()
    {
        // Only one analysis runs at a time. A second request while one is running is ignored, not
        // queued.
        if (IsAnalyzingAudio) return;
        string folder = SourcePath?.Trim() ?? "";
        if (folder.Length == 0) { AudioAnalysisStatus = "No package is open."; return; }
        if (!HasEssence) { AudioAnalysisStatus = "The package's picture and sound have not loaded yet."; return; }
        // The factory is read once into a local, so the background run keeps using it even if the
        // property changes meanwhile.
        var factory = PcmReaderFactory;
        if (factory is null) { AudioAnalysisStatus = "Audio reader unavailable."; return; }
        IReadOnlyList<string> sound = SelectedSoundMxfs();
        if (sound.Count == 0) { AudioAnalysisStatus = "This composition has no sound."; return; }

        // _audioCts is what CancelAudioAnalysis reaches. The local cts is what this run checks and
        // disposes.
        var cts = new CancellationTokenSource();
        _audioCts = cts;
        // The target package and composition are recorded before any await. The guards after the
        // await compare these against the live SourcePath and SelectedCplIndex.
        AudioAnalysisTargetPackage = folder;
        AudioAnalysisTargetCplIndex = System.Math.Max(0, SelectedCplIndex);
        // This increments the serial and keeps the new value for this run in one step.
        long serial = AudioAnalysisSerial = AudioAnalysisSerial + 1;
        IsAnalyzingAudio = true;
        AudioAnalysisProgress = 0;
        AudioAnalysisStatus = "Analyzing audio…";
        try
        {
            var progress = new Progress<int>(v => AudioAnalysisProgress = v);
            // The key is computed before the analysis runs, so it reflects the files' sizes and
            // times as they were when analysis began.
            string cacheKey = AudioCacheKey(sound);
            var cached = ReadCachedAudio(cacheKey);
            if (cached is not null) Log("[audio] analysis loaded from the cache");
            // A cache hit skips Task.Run entirely. Progress then stays at 0 and cancellation
            // cannot interrupt it.
            AudioAnalysis result = cached ?? await Task.Run(
                () => DcpAudioAnalysis.Analyze(sound, factory, progress, cts.Token), cts.Token);
            if (cached is null)
            {
                // Cache when finished — so an analysis that is then rejected (the
                // package was switched away) still saves the seconds it cost.
                try
                {
                    string path = AudioCachePath(cacheKey);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // The file is written to a ".tmp" sibling and moved over the final name, so a
                    // reader never sees a half-written JSON under the real key.
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(result, AudioCacheJson));
                    File.Move(tmp, path, overwrite: true);
                }
                catch (Exception ex) { Log("[audio] analysis could not be cached: " + ex.Message); }
            }
            // Same guards as elsewhere: a result for a package that is no longer
            // open is dropped, not applied.
            if (cts.IsCancellationRequested
                || !AudioAnalysisScope.Belongs(folder, AudioAnalysisTargetCplIndex, SourcePath, SelectedCplIndex))
            {
                // A dropped result clears the status rather than reporting on a composition that
                // is no longer shown.
                AudioAnalysisStatus = null;
                Log("[audio] analysis result dropped: it was for a composition that is no longer open");
                return;
            }
            // The recorded target is passed, not the live selection, so the result is filed under
            // the composition it was measured for.
            ApplyAudioResult(result, folder, AudioAnalysisTargetCplIndex);
            Log("[audio] analyzed: integrated " + result.IntegratedLufs.ToString("F1", CultureInfo.InvariantCulture)
                + " LUFS, LRA " + result.LoudnessRangeLu.ToString("F1", CultureInfo.InvariantCulture)
                + " LU, Leq(m) " + (result.HasLeqM ? result.LeqM.ToString("F1", CultureInfo.InvariantCulture) + " dB" : "n/a")
                + " (" + LeqMText + "), " + result.Channels + "ch");
        }
        catch (OperationCanceledException)
        {
            // A cancellation only says "canceled" if the user is still on the same composition.
            // Otherwise the status is blanked so another package is not labelled.
            AudioAnalysisStatus = AudioAnalysisScope.Belongs(folder, AudioAnalysisTargetCplIndex, SourcePath, SelectedCplIndex)
                ? "Audio analysis canceled." : null;
        }
        catch (Exception ex)
        {
            AudioAnalysisStatus = "Audio analysis failed: " + ex.Message;
            Log("[audio] FAILED: " + ex.Message);
        }
        finally
        {
            // These resets run on every exit path, including early drops and failures, so the busy
            // state never sticks.
            IsAnalyzingAudio = false;
            AudioAnalysisProgress = 0;
            AudioAnalysisWaiting = false;
            // The field is cleared only if it still holds this run's source, so a newer run's
            // source is never nulled. The local source is always disposed.
            if (ReferenceEquals(_audioCts, cts)) _audioCts = null;
            cts.Dispose();
            // If the selection moved while this ran, availability for the new composition is
            // recomputed on the UI thread after the busy flag has dropped.
            if (!AudioAnalysisScope.Belongs(folder, AudioAnalysisTargetCplIndex, SourcePath, SelectedCplIndex))
                Dispatcher.UIThread.Post(UpdateAudioAvailability);
        }
    }

    [RelayCommand]
    private void CancelAudioAnalysis()
    {
        _audioCts?.Cancel();
    }

    private void DropAudioAnalysis()
    {
        CancelAudioAnalysis();
        // The previous composition's result, verdict and Leq(m) verdict are cleared, so none of
        // them carry over to the next one.
        AudioAnalysis = null;
        AudioAnalysisPackage = null;
        AudioAnalysisVerdict = null;
        ApplyLeqMVerdict(null);
        AudioAnalysisStatus = null;
    }
    internal DcpReportContext ReportContextFor(DcpCheckReport report)
    {
        var signatures = ReportSignatures.For(report, _lastMeta?.CplId);
        return new DcpReportContext(
            Loudness: ReportLoudness.For(report, _audioAnalysis, AudioAnalysisVerdict, AudioAnalysisPackage, AudioAnalysisCplIndex),
            Assets: ReportAssets.For(report),
            Signatures: signatures,
            Kdm: ReportKdm.For(report, _lastMeta, _loadedKdms, signatures),
            Review: ReportReview.For(report, _review, ReviewNotesDirectory))
        {
            Options = CurrentReportOptions(),
            TimedText = ReportTimedText.For(report, _ttFolder, ReportTimedText.Of(_ttTracks.Where(t => !_sidecarTracks.Contains(t))))
        };
    }

    internal (int w, int h)? PictureSize
    {
        get
        {
            var m = System.Text.RegularExpressions.Regex.Match(_lastMeta?.PictureFormat ?? "", @"(\d+)\s*x\s*(\d+)");
            // A value like "1998 x 1080" gives (1998, 1080). If there is no match, either side is
            // zero, or a side overflows int, the result is null.
            return m.Success && int.TryParse(m.Groups[1].Value, out int w) && int.TryParse(m.Groups[2].Value, out int h) && w > 0 && h > 0
                ? (w, h) : null;
        }
    }

    // ---- commands ----
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        _runCts?.Cancel();
        Status = "Canceling…";
    }

    private bool CanCancel() => IsBusy;

    /// A package-based export name (suffix-naming.md). <paramref name="ext"/> is the
    /// artifact's natural extension; <paramref name="variant"/> the called-for suffix.
    public string SuggestedExportName(string ext, string variant = "full")
        => SmartNames.DcpReport(PackageLeafForNames(), variant, ext);

    public string SuggestedLogPaneName() => SmartNames.AppLog("DCP", string.IsNullOrWhiteSpace(SourcePath) ? null : PackageLeafForNames());

    internal string PackageLeafForNames()
    {
        var leaf = "";
        try
        {
            // Trailing separators are trimmed first, because GetFileName of ".../PKG/" is empty. A
            // malformed path is swallowed and falls back to the metadata title.
            var path = (SourcePath ?? "").Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (path.Length > 0) leaf = Path.GetFileName(path);
        }
        catch { }
        // The result can be empty when no path and no metadata are present, and the name helpers
        // receive that empty leaf.
        return leaf.Length > 0 ? leaf : (_lastMeta?.Title ?? "");
    }

    /// <summary>
    /// With no recipe chosen the Review recipe decides. Any container other than "mov" is named
    /// ".mp4".
    /// </summary>
    public string ExportContainerExt => (ExportRecipe ?? EncodeRecipe.Review).Container == "mov" ? "mov" : "mp4";

    public string SuggestedReviewCopyName() => SmartNames.DcpReviewCopy(PackageLeafForNames(), "burnin", ExportContainerExt);

    /// Can the export volume hold this job? The estimate is an upper bound, so an
    /// unreadable size or free space lets the job start (proceeding is never blocked
    /// without measurement). A short volume is a choice, not an error.
    private async Task<ProxySpaceDecision> CheckExportSpaceAsync(
        string outputPath, EncodeRecipe recipe, int lowres, bool hasSound, int copies = 1)
    {
        var meta = _lastMeta;
        (int w, int h) = ProxySpaceCheck.ParseFrameSize(meta?.PictureFormat);
        int mi = ProxyAudioLayoutIndex;
        // Index 2 means no sound and index 1 means Lo/Ro stereo. Any other index takes 5.1. A
        // package without sound is always None, whatever is selected.
        ProxyAudioLayout layout = !hasSound || mi == 2 ? ProxyAudioLayout.None
            : mi == 1 ? ProxyAudioLayout.LoRoStereo : ProxyAudioLayout.Multichannel51;
        long need = ProxySpaceCheck.EstimateBytes(new ProxySizeInput(
            DurationSeconds: (meta?.DurationMs ?? 0) / 1000.0, Fps: meta?.Fps ?? 0, SourceWidth: w, SourceHeight: h,
            LowresLevel: lowres, Recipe: recipe, Audio: layout,
            SourceAudioChannels: ProxySpaceCheck.ParseChannelCount(meta?.AudioFormat)));
        // One check counts every copy of the recipe.
        if (need > 0 && copies > 1) need += (need - 256000000L) * (copies - 1);
        // The full path is resolved first, so a relative output name still finds the volume of its
        // folder.
        string dir = Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? "";
        // Free space is read off the UI thread, because querying a slow or network volume can
        // block.
        var (free, volume) = await Task.Run(() => ProxySpaceCheck.FreeSpaceFor(dir));
        var decision = ProxySpaceCheck.Decide(need, free, volume, "the export", "Free some space or choose another folder for the export.", "the export folder's");
        Log("[export-space] " + decision.Message);
        return decision;
    }

    [RelayCommand(CanExecute = nameof(CanReveal))]
    private void RevealExported()
        => RevealInStorage.Reveal(LastExportedPath, false);

    private bool CanReveal() => !string.IsNullOrEmpty(LastExportedPath);


    public bool HasExportStatus => !string.IsNullOrEmpty(ExportStatusMessage);
    [RelayCommand]
    private void DismissExport() { ExportStatusMessage = null; }

    public bool IsDepReady => !string.IsNullOrEmpty(DepVersion);
    public string DepBadge => !string.IsNullOrEmpty(DepVersion) ? "clairmeta " + DepVersion : "clairmeta —";
    public bool ShowDepMissing => !string.IsNullOrEmpty(DepMissingMessage);

    /// The title's hover text: ISDCF Name Part 2, field by field when the title
    /// parses cleanly (the parts are tinted to match), else the title and an
    /// honest note that it does not parse as a naming-convention name.
    public string PackageTitleTip
    {
        get
        {
            var parts = PackageTitleSegments;
            string t = parts is { Count: > 0 } ? string.Concat(parts.Select(s => s.Text)) : (PackageTitle ?? "");
            // "Clean" needs at least two segments. A single segment means the title did not split
            // into naming-convention fields.
            bool clean = PackageTitleSegments is { Count: > 1 };
            return t + "\n\n" + (clean
                ? "The composition title (ContentTitleText). Each colored part is one field of the naming convention; " +
                  "the DCNC tab shows the same color beside the field it belongs to."
                : "The composition title (ContentTitleText). It does not read as a naming-convention name " +
                  "(a part holds a space, or the parts do not rebuild it), so it has no field colors; " +
                  "the DCNC tab shows how its parts decode.");
        }
    }

    /// Bold the title while no unabbreviated version is shown; relax to regular once
    /// the full title appears beside it.
    public FontWeight PackageTitleWeight => HasPackageFullTitle ? FontWeight.Normal : FontWeight.SemiBold;

    public bool HasPackageFullTitle => !string.IsNullOrEmpty(PackageFullTitle);

    public bool HasPackage => !string.IsNullOrEmpty(PackageTitle);

    /// Why the Audio Settings plane has no channels: it needs a selected composition,
    /// one with sound, and — for a composition that is already playing — the sound
    /// files in the folder (it reads the labels from them, it does not invent them).
    public string MixerWhyNone
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SourcePath)) return "No package open.";
            if (HasPackageProblem) return "This package could not be read, so there is no sound to show.";
            // The selection is ahead of what is rendered, so the channel state on show belongs to
            // the previous composition.
            if (_renderedCplIndex != System.Math.Max(0, SelectedCplIndex))
                return "Reading the composition…";
            // An audio format starting "MOS" is taken as a composition without sound.
            if (_renderedAudioFormat.StartsWith("MOS", StringComparison.Ordinal))
                return "This composition has no sound.";
            return HasSound
                ? "The channels are read when the composition plays."
                : "This composition's sound files are not in this folder, so there is no sound to play or meter.";
        }
    }

    public bool HasPackageType => !string.IsNullOrEmpty(PackageTypeChip);

    public bool HasPackageProblem => !string.IsNullOrEmpty(PackageProblem);

    public bool ShowEmptyState => !HasPackage && !ShowLoading && !HasPackageProblem;

    public bool IsPackageOpen => HasMetadata || HasPackageProblem;

    /// The header's title word has no value until something opens — and a loading or a broken
    /// package is that something, naming itself in the header between the word and the strip.
    public bool ShowNoPackageTitle => !HasPackage && !HasPackageProblem && !ShowLoading;

    // ---- results-pane empty states ----
    public bool ShowResultsEmpty => !IsBusy && (!HasReport || Findings.Count == 0);
    public string ResultsEmptyTitle => !HasReport ? "No results yet" : "No findings";
    public string ResultsEmptyHint => !HasReport
        ? ((HasPackage || HasPackageProblem || ShowLoading)
            ? "Run Validation (⌘R) to check this package. Its findings appear here."
            : "Open a DCP, then run Validation (⌘R). Its findings appear here.")
        : "Every check that applies to this package passed.";
    /// Run Validation is the one control the action row folds when nothing is open to
    /// run against; the pane keeps it, but only once a package is there and a report is not.
    public bool ShowResultsRun => !HasReport && (HasPackage || HasPackageProblem) && !IsBusy && !ShowLoading;

    private void RaiseEmptyStates()
    {
        OnPropertyChanged(nameof(ShowNoPackageTitle));
        OnPropertyChanged(nameof(ShowResultsEmpty));
        OnPropertyChanged(nameof(ResultsEmptyTitle));
        OnPropertyChanged(nameof(ResultsEmptyHint));
        OnPropertyChanged(nameof(ShowResultsRun));
    }

    public string MetadataEmptyText => !HasPackageProblem
        ? "Open or drag a DCP here to view metadata."
        : PackageProblem + " There is no metadata to show. Run Validation for the full report.";

    public bool ShowPackageStrip => HasPackage && !LoadingVisible;

    private void SetLoadingWanted(bool wanted)
    {
        ApplyLoadingVisual(_loadVis.Request(wanted, Environment.TickCount64));
        // When hysteresis hid the overlay before it ever appeared, stale "Loading…" text is not
        // reused by the next load.
        if (!wanted && !LoadingVisible) LoadingText = null; // nothing was shown; drop text for next time
        ScheduleLoadingCheck();
    }

    private void ApplyLoadingVisual(bool visible)
    {
        if (LoadingVisible != visible) LoadingVisible = visible;
    }

    // The hysteresis delay is our own timer: it must not depend on the UI being idle.
    private void ScheduleLoadingCheck()
    {
        // Each schedule takes a new ticket. A delayed callback whose ticket is no longer current
        // does nothing, so only the latest timer can change the visual.
        int ticket = ++_loadTicket;
        if (_loadVis.NextCheckAt is not { } at) return;
        // Math.Max(1, ...) keeps an overdue deadline from becoming a zero or negative delay.
        Task.Delay((int)Math.Max(1, at - Environment.TickCount64)).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        {
            if (_loadTicket != ticket) return;
            ApplyLoadingVisual(_loadVis.Update(Environment.TickCount64));
            ScheduleLoadingCheck();
        }));
    }

    private void ForceEndLoadingVisual()
    {
        _loadVis.Reset();
        // Bumping the ticket voids any pending timer, so it cannot turn the visual back on after
        // the reset.
        ++_loadTicket;
        ApplyLoadingVisual(false);
    }

    private void InfoStripClear(bool keepChannels = false, bool keepLoading = false)
    {
        PackageTitle = null;
        PackageStats = null;
        PackageTypeChip = null;
        PackageTitleSegments = null;
        PackageFullTitle = null;
        FilmTitle = null;
        FilmTitleSource = null;
        FilmTitleTip = null;
        if (!keepChannels)
        {
            // The channel state and its source key are cleared together. OnRender compares the
            // key, so a leftover key could revive channels from another package.
            AudioChannelCount = 0;
            ResolvedChannels = null;
            _channelsSource = null;
            _openSoundKey = "";
        }
        IsEncrypted = false;
        if (!keepLoading) ShowLoading = false;
        // Loading is force-ended only with a full clear. InfoStripLoading keeps channels so that
        // its own request stays alive.
        if (!keepChannels) ForceEndLoadingVisual();
        PackageProblem = null;
        PackageProblemName = null;
    }

    private void InfoStripProblem(string source, string problem)
    {
        PackageTitle = null;
        PackageStats = null;
        PackageTypeChip = null;
        PackageTitleSegments = null;
        PackageFullTitle = null;
        FilmTitle = null;
        FilmTitleSource = null;
        FilmTitleTip = null;
        IsEncrypted = false;
        ShowLoading = false;
        ForceEndLoadingVisual();
        PackageProblemName = LeafOf(source);
        PackageProblem = problem;
    }

    private static string LeafOf(string source)
    {
        var name = source;
        try
        {
            // As in PackageLeafForNames, trailing separators are removed first. On failure the raw
            // source is shown as given.
            var trimmed = source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.Length > 0) name = Path.GetFileName(trimmed);
        }
        catch { }
        return name;
    }

    private void InfoStripLoading(string source)
    {
        // The channels are kept through a load, so a composition with the same sound file can keep
        // its resolved labels.
        InfoStripClear(keepChannels: true, keepLoading: true);
        LoadingText = "Loading " + LeafOf(source) + "\u2026";
        ShowLoading = true;
        SetLoadingWanted(true);
    }

    private static string HumanSize(long bytes)
    {
        if (bytes < 1024) return bytes + " bytes";
        string[] units = { "KiB", "MiB", "GiB", "TiB", "PiB" };
        double value = bytes;
        // i starts at -1 because values of 1024 or more always divide at least once. For example,
        // 1536 gives 1.5 KiB. The loop stops at PiB, so larger sizes show as large PiB numbers.
        int i = -1;
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return $"{value:0.##} {units[i]}";
    }

    private void RenderMetadata(DcpMetadata meta, int cplIndex)
    {
        // These two fields are what MixerWhyNone compares against the live selection.
        _renderedCplIndex = cplIndex;
        _renderedAudioFormat = meta.AudioFormat ?? "";

        var sb = new StringBuilder();
        sb.AppendLine($"{meta.Title}");
        // The composition index is zero-based, so it is shown plus one: index 0 of 3 reads "CPL 1
        // of 3".
        sb.AppendLine($"{meta.ContentKind}  |  {meta.PackageType}  |  {meta.ReelCount} reel(s)  |  CPL {cplIndex + 1} of {meta.CplCount}");
        sb.AppendLine($"{meta.Fps.ToString("0.###", CultureInfo.InvariantCulture)} fps  |  {meta.DurationDisplay}  |  {meta.PictureFormat}  |  {meta.AudioFormat}  |  TT: {meta.TimedTextSummary}");
        sb.AppendLine($"Encrypted: {meta.Encrypted}  |  Issued {meta.IssueDate} by {meta.Issuer} ({meta.Creator})");
        sb.Append($"{meta.FileCount} files / {HumanSize(meta.PackageSizeBytes)}");
        if (meta.Isdcf is not null) sb.Append($"  |  DCNC well-formed: {meta.Isdcf.IsValid}");
        MetadataText = sb.ToString();

        BuildDcncRows(meta);
        BuildMetaRows(meta, cplIndex);
        InfoStripLoaded(meta);
        UpdateAudioAvailability();

        AudioChannelCount = DcpChannelModel.CountFor(meta.AudioFormat, meta.AudioProbe?.ChannelCount ?? 0);
        string opened = "";
        // A failed sound lookup leaves the key empty and is only logged. Rendering continues
        // without it.
        try { opened = DcpChannelModel.SourceKey(SelectedSoundMxfs()); }
        catch (Exception ex) { Log("[mca] sound lookup failed: " + ex.GetType().Name + ": " + ex.Message); }
        _openSoundKey = opened;
        var was = ResolvedChannels;
        var kept = DcpChannelModel.OnRender(was, _channelsSource, AudioChannelCount, opened);
        // OnRender returns the same instance when the labels are kept, and the source key changes
        // only when the instance changes.
        if (!ReferenceEquals(kept, was)) { ResolvedChannels = kept; _channelsSource = kept is null ? null : opened; }
        var now = ResolvedChannels;
        if (now is not null) Log((ReferenceEquals(kept, was) && was is not null ? "[mca] kept (same sound file) -> " : "[mca] at open, from the package metadata -> ")
            + DcpChannelModel.Describe(now) + (ReferenceEquals(kept, was) && was is not null ? "" : "  (reading the sound file's labels now)"));
        // When labels are new or absent, the sound file is opened once in the background just to
        // read its labels. The reader is disposed straight away.
        if (!ReferenceEquals(kept, was) || was is null)
            if (opened.Length > 0) _ = Task.Run(() => { try { OpenRealtimePcmReader()?.Dispose(); }
                catch (Exception ex) { Log("[mca] reading the labels at open failed: " + ex.GetType().Name + ": " + ex.Message); } });
        OnPropertyChanged(nameof(MixerWhyNone));
    }

    /// Fires when the open composition's identity changes in ways a cached review
    /// does not know about (a swap to one already decoded). The host listens and
    /// makes the review match the package again, by whatever path is allowed —
    /// merge when it may, wait when it must, explain when the cache is unusable.
    public event Action? CompositionChanged;

    // A different CPL in the same (already validated) DCP: re-read its metadata only;
    // don't re-run clairmeta validation.
    private async Task ReRenderMetadataAsync(int index)
    {
        // An empty choice list is not a CPL that failed to read — it's one that never loaded.
        if (_cplPaths.Count == 0) return;      // not yet loaded; don't touch the message
        // An out-of-range index or a closed package returns without touching the current render.
        if (index < 0 || index >= _cplPaths.Count) return;
        string src = SourcePath?.Trim() ?? "";
        if (src.Length == 0) return;
        try
        {
            // Bind the inputs: while the parse runs, the live properties follow
            // whatever the user does next, not what was asked for.
            string path = _cplPaths[index];
            // The path and count are captured before the await, so the parse uses what was asked
            // for even if the list changes.
            int total = _cplPaths.Count;
            // One combined read per CPL, done once.
            var read = await Task.Run(() => DcpXmlParser.ReadCpl(path, src, total));
            // The user may have clicked to a different CPL meanwhile; don't clobber its render.
            if (SelectedCplIndex != index || !string.Equals(SourcePath?.Trim(), src, StringComparison.Ordinal)) return;
            if (read.Error is { } bad) { ForgetComposition(); ShowDocumentProblem(src, bad); FailPlayoutComposition(src, "its composition (CPL) is not well-formed XML (" + bad.Where + ")"); return; }
            var meta = read.Metadata;
            // A null read keeps the previous render but still releases the swap hold, so a pending
            // swap does not wait forever.
            if (meta is null) { ReleasePackageSwapHold(); return; }   // read nothing — leave the previous render in place rather than blanking it
            _lastMeta = meta;
            _lastMetaSource = FullPathOrEmpty(src);
            RenderMetadata(meta, index);
            OnPackageMetaChanged(meta);
            OnPropertyChanged(nameof(ExportSummary));
            // When the picture lookup fails, the picture list is treated as empty rather than
            // failing the whole render.
            try { _pictureMxfPaths = DcpXmlParser.FindAllPictureMxfs(path, src); } catch { _pictureMxfPaths = Array.Empty<string>(); }
            // With no timed text there is nothing to wait for; otherwise a pending
            // swap waits for the timed text to load.
            if (string.IsNullOrWhiteSpace(meta.TimedTextSummary)) ReleasePackageSwapHold();
            else { if (_swapPending is not null) _swapWaitsForTt = true; }
            // A different CPL can mean different reels: previous composition's VF state is stale.
            _vfSoundMxfs = Array.Empty<string>();
            _vfOvFolder = null;
            ClearVfPairing();
            // Reels whose picture this folder does not hold may be found in the
            // other open packages of the playlist.
            if (_pictureMxfPaths.Count < meta.ReelCount)
                ResolveVfEssenceAsync(
                    src, path, index, meta.CplId,
                    Playlist.Where(it => it.IsDcp && !string.IsNullOrWhiteSpace(it.SourcePath))
                        .Select(it => it.SourcePath!).ToList());
            LoadTimedTextAsync(src);   // in the background
            RaiseEssenceDependents();
            AdoptExistingProxy(src, meta);
            RaiseReportState();
            OpenedStatus();
            // For example, 90000 ms at 24 fps gives 2160 expected frames. The value is rounded
            // because fractional rates do not divide evenly.
            long frames = (long)Math.Round(meta.DurationMs / 1000.0 * meta.Fps);
            SessionLog.Boundary("PACKAGE  " + meta.Title, $"{meta.DurationDisplay}  {meta.Fps.ToString("0.###", CultureInfo.InvariantCulture)} fps  {meta.PictureFormat}", $"{frames} frame(s) expected  {meta.ReelCount} reel(s)  {meta.PackageType}", $"CPL {meta.CplId}", src);
        }
        catch (Exception ex) { Log("[open] the composition could not be read: " + ex.Message); if (!HasPackage && string.Equals(SourcePath?.Trim(), src, StringComparison.Ordinal) && SelectedCplIndex == index) { ReleasePackageSwapHold(); InfoStripProblem(src, "The composition (CPL) could not be read (" + ex.Message.TrimEnd().TrimEnd('.') + "). This package will not play."); if (!IsBusy && !IsPlayingOut) Status = PackageProblem ?? Status; } }
    }

    private void ShowDocumentProblem(string source, DcpDocumentError bad)
    {
        ReleasePackageSwapHold();
        InfoStripProblem(source, bad.Headline);
        if (!IsBusy && !IsPlayingOut) Status = bad.Headline;
        Log("[open] " + bad.KindCode + " " + bad.FileName + " is not well-formed XML: " + bad.ParserMessage + (bad.Line > 0 ? " (line " + bad.Line + ", column " + bad.Column + ")" : ""));
    }

    /// Fires once the open package is gone, after this controller has cleared its
    /// own state. Audio and the presentation strip listen — they live outside the
    /// review machine's fence, so the machine cannot reach them.
    public event Action? CompositionForgotten;

    private void ForgetComposition()
    {
        // The hold is released first, so anything waiting on the swap is not left stuck while the
        // state below is torn down.
        ReleasePackageSwapHold();
        // The proxy was tied to this composition through _lastMeta / _sourcePath;
        // drop it rather than leaving its shares and metadata dangling.
        DeactivateProxy();
        _lastMeta = null;
        _lastMetaSource = null;
        _renderedCplIndex = -1;
        ForgetReview();
        MetaRows.Clear();
        DcncClear();
        MetadataText = "";
        _pictureMxfPaths = Array.Empty<string>();
        _vfSoundMxfs = Array.Empty<string>();
        _vfOvFolder = null;
        ClearVfPairing();
        RaiseEssenceDependents();
        RaiseReportState();
        // The event is raised last, so listeners see this controller already cleared.
        CompositionForgotten?.Invoke();
    }

    /// Opening roll call when nothing has run yet. Once a report exists (e.g. after a
    /// saved review loads), its verdict owns the workbench — never overwrite that headline with the
    /// generic open line for the selected CPL.
    private void OpenedStatus()
    {
        // A loaded report or an active playout owns the status line, and this generic line never
        // replaces it.
        if (_lastReport is not null || IsPlayingOut) return;
        int n = CplChoices.Count;
        Status = n == 1 ? "Opened. 1 composition. Run Validation to check the package." : $"Opened. {n} compositions. Run Validation to check the package.";
    }

    private static bool SevIs(string sev, string k) => string.Equals(sev, k, StringComparison.OrdinalIgnoreCase);

    private void ApplyFindingFilter()
    {
        // The visible list is rebuilt from scratch each time. Findings is the source and is never
        // changed here.
        VisibleFindings.Clear();
        var shown = new System.Collections.Generic.List<DcpFindingRow>();
        foreach (var f in Findings)
        {
            // Error and warning are matched case-insensitively. Any other severity is a note if
            // IsNote is set, otherwise it falls under info.
            bool keep =
                SevIs(f.Severity, "error") ? SevErrorOn :
                SevIs(f.Severity, "warning") ? SevWarnOn :
                f.IsNote ? SevNoteOn : SevInfoOn;
            if (keep) shown.Add(f);
        }

        // One pass, one decision order — the same FindingGrouping the rest of
        // the family uses, so the kinds never drift apart.
        foreach (var cluster in FindingGrouping.Build(shown, f => f.CheckName, f => f.IsNote ? "note" : f.Severity))
            VisibleFindings.Add(cluster.IsGroup ? new FindingGroupRow(cluster.Items) : cluster.First);

        // The filter state snapshot is stored after the list is rebuilt, so it describes what is
        // now visible.
        FilterState = new FindingFilterState(SevErrorOn, SevWarnOn, SevInfoOn, SevNoteOn, FindErr, FindWarn, FindInfo, FindNote);
    }
}
