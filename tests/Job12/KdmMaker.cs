/*
 * Builds a KDM XML file for tests. Each key's type and id go into the public KeyIdList. Each key's
 * binary structure is RSA-OAEP-SHA1 encrypted to the recipient's public key and stored as base64
 * under AuthenticatedPrivate. Both lists keep the order in which the keys are passed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SelreRa.Tests.Job12;

/// <summary>Writes KDMs whose content keys are RSA-OAEP wrapped (138-byte key structures) to a recipient's public key.</summary>
internal static class KdmMaker
{
    public sealed record Key(string Type, Guid Id, byte[] Aes, DateTimeOffset NotBefore, DateTimeOffset NotAfter);

    private static readonly byte[] StructureId = Convert.FromHexString("f1dc124460169a0e85bc300642f866ab");

    public static string Write(string path, RSA recipient, string recipientSubject, Guid cplId,
                               DateTimeOffset notBefore, DateTimeOffset notAfter, params Key[] keys)
    {
        string Uuid(Guid g) => "urn:uuid:" + g;
        var typed = string.Concat(keys.Select(k =>
            $"<TypedKeyId><KeyType>{k.Type}</KeyType><KeyId>{Uuid(k.Id)}</KeyId></TypedKeyId>"));
        // With a 2048-bit recipient key, OAEP-SHA1 accepts up to 256 - 2×20 - 2 = 214 bytes, so a
        // 138-byte structure fits in one block.
        var encrypted = string.Concat(keys.Select(k =>
            "<enc:EncryptedKey><enc:CipherData><enc:CipherValue>" +
            Convert.ToBase64String(recipient.Encrypt(Structure(cplId, k), RSAEncryptionPadding.OaepSHA1)) +
            "</enc:CipherValue></enc:CipherData></enc:EncryptedKey>"));
        File.WriteAllText(path,
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<DCinemaSecurityMessage xmlns=\"http://www.smpte-ra.org/schemas/430-3/2006/ETM\" " +
            "xmlns:enc=\"http://www.w3.org/2001/04/xmlenc#\"><AuthenticatedPublic>" +
            $"<MessageId>{Uuid(Guid.NewGuid())}</MessageId><RequiredExtensions><KDMRequiredExtensions " +
            "xmlns=\"http://www.smpte-ra.org/schemas/430-1/2006/KDM\">" +
            $"<Recipient><X509SubjectName>{recipientSubject}</X509SubjectName></Recipient>" +
            $"<CompositionPlaylistId>{Uuid(cplId)}</CompositionPlaylistId><ContentTitleText>Job12 test</ContentTitleText>" +
            $"<ContentKeysNotValidBefore>{Time(notBefore)}</ContentKeysNotValidBefore>" +
            $"<ContentKeysNotValidAfter>{Time(notAfter)}</ContentKeysNotValidAfter>" +
            $"<KeyIdList>{typed}</KeyIdList></KDMRequiredExtensions></RequiredExtensions></AuthenticatedPublic>" +
            $"<AuthenticatedPrivate>{encrypted}</AuthenticatedPrivate></DCinemaSecurityMessage>");
        return path;
    }

    public static RSA PublicKey(string chainPem)
    {
        var leaf = X509Certificate2.CreateFromPem(chainPem);
        return leaf.GetRSAPublicKey()!;
    }

    /// <summary>
    /// Layout: the 16-byte StructureId, 20 zero bytes, the CPL id, the ASCII key type, the key id,
    /// the two 25-character times and the AES key. With a 4-letter type such as MDIK and a 16-byte
    /// key that is 16+20+16+4+16+25+25+16 = 138 bytes; Guids are written big-endian so the bytes
    /// follow their textual order.
    /// </summary>
    private static byte[] Structure(Guid cplId, Key k) =>
        StructureId
            .Concat(new byte[20])
            .Concat(cplId.ToByteArray(bigEndian: true))
            .Concat(System.Text.Encoding.ASCII.GetBytes(k.Type))
            .Concat(k.Id.ToByteArray(bigEndian: true))
            .Concat(System.Text.Encoding.ASCII.GetBytes(Time(k.NotBefore)))
            .Concat(System.Text.Encoding.ASCII.GetBytes(Time(k.NotAfter)))
            .Concat(k.Aes).ToArray();

    /// <summary>
    /// Converting to UTC first makes zzz always print +00:00, so every time is 19 characters plus a
    /// 6-character offset, 25 in all.
    /// </summary>
    private static string Time(DateTimeOffset t) =>
        t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
}
