using System.Runtime.InteropServices;

namespace SelreRa.Core.Licensing;

/// <summary>
/// The production <see cref="ILicenseGate"/>: the verdict over a license candidate comes from the
/// native license library. When the library cannot be loaded, the gate either defers to a
/// fallback gate or, when enforcing, returns an invalid snapshot.
/// </summary>
public sealed class NativeLicenseGate : ILicenseGate
{
    /// <summary>
    /// Resolved by the runtime's native library probing at the first P/Invoke call; a missing
    /// library surfaces as an exception caught in Probe.
    /// </summary>
    private const string Lib = "raldenix_license";

    private readonly ILicenseGate _fallback;
    private readonly bool _enforce;

    [DllImport(Lib, EntryPoint = "raldenix_license_probe")]
    private static extern int NativeProbe();

    [DllImport(Lib, EntryPoint = "raldenix_license_evaluate", CharSet = CharSet.Ansi)]
    private static extern int NativeEvaluate(int state, string sku, string machineId);

    [DllImport(Lib, EntryPoint = "raldenix_license_derive", CharSet = CharSet.Ansi)]
    private static extern int NativeDerive(int state, string sku, string machineId, byte[] out32);

    /// <summary>True when the native library loaded and responded to the probe.</summary>
    public bool NativeAvailable { get; }

    /// <summary>
    /// Default: <paramref name="enforce"/> false. A native-load failure then degrades to
    /// <paramref name="fallback"/> (a <see cref="ManagedLicenseGate"/> when none is given).
    /// If <paramref name="enforce"/> is true, a failed native load yields an invalid snapshot.
    /// </summary>
    public NativeLicenseGate(bool enforce = false, ILicenseGate? fallback = null)
    {
        _enforce = enforce;
        _fallback = fallback ?? new ManagedLicenseGate();
        NativeAvailable = Probe();
    }

    /// <summary>One-time load and minimal ABI check; any failure means the library is unavailable.</summary>
    private static bool Probe()
    {
        // Any return other than 1, or a load or entry-point failure, marks the library unavailable
        // for this instance's lifetime.
        try { return NativeProbe() == 1; }
        catch { return false; }
    }

    public LicenseSnapshot Evaluate(LicenseSnapshot candidate)
    {
        if (NativeAvailable)
        {
            try
            {
                // The state crosses as its integer value, so LicenseState numbering must match
                // what the native side expects.
                int native = NativeEvaluate(
                    (int)candidate.State,
                    candidate.Entitlements.Sku,
                    candidate.MachineId ?? "");

                // Whatever the native side returns is cast back unchecked, so its numbering must
                // match the enum.
                var nativeState = (LicenseState)native;
                // Refusal means the candidate looked entitled but the native verdict is neither
                // Valid nor OfflineGrace; in that case the detail is replaced with a message the
                // user can act on.
                bool refused = candidate.IsEntitled
                    && !(nativeState is LicenseState.Valid or LicenseState.OfflineGrace);

                if (refused)
                {
                    return candidate with
                    {
                        State = nativeState,
                        Detail = string.IsNullOrEmpty(candidate.Entitlements.Sku)
                            ? "Keygen accepted the key, but the license carries no product code (sku in its metadata), so this app cannot use it. Ask for a corrected license."
                            : "Keygen accepted the key, but the license check on this Mac refused it (no machine identity)."
                    };
                }

                return candidate with { State = nativeState };
            }
            catch
            {
                // The native call failed: continue with the degraded path below.
            }
        }

        // A native exception falls through here too, so a failing call degrades exactly like a
        // missing library.
        if (!_enforce)
            return _fallback.Evaluate(candidate);

        // When enforcing, a candidate's entitlements are discarded and only its timestamp is kept.
        return LicenseSnapshot.Invalid(candidate.CheckedUtc, "native license gate unavailable");
    }

    public bool TryDeriveCoreSecret(LicenseSnapshot candidate, out byte[] secret)
    {
        // The out value is empty on every failure path, so callers never see a partial buffer.
        secret = Array.Empty<byte>();

        if (NativeAvailable)
        {
            try
            {
                // The native side writes exactly 32 bytes; the buffer is handed out only when it
                // returns 1.
                var buffer = new byte[32];
                if (NativeDerive(
                        (int)candidate.State,
                        candidate.Entitlements.Sku,
                        candidate.MachineId ?? "",
                        buffer) == 1)
                {
                    secret = buffer;
                    return true;
                }
                // A native refusal is final and never falls back to the managed gate; only
                // exceptions do.
                return false;
            }
            catch
            {
                // The native call failed: continue with the degraded path below.
            }
        }

        if (!_enforce)
            return _fallback.TryDeriveCoreSecret(candidate, out secret);

        return false;
    }
}
