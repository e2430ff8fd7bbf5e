using System.IO;
using System.Net;
using System.Net.Http;

namespace SelreRa.Core.Updates;

/// <summary>
/// Reads the update feed, from a local file when one is given, otherwise from
/// the update server. The feed is checked before anything trusts a field of it.
/// </summary>
public sealed class UpdateFeedClient
{
    /// <summary>How long one fetch waits on a lying server.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Test environment variable naming a local feed file, so a signed and a
    /// forged sample can be pointed at the real verification code without a
    /// live server.
    /// </summary>
    public const string DevFeedVar = "SELRERA_DEV_UPDATE_FEED";

    private readonly HttpClient _http;
    private readonly string _publicKeyHex;
    private readonly string? _devFeedPath;

    /// <param name="http">A client that does not follow redirects.</param>
    /// <param name="publicKeyHex">
    /// The key a feed must be signed with. Defaults to the key compiled into
    /// this build.
    /// </param>
    /// <param name="devFeedPath">
    /// An explicit local feed file, read instead of the network when it exists.
    /// </param>
    public UpdateFeedClient(HttpClient http,
        string publicKeyHex = UpdateFeedTrust.FeedPublicKeyHex, string? devFeedPath = null)
        => (_http, _publicKeyHex, _devFeedPath) = (http, publicKeyHex, devFeedPath);

    /// <summary>
    /// Returns Ok only with a feed that parsed and passed the product, variant and signature
    /// checks; every other outcome carries a null feed and a reason for the status line.
    /// </summary>
    public async Task<UpdateFeedResult> FetchAsync(
        UpdateSource source, CancellationToken ct = default)
    {
        // Read from the local feed file when there is one, otherwise from the server.
        string text;
        try
        {
            // A set path that does not exist falls through to the network instead of failing.
            var dev = _devFeedPath;
            if (dev is { Length: > 0 } && File.Exists(dev))
            {
                text = await File.ReadAllTextAsync(dev, ct).ConfigureAwait(false);
            }
            else
            {
                // The linked source keeps the caller's cancellation and adds the timeout, so the
                // catch below can tell which one fired.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(Timeout);
                // The tick count makes each request URL distinct, so a cache between here and the
                // server cannot answer with an older feed.
                using var resp = await _http
                    .GetAsync(source.FeedUrl + "?t=" + DateTime.UtcNow.Ticks, cts.Token)
                    .ConfigureAwait(false);

                // A missing feed file means the product has no release yet, reported as
                // NotPublished rather than Unreachable.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    // Only the file name is shown, e.g. latest-agent.json for a FeedUrl ending in
                    // /downloads/latest-agent.json.
                    var name = Path.GetFileName(new Uri(source.FeedUrl).AbsolutePath);
                    return new UpdateFeedResult(null, UpdateFeedOutcome.NotPublished,
                        $"DorsaDex has not published update information for this app yet ({name} is not on the download site).");
                }
                if (!resp.IsSuccessStatusCode)
                    return new UpdateFeedResult(null, UpdateFeedOutcome.Unreachable,
                        $"Could not reach the update server (HTTP {(int)resp.StatusCode}).");
                text = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired and the caller did not cancel; a caller's
            // cancellation propagates.
            return new UpdateFeedResult(null, UpdateFeedOutcome.Unreachable,
                $"Could not reach the update server (no answer within {(int)Timeout.TotalSeconds} seconds).");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Network, file and other failures become Unreachable; a cancellation is excluded so
            // it is never reported as a server problem.
            return new UpdateFeedResult(null, UpdateFeedOutcome.Unreachable,
                "Could not reach the update server (" + ex.Message + ").");
        }

        // A null from Parse means the text is not a feed at all, kept apart from a feed that
        // parses but fails verification.
        var feed = UpdateFeed.Parse(text);
        if (feed is null)
            return new UpdateFeedResult(null, UpdateFeedOutcome.Unreadable,
                "The update information on the server could not be read.");

        // The feed is verified before anything below trusts a field of it.
        if (!UpdateFeedTrust.IsTrustedFor(feed, source.ProductId, source.Variant,
                out var why, _publicKeyHex))
            return new UpdateFeedResult(null, UpdateFeedOutcome.NotTrusted,
                "The update information on the server could not be verified, so it was not used: "
                + why + ".",
                RefusedVersion: feed.Version);

        return new UpdateFeedResult(feed, UpdateFeedOutcome.Ok, "");
    }
}
