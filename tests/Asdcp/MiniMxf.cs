/*
 * Writes small timed-text MXF files byte by byte for the reader tests. WriteTimedText emits KLV
 * packets in a fixed order: header partition, primer, descriptors, an optional cryptographic
 * context, a body partition with the XML, a stream partition with the resource, and a footer. When
 * an AES key is given, each essence value goes through Triplet instead of a plain Klv. Every
 * packet is composed from Be, Ber, Klv, Set and Primer at the bottom.
 */
using System.Security.Cryptography;

namespace SelreRa.Tests.Asdcp;

/// <summary>Writes small SMPTE timed-text MXF files (429-5 layout, optionally 429-6 encrypted) by their KLV structure.</summary>
internal static class MiniMxf
{
    private static readonly byte[] Prefix = { 0x06, 0x0e, 0x2b, 0x34 };
    private static byte[] Key(params byte[] rest) => Prefix.Concat(rest).ToArray();

    private static readonly byte[] HeaderPartition = Key(0x02, 0x05, 0x01, 0x01, 0x0d, 0x01, 0x02, 0x01, 0x01, 0x02, 0x04, 0x00);
    private static readonly byte[] BodyPartition = Key(0x02, 0x05, 0x01, 0x01, 0x0d, 0x01, 0x02, 0x01, 0x01, 0x03, 0x04, 0x00);
    private static readonly byte[] StreamPartition = Key(0x02, 0x05, 0x01, 0x01, 0x0d, 0x01, 0x02, 0x01, 0x01, 0x03, 0x11, 0x00);
    private static readonly byte[] FooterPartition = Key(0x02, 0x05, 0x01, 0x01, 0x0d, 0x01, 0x02, 0x01, 0x01, 0x04, 0x04, 0x00);
    private static readonly byte[] PrimerPack = Key(0x02, 0x05, 0x01, 0x01, 0x0d, 0x01, 0x02, 0x01, 0x01, 0x05, 0x01, 0x00);
    private static readonly byte[] TimedTextDescriptor = Key(0x02, 0x53, 0x01, 0x01, 0x0d, 0x01, 0x01, 0x01, 0x01, 0x01, 0x64, 0x00);
    private static readonly byte[] ResourceSubDescriptor = Key(0x02, 0x53, 0x01, 0x01, 0x0d, 0x01, 0x01, 0x01, 0x01, 0x01, 0x65, 0x00);
    private static readonly byte[] CryptographicContext = Key(0x02, 0x53, 0x01, 0x01, 0x0d, 0x01, 0x04, 0x01, 0x02, 0x02, 0x00, 0x00);
    private static readonly byte[] TimedTextElement = Key(0x01, 0x02, 0x01, 0x01, 0x0d, 0x01, 0x03, 0x01, 0x17, 0x01, 0x0b, 0x01);
    private static readonly byte[] GenericStreamData = Key(0x01, 0x01, 0x01, 0x0c, 0x0d, 0x01, 0x05, 0x09, 0x01, 0x00, 0x00, 0x00);
    private static readonly byte[] EncryptedTriplet = Key(0x02, 0x04, 0x01, 0x07, 0x0d, 0x01, 0x03, 0x01, 0x02, 0x7e, 0x01, 0x00);
    private static readonly byte[] OpAtom = Key(0x04, 0x01, 0x01, 0x02, 0x0d, 0x01, 0x02, 0x01, 0x10, 0x03, 0x00, 0x00);

