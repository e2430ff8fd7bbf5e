namespace SelreRa.Core.Licensing;

/// <summary>
/// Orchestrates online activation/validation, falling back to a bounded-grace cached grant when
/// the host is off-network at launch. The decision is delegated to an injectable
/// <see cref="ILicenseGate"/>.
/// </summary>
public sealed class LicenseService
{
    private readonly IKeygenClient _keygen;
    private readonly IMachineFingerprint _fp;
    private readonly ILicenseGate _gate;
    private readonly ILicenseCache _cache;
    private readonly LicensingConfig _cfg;
    private readonly Func<DateTimeOffset> _localNow;
    private readonly ILicenseFileVerifier? _fileVerifier;

    public LicenseService(
        IKeygenClient keygen,
        IMachineFingerprint fingerprint,
        ILicenseGate gate,
        LicensingConfig config,
        ILicenseCache? cache = null,
        Func<DateTimeOffset>? localNow = null,
        ILicenseFileVerifier? fileVerifier = null)
    {
        _keygen = keygen;
        _fp = fingerprint;
        _gate = gate;
        _cfg = config;
        // Without a supplied cache the grant lives only in memory, so offline grace cannot survive
        // a restart.
        _cache = cache ?? new InMemoryLicenseCache();
        // Injectable clock: every time comparison below uses this, so tests can move time forward
        // or back.
        _localNow = localNow ?? (() => DateTimeOffset.UtcNow);
        _fileVerifier = fileVerifier;
    }

    /// <summary>First-time activation: registers this machine against the key, then validates.</summary>
    public async Task<LicenseSnapshot> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var fp = _fp.Compute();
        KeygenActivation act;
        try
        {
            act = await _keygen.ActivateMachineAsync(licenseKey, fp, ct);
        }
        catch (Exception ex)
        {
            // Transport or API exceptions become an Invalid snapshot instead of propagating, and
            // this path skips the cache and the gate.
            return LicenseSnapshot.Invalid(_localNow(), $"activate failed: {ex.Message}");
        }

        // A rejected activation keeps Keygen's state and detail but grants no entitlements and is
        // not cached.
        if (!act.Ok)
        {
            return new LicenseSnapshot(
                act.State, LicenseEntitlements.None, null, null, _localNow(), act.Detail);
        }

        // Activation alone grants nothing; the validate step is what caches the grant and runs it
        // through the gate.
        return await ValidateOnLaunchAsync(licenseKey, ct);
    }

    /// <summary>Removes the given machine's activation.</summary>
    public Task<bool> DeactivateAsync(string licenseKey, string machineId, CancellationToken ct = default)
        => _keygen.DeactivateMachineAsync(licenseKey, machineId, ct);

    /// <summary>
    /// Offline-from-the-start path: validates a downloaded license file with the configured
    /// verifier. No network; clock rollback is refused.
    /// </summary>
    public LicenseSnapshot ValidateOfflineFile(string licenseFileContents)
    {
        var now = _localNow();

        if (_fileVerifier is null)
            return _gate.Evaluate(LicenseSnapshot.NotActivated(now, "no offline license-file verifier configured"));

        // Refuse when local time is earlier than the latest time already seen, so winding the
        // clock back cannot revive a file past its expiry.
        if (now < _cache.HighWaterUtc)
            return _gate.Evaluate(LicenseSnapshot.Invalid(now, "clock rolled back below last-seen time"));

        var snap = _fileVerifier.Verify(licenseFileContents, now);
        return _gate.Evaluate(snap);
    }

    /// <summary>
    /// The launch-time check. Tries Keygen over the network first; if that fails (off-network),
    /// falls back to a persisted grant within the grace window.
    /// </summary>
    public async Task<LicenseSnapshot> ValidateOnLaunchAsync(string licenseKey, CancellationToken ct = default)
    {
        var now = _localNow();

        // An empty or whitespace key never reaches the network or the cache.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return _gate.Evaluate(LicenseSnapshot.NotActivated(now));

        var fp = _fp.Compute();

        try
        {
            var val = await _keygen.ValidateKeyAsync(licenseKey, fp, ct);
            // CheckedUtc takes server time, not local time, so a skewed local clock does not shape
            // the cached record.
            var snap = new LicenseSnapshot(
                val.State, val.Entitlements, val.ExpiresUtc,
                fp, val.ServerTimeUtc, val.Detail);

            // Only a Valid result replaces the cached grant; any other answer just advances the
            // high-water mark, so a later offline launch still uses the last good grant.
            if (snap.State == LicenseState.Valid)
                _cache.Save(snap, val.ServerTimeUtc);
            else
                _cache.Observe(val.ServerTimeUtc);

            // Every result, including cached ones, passes through the gate, which has the final
            // say on the state.
            return _gate.Evaluate(snap);
        }
        catch (Exception)
        {
            // Network/API failure → evaluate the cached grant locally (grace or invalid).
            return _gate.Evaluate(EvaluateOffline(now));
        }
    }

    /// <summary>
    /// Check order matters: missing cache, machine mismatch, rollback, hard expiry, then grace. Any
    /// failure ends the check, and only an entry that passes all of them becomes OfflineGrace.
    /// </summary>
    private LicenseSnapshot EvaluateOffline(DateTimeOffset localNow)
    {
        var cached = _cache.LastGood;
        if (cached is null)
            return LicenseSnapshot.Invalid(localNow, "offline and no cached license on this machine — connect once and relaunch");

        // Machine-bind: a token copied to another machine fails the fingerprint check.
        if (!string.Equals(cached.MachineId, _fp.Compute(), StringComparison.Ordinal))
            return LicenseSnapshot.Invalid(localNow, "cached license belongs to a different machine");

        // Cheap rollback defence: the high-water mark only rises with observed server time.
        if (localNow < _cache.HighWaterUtc)
            return LicenseSnapshot.Invalid(localNow, "clock rolled back below last-seen time");

        // Real hard expiry ends the grace window.
        if (cached.ExpiresUtc is { } exp && localNow >= exp)
            return cached with { State = LicenseState.Expired, CheckedUtc = localNow, Detail = "expired (offline)" };

        // The grace deadline is anchored to the high-water mark, not to the possibly-skewed local now.
        var graceDeadline = _cache.HighWaterUtc.AddDays(_cfg.OfflineGraceDays);
        // Example: high-water June 1 with 10 grace days gives a June 11 deadline; June 11 itself
        // still passes, one tick later fails.
        if (localNow > graceDeadline)
            return cached with { State = LicenseState.Expired, CheckedUtc = localNow, Detail = "offline grace elapsed" };

        return cached with { State = LicenseState.OfflineGrace, CheckedUtc = localNow, Detail = "offline grace" };
    }
}
