/*
 * Turns the update flow's state and its context into the words and buttons the update window
 * shows: the fixed titles and tips, size and rate text, progress numbers, and one view per state
 * built by Present. Present shares the same announcement, install text and button builders across
 * states, so a change to those helpers changes every view that uses them. Sizes are shown in
 * binary megabytes (1,048,576 bytes) with invariant culture, so the digits and separators do not
 * follow the user's locale.
 */
using System;
using System.Globalization;

namespace SelreRa.Core.Updates;

public static class UpdateText
{
  public const string TitleManual = "Check for Updates";
  public const string TitleStartup = "Update Available";

  public const string Site = "DorsaDex's download site";

  public const string Eyebrow = "Downloading";

  public const string ProgressTip =
    "Bytes received of the size DorsaDex signed for this version. The time left is an estimate.";
  public const string VerifyingHeadline = "Comparing the file with the signed size and fingerprint";

  public const string TipCancel = "Stop the download and remove the part-downloaded file. Nothing is installed.";
  public const string TipTryAgain = "Check again, or continue the download from where it stopped.";
  public const string TipClose = "Close this window. A download in progress keeps going; reopen with Check for Updates…";
  public const string CheckBoxLabel = "Check for updates at startup";
  public const string TipFileLine = "The full path of the downloaded disk image.";

  const double Megabyte = 1024d * 1024;

  /// <summary>
  /// Math.Round here uses its default midpoint-to-even rounding, so 1,572,864 bytes (1.5 MB) gives
  /// 2 but 2,621,440 bytes (2.5 MB) also gives 2.
  /// </summary>
  public static long Mb(long bytes) => (long)Math.Round(bytes / Megabyte);
  /// <summary>
  /// The N0 format adds invariant thousands separators, so 1,258,291,200 bytes reads "1,200 MB".
  /// </summary>
  public static string MbText(long bytes) => Mb(bytes).ToString("N0", CultureInfo.InvariantCulture) + " MB";

  /// <summary>
  /// The resume note is added only when ResumedFrom is positive; a fresh download shows just
  /// "received of total".
  /// </summary>
  public static string ProgressHeadline(UpdateProgress p)
    => MbText(p.Received) + " of " + MbText(p.Total)
       + (p.ResumedFrom > 0 ? " (continuing from " + MbText(p.ResumedFrom) + ")" : "");

  /// <summary>
  /// An empty string when there is no estimate, so the label can stay in place without text.
  /// </summary>
  public static string ProgressRemaining(UpdateProgress p)
    => p.Remaining is { } r ? "about " + Clock(r) + " left" : "";

  public static string ProgressDetail(UpdateProgress p)
  {
    // Written as a negated greater-than so a zero, negative or NaN rate all give an empty string
    // rather than a meaningless speed.
    if (!(p.BytesPerSecond > 0)) return "";
    double megabytes = p.BytesPerSecond / Megabyte;
    // At 10 MB/s or more the rate has no decimal, below it one: 15,728,640 bytes/s gives "15 MB/s"
    // and 5,242,880 bytes/s gives "5.0 MB/s".
    string rate = megabytes.ToString(p.BytesPerSecond >= 10 * Megabyte ? "0" : "0.0", CultureInfo.InvariantCulture);
    return rate + " MB/s";
  }

  /// <summary>
  /// A non-positive total gives 0 instead of dividing by zero, and the clamp keeps the bar in 0 to
  /// 1 even if more bytes arrive than the total says: 30 of 120 gives 0.25.
  /// </summary>
  public static double ProgressFraction(UpdateProgress p)
    => p.Total <= 0 ? 0 : Math.Clamp((double)p.Received / p.Total, 0, 1);

  /// <summary>
  /// Hours appear only from one hour up: 3,725 seconds gives "1:02:05", 95 seconds gives "1:35".
  /// </summary>
  public static string Clock(TimeSpan t)
    => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
                         : t.ToString(@"m\:ss", CultureInfo.InvariantCulture);

  public static string TipDownload(UpdateContext c)
    => $"Download version {c.NewVersion} ({MbText(c.Total)}) to your {c.FolderName} folder, inside {c.ProductName}. It is checked before you can open it.";
  public static string TipDownloadRefused(UpdateContext c)
    => (c.WhyNotNow ?? "The app is busy.") + " The download can start when it has finished.";
  public static string TipOpenDiskImage(UpdateContext c)
    => $"Open {c.FileName}. Then quit {c.ProductName} and drag the new version to Applications.";
  public static string TipShowInFinder(UpdateContext c)
    => $"Show {c.FileName} in your {c.FolderName} folder.";
  public static string TipDownloadInBrowser(UpdateContext c)
    => $"Opens your web browser, which downloads the disk image instead. {c.ProductName} cannot check a file the browser downloads.";
  public static string TipSkip(UpdateContext c)
    => $"Do not announce version {c.NewVersion} again. A newer one is announced.";
  public static string TipLater(UpdateContext c)
    => $"Close this notice. It returns the next time {c.ProductName} starts.";
  public static string TipCheckBox(UpdateContext c)
    => $"Look for a newer build when {c.ProductName} starts, and say so only when there is one.";

