namespace SelreRa.Core.DCP;

/// <summary>
/// Active means the proxy is in use now, not merely ready.
/// </summary>
public enum PlaylistItemProxyStatus { None, Ready, Active, Stale, Generating }

/// <summary>What a show's preflight asks before it starts.</summary>
public interface IShowPreflightProbe
{
    /// <summary>
    /// Each probe answers one preflight question without starting playback.
    /// </summary>
    bool FolderExists(string path);

    IReadOnlyList<CompositionFacts> Compositions(string packagePath);

    bool HasKey(string keyId);

    bool ProxyUsable(int index);
}
