namespace SelreRa.Core.DCP;

/// <summary>Something an operator can try to do while a show is on air.</summary>
public enum DeckAction
{
    /// <summary>Going to the next or previous playlist item.</summary>
    PlaylistTransport,
    /// <summary>Going to the next or previous reel, or to an edit, of the open package.</summary>
    ViewerTransport,
    /// <summary>Stopping the show.</summary>
    StopPlaylist,
    /// <summary>Starting the show.</summary>
    StartShow,

    /// <summary>
    /// These settings and signals are refused while a show owns the deck.
    /// </summary>
    LoopMode,
    EngineMode,
    PlaybackSetting,
    TestSignal,
    ProducerMonitorOff,

    /// <summary>
    /// These change the open package or its validation, and are refused on air.
    /// </summary>
    CloseDcp,
    OpenPackage,
    ChangeComposition,
    LocateOv,
    LoadKdm,
    ReleaseKdm,
    RunValidation,

    ExportReview,
    ProxyLibraryChange,
    /// <summary>
    /// ProxyBatch and GenerateProxy are refused on air and also while any proxy work is running.
    /// </summary>
    ProxyBatch,
    GenerateProxy,
    UseAsPlaylist,
    CaptureConsole,

    /// <summary>
    /// These change the playlist and are refused on air.
    /// </summary>
    LoadPlaylist,
    ClearPlaylist,
    EditPlaylist,
    PlaylistEdit = EditPlaylist,
    ShowEdit = EditPlaylist,
    PlaylistLoad = LoadPlaylist,
    PlaylistControl = PlaylistTransport,
    CreateProxy = GenerateProxy,
    SelectProxy = ProxyLibraryChange,
    Validation = RunValidation,
    ViewerOpen = OpenPackage,
    NavigateLibrary = OpenPackage,
    OvPair = LocateOv,
    Export = ExportReview,
    Encode = ExportReview,
    ChangeSettings = PlaybackSetting,
}

/// <summary>
/// What is going on that a refusal has to take account of — kept apart from
/// whether a show is running, because <em>starting</em> one has to be refused
/// while an operation is in flight, and that refusal is not about a show.
/// </summary>
public readonly record struct DeckState(
    bool ShowOwnsDeck,
    bool BatchRunning = false,
    bool GeneratingProxy = false);
