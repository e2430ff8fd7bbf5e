using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SelreRa.Core.DCP;

/// <summary>
/// This machine's own X.509 chain: a self-signed ROOT → INTERMEDIATE → device LEAF,
/// created once in the app-support directory. All keys are RSA 2048 with SHA-256 signatures.
/// The leaf's private key is stored wrapped under a key derived from this machine's hardware
/// root, so the directory cannot simply be copied to another host.
/// </summary>
public sealed class DeviceCertChain
{
    public const string DirName = "device-cert";
    public const string PrivateKeyFileName = "device-private-key.pem";
    public const string LeafFileName = "device-certificate.pem";
    public const string ChainFileName = "device-chain.pem";

    /// <summary>
    /// The key file is recognised as wrapped by an ordinal prefix match on this header; any other
    /// content is treated as a plaintext PEM key.
    /// </summary>
    private const string EncHeader = "SELRERA-KDM-KEY-V1";
    /// <summary>
    /// Used both as the HKDF info and as the AES-GCM associated data; changing it makes every
    /// existing wrapped key fail to decrypt.
    /// </summary>
    private const string EncInfo = "selrera-kdm-devicekey-v1";

    /// <summary>
    /// Suffix of the temporary key file written beside the original while a plaintext key
    /// file is upgraded to the wrapped form. It is removed again if the upgrade fails.
    /// </summary>
    public const string NewKeySuffix = ".new";

    public string DirPath { get; }
    public string PrivateKeyPath => Path.Combine(DirPath, PrivateKeyFileName);
    public string LeafPath => Path.Combine(DirPath, LeafFileName);
    public string ChainPath => Path.Combine(DirPath, ChainFileName);
    public X509Certificate2 Leaf { get; }
    public RSA PrivateKey { get; }
    public string PublicKeyThumbprint { get; }
    public string SubjectName => Leaf.Subject;
    public DateTime NotBefore => Leaf.NotBefore;
    public DateTime NotAfter => Leaf.NotAfter;

    private DeviceCertChain(string dir, X509Certificate2 leaf, RSA key)
    {
        DirPath = dir;
        Leaf = leaf;
        PrivateKey = key;
        PublicKeyThumbprint = ComputeSpkiThumbprint(leaf);
    }

    /// <summary>
    /// Load an existing chain from <paramref name="appSupportDir"/>\device-cert\, or
    /// generate one before returning if the directory is entirely absent (first launch
    /// of a fresh install).
    ///
    /// Refuses to regenerate if the directory exists but is incomplete/corrupt — that
    /// would silently invalidate every KDM issued to this machine.
    /// </summary>
    public static DeviceCertChain LoadOrCreate(string appSupportDir, Action<string>? log = null)
    {
        var dir = Path.Combine(appSupportDir, DirName);
        // Only a wholly missing directory triggers generation; an existing but damaged one goes to
        // Load, which throws instead of replacing the identity.
        if (!Directory.Exists(dir))
        {
            log?.Invoke("[kdm] no device certificate yet -- generating one for this machine");
            return Create(dir, log);
        }
        return Load(dir);
    }

