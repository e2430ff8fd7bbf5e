/*
 * Runs one export of the opened DCP into review copies. It first checks the deck policy, the slate
 * acceptance, the output name and the free space. It then encodes an optional clean copy, followed
 * by one copy per output (one per recipient when two or more are chosen), each through
 * CompressClassicProxyAsync with its own burn-in compositor. After each copy it can write notes
 * and a manifest that fingerprints what was written, and for multi-recipient runs it collects rows
 * for a recipients CSV written at the end. Run progress goes through ExportRunBegin,
 * ExportRunItemStarted/Finished and ExportRunEnd, and one CancellationTokenSource, published in
 * _exportCts, serves the whole run and is disposed in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Core.DCP;
using SelreRa.Core.Review;

namespace SelreRa.DCP.Host.Avalonia
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Early returns before the try block leave IsExporting untouched and open no run, so the
        /// finally cleanup only applies once the run state has been set.
        /// </summary>
        private async Task ExportAsync()
        {
            // The acceptance is consumed by this attempt, whatever its outcome.
            bool slateAccepted = ExportSlateAccepted;
            ExportSlateAccepted = false;

            // Refused up front rather than left to half-fail at the first file.
            string deckLine = ShowDeckPolicy.Refusal(DeckAction.Encode, DeckNow);
            // A non-null refusal text is shown in both status fields and ends the attempt; null
            // means encoding is allowed now.
            if (deckLine != null)
            {
                ExportStatus = deckLine;
                Status = deckLine;
                return;
            }

            // A second call while an export runs, or a call with no essence loaded, returns
            // silently without a status message.
            if (IsExporting || !HasEssence) return;
            // A null SourcePath becomes the empty string, so the length check catches null, empty
            // and whitespace-only paths alike.
            var folder = SourcePath?.Trim() ?? "";
            if (folder.Length == 0) { ExportStatus = "Open a DCP first."; return; }
            if (string.IsNullOrWhiteSpace(ExportOutputPath)) { ExportStatus = "Choose an output file first."; return; }
            // With the slate on, the attempt goes ahead only if acceptance was given before this
            // call; the message formats the pre-roll with 0.###, so 5 reads "5 s" and 2.5 reads
            // "2.5 s".
            if (ExportSlate && !slateAccepted)
            {
                ExportStatus = "The slate puts the program "
                    + ExportPreRollSeconds.ToString("0.###", CultureInfo.InvariantCulture)
                    + " s into the file. Choose Export and accept that first (or turn the slate off).";
                return;
            }
            // Read once here; the leader log line and the manifest below both use this captured
            // value.
            double preRoll = ExportPreRollSeconds;
            var styles = ExportStyles();

            var recipients = SelreRa.Core.DCP.ExportRecipients.Parse(ExportRecipient);
            // One recipient or none gives a single output at the chosen path; two or more give one
            // copy per recipient at derived paths.
            bool perRecipient = recipients.Count >= 2;
            var forOutputs = new List<(string recipient, string path)>();
            if (perRecipient)
            {
                // Two selected recipients whose names scrub to the same tag would alias
                // the one output file and the one manifest, and the later copy would
                // silently overwrite the earlier. So tags are resolved before anything is
                // written, disambiguated by real probes (the other recipients' planned
                // names included).
                var taken = new HashSet<string>(StringComparer.Ordinal);
                // Each chosen path goes into taken before the next probe, so two recipients whose
                // names scrub to the same tag get distinct paths even though neither file exists
                // yet.
                foreach (var r in recipients)
                {
                    string path = SelreRa.Core.DCP.ExportSidecars.RecipientCopyPath(
                        ExportOutputPath, r, p => File.Exists(p) || taken.Contains(p));
                    taken.Add(path);
                    forOutputs.Add((r, path));
                }
            }
            else
            {
                // With no recipient, the empty string is used, so overlay tokens and the manifest
                // get an empty recipient.
                forOutputs.Add((recipients.Count == 1 ? recipients[0] : "", ExportOutputPath));
            }

            // Metadata may be null; every use below falls back through ?. and ??.
            var meta = _lastMeta;

            // Per-recipient overlay tokens: the burn-ins resolve against the copy's own name.
            List<BurnIn> OverlaysFor(string recipient) => ExportBurnsWith(styles, recipient);

            // The first output's overlay list decides, for the whole run, whether bars are
            // measured and whether anything gets burned; the loop rebuilds each copy's own list.
            List<BurnIn> burnIn = OverlaysFor(forOutputs[0].recipient);
            SubtitleBurner subs = BuildExportSubtitles();
            bool hasSubs = subs != null && !subs.IsEmpty;
            // Subtitles count as something to burn even with no overlays, which enables the clean
            // copy and the compositor below.
            bool anythingToBurn = burnIn.Count > 0 || hasSubs;

            string wantedExt = "." + ExportContainerExt;
            // The chosen file name must already end in the container's extension; the comparison
            // ignores case, so ".MP4" passes for mp4, and a mismatch returns before anything
            // starts.
            if (!string.Equals(Path.GetExtension(ExportOutputPath), wantedExt,
                    StringComparison.OrdinalIgnoreCase))
            {
                ExportStatus = "This encode makes a "
                    + (wantedExt == ".mov" ? "QuickTime (.mov)" : "MP4 (.mp4)")
                    + " file: the name must end in " + wantedExt + ". Choose Export again.";
                return;
            }
            // A null recipe falls back to EncodeRecipe.Review.
            var recipe = ExportRecipe ?? EncodeRecipe.Review;
            // Clamps the resolution index to 0..5, which also indexes the six-entry scale labels
            // in the manifest; for example, -1 gives 0 ("full") and 7 gives 5 ("1/32").
            int lowres = ExportResIndex < 0 ? 0 : (ExportResIndex > 5 ? 5 : ExportResIndex);

            // The clean copy only makes sense when something would be burned in.
            bool writeClean = ExportWriteClean && anythingToBurn;
            string cleanOutputPath = writeClean ? ExportSidecars.CleanCopyPath(ExportOutputPath) : null;
            // Number of run items declared before the recipient copies; each copy's item index is
            // offset by it.
            int extraRuns = (writeClean ? 1 : 0);
            var cts = new CancellationTokenSource();
            // Published in a field for the rest of the view model; finally clears the field only
            // if it still holds this source.
            _exportCts = cts;
            IsExporting = true;
            ExportProgress = 0;
            ExportStatus = perRecipient
                ? ("Exporting " + forOutputs.Count + " copies…")
                : "Exporting review copy…";
            // runOpen records whether ExportRunBegin ran, so finally calls ExportRunEnd only for a
            // run that was opened.
            bool runOpen = false;
            bool runCanceled = false;
            string exportLastError = null;
            try
            {
                // Upfront preflight over the whole run's output, so a run that cannot
                // finish is refused before the first long decode.
                var upfront = await CheckExportSpaceAsync(ExportOutputPath, recipe, lowres,
                    SelectedSoundMxfs().Count > 0, forOutputs.Count + extraRuns);
                // The space check counts every output of the run, clean copy included; three
                // recipients plus a clean copy asks for four files' worth. A refusal returns
                // inside try, so finally still clears IsExporting and disposes the source, while
                // no run was opened.
                if (!upfront.MayStart)
                {
                    ExportStatus = upfront.Message;
                    Status = upfront.Message;
                    return;
                }
                bool sound1 = SelectedSoundMxfs().Count > 0;
                string srcTitle = meta?.Title;
                // Falls back to the source folder's name when the package has no title.
                string exportTitle = string.IsNullOrEmpty(srcTitle)
                    ? System.IO.Path.GetFileName(folder) : srcTitle;
                // The expected frame count and rate feed every run item; both are zero when
                // metadata is missing.
                long expFrames = ExpectedFrames(meta?.DurationMs ?? 0, meta?.Fps ?? 0);
                double expFps = meta?.Fps ?? 0;
                // Run-level activity: every copy is declared up front, then
                // advanced/finished one by one.
                var runItems = new List<ProxyRunItem>();
                // The clean copy is declared first so it occupies item 0, matching extraRuns and
                // the ExportRunItemFinished(0, …) calls below.
                if (writeClean)
                    runItems.Add(new ProxyRunItem(exportTitle + " · clean", expFrames, expFps));
                foreach (var o in forOutputs)
                    runItems.Add(new ProxyRunItem(
                        perRecipient ? (exportTitle + " · for " + o.recipient)
                        : writeClean ? (exportTitle + " · with overlays") : exportTitle,
                        expFrames, expFps));
                // The run label names the recipe and the audio: "no audio" when no sound track is
                // selected or the layout index is 2, "Lo/Ro" for index 1, otherwise "5.1".
                ExportRunBegin(runItems, recipe.Describe() + " · "
                    + (!sound1 || ProxyAudioLayoutIndex == 2 ? "no audio"
                       : ProxyAudioLayoutIndex == 1 ? "Lo/Ro" : "5.1"), ExportOutputPath);
                runOpen = true;

                // The picture band's measured bars — the overlays position against them,
                // and naming the values makes a wrong band diagnosable from the log.
                PictureBars? bars = null;
                // Bars are measured off the UI thread, and only when the first copy has overlays;
                // a token already canceled makes the await throw OperationCanceledException,
                // handled by the outer catch.
                if (burnIn.Count > 0)
                    bars = await Task.Run(MeasurePictureBarsFromDpx, cts.Token);
                if (burnIn.Count > 0)
                    Log("[export] picture bars: " + (bars.HasValue
                        ? "top " + bars.Value.Top + ", bottom " + bars.Value.Bottom
                          + " of " + bars.Value.Width + "x" + bars.Value.Height
                        : "not measured (overlays at the frame edge)"));

                // The burn-in band over every copy's overlay list: every copy's compositor
                // gets the same band.
                int frameWidth, frameHeight;
                // Measured bars give the frame size directly; otherwise it comes from the parsed
                // picture format divided by 2^lowres and rounded up, so 2048x858 at lowres 2 gives
                // 512x215 (858/4 = 214.5, rounded up).
                if (bars.HasValue)
                {
                    frameWidth = bars.Value.Width;
                    frameHeight = bars.Value.Height;
                }
                else
                {
                    var parsed = ProxySpaceCheck.ParseFrameSize(meta?.PictureFormat);
                    frameWidth = (int)Math.Ceiling(parsed.Item1 / Math.Pow(2, lowres));
                    frameHeight = (int)Math.Ceiling(parsed.Item2 / Math.Pow(2, lowres));
                }
                var band = (above: 0, below: 0);
                // With an unknown size (zero in either dimension) the band stays 0/0. Otherwise
                // each copy's overlays are measured and the largest rows above and below are kept,
                // so copies needing (20,0) and (0,30) share a (20,30) band.
                if (frameWidth > 0 && frameHeight > 0)
                    foreach (var fo in forOutputs)
                    {
                        var rb = MeasureExportBand(OverlaysFor(fo.recipient), frameWidth, frameHeight);
                        band = (Math.Max(band.above, rb.Item1), Math.Max(band.below, rb.Item2));
                    }
                if (band.above + band.below > 0)
                    Log("[export] overlay band: " + band.above + " rows above, " + band.below
                        + " below the " + frameWidth + "x" + frameHeight + " picture");

                // This one context serves every copy's compositor and the overlay rectangles
                // recorded in the manifest.
                var ctx = MakeExportContext(bars, recipe, band);

                var sound = SelectedSoundMxfs();
                int idx = ProxyAudioLayoutIndex;
                ProxyAudioLayout audioLayout;
                // Same mapping as the run label: no sound or index 2 gives None, 1 gives Lo/Ro
                // stereo, anything else 5.1; the 5.1 retry below can later downgrade it.
                if (sound.Count == 0 || idx == 2) audioLayout = ProxyAudioLayout.None;
                else if (idx == 1) audioLayout = ProxyAudioLayout.LoRoStereo;
                else audioLayout = ProxyAudioLayout.Multichannel51;

                // Progress<T> captures the synchronization context present at construction, so
                // OnExportProgress is posted back there.
                var progress = new Progress<int>(OnExportProgress);
                if (preRoll > 0)
                    Log("[export] leader: slate and black, "
                        + preRoll.ToString("0.###", CultureInfo.InvariantCulture)
                        + " s before the program (accepted by the person)");
                Log("[export] " + burnIn.Count + " overlay(s)"
                    + (hasSubs ? ", subtitles " + ExportSubtitleLabel() + " (" + subs.Cues + " cues"
                        + (subs.SkippedCues > 0 ? ", " + subs.SkippedCues + " not burnable" : "") + ")" : "")
                    + ", recipe " + recipe.Describe() + ", lowres " + lowres + " -> "
                    + (perRecipient ? (forOutputs.Count + " copies for "
                        + string.Join(", ", forOutputs.ConvertAll(o => o.recipient)) + " beside "
                        + ExportOutputPath) : ExportOutputPath)
                    + (writeClean ? " (and a clean copy: " + cleanOutputPath + ")" : ""));

                // The optional clean copy: an encode with no overlays and no leader.
                bool stereoFallback = false;   // sticky: once no 5.1, stereo for the rest of the run
                // recFailed and recLastError accumulate over the clean copy and the recipient
                // copies; the first error text is the one kept.
                int recFailed = 0;
                string recLastError = null;
                string cleanPath = null;
                if (writeClean && cleanOutputPath != null)
                {
                    ExportStatus = "Exporting the clean copy…";
                    // A null compositor and a null slate recipient are what keep overlays and the
                    // leader out of this encode.
                    var clean = await CompressClassicProxyAsync(cleanOutputPath, null, audioLayout, null);
                    if (clean.Ok)
                    {
                        // A ProxyPath reported by the encode replaces the planned path, as it does
                        // for each recipient copy.
                        cleanPath = clean.ProxyPath ?? cleanOutputPath;
                        // The copy sheds its slot when it is complete, not at the whole run's end.
                        ExportRunItemFinished(0, ProxyItemState.Created, cleanPath);
                        Log("[export] clean copy done: " + cleanPath);
                    }
                    else
                    {
                        // A cancel during the clean copy ends the run here, before any recipient
                        // copy; finally then closes the run as canceled.
                        runCanceled = cts.IsCancellationRequested;
                        recFailed++;
                        if (recLastError == null) recLastError = clean.Error;
                        ExportRunItemFinished(0, cts.IsCancellationRequested
                            ? ProxyItemState.Canceled : ProxyItemState.Failed, error: clean.Error);
                        Log("[export] clean copy FAILED: " + clean.Error);
                        if (runCanceled)
                        {
                            ExportStatus = "Export canceled.";
                            return;
                        }
                        // a failed clean copy still writes the copies below
                    }
                }

                var written = new List<RecipientRow>();
                string lastWrittenPath = null;
                int recipientsDone = 0;
                // Copies are encoded in order, and the first failure breaks the loop, so later
                // recipients are not attempted.
                for (int oi = 0; oi < forOutputs.Count; oi++)
                {
                    var recipient = forOutputs[oi].recipient;
                    string outPath = forOutputs[oi].path;
                    // Indices follow the declared list: with a clean copy, recipient copy oi is
                    // item oi+1. Item 0 is not started explicitly here.
                    int itemIndex = extraRuns + oi;
                    if (itemIndex > 0) ExportRunItemStarted(itemIndex);
                    ExportProgress = 0;
                    ExportStatus = !perRecipient ? "Exporting review copy…"
                        : "Exporting copy " + (oi + 1) + " of " + forOutputs.Count + " for "
                          + recipient + "…";
                    // The values stamped into this copy, also named in its manifest.
                    var recFields = ExportTokenFields(recipient);
                    // Rebuilt per copy because the overlay tokens resolve against this recipient's
                    // name.
                    var recBurns = OverlaysFor(recipient);
                    // A copy without overlays still gets the compositor when there are
                    // subtitles: they live in it.
                    BurnInCompositor compositor = recBurns.Count > 0 || hasSubs
                        ? new BurnInCompositor(recBurns, ctx) { Subtitles = subs } : null;
                    // With the slate on, the recipient's name goes to the leader; otherwise null
                    // is passed.
                    var done = await CompressClassicProxyAsync(outPath, compositor, audioLayout,
                        ExportSlate ? recipient : null);
                    // A failed 5.1 encode is retried in Lo/Ro stereo rather than taking the
                    // export down.
                    if (!done.Ok && audioLayout == ProxyAudioLayout.Multichannel51
                        && !cts.IsCancellationRequested
                        && (done.Error ?? "").StartsWith("FFmpeg exited", StringComparison.Ordinal))
                    {
                        // The retry happens only for a 5.1 encode that was not canceled and whose
                        // error starts with "FFmpeg exited"; any other error falls through as a
                        // failure.
                        Log("[export] encode with 5.1 audio failed (" + (done.Error ?? "?")
                            + "); retrying in Lo/Ro stereo");
                        // The downgrade persists: every later copy encodes in stereo, the manifest
                        // reports stereo, and stereoFallback changes the status text.
                        audioLayout = ProxyAudioLayout.LoRoStereo;
                        stereoFallback = true;
                        done = await CompressClassicProxyAsync(outPath, compositor,
                            audioLayout, ExportSlate ? recipient : null);
                    }
                    if (!done.Ok)
                    {
                        Log("[export] FAILED" + (perRecipient ? " for " + recipient : "") + ": " + done.Error);
                        ExportRunItemFinished(itemIndex, cts.IsCancellationRequested
                            ? ProxyItemState.Canceled : ProxyItemState.Failed, error: done.Error);
                        // Cancellation is read at failure time, and the same token decides
                        // Canceled versus Failed for the item.
                        runCanceled = cts.IsCancellationRequested;
                        recFailed++;
                        if (recLastError == null) recLastError = done.Error;
                        break;
                    }
                    string outFile = done.ProxyPath ?? outPath;
                    ExportRunItemFinished(itemIndex, ProxyItemState.Created, outFile);
                    Log("[export] done" + (stereoFallback ? " (stereo fallback)" : "") + ": " + outFile);
                    recipientsDone++;
                    lastWrittenPath = outFile;

                    // The files listed here are the ones fingerprinted; the review copy goes in
                    // first, and the recipients row reads files[0] as that copy.
                    var perFileWritten = new List<(string what, string path)> { ("review copy", outFile) };
                    if (cleanPath != null) perFileWritten.Add(("clean copy", cleanPath));
                    // A side-file failure is logged and reported without undoing the copy or
                    // stopping the loop; cancellation is rethrown to the outer handler.
                    try
                    {
                        // The notes use the rounded frame rate, or 24 when the rate is unknown, so
                        // 23.976 gives 24 and 29.97 gives 30; a null result means there were no
                        // notes.
                        if (ExportWriteNotes)
                        {
                            // The review notes as words, beside the copy they point at.
                            var notePaths = ExportSidecars.WriteNotes(outFile,
                                _review?.Notes, ReviewTitle, (int)Math.Round(meta?.Fps ?? 24));
                            if (notePaths != null)
                            {
                                perFileWritten.Add(("notes csv", notePaths.Value.Item1));
                                perFileWritten.Add(("notes edl", notePaths.Value.Item2));
                                Log("[export] review notes written beside the copy ("
                                    + (_review?.Notes.Count ?? 0) + ")");
                            }
                            else
                            {
                                Log("[export] no review notes to write beside the copy");
                            }
                        }
                        // Fingerprints are computed when a manifest is wanted or the run is
                        // per-recipient, since the recipients sheet needs each copy's name, size
                        // and SHA-256 even with manifests off.
                        if (ExportWriteManifest || perRecipient)
                        {
                            ExportStatus = "Fingerprinting " + Path.GetFileName(outFile) + "…";
                            // Digests of what was actually written beside the copy.
                            var files = await Task.Run(() => ExportSidecars.Files(
                                perFileWritten, cts.Token), cts.Token);
                            string manifestPath = null;
                            if (ExportWriteManifest)
                            {
                                var overlays = new List<ManifestOverlay>();
                                // Each enabled overlay kind is recorded with its rectangle from
                                // the shared context, its size and its opacity; the watermark also
                                // records the text this copy burned, or empty when it had none.
                                if (ExportShowIdentity)
                                    overlays.Add(new ManifestOverlay("Identity",
                                        ctx.OverlayRect(styles.Identity, BurnInSource.Package), styles.Identity.Size, styles.Identity.OpacityPct));
                                if (ExportShowTimecode)
                                    overlays.Add(new ManifestOverlay("Timecode",
                                        ctx.OverlayRect(styles.Timecode, BurnInSource.EssenceTimecode), styles.Timecode.Size, styles.Timecode.OpacityPct));
                                if (ExportShowWatermark)
                                    overlays.Add(new ManifestOverlay("Watermark",
                                        ctx.OverlayRect(styles.Watermark, BurnInSource.Watermark), styles.Watermark.Size, styles.Watermark.OpacityPct,
                                        recBurns.Find(b => b.Source == BurnInSource.Watermark)?.Text ?? ""));
                                if (ExportShowProvenance)
                                    overlays.Add(new ManifestOverlay("Provenance",
                                        ctx.OverlayRect(styles.Provenance, BurnInSource.Provenance), styles.Provenance.Size, styles.Provenance.OpacityPct));

                                // Schema 1: the tool line (the first line of the version text), a
                                // UTC round-trip timestamp, the package (CPL number 1-based, with
                                // -1 mapped to 1), the settings, and the file digests.
                                var manifest = new ExportManifest(1,
                                    "SelreRa DCP " + AboutWindow.VersionLine.Split('\n')[0],
                                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                                    new ManifestPackage(
                                        Path.GetFileName(folder.TrimEnd('/', '\\')),
                                        meta?.Title ?? "",
                                        meta?.CplId ?? "",
                                        SelectedCplIndex < 0 ? 1 : SelectedCplIndex + 1,
                                        meta?.ReelCount ?? 1,
                                        meta?.Fps ?? 0,
                                        meta?.PictureFormat ?? "",
                                        (meta?.DurationMs ?? 0) / 1000.0),
                                    new ManifestSettings(
                                        ExportPresetIndex >= 0
                                            ? ExportPresets.All[ExportPresetIndex].Name : "Custom",
                                        recipe.Describe(),
                                        ExportContainerExt,
                                        (new[] { "full", "1/2", "1/4", "1/8", "1/16", "1/32" })[lowres],
                                        audioLayout == ProxyAudioLayout.None ? "none"
                                            : audioLayout == ProxyAudioLayout.LoRoStereo ? "Lo/Ro stereo" : "5.1 surround",
                                        overlays,
                                        recFields.Recipient,
                                        // stamped values, not a second formatting pass: the
                                        // manifest names what the burn-ins carried
                                        recFields.Version,
                                        recFields.DateText,
                                        bars?.Top ?? 0, bars?.Bottom ?? 0)
                                    {
                                        // Slate and black durations are frame counts at the leader
                                        // rate divided by that rate, so 48 slate frames at 24 fps
                                        // give 2 s; both are 0 without a leader.
                                        Subtitles = hasSubs ? ExportSubtitleLabel() : "",
                                        SubtitleCuesNotBurned = subs?.SkippedCues ?? 0,
                                        BandTopPx = band.above, BandBottomPx = band.below, PreRollSeconds = preRoll,
                                        // The leader as it was drawn: the slate and the black
                                        // that follows it.
                                        PreRollSlateSeconds = preRoll > 0
                                            ? ExportPreRollSpec(null).SlateFramesAt(ExportLeaderFps) / ExportLeaderFps : 0,
                                        PreRollBlackSeconds = preRoll > 0
                                            ? ExportPreRollSpec(null).BlackFramesAt(ExportLeaderFps) / ExportLeaderFps : 0
                                    },
                                    files);
                                manifestPath = ExportSidecars.ManifestPath(outFile);
                                // Written as UTF-8 without a byte order mark.
                                File.WriteAllText(manifestPath, manifest.ToJson(), new UTF8Encoding(false));
                                Log("[export] manifest written: " + manifestPath);
                            }
                            // One row per fingerprinted copy, with the stamped version and date;
                            // the manifest column is empty when manifests are off.
                            written.Add(new RecipientRow(recipient, files[0].Name, files[0].Bytes,
                                files[0].Sha256, recFields.Version, recFields.DateText,
                                manifestPath == null ? "" : Path.GetFileName(manifestPath)));
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception eSide)
                    {
                        Log("[export] the files written with the copy could not be completed: " + eSide.Message);
                        ExportStatus = "Exported: " + Path.GetFileName(outFile)
                            + ", but the notes or manifest could not be written: " + eSide.Message;
                        if (recLastError == null) recLastError = eSide.Message;
                    }
                }

                // Only copies whose fingerprints completed are listed; a failed write of the sheet
                // is only logged and leaves the status unchanged.
                if (perRecipient && written.Count > 0)
                {
                    try
                    {
                        File.WriteAllText(SelreRa.Core.DCP.ExportSidecars.RecipientsSheetPath(ExportOutputPath),
                            RecipientsSheet.ToCsv(written), new UTF8Encoding(false));
                        Log("[export] recipients index written: "
                            + SelreRa.Core.DCP.ExportSidecars.RecipientsSheetPath(ExportOutputPath));
                    }
                    catch (Exception eS) { Log("[export] the recipients index could not be written: " + eS.Message); }
                }

                ExportProgress = 100;
                string stereoNote = stereoFallback ? " (5.1 unavailable here — used stereo)" : "";
                // Success needs every copy written and no failure; with more than three recipients
                // the names shorten, so 5 reads "A and 4 others". None written reports cancel or
                // the first error. Anything else, including a failed clean copy with all recipient
                // copies written, reports a written count.
                if (recipientsDone == forOutputs.Count && recFailed == 0)
                    ExportStatus = perRecipient
                        ? "Exported " + recipientsDone + " copies for "
                          + (recipientsDone > 3 ? forOutputs[0].recipient + " and " + (recipientsDone - 1) + " others"
                             : string.Join(", ", forOutputs.ConvertAll(o => o.recipient)))
                          + stereoNote
                        : ((stereoFallback ? "Exported (5.1 unavailable here — used stereo): " : "Exported: ")
                            + Path.GetFileName(lastWrittenPath ?? ExportOutputPath)
                            + (cleanPath != null ? " and " + Path.GetFileName(cleanPath) : "")
                            + (ExportWriteManifest ? " and manifest" : ""));
                else if (recipientsDone == 0)
                    ExportStatus = runCanceled ? "Export canceled."
                        : "Export failed: " + (recLastError ?? "unknown error");
                else
                    ExportStatus = (runCanceled ? "Canceled: " : "Stopped: ")
                        + recipientsDone + " of " + forOutputs.Count + " copies written"
                        + (recLastError != null && !runCanceled ? " (" + recLastError + ")" : "");
                // A non-null value marks the run incomplete for ExportRunEnd; side-file errors
                // alone leave it null because they do not count as failed copies.
                exportLastError = (recFailed > 0 || recipientsDone < forOutputs.Count)
                    ? (recLastError ?? "not all copies were written") : null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown by bar measuring or fingerprinting, or rethrown from
                // side-file work, ends here.
                ExportStatus = "Export canceled.";
                runCanceled = true;
            }
            catch (Exception eEx)
            {
                ExportStatus = "Export failed: " + eEx.Message;
                Log("[export] error: " + eEx.Message);
                exportLastError = eEx.Message; // an exception IS the explanation
            }
            finally
            {
                // Cleared again on every exit from the try, so each later attempt with the slate
                // needs a fresh acceptance.
                ExportSlateAccepted = false;
                if (runOpen) ExportRunEnd(runCanceled, exportLastError);
                IsExporting = false;
                // Only clear the field if it still points at this export's source.
                if (ReferenceEquals(_exportCts, cts)) _exportCts = null;
                // Disposed after the field is released; a newer export that has replaced the field
                // keeps its own source.
                cts.Dispose();
            }
        }
    }
}
