using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Licensing;

namespace SelreRa.Avalonia.Common.Licensing;

/// <summary>
/// The shared C# Keygen runtime for a .NET app (only build config is per-app, via
/// <see cref="LicenseProduct"/>). Wraps the shared SelreRa.Core.Licensing LicenseService/
/// KeygenClient/Validator/Cache/NativeLicenseGate, so every app gets the same enforcement.
/// </summary>
public sealed class LicenseRuntime
{
    /// <summary>
    /// This holds the verdict of the most recent EvaluateAsync. TryGetCoreSecret reuses it so the
    /// check does not run again.
    /// </summary>
    private LicenseSnapshot? _lastSnapshot;

    public LicenseRuntime(LicenseProduct product) { Product = product; }
    public LicenseProduct Product { get; }

    /// <summary>
    /// The runtime the gate helpers resolve. The host sets this once, after it has built its
    /// <see cref="LicenseRuntime">LicenseRuntime</see> with the app's own product config, so the gate
    /// reaches this runtime without any per-app plumbing.
    /// </summary>
    public static LicenseRuntime? Current { get; set; }

    /// <summary>True when a build flag or the dev-only launch override enables enforcement.</summary>
    public bool EnforcementActive() => LicenseOverrides.EnforcementActive(Product.EnforceLicensing);

    /// <summary>Whether the agent should be allowed to run. Sync; relies on the last resolved verdict
    /// (<see cref="LicenseVerdict"/>). <c>true</c> when enforcement is off (dev).</summary>
    public bool AllowsAgent()
        => !EnforcementActive() || (LicenseVerdict.Last is { } s && !LicenseEnforcement.ShouldBlock(s));

    /// <summary>Resolve the license verdict synchronously (called at agent launch from a background
    /// thread, never the main/UI thread). Returns an Invalid snapshot on error.</summary>
    public LicenseSnapshot EvaluateBlocking()
    {
        try
        {
            // Task.Run moves the await off any captured synchronization context before blocking.
            // Blocking directly on EvaluateAsync could wait on a context that the blocked thread
            // owns.
            return Task.Run(() => EvaluateAsync()).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Failures become an Invalid snapshot rather than an exception, so callers at agent
            // launch always get a verdict.
            return LicenseSnapshot.Invalid(DateTimeOffset.UtcNow, ex.Message);
        }
    }

    private string SupportDir()
    {
        // Every path helper calls SupportDir, so the legacy carry-over runs before the first file
        // is read or written.
        var dir = AppDataPaths.Root;
        // One-time carry-over for apps that still guard a pre-rename `Raldenix` tree: a launch that already
        // stored a license/seat must NOT lose it. Apps that never used that location skip this.
        if (Product.MigrateLegacyFiles)
            MigrateLegacySupportDir(dir);
        return dir;
    }

    /// <summary>
    /// The offline-license path — the same support folder the verifier reads. Exposed so callers can
    /// stamp a freshly checked-out file there.
    /// </summary>
    public string OfflineLicensePath => Path.Combine(SupportDir(), "license.lic");

    private bool _migrated;

    /// <summary>One-time, per-process carry-over of a pre-rename `Raldenix` support tree into the current
    /// support folder. Move-if-new (never clobber a file already at the new path) + log; a missing tree
    /// or move failure is non-fatal.</summary>
    private void MigrateLegacySupportDir(string dir)
    {
        // The flag is set before the attempt, so a failed migration is not retried on each of the
        // many SupportDir calls in one process.
        if (_migrated) return;
        _migrated = true;
        try
        {
            var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raldenix");
            // If the legacy tree is the current folder, or no such tree exists, there is nothing
            // to move.
            if (string.Equals(legacy, dir, StringComparison.Ordinal) || !Directory.Exists(legacy)) return;
            foreach (var f in new[] { "license.key", "machine.id", "license.cache", "license.lic", "device.salt" })
            {
                var src = Path.Combine(legacy, f);
                var dst = Path.Combine(dir, f);
                // A file already present at the new location always wins; a legacy copy never
                // overwrites it and stays where it was.
                if (File.Exists(src) && !File.Exists(dst))
                {
                    Directory.CreateDirectory(dir);
                    File.Move(src, dst);
                    SessionLog.Write("[license] moved " + f + " from " + legacy + " to " + dir + " (D-273)");
                }
            }
        }
        catch (Exception ex) { SessionLog.Write("[license] support-dir migration skipped: " + ex.Message); }
    }

