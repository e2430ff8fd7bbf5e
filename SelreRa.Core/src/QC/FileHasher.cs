using System.Security.Cryptography;

namespace SelreRa.Core.QC;

/// <summary>A file's size, its SHA-256, and every hash computed for it, keyed by algorithm.</summary>
public sealed record FileHashResult(long SizeBytes, string Sha256, IReadOnlyDictionary<string, string> Hashes);

/// <summary>
/// Hashes a file in one pass: SHA-256 always, plus whichever of the other supported
/// algorithms (MD5, SHA-1, SHA-384, SHA-512) are asked for. Hex digests are lower case.
/// </summary>
public static class FileHasher
{
    private const int BufferBytes = 1 << 20;

    /// <summary>The canonical name of an algorithm, e.g. "SHA256" or "sha-256" gives "sha256".</summary>
    public static string Normalise(string? algorithm) =>
        (algorithm ?? "").Trim().ToLowerInvariant().Replace("-", "").Replace("_", "");

    /// <summary>True when this build can compute <paramref name="algorithm"/>.</summary>
    public static bool Supports(string? algorithm) => Normalise(algorithm) switch
    {
        "md5" or "sha1" or "sha256" or "sha384" or "sha512" => true,
        _ => false,
    };

    public static FileHashResult Compute(string path, IEnumerable<string> wanted, IProgress<double>? progress, CancellationToken ct)
    {
        var hashers = new Dictionary<string, IncrementalHash>(StringComparer.Ordinal)
        {
            ["sha256"] = IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
        };
        foreach (var w in wanted ?? Array.Empty<string>())
        {
            var name = Normalise(w);
            if (hashers.ContainsKey(name) || !Supports(name)) continue;
            hashers[name] = IncrementalHash.CreateHash(name switch
            {
                "md5" => HashAlgorithmName.MD5,
                "sha1" => HashAlgorithmName.SHA1,
                "sha384" => HashAlgorithmName.SHA384,
                _ => HashAlgorithmName.SHA512,
            });
        }
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes, FileOptions.SequentialScan);
            long size = stream.Length;
            long done = 0;
            var buffer = new byte[BufferBytes];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var h in hashers.Values) h.AppendData(buffer, 0, n);
                done += n;
                progress?.Report(size > 0 ? (double)done / size : 1.0);
            }
            progress?.Report(1.0);
            var hashes = hashers.ToDictionary(kv => kv.Key, kv => Convert.ToHexString(kv.Value.GetHashAndReset()).ToLowerInvariant(), StringComparer.Ordinal);
            return new FileHashResult(done, hashes["sha256"], hashes);
        }
        finally
        {
            foreach (var h in hashers.Values) h.Dispose();
        }
    }
}
