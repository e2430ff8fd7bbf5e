/*
 * Immutable preview proxy and playback settings, with a shared Default instance that callers can
 * copy and adjust using with-expressions.
 */
namespace SelreRa.Core.DCP;

/// <summary>
/// Preview proxy/playback knobs.
/// </summary>
public record PreviewPreferences(
    string ProxyDir,
    int ProxyLowres,
    int OndemandLowres,
    ProxyAudioLayout ProxyAudioLayout,
    DcpAudioSource AudioSource,
    bool DeleteProxiesOnQuit,
    bool ForceCpuDecode,
    int DirectLowres)
{
    /// <summary>
    /// Proxies go in a RaldenixProxies folder under the user's Videos folder and are kept on quit;
    /// both lowres levels start at 2, direct at 0, with 5.1 proxy audio.
    /// </summary>
    public static readonly PreviewPreferences Default = new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "RaldenixProxies"),
        ProxyLowres: 2,
        OndemandLowres: 2,
        ProxyAudioLayout.Multichannel51,
        DcpAudioSource.Proxy,
        DeleteProxiesOnQuit: false,
        ForceCpuDecode: false,
        DirectLowres: 0);
}
