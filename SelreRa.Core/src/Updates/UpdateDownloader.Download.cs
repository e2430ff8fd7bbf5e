using System.Net;
using System.Net.Http.Headers;

namespace SelreRa.Core.Updates;

/// <summary>Downloads the published Mac installer into a folder. The part
/// file is kept between attempts: a dropped connection is continued with an
/// HTTP byte range (with <c>If-Range</c> on the file's ETag so a changed file
/// is never glued onto a partial one), and only a complete file that hashes
/// to the published SHA-256 is moved into place. A file that does not match
/// ends in <see cref="UpdateDownloadOutcome.HashMismatch"/>.
/// </summary>
public sealed class UpdateDownloader
{
    /// <summary>Appended to the file name until the download is complete and verified.</summary>
    public const string PartialSuffix = ".partial";

    /// <summary>
    /// Sits next to the part file; holds the ETag of the response the part file's bytes came from,
    /// so a resume only sends If-Range when those bytes are known to match.
    /// </summary>
    private const string ETagSuffix = ".etag";
    private const int ChunkBytes = 64 * 1024;

    /// <summary>How long the attempt must run before a time left is estimated
    /// from its rate: for the first moments that rate is not a rate.</summary>
    public static readonly TimeSpan RateWarmUp = TimeSpan.FromSeconds(3);

    /// <summary>The longest a single read may wait for bytes before the
    /// attempt is abandoned.</summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    /// <summary>
    /// Takes a folder and returns the free bytes on its volume; tests can pass their own.
    /// </summary>
    private readonly Func<string, long> _freeBytes;

    /// <param name="freeBytes">How much room the destination volume has; checked
    /// before the download starts.</param>
    public UpdateDownloader(HttpClient http, Func<string, long>? freeBytes = null)
    {
        _http = http;
        _freeBytes = freeBytes ?? SystemFreeBytes;
    }