    public static DeviceCertChain Load(string dir)
    {
        var keyPath = Path.Combine(dir, PrivateKeyFileName);
        var leafPath = Path.Combine(dir, LeafFileName);
        if (!File.Exists(keyPath) || !File.Exists(leafPath))
            throw new InvalidOperationException(
                $"Device certificate directory exists but is incomplete ({dir}). " +
                "Refusing to regenerate automatically — doing so would invalidate every KDM issued to " +
                "this machine. Restore the missing files, or move the directory aside and relaunch to " +
                "mint a fresh identity.");

        try
        {
            var pem = File.ReadAllText(keyPath);
            var rsa = RSA.Create();
            // Set only for the plaintext path, and so marks the key file for rewriting in the
            // wrapped form once the key is proven to match the certificate.
            var pkcs8 = false;
            if (pem.StartsWith(EncHeader, StringComparison.Ordinal))
            {
                var der = UnwrapPrivateKey(pem);
                // The decrypted PKCS#8 bytes are cleared even if the import throws.
                try { rsa.ImportPkcs8PrivateKey(der, out _); } finally { CryptographicOperations.ZeroMemory(der); }
            }
            else
            {
                // Legacy: a plaintext PEM key. Accepted so an upgrade never regenerates the
                // identity out from under issued KDMs, and rewritten in the wrapped form below.
                rsa.ImportFromPem(pem);
                pkcs8 = true;
            }
            // Only the first CERTIFICATE block of the leaf file is read.
            var leaf = ReadFirstCertificate(File.ReadAllText(leafPath));

            // The cert must correspond to the loaded private key. A mismatch means a half-
            // written or corrupted directory — refuse rather than sign with the wrong key.
            var keyDer = rsa.ExportSubjectPublicKeyInfo();
            using var certKey = leaf.GetRSAPublicKey() ?? throw new InvalidOperationException(
                "Device leaf certificate holds no RSA key.");
            var certDer = certKey.ExportSubjectPublicKeyInfo();
            // Compares full SubjectPublicKeyInfo DER of the private key and the certificate key;
            // differing lengths also count as a mismatch.
            if (!CryptographicOperations.FixedTimeEquals(keyDer, certDer))
                throw new InvalidOperationException(
                    $"Device private key does not match the device certificate ({dir}). Refusing to continue with a broken identity.");

            // Upgrade after the match proof — a file that fails to decrypt, parse,
            // or match the cert never gets rewritten.
            if (pkcs8)
            {
                // A failed upgrade leaves the plaintext file in place and pkcs8 still true next
                // launch, so the rewrite is retried then.
                try { UpgradeKeyFile(keyPath, rsa); }
                catch { /* best effort: the identity still works this run and retries next launch */ }
            }
            return new DeviceCertChain(dir, leaf, rsa);
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex)
        {
            // Every other failure, such as bad PEM, bad base64 or a corrupt certificate, becomes
            // an InvalidOperationException so callers handle one type; the original is kept as the
            // inner exception.
            throw new InvalidOperationException(
                $"Device certificate could not be loaded from {dir}: {ex.Message}. " +
                "Refusing to regenerate automatically — that would invalidate every KDM issued to this machine.", ex);
        }
    }

