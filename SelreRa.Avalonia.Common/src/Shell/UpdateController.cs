using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using SelreRa.Core.Updates;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The update flow for an Avalonia app: the state machine decides what is on offer,
/// the feed client fetches and checks the feed, the downloader fetches and verifies
/// the file, and the sheet draws whatever the flow last decided. A downloaded file is
/// opened or revealed with the system's <c>open</c> command.
/// </summary>
public sealed class UpdateController
{
    /// <summary>
    /// Delays the startup check so the sheet does not land on a window that is still laying out.
    /// </summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(4);

    public const string OnStartupKey = "updates.checkOnStartup";
    public const string SkippedKey = "updates.skippedVersion";

    public const string DevCheckVar = "SELRERA_DEV_UPDATE_CHECK";
    public const string DevKeyVar = "SELRERA_DEV_UPDATE_KEY";
    public const string DevLoopbackVar = "SELRERA_DEV_UPDATE_LOOPBACK";

    private readonly UpdateHostConfig _cfg;
    private readonly UpdateSource _source;
    private readonly UpdateFeedClient _feeds;
    private readonly UpdateDownloader _downloader;

    /// <summary>
    /// One client is shared by every controller and built on first use. Redirects are not followed
    /// automatically, and the client sets no overall timeout, so any limit is left to the callers.
    /// </summary>
    static readonly Lazy<HttpClient> Http = new(() => new HttpClient(
        new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan });

    private UpdateSheet? _sheet;
    private UpdateState _state = UpdateState.Idle;
    private UpdateFeed? _feed;
    private string _detail = "", _mismatchWhat = "fingerprint";
    private long _received, _free;
    private string? _filePath;
    private bool _startup, _already;

    public UpdateState State => _state;

    public bool CheckOnStartup
    {
        get => UserPrefs.Get(OnStartupKey, true);
        set => UserPrefs.Set(OnStartupKey, value);
    }

    private CancellationTokenSource? _download;

    public UpdateController(UpdateHostConfig cfg)
    {
        _cfg = cfg;
        // The dev hooks bind the feed, the signing key and the downloads to a dev
        // server. They exist for tests, which run an unpacked build, so a packaged
        // install ignores them all.
        var dev = !BuildVariant.IsPackaged;
        // Loopback downloads are allowed only in an unpacked build, and only when the variable is
        // exactly "1".
        _source = dev && Environment.GetEnvironmentVariable(DevLoopbackVar) == "1"
            ? cfg.Source with { AllowLoopbackDownloads = true }
            : cfg.Source;
        var key = dev ? Environment.GetEnvironmentVariable(DevKeyVar) : null;
        // A dev key is used only if it is exactly 64 characters. Anything else keeps the built-in
        // key.
        _feeds = new UpdateFeedClient(Http.Value,
            key is { Length: 64 } ? key : "ba72968583a25f80ab586485916c26dcd85747acd6937db17c0fbe905de98f8c",
            dev ? Environment.GetEnvironmentVariable("SELRERA_DEV_UPDATE_FEED") : null);
        _downloader = new UpdateDownloader(Http.Value, null);
    }

    /// <summary>Check once the window is open, and answer the dev copy of
    /// <c>agent_control.py update check</c> when it is asked for.</summary>
    public void Attach(Window main)
    {
        main.Opened += (_, _) =>
        {
            // Both checks are queued on the UI thread after the window has opened, so Owner() has
            // a window to return.
            DispatcherTimer.RunOnce(CheckAtStartup, StartupDelay);
            if (!BuildVariant.IsPackaged && Environment.GetEnvironmentVariable(DevCheckVar) == "1")
                DispatcherTimer.RunOnce(CheckForUpdates, TimeSpan.FromSeconds(2));
        };
    }

    /// <summary>
    /// True when a dev hook launched this build. The tests drive the app with hooks
    /// aimed at the dev server, and checking at startup on top of those would put
    /// the update sheet over the window partway through every test that owns one.
    /// The update hooks themselves do not count.
    /// </summary>
    public static bool StartedByDevHooks(System.Collections.Generic.IEnumerable<string> environmentKeys) =>
        environmentKeys.Any(k => k.StartsWith("SELRERA_DEV_", StringComparison.Ordinal)
            && k is not ("SELRERA_DEV_UPDATE_FEED" or DevCheckVar or DevKeyVar or DevLoopbackVar));

    // MARK: Start, refuse and skip