    /// <summary>The file name the feed's URL names, or the constructed
    /// <c>SelreRa-{version}.dmg</c> when the feed does not name one.</summary>
    public static string FileName(UpdateFeed feed)
    {
        // A null or blank URL falls through to the constructed name. So does a URL whose path does
        // not end in .dmg, for example ".../download?id=7".
        var url = (feed.Url ?? "").Trim();
        if (url.Length > 0 && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var name = Path.GetFileName(uri.AbsolutePath);
            if (name.Length > 0 && name.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase))
                return name;
        }
        // The version is used as it stands. The feed parser has already trimmed it and rejected a
        // blank one.
        return "SelreRa-" + feed.Version + ".dmg";
    }

    public static string FinalPath(string folder, UpdateFeed feed)
        => Path.Combine(folder, FileName(feed));

    public static string PartialPath(string folder, UpdateFeed feed)
        => FinalPath(folder, feed) + PartialSuffix;

    /// <summary>True when the folder already holds the published, verified file.</summary>
    public static bool IsAlreadyDownloaded(string folder, UpdateFeed feed)
        => UpdateVerifier.Check(FinalPath(folder, feed), feed).Outcome == UpdateVerifyOutcome.Match;

    /// <summary>Downloads the published file into <paramref name="folder"/>, continuing
    /// a kept partial file, and moves it into place once it is verified.</summary>
    /// <param name="progress">Receives at most about ten updates a second.</param>
    public async Task<UpdateDownloadResult> DownloadAsync(
        UpdateFeed feed,
        UpdateSource source,
        string folder,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        // When Size is null, total stays 0, but the refusal on the next line returns before total
        // is used for anything else.
        var total = feed.Size ?? 0;
        if (feed.Size == null || string.IsNullOrWhiteSpace(feed.Sha256))
            return new UpdateDownloadResult(UpdateDownloadOutcome.Refused, null, 0, total,
                "the update information does not say the file's size and fingerprint");

        // A null link means the source would not hand out a download URL for this feed. Nothing is
        // fetched from a link the source did not return.
        var url = source.InAppDownloadUrl(feed);
        if (url == null)
            return new UpdateDownloadResult(UpdateDownloadOutcome.Refused, null, 0, total,
                "the download link is not on DorsaDex's download site");

        var final = FinalPath(folder, feed);
        var partial = PartialPath(folder, feed);
        var etagFile = partial + ETagSuffix;

        // Already downloaded → no network at all.
        if (File.Exists(final))
        {
            // An existing final file is never overwritten. A mismatch is reported so the user can
            // move it, and the download does not start.
            var had = UpdateVerifier.Check(final, feed);
            return had.Outcome == UpdateVerifyOutcome.Match
                ? new UpdateDownloadResult(UpdateDownloadOutcome.AlreadyDownloaded, final, total, total, had.Why)
                : new UpdateDownloadResult(UpdateDownloadOutcome.CannotSave, null, 0, total,
                    Path.GetFileName(final) + " is already in the folder and is not the published file (" + had.Why + "). Move it aside and try again");
        }

        try { Directory.CreateDirectory(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new UpdateDownloadResult(UpdateDownloadOutcome.CannotSave, null, 0, total, e.Message);
        }

        long resumeFrom = 0;
        string? resumeEtag = null;
        if (File.Exists(partial))
        {
            resumeFrom = new FileInfo(partial).Length;
            // A part file at least as long as the published size cannot be continued. Asking for a
            // range starting at or past the end would only get a 416, so it is discarded here.
            if (resumeFrom >= total)
            {
                // Already complete but never verified (crash between last write and rename).
                TryDelete(partial); TryDelete(etagFile);
                resumeFrom = 0;
            }
            else if (File.Exists(etagFile))
            {
                // The ETag is sent back exactly as the server gave it, quotes included, because
                // If-Range compares it literally.
                resumeEtag = File.ReadAllText(etagFile).Trim();
            }
        }

        // Only the bytes still missing are needed. For example, with 40 MB of a 100 MB file on
        // disk, 60 MB of free space is enough.
        var freeNeeded = total - resumeFrom;
        var free = _freeBytes(folder);
        if (free < freeNeeded)
            return new UpdateDownloadResult(UpdateDownloadOutcome.NoRoom, null, resumeFrom, total, "not enough room", free);

        var received = resumeFrom;
        // Resumed bytes are excluded so they do not inflate the rate. received counts them;
        // sinceStart does not.
        var clock = System.Diagnostics.Stopwatch.StartNew();  // rate over THIS attempt only
        long sinceStart = 0;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (resumeFrom > 0)
            {
                req.Headers.Range = new RangeHeaderValue(resumeFrom, null);
                if (!string.IsNullOrEmpty(resumeEtag))
                    req.Headers.TryAddWithoutValidation("If-Range", resumeEtag);
            }

            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            var status = (int)resp.StatusCode;
            // Redirects are treated as a failure instead of being followed. If the client followed
            // them itself, a 3xx would never reach this check.
            if (status >= 300 && status < 400)
                return new UpdateDownloadResult(UpdateDownloadOutcome.ConnectionLost, null, received, total,
                    "the server redirected the download" + (resp.Headers.Location is { } l ? " to " + l.Host : "") + ", which is not allowed");

            // A 200 in answer to a range request means the server sent the whole file. The old
            // part file is dropped and this body is written from byte 0.
            if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable ||
                (resumeFrom > 0 && resp.StatusCode == HttpStatusCode.OK))
            {
                // The file changed under us (ETag mismatch returns 200 with the whole file),
                // or our partial is past its end (crash mid-finalize): start over.
                TryDelete(partial); TryDelete(etagFile);
                resumeFrom = 0; received = 0;
                // After a 416, the part file and its ETag are already deleted, so the next attempt
                // starts clean. This attempt stops here.
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    return new UpdateDownloadResult(UpdateDownloadOutcome.ConnectionLost, partial, 0, total,
                        "the server would not continue the download; it starts over on Try Again");
            }
            else if (!resp.IsSuccessStatusCode)
            {
                // The part file is kept after other error statuses so a later attempt can still
                // continue it.
                return new UpdateDownloadResult(UpdateDownloadOutcome.ConnectionLost,
                    File.Exists(partial) ? partial : null, received, total,
                    "the server answered HTTP " + status);
            }

            // Any other success answer to a Range request is not a continuation:
            // never resume on it.
            if (resumeFrom > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
            {
                TryDelete(partial); TryDelete(etagFile);
                resumeFrom = 0; received = 0;
            }

            // The ETag file is rewritten on every response. A response without an ETag removes the
            // old one, so stale bytes can never be vouched for by it.
            var etag = resp.Headers.ETag?.Tag;
            if (!string.IsNullOrEmpty(etag))
                File.WriteAllText(etagFile, etag);
            else
                TryDelete(etagFile);

            await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Append only when a true 206 continuation was accepted. Otherwise Create truncates
            // anything left in the part file.
            await using var file = OpenPart(partial, append: resumeFrom > 0);
            var buffer = new byte[ChunkBytes];
            var lastReport = -1L;
            var reportClock = System.Diagnostics.Stopwatch.StartNew();
            Report(progress, received, total, resumeFrom, 0, null);

            // Each read gets its own timeout, so a stalled connection ends the attempt.
            while (received < total)
            {
                // Reads are capped at the published size, so a body longer than advertised never
                // writes past total bytes.
                var want = (int)Math.Min(buffer.Length, total - received);
                int n;
                using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    readCts.CancelAfter(ReadTimeout);
                    // The linked token cancels either on the caller's token or after ReadTimeout.
                    // The when filter tells these apart: only the timeout becomes an IOException,
                    // which leads to ConnectionLost.
                    try { n = await body.ReadAsync(buffer.AsMemory(0, want), readCts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    { throw new IOException("no bytes arrived for " + (int)ReadTimeout.TotalSeconds + " seconds"); }
                }
                // The server ending the body early falls through to the short-download check
                // below.
                if (n <= 0) break;

                // Write failures are wrapped so they become CannotSave instead of being mistaken
                // for a network loss in the IOException handler.
                try { await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { throw new SaveException(e); }

                received += n;
                sinceStart += n;

                // lastReport < 0 forces a report after the first chunk. The received == total
                // check makes sure the final 100% report always goes out.
                if (reportClock.ElapsedMilliseconds >= 100 || received == total || lastReport < 0)
                {
                    var secs = clock.Elapsed.TotalSeconds;
                    var rate = secs > 0 ? sinceStart / secs : 0;
                    // No estimate is given during warm-up. Example: 6 MB in 3 s is 2 MB/s, so 40
                    // MB still to go gives 20 s left.
                    var left = clock.Elapsed >= RateWarmUp && rate > 0
                        ? TimeSpan.FromSeconds((total - received) / rate)
                        : (TimeSpan?)null;
                    Report(progress, received, total, resumeFrom, rate, left);
                    lastReport = received;
                    reportClock.Restart();
                }
            }
            await file.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancelling removes the part file and its ETag, so a cancelled download is never
            // resumed.
            TryDelete(partial); TryDelete(etagFile);
            return new UpdateDownloadResult(UpdateDownloadOutcome.Cancelled, null, received, total, "cancelled");
        }
        catch (SaveException se)
        {
            // What was written so far stays on disk so a retry continues from its end.
            return new UpdateDownloadResult(UpdateDownloadOutcome.CannotSave,
                File.Exists(partial) ? partial : null, received, total, se.InnerException!.Message);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            return new UpdateDownloadResult(UpdateDownloadOutcome.ConnectionLost,
                File.Exists(partial) ? partial : null, received, total, e.Message);
        }

        if (received < total)
        {
            // Stream ended (without cancellation and without reporting an error) at the wrong byte.
            if (received == resumeFrom && resumeFrom == 0) TryDelete(partial);
            return new UpdateDownloadResult(UpdateDownloadOutcome.ConnectionLost,
                File.Exists(partial) ? partial : null, received, total,
                "the connection was lost after " + received + " of " + total + " bytes");
        }

        // Bytes are final. Verify, then move into place.
        TryDelete(etagFile);
        // Accept checks the size and hash of the part file and moves it to the final path only on
        // a match. Anything else returns null for the path.
        var accepted = UpdateVerifier.Accept(partial, final, feed);
        return accepted.Outcome switch
        {
            UpdateVerifyOutcome.Match => new UpdateDownloadResult(UpdateDownloadOutcome.Ready, final, total, total, accepted.Why),
            UpdateVerifyOutcome.SizeMismatch => new UpdateDownloadResult(UpdateDownloadOutcome.SizeMismatch, null, received, total, accepted.Why),
            UpdateVerifyOutcome.HashMismatch => new UpdateDownloadResult(UpdateDownloadOutcome.HashMismatch, null, received, total, accepted.Why),
            _ => new UpdateDownloadResult(UpdateDownloadOutcome.CannotSave, null, received, total, accepted.Why),
        };
    }

    private static void Report(IProgress<UpdateProgress>? p, long received, long total, long from, double rate, TimeSpan? left)
    {
        p?.Report(new UpdateProgress(received, total, from, rate, left));
    }

    private static FileStream OpenPart(string partial, bool append)
    {
        try
        {
            return new FileStream(partial,
                append ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: ChunkBytes, useAsync: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SaveException(e);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed class SaveException : Exception
    {
        public SaveException(Exception inner) : base(inner.Message, inner) { }
    }

    public static long SystemFreeBytes(string folder)
    {
        // If the free space cannot be read, the room check is skipped rather than blocking the
        // download.
        try { return new DriveInfo(folder).AvailableFreeSpace; }
        catch (Exception) { return long.MaxValue; }
    }
}
