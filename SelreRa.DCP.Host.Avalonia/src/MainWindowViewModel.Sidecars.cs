using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using SelreRa.Core.Audio;
using SelreRa.Core.TimedText;
using SelreRa.Core.TimedText.Loaders;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Load one sidecar file with the loader its extension names. .ttml/.itt, SRT, WebVTT and
    /// XML subtitle documents all parse to the same track model as embedded tracks. An
    /// unsupported extension is reported and skipped, not an error.
    /// </summary>
    private async Task<TimedTextTrack?> LoadOneSidecarAsync(string path)
    {
        try
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            ITimedTextLoader loader = ext switch
            {
                ".srt" => new SrtSubtitleLoader(),
                ".vtt" => new WebVttSubtitleLoader(),
                ".ttml" or ".itt" => new TtmlSubtitleLoader(),
                // An XML file is not enough on its own: SMPTE 428-7 and Interop subtitle documents
                // are different schemas. Look at the namespace the document declares instead of at
                // its extension alone.
                ".xml" => File.ReadAllText(path).Contains("smpte-ra.org/schemas/428-7", StringComparison.OrdinalIgnoreCase)
                    ? new SmpteSubtitleXmlLoader()
                    : (ITimedTextLoader)new InteropSubtitleXmlLoader(),
                _ => null,
            };
            if (loader is null)
            {
                Log($"[tt] unsupported sidecar type: {ext}");
                return null;
            }

            var track = await loader.LoadAsync(path);
            // A loader can succeed and still return no events. That case is treated as a failed
            // load and returns null, so the caller skips the file.
            if (track.Events.Length == 0)
            {
                // A file with no events is rejected rather than reported as loaded.
                Status = $"No subtitle events found in {Path.GetFileName(path)} — it is empty or not a valid {ext.TrimStart('.').ToUpperInvariant()} subtitle file. Nothing was loaded.";
                Log($"[tt] sidecar rejected (0 events): {Path.GetFileName(path)}");
                return null;
            }
            // The log line's closing parenthesis is built inside both branches of the conditional.
            Log($"[tt] sidecar loaded: {Path.GetFileName(path)} ({track.Events.Length} event(s), {(track.Warnings.Length > 0 ? Plural(track.Warnings.Length, "warning") + ")" : "clean)")}");
            LogTrackWarnings(track, Path.GetFileName(path));
            return track;
        }
        catch (Exception ex)
        {
            Status = $"Could not load {Path.GetFileName(path)}: {ex.Message}";
            Log($"[tt] sidecar load failed: {ex.Message}");
            return null;
        }
    }

    // ---------------------------------------------------------------------
    // Sidecar (external) timed text: subtitle/caption files that arrive as
    // their own files rather than as a subtitle asset inside the package.
    // They load into the same timed-text track model as embedded tracks.
    // ---------------------------------------------------------------------

    /// <summary>True when the track at this index is a sidecar imported this session.</summary>
    public bool IsSidecarTrack(int index) =>
        index >= 0 && index < _ttTracks.Count && _sidecarTracks.Contains(_ttTracks[index]);

    /// <summary>
    /// Detach a sidecar by combo index; package tracks are never removable. Keeps the sidecar set
    /// and the track list consistent.
    /// </summary>
    public bool RemoveSidecarTrack(int index)
    {
        if (!IsSidecarTrack(index)) return false;
        var label = _ttTracks[index].DisplayLabel;
        // The entry comes out of both sidecar collections before the list is changed, while
        // _ttTracks[index] still refers to the track being removed.
        _sidecarTracks.Remove(_ttTracks[index]);
        _sidecarSets.Remove(_ttTracks[index]);
        // A new list is assigned instead of removing in place, so bindings see a new
        // TimedTextTracks instance when the change is raised.
        var tracks = new List<TimedTextTrack>(_ttTracks);
        tracks.RemoveAt(index);
        _ttTracks = tracks;
        OnPropertyChanged(nameof(TimedTextTracks));
        OnPropertyChanged(nameof(HasTimedText));
        Log($"[tt] sidecar removed: {label}");
        return true;
    }

    /// <summary>Number of reels in the open composition.</summary>
    public int ReelCount => _reelStartFrames.Length;

    /// <summary>The files behind a sidecar set, one reel per entry; null for an embedded track.</summary>
    public IReadOnlyList<SidecarFile>? SidecarFiles(int index)
    {
        return index >= 0 && index < _ttTracks.Count && _sidecarSets.TryGetValue(_ttTracks[index], out var files) ? files : null;
    }


    // ---------------------------------------------------------------------
    // Multi-file sidecars: one language may arrive as several files, one per
    // reel; each file's times count from its own reel's origin.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Load a set of sidecar files into one track. A file that carries its own reel number lands
    /// on that reel, the rest take the remaining reels in file-name order, a single file falls at
    /// the composition start, and the operator can correct any of it afterwards.
    /// </summary>
    public async Task<TimedTextTrack?> LoadSidecarsAsync(IReadOnlyList<string> paths)
    {
        var files = new List<SidecarFile>();
        foreach (var path in paths)
        {
            var track = await LoadOneSidecarAsync(path);
            if (track is not null) files.Add(new SidecarFile { Path = path, Track = track });
        }
        if (files.Count == 0) return null;

        // A file that names a reel within range keeps it; anything else is placed below.
        var unlabelled = new List<SidecarFile>();
        foreach (var f in files)
        {
            // A reel number is only trusted from XML and sidecar sources, and only when it lies
            // between 1 and ReelCount. A number outside that range, including one given while no
            // package is open (ReelCount 0), falls through to the placement below.
            if (f.Track.Source is TimedTextSource.SmpteXml or TimedTextSource.InteropXml &&
                f.Track.ReelNumber is { } own && own >= 1 && own <= ReelCount)
            {
                f.Reel = own;
                f.Reason = $"Reel {own}, from the file's own ReelNumber.";
            }
            else
            {
                unlabelled.Add(f);
            }
        }
        // The remaining files take the free reels in file-name order. Otherwise the files fall at
        // the composition start.
        if (files.Count > 1 && ReelCount > 1)
        {
            // Free reels are the ones no labelled file has claimed. With 4 reels and one file
            // labelled reel 2, the free list is 1, 3, 4.
            var free = Enumerable.Range(1, ReelCount)
                .Where(r => files.All(f => f.Reel != r))
                .ToList();
            int next = 0;
            foreach (var f in unlabelled.OrderBy(f => f.Name, NaturalOrder.Instance))
            {
                if (next < free.Count)
                {
                    f.Reel = free[next];
                    f.Reason = $"Reel {free[next]}, the next reel in file-name order.";
                    next++;
                }
                else
                {
                    // Extra files beyond the free reels keep Reel null, so they count from the
                    // composition start and may overlap other files.
                    f.Reason = "No reel left for it, so the composition start.";
                }
            }
        }
        else
        {
            // Unlabelled files keep Reel null here, including a lone file in a multi-reel package.
            // The Reason text depends only on whether a package is open.
            foreach (var f in unlabelled)
                f.Reason = ReelCount == 0 ? "No package is open, so its own times." : "The file names no reel, so the composition start.";
        }
        // Files with no reel sort as 0, so they lead the list ahead of reel 1; within a reel,
        // natural file-name order breaks ties so "part2" comes before "part10".
        files = files.OrderBy(f => f.Reel ?? 0).ThenBy(f => f.Name, NaturalOrder.Instance).ToList();

        var merged = BuildSidecarSet(files);
        // The merged track is the key for its file list, so any rebuild has to re-key both
        // _sidecarSets and _sidecarTracks; otherwise IsSidecarTrack and SidecarFiles stop finding
        // it.
        _sidecarSets[merged] = files;
        _sidecarTracks.Add(merged);
        _ttTracks = new List<TimedTextTrack>(_ttTracks) { merged };
        OnPropertyChanged(nameof(TimedTextTracks));
        OnPropertyChanged(nameof(HasTimedText));
        return merged;
    }

    /// <summary>Move one file to a reel, or to the composition start.</summary>
    public bool SetSidecarReel(int trackIndex, int fileIndex, int? reel)
    {
        // Only a List<SidecarFile> is accepted, because the file is edited in place and then the
        // track is rebuilt from the same list.
        if (SidecarFiles(trackIndex) is not List<SidecarFile> files || fileIndex < 0 || fileIndex >= files.Count) return false;
        files[fileIndex].Reel = reel;
        files[fileIndex].Reason = "Chosen by you.";
        var old = _ttTracks[trackIndex];
        var rebuilt = BuildSidecarSet(files);
        // The old merged track is removed from both collections before the rebuilt one is added.
        // Without this, stale keys would stay behind for a track that is no longer in _ttTracks.
        _sidecarSets.Remove(old);
        _sidecarTracks.Remove(old);
        _sidecarSets[rebuilt] = files;
        _sidecarTracks.Add(rebuilt);
        var list = new List<TimedTextTrack>(_ttTracks);
        // The rebuilt track replaces the old one at the same index, so the combo selection stays
        // on this language.
        list[trackIndex] = rebuilt;
        _ttTracks = list;
        OnPropertyChanged(nameof(TimedTextTracks));
        Log($"[tt] sidecar {files[fileIndex].Name}: times count from {(reel is { } n ? $"reel {n}" : "the composition start")}");
        return true;
    }

    /// <summary>
    /// Merge the files of one language. Each is shifted onto the composition's clock: its own
    /// times count from its reel's origin (ReelStartFrame), or from the composition start when it
    /// has no reel.
    /// </summary>
    private TimedTextTrack BuildSidecarSet(List<SidecarFile> files)
    {
        // A single file is returned as its own track with only the reel stamped on it, so its
        // times are not shifted onto the composition's clock here and it keeps its own Id and
        // StartTime.
        if (files.Count == 1) return files[0].Track with { ReelNumber = files[0].Reel };
        var events = new List<TimedTextEvent>();
        var fonts = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var warnings = new List<string>();
        foreach (var f in files.OrderBy(f => f.Reel ?? 0))
        {
            // The origin is in seconds: a file on a reel starting at frame 2400 in a 24 fps
            // composition counts from 100 s, and a file with no reel counts from 0.
            var origin = (f.Reel is { } r ? ReelStartFrame(r) : 0) / _compositionFps;
            // The shift first subtracts the file's own StartTime and then adds the reel origin. A
            // file starting at 10:00:00 placed on a reel at 100 s moves each event by 100 s −
            // 36000 s.
            var shift = TimeSpan.FromSeconds(origin) - f.Track.StartTime;
            events.AddRange(f.Track.Events.Select(e => e with { TimeIn = e.TimeIn + shift, TimeOut = e.TimeOut + shift }));
            // When two files carry a font under the same name, TryAdd keeps the first one in reel
            // order and drops the later one.
            foreach (var (n, b) in f.Track.FontFiles) fonts.TryAdd(n, b);
            // Each warning is prefixed with its file name, because once the files are merged a
            // bare warning could not be traced back to its source file.
            warnings.AddRange(f.Track.Warnings.Select(w => $"{f.Name}: {w}"));
        }
        var first = files[0];
        return first.Track with
        {
            Id = Guid.NewGuid(),   // a composite, not a sibling of its source files
            ReelNumber = null,     // spans reels deliberately
            StartTime = TimeSpan.Zero,
            Events = events.OrderBy(e => e.TimeIn).ToImmutableArray(),
            FontFiles = fonts.ToImmutableDictionary(StringComparer.Ordinal),
            Warnings = warnings.ToImmutableArray()
        };
    }

    /// <summary>One file of a sidecar set and the reel its own times count from.</summary>
    public sealed class SidecarFile
    {
        public required string Path { get; init; }
        public required TimedTextTrack Track { get; init; }

        /// <summary>The reel the file's times count from; Reason says how it was chosen.</summary>
        public int? Reel { get; set; }
        public string Reason { get; set; } = "";

        public string Name => System.IO.Path.GetFileName(Path);
    }

    public bool CanPreview => CanPlayProxy || (HasEssence && DirectPreview);

    /// <summary>An audio analysis is ready to show.</summary>
    public bool HasAudioAnalysis => AudioAnalysis is not null;

    /// <summary>Button label: "Analyze Audio", or "Analyzing… N%" while the result is being computed.</summary>
    public string AudioAnalyzeLabel => IsAnalyzingAudio ? $"Analyzing… {AudioAnalysisProgress}%" : "Analyze Audio";

    /// <summary>DEV hook: pin the loudness standard by its id. The Tools combo still overrides afterwards.
    /// </summary>
    public void DevSelectLoudness(string id) { _loudnessDevOverride = true; LoudnessStandardIndex = LoudnessIndexOf(id); }



    // ---------------------------------------------------------------
    // EXPORT / TOOLS
    // ---------------------------------------------------------------

    /// <summary>Selected loudness standard id ("auto" when none).</summary>
    public string LoudnessStandardId =>
        LoudnessStandardIndex >= 1 && LoudnessStandardIndex <= LoudnessStandards.All.Count
            ? LoudnessStandards.All[LoudnessStandardIndex - 1].Id : "auto";

    private static int LoudnessIndexOf(string id)
    {
        var all = LoudnessStandards.All;
        for (int i = 0; i < all.Count; i++)
            if (string.Equals(all[i].Id, id, StringComparison.OrdinalIgnoreCase)) return i + 1;
        return 0; // auto
    }

    /// <summary>The package's detected content kind; null when no package was read.</summary>
    public string? CurrentContentKind => _lastMeta?.ContentKind;

    /// <summary>
    /// Fill the measured metrics from the analysis and run the active standard's judgement, or
    /// clear them all when there is no analysis.
    /// </summary>
    private void ApplyLeqMVerdict(AudioAnalysis? a)
    {
        if (a is null)
        {
            LeqMText = null; LeqMTip = null; LeqMPass = LeqMFail = LeqMInfo = HasLeqMDelta = false;
            LeqMBadge = LeqMHeadline = LeqMDelta = LeqMCite = null;
            MetricIntegrated = MetricLra = MetricLeqMValue = MetricTruePeak = MetricProgram = null;
            MetricMaxShortTerm = MetricMaxMomentary = MetricLeqM10 = null;
            LoudnessExtensionNote = null; LayoutText = null; HasLoudnessExtension = false;
            return;
        }

        // NaN reads as "n/a" and negative infinity as "silent". Maxima are formatted through this
        // so that silent programs show a word instead of "-∞ LUFS".
        string Lufs(double v, IFormatProvider n) => double.IsNaN(v) ? "n/a"
                                                  : double.IsNegativeInfinity(v) ? "silent"
                                                  : v.ToString("F1", n) + " LUFS";

        var inv = CultureInfo.InvariantCulture;
        var verdict = LoudnessStandards.Judge(a, LoudnessStandardId, _lastMeta?.ContentKind);
        LeqMText = verdict.Headline; LeqMTip = verdict.Tip;
        LeqMPass = verdict.State == LeqMVerdictState.Pass;
        LeqMFail = verdict.State == LeqMVerdictState.Fail;
        // Any verdict state other than Met or NotMet shows as informational, so exactly one of the
        // three flags is set.
        LeqMInfo = !LeqMPass && !LeqMFail;
        LeqMBadge = verdict.Badge; LeqMHeadline = verdict.Headline; LeqMDelta = verdict.Delta;
        HasLeqMDelta = verdict.Delta is not null;
        LeqMCite = verdict.Cite;

        MetricIntegrated = a.HasLoudness ? a.IntegratedLufs.ToString("F1", inv) + " LUFS" : "n/a";
        MetricLra = a.HasLoudness ? a.LoudnessRangeLu.ToString("F1", inv) + " LU" : "n/a";
        MetricLeqMValue = a.HasLeqM ? a.LeqM.ToString("F1", inv) + " dB" : "n/a";
        MetricTruePeak = a.HasTruePeak ? a.TruePeakDbtp.ToString("F1", inv) + " dBTP" : "n/a";
        // "Program" = channel count + length, distinct from Integrated.
        MetricProgram = a.Channels + " ch  ·  " + FormatDuration(a.DurationSeconds);

        // Loudness secondary cards (maxima over the whole program).
        MetricMaxShortTerm = a.HasLoudness ? Lufs(a.MaxShortTermLufs, inv) : "n/a";
        MetricMaxMomentary = a.HasLoudness ? Lufs(a.MaxMomentaryLufs, inv) : "n/a";
        MetricLeqM10 = a.HasLeqM10 ? a.LeqM10Max.ToString("F1", inv) + " dB" : "n/a";

        // The layout is shown plainly; the extension note only exists when the layout goes
        // beyond 5.1 and loudness was measured.
        LayoutText = "Program: " + (string.IsNullOrEmpty(a.Layout.Name) ? "unknown" : a.Layout.Name)
                   + "  ·  " + a.Channels + " ch";
        // The extension note appears only for layouts beyond 5.1 that also have measured loudness.
        // A labelled layout gets the directional-weighting note, and an unlabelled one gets the
        // caveat.
        HasLoudnessExtension = a.Layout.Beyond51 && a.HasLoudness;
        LoudnessExtensionNote = !HasLoudnessExtension ? null
            : a.Layout.Labelled ? "LUFS weighed by direction, BS.1770-5 Annex 3 (rear surrounds 1.0)"
            : "LUFS is an extension beyond BS.1770 ≤5.1 — Leq(m) unaffected";
    }

    // Elapsed-style duration (M:SS).
    private static string FormatDuration(double sec)
    {
        // A negative duration is clamped to 0:00. Seconds are truncated, not rounded, so 119.9 s
        // shows as "1:59".
        if (sec < 0) sec = 0;
        var inv = CultureInfo.InvariantCulture;
        int m = (int)(sec / 60), s = (int)(sec % 60);
        return m.ToString(inv) + ":" + s.ToString("00", inv);
    }

    /// <summary>True when the source has enough channels for the discrete option (more than 2).</summary>
    public bool CanMonitorDiscrete => AudioChannelCount > 2;

    /// <summary>
    /// Show the monitor status label only once a channel count is known.
    /// </summary>
    public bool ShowAudioMonitorStatus => AudioChannelCount >= 1;

    /// <summary>
    /// True when the discrete mixdown is actually applied: the source has more than 2 channels
    /// AND the operator has switched the monitor to discrete output.
    /// </summary>
    public bool IsDiscreteActive => AudioChannelCount > 2 && MonitorDiscrete;

    /// <summary>
    /// Status label: Mono / Stereo, or for more than 2 channels either the discrete channel count
    /// (capped at 6) or the fold-to-stereo label.
    /// </summary>
    public string AudioMonitorStatus
    {
        get
        {
            var ch = AudioChannelCount;
            if (ch <= 0) return "";
            if (ch == 1) return "Mono";
            if (ch == 2) return "Stereo";
            // >2 channels: the discrete output carries at most 6 channels.
            if (MonitorDiscrete) return (ch < 6 ? ch : 6) + "-ch discrete out";
            return "Lo/Ro stereo";
        }
    }

    /// <summary>Label for the Tools tab button that generates the playback proxy.</summary>
    public string GenerateProxyLabel =>
        IsGeneratingProxy ? "Generating " + ProxyProgress + "%" : "Generate Proxy";

    /// <summary>Path of the generated proxy, or null until one is made.</summary>
    public string? LastProxyPath => _lastProxyPath;
    public bool CanGenerateProxy => HasEssence && !IsGeneratingProxy && !IsBatchRunning && !IsPlayingOut;

    /// <summary>
    /// True once a proxy exists and none is being generated.
    /// </summary>
    public bool CanPlayProxy => _lastProxyPath is not null && !IsGeneratingProxy;

    public string PlaybackProxyActionLabel => CanPlayProxy ? "Use Proxy" : IsGeneratingProxy ? "Making proxy…" : "Make Proxy";

    public bool CanPlaybackProxyAction => CanPlayProxy || CanGenerateProxy;

    public string PlaybackProxyActionTip => CanPlayProxy
        ? "Switch the Viewer to this package's proxy: an alternate that plays the whole picture at full resolution when DIRECT cannot keep up."
        : IsGeneratingProxy
            ? "A proxy is being made. Progress is on the Tools tab; it can be used as soon as it finishes."
            : "Make a proxy of this package now: an alternate to play when DIRECT cannot decode it at full quality in real time. It uses the encoder and resolution set in Tools > Proxies (full resolution by default), checks the disk has room first, and shows progress on the Tools tab.";

    // ---------------------------------------------------------------------
    // CHECK-SELECTION WIRING
    // ---------------------------------------------------------------------

    private void OnCheckToggled(string name, bool on)
    {
        var cat = _selection.SetCheck(name, on);
        Categories.FirstOrDefault(c => c.Key == cat)?.Refresh();
    }
    private void OnCategorySet(string key, bool on)
    {
        _selection.SetCategory(key, on);
        var cat = Categories.FirstOrDefault(c => c.Key == key);
        cat?.Refresh();
        // Re-project the check toggles of this category from the selection so the visual and
        // execution sets agree.
        foreach (var g in CheckGroups)
            foreach (var c in g.Checks)
                if (_selection.CategoryOf(c.Name) == key)
                    c.SyncIsOn(_selection.IsCheckOn(c.Name));
    }
    private void WireSelection()
    {
        _selection = new CheckSelectionModel(
            Categories.Select(c => c.Key),
            CheckCategoryService.GetToggleableCheckNames(),
            CheckCategoryService.FindCategoryKey);
        foreach (var cat in Categories)
        {
            cat.StateOf = _selection.StateOf;
            cat.SetCategory = OnCategorySet;
        }
    }

    // Reader factories a test can supply; null leaves the default readers.
    public Func<string, IMxfFrameReader>? MxfReaderFactory { get; set; }
    public Func<string, IPcmFrameReader>? PcmReaderFactory { get; set; }
    /// <summary>The recipe the proxy encode uses.</summary>
    public EncodeRecipe? ProxyRecipe { get; set; }
    /// <summary>Recompute the proxy encode summary from the recipe, the lowres preference and the
    /// audio layout.</summary>
    public void RefreshProxyEncodeLine() =>
        ProxyEncodeLine = ExportPresets.EncodeLine(ProxyRecipe, ProxyLowresPref(), ProxyAudioLayoutIndex);
    /// <summary>Test seam: worker count for proxy generation.</summary>
    public static int DevProxyWorkers { get; set; }
    /// <summary>Test seam: hash check for proxy generation.</summary>
    public static bool DevProxyHash { get; set; }

    /// <summary>The recipe the Tools tab offers for an export; null until chosen.</summary>
    public EncodeRecipe? ExportRecipe
    {
        get => _exportRecipe;
        // Any write is an operator edit, even one that lands on an identical value.
        set { _exportRecipe = value; NoteExportEdited(); }
    }
    public bool CanRunExport => HasEssence && !IsExporting && !IsPlayingOut;

    /// <summary>A derivative is being made (proxy or burned-in download). One progress strip serves both.</summary>
    public bool ToolsJobActive => IsGeneratingProxy || IsExporting;
    /// <summary>The active derivative's label and percent, for the Tools tab progress strip.</summary>
    public string ToolsJobLabel => IsGeneratingProxy ? "Generating proxy — " + ProxyProgress + "%"
        : IsExporting ? "Exporting burn-in — " + ExportProgress + "%" : "";
    public string ToolsJobPercent => IsGeneratingProxy ? ProxyProgress + "%"
        : IsExporting ? ExportProgress + "%" : "";

    /// <summary>
    /// Burn-in context for an export: the composition's metadata, the recipe's description, the
    /// picture bars and an optional frame band.
    /// </summary>
    public BurnInContext MakeExportContext(PictureBars? bars, EncodeRecipe recipe, (int First, int Last)? band = null)
    {
        var m = _lastMeta;
        return new BurnInContext(m?.Fps ?? 24, 0, m?.Title ?? "", m?.CplId ?? "",
            1, m?.ReelCount ?? 1, recipe.Describe(),
            bars?.Top ?? 0, bars?.Bottom ?? 0,
            _reelStartFrames.Length > 1 ? _reelStartFrames : null, band?.First ?? 0, band?.Last ?? 0);
    }

    /// <summary>
    /// The frame an export preview shows: the viewer's frame, or the middle of the composition
    /// while the viewer sits at its start.
    /// </summary>
    public long ExportPreviewFrame(long viewerFrame)
    {
        var m = _lastMeta;
        if (viewerFrame > 0 || m is null || m.Fps <= 0 || m.DurationMs <= 0) return viewerFrame;
        // At its start the viewer shows the middle frame instead: 90,000 ms at 24 fps gives frame
        // 1080. Missing metadata, or a zero rate or duration, returns the viewer frame unchanged.
        return (long)(m.DurationMs / 1000.0 * m.Fps / 2);
    }

    /// <summary>
    /// The burn-ins, recipe, resolution index and frame rate an export draws with.
    /// </summary>
    public (System.Collections.Generic.List<SelreRa.Core.DCP.BurnIn>? BurnIns, EncodeRecipe Recipe,
        int Resolution, int Fps) ExportDrawingChoices()
    {
        var recipe = ExportRecipe ?? EncodeRecipe.Review;
        // The resolution index is clamped to 0–5, so an out-of-range stored value still names a
        // valid preset.
        var resolution = Math.Clamp(ExportResIndex, 0, 5);
        return (SelreRa.Core.DCP.ExportPreview.Burns(ExportShowIdentity, ExportShowTimecode, ExportShowWatermark,
                ExportWatermarkText, ExportShowProvenance, ExportStyles(), ExportTokenFields(null)),
            recipe, resolution, (int)Math.Round(_lastMeta?.Fps ?? 24));
    }

    public void CancelExport() => _exportCts?.Cancel();

    /// <summary>
    /// Reflect whether the current package has sound, restore a cached analysis when there is
    /// one, and start an analysis automatically only when that option is on.
    /// </summary>
    private void UpdateAudioAvailability()
    {
        var folder = SourcePath?.Trim() ?? "";

        // Probe the sound files of the selected composition; an existence test, nothing is decoded.
        var hasAudio = false;
        // A failure while listing sound files is logged and counts as no sound, so the
        // availability refresh still completes.
        try { hasAudio = folder.Length > 0 && SelectedSoundMxfs().Count > 0; }
        catch (Exception ex) { Log($"[audio] sound-availability probe failed: {ex.GetType().Name}: {ex.Message}"); }

        HasSound = hasAudio;
        var metaCurrent = MetaIsCurrent;
        // The cache is restored before the auto-analysis check. A restored result makes
        // AudioAnalysis non-null, which stops the automatic recompute below.
        if (hasAudio && metaCurrent && AudioAnalysis is null && !IsAnalyzingAudio)
            RestoreCachedAudio(folder);

        if (hasAudio && metaCurrent && AutoAnalyzeAudio
            && AudioAnalysis is null && !IsAnalyzingAudio) AnalyzeAudioCommand.Execute(null);
    }

    /// <summary>
    /// Put a remembered analysis of the selected composition on screen without recomputing it.
    /// </summary>
    private void RestoreCachedAudio(string folder)
    {
        IReadOnlyList<string> mxfs;
        try { mxfs = SelectedSoundMxfs(); }
        catch { return; }
        if (mxfs.Count == 0) return;

        // The cache key is derived from the selected sound files, so a different composition
        // selection looks up a different entry.
        var cached = ReadCachedAudio(AudioCacheKey(mxfs));
        if (cached is null) return;

        // A negative SelectedCplIndex is clamped to 0, so the caption names composition 1.
        ApplyAudioResult(cached, folder, Math.Max(0, SelectedCplIndex));
        Log($"[audio] analysis of composition {Math.Max(0, SelectedCplIndex) + 1} restored from the cache");
    }

    /// <summary>Look up one composition's analysis without disturbing what is on screen.</summary>
    private static AudioAnalysis? ReadCachedAudio(string cacheKey)
    {
        try
        {
            var cachePath = AudioCachePath(cacheKey);
            if (!File.Exists(cachePath)) return null;
            var cached = JsonSerializer.Deserialize<AudioAnalysis>(File.ReadAllText(cachePath), AudioCacheJson);
            // An entry without hops is treated as absent.
            return cached is null || cached.HopCount == 0 ? null : cached;
        }
        catch { return null; }
    }

    /// <summary>
    /// Apply an analysis in one call, so the caption and the numbers always come from the same
    /// composition.
    /// </summary>
    private void ApplyAudioResult(AudioAnalysis result, string folder, int cplIndex)
    {
        AudioAnalysis = result;
        AudioAnalysisPackage = folder;
        AudioAnalysisCplIndex = cplIndex;
        // The verdict is computed from the same result and content kind as the metrics below, so
        // caption and numbers cannot disagree.
        AudioAnalysisVerdict = LeqMLimits.Judge(result, _lastMeta?.ContentKind);
        ApplyLeqMVerdict(result);
        AudioAnalysisStatus = result.HasLoudness
            ? ""
            : "Analysis complete (loudness n/a).";
    }
}
