using SelreRa.Core.Imaging;

namespace SelreRa.Agent;

/// <summary>
/// The SelreRa.App-side seam behind the Viewer tools: the same open, transport, grab, health and
/// save paths the Viewer's own controls use. <paramref name="recheck"/> re-runs the caller's policy
/// checks on the UI thread before anything changes.
/// </summary>
public interface IAppViewer
{
    /// <summary>The Viewer now.</summary>
    AppViewerState Current();

    /// <summary>Opens a package's composition in the Viewer and waits until its picture is ready.</summary>
    Task<AppViewerState> OpenAsync(string packagePath, int cplIndex, Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>Runs one transport command and returns the Viewer after it.</summary>
    Task<AppViewerState> TransportAsync(ViewerCommand command, Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>The picture on screen as a JPEG no wider than <paramref name="maxWidth"/>.</summary>
    Task<AppFrame> GrabAsync(int maxWidth, CancellationToken ct);

    /// <summary>Playback health over the last <paramref name="windowSeconds"/>.</summary>
    AppPlaybackHealth Health(double windowSeconds);

    /// <summary>Help › Test Playback, measured and judged.</summary>
    Task<AppPlaybackHealth> TestPlaybackAsync(Func<AgentRefusal?>? recheck, CancellationToken ct);

    /// <summary>Saves the frame shown as the Viewer's own Save button does.</summary>
    Task<FrameSaveOutcome> SaveFrameAsync(FrameSaveRequest request, CancellationToken ct);
}

/// <summary>
/// One encoded picture: the JPEG, its size, the size of the source it was scaled from, and the
/// frame and timecode it shows.
/// </summary>
public sealed record AppFrame(
    byte[] Jpeg, int Width, int Height, int SourceWidth, int SourceHeight, long Frame, string? Timecode);

/// <summary>
/// How playback is going as the app judges it: the measured figures over the window, and the
/// app's verdict with its causes and advice.
/// </summary>
public sealed record AppPlaybackHealth(
    string Engine,
    bool Playing,
    double WindowSeconds,
    double? ShownFps,
    double TargetFps,
    int Late,
    double? LongestGapMs,
    int? BufferMin,
    int? BufferDepth,
    int Dry,
    double? ReadAvgMs,
    double? ReadMaxMs,
    double? DecodeCapacityFps,
    string Kind,
    string Headline,
    IReadOnlyList<string> Causes,
    IReadOnlyList<string> Advice,
    bool TestPlayback = false);
