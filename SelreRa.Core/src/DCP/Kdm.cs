using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace SelreRa.Core.DCP;

/// <summary>
/// One content key recovered from a KDM's encrypted key structure.
/// </summary>
public sealed class KdmContentKey
{
    public string KeyId { get; init; } = "";      // uuid, lower-case, no urn:uuid:
    public string KeyType { get; init; } = "";    // e.g. "CONT" for a content key; empty when the structure carries no type tag
    public byte[] AesKey { get; init; } = Array.Empty<byte>();   // 16 bytes
    public string CplId { get; init; } = "";      // uuid, from the key structure
    public string NotBefore { get; init; } = "";  // from the key structure
    public string NotAfter { get; init; } = "";

    public string AesKeyHex => Convert.ToHexString(AesKey).ToLowerInvariant();
}

/// <summary>
/// A KDM (Key Delivery Message): its public header, and decryption of the encrypted key
/// structures addressed to this machine's device key (RSA-OAEP with SHA-1).
/// </summary>
public sealed class KdmDocument
{
    public string FilePath { get; private set; } = "";
    public string MessageId { get; private set; } = "";
    public string ContentTitleText { get; private set; } = "";
    public string CplId { get; private set; } = "";
    public string NotValidBefore { get; private set; } = "";
    public string NotValidAfter { get; private set; } = "";
    public string RecipientSubject { get; private set; } = "";
    public string ContentAuthenticator { get; private set; } = "";
    public List<(string KeyType, string KeyId)> DeclaredKeys { get; } = new();
    public int EncryptedKeyCount => _cipherBlocks.Count;

    readonly List<byte[]> _cipherBlocks = new();

