using System;

namespace SelreRa.Avalonia.Common.Licensing;

/// <summary>
/// Env-var overrides for the Keygen licensing config (dev/QA).
///
/// In a packaged build these are IGNORED — the caller always falls back to the compiled config — so a
/// bad env var cannot disable a paid app's entitlement enforcement or swap its product/key.
/// </summary>
public static class LicenseOverrides
{
    /// <summary>When set to <c>1</c> in an unpackaged (dev) build, the activation gate is enforced.
    /// Ignored in a packaged build.</summary>
    public const string Enforce = "RALDENIX_ENFORCE_LICENSE";

    /// <summary>Override for the Keygen account id (<see cref="SelreRa.Core.Licensing.LicensingConfig.KeygenAccountId"/>). Ignored in a packaged build.</summary>
    public const string Account = "RALDENIX_KEYGEN_ACCOUNT";

    /// <summary>Override for the embedded Ed25519 verifying key (<see cref="SelreRa.Core.Licensing.LicensingConfig.OfflineVerifyEd25519KeyHex"/>). Ignored in a packaged build.</summary>
    public const string VerifyKey = "RALDENIX_KEYGEN_ED25519_KEY";

    /// <summary>Override for the Keygen API base (<see cref="SelreRa.Core.Licensing.LicensingConfig.KeygenApiBase"/>). Ignored in a packaged build.</summary>
    public const string ApiBase = "RALDENIX_KEYGEN_API";

    /// <summary>Override for the Keygen product id (<see cref="SelreRa.Core.Licensing.LicensingConfig.KeygenProductId"/>). Ignored in a packaged build.</summary>
    public const string Product = "RALDENIX_KEYGEN_PRODUCT";

    /// <summary>
    /// The effective override value for <paramref name="name"/>, or <c>null</c> (meaning "use the
    /// compiled default") when we are packaged. Otherwise <c>env(name)</c>.
    /// <para><paramref name="packaged"/> is injected so the packaged-build guard
    /// (<see cref="BuildVariant.IsPackaged"/>) is unit-testable without an actual bundle.</para>
    /// </summary>
    public static string? Read(string name, bool packaged, Func<string, string?>? env = null)
        => packaged ? null : (env ?? Environment.GetEnvironmentVariable)(name);

    /// <summary>
    /// Whether the activation lock is in effect: in a packaged build the per-app build flag decides;
    /// otherwise only the <c>RALDENIX_ENFORCE_LICENSE=1</c> dev override turns it on.
    /// </summary>
    public static bool EnforcementActive(bool enforceLicensing, bool packaged, string? enforceEnv)
        => packaged ? enforceLicensing : enforceEnv == "1";

    /// <inheritdoc cref="EnforcementActive(bool,bool,string?)"/>
    public static bool EnforcementActive(bool enforceLicensing)
        => EnforcementActive(enforceLicensing, BuildVariant.IsPackaged, Read(Enforce, BuildVariant.IsPackaged));
}