    /// <summary>The Help menu item and `agent_control.py update check`. From the same
    /// controller as the startup check, but the sheet is opened for the whole check.</summary>
    public async void CheckForUpdates()
    {
        // A check or download is already running. The sheet is just reshown with the current
        // state, not started again.
        if (_state.IsBusy())
        {
            Sheet().Show(_cfg.Owner());
            Render();
            return;
        }
        // An update is on disk waiting to be opened: checking again would delete it
        // and begin a download, against what Check for Updates… promises.
        if (_state == UpdateState.Ready
            && _filePath is { } reopen && File.Exists(reopen) && _feed is not null)
        {
            // Clearing _startup makes a newly built sheet use the manual title.
            _startup = false;
            Sheet().Show(_cfg.Owner());
            Render();
            return;
        }
        _startup = false;
        // This moves out of Idle before the sheet shows, so the first render already reads as
        // checking.
        Move(UpdateEvent.Check);
        Sheet().Show(_cfg.Owner());
        Render();
        await RunCheckAsync(false);
    }

    /// <summary>Checks once at launch and shows the sheet only when a newer build
    /// should be announced.</summary>
    public async void CheckAtStartup()
    {
        try
        {
            if (!CheckOnStartup) { _cfg.Log("[update] startup check off (Settings › Updates)"); return; }
            // Keys are non-generic objects, so they are turned into strings, and a null key
            // becomes an empty string.
            if (StartedByDevHooks(Environment.GetEnvironmentVariables().Keys.Cast<object>().Select(k => k?.ToString() ?? "")))
            { _cfg.Log("[update] startup check skipped: started by the dev hooks"); return; }
            // A manual check begun during the startup delay wins, and the startup check stays
            // silent.
            if (_state != UpdateState.Idle) return;
            var result = await _feeds.FetchAsync(_source);
            var verdict = UpdateCheck.Evaluate(_cfg.RunningVersion, result.Feed);
            var skipped = UserPrefs.Get(SkippedKey, "");
            var notify = UpdateCheck.ShouldNotifyAtStartup(CheckOnStartup, verdict, result.Feed?.Version, skipped);
            var why = notify ? _cfg.WhyNotNow() : null;
            _cfg.Log($"[update] startup: running {_cfg.RunningVersion}, feed {result.Feed?.Version ?? result.RefusedVersion ?? "none"} -> {verdict}{(result.Ok ? "" : $" ({result.Detail})")}{(skipped.Length > 0 ? $", skipped {skipped}" : "")}{(notify ? (why is null ? ", notifying" : $", held back: {why}") : ", silent")}");
            // A reason from WhyNotNow holds the announcement back entirely, not just the download.
            if (!notify || why is not null) return;

            _startup = true;
            _feed = result.Feed;
            // Both events are needed, because the flow reaches the newer-version state only
            // through the checking state.
            Move(UpdateEvent.Check);
            Move(UpdateEvent.FeedNewer);
            // An earlier verified copy of this version is reused rather than offered for download
            // again.
            if (UpdateDownloader.IsAlreadyDownloaded(_cfg.DownloadFolder, _feed!))
            {
                _already = true;
                _filePath = UpdateDownloader.FinalPath(_cfg.DownloadFolder, _feed!);
                Move(UpdateEvent.AlreadyDownloaded);
            }
            Sheet().Show(_cfg.Owner());
            Render();
        }
        catch (Exception ex) { _cfg.Log($"[update] startup check failed: {ex.Message}"); }
    }

    private async Task RunCheckAsync(bool startup)
    {
        var result = await _feeds.FetchAsync(_source);
        var verdict = UpdateCheck.Evaluate(_cfg.RunningVersion, result.Feed);
        _cfg.Log($"[update] running {_cfg.RunningVersion}, feed {result.Feed?.Version ?? result.RefusedVersion ?? "none"} -> {verdict}"
            + (result.Ok ? "" : $" ({result.Outcome}: {result.Detail})"));
        _detail = result.Detail;
        _feed = result.Feed;
        // Reset for each check, so an older "already downloaded" note does not carry over.
        _already = false;
        switch (result.Outcome)
        {
            case UpdateFeedOutcome.Ok:
                if (verdict == UpdateVerdict.UpdateAvailable)
                {
                    Move(UpdateEvent.FeedNewer);
                    if (UpdateDownloader.IsAlreadyDownloaded(_cfg.DownloadFolder, _feed!))
                    {
                        _already = true;
                        _filePath = UpdateDownloader.FinalPath(_cfg.DownloadFolder, _feed!);
                        Move(UpdateEvent.AlreadyDownloaded);
                    }
                }
                else if (verdict == UpdateVerdict.UpToDate) Move(UpdateEvent.FeedSame);
                else
                {
                    _detail = $"The version on the server could not be compared with {_cfg.RunningVersion}.";
                    Move(UpdateEvent.FeedOffline);
                }
                break;
            // The feed failed its checks. It gets its own notice, apart from a plain failure to
            // reach the server.
            case UpdateFeedOutcome.NotTrusted: Move(UpdateEvent.FeedNotTrusted); break;
            // "Not offered" is a notice of its own, not a message we could not test.
            case UpdateFeedOutcome.NotPublished: Move(UpdateEvent.FeedNotPublished); break;
            default: Move(UpdateEvent.FeedOffline); break;
        }
        Render();
    }