    /// <summary>
    /// Validity window, UTC. Returns null when the times are not parseable, so the caller
    /// can say "could not determine" instead of guessing.
    /// </summary>
    public bool? IsValidAt(DateTimeOffset now)
    {
        // Both bounds must parse. The window is inclusive at both ends, e.g. now equal to
        // NotValidAfter still counts as valid.
        if (DateTimeOffset.TryParse(NotValidBefore, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) &&
            DateTimeOffset.TryParse(NotValidAfter, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
            return now >= start && now <= end;
        return null;
    }

    public static KdmDocument Load(string path)
    {
        XDocument doc;
        try { doc = XDocument.Load(path); }
        catch (Exception ex) { throw new InvalidOperationException($"{Path.GetFileName(path)} is not readable XML: {ex.Message}", ex); }

        // Matches on local name only, so namespace prefixes do not matter. Only the first match in
        // document order is used, and a missing element gives "".
        string Local(string name) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

        var kdm = new KdmDocument { FilePath = path };
        kdm.MessageId = StripUrn(Local("MessageId"));
        kdm.ContentTitleText = Local("ContentTitleText");
        kdm.CplId = StripUrn(Local("CompositionPlaylistId"));
        kdm.NotValidBefore = Local("ContentKeysNotValidBefore");
        kdm.NotValidAfter = Local("ContentKeysNotValidAfter");
        kdm.ContentAuthenticator = Local("ContentAuthenticator");

        var recipient = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Recipient");
        if (recipient != null)
            kdm.RecipientSubject = recipient.Descendants().FirstOrDefault(e => e.Name.LocalName == "X509SubjectName")?.Value.Trim() ?? "";

        foreach (var tkid in doc.Descendants().Where(e => e.Name.LocalName == "TypedKeyId"))
        {
            var kt = tkid.Elements().FirstOrDefault(e => e.Name.LocalName == "KeyType")?.Value.Trim() ?? "";
            var kid = StripUrn(tkid.Elements().FirstOrDefault(e => e.Name.LocalName == "KeyId")?.Value.Trim() ?? "");
            if (kid.Length > 0) kdm.DeclaredKeys.Add((kt, kid));
        }

        foreach (var ek in doc.Descendants().Where(e => e.Name.LocalName == "EncryptedKey"))
        {
            var b64 = ek.Descendants().FirstOrDefault(e => e.Name.LocalName == "CipherValue")?.Value;
            if (string.IsNullOrWhiteSpace(b64)) continue;
            // A malformed base64 block is dropped, so EncryptedKeyCount can be lower than the
            // number of EncryptedKey elements.
            try { kdm._cipherBlocks.Add(Convert.FromBase64String(b64.Trim())); } catch { /* not fatal — count is what matters */ }
        }

        // Throwing here means every loaded KdmDocument has at least one cipher block to try.
        if (kdm._cipherBlocks.Count == 0)
            throw new InvalidOperationException($"{Path.GetFileName(path)} contains no EncryptedKey blocks — it does not look like a KDM (is it the CPL or PKL by mistake?).");

        return kdm;
    }

    /// <summary>
    /// Decrypt every key structure addressed to this machine's device key.
    /// A KDM issued against a different machine's certificate will yield zero keys and a
    /// clear message — that is the honest failure mode, and the tab tells the operator so.
    /// </summary>
    public KdmDecryptResult Decrypt(RSA devicePrivateKey)
    {
        var result = new KdmDecryptResult();
        int rejectedForDifferentMachine = 0;
        foreach (var block in _cipherBlocks)
        {
            byte[] plain;
            // OAEP with SHA-1 is the padding these key structures use. A block sealed to another
            // certificate's key throws CryptographicException here rather than returning garbage.
            try { plain = devicePrivateKey.Decrypt(block, RSAEncryptionPadding.OaepSHA1); }
            catch (CryptographicException)
            {
                // Per-block failure is normal when one KDM carries key structures for more than
                // one machine. Counted so the result names the two distinct causes below.
                rejectedForDifferentMachine++;
                continue;
            }
            var key = ParseKeyStructure(plain);
            if (key != null) result.Keys.Add(key);
        }

        // The error only distinguishes the two causes when no key at all was recovered. If even
        // one block decrypts, the others' rejections are not reported.
        if (result.Keys.Count == 0)
        {
            result.Error = rejectedForDifferentMachine > 0
                ? "This KDM is not addressed to this machine's device certificate" +
                  (RecipientSubject.Length > 0 ? $" (it was issued to: {RecipientSubject})" : "") +
                  ". Export THIS machine's certificate from the KDM tab and have the DCP mastering side issue a KDM against it."
                : "No key structure could be read from this KDM's encrypted blocks.";
        }
        else if (CplId.Length > 0 && result.Keys.Any(k => k.CplId.Length > 0 && !k.CplId.Equals(CplId, StringComparison.OrdinalIgnoreCase)))
        {
            // The public header and the encrypted key blocks disagree about which composition
            // they speak for, so none of the keys are trusted.
            result.Keys.Clear();
            result.Error = "KDM integrity problem: the encrypted key blocks name a different composition than the KDM's public header claims.";
        }
        return result;
    }

    // Key structure layouts:
    //   138 bytes = ... <16B CPL uuid @36> <4B key type @52> <16B key uuid> <25B not before>
    //               <25B not after> <16B AES key>
    //   134 bytes = the same without the 4-byte key type.
    static KdmContentKey? ParseKeyStructure(byte[] p)
    {
        string Uuid(byte[] b, int off)
        {
            var sb = new StringBuilder(36);
            var slice = new byte[16];
            Array.Copy(b, off, slice, 0, 16);
            for (int i = 0; i < 16; i++)
            {
                // Dashes go before bytes 4, 6, 8 and 10, giving the 8-4-4-4-12 form. The hex is
                // lower-case so it compares directly with StripUrn output.
                if (i is 4 or 6 or 8 or 10) sb.Append('-');
                sb.Append(slice[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
        string Ascii(byte[] b, int off, int len)
        {
            // Fixed 25-byte time fields may be NUL-padded. Padding and surrounding spaces are
            // removed so the text can be parsed as a timestamp.
            var s = global::System.Text.Encoding.ASCII.GetString(b, off, len).TrimEnd('\0');
            return s.Trim();
        }

        bool legacy134;
        // A 138-byte structure carries the 4-byte key type at 52, so every later field sits 4
        // bytes further on than in a 134-byte one. Any other length returns null, and Decrypt
        // skips it without counting it as addressed to another machine.
        if (p.Length == 138) legacy134 = true;
        else if (p.Length == 134) legacy134 = false;
        else return null;

        // The CPL uuid sits at 36 in both layouts, so it is read before the layout decides the
        // other offsets.
        string cplId = Uuid(p, 36);
        string keyType = legacy134 ? Ascii(p, 52, 4) : "";  // "CONT" for content key
        int idOff = legacy134 ? 56 : 52;                    // content key uuid follows the 4-byte type tag at 52
        int notBeforeOff = legacy134 ? 72 : 68;
        int notAfterOff = legacy134 ? 97 : 93;
        // For 138 bytes: key id 56..71, not-before 72..96, not-after 97..121, AES key 122..137,
        // which ends exactly at the buffer length. For 134 bytes each offset is 4 lower and the
        // AES key ends at 133.
        int aesOff = legacy134 ? 122 : 118;

        var aes = new byte[16];
        Array.Copy(p, aesOff, aes, 0, 16);

        return new KdmContentKey
        {
            KeyId = Uuid(p, idOff),
            KeyType = keyType,
            AesKey = aes,
            CplId = cplId,
            NotBefore = Ascii(p, notBeforeOff, 25),
            NotAfter = Ascii(p, notAfterOff, 25),
        };
    }

    static string StripUrn(string s)
    {
        // "urn:uuid:" is 9 characters, e.g. "urn:uuid:AB-..." becomes "ab-...". Dashes are kept,
        // unlike KdmKeyStore.Normalize.
        if (s.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)) return s[9..].ToLowerInvariant();
        return s.ToLowerInvariant();
    }
}

public sealed class KdmDecryptResult
{
    public List<KdmContentKey> Keys { get; } = new();
    public string? Error { get; set; }
    /// <summary>
    /// Ok needs both no error and at least one key, since an empty result without an error text is
    /// still not usable.
    /// </summary>
    public bool Ok => Error == null && Keys.Count > 0;
}

/// <summary>Accumulates decrypted content keys by key id.</summary>
public static class KdmKeyStore
{
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> _keys =
        new(StringComparer.Ordinal);

    public static int Count => _keys.Count;

    public static string Normalize(string keyId)
    {
        if (string.IsNullOrEmpty(keyId)) return "";
        if (keyId.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)) keyId = keyId[9..];
        var sb = new StringBuilder(32);
        foreach (var c in keyId)
        {
            char l = char.ToLowerInvariant(c);
            // Every non-hex character, including dashes and braces, is dropped.
            // "urn:uuid:0A1B...-..." keeps its 32 hex digits in lower case. Anything not exactly
            // 32 hex digits yields "".
            if ((l >= '0' && l <= '9') || (l >= 'a' && l <= 'f')) sb.Append(l);
        }
        return sb.Length == 32 ? sb.ToString() : "";
    }

    public static string FromBytes(byte[] keyId16)
    {
        if (keyId16 == null || keyId16.Length != 16) return "";
        // Ordering matches Normalize's output for the same uuid, so byte-based and string-based
        // lookups hit the same entry.
        return Convert.ToHexString(keyId16).ToLowerInvariant();
    }

    public static void Add(string keyId, byte[] aes16)
    {
        var n = Normalize(keyId);
        if (n.Length != 32 || aes16 == null || aes16.Length != 16) return;
        // The store keeps its own copy, so later changes to the caller's array do not alter the
        // stored key. Adding the same id again replaces the earlier key.
        _keys[n] = (byte[])aes16.Clone();
    }

    public static bool TryGetByBytes(byte[] keyId16, out byte[] aes16)
    {
        aes16 = null!;
        var h = FromBytes(keyId16);
        if (h.Length == 32 && _keys.TryGetValue(h, out var v) && v != null)
        {
            // A copy is handed out so a caller cannot change the stored key in place.
            aes16 = (byte[])v.Clone();
            return true;
        }
        return false;
    }

    public static bool Contains(string keyId)
    {
        var n = Normalize(keyId);
        return n.Length == 32 && _keys.ContainsKey(n);
    }

    public static void Clear() => _keys.Clear();
}