  /// <summary>
  /// Every Close button uses the fixed TipClose text; the context is taken but not read, and
  /// primary defaults to false so most views leave the main role to another button.
  /// </summary>
  static UpdateButton Close(UpdateContext c, bool primary = false)
    => new("Close", UpdateAction.Close, TipClose, primary, true, true);
  static UpdateButton Later(UpdateContext c)
    => new("Later", UpdateAction.Later, TipLater(c), false, true, true);
  /// <summary>
  /// Try Again is primary by default; the feed-not-published view turns that off with a
  /// with-expression.
  /// </summary>
  static UpdateButton TryAgain()
    => new("Try Again", UpdateAction.TryAgain, TipTryAgain, true, true, false);
  static UpdateButton Browser(UpdateContext c)
    => new("Download in Browser", UpdateAction.DownloadInBrowser, TipDownloadInBrowser(c), false, true, false);

  /// <summary>
  /// Picks the view for state s; every case returns except the default, which throws for any state
  /// without words.
  /// </summary>
  public static UpdateView Present(UpdateState s, UpdateContext c)
  {
    // The window title depends only on whether the check ran at startup, and the local View
    // function fixes it for every case below.
    string title = c.Startup ? TitleStartup : TitleManual;
    string product = c.ProductName;
    string newVersion = c.NewVersion;
    string yours = c.RunningVersion;
    // With no feed the notes are empty and the announcement ends after the version sentence
    // instead of adding a blank line and notes.
    string notes = c.Feed is { } f ? UpdateFeedTrust.SafeNotes(f.Notes) : "";
    string announce = product + " " + newVersion + " is available — you have " + yours + "."
                      + (notes.Length == 0 ? "" : "\n\n" + notes);
    string how = "To install: quit " + product + ", open the disk image, and drag " + product + " to Applications,"
                 + " replacing the old one. Your license, settings and logs are kept.";

    // Fills the view's remaining two slots with null in every state, so only the arguments here
    // vary between states.
    UpdateView View(string heading, string message, UpdateBanner banner, string bannerText, bool progress,
                    string? fileLine, UpdateButton[] buttons)
      => new(title, heading, message, banner, bannerText, buttons, progress, null, null, fileLine);

    switch (s)
    {
      // Idle falls through to Checking, so a window opened before any check starts already reads
      // as checking.
      case UpdateState.Idle:
      case UpdateState.Checking:
        return View("Checking for updates…",
                    "Asking DorsaDex's download site for the latest version of " + product + ".",
                    UpdateBanner.None, "", progress: false, null, new[] { Close(c, primary: true) });

      case UpdateState.UpToDate:
        return View("You're up to date",
                    product + " " + yours + " is the latest version.",
                    UpdateBanner.None, "", progress: false, null, new[] { Close(c, primary: true) });

      // The startup offer gets Skip, Later and Download plus the startup checkbox; a manual check
      // gets only Close and Download, and no checkbox.
      case UpdateState.UpdateAvailable:
        string offer = announce
                       + "\n\nThe download is " + MbText(c.Total) + ". It is saved to your " + c.FolderName
                       + " folder and checked before you can open it.";
        var download = new UpdateButton("Download", UpdateAction.Download, TipDownload(c), true, true, false);
        UpdateView offered = c.Startup
          ? View("A new version is available", offer,
                 UpdateBanner.None, "", false, null,
                 new[] { new UpdateButton("Skip This Version", UpdateAction.SkipVersion, TipSkip(c), false, true, false),
                         Later(c), download })
          : View("A new version is available", offer,
                 UpdateBanner.None, "", false, null,
                 new[] { Close(c), download });
        // The checkbox label and tip are added by copying the finished view, leaving the
        // manual-check view without them.
        return c.Startup
          ? offered with { CheckBoxLabel = CheckBoxLabel, CheckBoxTip = TipCheckBox(c) }
          : offered;

      // The reason falls back to a busy message when WhyNotNow is null, and this Download button
      // is built with false as its fifth argument, where the offer's Download passes true.
      case UpdateState.DownloadRefused:
        return View("A new version is available", announce,
                    UpdateBanner.Warning, (c.WhyNotNow ?? "The app is busy.") + " The download can start when it has finished.",
                    false, null,
                    new[] { c.Startup ? Later(c) : Close(c),
                            new UpdateButton("Download", UpdateAction.Download, TipDownloadRefused(c), true, false, false) });

      // Shown when the feed's link is refused; the browser button remains as the only way to fetch
      // the file.
      case UpdateState.LinkRefused:
        return View("The download was not started", announce,
                    UpdateBanner.Warning,
                    "The link in the update information is not on DorsaDex's download site, so " + product + " will not"
                    + " fetch it. Nothing was downloaded.",
                    false, null, new[] { Close(c), Browser(c) });

      // The only state whose primary button is Cancel, and one of two, with Verifying, that asks
      // for the progress bar.
      case UpdateState.Downloading:
        return View("Downloading " + product + " " + newVersion,
                    "You can keep working. The app you are running is not changed.",
                    UpdateBanner.None, "", progress: true, null,
                    new[] { new UpdateButton("Cancel", UpdateAction.Cancel, TipCancel, true, true, false) });

      // Verifying shows progress but no buttons at all, so the window offers no action until the
      // check ends.
      case UpdateState.Verifying:
        return View("Checking the download…",
                    "Comparing the file with the size and fingerprint DorsaDex signed for version " + newVersion + ".",
                    UpdateBanner.None, "", progress: true, null, Array.Empty<UpdateButton>());

      // The only state that passes a file path for the file line.
      case UpdateState.Ready:
        string saved = c.FileName + " is in your " + c.FolderName + " folder and matches the file DorsaDex published.";
        // Any non-empty WhyNotNow turns the success banner into a warning and appends the reason
        // to the saved-file sentence.
        return View("Version " + newVersion + " is " + (c.AlreadyDownloaded ? "already downloaded and checked" : "downloaded and checked"),
                    how,
                    string.IsNullOrEmpty(c.WhyNotNow) ? UpdateBanner.Success : UpdateBanner.Warning,
                    string.IsNullOrEmpty(c.WhyNotNow) ? saved : saved + " " + c.WhyNotNow + " Install when it has finished.",
                    false, c.FilePath,
                    new[] { Close(c),
                            new UpdateButton("Show in Finder", UpdateAction.ShowInFinder, TipShowInFinder(c), false, true, false),
                            new UpdateButton("Open Disk Image", UpdateAction.OpenDiskImage, TipOpenDiskImage(c), true, true, false) });

      // Offers Download again with the same tip as the first offer.
      case UpdateState.Cancelled:
        return View("Download canceled",
                    "Nothing was installed. The part-downloaded file was removed.",
                    UpdateBanner.None, "", false, null,
                    new[] { Close(c), new UpdateButton("Download", UpdateAction.Download, TipDownload(c), true, true, false) });

      // Reports how far the download got from c.Received against c.Total, and offers Try Again to
      // continue from there.
      case UpdateState.FailedConnection:
        return View("The download stopped", "",
                    UpdateBanner.Error,
                    "The connection was lost after " + MbText(c.Received) + " of " + MbText(c.Total)
                      + ". Nothing was installed. What was downloaded is kept, so Try Again continues from there.",
                    false, null, new[] { Close(c), Browser(c), TryAgain() });

      // MismatchWhat names the part that differed and is placed inside the sentence as given.
      case UpdateState.FailedMismatch:
        return View("The download was not used", "",
                    UpdateBanner.Error,
                    "The file did not match what DorsaDex published for version " + newVersion + ": its " + c.MismatchWhat
                      + " is different. It was deleted. Nothing was installed. Try again; if it happens twice, write to "
                      + c.ContactEmail + ".",
                    false, null, new[] { Close(c), TryAgain() });

      // Compares the update's size with the free space on the disk, both shown as rounded
      // megabytes.
      case UpdateState.FailedNoRoom:
        return View("Not enough room for the download", "",
                    UpdateBanner.Error,
                    "The update is " + MbText(c.Total) + " and the disk holding your " + c.FolderName + " folder has "
                      + MbText(c.FreeBytes) + " free. Nothing was downloaded.",
                    false, null, new[] { Close(c), TryAgain() });

      case UpdateState.FailedCannotSave:
        return View("The download could not be saved", "",
                    UpdateBanner.Error,
                    product + " could not write to your " + c.FolderName + " folder (" + c.Detail + "). Nothing was installed.",
                    false, null, new[] { Close(c), Browser(c), TryAgain() });

      // Any extra detail is added as a separate paragraph; an empty Detail adds nothing.
      case UpdateState.Offline:
        return View("Couldn't check for updates",
                    "This Mac could not reach DorsaDex's download site. Check the internet connection and try again."
                      + (c.Detail.Length == 0 ? "" : "\n\n" + c.Detail),
                    UpdateBanner.None, "",
                    false, null, new[] { Close(c), Browser(c), TryAgain() });

      // A non-empty Detail replaces the default sentence instead of adding to it, and " Nothing
      // was downloaded." follows either one.
      case UpdateState.FeedNotTrusted:
        return View("Couldn't check for updates",
                    (c.Detail.Length == 0
                      ? "The update information on the server could not be verified, so it was not used."
                      : c.Detail) + " Nothing was downloaded.",
                    UpdateBanner.None, "",
                    false, null, new[] { Close(c), Browser(c), TryAgain() });

      // Close is not primary and Try Again is turned non-primary here, so this view has no primary
      // button.
      case UpdateState.FeedNotPublished:
        return View("No update information for " + product + " yet",
                    (c.Detail.Length == 0
                      ? "DorsaDex has not published update information for " + product + " yet."
                      : c.Detail)
                    + "\n\nNothing was checked, so " + product + " cannot say whether " + yours
                    + " is the latest version. Try again after the next release.",
                    UpdateBanner.None, "",
                    false, null, new[] { Close(c), TryAgain() with { Primary = false } });

      // Reached only by an UpdateState value that none of the cases above lists.
      default:
        throw new ArgumentOutOfRangeException(nameof(s), s, "no words for this state");
    }
  }
}
