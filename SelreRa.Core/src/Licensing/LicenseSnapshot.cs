namespace SelreRa.Core.Licensing;

/// <summary>
/// An immutable license record. This is also the token in the offline fallback path:
/// it is persisted locally and honoured past its expiry for a bounded grace window.
/// </summary>
public sealed record LicenseSnapshot(
    LicenseState State,
    LicenseEntitlements Entitlements,
    DateTimeOffset? ExpiresUtc,
    string? MachineId,
    DateTimeOffset CheckedUtc,
    string? Detail = null)
{
    /// <summary>True when the app should run the core validator.</summary>
    public bool IsEntitled => State is LicenseState.Valid or LicenseState.OfflineGrace;

    /// <summary>
    /// No expiry and no machine id, so this snapshot is never entitled and carries no binding.
    /// </summary>
    public static LicenseSnapshot NotActivated(DateTimeOffset now, string? detail = null) =>
        new(LicenseState.NotActivated, LicenseEntitlements.None, null, null, now, detail);

    /// <summary>
    /// Same empty shape as NotActivated; only the state differs, which is what the gate and UI key
    /// on.
    /// </summary>
    public static LicenseSnapshot Invalid(DateTimeOffset now, string? detail = null) =>
        new(LicenseState.Invalid, LicenseEntitlements.None, null, null, now, detail);
}
