using SelreRa.Core.DCP;
using SelreRa.Core.Playback;
using SelreRa.Core.Review;

namespace SelreRa.Agent;

/// <summary>
/// The SelreRa.App-side seam behind the bridged audio analysis.
/// </summary>
public interface IAppAudio
{
    /// <summary>The most recent audio analysis, or idle.</summary>
    AppAudioState Current();

    /// <summary>
    /// Runs the audio analysis on one composition of a package, waiting at most
    /// <paramref name="wait"/> for its outcome.
    /// </summary>
    Task<AppAudioState> AnalyzeAsync(string packagePath, int cplIndex, TimeSpan wait,
        Func<AgentRefusal?>? recheck, CancellationToken ct);
}

/// <summary>
/// The SelreRa.App-side seam behind the bridged validation run. <paramref name="recheck"/>
/// re-runs the caller's policy checks before the run starts.
/// </summary>
public interface IAppValidationRunner
{
    /// <summary>Starts a validation of <paramref name="request"/>, reporting progress as it goes.</summary>
    Task<AppRunStarted> StartAsync(ValidationRequest request, Action<double, string> progress,
        Func<AgentRefusal?>? recheck, CancellationToken ct);
}

/// <summary>
/// The SelreRa.App-side seam behind the review room endpoints. Every review
/// mutation goes through the SAME ReviewSession.ApplyRecorded -> review.json path the UI
/// commands use, so a bridge write is byte-identical to a UI one, can never stomp a concurrent
/// UI write, and needs no restart. The implementation runs on the UI thread.
/// <paramref name="recheck"/> is the same rule <see cref="IAppValidationRunner"/>
/// uses: callers capture their policy checks before scheduling and re-run them on the UI thread
/// inside this method (the authorization may have expired in the queue).
/// </summary>
public interface IAppReview
{
    /// <summary>Sets the reviewer's verdict with its reason and writes it through immediately.
    /// Throws <see cref="ArgumentException"/> on a package that is not loaded.</summary>
    Task SetVerdictAsync(string packageKey, ReviewerDisposition verdict, VerdictReason reason,
        string? text, string by, Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>Ticks or unticks one checklist item, writes through immediately. Throws
    /// <see cref="ArgumentException"/> on a package that is not loaded.</summary>
    Task SetChecklistAsync(string packageKey, string item, bool reviewed, string by,
        Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>Appends a review note and writes through immediately; returns the new note's id.
    /// Throws <see cref="ArgumentException"/> on an unknown package.</summary>
    Task<string> AddNoteAsync(string packageKey, long frame, NoteCategory category, NoteSeverity severity,
        string text, string by, Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>Moves a note to another ladder status. Throws <see cref="ArgumentException"/> on an
    /// unknown package, an unknown note id, or an illegal move.</summary>
    Task SetNoteStatusAsync(string packageKey, string noteId, NoteStatus status, string by,
        Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>Records the reviewer's own judgement on one validation finding. This is a
    /// PARALLEL record — the original finding is never altered. Throws
    /// <see cref="ArgumentException"/> when the finding cannot be judged or the package is
    /// not validated/loaded here.</summary>
    Task SetJudgementAsync(string packageKey, DcpCheckResult finding, FindingStatus status,
        string? reason, string by, Func<AgentRefusal?>? recheck, CancellationToken ct);
}

/// <summary>
/// The SelreRa.App-side seam behind the bridged playlist tools. Every method goes
/// through the SAME room paths the UI commands use, so a bridged edit is what the
/// person's own edit produces, never a second file or a second format.
/// <paramref name="recheck"/> re-runs the caller's policy checks on the UI thread (the same
/// rule <see cref="IAppValidationRunner"/> uses: the client may have disconnected while the
/// work waited in the dispatcher queue, and the lock state may have changed).
/// Refusals the person needs to read throw <see cref="AgentRefusalException"/>; precondition
/// failures throw <see cref="ArgumentException"/>.
/// </summary>
public interface IAppPlaylist
{
    /// <summary>
    /// Full-list snapshot to publish for polling: clients diff PlaylistVersion and fetch the
    /// items only when it changes.
    /// </summary>
    AppPlaylistState Current();

    /// <summary>
    /// Resolves <paramref name="request"/> exactly as the room's add command would,
    /// appends it, and live-refreshes the playlist. Throws <see cref="AgentRefusalException"/>
    /// for a playlist that is in use and <see cref="ArgumentException"/> for an unsafe path,
    /// an impossible combination, or a custom pattern that fails validation.
    /// </summary>
    Task<AppPlaylistItem> AddAsync(PlaylistAddRequest request, TimeSpan wait,
        Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>
    /// Patches the item at <see cref="PlaylistUpdateRequest.Index"/> through the same room path
    /// as the person's own edit. Refusals throw <see cref="AgentRefusalException"/>.
    /// </summary>
    Task<AppPlaylistItem> UpdateAsync(PlaylistUpdateRequest request, TimeSpan wait,
        Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>Moves one item.</summary>
    AppPlaylistState Move(int from, int to, Func<AgentRefusal?>? recheck);

    /// <summary>Removes one item.</summary>
    AppPlaylistState Remove(int index, Func<AgentRefusal?>? recheck);

    /// <summary>
    /// Sets the supplied playlist options; omitted ones stay as they are.
    /// </summary>
    AppPlaylistState SetOptions(bool? loopShow, bool? holdEachItem, Func<AgentRefusal?>? recheck);

    /// <summary>
    /// Bridge playlist-save uses this snapshot: the serialized playlist (no disk write here —
    /// the caller's recheck runs between this and MarkSaved), the version it reflects, and how
    /// many items.
    /// </summary>
    (string Json, long Version, int ItemCount) Serialize();

    /// <summary>Stamps the playlist as saved to <paramref name="path"/> at <paramref name="version"/>.</summary>
    void MarkSaved(string path, long version);

    /// <summary>
    /// Bridge playlist-load uses this: replaces the list with the playlist.json at
    /// <paramref name="path"/>.
    /// </summary>
    AppPlaylistState Load(string path, Func<AgentRefusal?>? recheck);

    /// <summary>Runs the room's current preflight scope.</summary>
    Task<AppPreflight> PreflightAsync(bool useProxies, CancellationToken ct);

    /// <summary>
    /// Published state of the CURRENT show (GET /app/show/state).
    /// </summary>
    AppShowState Show();
}

/// <summary>
/// Settings seam for the bridged tools. Both settings use the same room path as the mouse path.
/// </summary>
public interface IAppSettings
{
    /// <summary>Current settings, narrowed to the bridgeable values.</summary>
    AppSettingsState Settings();

    /// <summary>Applies only the supplied settings.</summary>
    Task<AppSettingsState> SetAsync(string? loudnessId, int? bufferFrames,
        Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>The bridged support bundle; same as the menu command.</summary>
    Task<string> SupportZipAsync(string? path, CancellationToken ct);

    /// <summary>The burn-in export state and its result.</summary>
    AppExportState Export();

    /// <summary>
    /// Runs the burn-in export through the SAME command the Export tab's button fires, to its own
    /// <paramref name="outputPath"/>, waiting at most <paramref name="wait"/> for its outcome.
    /// </summary>
    Task<AppExportState> ExportBurnInAsync(string outputPath, TimeSpan wait,
        Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>Bridgeable VF state.</summary>
    AppVfState Vf();

    /// <summary>
    /// Pairs <paramref name="folder"/> with the current show — a pairing that is not an
    /// unambiguous fit stays unpaired without <paramref name="confirm"/>.
    /// </summary>
    Task<AppVfState> PairOvAsync(string folder, bool confirm, Func<AgentRefusal?>? recheck, CancellationToken ct);
}

/// <summary>
/// Proxy library and playback-key inventory for the bridge. Each returns the same sanitized state
/// the room's buttons do.
/// </summary>
public interface IAppTools
{
    /// <summary>Listing of the available proxies.</summary>
    AppProxyList Proxies();

    /// <summary>The most recent proxy job, or idle.</summary>
    AppProxyRun ProxyRun();

    /// <summary>
    /// Starts proxy creation by the SAME command the room's Create button fires. Waits at most
    /// <paramref name="wait"/> for the job's outcome; a still-running job comes back in the
    /// returned state for the caller to poll.
    /// </summary>
    Task<AppProxyRun> CreateProxyAsync(string packagePath, int cplIndex, TimeSpan wait,
        Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>
    /// Activates one listed proxy file by name through the same path as the room's per-file button.
    /// </summary>
    Task<AppProxyList> ActivateProxyAsync(string fileName, Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>Playback-key summary and any auto-load message.</summary>
    AppKdmState Kdm();

    /// <summary>
    /// Reads and decrypts one KDM file and commits it. Refusals the reader must read surface as
    /// <see cref="AgentRefusalException"/>.
    /// </summary>
    Task<AppKdmState> LoadKdmAsync(string path, Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>PEM of the current device certificate.</summary>
    string DeviceCertificatePem();
}

/// <summary>
/// Resolution of a request's kind to the room's own add path.
/// </summary>
public enum PlaylistAddKind { Dcp, Black, Pattern }
