namespace SelreRa.Core.Updates;

/// <summary>Where the update flow stands.</summary>
public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Offline,
    FeedNotTrusted,
    FeedNotPublished,
    Downloading,
    Verifying,
    Ready,
    Cancelled,
    DownloadRefused,
    LinkRefused,
    FailedConnection,
    FailedCannotSave,
    FailedNoRoom,
    FailedMismatch,
}

/// <summary>What moves the update flow from one state to the next.</summary>
public enum UpdateEvent
{
    Check,
    FeedNewer,
    FeedSame,
    FeedOffline,
    FeedNotTrusted,
    FeedNotPublished,
    AlreadyDownloaded,
    StartDownload,
    AllBytesIn,
    Verified,
    Mismatch,
    Cancel,
    ConnectionLost,
    CannotSave,
    NoRoom,
    DownloadRefused,
    LinkRefused,
    TryAgain,
}

/// <summary>A button the update dialog can offer.</summary>
public enum UpdateAction
{
    Close,
    Later,
    SkipVersion,
    Download,
    DownloadInBrowser,
    Cancel,
    TryAgain,
    OpenDiskImage,
    ShowInFinder,
}

public enum UpdateBanner { None, Success, Warning, Error }

/// <summary>How the running version compares with the feed's.</summary>
public enum UpdateVerdict { Unknown, UpToDate, UpdateAvailable }

public enum UpdateFeedOutcome { Ok, Unreachable, Unreadable, NotTrusted, NotPublished }

public enum UpdateDownloadOutcome
{
    Ready,
    AlreadyDownloaded,
    Cancelled,
    ConnectionLost,
    CannotSave,
    NoRoom,
    Refused,
    SizeMismatch,
    HashMismatch,
}

public enum UpdateVerifyOutcome { Match, Missing, Unsigned, SizeMismatch, HashMismatch }
