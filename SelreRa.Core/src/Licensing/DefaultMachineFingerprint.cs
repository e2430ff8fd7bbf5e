using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SelreRa.Core.Licensing;

/// <summary>
/// Stable per-machine identity for Keygen's fingerprint uniqueness.
///
/// Prefers the macOS hardware UUID (gethostuuid) and falls back to host + OS + a random salt
/// file under the local application data folder. The chosen identity is SHA-256-hashed.
/// </summary>
public sealed class DefaultMachineFingerprint : IMachineFingerprint
{
    private readonly string _saltPath;

    [DllImport("libSystem.dylib", EntryPoint = "gethostuuid", SetLastError = true)]
    private static extern int gethostuuid(byte[] id, ref Timespec wait);

    [StructLayout(LayoutKind.Sequential)]
    private struct Timespec { public long tv_sec; public long tv_nsec; }

    public DefaultMachineFingerprint(string? saltPath = null)
    {
        _saltPath = saltPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Raldenix", "device.salt");
    }

    /// <summary>SHA-256 hex of the chosen machine identity.</summary>
    public string Compute()
    {
        // The hardware UUID gets a version prefix, so its hashes never collide with fallback
        // identities.
        var root = TryHardwareRoot();
        // The fallback depends on machine name and OS description, so renaming the host or
        // updating the OS changes the fingerprint and breaks the binding to cached grants.
        string source = root is not null
            ? "raldenix-fp-v2|" + root
            : new[]
            {
                Environment.MachineName,
                RuntimeInformation.OSDescription,
                ReadOrCreateSalt()
            }.Aggregate((a, b) => a + "|" + b);
        var hash = SHA256.HashData(global::System.Text.Encoding.UTF8.GetBytes(source));
        // The result is always 64 lowercase hex characters, whichever source was used.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the hardware UUID via gethostuuid(2) with a 5-second wait. Returns null off macOS,
    /// on failure, or when the UUID is all zeros, so the caller falls back to host+OS+salt.
    /// </summary>
    internal static string? TryHardwareRoot()
    {
        if (!OperatingSystem.IsMacOS()) return null;
        try
        {
            var id = new byte[16];
            var ts = new Timespec { tv_sec = 5, tv_nsec = 0 };
            // A nonzero return means failure; an all-zero UUID is treated as unusable rather than
            // as a shared identity.
            return gethostuuid(id, ref ts) != 0 ? null
                : Array.TrueForAll(id, b => b == 0) ? null
                : Convert.ToHexString(id);
        }
        catch { return null; }
    }

    private string ReadOrCreateSalt()
    {
        try
        {
            // The salt is trimmed on read, so edits that add whitespace keep the same identity.
            if (File.Exists(_saltPath))
                return File.ReadAllText(_saltPath).Trim();
            Directory.CreateDirectory(Path.GetDirectoryName(_saltPath)!);
            var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            File.WriteAllText(_saltPath, salt);
            return salt;
        }
        catch
        {
            // Last-resort identity if the salt file cannot be persisted.
            return "no-salt";
        }
    }
}