    /// <summary>
    /// The config is rebuilt on each call. In a packaged build Ov always returns null, so only the
    /// compiled values apply.
    /// </summary>
    private LicensingConfig BuildConfig() => new()
    {
        ProductName = Product.Name,
        KeygenAccountId = Ov("RALDENIX_KEYGEN_ACCOUNT") ?? "KEYGEN_ACCOUNT_ID_PLACEHOLDER",
        KeygenApiBase = Ov("RALDENIX_KEYGEN_API") ?? "https://api.keygen.sh",
        // One Keygen product per app.
        KeygenProductId = Ov("RALDENIX_KEYGEN_PRODUCT") ?? Product.KeygenProductId,
        OfflineVerifyEd25519KeyHex = Ov("RALDENIX_KEYGEN_ED25519_KEY") ?? "a320b9f54e12eadc15349478774dba768e69fab35645933f2ace757f2fff60ef",
        OfflineVerifyPublicKey = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAoAXMoWlVj6hewrKhbu6a\nYNFHprD0bbnREwDeFcnqTE/JmHjvRSg5PCkZT+5TV1UNV4CTDUHXnPIzqbCN/i9x\nRMWw+w+T3LiSdyqeaOiJhVhm7qBO9lG2vT+dltG2YTSWLOICAmfL7pIder4IVk9Z\nr5Rt+74Z11j/G8I/PH/xtSIGKrt5a7NCxiARwc+ZN2Q9shHEMzJQuqKTjxeFI6kq\nz29Z3fWkN05fll0iF72khSyFiV3ReJxjH9QEBK1SUS0slbRHRI6n9ROfrw5W3thk\n57d6m2pd+T39dRFRBIw8iCfIYT8Yq547QxUsWBUwsaX9MPg6nwf3cWw1l7kHHwTh\nfQIDAQAB\n-----END PUBLIC KEY-----",
    };

    // Dev-only override (RALDENIX_* var) — ignored in a packaged build via the packaged guard.
    private static string? Ov(string name) => LicenseOverrides.Read(name, BuildVariant.IsPackaged);

