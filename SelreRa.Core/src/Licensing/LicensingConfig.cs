namespace SelreRa.Core.Licensing;

/// <summary>Vendor/account configuration. The API key is deliberately NOT here.</summary>
public sealed record LicensingConfig
{
    /// <summary>Human-readable product name surfaced to users.</summary>
    public string ProductName { get; init; } = "SelreRa DCP";

    /// <summary>The product URL slug from the storefront product page. Internal id only.</summary>
    public string ProductSlug { get; init; } = "raldenix-dcp-validator";

    /// <summary>Apple Developer Team ID this build is signed under.</summary>
    public string SigningTeamId { get; init; } = "YOUR_APPLE_TEAM_ID";

    /// <summary>Keygen account id.</summary>
    public string KeygenAccountId { get; init; } = "";

    /// <summary>Keygen product id/slug for this tool.</summary>
    public string KeygenProductId { get; init; } = "";

    /// <summary>Keygen API base, e.g. https://api.keygen.sh for cloud or a self-hosted URL.</summary>
    public string KeygenApiBase { get; init; } = "https://api.keygen.sh";

    /// <summary>Signing scheme of the offline license file.</summary>
    public SigningScheme OfflineFileScheme { get; init; }

    /// <summary>RSA verify-only public key (PEM).</summary>
    public string OfflineVerifyPublicKey { get; init; } = "";

    /// <summary>Ed25519 verify key for offline license files.</summary>
    public string OfflineVerifyEd25519KeyHex { get; init; } = "";

    /// <summary>
    /// Maximum grace window: a cached license stays usable offline for at most this many days
    /// past the last observed time before the gate locks. Default 10 days.
    /// </summary>
    public int OfflineGraceDays { get; init; } = 10;
}