    public static void WriteTimedText(string path, string xml, Guid resourceId, byte[] resource, byte[]? aesKey = null, Guid keyId = default)
    {
        // The resource's stream id is written both under local tag 0xff03 of the resource
        // sub-descriptor and as the stream partition's body stream id, so the two agree.
        const uint streamId = 2;
        using var f = File.Create(path);
        f.Write(Klv(HeaderPartition, Partition(0)));
        // The primer gives the dynamic tags 0xff01 to 0xff04, which the sets below use, their
        // 16-byte keys.
        f.Write(Klv(PrimerPack, Primer(
            (0xff01, Key(0x01, 0x01, 0x01, 0x0a, 0x06, 0x01, 0x01, 0x03, 0x05, 0x00, 0x00, 0x00)),
            (0xff02, Key(0x01, 0x01, 0x01, 0x0a, 0x04, 0x09, 0x02, 0x01, 0x00, 0x00, 0x00, 0x00)),
            (0xff03, Key(0x01, 0x01, 0x01, 0x0a, 0x01, 0x03, 0x04, 0x01, 0x00, 0x00, 0x00, 0x00)),
            (0xff04, Key(0x01, 0x01, 0x01, 0x09, 0x02, 0x09, 0x03, 0x01, 0x02, 0x00, 0x00, 0x00)))));
        f.Write(Klv(TimedTextDescriptor, Set(
            (0x3c0a, Guid.NewGuid().ToByteArray()),
            (0x3001, Be(24, 4).Concat(Be(1, 4)).ToArray()),
            (0x3002, Be(1, 8)))));
        f.Write(Klv(ResourceSubDescriptor, Set(
            (0x3c0a, Guid.NewGuid().ToByteArray()),
            (0xff01, resourceId.ToByteArray(bigEndian: true)),
            (0xff02, System.Text.Encoding.BigEndianUnicode.GetBytes("application/x-font-opentype")),
            (0xff03, Be(streamId, 4)))));
        if (aesKey is not null)
            f.Write(Klv(CryptographicContext, Set(
                (0x3c0a, Guid.NewGuid().ToByteArray()),
                (0xff04, keyId.ToByteArray(bigEndian: true)))));
        var body = System.Text.Encoding.UTF8.GetBytes(xml);
        f.Write(Klv(BodyPartition, Partition(1)));
        f.Write(aesKey is null ? Klv(TimedTextElement, body) : Triplet(TimedTextElement, body, aesKey));
        f.Write(Klv(StreamPartition, Partition(streamId)));
        f.Write(aesKey is null ? Klv(GenericStreamData, resource) : Triplet(GenericStreamData, resource, aesKey));
        f.Write(Klv(FooterPartition, Partition(0)));
    }

    internal static byte[] Triplet(byte[] sourceKey, byte[] plain, byte[] aesKey)
    {
        using var aes = Aes.Create();
        aes.Key = aesKey;
        var iv = RandomNumberGenerator.GetBytes(16);
        var check = System.Text.Encoding.ASCII.GetBytes("CHUKCHUKCHUKCHUK");
        // Example: the reader test's 48-byte XML plus the 16-byte check block is 64 bytes, which
        // PKCS7 pads by a whole block to 80; with the 16-byte IV in front, the encrypted value is
        // 96 bytes.
        var esv = iv.Concat(aes.EncryptCbc(check.Concat(plain).ToArray(), iv, PaddingMode.PKCS7)).ToArray();
        // Every field of the triplet value has its own Ber length; the source key and the plain
        // length come before the encrypted value.
        return Klv(EncryptedTriplet,
            Ber(16).Concat(Guid.NewGuid().ToByteArray())
            .Concat(Ber(8)).Concat(Be(0, 8))
            .Concat(Ber(16)).Concat(sourceKey)
            .Concat(Ber(8)).Concat(Be((ulong)plain.Length, 8))
            .Concat(Ber(esv.Length)).Concat(esv)
            .Concat(Ber(16)).Concat(new byte[16])
            .Concat(Ber(8)).Concat(Be(1, 8))
            .Concat(Ber(20)).Concat(new byte[20]).ToArray());
    }

    private static byte[] Partition(uint bodySid) =>
        Be(1, 2).Concat(Be(3, 2)).Concat(Be(1, 4)).Concat(new byte[40]).Concat(Be(0, 4)).Concat(Be(0, 8)).Concat(Be(bodySid, 4))
            .Concat(OpAtom).Concat(Be(0, 4)).Concat(Be(16, 4)).ToArray();

    /// <summary>
    /// Each primer entry is a 2-byte tag plus a 16-byte key, hence the item length 18 after the
    /// entry count.
    /// </summary>
    private static byte[] Primer(params (ushort Tag, byte[] Ul)[] entries) =>
        Be((ulong)entries.Length, 4).Concat(Be(18, 4)).Concat(entries.SelectMany(e => Be(e.Tag, 2).Concat(e.Ul))).ToArray();

    private static byte[] Set(params (ushort Tag, byte[] Value)[] items) =>
        items.SelectMany(i => Be(i.Tag, 2).Concat(Be((ulong)i.Value.Length, 2)).Concat(i.Value)).ToArray();

    private static byte[] Klv(byte[] key, byte[] value) => key.Concat(Ber(value.Length)).Concat(value).ToArray();

    /// <summary>
    /// Always four bytes: a 0x83 lead byte, then three big-endian length bytes, so lengths up to
    /// 16777215 fit; Ber(40) is 83 00 00 28.
    /// </summary>
    private static byte[] Ber(int length) => new byte[] { 0x83 }.Concat(Be((ulong)length, 3)).ToArray();

    /// <summary>
    /// Takes the low n bytes of v, most significant first; Be(0x3001, 2) gives 30 01.
    /// </summary>
    private static byte[] Be(ulong v, int n) => Enumerable.Range(0, n).Select(i => (byte)(v >> (8 * (n - 1 - i)))).ToArray();
}
