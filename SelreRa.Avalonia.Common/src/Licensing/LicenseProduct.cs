namespace SelreRa.Avalonia.Common.Licensing;

/// <summary>
/// The per-app identity + compiled Keygen config. Each .NET app instantiates this with its own name,
/// Keygen product id, and enforcement flags; the rest of the licensing stack is shared.
///
/// EnforceLicensing gates the activation lock in a packaged build (LicenseOverrides.EnforcementActive);
/// EnforceNativeGate enables the native license gate; MigrateLegacyFiles carries a pre-rename support
/// folder over into the current one.
/// </summary>
public sealed record LicenseProduct(string Name, string KeygenProductId,
    bool EnforceLicensing, bool EnforceNativeGate, bool MigrateLegacyFiles = false);
