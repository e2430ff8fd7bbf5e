/*
 * Verifies an offline license file into a LicenseSnapshot without any network call. Verify strips
 * the armor markers, base64-decodes the certificate JSON, accepts only base64 encoding with
 * ed25519 or rsa-sha256 signing, and checks the signature over "license/" + enc against the
 * configured public key. Only after that does it decode enc and read expiry, entitlements, id and
 * product from the payload. Every failure, including any exception, becomes an Invalid snapshot
 * carrying a reason, and a file whose earliest expiry has passed is reported as Expired.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace SelreRa.Core.Licensing;

/// <summary>
/// Offline-first own-crypto path: verifies a Keygen LICENSE FILE natively in C#.
/// Signed payload = the UTF-8 bytes of the cert's "enc" string ("license/" + enc as the
/// signing input), so no JSON re-serialization — and encrypted files are not supported.
/// </summary>
public sealed class LicenseFileVerifier : ILicenseFileVerifier
{
    private const string Begin = "-----BEGIN LICENSE FILE-----";
    private const string End = "-----END LICENSE FILE-----";

    private readonly LicensingConfig _cfg;

    public LicenseFileVerifier(LicensingConfig cfg) => _cfg = cfg;

    public LicenseSnapshot Verify(string file, DateTimeOffset now)
    {
        try
        {
            // Null means the markers are missing or in the wrong order.
            var body = ExtractBody(file);
            if (body == null)
                return LicenseSnapshot.Invalid(now, "not a Keygen LICENSE FILE");

            // Bad base64 throws FormatException, which the catch below turns into an Invalid
            // snapshot.
            var raw = Convert.FromBase64String(body);
            using var certDoc = JsonDocument.Parse(Utf8(raw));
            var cert = certDoc.RootElement;
            var enc = Str(cert, "enc");
            var sig = Str(cert, "sig");
            var alg = Str(cert, "alg");
            // Str returns "" for a missing or non-string field, so one Length check covers both
            // cases.
            if (enc.Length == 0 || sig.Length == 0 || alg.Length == 0)
                return LicenseSnapshot.Invalid(now, "malformed certificate (missing enc/sig/alg)");

            // Keygen alg is "encryption+signature", e.g. "base64+ed25519",
            // "base64+rsa-pss-sha256", or "aes-256-gcm+ed25519" (not supported).
            var parts = alg.Split('+');
            // Example: "base64+ed25519" gives encAlg "base64" and sigAlg "ed25519"; a bare
            // "base64" leaves sigAlg empty, which ends as an unsupported scheme.
            var encAlg = parts.Length > 0 ? parts[0] : "";
            var sigAlg = parts.Length > 1 ? parts[1] : "";
            if (encAlg != "base64")
                return LicenseSnapshot.Invalid(now,
                    $"encrypted license files not supported in this build (alg={alg}); issue a signed base64+* file");
            if (sigAlg == "rsa-pss-sha256")
                return LicenseSnapshot.Invalid(now,
                    "rsa-pss-sha256 license files cannot be verified by this build (Keygen signs PSS with max salt length; .NET verifies hash-length salt only) — use the default Ed25519 scheme or RSA_2048_PKCS1_SIGN_V2");
            if (sigAlg == "ecdsa-p256")
                return LicenseSnapshot.Invalid(now,
                    "signing scheme 'ecdsa-p256' not wired — no Raldenix policy uses it");
            if (sigAlg != "ed25519" && sigAlg != "rsa-sha256")
                return LicenseSnapshot.Invalid(now, $"unsupported signing scheme '{sigAlg}'");

            // The signature covers the enc text exactly as stored in the certificate, prefixed
            // with "license/", so the payload is never re-encoded before checking.
            var message = global::System.Text.Encoding.UTF8.GetBytes("license/" + enc);
            var sigBytes = Convert.FromBase64String(sig);
            // rsa-sha256 is checked as PKCS#1 v1.5 padding over a SHA-256 hash.
            var good = sigAlg == "ed25519"
                ? VerifyEd25519(message, sigBytes)
                : VerifyRsa(message, sigBytes, RSASignaturePadding.Pkcs1);
            if (!good)
                return LicenseSnapshot.Invalid(now, "signature verification failed (tampered file or wrong key)");

            // The payload is decoded only after the signature has passed, so no field is read from
            // an unverified file.
            using var payloadDoc = JsonDocument.Parse(Utf8(Convert.FromBase64String(enc)));
            var v1 = payloadDoc.RootElement;

            var expiryCert = ParseTime(Nav(v1, "data", "attributes", "expiry"));
            var expiryMeta = ParseTime(Nav(v1, "meta", "expiry"));
            // When both expiries exist the earlier one wins; when one is missing the other is
            // used; with neither, expiry stays null and the file never expires here.
            var expiry = Earliest(expiryCert, expiryMeta);

            var entitlements = Entitlements(v1);
            var id = Nav(v1, "data", "id");

            // Product scoping: refuse another product's file, then expire normally.
            var ourProduct = _cfg.KeygenProductId.Trim();
            var filedProduct = Nav(v1, "data", "relationships", "product", "data", "id");
            // A file that names no product is accepted, and only the status message notes it.
            if (ourProduct.Length > 0 && filedProduct != null
                && !string.Equals(filedProduct, ourProduct, StringComparison.OrdinalIgnoreCase))
                return LicenseSnapshot.Invalid(now, "offline license file is for another SelreRa product");
            var productNote = ourProduct.Length > 0 && filedProduct == null
                ? " (the file names no product)" : "";

            // The boundary is inclusive: now equal to the expiry already counts as Expired.
            if (expiry is { } at && now >= at)
                return new LicenseSnapshot(LicenseState.Expired, entitlements, expiry, id, now,
                    "offline license file expired — needs a fresh check-out" + productNote);

            return new LicenseSnapshot(LicenseState.Valid, entitlements, expiry, id, now,
                "offline license file verified" + productNote);
        }
        catch (Exception ex)
        {
            // Exception messages reach the caller through the snapshot rather than being thrown.
            return LicenseSnapshot.Invalid(now, "license file error: " + ex.Message);
        }
    }

    private bool VerifyEd25519(byte[] message, byte[] sig)
    {
        // Keygen ed25519 signing: raw 32-byte public key per account, imported via BouncyCastle.
        var pubHex = _cfg.OfflineVerifyEd25519KeyHex.Trim();
        // The key must be 64 hex characters (32 bytes) and the signature 64 bytes; otherwise the
        // check fails rather than throwing.
        if (pubHex.Length != Ed25519PublicKeyParameters.KeySize * 2
            || sig.Length != Ed25519.SignatureSize)
            return false;
        Ed25519PublicKeyParameters pub;
        try
        {
            // Non-hex characters make FromHexString throw, which is reported as a failed
            // signature.
            pub = new Ed25519PublicKeyParameters(Convert.FromHexString(pubHex), 0);
        }
        catch (Exception) { return false; }
        var verifier = new Ed25519Signer();
        verifier.Init(false, pub);
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(sig);
    }

    private bool VerifyRsa(byte[] message, byte[] sig, RSASignaturePadding padding)
    {
        // With no RSA key configured, Verify reports "signature verification failed".
        if (string.IsNullOrWhiteSpace(_cfg.OfflineVerifyPublicKey)) return false;
        using var rsa = RSA.Create();
        // A malformed PEM throws here, and Verify's catch reports it as a license file error.
        rsa.ImportFromPem(_cfg.OfflineVerifyPublicKey.AsSpan());
        return rsa.VerifyData(message, sig, HashAlgorithmName.SHA256, padding);
    }

    // ---------- helpers ----------

    private static string Utf8(byte[] b) => global::System.Text.Encoding.UTF8.GetString(b);

    private static string? ExtractBody(string file)
    {
        // The first occurrence of each marker is used, and End must come after Begin.
        var s = file.IndexOf(Begin, StringComparison.Ordinal);
        var e = file.IndexOf(End, StringComparison.Ordinal);
        if (s < 0 || e <= s) return null;
        var inner = file.Substring(s + Begin.Length, e - (s + Begin.Length));
        // All whitespace, including line breaks inside the armored block, is removed so the
        // wrapped base64 decodes in one piece.
        return new string(inner.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    private static string Str(JsonElement e, string k)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    private static string? Nav(JsonElement root, params string[] path)
    {
        var cur = root;
        foreach (var p in path)
        {
            // Any step that is not an object or lacks the key yields null, as does a final value
            // that is not a string.
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(p, out cur))
                return null;
        }
        return cur.ValueKind != JsonValueKind.String ? null : cur.GetString();
    }

    private static DateTimeOffset? ParseTime(string? s)
        => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    private static DateTimeOffset? Earliest(DateTimeOffset? a, DateTimeOffset? b)
        => a is { } x && b is { } y ? (x < y ? x : y) : (a ?? b);

    private static LicenseEntitlements Entitlements(JsonElement root)
    {
        if (root.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("attributes", out var attrs)
            && attrs.ValueKind == JsonValueKind.Object
            && attrs.TryGetProperty("metadata", out var meta)
            && meta.ValueKind == JsonValueKind.Object)
        {
            var sku = meta.TryGetProperty("sku", out var skuEl) && skuEl.ValueKind == JsonValueKind.String
                ? skuEl.GetString() ?? ""
                : "";
            // Only the JSON literal true enables sdiOut; any other value or a missing key counts
            // as false.
            var sdi = meta.TryGetProperty("sdiOut", out var sdiEl) && sdiEl.ValueKind == JsonValueKind.True;
            return new LicenseEntitlements(sku, sdi);
        }
        return LicenseEntitlements.None;
    }
}
