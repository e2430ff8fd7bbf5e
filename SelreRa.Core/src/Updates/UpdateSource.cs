namespace SelreRa.Core.Updates;

/// <summary>
/// Where this build looks for updates, as inert data so the tests can say what
/// an installation reads without touching the network.
/// </summary>
public sealed record UpdateSource(
    string ProductId,
    string Variant,
    string FeedUrl,
    string FallbackDmgUrl,
    string DownloadHost = UpdateSource.DefaultDownloadHost,
    string DownloadPathPrefix = UpdateSource.DefaultDownloadPathPrefix)
{
    public const string DefaultDownloadHost = "downloads.example";
    public const string DefaultDownloadPathPrefix = "/downloads/";

    /// <summary>
    /// Allows a plain-http loopback download URL, for test runs only.
    /// <c>false</c> on every real source.
    /// </summary>
    public bool AllowLoopbackDownloads { get; init; }

    /// <summary>The feed file name on the download site.</summary>
    /// <remarks>
    /// <c>dcp</c> uses <c>latest.json</c> and its <c>agent</c> variant
    /// <c>latest-agent.json</c>; every other product has its own
    /// <c>latest-&lt;product&gt;.json</c>.
    /// </remarks>
    public static string FeedFileName(string productId, string variant) =>
        string.Equals(productId, "dcp", StringComparison.Ordinal)
            ? (string.Equals(variant, "agent", StringComparison.Ordinal) ? "latest-agent.json" : "latest.json")
            : "latest-" + productId + ".json";

    /// <summary>A source on the download site: the product's feed file and a fallback disk image.</summary>
    public static UpdateSource For(string productId, string variant,
        string downloadsBaseUrl, string artifact, string? fallbackDmgUrl = null)
    {
        if (!downloadsBaseUrl.EndsWith('/')) downloadsBaseUrl += "/";
        return new UpdateSource(productId, variant,
            FeedUrl: downloadsBaseUrl + FeedFileName(productId, variant),
            FallbackDmgUrl: fallbackDmgUrl ?? downloadsBaseUrl + artifact + "-latest-arm64.dmg",
            DownloadHost: DefaultDownloadHost,
            DownloadPathPrefix: DefaultDownloadPathPrefix);
    }

    /// <summary>
    /// The feed's own download URL if it is allowed, otherwise this source's
    /// fallback one, as checked by
    /// <see cref="UpdateFeedTrust.SafeDownloadUrl(string?, string, string, string)"/>.
    /// </summary>
    public string BrowserDownloadUrl(UpdateFeed? feed) =>
        UpdateFeedTrust.SafeDownloadUrl(feed?.Url, FallbackDmgUrl, DownloadHost, DownloadPathPrefix);

    /// <summary>
    /// The in-app download's URL: the feed's own <c>url</c>, the same check
    /// <see cref="BrowserDownloadUrl"/> applies, and nothing made up around a
    /// refused one: <c>null</c> instead (<see cref="UpdateState.LinkRefused"/>).
    /// A loopback <c>http://</c> URL with a <c>.dmg</c> path is trusted too,
    /// but only on a source that asked for it
    /// (<see cref="AllowLoopbackDownloads"/>).
    /// </summary>
    public string? InAppDownloadUrl(UpdateFeed? feed)
    {
        // A feed without a url gives null here, unlike BrowserDownloadUrl, which falls back.
        var url = feed?.Url;
        if (url is not { Length: > 0 }) return null;

        // "" as the fallback turns a refusal into an empty string, told apart from a URL below.
        var safe = UpdateFeedTrust.SafeDownloadUrl(url, "", DownloadHost, DownloadPathPrefix);
        if (safe.Length > 0) return safe;
        // The loopback branch is reached only after the strict check refused the URL, and only on
        // a source that set AllowLoopbackDownloads.
        if (AllowLoopbackDownloads
            && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttp
            && u.IsLoopback
            && u.AbsolutePath.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase))
            return u.AbsoluteUri;

        return null;
    }
}
