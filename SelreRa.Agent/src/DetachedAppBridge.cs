using SelreRa.Core.DCP;

namespace SelreRa.Agent;

/// <summary>
/// The bridge when no desktop app is running in this process.
///
/// This is the normal case for every caller of SelreRa.Agent other than the
/// desktop app's own clients (CLI, MCP, and their tests): each of them is a
/// separate process, so it starts with no app and nothing on screen. Snapshot
/// answers exactly what the app layer would have seen before anything was
/// loaded, and the unattached operations refuse by writing nothing — the same
/// answer the app layer gives while its window is still constructing, so a
/// caller cannot tell "no app yet" from "app present and idle".
/// </summary>
public sealed class DetachedAppBridge : IAppBridge
{
    public DetachedAppBridge(string? appVersion = null)
    {
        // An explicit version takes precedence. Otherwise the assembly version is used, and
        // "0.0.0" when the assembly carries none, so the value is never null.
        AppVersion = appVersion ?? typeof(DetachedAppBridge).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    public bool IsAttached => false;

    public string AppVersion { get; }

    public AppSnapshot Snapshot()
    {
        return new AppSnapshot("detached", null, false);
    }

    public DeckState DeckState()
    {
        // The default deck state stands for an empty deck with nothing reading and nothing on air,
        // which is what an idle app would report.
        return default;
    }
}
