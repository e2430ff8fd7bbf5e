using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Asdcp;
using SelreRa.Avalonia.Common;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;
using SelreRa.Core.Review;
using Avalonia.Threading;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>View-model and load/analyze/run commands for the DCP host.</summary>
public partial class MainWindowViewModel : ObservableObject {
    // Finding-row generation: a per-run serial, so a row's interaction
    // gate can tell it belongs to the CURRENT pass-card — a hold from a
    // re-run's discarded rows is dead, and its pointer-up must not commit.
    long _runSerial;
    /// <summary>
    /// Run id of the pass whose results currently stand; a row whose run id differs from this
    /// belongs to discarded rows.
    /// </summary>
    long _completedRunSerial;
    /// <summary>
    /// Run id the last export was made from; compared against the standing run id, it tells whether
    /// the export still matches the results shown.
    /// </summary>
    long _exportedRunSerial;
    bool _runByAgent;             // why the standing result was produced
    /// <summary>
    /// Captured alongside the standing run id, so the reason a result was produced travels with
    /// that result and not with a later, unfinished pass.
    /// </summary>
    bool _completedRunByAgent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatusSegments))]
    IReadOnlyList<StatusSegment>? _statusSegments;

    /// <summary>The status line as one string (copied, and for screen readers).</summary>
    string? _segmentsStatus;
    /// <summary>
    /// Set for the whole span of a check run; commands that must not overlap a run are expected to
    /// read it.
    /// </summary>
    [ObservableProperty] bool _isBusy;
    [ObservableProperty] bool _showLog;

    // The banner above the results. It says plainly that some checks were not
    // run, and which ones, so it is never a bare "Show details" toggle.
    [ObservableProperty] string? _skippedBanner;
    /// <summary>
    /// Whether the list of skipped checks is expanded under the banner; the banner text itself
    /// stays visible either way.
    /// </summary>
    [ObservableProperty] bool _showSkippedDetail;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SkippedBannerBg))]
    [NotifyPropertyChangedFor(nameof(SkippedBannerBorder))]
    [NotifyPropertyChangedFor(nameof(SkippedBannerAccent))]
    [NotifyPropertyChangedFor(nameof(SkippedBannerGlyph))]
    bool _skippedIsWarning;

    // R4: the last note about an interrupted or unusable earlier pass.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSkippedNote))] string? _skippedNote;

    // Delivered as computed by the BACKEND (the readiness dot, findings, and
    // check count agree on the same report). The UI styles them, renders the
    // breakdown, and never re-decides. Populated only once the
    // checks have run; text is shown as-is, colour is chosen over it.
    [ObservableProperty] bool _hasDelivery;
    /// <summary>
    /// Null until the checks have run; the UI shows it unchanged and only picks its colour.
    /// </summary>
    [ObservableProperty] string? _deliveryHeadline;
    [ObservableProperty] string? _conformanceLine;
    [ObservableProperty] string? _conformanceTip;

    // The sticky score lines under the tabs — $FindNote / $FindErr / $FindWarn /
    // $FindInfo from the brief, and the $FindSum / $FindNoSum trio.
    // These five properties MUST have exactly these names: the bindings in
    // MainWindow.axaml are part of the contract.
    [ObservableProperty] int _findNote;
    [ObservableProperty] int _findErr;
    [ObservableProperty] int _findWarn;
    [ObservableProperty] int _findInfo;
    [ObservableProperty] string? _findingsSummary;

    // The results verdict: a strip above the findings telling the user whether
    // this DCP is clean or carrying errors, which checks actually ran, whether
    // the result is still trustworthy — and, when it is not, WHY.
    // Mutually exclusive except Gate=Clean + StatusUnknown: a result
    // can be "incomplete" and still clean. Exactly one headline is non-empty;
    // formatting (pluralisation) lives in the core, never in XAML/Android.
    [ObservableProperty] bool _gateClean;
    /// <summary>
    /// Only one of the gate flags below is set at a time, except that the clean and incomplete
    /// flags may both be set.
    /// </summary>
    [ObservableProperty] bool _gateErrors;
    [ObservableProperty] bool _gateFailed;
    [ObservableProperty] bool _gateIncomplete;
    [ObservableProperty] bool _gateNotValidated;
    /// <summary>
    /// Exactly one headline is non-empty at a time; the view must not build its own wording from
    /// the flags.
    /// </summary>
    [ObservableProperty] string? _gateHeadline;
    // Backend-computed verdict rows (one per outcome) and the optional explanation.
    // The platform only maps names → brush and iterates.
    [ObservableProperty] bool _hasVerdict;
    /// <summary>
    /// Null when the backend returned no verdict rows; the brush is chosen by name, never by
    /// parsing this text.
    /// </summary>
    [ObservableProperty] string? _gateVerdict;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPartialNote))] string? _gatePartialNote;

    // The sticky summary's second line: what the severity filter is hiding
    // — findings the toggles currently keep off the list.
    [ObservableProperty] bool _hasSuppressed;
    /// <summary>
    /// Null or empty while nothing is hidden by the severity toggles; shown only alongside the
    /// suppressed flag.
    /// </summary>
    [ObservableProperty] string? _suppressedSummary;

    // The severity pills' click targets over the SUMMARY counts: the pill
    // carries the count, the message the wording the column alone couldn't. Note
    // is omitted while its toggle is off, so the tip matches the pill.
    [ObservableProperty] SummaryTip? _errPillTip;
    /// <summary>
    /// Each tip pairs a summary count with its wording; a null tip means that pill has nothing to
    /// describe.
    /// </summary>
    [ObservableProperty] SummaryTip? _warnPillTip;
    [ObservableProperty] SummaryTip? _infoPillTip;
    /// <summary>
    /// Stays null while the note toggle is off, so that no tip is offered for a pill that is
    /// hidden.
    /// </summary>
    [ObservableProperty] SummaryTip? _notePillTip;
    /// <summary>
    /// Shared by every pill tip, so the four tips all describe the click the same way.
    /// </summary>
    const string PillHint = "Click to show or hide them. Filters this panel only.";

    // The sticky readiness line, "Passed checks (N)", else exactly one
    // Backend::ResultsPassedLine() sentence. $ResPassedLine.
    [ObservableProperty] string? _resultsPassedLine;

    /// <summary>
    /// Lets a scroll to the first problem wait until the rows it targets actually exist, instead of
    /// scrolling a list that is still empty.
    /// </summary>
    bool _scrollToProblemPending;

    // Bytes taken by `.dcpview` and `.<package>.dcp-proxy/` folders that were
    // moved aside. Driven by the move itself; cleared on a DCP switch.
    long _proxyDebrisBytes;

    // ---------------------------------------------------------------- audio slots
    // What an analysed (or cached) sidecar contained, for the channel-role
    // resolver. Derived from the results — never from the sidecar on disk,
    // which holds only loudness numbers (the bat's Leq(5/23) lesson).
    [ObservableProperty] IReadOnlyList<DcpChannel>? _resolvedChannels;
    /// <summary>
    /// The sidecar file name the resolved channels came from; a different sidecar invalidates them.
    /// </summary>
    string? _channelsSource;       // "file.wav.t5sc"
    string? _openSoundKey;          // playlist item the slots are filed under; null = loose file

    // Whether the leftover-folder placement was already checked this
    // session, so the probe runs once (not per reveal).
    static bool _proxyMoveChecked;

    // --------------------------------------------------------------- KDM keys
    // Decryption keys prepared from the loaded KDM against this player's
    // device certificate. Present only when both KdmFilePath and CertStore
    // are also set; null otherwise.
    DeviceCertChain? _deviceCert;

    // Android permission state, read by KdmKeysView to show the right
    // first-load affordance and copy.
    [ObservableProperty] bool _deviceCertReady;

    // True once SyncVariantStatuses has run for this EncryptedVariant batch. Prevents a
    // second import from demoting the first to Unknown. Reset when the package changes.
    bool _kdmSessionRestored;

    // True while the user is told this file can't play on a real server card —
    // measured on Fuji C1000, not inferred from Rec.709 presence. Gates
    // the legacy Start without blocking Preview.

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPlaybackBlocked))]
    string? _playbackBlockedReason;

    /// <summary>
    /// Unlike the blocked reason, a warning informs the user but does not gate Start.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPlaybackWarning))]
    string? _playbackWarning;

    /// <summary>
    /// A single notice slot above the content; setting it replaces any notice already shown.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHeaderNotice))]
    string? _headerNotice;
    /// <summary>
    /// Distinguishes a block caused by the decryption key from one caused by the file itself, so
    /// clearing the key only lifts its own block.
    /// </summary>
    [ObservableProperty] bool _playbackBlockedByKdm;
    /// <summary>
    /// Non-observable twin of the flag above, read by the playback logic without raising change
    /// events.
    /// </summary>
    bool _playbackBlockedForKeys;

    // -------------------- playlist editing + background proxies --------------------

    // Selection is a plain field — the playback logic keeps reading it (unchanged
    // semantics); the *observable* change comes from writing SelectedPlaylistItem
    // in lockstep inside ApplyItem. From the stripboard (#…) so reordering and
    // selection changes keep the list highlight correct.
    [ObservableProperty] int _selectedCplIndex = -1;

    // Writing this property — from any source (ApplyItem, row click, drag drop,
    // batch-proxy restore) — selects and opens the matching item. Fires
    // OnSelectedPlaylistItemChanged partial below.
    [ObservableProperty] PlaylistItem? _selectedPlaylistItem;
    /// <summary>
    /// Set by any add, remove, reorder or option change; the export invariant below relies on it.
    /// </summary>
    [ObservableProperty] bool _playlistDirty;

    // Proxy-availability badges are debounced: selecting a different item must
    // not stall on a synchronous file probe.
    // The bad probe ran per selection, and a changed validation mode ordered
    // one full re-check of every item — synchronously, on item SELECTION.
    // That is the freeze: with 28 material checks at 1.95 s each, 54.7 s of
    // straight upstream CPU (BENCH A.0.2, Sampling.txt). The re-check itself
    // is now cheap (imported file table, WS-F) and runs as background work;
    // these tests pin the selection-never-blocks property in both directions.
    const int ProxyBadgeDebounceMs = 150;

    // Monotonic generation; only the latest probe may write the badge fields.
    int _proxyBadgeGen;

    // ------------------------ auto-proxy batch ------------------------

    [ObservableProperty] bool _isBatchRunning;
    /// <summary>
    /// Percent, 0 to 100, for the current batch only; reset when a new batch starts.
    /// </summary>
    [ObservableProperty] int _batchProgress;
    /// <summary>
    /// Text for the batch's current step; kept separate from the main status line.
    /// </summary>
    [ObservableProperty] string? _batchStatus;
    // The batch's own CTS; Cancel proxy cancels this, all else untouched.
    CancellationTokenSource? _batchCts;
    public const string ReadingNote = "Reading…";   // shown where a subtitle track fails to read

    // Only the splice touches these — probes and show-wide policy are
    // untouched. The row resolves its own blankness (#-2): a probe of the
    // item's own file, or an explicit item.Blank.
    const string PrefBlackSeconds = "playlist.blackSeconds";
    /// <summary>
    /// Preference keys for the splice lengths. Renaming one orphans the value already stored under
    /// the old key.
    /// </summary>
    const string PrefPatternSeconds = "playlist.patternSeconds";
    /// <summary>
    /// Stored as a key rather than an index, so reordering the pattern list does not change what an
    /// existing preference selects.
    /// </summary>
    const string PrefPatternKind = "playlist.patternKind";

    // ---------------------------- playout ----------------------------
    // UX-only here, not the player core. Surface 2 wires the status and
    // the lock so the headline never appears where the projectionist is not
    // looking, and simulates the run.

    [ObservableProperty] bool _isPlayingOut;

    // Map moves, file drops, and playlist edits blocked while playing.
    [ObservableProperty] bool _transportLocked;

    // Global settings
    [ObservableProperty] bool _loopShow;
    /// <summary>
    /// With standby on, playout never ends in the stopped state, so the held card and a stopped
    /// card cannot both be shown.
    /// </summary>
    [ObservableProperty] bool _playoutStandby;
    /// <summary>
    /// When on, the transport stops at an item boundary and the one-shot held flag below is raised.
    /// </summary>
    [ObservableProperty] bool _holdAfterItem;

    // A one-shot STOPPED — the transport went to stop at an item boundary,
    // because hold-after-item was on. Playout STOPPED itself is never this
    // as standby makes that unreachable, so the two cards can never
    // both show. Cleared by play, open another, and the next START.
    [ObservableProperty] bool _playoutHeld;

    // The window between PLAY and the image arriving, where the clock has
    // not honestly started. Surface 1 drew this; here it is the real span
    // rather than a simulated beat.
    [ObservableProperty] bool _showPreparing;
    /// <summary>
    /// Whether the producer monitor is switched on. It has effect only while the monitor is
    /// available.
    /// </summary>
    [ObservableProperty] bool _producerMonitorOn;
    /// <summary>
    /// Whether the player exposes a producer monitor at all; the on/off switch is meaningless while
    /// this is false.
    /// </summary>
    [ObservableProperty] bool _producerMonitorAvailable;

    /// <summary>Enter preview mode: decode and render only, never commit a clip.</summary>
    [ObservableProperty] bool _playoutPreviewOnly;

    /// <summary>The SMPTE bars + tone are swapped in via a direct player call (no
    /// playlist swap — the window keeps the current slots and SSR stays off), so
    /// the monitor and the playout system both see the same test pattern.</summary>
    [ObservableProperty] bool _testSignalOn;
    /// <summary>
    /// Playout is running at all, whether for a single item or a whole show.
    /// </summary>
    [ObservableProperty] bool _playoutActive;
    /// <summary>
    /// A show run as opposed to a single item; it decides whether show progress means anything.
    /// </summary>
    [ObservableProperty] bool _playoutShowActive;
    /// <summary>
    /// 0 to 1 across the current item.
    /// </summary>
    [ObservableProperty] double _playoutItemProgress;
    /// <summary>
    /// 0 to 1 across the whole show; stays unused while no show is active.
    /// </summary>
    [ObservableProperty] double _playoutShowProgress;

    // The screen drops into the KERNEL's placeholder within two frames of a
    // re-render fault, and a fault that lands BEFORE the image does
    // finishes the run outright — the player abandons it, no switch follows.
    // So the repeat cannot come with the next image: the band drops at once
    // and its blank countdown restarts there, and a following switch carries
    // the blank a normal change gets, for any card that runs black
    // (NEXTSPECS §7.4, per-card switch level through SceneSwitcher). The
    // card predicted from the preset's own pixels-vs-targets reading — the
    // same surface the UC-5 banner draws from. Recorded when the paint goes
    // in and lifted only when the player has let go: a swap beside an item
    // the run keeps on screen is refused (DEVPARTICULARS §14.1), so lifting
    // the band at that moment would only re-decode the fault item under the
    // screen's own timer.
    string? _playoutCompPath;
    /// <summary>
    /// Recorded when the band goes up and cleared only once the player lets go of the faulted item.
    /// Clearing it earlier would re-decode that item under the screen's own timer.
    /// </summary>
    string? _playoutCompUuid;

    // TLDR 2C: the source that faulted, until the run lets it go — so Choose
    // another file can say "the next source switched in" (a promise that goes
    // stale exactly when the player abandons that switch).
    string? _playoutCompFailPath;
    /// <summary>
    /// Kept alongside the fault path until the run releases that source, so messages about the next
    /// source stay truthful.
    /// </summary>
    string? _playoutCompFailUuid;

    /// <summary>Why the band went up (§16 diagnostic), until the run lets go.</summary>
    string? _playoutCompFailWhy;

    // ------------- swap-settle hold (seamless show change) -------------
    // The window has asked for a source list, the player has loaded it and
    // re-delivered the caught-up image, and the screen hears it a beat after
    // the image arrived. The swap is held until BOTH have arrived under the
    // SAME stop: the image first (upstream's Replay = initial RenderLast,
    // image AND shape — the only path that emits the console-guarded re-meta)
    // and then the timed-text re-meta, whose order and close varied with the
    // renderer thread. Showing the old source across the gap
    // is the tolerable state; the un-held version — new source's timing under
    // the old's picture — was the one that did single items, and a mute.
    HashSet<string>? _swapPending;

    // The pair is complete on the player's image edge but the screen may not
    // be done — a settle holds its first frame until the rendered run catches
    // up with the frame it committed, and the swap held here must not
    // reveal under that frame. True once the image has been held back.
    bool _swapWaitsForTt;
    /// <summary>
    /// Bumped for each swap hold, so a timeout belonging to an earlier swap cannot release a newer
    /// one.
    /// </summary>
    int _swapTicket;

    /// <summary>The bound: the image edge is signaled after proxy init (the
    /// window waits for it), so on every run it has long fired before the
    /// player Replays — this only ends the wait on a player that fails to
    /// pair. The render buffer drains inside it.</summary>
    const int SwapHoldMaxMs = 2000;

    /// <summary>
    /// Invariant: once exported, the playlist must never change.
    /// Any add, remove, reorder, or option change clears the DCP.
    /// </summary>
    [ObservableProperty] bool _canExport;
    /// <summary>
    /// What has changed since the last run, or null when nothing has.
    /// </summary>
    string? _sinceLastRun;

    /// <summary>Cancels the in-flight re-run (Run/Refresh). Cancel + cleanup, no
    /// state restore — see <see cref="Cancel"/>.</summary>
    CancellationTokenSource? _runCts;

    /// <summary>True only for cancels caused by a package switch while busy.</summary>
    bool _runSupersededByPackageChange;

    // --------------------------------------------------------------
    // VF / OV package-pairing contract
    // --------------------------------------------------------------

    string? _vfOvFolder;
    /// <summary>
    /// The VF playlist path and id, set together when a VF package is paired with its OV.
    /// </summary>
    string? _vfCplPath;
    /// <summary>
    /// The id is kept as well as the path, so a moved playlist can still be matched.
    /// </summary>
    string? _vfCplId;

    /// <summary>
    /// Short label for the paired OV in the header; null when no pairing is shown.
    /// </summary>
    [ObservableProperty] string? _vfOvChip;
    /// <summary>
    /// Confirm bar for the pairing; the flags below decide whether confirming is offered and how
    /// urgently the stripe is coloured.
    /// </summary>
    [ObservableProperty] bool _vfBarVisible;
    [ObservableProperty] string? _vfBarMessage;
    /// <summary>
    /// Enabled only when a candidate OV is known and can be confirmed.
    /// </summary>
    [ObservableProperty] bool _vfCanConfirm;
    /// <summary>
    /// Warning and error stripe flags; one of them is expected to be set at a time.
    /// </summary>
    [ObservableProperty] bool _vfStripeWarn;
    [ObservableProperty] bool _vfStripeErr;

    /// <summary>
    /// Settings key under which the list of OV folders is stored.
    /// </summary>
    internal const string OvLocationsKey = "ov.locations";
    /// <summary>
    /// Older key, still read so that OV locations saved before the list existed are not lost.
    /// </summary>
    internal const string OvLegacyLibraryKey = "ov.library";

    /// <summary>
    /// The leading control character makes this sentinel differ from any real path, so "not yet
    /// read" never looks like a stored location.
    /// </summary>
    const string OvUnset = "\x01unset";

    /// <summary>
    /// Set when a VF needs an OV that was not found; the tooltip explains which one.
    /// </summary>
    [ObservableProperty] bool _vfOvMissing;
    [ObservableProperty] string? _vfOvTooltip;

    // --------------------------------------------------------------
    // Agent wiring — Tier-1 silent display, main-thread marshalling
    // --------------------------------------------------------------

    // Timed-text warning stream: the reader can emit many; log the first N then count.
    string? _ttFolder;
    /// <summary>
    /// Generation of the timed-text read. Warnings from an older read are dropped rather than
    /// counted against the current folder.
    /// </summary>
    int _ttGen;
    /// <summary>
    /// Only the first 20 warnings are logged one by one; any beyond that are only counted.
    /// </summary>
    const int MaxLoggedTtWarnings = 20;

    // Proxy generation (Surface 2): for a LOD package the existing proxy plays
    // directly into the player (no regeneration); generating an SSR proxy keeps
    // preview disabled until a proxy actually exists.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPreview))]
    bool _directPreview;

    /// <summary>
    /// Toggling generation changes every label and enable state that depends on it, hence the long
    /// notify list.
    /// </summary>
    [ObservableProperty,
        NotifyPropertyChangedFor(nameof(CanGenerateProxy)),
        NotifyPropertyChangedFor(nameof(CanPlayProxy)),
        NotifyPropertyChangedFor(nameof(CanPreview)),
        NotifyPropertyChangedFor(nameof(GenerateProxyLabel)),
        NotifyPropertyChangedFor(nameof(ToolsJobActive)),
        NotifyPropertyChangedFor(nameof(ToolsJobLabel)),
        NotifyPropertyChangedFor(nameof(ToolsJobPercent))]
    bool _isGeneratingProxy;
    /// <summary>
    /// Cancels proxy generation only; the run, export and batch tokens are separate.
    /// </summary>
    CancellationTokenSource? _proxyCts;

    /// <summary><see cref="ProxyProgress"/> as a number, for XAML RelativePanel.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GenerateProxyLabel)),
        NotifyPropertyChangedFor(nameof(ToolsJobLabel)),
        NotifyPropertyChangedFor(nameof(ToolsJobPercent))]
    int _proxyProgress;
    /// <summary>
    /// Free text for the proxy step, separate from the main status line.
    /// </summary>
    [ObservableProperty] string? _proxyStatus;

    // -------------------------------------------------------------------
    // Audio (Surface 4)
    // -------------------------------------------------------------------

    // EBU R128 / PQ measurement. Null until analysed or restored from cache.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAudioAnalysis))]
    AudioAnalysis? _audioAnalysis;

    // ── Part 3 ── the running / cancel idiom (the track you already know).
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AudioAnalyzeLabel))]
    bool _isAnalyzingAudio;
    /// <summary>
    /// Percent 0 to 100; feeds the Analyze label, so progress shows on the button itself.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AudioAnalyzeLabel))]
    int _audioAnalysisProgress;
    /// <summary>
    /// Set while an analysis is queued but not yet started, so the view can show waiting rather
    /// than zero progress.
    /// </summary>
    [ObservableProperty] bool _audioAnalysisWaiting;
    /// <summary>
    /// Status text for the audio analysis, separate from the main status line.
    /// </summary>
    [ObservableProperty] string? _audioAnalysisStatus;

    // ── Part 4 ── the LOUDNESS card's own data, derived in the core.
    [ObservableProperty] bool _hasSound;
    /// <summary>
    /// LEQ(M) card texts and flags, all derived in the core; the view shows them without
    /// recomputing.
    /// </summary>
    [ObservableProperty] string? _leqMText;
    [ObservableProperty] string? _leqMTip;
    /// <summary>
    /// Pass, fail and info states for the LEQ(M) card; exactly one is expected to be set at a time.
    /// </summary>
    [ObservableProperty] bool _leqMPass;
    [ObservableProperty] bool _leqMFail;
    [ObservableProperty] bool _leqMInfo;
    /// <summary>
    /// Short label for the card's badge, derived alongside the pass, fail and info flags.
    /// </summary>
    [ObservableProperty] string? _leqMBadge;
    /// <summary>
    /// Main sentence of the card; the badge above is its short form.
    /// </summary>
    [ObservableProperty] string? _leqMHeadline;
    /// <summary>
    /// The difference from the target as text; shown only when the flag below is set.
    /// </summary>
    [ObservableProperty] string? _leqMDelta;
    /// <summary>
    /// False hides the delta line entirely, rather than showing an empty value.
    /// </summary>
    [ObservableProperty] bool _hasLeqMDelta;
    /// <summary>
    /// Reference line printed on the card, as the core supplies it.
    /// </summary>
    [ObservableProperty] string? _leqMCite;

    /// <summary>
    /// Pre-formatted metric strings, one per loudness measure; each is shown as-is.
    /// </summary>
    [ObservableProperty] string? _metricIntegrated;
    /// <summary>
    /// Loudness range as text, ready to display.
    /// </summary>
    [ObservableProperty] string? _metricLra;
    /// <summary>
    /// LEQ(M) as a bare number for the metrics table, apart from the card headline.
    /// </summary>
    [ObservableProperty] string? _metricLeqMValue;
    /// <summary>
    /// True peak as text; the units come from the core.
    /// </summary>
    [ObservableProperty] string? _metricTruePeak;
    /// <summary>
    /// Program loudness as text, ready to display.
    /// </summary>
    [ObservableProperty] string? _metricProgram;
    /// <summary>
    /// The largest short-term reading over the program.
    /// </summary>
    [ObservableProperty] string? _metricMaxShortTerm;
    /// <summary>
    /// The largest momentary reading over the program.
    /// </summary>
    [ObservableProperty] string? _metricMaxMomentary;
    /// <summary>
    /// The ten-minute LEQ(M) figure, kept apart from the whole-program value.
    /// </summary>
    [ObservableProperty] string? _metricLeqM10;
    /// <summary>
    /// Channel layout as text, shown beside the metrics.
    /// </summary>
    [ObservableProperty] string? _layoutText;

    // Channel-count gate for the .5.4 extension row.
    [ObservableProperty] bool _hasLoudnessExtension;

    // The exact sentence printed under the LEQ(M) heading when the rule needs
    // 5.1 or wider (dcp-checks design §7.1).
    [ObservableProperty] string? _loudnessExtensionNote;

    // Development-machine override: keep the Audio Check tile visible even if
    // the selected title is below 5.1, so the operator can still inspect the
    // extension. Never mutate LevelNote — the set keeps the cited value.
    bool _loudnessDevOverride;

    /// <summary>
    /// Channel count drives the monitor status and the discrete-monitor enable state; 0 means no
    /// sound is known.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AudioMonitorStatus)),
     NotifyPropertyChangedFor(nameof(ShowAudioMonitorStatus)),
     NotifyPropertyChangedFor(nameof(IsDiscreteActive)),
     NotifyPropertyChangedFor(nameof(CanMonitorDiscrete))]
    int _audioChannelCount;
    /// <summary>
    /// Cancels audio analysis alone; other jobs keep running.
    /// </summary>
    CancellationTokenSource? _audioCts;

    // Spinner for proxy generation
    DispatcherTimer? _proxySpinTimer;
    /// <summary>
    /// Frame index into the spinner glyphs; wraps within their count.
    /// </summary>
    int _proxySpinIndex;

    // Track whether the last proxy has audio (Surface 2 for Surface 5)
    string? _lastProxyPath;

    // Export defaults and DCP result
    EncodeRecipe? _exportRecipe;

    /// <summary>Export progress as a number, for XAML RelativePanel.</summary>
    [ObservableProperty,
        NotifyPropertyChangedFor(nameof(ToolsJobLabel)),
        NotifyPropertyChangedFor(nameof(ToolsJobPercent))]
    int _exportProgress;

    /// <summary>
    /// Starting or finishing an export must refresh CanRunExport, so a second export cannot start
    /// while one runs.
    /// </summary>
    [ObservableProperty,
        NotifyPropertyChangedFor(nameof(CanRunExport)),
        NotifyPropertyChangedFor(nameof(ToolsJobActive)),
    NotifyPropertyChangedFor(nameof(ToolsJobLabel)),
        NotifyPropertyChangedFor(nameof(ToolsJobPercent))]
    bool _isExporting;
    /// <summary>
    /// Export's own cancellation; the run, proxy and batch tokens stay untouched.
    /// </summary>
    CancellationTokenSource? _exportCts;

    // ================================================================
    // Audio analysis cache  (.5sc sidecar, Agent-020)
    // ================================================================

    // Bumped when the sidecar grows a field the cache must not elide (peak dump
    // + placement replay-log). v1 caches (no diag) re-analyse on open, once.
    const int AudioCacheVersion = 2;

    // ================================================================
    // Track metadata decode cache
    // ================================================================

    // Cache the full decode result (including ContentVersion).  Recomputing
    // from the XML on every package re-open is correct but adds I/O; the cache
    // is keyed on the XML path + last-write time.
    DcpMetadata? _lastMeta;
    /// <summary>
    /// Source key of the cached metadata; the cache counts as valid only while this key matches.
    /// </summary>
    string? _lastMetaSource;

    // Cache the fast report model for the Rows tab.  The filter toggles only
    // change execution status, not whether a given check/location exists.
    DcpCheckReport? _rowsReport;
    /// <summary>
    /// Counts per execution status for the cached rows report; rebuilt when the filter toggles
    /// change status.
    /// </summary>
    IReadOnlyDictionary<string, int>? _rowsExecCounts;

    // The last check report (fed to BuildVersionList for pass/fail status).
    DcpCheckReport? _lastReport;

    // A path we want the user to reveal after Export succeeds (null if the
    // user declined the Save As dialog or export failed).
    [ObservableProperty]
    string? _lastExportedPath;

    /// <summary>
    /// Result text of the last export, shown next to the reveal action.
    /// </summary>
    [ObservableProperty]
    string? _exportStatusMessage;

    /// <summary>
    /// True only after an export that succeeded.
    /// </summary>
    [ObservableProperty]
    bool _exportOk;

    /// <summary>
    /// Version of the detected external dependency; null until a check has finished.
    /// </summary>
    [ObservableProperty]
    string? _depVersion;

    /// <summary>
    /// True while the dependency check runs; it drives the preparing banner.
    /// </summary>
    [ObservableProperty]
    bool _isDepChecking;

    /// <summary>
    /// Set when the dependency is missing; null hides the message.
    /// </summary>
    [ObservableProperty]
    string? _depMissingMessage;

    // -------------------- package identity --------------------

    [ObservableProperty] string? _packageTitle;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PackageTitleTip))]
    IReadOnlyList<IsdcfNameSegment>? _packageTitleSegments; // the packing list's own title, split into ISDCF words
    /// <summary>
    /// When present, the long form changes the title weight and adds a tooltip line.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPackageFullTitle)), NotifyPropertyChangedFor(nameof(PackageTitleWeight))] string? _packageFullTitle; // the packing list's own title, long form (optional)
    /// <summary>
    /// Film title, with where it was read from and a tip explaining that.
    /// </summary>
    [ObservableProperty] string? _filmTitle;
    /// <summary>
    /// Which source supplied the film title, named for the tip.
    /// </summary>
    [ObservableProperty] string? _filmTitleSource;
    /// <summary>
    /// Tooltip text for the film title.
    /// </summary>
    [ObservableProperty] string? _filmTitleTip;
    /// <summary>
    /// One-line package figures for the card.
    /// </summary>
    [ObservableProperty] string? _packageStats;
    /// <summary>
    /// Type chip text for the package card.
    /// </summary>
    [ObservableProperty] string? _packageTypeChip; // open type in the card: DCP · encrypted · aux · reel count
    /// <summary>
    /// Encrypted packages are marked in the card.
    /// </summary>
    [ObservableProperty] bool _isEncrypted; // drives the 4px amber left accent

    // ------------------------------------------------------------------
    // Package/playlist loading cue (2nd layer). Shown while a load is
    // actually slow — the open or playlist-load is awaited off-thread, so the
    // existing "Opening…" line alone read as nothing for a 300 GB DCP. This
    // names WHAT is being loaded. Never uses the status line (which reads busy
    // spinning for build_voice_list etc.).
    // ------------------------------------------------------------------
    [ObservableProperty] string? _loadingText;
    /// <summary>
    /// Shown only after LoadingDelayMs, and then kept up for at least LoadingMinMs. For example, a
    /// load of 400 ms shows at 300 ms and hides at 950 ms, not at 400 ms.
    /// </summary>
    [ObservableProperty] bool _showLoading;
    /// <summary>
    /// Problem text and package name are set or cleared together; a problem is never shown without
    /// its reason.
    /// </summary>
    [ObservableProperty] string? _packageProblem;   // set ⇔ carries a reason string (ProblemMessageNeedsReason).
    /// <summary>
    /// Cleared with the problem, so a stale name never labels a new problem.
    /// </summary>
    [ObservableProperty] string? _packageProblemName; // Set together.

    /// <summary>
    /// Loads shorter than this never show the cue at all.
    /// </summary>
    const int LoadingDelayMs = 300;  // no flash under the window's ~350ms type anim
    /// <summary>
    /// Once shown, the cue stays at least this long, so it does not flicker.
    /// </summary>
    const int LoadingMinMs = 650;    // gated minimum once shown
    /// <summary>
    /// Each load takes a new ticket; a waiter whose ticket is stale must not show or hide the cue.
    /// </summary>
    int _loadTicket;                 // latest selection wins; older waiters stand down

    /// <summary>
    /// What the view binds for the loading cue, after the delay and minimum rules are applied.
    /// </summary>
    [ObservableProperty]
    bool _loadingVisible;

    // ------------------------------------------------------------------
    // Dependency preparing banner delay. Never uses the status line.
    // ------------------------------------------------------------------
    const int DepBannerDelayMs = 2000; // no flash fixing a bad / fast result
    /// <summary>
    /// Once the banner is shown, it stays at least this long.
    /// </summary>
    const int DepBannerMinMs = 700;    // gated minimum once shown
    /// <summary>
    /// A worker whose ticket is stale must not touch the banner.
    /// </summary>
    int _depBannerTicket;              // latest worker generation wins
    /// <summary>
    /// Guards against starting a second dependency check while one is running.
    /// </summary>
    bool _depCheckRunning;
    // When the banner became visible; null when hidden (SHOWN-shape clock).
    DateTime _depBannerShownAt;

    /// <summary>
    /// 0 to 1 across the current check run.
    /// </summary>
    [ObservableProperty]
    double _runProgress;

    /// <summary>
    /// True while a package open is in progress, apart from a check run.
    /// </summary>
    [ObservableProperty]
    bool _isOpening;

    /// <summary>
    /// The run's live status sentence; never used for the loading or dependency banners.
    /// </summary>
    [ObservableProperty]
    string? _chattyStatus;

    // The check the run is on right now, with the devil's cue folded in.
    [ObservableProperty]
    string? _activeCheckName;
    /// <summary>
    /// Advice shown beside the active check name; null when there is none.
    /// </summary>
    [ObservableProperty]
    string? _advisoryText;

    // Elapsed time, always presented at a time timer's calm cadence — never the
    // heart-rate seconds line. Empty outside a run.
    [ObservableProperty]
    string? _chattyElapsed;

    /// <summary>
    /// Drives the elapsed and active-check display; stopped outside a run.
    /// </summary>
    DispatcherTimer? _ticker;
    /// <summary>
    /// Measures the whole run, from its start to its finish.
    /// </summary>
    Stopwatch? _runWatch;

    // Elapsed across backgrounding: the gap while suspended is not work the machine
    // did, so it is counted separately and never folded into the shown time.
    Stopwatch? _activeWatch;
    /// <summary>
    /// The row currently marked as running, so its mark can be moved or cleared.
    /// </summary>
    CheckItemRow? _activeRow;
    /// <summary>
    /// Frame index into the run spinner's glyphs.
    /// </summary>
    int _spinIndex;

    // ---------------- unified run display model ----------------

    ProxyRunModel? _exportRunModel;     // export
    /// <summary>
    /// Ticker for the export model; stops once the model reports finished.
    /// </summary>
    DispatcherTimer? _exportRunTick;


    // Hide now returns to the UNRESOLVED tab-state colours, not a flat default.
    [ObservableProperty]
    ProxyRunSnapshot? _exportRun;

    /// <summary>
    /// Whether the export run panel is shown.
    /// </summary>
    [ObservableProperty]
    bool _showExportRun;

    /// <summary>
    /// Set when the export model returns Finish, so a late tick is not applied after the ticker
    /// stops.
    /// </summary>
    int _ermDone;           // model returned Finish; its ticker must stop
    [ObservableProperty]
    bool _exportOverlayBand;
    /// <summary>
    /// Whether the export adds a slate.
    /// </summary>
    [ObservableProperty]
    bool _exportSlate;
    [ObservableProperty]        // hide the DCP/mov toggle when overlay band is off
    bool _exportShowSubtitles;
    /// <summary>
    /// Selected subtitle track index for the export.
    /// </summary>
    [ObservableProperty]
    int _exportSubtitleIndex;

    // ---------------- Export preset ----------------
    // Selecting a preset fills the resolution / CPL type / aspect pickers
    // with the preset's values, via OnExportPresetIndexChanged.  The bool
    // guard exists because OnXXXIndexChanged also fires when *we* update
    // the pickers as a side-effect, which otherwise cascades back into a
    // second preset selection.
    bool _applyingExportPreset;
    /// <summary>
    /// The last preset that was applied, so a repeat selection can be told apart from a new one.
    /// </summary>
    int _lastPresetIndex;

    // ================================================================
    // Package tabs
    // ================================================================
    [ObservableProperty]
    bool _hasPackages;

    /// <summary>
    /// Shows the per-package view when a package tab is selected.
    /// </summary>
    [ObservableProperty]
    bool _isPackageView;

    /// <summary>
    /// Note shown at the top of the package view; null when there is none.
    /// </summary>
    [ObservableProperty]
    string? _packageViewNote;

    /// <summary>
    /// Whether the selected package has findings, and whether it has skipped checks, for its tab.
    /// </summary>
    [ObservableProperty]
    bool _packageHasFindings;

    /// <summary>
    /// Whether the selected package has skipped checks; the header below names them.
    /// </summary>
    [ObservableProperty]
    bool _packageHasSkipped;

    /// <summary>
    /// Header for the skipped list in the package view.
    /// </summary>
    [ObservableProperty]
    string? _packageSkippedHeader;

    /// <summary>
    /// Results per package, for the package tabs; null when none are loaded.
    /// </summary>
    IReadOnlyList<DcpPackageResult>? _packages;

    ProxyRunModel? _proxyRunModel;     // Tools → Create proxy, and every proxy refresh
    /// <summary>
    /// Ticker for the proxy model; it belongs to the Tools and refresh surface only.
    /// </summary>
    DispatcherTimer? _proxyRunTick;

    // ============================================================
    // Proxy run panels: one model per surface (Tools vs playlist batch).
    // Export has its own model above.
    // ============================================================
    [ObservableProperty]
    ProxyRunSnapshot? _proxyRun;

    /// <summary>
    /// Visibility and activity of the proxy run panel; the two surfaces below decide where it is
    /// drawn.
    /// </summary>
    [ObservableProperty]
    bool _showProxyRun;

    /// <summary>
    /// True while a proxy run is in progress on either surface.
    /// </summary>
    [ObservableProperty]
    bool _proxyRunActive;

    /// <summary>
    /// Tools surface: the Create proxy button and the refresh that follows a batch.
    /// </summary>
    [ObservableProperty]
    bool _showToolsProxyRun;   // Create proxy button, auto-refresh after batch

    /// <summary>
    /// Playlist surface: the per-row Create proxy only.
    /// </summary>
    [ObservableProperty]
    bool _showPlaylistProxyRun; // per-row Create proxy only

    /// <summary>
    /// Active state of the playlist surface, kept apart so the Tools panel is not lit by a row job.
    /// </summary>
    [ObservableProperty]
    bool _playlistProxyRunActive;
    /// <summary>
    /// Store for report templates, and the set loaded from it.
    /// </summary>
    ReportTemplateStore? _tplStore;
    ReportTemplateSet _tpls;

    // ==============================================================
    // Notes filter panel
    // ==============================================================
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoteFilterPanel))]
    bool _hasReviewNotes;

    // The man-away title picker's ask, the view's confirm, and the pick with
    // its cancel — null for every LOCAL pick and on desktop, where the review
    // page of the open dialog is the ask.
    internal Func<string, string, CancellationToken, Task<bool?>>? ChooseReviewForTitle;
    /// <summary>
    /// The review the title picker chose; null until a pick is made.
    /// </summary>
    ReviewLookup? _titleChoice;
    /// <summary>
    /// Cancels a title pick still waiting on an answer.
    /// </summary>
    CancellationTokenSource? _titleChoiceCts;

    // The two "alien" picker entries — no KDM thumbprint can spell either.
    const string AnyAuthor = "Anyone";
    /// <summary>
    /// Picker entries no thumbprint can match, so they never collide with a real author.
    /// </summary>
    const string AgentAuthors = "Agents";

    // THE UNCERTAINTY FILTER, shipped to the switch's "no" position: a
    // freshly opened package shows every note, because a note whose overlap is
    // only uncertain — the clock is wrong on either side — is a NOTE (2.210),
    // and hiding it on open was a quiet day over a disagreement nobody has
    // counted. The switch exists to move it, and on Maintainer's media the
    // picker moving it is the more important half of the feature: it is the
    // only way an uncertain overlap on his disc becomes a WARNING. False hides
    // a note that is provably not on screen; it never hides a wrong one.
    [ObservableProperty] bool _noteAssignedToMe;
    /// <summary>
    /// Shows the filter panel; it is drawn only while notes exist.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoteFilterPanel))] bool _showNoteFilters;

    /// <summary>
    /// A filter summary line is shown under the panel only while a filter is active.
    /// </summary>
    [ObservableProperty] bool _hasNoteFilterLine;
    /// <summary>
    /// Set when filters leave no notes, so the view can say so instead of showing an empty list.
    /// </summary>
    [ObservableProperty] bool _noNotesMatch;
    /// <summary>
    /// Guards against re-entry while the note choices are rebuilt from their own change events.
    /// </summary>
    bool _refreshingNoteChoices;

    // An unwritable review file, with the declared retry/dismiss pair. The
    // read path's banner shape, so it is legible at the network-drive size
    // and legible once put away.
    string? _reviewSaveError;
    /// <summary>
    /// The banner text for a review file that could not be read.
    /// </summary>
    [ObservableProperty] string? _readProblemText;
    /// <summary>
    /// Holds the problem the user dismissed; a different problem text makes the banner show again.
    /// </summary>
    string? _dismissedReadProblem; // a different problem, or a new one, shows itself again

    // Your reviewing name. No prompt in v1 (DEVLOG): the display name of the
    // resolved KDM certificate, else optional external config, else "Unknown".
    SelreRa.Avalonia.Common.ReviewingPerson _person;

    // The prepared-by credit as it will be written — wherever the
    // value came from. Null once a save has failed, so that decline is not
    // merely "declined again".
    [ObservableProperty] string? _signOffText;
    /// <summary>
    /// Whether a sign-off credit is set.
    /// </summary>
    [ObservableProperty] bool _hasSignOff;
    /// <summary>
    /// Whether the user changed the sign-off text.
    /// </summary>
    [ObservableProperty] bool _signOffEdited;
    /// <summary>
    /// Tooltip saying where the sign-off value came from.
    /// </summary>
    [ObservableProperty] string? _signOffTip;

    // The open package's notes and the store they round-trip through.
    PackageReview? _review;
    /// <summary>
    /// Store the open package's notes are saved to; replaced when the package changes.
    /// </summary>
    ReviewStore? _reviewStore;

    // THIS disc's own words on itself: set while the open holds
    // notes nobody has reviewed — the worksheet's reading — and announced
    // once, because it sells a designed judgement: every note loads
    // reviewed-as-matching, so the ordinary package announces the same way.
    [ObservableProperty] string? _reviewedVerdictText;
    /// <summary>
    /// Whether the reviewed verdict is shown, with its tip.
    /// </summary>
    [ObservableProperty] bool _hasReviewedVerdict;
    /// <summary>
    /// Tooltip explaining the reviewed verdict.
    /// </summary>
    [ObservableProperty] string? _reviewedVerdictTip;

    // The orphan concession's running tally: set at open to goodbye
    // to every note that no longer has a home, read off what was dropped;
    // a save that drops more folds them in.
    [ObservableProperty] string? _reviewOrphansText;

    // ------------------------------------------------------------------------
    // Green Run (#-1): this pass's own check list, from the engine's per-check
    // events. Local to the host, never static, never persisted — close/reopen
    // rebuilds it against the device-certificate report. The marker evidence is
    // unambiguous in the source: the list appears only while a pass is ACTIVE
    // (fire today; the hold-back run when held-back checks land for real).
    // ------------------------------------------------------------------------
    RunProgressModel? _runProgressModel;

    /// <summary>
    /// Shows the run monitor; it is shown only while a pass is active.
    /// </summary>
    [ObservableProperty]
    bool _showRunMonitor;

    [ObservableProperty] // the monitor list: pass-card ids from SEGW
    RunMonitorSnapshot? _runMonitor;

    [ObservableProperty] // wrench ticks for CHECKS executed
    string? _runBadge;
    /// <summary>
    /// Each busy span takes a ticket, so a finish from an older span cannot clear a newer one.
    /// </summary>
    int _busyTicket;

    // ------------------------------------------------------------------------
    // The running-states strip (UI-SPEC §4.5.5): the one place every
    // run's live face is drawn. Its VISIBILITY uses the model's 120ms hysteresis
    // THROUGH the status surface (BusyStripPolicy, 2.3) — a short run reaches
    // the Rows tab at the same instant as ever, a long one reaches InLine so a
    // click crossing the boundary reads the ticker's timebase. Active while
    // shown, terminal while not — the lesson §4.5.3 is enforced by this
    // one property, not by per-site care (and E recomputes it as a function).
    // ------------------------------------------------------------------------
    [ObservableProperty]
    bool _busyStripVisible;

    // When a run last FINISHED — drives "Last run: …" on the CHECKS button.
    TimeSpan? _lastRunTook;
}