    // MARK: Download

    private async void StartDownload()
    {
        // Guards against a late click after the state has moved to one that offers no download.
        if (_feed is null || !_state.OffersDownload()) return;
        // Empty counts as allowed, just as null does.
        if (_cfg.WhyNotDownload() is { Length: > 0 } refusal)
        {
            // The host's refusal is shown as it stands.
            _detail = refusal;
            Move(UpdateEvent.DownloadRefused);
            _cfg.Log($"[update] download refused: {refusal}");
            Render();
            return;
        }
        // The feed's link must pass the source's rules for in-app download. Otherwise nothing is
        // fetched and the browser route remains.
        if (_source.InAppDownloadUrl(_feed) is null)
        {
            Move(UpdateEvent.LinkRefused);
            _cfg.Log($"[update] download link refused: {_feed.Url ?? "none"}");
            Render();
            return;
        }
        Move(UpdateEvent.StartDownload);
        Render();
        _cfg.Log($"[update] downloading {_feed.Version} ({UpdateText.MbText(_feed.Size ?? 0)}) to {_cfg.DownloadFolder}");

        _download = new CancellationTokenSource();
        // Progress runs its callback on the UI thread it was created on. Once every byte has
        // arrived, the sheet shows verification instead of a bar.
        var progress = new Progress<UpdateProgress>(p =>
        {
            _received = p.Received;
            if (p.Received >= p.Total && p.Total > 0) _sheet?.Verifying(p.Total);
            else _sheet?.Progress(p);
        });
        UpdateDownloadResult result;
        try
        {
            result = await _downloader.DownloadAsync(_feed, _source, _cfg.DownloadFolder, progress, _download.Token);
        }
        finally { _download.Dispose(); _download = null; }

        _received = result.Received;
        _free = result.FreeBytes;
        _detail = result.Detail;
        _filePath = result.Path;
        _cfg.Log($"[update] download {result.Outcome}: {result.Detail}{(result.Path is null ? "" : $" ({result.Path})")}");
        switch (result.Outcome)
        {
            case UpdateDownloadOutcome.Ready:
                _already = false;
                Move(UpdateEvent.Verified);
                break;
            case UpdateDownloadOutcome.AlreadyDownloaded:
                _already = true;
                Move(UpdateEvent.AlreadyDownloaded);
                break;
            case UpdateDownloadOutcome.Cancelled: Move(UpdateEvent.Cancel); break;
            case UpdateDownloadOutcome.NoRoom: Move(UpdateEvent.NoRoom); break;
            case UpdateDownloadOutcome.SizeMismatch: _mismatchWhat = "size"; Move(UpdateEvent.Mismatch); break;
            case UpdateDownloadOutcome.HashMismatch: _mismatchWhat = "fingerprint"; Move(UpdateEvent.Mismatch); break;
            case UpdateDownloadOutcome.CannotSave: Move(UpdateEvent.CannotSave); break;
            // A refused transport is reported as a transport failure, unlike a refusal by the
            // host.
            case UpdateDownloadOutcome.ConnectionLost: Move(UpdateEvent.ConnectionLost); break;
            case UpdateDownloadOutcome.Refused: Move(UpdateEvent.LinkRefused); break;
        }
        Render();

        // Downloaded and checked while the sheet is shut: say so on the status line.
        if (_state == UpdateState.Ready && _sheet is not null && !_sheet.IsOpen)
            _cfg.Status?.Invoke($"{_cfg.ProductName} {_feed.Version} is downloaded and checked: Check for Updates… to open it.");
    }

    // MARK: One place each sheet click goes

