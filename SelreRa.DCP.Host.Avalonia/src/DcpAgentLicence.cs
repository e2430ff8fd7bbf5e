using SelreRa.Core.Licensing;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// Whether this host's licence allows the agent engine to act.
/// </summary>
internal static class DcpAgentLicence
{
    /// <summary>
    /// Reading Runtime first runs LicenseComposition's static constructor, which installs it as
    /// LicenseRuntime.Current.
    /// </summary>
    public static bool Allows() => LicenseComposition.Runtime.AllowsAgent();
}
