using System;
using System.IO;
using Avalonia.Controls;
using SelreRa.Core.Updates;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// What a host tells <see cref="UpdateController"/> that the shared layer cannot know:
/// the feed it checks, which window and folder, and why an update is held back now.
/// The callbacks are asked each time they are needed, so a host answers from its
/// live state rather than the state it had when the controller was built.
/// </summary>
public sealed class UpdateHostConfig
{
    /// <summary>
    /// Init-only members: the controller reads them as given and never changes them.
    /// </summary>
    public required string ProductName { get; init; }
    public required UpdateSource Source { get; init; }

    /// <summary>The running build's version, compared with the feed's.</summary>
    public required string RunningVersion { get; init; }

    /// <summary>The window a sheet is shown over, called when the sheet is shown rather
    /// than at launch, because the sheet can be opened at any time later.</summary>
    public required Func<Window> Owner { get; init; }

    /// <summary>Null when nothing holds an update back now; otherwise the reason,
    /// shown verbatim.</summary>
    public Func<string?> WhyNotNow { get; init; } = () => null;

    /// <summary>Null or empty when a download may start; otherwise the reason it may
    /// not, shown verbatim.</summary>
    public Func<string?> WhyNotDownload { get; init; } = () => null;

    /// <summary>Say where the file went once it is on disk and checked, for a window
    /// that is already closed. Null where there is no separate status line to post.</summary>
    public Action<string>? Status { get; init; }

    /// <summary>Where the update flow writes its log lines.</summary>
    public Action<string> Log { get; init; } = SessionLog.Write;

    /// <summary>
    /// The default is the Downloads folder in the user's home. A host may point it elsewhere. The
    /// sheet shows only its last path segment.
    /// </summary>
    public string DownloadFolder { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    public string ContactEmail { get; init; } = "support@contact.example";
}
