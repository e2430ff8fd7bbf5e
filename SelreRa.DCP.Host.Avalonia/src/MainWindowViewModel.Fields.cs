using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Core.Common;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;
using SelreRa.Core.Imaging;
using SelreRa.Core.Review;
using SelreRa.Core.TimedText;



namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Round-trips through the one reader (PlaylistFile).</summary>
    internal string SerializePlaylist()
    {
        // Preserves playlist order: entries are written in the same order as Playlist, and that
        // order is the play order.
        var entries = new List<PlaylistFileEntry>(Playlist.Count);
        foreach (var it in Playlist)
        {
            entries.Add(ToFileEntry(it));
        }

        // Serialization goes through PlaylistFile, the same type that reads playlists, so a saved
        // playlist loads back field for field through FromFileEntry.
        return PlaylistFile.Serialize(entries);
    }

    private static PlaylistFileEntry ToFileEntry(PlaylistItem it) => new()
    {
        Kind = it.Kind.ToString(),
        Title = it.Title,
        SourcePath = it.SourcePath,
        CplUuid = it.CplUuid,
        CplIndex = it.CplIndex,
        Pattern = it.Kind == PlaylistItemKind.Pattern ? it.Pattern.ToString() : null,
        DurationMs = it.DurationMs,
        Fps = it.Fps,
        Format = it.Format,
        Audio = it.Audio,
        Encrypted = it.Encrypted,
        PreflightOk = it.PreflightOk,
        PreflightNote = it.PreflightNote,
        UseProxy = it.UseProxy,
    };

    private static PlaylistItem FromFileEntry(PlaylistFileEntry e)
    {
        var it = new PlaylistItem
        {
            Kind = Enum.Parse<PlaylistItemKind>(e.Kind),
            Title = e.Title,
            SourcePath = e.SourcePath,
        };

        // Blank or whitespace UUIDs are normalised to null, so code that tests for a CPL link only
        // has to test for null.
        it.CplUuid = string.IsNullOrWhiteSpace(e.CplUuid) ? null : e.CplUuid;
        it.CplIndex = e.CplIndex;
        // An absent or unrecognised pattern name falls back to the enum's zero value rather than
        // throwing, so an older or hand-edited playlist still loads.
        it.Pattern = e.Pattern is not null && Enum.TryParse<TestPatterns.Kind>(e.Pattern, out var pk)
            ? pk
            : 0;
        it.DurationMs = e.DurationMs;
        it.Fps = e.Fps;
        it.Format = e.Format;
        it.Audio = e.Audio;
        it.Encrypted = e.Encrypted;
        it.PreflightOk = e.PreflightOk;
        it.PreflightNote = e.PreflightNote;
        it.UseProxy = e.UseProxy;
        return it;
    }

    public void RepreflightPlaylist()
    {
        // Iterates a snapshot copy of Playlist so the loop never throws if a preflight edits the
        // collection while the loop runs.
        foreach (var it in new List<PlaylistItem>(Playlist))
        {
            if (it.IsDcp && !string.IsNullOrWhiteSpace(it.SourcePath))
            {
                // Started without awaiting: every DCP item preflights in parallel, and this method
                // returns before any of them finish. Items with no source path, and non-DCP items,
                // are left as they are.
                PreflightDcpItemAsync(it, it.SourcePath);
            }
        }
    }

    // ---- transport (pure rules in DcpCheckerCore's PlayoutTransport) ----

    private PlayoutTransportView TransportView => PlayoutTransport.View(
        Playlist.Count, PlayoutActive, PlayoutShowActive, PlayoutStandby, TransportLocked, PlayoutHeld, ShowPreparing);

    public bool CanUsePlayTransport => TransportView.PlayEnabled;
    public bool TransportRowVisible => TransportView.RowVisible;
    public bool TransportLockVisible => TransportView.LockVisible;
    public bool CanSkipTransport => TransportView.SkipEnabled;
    public bool CanStopTransport => TransportView.StopEnabled;
    public bool CanStartShow => TransportView.StartShowEnabled;
    public bool CanStandby => TransportView.StandbyEnabled;
    /// <summary>
    /// Every property derived from TransportView has to be raised here. TransportView is recomputed
    /// on each get and has no change notification of its own, so a property left out of this list
    /// keeps a stale enabled or visible state in the UI.
    /// </summary>
    private void NotifyTransport()
    {
        OnPropertyChanged(nameof(CanUsePlayTransport));
        OnPropertyChanged(nameof(TransportRowVisible));
        OnPropertyChanged(nameof(TransportLockVisible));
        OnPropertyChanged(nameof(CanSkipTransport));
        OnPropertyChanged(nameof(CanStopTransport));
        OnPropertyChanged(nameof(CanStartShow));
        OnPropertyChanged(nameof(CanStandby));
        OnPropertyChanged(nameof(CanAudition));
    }

    /// <summary>
    /// Part of the transport family: NotifyTransport raises it, but RaiseReportState does not.
    /// </summary>
    public bool CanAudition => TransportView.AuditionEnabled;
    public bool HasReport => _lastReport is not null;
    public int CheckResultCount => Findings.Count;
    public bool HasMetadata => _lastMeta is not null;
    /// <summary>
    /// Raises every property that depends on _lastReport, _lastMeta or Findings. Call it after any
    /// of those change, or the badges and empty-state views fall out of step.
    /// </summary>
    private void RaiseReportState()
    {
        OnPropertyChanged(nameof(HasReport));
        OnPropertyChanged(nameof(HasLog));
        OnPropertyChanged(nameof(HasSkipped));
        OnPropertyChanged(nameof(HasMetadata));
        OnPropertyChanged(nameof(IsPackageOpen));
        OnPropertyChanged(nameof(CheckResultCount));
        OnPropertyChanged(nameof(ResultsBadge));
        RaiseEmptyStates();
    }

    [RelayCommand]
    private void RevealPackage()
    {
        // A null or whitespace-only path comes out empty here, and an empty path reveals nothing.
        var path = SourcePath?.Trim() ?? "";
        if (path.Length > 0)
        {
            RevealInStorage.Reveal(path, true);
        }
    }

    /// <summary>
    /// Closing is disabled while playout runs, because CanChangePackage is false whenever
    /// IsPlayingOut is true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangePackage))]
    private void CloseDcp()
    {
        // Setting an empty path is how the package is closed. Anything that reacts to SourcePath
        // changing sees it as "no package".
        SourcePath = "";
    }

    // ---- deck state at the app level ----

    /// <summary>What the app is doing, for package closure's confirmation.
    /// Folded from the three busy flags already tracked here.</summary>
    public DeckState DeckNow => new(IsPlayingOut, IsBatchRunning, IsGeneratingProxy);

    /// <summary>Completes after the startup agent probe settles - tests await
    /// this instead of sleeping.</summary>
    internal Task AgentCplProbe { get; private set; } = Task.CompletedTask;

    /// <summary>True when nothing has the deck occupied.</summary>
    public bool CanChangePackage => !IsPlayingOut;
    /// <summary>True when a run may start: no batch in flight, no proxy
    /// generation in flight, and the deck is free of playout (playout owns
    /// the OpenJPEG decoder, ffmpeg, or a WAV preparation).</summary>
    public bool CanStartBatch => !IsBatchRunning && !IsGeneratingProxy && !IsPlayingOut;

    [ObservableProperty]
    private string _sourcePath = "";
    [ObservableProperty]
    private string _status = "Ready. Pick a DCP folder and Run Validation.";
    [ObservableProperty]
    private string _metadataText = "(no package loaded)";

    public ObservableCollection<DcpFindingRow> Findings { get; } = new();
    /// <summary>The findings list as the grouped view renders it: a
    /// CheckCategoryGroup header before each group's rows.</summary>
    public ObservableCollection<object> VisibleFindings { get; } = new();
    /// <summary>Skipped checks, rendered as a standing list.</summary>
    public ObservableCollection<SkippedRow> SkippedRows { get; } = new();

    [ObservableProperty]
    private string _skippedBannerTip =
        "Some enabled, applicable checks did not run; their results are not covered by this report.";

    // The banner's two looks: warning tint normally, the calmer
    // neutral one when the last run was clean. Resolved once at construction.
    private readonly IBrush _skipWarnBg = ResBrush("Raldenix.WarnTintBrush");
    /// <summary>
    /// These brushes are looked up once, when the view model is built; theme resources swapped in
    /// later are not picked up here.
    /// </summary>
    private readonly IBrush _skipWarnEdge = ResBrush("Raldenix.WarnBrush");
    private readonly IBrush _skipCalmBg = ResBrush("Raldenix.OverlayFaintBrush");
    private readonly IBrush _skipCalmEdge = ResBrush("Raldenix.BorderFaintBrush");
    private readonly IBrush _skipCalmText = ResBrush("Raldenix.TextDimBrush");

    // ====== Results grouping + filtering ======

    /// <summary>Free text matched against finding messages and check names.
    /// Instant, no re-run - filtering never disturbs SelectedIndex.</summary>
    [ObservableProperty]
    private string _checkFilter = "";
    [ObservableProperty]
    private bool _sevErrorOn = true;
    [ObservableProperty]
    private bool _sevWarnOn = true;
    [ObservableProperty]
    private bool _sevInfoOn = true;
    [ObservableProperty]
    private bool _sevNoteOn = true;
    /// <summary>
    /// Starts as NotRun until a validation run produces a verdict.
    /// </summary>
    private RunVerdict _verdict = RunVerdict.NotRun;

    // ====== Guidance + update checker ======
    [ObservableProperty]
    private bool _showGuidance = true;
    [ObservableProperty]
    private bool _checkUpdatesOnStartup = true;
    [ObservableProperty]
    private bool _showTooltips = true;

    // ====== Check selection ======

    public ObservableCollection<CategoryToggle> Categories { get; } = new();

    // Sectioned Checks view.
    public ObservableCollection<CheckCategoryGroup> CheckGroups { get; } = new();
    /// <summary>
    /// Ordinal comparison: category keys are matched exactly, including case.
    /// </summary>
    private readonly HashSet<string> _collapsedCats = new(StringComparer.Ordinal);

    public ObservableCollection<DcncFieldRow> DcncRows { get; } = new();
    public ObservableCollection<string> DcncErrors { get; } = new();
    public ObservableCollection<string> DcncAdvisories { get; } = new();
    public string DcncConformance { get; private set; } = "";
    public ObservableCollection<MetaRow> MetaRows { get; } = new();

    public LogBuffer LogBuffer { get; } = new();

    // ====== Proxy library ======
    // Two flat tables filled by RepopulateProxyTables: the current DCP's
    // proxies (have media-info; can be opened in playout or deleted) and other
    // DCPs' proxies (debris from moved/deleted originals: view metadata only).
    public ObservableCollection<ProxyLibraryRow> ProxyRowsCurrent { get; } = new();
    public ObservableCollection<ProxyLibraryRow> ProxyRowsOther { get; } = new();
    public string ProxyLibrarySummary { get; private set; } = "";
    private readonly List<string> _proxyDebris = new();

    // ====== Device certificate + KDM package unlock ======
    [ObservableProperty]
    private string _deviceCertSubject = "(not yet generated)";
    [ObservableProperty]
    private string _deviceCertThumbprint = "";
    [ObservableProperty]
    private string _deviceCertValidity = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDeviceCertError))]
    private string _deviceCertError = "";
    [ObservableProperty]
    private string _kdmStatus = "No KDM loaded.";

    // ====== KDM inspection ======
    // Parsed from the loaded KDM through SelreRa.Core.DCP.KdmReader: the one
    // parser the app has. The lights come from DcpMetadata (already read in
    // Refresh), so the two panels can never disagree about what is in a package.
    [ObservableProperty]
    private string _loadedKdmTitle = "";
    [ObservableProperty]
    private string _kdmPackageStatus = "";
    [ObservableProperty]
    private string _kdmSignerLine = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KdmSignerIsPlain), nameof(KdmSignerIsVerified),
                              nameof(KdmSignerIsAdvisory), nameof(KdmSignerIsMismatch))]
    private string _kdmSignerTone = "";
    public ObservableCollection<KdmKeyRow> KdmKeyRows { get; } = new();
    private readonly List<LoadedKdm> _loadedKdms = new();
    public ObservableCollection<KdmMissingRow> MissingKeyRows { get; } = new();

    // ====== Timeline transport: wall clock on the timeline ======
    [ObservableProperty]
    private string _playoutItemClock = "";
    [ObservableProperty]
    private string _playoutShowClock = "";
    [ObservableProperty]
    private string _playoutShowRemain = "";
    [ObservableProperty]
    private string _playoutNext = "";
    /// <summary>
    /// -1 means no composition hint is set.
    /// </summary>
    private int _playoutCompHint = -1;

    // ====== Playout UI state ======
    /// <summary>When false, no layer reports engine health as warnings: no
    /// source/container banner, no headroom blink, no fullscreen warning
    /// column. Genuine failures (stopped engine, half-open show) still
    /// show. Persisted per-machine, checked by default.</summary>
    [ObservableProperty]
    private bool _showPlaybackWarnings =
        UserPrefs.Get<bool>("playback.warnings", true);

    /// <summary>Ruler drags glide to the nearest marker (silence boundaries,
    /// CPL reels, live region handles) when within a couple of pixels. Drops
    /// snap to the same set regardless. Per-machine, on by default.</summary>
    [ObservableProperty]
    private bool _scrubSnap =
        UserPrefs.Get<bool>("scrub.snap", true);

    /// <summary>Per-machine, on by default.</summary>
    [ObservableProperty]
    private bool _scrubSnapNotes =
        UserPrefs.Get<bool>("scrub.snapnotes", true);

    /// <summary>Halve the chrome toolbar's opacity while a show runs.</summary>
    [ObservableProperty]
    private bool _dimWhilePlaying =
        UserPrefs.Get<bool>("playback.dimchrome", false);

    /// <summary>Silence threshold in dB, clamped.</summary>
    [ObservableProperty]
    private decimal? _silenceLevelDb =
        (decimal)SilenceRegions.ClampLevel(UserPrefs.Get<double>("silence.level", -70));

    /// <summary>Minimum silence length in seconds, clamped.</summary>
    [ObservableProperty]
    private decimal? _silenceMinSeconds =
        (decimal)SilenceRegions.ClampMinSeconds(UserPrefs.Get<double>("silence.minseconds", 2));

    /// <summary>Current multi-stem solo behaviour: 0 = Only, 1 = Also. Two
    /// modes, not a flag set: solo is the monitor's selection.</summary>
    [ObservableProperty]
    private int _soloBehaviourIndex =
        SoloRules.Parse(UserPrefs.Get<string>("mixer.solo", "only")) == SoloMode.Also ? 1 : 0;

    public ObservableCollection<string> CplChoices { get; } = new();

    // ====== Editorial shell: skeleton peer ======
    [ObservableProperty]
    private string _activeTab = "Preview";

    // ====== Tools nav (the former immersive Edit peer) ======
    [ObservableProperty]
    private string _toolsSection = "Proxies";

    // ====== Playlist ======
    public ObservableCollection<PlaylistItem> Playlist { get; } = new();
    public string PlaylistFormatWarning { get; private set; } = "";

    // ====== Playout: see PlayoutTransport.cs ======
    [ObservableProperty]
    private int _playoutIndex = -1;
    [ObservableProperty]
    private string _playoutStatus = "";

    [ObservableProperty]
    private string _skippedHeader = "Skipped checks";

    private string _runSource = "";
    private List<string> _cplPaths = new();
    private IReadOnlyList<string> _pictureMxfPaths = Array.Empty<string>();
    private IReadOnlyList<string> _vfSoundMxfs = Array.Empty<string>();
    private List<string> _vfOvFolders = new();

    [ObservableProperty]
    private string _vfLocateLabel = "Change OV…";

    private List<VfOvSource> _vfOvSources = new();

    /// <summary>The CPL the loaded render serves and the format it was made
    /// against (build-caches slice 1): keys for the render cache and the
    /// re-render-on-change contract.</summary>
    private int _renderedCplIndex = -1;
    private string _renderedAudioFormat = "";

    private IReadOnlyList<TimedTextTrack> _ttTracks = Array.Empty<TimedTextTrack>();

    /// <summary>
    /// Starting frame of each reel, one entry per reel; empty until a composition has been loaded.
    /// </summary>
    private long[] _reelStartFrames = Array.Empty<long>();

    /// <summary>Tracks the user added from a stand-alone file this session
    /// (slice 4).</summary>
    private readonly HashSet<TimedTextTrack> _sidecarTracks
        = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<TimedTextTrack, List<SidecarFile>> _sidecarSets
        = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Used until a composition supplies its own frame rate.
    /// </summary>
    private double _compositionFps = 24.0;

    // ====== Export proxy ======
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GenerateProxyLabel))]
    private string _proxySpinnerGlyph = "⠋";

    // ====== Validation - check selection ======
    private CheckSelectionModel _selection = new(Array.Empty<string>(), Array.Empty<string>(), CheckCategoryService.FindCategoryKey);

    // Proxy + export settings (the DCP host tab set).
    [ObservableProperty]
    private int _proxyAudioLayoutIndex = Math.Clamp(UserPrefs.Get("proxy.audioLayout", 1), 0, 2);
    // ====== Reference audio ======
    // Auto-analyze a channel's loudnorm the moment a clip lands in it: decode
    // up to 30 s in the background, cache forever (the manifest shape in
    // LoudnormCacheStore) so later selections never wait. Persisted per
    // machine; a dev-only env var turns it on without touching
    // UserPrefs (shell-smoke probes).
    [ObservableProperty]
    private bool _autoAnalyzeAudio =
        UserPrefs.Get<bool>("audio.autoAnalyze", false)
        || Environment.GetEnvironmentVariable("SELRERA_DEV_AUTOANALYZE") == "1";

    /// <summary>Loudness standard picker: "Auto" first, then every known
    /// standard as "Family: Name".</summary>
    public IReadOnlyList<string> LoudnessStandardNames { get; }
        = new[] { "Auto (by content kind)" }
            .Concat(LoudnessStandards.All.Select(x => x.Family + ": " + x.Name))
            .ToArray();

    [ObservableProperty]
    private int _loudnessStandardIndex =
        LoudnessIndexOf(UserPrefs.Get<string>("audio.loudnessStandard", "auto"));

    // ====== Monitor layout ======
    // Discrete = all six physical channels in a row; Arranged = the assigned
    // layout (Programme45AudioArranger.Programme45Monitor). Live-switchable
    // during playback (the mono+6 path is persistent); per-machine via
    // UserPrefs, never in the session save. Active only while packed program
    // PCM is decoded: the listen override retired; the
    // compositions-verb question survives as a seam (also in the PROGRAMME
    // context) rather than a dropdown.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AudioMonitorStatus), nameof(IsDiscreteActive))]
    private bool _monitorDiscrete = UserPrefs.Get("audio.monitorDiscrete", 0) == 1;

    [ObservableProperty]
    private string _proxyEncodeLine = "";

    /// <summary>Optional ffmpeg binary override: bare names resolve via PATH,
    /// absolute paths used as-is.</summary>
    public string ProxyFFmpegPath { get; set; } = "ffmpeg";

    /// <summary>Video encoder arguments for the proxy's H.264 video leg. The
    /// default is the VideoToolbox H.264 encoder with software fallback
    /// allowed.</summary>
    public string ProxyVideoEncoderArgs { get; set; }
        = "-c:v h264_videotoolbox -q:v 55 -allow_sw 1";

    // ====== Export step (one tab: export-proxy) ======
    [ObservableProperty]
    private string _exportOutputPath = "";
    [ObservableProperty]
    private string _exportWatermarkText = "CONFIDENTIAL SCREENER";
    [ObservableProperty]
    private bool _exportShowIdentity = true;
    [ObservableProperty]
    private bool _exportShowTimecode = true;
    [ObservableProperty]
    private bool _exportShowWatermark = true;
    [ObservableProperty]
    private bool _exportShowProvenance = true;
    /// <summary>
    /// Index into the export resolution choices; the default, 1, is the second entry.
    /// </summary>
    [ObservableProperty]
    private int _exportResIndex = 1;
    [ObservableProperty]
    private string _exportStatus = "";
    /// <summary>
    /// The two numbers are passed straight to DelayedVisibility as 300 and 650, the same pair used
    /// for _busyVis.
    /// </summary>
    private readonly DelayedVisibility _loadVis = new(300, 650);

    // ====== Filter control ======
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultsBadge))]
    private FindingFilterState _filterState = FindingFilterState.None;

    /// <summary>The panel's busy glyph.</summary>
    [ObservableProperty]
    private string _spinnerGlyph = "⠋";

    private readonly Dictionary<string, CheckItemRow> _rowByName
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by check name with ordinal comparison, as _rowByName and _liveWorst are.
    /// </summary>
    private readonly Dictionary<string, double> _liveTime
        = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FindingTone> _liveWorst
        = new(StringComparer.Ordinal);

    [ObservableProperty]
    private int _exportSlateSeconds = 3;
    [ObservableProperty]
    private string _exportSlateExtra = "";
    public IReadOnlyList<string> ExportOverlayPositions { get; }
        = SelreRa.Core.DCP.OverlayStyle.PositionNames;
    [ObservableProperty]
    private string _exportRecipient = "";
    [ObservableProperty]
    private string _exportVersion = "";
    [ObservableProperty]
    private bool _exportWriteManifest = UserPrefs.Get("export.manifest", true);
    [ObservableProperty]
    private bool _exportWriteNotes = UserPrefs.Get("export.notes", false);
    [ObservableProperty]
    private bool _exportWriteClean = UserPrefs.Get("export.clean", false);

    /// <summary>Selected preset; only the index is persisted (the same shape the
    /// WPF version uses). FPS applies automatically when a preset is chosen.</summary>
    [ObservableProperty]
    private int _exportPresetIndex = -1;
    private readonly Dictionary<string, double> _exportFpsByRecipe = new();

    public ObservableCollection<PackageTab> PackageTabs { get; } = new();
    public ObservableCollection<DcpFindingRow> PackageFindings { get; } = new();
    public ObservableCollection<SkippedRow> PackageSkipped { get; } = new();

    // ====== Review notes ======
    public ObservableCollection<ReviewNoteRow> ReviewNoteRows { get; } = new();

    [ObservableProperty]
    private string _reviewNotesSummary = "No review notes.";
    /// <summary>
    /// "Anyone" is always present as the first entry, and it matches the default value of
    /// _noteAuthorFilter.
    /// </summary>
    public ObservableCollection<string> NoteAuthorChoices { get; } = new() { "Anyone" };

    /// <summary>
    /// Both filters start on the first choice of their list, so those lists must never be empty.
    /// </summary>
    [ObservableProperty]
    private string _noteStatusFilter = NoteStatusChoices[0];
    [ObservableProperty]
    private string _noteSeverityFilter = NoteSeverityChoices[0];
    [ObservableProperty]
    private string _noteAuthorFilter = "Anyone";
    [ObservableProperty]
    private string _noteSearch = "";
    [ObservableProperty]
    private string _noteFilterLine = "";

    /// <summary>Every review for the open package, the unsaved one first:
    /// this list is what the panel rows are cut from.</summary>
    private readonly List<PackageReview> _unsaved = new();
    private readonly HashSet<string> _rpmCategoriesSeen
        = new(StringComparer.Ordinal);
    private readonly DelayedVisibility _busyVis = new(300, 650);

    public MainWindowViewModel()
    {
        // HasLog is refreshed on every log change, separately from RaiseReportState.
        LogBuffer.Changed += () => OnPropertyChanged(nameof(HasLog));
        InitExportStyles();
        ResetPillTips();

        // The check panel. Done at startup: the catalog is embedded, so this
        // costs nothing and the orphan sweep is not paid here.
        try
        {
            var asm = typeof(MainWindowViewModel).Assembly;
            // Must run before GetAllCategories and the other category lookups below. Both services
            // read their data from this assembly.
            CheckCategoryService.Initialize(asm);
            GuidanceService.Initialize(asm);
            foreach (var def in CheckCategoryService.GetAllCategories())
            {
                var tip = def.Tooltip ?? "";
                var slow = CheckCategoryService.GetSlowWarning(def.Key);
                if (!string.IsNullOrWhiteSpace(slow))
                {
                    // The slow warning is appended to the tooltip, after a blank line when a
                    // tooltip already exists; with no tooltip it stands on its own.
                    tip = tip.Length > 0 ? tip + "\n\nSLOW: " + slow : "SLOW: " + slow;
                }

                var toggle = new CategoryToggle(def.Key, def.Label, tip);
                // Any change to a toggle updates the enabled count and runs the idle monitor.
                toggle.PropertyChanged += (_, _) =>
                {
                    OnPropertyChanged(nameof(EnabledCountText));
                    RunMonitorIdle();
                };
                Categories.Add(toggle);
            }

            // Called only once every category toggle has been added. If any step in this block
            // throws, the steps after it are skipped and the catch reports the failure in Status.
            WireSelection();
            WatchPlaylistItemEdits();
            BuildCatalogRows();

            // These preferences persisted on the shared Maintenance flush
            // tick (same as tooltips). Default ON: an unanswered choice means
            // yes - the bundled guidance is the product's front door.
            ShowGuidance =
                UserPrefs.Get<bool>("guidance.on", true);
            CheckUpdatesOnStartup =
                UserPrefs.Get<bool>("updates.checkOnStartup", true);
            // Tooltips mode lives in the shared host library.
            ShowTooltips = SelreRa.Avalonia.Common.Interaction.TooltipSwitch.Enabled;
            Log("[log] session log: " + SessionLog.Path);
        }
        catch (Exception ex)
        {
            // Catching here keeps a failed catalog load from stopping construction. The window
            // still opens, with the message in Status and the full exception in the log.
            Status = "The check list could not be loaded: " + ex.Message
                + " See the log for details.";
            Log("[categories] load failed: " + ex);
        }
    }

    /// <summary>Drop-triage tests skip the active viewer's file load (there is
    /// no ViewerHost in a unit test) but still exercise the rest of the jump.</summary>
    internal bool SkipViewerJump { get; set; }
}
