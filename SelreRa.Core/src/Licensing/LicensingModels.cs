/*
 * Defines the result shapes for license validation and activation, a gate that returns its
 * candidate unchanged and derives a secret only for entitled snapshots, and two caches of the last
 * good snapshot. Both caches keep a clock high-water mark that only moves forward. The file cache
 * loads its state once at construction and rewrites its JSON file after each change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreRa.Core.Licensing;

// ---- Keygen verification results ----
public sealed record KeygenValidation(
    LicenseState State,
    LicenseEntitlements Entitlements,
    DateTimeOffset? ExpiresUtc,
    DateTimeOffset ServerTimeUtc,
    string? Detail = null);

public sealed record KeygenActivation(bool Ok, LicenseState State, string? MachineId, string? Detail = null);

/// <summary>Gate that passes the candidate snapshot through unchanged.</summary>
public sealed class ManagedLicenseGate : ILicenseGate
{
    public LicenseSnapshot Evaluate(LicenseSnapshot candidate) => candidate;

    /// <summary>
    /// The secret is SHA-256 of "Sku|MachineId|State", so changing any one of these gives a
    /// different secret; when not entitled it returns false with an empty array.
    /// </summary>
    public bool TryDeriveCoreSecret(LicenseSnapshot candidate, out byte[] secret)
    {
        secret = [];
        if (!candidate.IsEntitled) return false;
        var salt = $"{candidate.Entitlements.Sku}|{candidate.MachineId}|{candidate.State}";
        secret = SHA256.HashData(global::System.Text.Encoding.UTF8.GetBytes(salt));
        return true;
    }
}

/// <summary>Remembers the last-known-good snapshot and the highest clock reading seen;
/// an older clock never lowers it.</summary>
public sealed class InMemoryLicenseCache : ILicenseCache
{
    public LicenseSnapshot? LastGood { get; private set; }
    public DateTimeOffset HighWaterUtc { get; private set; } = DateTimeOffset.MinValue;
    public void Save(LicenseSnapshot s, DateTimeOffset observedUtc) { LastGood = s; Observe(observedUtc); }
    public void Observe(DateTimeOffset observedUtc) { if (observedUtc > HighWaterUtc) HighWaterUtc = observedUtc; }
}

public sealed class FileLicenseCache : ILicenseCache
{
    private readonly string _path;
    private Persisted _state;

    /// <summary>
    /// The file is read only here, so later changes made to it elsewhere are not seen.
    /// </summary>
    public FileLicenseCache(string path) { _path = path; _state = Load(); }

    public LicenseSnapshot? LastGood => _state.LastGood;
    public DateTimeOffset HighWaterUtc => _state.HighWaterUtc;

    public void Save(LicenseSnapshot s, DateTimeOffset observedUtc)
    {
        // The snapshot is always replaced, but the high-water mark keeps the larger of the new and
        // stored clocks.
        _state = new Persisted(s, observedUtc > _state.HighWaterUtc ? observedUtc : _state.HighWaterUtc);
        Store();
    }

    public void Observe(DateTimeOffset observedUtc)
    {
        // Returns before writing when the clock has not advanced, so repeated or older readings
        // cause no file writes.
        if (observedUtc <= _state.HighWaterUtc) return;
        _state = _state with { HighWaterUtc = observedUtc };
        Store();
    }

    private Persisted Load()
    {
        try
        {
            if (File.Exists(_path) && JsonSerializer.Deserialize<Persisted>(File.ReadAllText(_path), Json) is { } p) return p;
        }
        catch { /* a corrupt cache is no cache */ }
        // A missing, unreadable or null-deserialising file starts empty with the lowest possible
        // clock.
        return new Persisted(null, DateTimeOffset.MinValue);
    }

    private void Store()
    {
        // Failures are swallowed, so the in-memory state can be ahead of what is on disk.
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(_state, Json));
        }
        catch { /* best-effort persistence */ }
    }

    /// <summary>
    /// Enum values are written and read by name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed record Persisted(LicenseSnapshot? LastGood, DateTimeOffset HighWaterUtc);
}
