namespace SelreRa.Core.Licensing;

/// <summary>Where a licence stands. Only Valid and OfflineGrace are entitled.</summary>
public enum LicenseState
{
    NotActivated,
    Valid,
    OfflineGrace,
    Expired,
    Suspended,
    Revoked,
    TooManyMachines,
    NotFound,
    Invalid,
    Active = Valid,
    GraceWindow = OfflineGrace,
    OfflineValid = OfflineGrace,
    Overdeployed = TooManyMachines,
    SeatLimitReached = TooManyMachines,
}

/// <summary>How an offline licence file is signed.</summary>
public enum SigningScheme { Ed25519 }

/// <summary>The last word on a snapshot, and the secret the core validator runs under.</summary>
public interface ILicenseGate
{
    LicenseSnapshot Evaluate(LicenseSnapshot candidate);
    bool TryDeriveCoreSecret(LicenseSnapshot candidate, out byte[] secret);
}

/// <summary>The last good licence and the latest server time seen, against clock roll-back.</summary>
public interface ILicenseCache
{
    LicenseSnapshot? LastGood { get; }
    DateTimeOffset HighWaterUtc { get; }
    void Save(LicenseSnapshot s, DateTimeOffset observedUtc);
    void Observe(DateTimeOffset observedUtc);
}

/// <summary>The licence server.</summary>
public interface IKeygenClient
{
    Task<KeygenValidation> ValidateKeyAsync(string licenseKey, string fingerprint, CancellationToken ct = default);
    Task<KeygenActivation> ActivateMachineAsync(string licenseKey, string fingerprint, CancellationToken ct = default);
    Task<bool> DeactivateMachineAsync(string licenseKey, string machineId, CancellationToken ct = default);
    Task<string?> CheckOutLicenseFileAsync(string licenseKey, string fingerprint, int ttlDays, CancellationToken ct = default);
}

/// <summary>A stable identity for this machine.</summary>
public interface IMachineFingerprint
{
    string Compute();
}

/// <summary>Checks an offline licence file's signature and window.</summary>
public interface ILicenseFileVerifier
{
    LicenseSnapshot Verify(string file, DateTimeOffset now);
}