    private void OnAction(UpdateAction a)
    {
        switch (a)
        {
            case UpdateAction.Later:
            case UpdateAction.Close:
                _sheet?.Close();
                // Cancel aborted the check; keeping the state would grey next time's sheet.
                if (!_state.IsBusy() && _state != UpdateState.Ready) _state = UpdateState.Idle;
                break;
            case UpdateAction.SkipVersion:
                // Only startup announcements consult the skipped version. A manual check still
                // offers it.
                if (_feed is { } skipped) { UserPrefs.Set(SkippedKey, skipped.Version); _cfg.Log($"[update] skipping {skipped.Version}"); }
                _sheet?.Close();
                _state = UpdateState.Idle;
                break;
            case UpdateAction.Download:
                StartDownload();
                break;
            case UpdateAction.Cancel:
                _download?.Cancel();
                break;
            case UpdateAction.TryAgain:
                // Check failures retry the check. Any other state retries the download, which
                // StartDownload ignores unless a download is on offer.
                if (_state is UpdateState.Offline or UpdateState.FeedNotTrusted or UpdateState.FeedNotPublished)
                {
                    Move(UpdateEvent.TryAgain);
                    Render();
                    // This runs without awaiting. The UI state is already set, and RunCheckAsync
                    // renders when it finishes.
                    _ = RunCheckAsync(_startup);
                }
                else StartDownload();
                break;
            case UpdateAction.OpenDiskImage:
                // The file is checked again because it may have been moved or deleted since it was
                // verified.
                if (_state.CanOpenDiskImage() && _filePath is { } file && File.Exists(file))
                {
                    _cfg.Log($"[update] opening {file}");
                    Open(file);
                }
                break;
            case UpdateAction.ShowInFinder:
                if (_state.CanOpenDiskImage() && _filePath is { } shown && File.Exists(shown))
                    Open("-R", shown);
                break;
            case UpdateAction.DownloadInBrowser:
                var url = _source.BrowserDownloadUrl(_feed!);
                _cfg.Log($"[update] opening in the browser: {url}");
                Open(url!);
                break;
        }
    }

    private void Move(UpdateEvent e)
    {
        // An event the flow does not allow leaves the state as it was and is only logged.
        if (UpdateFlow.Next(_state, e) is { } next) _state = next;
        else _cfg.Log($"[update] move refused: {_state} + {e}");
    }

    private UpdateSheet Sheet()
    {
        // The open sheet is reused, so one flow never stacks two sheets. A closed one is replaced,
        // which picks up the current title.
        if (_sheet is { IsOpen: true }) return _sheet;
        var sheet = new UpdateSheet(_startup ? "Update Available" : "Check for Updates");
        sheet.Action += OnAction;
        sheet.CheckBoxChanged += on =>
        {
            CheckOnStartup = on;
            _cfg.Log($"[update] check at startup {(on ? "on" : "off")}");
        };
        _sheet = sheet;
        return sheet;
    }

    /// <summary>The common words around this build's own live numbers, drawn once
    /// so the sheet cannot draw one set of lines and the tests check another.</summary>
    private void Render()
    {
        // Nothing to draw into while the sheet is shut. The next Show calls Render again.
        if (_sheet is not { IsOpen: true }) return;
        var ctx = new UpdateContext
        {
            ProductName = _cfg.ProductName,
            RunningVersion = _cfg.RunningVersion,
            Feed = _feed,
            Startup = _startup,
            WhyNotNow = _state == UpdateState.DownloadRefused
                ? _detail
                : _state == UpdateState.Ready ? _cfg.WhyNotNow() : null,
            Received = _received,
            FreeBytes = _free,
            FilePath = _filePath,
            Detail = _detail,
            MismatchWhat = _mismatchWhat,
            AlreadyDownloaded = _already,
            FolderName = Path.GetFileName(_cfg.DownloadFolder.TrimEnd('/')) is { Length: > 0 } n ? n : "Downloads",
            ContactEmail = _cfg.ContactEmail,
        };
        // The checkbox state is re-read from preferences on every render.
        _sheet.Apply(UpdateText.Present(_state, ctx), CheckOnStartup);
    }

    private static void Open(params string[] args)
    {
        // Nothing is opened when there are no arguments or when the final argument, the path or
        // URL, is empty.
        if (args.Length == 0 || string.IsNullOrEmpty(args[^1])) return;
        // The arguments go to open as a list without a shell, so spaces in a path need no quoting.
        // A launch failure is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open", args) { UseShellExecute = false }); }
        catch { }
    }
}