    /// <summary>Mint a fresh ROOT → INTERMEDIATE → LEAF chain and write the wrapped leaf key,
    /// the leaf certificate and the full chain into <paramref name="dir"/>.</summary>
    public static DeviceCertChain Create(string dir, Action<string>? log = null)
    {
        Directory.CreateDirectory(dir);
        var machineName = SanitizeName(Environment.MachineName);

        using var rootKey = RSA.Create(2048);
        using var interKey = RSA.Create(2048);
        // Not disposed here because the returned chain keeps it as PrivateKey; the root and
        // intermediate keys are dropped once signing is done.
        var leafKey = RSA.Create(2048);   // owned by the returned chain

        var rootSubject = BuildName("ROOT.SelreRaDCP." + machineName, rootKey);
        var interSubject = BuildName("INTERMEDIATE.SelreRaDCP." + machineName, interKey);
        var leafSubject = BuildName("SM." + "SelreRaDCP." + machineName, leafKey);

        // Example: created now, the root runs 12 years, the intermediate 11 and the leaf 10 from
        // the same start, so each child expires before its issuer.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1); // clock slack
        var notAfter = notBefore.AddYears(12);             // root period

        // --- ROOT: self-signed, basic constraints CA:TRUE (pathlen 3), keyCertSign|cRLSign.
        var rootReq = new CertificateRequest(rootSubject, rootKey,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Path lengths 3 on the root and 2 on the intermediate sit above the leaf, which is marked
        // non-CA below.
        rootReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 3, true));
        rootReq.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, critical: true));
        rootReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(rootReq.PublicKey, false));
        using var root = rootReq.CreateSelfSigned(notBefore, notAfter);

        // --- INTERMEDIATE: chains to ROOT, basic constraints pathlen 2.
        var interReq = new CertificateRequest(interSubject, interKey,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        interReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 2, true));
        interReq.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, critical: true));
        interReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(interReq.PublicKey, false));
        interReq.CertificateExtensions.Add(
            X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));
        // CreateFromCertificate needs the root's subject key identifier, so the root must carry
        // that extension before it is self-signed.
        using var inter = interReq.Create(root, notBefore, notBefore.AddYears(11), RandomSerial());

        // --- LEAF: the signing cert, issued by INTERMEDIATE.
        var leafReq = new CertificateRequest(leafSubject, leafKey,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        leafReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        leafReq.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature |
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment,
            critical: true));
        leafReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(leafReq.PublicKey, false));
        leafReq.CertificateExtensions.Add(
            X509AuthorityKeyIdentifierExtension.CreateFromCertificate(inter, true, false));
        // CertificateRequest.Create needs an issuer certificate that holds its private key, hence
        // the copy with interKey attached.
        using var interSigner = inter.CopyWithPrivateKey(interKey);
        var leaf = leafReq.Create(interSigner, notBefore, notBefore.AddYears(10), RandomSerial());

        // --- Persist: private key wrapped to this machine; leaf cert; chain.
        WriteFileRestricted(Path.Combine(dir, PrivateKeyFileName), WrapPrivateKey(leafKey));

        var leafPem = PemEncoding.WriteString("CERTIFICATE", leaf.RawData);
        var interPem = PemEncoding.WriteString("CERTIFICATE", inter.RawData);
        var rootPem = PemEncoding.WriteString("CERTIFICATE", root.RawData);

        File.WriteAllText(Path.Combine(dir, LeafFileName), leafPem + "\n");
        // Leaf first, then intermediate, then root — order matters to some readers.
        File.WriteAllText(Path.Combine(dir, ChainFileName), leafPem + "\n" + interPem + "\n" + rootPem + "\n");

        log?.Invoke($"[kdm] device certificate created: {leaf.Subject}");
        return new DeviceCertChain(dir, leaf, leafKey);
    }

    /// <summary>
    /// Deliberately re-mint: an operator decision, never automatic. The old directory is
    /// <b>moved</b>, not deleted, so it stays recoverable and the switch is legible in the log.
    /// Callers must surface the consequence — every KDM issued to this machine stops opening.
    /// </summary>
    public static DeviceCertChain Regenerate(string appSupportDir, Action<string>? log = null)
    {
        var dir = Path.Combine(appSupportDir, DirName);
        if (Directory.Exists(dir))
        {
            // The UTC second-resolution timestamp keeps earlier retired directories from being
            // overwritten; two regenerations within one second would collide and Directory.Move
            // would throw.
            var retired = dir + ".retired-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            Directory.Move(dir, retired);
            log?.Invoke($"[kdm] previous device identity retired to {Path.GetFileName(retired)} -- " +
                        "KDMs issued against it will no longer open here");
        }
        return Create(dir, log);
    }

    // ---------- helpers ----------

    /// <summary>SHA-1 over the certificate's SubjectPublicKeyInfo DER, base64.</summary>
    public static string ComputeSpkiThumbprint(X509Certificate2 cert)
    {
        // Thumbprint is SHA-1 of the public key's SPKI DER, base64-encoded, so it matches the
        // dnQualifier that BuildName writes into the subject.
        using var rsa = cert.GetRSAPublicKey() ?? throw new InvalidOperationException(
            "Certificate holds no RSA key.");
        var spki = rsa.ExportSubjectPublicKeyInfo();
        return Convert.ToBase64String(SHA1.HashData(spki));
    }

    /// <summary>Subject name with organization, organizational unit and common name, plus
    /// <c>dnQualifier</c> (2.5.4.46) holding the base64 SPKI thumbprint of the key.</summary>
    private static X500DistinguishedName BuildName(string cn, RSA key)
    {
        // Same thumbprint as ComputeSpkiThumbprint, but taken from the RSA key directly: this
        // runs before the certificate that carries it exists.
        var der = key.ExportSubjectPublicKeyInfo();
        var base64 = Convert.ToBase64String(SHA1.HashData(der));
        var builder = new X500DistinguishedNameBuilder();
        builder.AddOrganizationName("DorsaDex");
        builder.AddOrganizationalUnitName("SelreRa-DCP");
        builder.AddCommonName(cn);
        // dnQualifier is PrintableString; base64 uses '/' and '+', which fit that set, and '='
        // padding also fits.
        builder.Add("2.5.4.46", base64, UniversalTagNumber.PrintableString);
        return builder.Build();
    }

    private static byte[] RandomSerial()
    {
        // 12 random bytes give a 96-bit serial; the top bit is cleared so the DER INTEGER is not
        // negative.
        var b = RandomNumberGenerator.GetBytes(12);
        b[0] &= 0x7F; // keep serial positive
        // A leading zero byte would make the encoding non-minimal, so it is forced to 1.
        if (b[0] == 0) b[0] = 1;
        return b;
    }

    /// <summary>Subject-name sanitization: keeps letters, digits and hyphens only; falls back
    /// to "mac" when nothing is left.</summary>
    private static string SanitizeName(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
            if (char.IsLetterOrDigit(ch) || ch == '-') sb.Append(ch);
        // An empty or all-symbol machine name would give an empty suffix in every subject, so a
        // fixed fallback is used.
        return sb.Length == 0 ? "mac" : sb.ToString();
    }

    /// <summary>
    /// Rewrite a plaintext key file in the wrapped form, with no key or certificate change.
    /// The new file is written beside the original, read back and checked to hold the same
    /// key, then moved over the original in a single <c>File.Move(overwrite)</c>. On any
    /// failure the temporary file is removed and the error rethrown.
    /// </summary>
    private static void UpgradeKeyFile(string keyPath, RSA rsa)
    {
        var tmpPath = keyPath + NewKeySuffix;
        try
        {
            // The wrapped key goes to a separate file first, so the original plaintext key stays
            // intact until the new one is proven.
            WriteFileRestricted(tmpPath, WrapPrivateKey(rsa));

            // Prove the bytes landed: unwrap them back and compare publics against the
            // live key.
            var verifyDer = UnwrapPrivateKey(File.ReadAllText(tmpPath));
            try
            {
                using var verify = RSA.Create();
                verify.ImportPkcs8PrivateKey(verifyDer, out _);
                if (!CryptographicOperations.FixedTimeEquals(
                        verify.ExportSubjectPublicKeyInfo(), rsa.ExportSubjectPublicKeyInfo()))
                    throw new InvalidOperationException("the new key file does not hold the device key");
            }
            finally { CryptographicOperations.ZeroMemory(verifyDer); }

            // Replacing with overwrite swaps the file in one step, so the key path never holds a
            // half-written file.
            File.Move(tmpPath, keyPath, overwrite: true);
        }
        catch
        {
            // Cleanup errors are swallowed so that the original failure is the one rethrown.
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            throw;
        }
    }

    /// <summary>Write a key file owner-only (0600) wherever the OS honors it.</summary>
    private static void WriteFileRestricted(string path, string text)
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        // Setting the creation mode means the file is owner-only from the moment it is created; on
        // Windows the default permissions apply.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var sw = new StreamWriter(path, new UTF8Encoding(false), options);
        // The trailing newline matches the certificate files; UnwrapPrivateKey trims it before
        // splitting.
        sw.Write(text + "\n");
    }

    private static X509Certificate2 ReadFirstCertificate(string pem)
    {
        const string begin = "-----BEGIN CERTIFICATE-----";
        const string end = "-----END CERTIFICATE-----";
        var start = pem.IndexOf(begin, StringComparison.Ordinal);
        var stop = pem.IndexOf(end, StringComparison.Ordinal);
        // Also rejects an END marker that comes before the first BEGIN.
        if (start < 0 || stop < 0 || stop <= start)
            throw new InvalidOperationException("No CERTIFICATE block found in PEM.");
        var b64 = pem.Substring(start + begin.Length, stop - start - begin.Length)
            .Replace("\r", "").Replace("\n", "").Trim();
        return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(b64));
    }

    public string ReadChainPem() => File.ReadAllText(ChainPath);

    // ---------- private-key protection ----------
    //
    // The key is wrapped with AES-GCM under HKDF(machine secret, per-file random salt), so the
    // file is useless on another machine. The machine secret is the hardware root, or the
    // computed machine fingerprint when no hardware root is available.
    static byte[] MachineWrapSecret()
    {
        var root = SelreRa.Core.Licensing.DefaultMachineFingerprint.TryHardwareRoot()
                   ?? new SelreRa.Core.Licensing.DefaultMachineFingerprint(Path.Combine(SelreRa.Core.Common.AppDataFolders.DcpRoot, "device.salt")).Compute();
        // The prefix separates this use from any other use of the same fingerprint. If the
        // hardware root or fingerprint changes, the derived key changes and existing wrapped keys
        // no longer decrypt.
        return global::System.Text.Encoding.UTF8.GetBytes("selrera-kdm|" + root);
    }

    private static string WrapPrivateKey(RSA key)
    {
        var der = key.ExportPkcs8PrivateKey();
        // A new random salt and nonce each time means re-wrapping the same key gives a different
        // file, and the HKDF key is never reused with the same nonce.
        var salt = RandomNumberGenerator.GetBytes(16);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var secret = MachineWrapSecret();
        // 32 bytes gives an AES-256 key.
        var kek = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt,
                                 global::System.Text.Encoding.UTF8.GetBytes(EncInfo));
        var ct = new byte[der.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        try
        {
            using var gcm = new AesGcm(kek, tag.Length);
            gcm.Encrypt(nonce, der, ct, tag, global::System.Text.Encoding.UTF8.GetBytes(EncInfo));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(der);
            CryptographicOperations.ZeroMemory(kek);
            CryptographicOperations.ZeroMemory(secret);
        }
        // Layout: ciphertext followed by the 16-byte tag; the ciphertext is as long as the PKCS#8
        // DER because GCM adds no padding.
        var wire = new byte[ct.Length + tag.Length];
        Buffer.BlockCopy(ct, 0, wire, 0, ct.Length);
        Buffer.BlockCopy(tag, 0, wire, ct.Length, tag.Length);
        // Envelope: the header line, then salt.nonce.ciphertext+tag, each base64 and joined by
        // dots; base64 never contains '.', so UnwrapPrivateKey can split on it.
        return EncHeader + "\n" + Convert.ToBase64String(salt) + "." + Convert.ToBase64String(nonce) +
            "." + Convert.ToBase64String(wire);
    }

    private static byte[] UnwrapPrivateKey(string envelope)
    {
        try
        {
            var firstNewline = envelope.IndexOf('\n');
            // Everything after the first newline is the body; the header is not checked again here
            // because Load already matched it.
            var body = firstNewline >= 0 ? envelope.Substring(firstNewline + 1) : envelope;
            var p = body.Trim().Split('.');
            if (p.Length != 3) throw new FormatException("malformed key envelope");
            var salt = Convert.FromBase64String(p[0]);
            var nonce = Convert.FromBase64String(p[1]);
            var wire = Convert.FromBase64String(p[2]);
            var tagLen = AesGcm.TagByteSizes.MaxSize;
            // Fewer bytes than a tag cannot be a valid envelope; exactly a tag's length gives an
            // empty ciphertext, which the PKCS#8 import then rejects.
            if (wire.Length < tagLen) throw new FormatException("ciphertext too short");
            var ct = new byte[wire.Length - tagLen];
            var tag = new byte[tagLen];
            Buffer.BlockCopy(wire, 0, ct, 0, ct.Length);
            Buffer.BlockCopy(wire, ct.Length, tag, 0, tagLen);
            var secret = MachineWrapSecret();
            var kek = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt,
                                     global::System.Text.Encoding.UTF8.GetBytes(EncInfo));
            var der = new byte[ct.Length];
            try
            {
                using var gcm = new AesGcm(kek, tagLen);
                // The tag is checked before plaintext is accepted; a wrong machine secret, salt or
                // altered byte throws instead of returning bad key material.
                gcm.Decrypt(nonce, ct, tag, der, global::System.Text.Encoding.UTF8.GetBytes(EncInfo));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(kek);
                CryptographicOperations.ZeroMemory(secret);
            }
            // The caller owns the returned plaintext and must clear it, as Load and UpgradeKeyFile
            // do.
            return der;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // AEAD tag mismatch means a different machine secret than the one this key was
            // wrapped under. Surface it as an actionable error instead of raw crypto noise;
            // Regenerate() remains the recovery.
            throw new InvalidOperationException(
                "Device private key cannot be decrypted on this machine. The key is bound to the hardware " +
                "that created it ([D-287]); this happens if device-cert/ was copied from another machine or " +
                "the hardware id changed. Refusing to regenerate automatically — that would invalidate every " +
                "KDM issued to the original machine. Move the directory aside and relaunch to mint a fresh " +
                "identity here.", ex);
        }
    }
}
