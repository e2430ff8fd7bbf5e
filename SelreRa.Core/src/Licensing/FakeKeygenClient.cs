/*
 * Keeps each license in a dictionary keyed by license key, holding its policy, suspended and
 * revoked flags, and the fingerprints of activated machines. Seed must register a key before any
 * async method can succeed; Suspend and Revoke only flip flags on existing records. Activation
 * adds fingerprints up to the policy's cap, validation needs an activated fingerprint and judges
 * expiry against ServerNowUtc, and deactivation removes it. Every async method completes
 * synchronously and ignores its token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa.Core.Licensing;

/// <summary>In-memory Keygen stand-in: exercises every server-authoritative path (activate,
/// seat cap, validate, suspend, revoke, deactivate) without HTTP — the conformance suite's
/// license-server half.</summary>
public sealed class FakeKeygenClient : IKeygenClient
{
    public sealed class Policy
    {
        public string Sku = "";
        public LicenseEntitlements Entitlements = LicenseEntitlements.None;
        /// <summary>
        /// Seat cap checked at activation: with 1, a second distinct fingerprint is refused until
        /// the first is deactivated; with 0, no activation can succeed.
        /// </summary>
        public int MaxMachines = 1;
        public DateTimeOffset? ExpiresUtc;
    }

    private sealed class Record
    {
        public Policy Policy = new();
        public bool Suspended, Revoked;
        public readonly List<string> Machines = new();
    }

    private readonly Dictionary<string, Record> _licenses = new();

    /// <summary>Server clock. Tests can advance this while the customer clock stays put.</summary>
    public DateTimeOffset ServerNowUtc { get; set; } = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Replaces any existing record, so re-seeding a key clears its machines and flags.
    /// </summary>
    public void Seed(string key, Policy policy) => _licenses[key] = new Record { Policy = policy };
    public void Suspend(string key) { if (_licenses.TryGetValue(key, out var r)) r.Suspended = true; }
    public void Revoke(string key) { if (_licenses.TryGetValue(key, out var r)) r.Revoked = true; }

    public Task<KeygenActivation> ActivateMachineAsync(string key, string fp, CancellationToken ct = default)
    {
        if (!_licenses.TryGetValue(key, out var r))
            return Task.FromResult(new KeygenActivation(false, LicenseState.Invalid, null, "unknown key"));
        // Revoked is tested before suspended, so a key with both flags reports Revoked.
        if (r.Revoked) return Task.FromResult(new KeygenActivation(false, LicenseState.Revoked, null, "revoked"));
        if (r.Suspended) return Task.FromResult(new KeygenActivation(false, LicenseState.Suspended, null, "suspended"));
        // A fingerprint already present succeeds without taking another seat, even when the cap is
        // full.
        if (r.Machines.Contains(fp)) return Task.FromResult(new KeygenActivation(true, LicenseState.Valid, fp, "already activated"));
        if (r.Machines.Count >= r.Policy.MaxMachines)
            return Task.FromResult(new KeygenActivation(false, LicenseState.TooManyMachines, null, "seat cap reached"));
        r.Machines.Add(fp);
        return Task.FromResult(new KeygenActivation(true, LicenseState.Valid, fp, "activated"));
    }

    public Task<KeygenValidation> ValidateKeyAsync(string key, string fp, CancellationToken ct = default)
    {
        // An unknown key reports NotFound here, whereas activation reports Invalid.
        if (!_licenses.TryGetValue(key, out var r))
            return Task.FromResult(new KeygenValidation(LicenseState.NotFound, LicenseEntitlements.None, null, ServerNowUtc, "unknown key"));
        if (r.Revoked) return Task.FromResult(new KeygenValidation(LicenseState.Revoked, LicenseEntitlements.None, null, ServerNowUtc, "revoked"));
        if (r.Suspended) return Task.FromResult(new KeygenValidation(LicenseState.Suspended, LicenseEntitlements.None, null, ServerNowUtc, "suspended"));
        if (!r.Machines.Contains(fp))
            return Task.FromResult(new KeygenValidation(LicenseState.Invalid, LicenseEntitlements.None, null, ServerNowUtc, "no machine"));
        // Expiry is inclusive: ServerNowUtc equal to ExpiresUtc already counts as Expired, yet
        // entitlements are still returned. Because this follows the machine check, an unactivated
        // machine on an expired key gets Invalid.
        if (r.Policy.ExpiresUtc is { } exp && ServerNowUtc >= exp)
            return Task.FromResult(new KeygenValidation(LicenseState.Expired, r.Policy.Entitlements, exp, ServerNowUtc, "expired"));
        return Task.FromResult(new KeygenValidation(LicenseState.Valid, r.Policy.Entitlements, r.Policy.ExpiresUtc, ServerNowUtc, "valid"));
    }

    public Task<bool> DeactivateMachineAsync(string key, string machineId, CancellationToken ct = default)
    {
        // Returns true for any known key, whether or not the machine was activated, and regardless
        // of suspension or revocation.
        if (_licenses.TryGetValue(key, out var r)) { r.Machines.Remove(machineId); return Task.FromResult(true); }
        return Task.FromResult(false);
    }

    // Optional signer for checked-out license files: given the SKU and the expiry, it
    // produces the file text. When unset, check-out yields no file.
    public Func<string, DateTimeOffset, string>? LicenseFileSigner { get; set; }

    public Task<string?> CheckOutLicenseFileAsync(string key, string fp, int ttlDays, CancellationToken ct = default)
    {
        // Only key existence and the two flags are consulted; the fingerprint and policy expiry
        // are not.
        if (!_licenses.TryGetValue(key, out var r) || r.Revoked || r.Suspended) return Task.FromResult<string?>(null);
        if (LicenseFileSigner is null) return Task.FromResult<string?>(null);
        // The signer receives ttlDays after ServerNowUtc, e.g. 30 days past the server clock.
        return Task.FromResult<string?>(LicenseFileSigner(r.Policy.Sku, ServerNowUtc.AddDays(ttlDays)));
    }
}
