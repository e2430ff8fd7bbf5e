using System.Collections.Generic;

namespace SelreRa.Core.Updates;

/// <summary>
/// The update flow as data, so it can be read off in the tests without
/// running a download: a button that is enabled in a state that cannot back
/// it has to fail a test, not a person.
/// </summary>
public static class UpdateFlow
{
    /// <summary>One step of the flow: the state an event leads to, or null
    /// when the event does not apply in that state.</summary>
    public static UpdateState? Next(UpdateState from, UpdateEvent e)
    {
        // Check is handled before the table, so it restarts from any idle state, but never while a
        // check, download or verification is running.
        if (e == UpdateEvent.Check)
            return from is UpdateState.Checking or UpdateState.Downloading or UpdateState.Verifying
                ? null : UpdateState.Checking;

        // A pair not listed below returns null, which tests read as "this action is not offered
        // here".
        switch (from, e)
        {
            // Results of a check
            case (UpdateState.Checking, UpdateEvent.FeedNewer): return UpdateState.UpdateAvailable;
            case (UpdateState.Checking, UpdateEvent.FeedSame): return UpdateState.UpToDate;
            case (UpdateState.Checking, UpdateEvent.FeedOffline): return UpdateState.Offline;
            case (UpdateState.Checking, UpdateEvent.FeedNotTrusted): return UpdateState.FeedNotTrusted;
            case (UpdateState.Checking, UpdateEvent.FeedNotPublished):
                return UpdateState.FeedNotPublished;
            case (UpdateState.Checking, UpdateEvent.AlreadyDownloaded):
                return UpdateState.Ready;

            // Start
            case (UpdateState.UpdateAvailable or UpdateState.DownloadRefused or UpdateState.Cancelled,
                  UpdateEvent.StartDownload):
                return UpdateState.Downloading;
            // UpdateAvailable, DownloadRefused and Cancelled are the states OffersDownload also
            // lists as able to start a download.
            case (UpdateState.UpdateAvailable or UpdateState.DownloadRefused or UpdateState.Cancelled,
                  UpdateEvent.DownloadRefused):
                // A version that would not download is reported, not dead-ended.
                return UpdateState.DownloadRefused;
            case (UpdateState.UpdateAvailable or UpdateState.DownloadRefused or UpdateState.Cancelled,
                  UpdateEvent.LinkRefused):
                return UpdateState.LinkRefused;
            case (UpdateState.UpdateAvailable or UpdateState.DownloadRefused or UpdateState.Cancelled,
                  UpdateEvent.AlreadyDownloaded):
                return UpdateState.Ready;

            case (UpdateState.Downloading, UpdateEvent.AllBytesIn):
                return UpdateState.Verifying;
            case (UpdateState.Downloading, UpdateEvent.Cancel):
                return UpdateState.Cancelled;
            case (UpdateState.Downloading, UpdateEvent.ConnectionLost):
                return UpdateState.FailedConnection;
            case (UpdateState.Downloading, UpdateEvent.NoRoom):
                return UpdateState.FailedNoRoom;
            case (UpdateState.Downloading, UpdateEvent.CannotSave):
                return UpdateState.FailedCannotSave;
            case (UpdateState.Downloading, UpdateEvent.LinkRefused):
                return UpdateState.LinkRefused;
            // A download can finish without going through Verifying, either when the file is
            // already on disk or when it is verified in flight.
            case (UpdateState.Downloading, UpdateEvent.AlreadyDownloaded):
                return UpdateState.Ready;
            case (UpdateState.Downloading, UpdateEvent.Verified):
                return UpdateState.Ready;
            case (UpdateState.Downloading, UpdateEvent.Mismatch):
                return UpdateState.FailedMismatch;

            case (UpdateState.Verifying, UpdateEvent.Verified):
                return UpdateState.Ready;
            case (UpdateState.Verifying, UpdateEvent.Mismatch):
                return UpdateState.FailedMismatch;

            // Failed states: no self-loop, so every state is exited.
            case (UpdateState.FailedConnection or UpdateState.FailedMismatch or UpdateState.FailedNoRoom
                  or UpdateState.FailedCannotSave, UpdateEvent.DownloadRefused):
                return UpdateState.DownloadRefused;
            // TryAgain from a failed download goes straight back to Downloading without a new
            // check.
            case (UpdateState.FailedConnection or UpdateState.FailedMismatch or UpdateState.FailedNoRoom
                  or UpdateState.FailedCannotSave, UpdateEvent.TryAgain):
                return UpdateState.Downloading;

            // Retryable
            case (UpdateState.Offline or UpdateState.FeedNotTrusted or UpdateState.FeedNotPublished,
                  UpdateEvent.TryAgain):
                // Reload the feed instead of restarting the app.
                return UpdateState.Checking;

            default:
                return null;
        }
    }

    /// <summary>A disk image can only be opened from a verified bit-for-bit copy of the file the feed names.</summary>
    public static bool CanOpenDiskImage(this UpdateState s) => s == UpdateState.Ready;

    /// <summary>
    /// While busy, Check returns null from Next.
    /// </summary>
    public static bool IsBusy(this UpdateState s) =>
        s is UpdateState.Checking or UpdateState.Downloading or UpdateState.Verifying;

    /// <summary>
    /// Every state listed here must accept StartDownload or TryAgain in Next; the tests compare the
    /// two.
    /// </summary>
    public static bool OffersDownload(this UpdateState s) =>
        s is UpdateState.UpdateAvailable or UpdateState.DownloadRefused
            or UpdateState.Cancelled or UpdateState.FailedConnection or UpdateState.FailedMismatch
            or UpdateState.FailedNoRoom or UpdateState.FailedCannotSave;

    /// <summary>Every state and event, for enumerating the flow diagram in tests.</summary>
    public static IEnumerable<UpdateState> AllStates => (UpdateState[])Enum.GetValues(typeof(UpdateState));
    public static IEnumerable<UpdateEvent> AllEvents => (UpdateEvent[])Enum.GetValues(typeof(UpdateEvent));
}