    private string? LicenseKey()
    {
        // A key in the environment takes precedence over the stored file and is not limited to
        // unpackaged builds.
        var env = Environment.GetEnvironmentVariable("RALDENIX_LICENSE_KEY");
        // A whitespace-only variable counts as unset and falls through to the stored key.
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        try
        {
            var keyPath = Path.Combine(SupportDir(), "license.key");
            return File.Exists(keyPath) ? File.ReadAllText(keyPath).Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>An offline-verified license file, if one was supplied — verified by the embedded
    /// verifier with no network. Re-read at each launch.</summary>
    private string? OfflineLicenseFile()
    {
        try
        {
            var p = Path.Combine(SupportDir(), "license.lic");
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }
        catch { return null; }
    }

    /// <summary>Validate the stored key for this machine (and the offline file, when present).</summary>
    public async Task<LicenseSnapshot> EvaluateAsync(CancellationToken ct = default)
    {
        var snap = await EvaluateCoreAsync(ct);
        // Only this public path updates the cached snapshot. EvaluateCoreAsync by itself leaves it
        // untouched.
        _lastSnapshot = snap;
        return snap;
    }

    /// <summary>Derives the core secret from the last resolved verdict (evaluating once if there is none
    /// yet). When enforcement is off (dev) a fixed development secret is returned.</summary>
    public bool TryGetCoreSecret(out byte[] secret)
    {
        secret = Array.Empty<byte>();
        // When enforcement is off, no evaluation happens and the fixed development bytes are
        // returned.
        if (!EnforcementActive())
        {
            secret = System.Text.Encoding.UTF8.GetBytes("dev-secret-placeholder-32-bytes!");
            return true;
        }
        try
        {
            // If nothing has been evaluated yet, this runs one blocking check. Call it off the UI
            // thread for the reason given on EvaluateBlocking.
            var snap = _lastSnapshot ?? EvaluateBlocking();
            return new NativeLicenseGate(Product.EnforceNativeGate, null).TryDeriveCoreSecret(snap, out secret);
        }
        catch
        {
            // On any failure the caller gets an empty secret along with false, never a partly
            // filled buffer.
            secret = Array.Empty<byte>();
            return false;
        }
    }

    private async Task<LicenseSnapshot> EvaluateCoreAsync(CancellationToken ct = default)
    {
        var cfg = BuildConfig();
        try
        {
            var verifier = new LicenseFileVerifier(cfg);
            // The short timeout bounds how long a launch waits on the network before the service's
            // own offline handling applies.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var native = new NativeLicenseGate(Product.EnforceNativeGate, null);
            SessionLog.Write($"[license] native gate: {(native.NativeAvailable ? "AVAILABLE (libsiena_license loaded)" : "absent (managed fallback)")}, EnforceNativeGate={Product.EnforceNativeGate}");
            var svc = new LicenseService(
                new KeygenClient(http, cfg),
                new DefaultMachineFingerprint(Path.Combine(SupportDir(), "device.salt")),
                native,
                cfg,
                new FileLicenseCache(CachePath()),
                null,
                verifier);
            // Offline-verified file: authoritative when present, independent of the network path below.
            var offline = OfflineLicenseFile();
            // When license.lic exists, its result is final. The stored key and the network are not
            // consulted, even if the file is expired or invalid.
            if (offline != null) return svc.ValidateOfflineFile(offline);
            var key = LicenseKey();
            // A missing account id or key yields NotActivated without any network call, which
            // makes the gate ask for a key.
            if (string.IsNullOrWhiteSpace(cfg.KeygenAccountId) || string.IsNullOrWhiteSpace(key))
                return LicenseSnapshot.NotActivated(DateTimeOffset.UtcNow, "no license on this Mac — paste your key in Manage License, or place a license.lic in the support folder");
            var snap = await svc.ValidateOnLaunchAsync(key, ct);
            // A stored key that is valid but has no machine on this device is activated
            // automatically, so a previously entered key keeps working.
            if (snap.State == LicenseState.NotActivated) snap = await svc.ActivateAsync(key, ct);
            return snap;
        }
        catch (Exception ex) { return LicenseSnapshot.Invalid(DateTimeOffset.UtcNow, "license check error: " + ex.Message); }
    }

    private string KeyPath() => Path.Combine(SupportDir(), "license.key");
    private string MachineIdPath() => Path.Combine(SupportDir(), "machine.id");
    private string CachePath() => Path.Combine(SupportDir(), "license.cache");

    private void WriteKey(string key) { Directory.CreateDirectory(SupportDir()); File.WriteAllText(KeyPath(), key.Trim()); }
    private void WriteMachineId(string id) { Directory.CreateDirectory(SupportDir()); File.WriteAllText(MachineIdPath(), id); }
    private string? ReadMachineId() { try { return File.Exists(MachineIdPath()) ? File.ReadAllText(MachineIdPath()).Trim() : null; } catch { return null; } }

    private void ClearLocal()
    {
        try { File.Delete(KeyPath()); } catch { }
        try { File.Delete(MachineIdPath()); } catch { }
        try { File.Delete(CachePath()); } catch { }
    }

    /// <summary>Activate this machine with a scoped license key (the Gate calls this).</summary>
    public async Task<(LicenseSnapshot snapshot, string? error)> ActivateAsync(string key)
    {
        var cfg = BuildConfig();
        // Both tuple members are set, so the gate shows the same text either way.
        if (string.IsNullOrWhiteSpace(cfg.KeygenAccountId))
            return (LicenseSnapshot.Invalid(DateTimeOffset.UtcNow, "no Keygen account configured"), "no Keygen account configured");
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var client = new KeygenClient(http, cfg);
            var fp = new DefaultMachineFingerprint(Path.Combine(SupportDir(), "device.salt")).Compute();
            var act = await client.ActivateMachineAsync(key.Trim(), fp, default);
            if (!act.Ok)
                return (new LicenseSnapshot(act.State, LicenseEntitlements.None, null, null, DateTimeOffset.UtcNow, act.Detail), act.Detail);
            // The key must be on disk before re-evaluating, because EvaluateAsync reads it back
            // from the file when RALDENIX_LICENSE_KEY is unset.
            WriteKey(key);
            // DeactivateAsync needs the machine id to free the seat. If activation returns none,
            // only a local clear is possible later.
            if (!string.IsNullOrEmpty(act.MachineId)) WriteMachineId(act.MachineId!);
            // The snapshot returned comes from a full validation, not from the activation
            // response, and it also refreshes _lastSnapshot.
            var snap = await EvaluateAsync(); // now fingerprints + verifies (or grace offline)
            return (snap, null);
        }
        catch (Exception ex) { return (LicenseSnapshot.Invalid(DateTimeOffset.UtcNow, ex.Message), ex.Message); }
    }

    /// <summary>Deactivate this machine: frees the Keygen machine seat and clears the local
    /// key/cache so the Gate re-blocks.
    /// `detail` explains a local-only clear so the menu can say “if the seat still shows used, remove
    /// this machine from the dashboard” instead of silently claiming a server-side seat release.</summary>
    public async Task<(bool ok, string? detail)> DeactivateAsync()
    {
        var cfg = BuildConfig();
        var key = LicenseKey();
        var mid = ReadMachineId();
        // With no key there is no seat to free, so the call reports success after clearing local
        // files.
        if (string.IsNullOrWhiteSpace(key)) { ClearLocal(); return (true, null); }
        try
        {
            // Without a stored machine id, the server call is skipped and the detail text below
            // explains why.
            if (!string.IsNullOrEmpty(mid))
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                var client = new KeygenClient(http, cfg);
                await client.DeactivateMachineAsync(key, mid!, default);
            }
            // Local files are removed only after the server call returns. If that call throws,
            // key, id and cache stay and false is returned.
            ClearLocal();
            return (true, string.IsNullOrEmpty(mid) ? "cleared locally (no machine id on file; if the seat still shows used, remove this machine from the account dashboard)" : null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Offline-license self-serve: while this Mac is online and the license key is here, check out a
    /// fresh offline license FILE from Keygen for THIS machine and verify it in-process against the
    /// embedded verifier. Returns the certificate text + <c>null</c> error on success, <c>(null, reason)</c>
    /// on failure (no key, offline, refused, or didn't verify). The caller writes it with
    /// <see cref="WriteOfflineLicenseFile"/>.
    /// </summary>
    public async Task<(string? path, string? error)> ExportOfflineLicenseFileAsync(int ttlDays = 90)
    {
        var cfg = BuildConfig();
        var key = LicenseKey();
        if (string.IsNullOrWhiteSpace(key))
            return (null, "no license key on this Mac — activate first, then export an offline file");
        if (string.IsNullOrWhiteSpace(cfg.KeygenAccountId))
            return (null, "no Keygen account configured");
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var client = new KeygenClient(http, cfg);
            var fp = new DefaultMachineFingerprint(Path.Combine(SupportDir(), "device.salt")).Compute();
            var cert = await client.CheckOutLicenseFileAsync(key, fp, ttlDays, default);
            // A null certificate covers both a network failure and a refusal by the service; both
            // cases give the same message.
            if (cert == null) return (null, "Keygen did not return a license file (offline, or the key/seat is not valid) — try again online");
            // Sanity: the file we got must verify against the key the product app embeds.
            var snap = new LicenseFileVerifier(cfg).Verify(cert, DateTimeOffset.UtcNow);
            // Expired still counts as a good signature here. The file is rejected only when it
            // fails to verify against the embedded key.
            if (snap.State is not (LicenseState.Active or LicenseState.Expired))
                return (null, "the checked-out file did not verify against the embedded key (" + (snap.Detail ?? "unknown") + ")");
            // The first tuple member carries the certificate text itself, not a file path.
            return (cert, null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>Writes the checked-out license file where the embedded-verifier path above reads it.</summary>
    public string WriteOfflineLicenseFile(string certificate)
    {
        Directory.CreateDirectory(SupportDir());
        var path = Path.Combine(SupportDir(), "license.lic");
        // Any existing license.lic is replaced. On the next evaluation, this file takes precedence
        // over the stored key.
        File.WriteAllText(path, certificate);
        return path;
    }
}
