namespace SelreRa.Core.Updates;

/// <summary>
/// One button on the update dialog, fully described for the shell to render.
/// </summary>
public sealed record UpdateButton(
    string Label,
    UpdateAction Action,
    string Tip,
    bool Primary = false,
    bool Enabled = true,
    bool Dismiss = false);

/// <summary>
/// A complete, ready-to-render description of the update dialog.
/// </summary>
/// <param name="Title">The dialog's own title text.</param>
/// <param name="Heading">The first line of the dialog.</param>
/// <param name="Message">The main sentence.</param>
/// <param name="Banner">What the banner above the status bar says, if anything.</param>
/// <param name="BannerText">The banner's words.</param>
/// <param name="Buttons">The buttons to show, in order.</param>
/// <param name="ShowProgress">Show the download progress area.</param>
/// <param name="CheckBoxLabel">The checkbox's label.</param>
/// <param name="CheckBoxTip">Its tip.</param>
/// <param name="FileLine">The file line above the status bar.</param>
public sealed record UpdateView(
    string Title,
    string? Heading,
    string Message,
    UpdateBanner Banner,
    string BannerText,
    IReadOnlyList<UpdateButton> Buttons,
    bool ShowProgress,
    string CheckBoxLabel,
    string CheckBoxTip,
    string? FileLine);

/// <summary>
/// Everything the dialog needs to know about what has happened.
/// </summary>
public sealed record UpdateContext
{
    /// <summary>The product's display name.</summary>
    public required string ProductName { get; init; }
    /// <summary>This build's own version.</summary>
    public required string RunningVersion { get; init; }
    /// <summary>The published feed, once one has been read.</summary>
    public UpdateFeed? Feed { get; init; }
    /// <summary>True for the unattended check at startup.</summary>
    public bool Startup { get; init; }
    /// <summary>Why the update cannot go ahead now, if known.</summary>
    public string? WhyNotNow { get; init; }
    /// <summary>Bytes received so far.</summary>
    public long Received { get; init; }
    /// <summary>Total bytes of the published file, 0 when there is no feed.</summary>
    public long Total => Feed?.Size ?? 0;
    /// <summary>Free space on the drive the file lands on, in bytes.</summary>
    public long FreeBytes { get; init; }
    /// <summary>The published version, "" when there is no feed.</summary>
    public string NewVersion => Feed?.Version ?? "";
    /// <summary>The path of the downloaded file.</summary>
    public string FilePath { get; init; } = "";
    /// <summary>The folder the file lands in.</summary>
    public string FolderName { get; init; } = "Downloads";
    /// <summary>Extra detail text, empty by default.</summary>
    public string Detail { get; init; } = "";
    /// <summary>What a failed check names.</summary>
    public string MismatchWhat { get; init; } = "fingerprint";
    /// <summary>True when the file is already on disk.</summary>
    public bool AlreadyDownloaded { get; init; }
    /// <summary>The product's contact address, "" when the host gave none.</summary>
    public string ContactEmail { get; init; } = "";

    /// <summary>File name of the feed's download — "" when Feed is null.</summary>
    public string FileName => Feed is { } f ? UpdateDownloader.FileName(f) : "";
}
