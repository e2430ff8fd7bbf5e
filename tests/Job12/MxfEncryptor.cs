/*
 * Copies an MXF file packet by packet, splitting each into its 16-byte key, BER length and value.
 * The primer pack gains an entry for the key-id tag and is followed once by a cryptographic
 * context carrying the content key id. Packets whose key has 01 02 at bytes 4–5 and 0d 01 03 01 at
 * bytes 8–11 are replaced by Asdcp.MiniMxf.Triplet output under the AES key. All other packets are
 * copied.
 */
namespace SelreRa.Tests.Job12;

/// <summary>Rewrites a plain MXF track file as an encrypted one (SMPTE 429-6 triplets, AES-128-CBC) under a content key.</summary>
internal static class MxfEncryptor
{
    private static readonly byte[] PrimerPack = Convert.FromHexString("060e2b34020501010d01020101050100");
    private static readonly byte[] CryptographicContext = Convert.FromHexString("060e2b34025301010d01040102020000");
    private static readonly byte[] CryptographicKeyId = Convert.FromHexString("060e2b34010101090209030102000000");
    private const ushort KeyIdTag = 0xfe04;

    public static void Encrypt(string plainPath, string encryptedPath, byte[] aesKey, Guid keyId)
    {
        var src = File.ReadAllBytes(plainPath);
        using var dst = File.Create(encryptedPath);
        bool contextWritten = false;
        // Stops once fewer than 17 bytes remain: a 16-byte key plus at least one length byte.
        for (int pos = 0; pos + 17 <= src.Length;)
        {
            var key = src.AsSpan(pos, 16).ToArray();
            int vp = pos + 16, len;
            // Short-form lengths are one byte below 0x80; otherwise the low seven bits count the
            // length bytes that follow, e.g. 83 00 01 2C gives n = 3 and length 300.
            if (src[vp] < 0x80) { len = src[vp]; vp += 1; }
            else
            {
                int n = src[vp] & 0x7f;
                len = 0;
                for (int i = 1; i <= n; i++) len = (len << 8) | src[vp + i];
                vp += 1 + n;
            }
            var value = src.AsSpan(vp, len).ToArray();
            pos = vp + len;

            if (key.AsSpan().SequenceEqual(PrimerPack))
            {
                uint count = (uint)Be(value, 0, 4);
                var entry = Be(KeyIdTag, 2).Concat(CryptographicKeyId);
                // The first four value bytes are read as a big-endian count and raised by one, and
                // an 18-byte entry, fe 04 then CryptographicKeyId's 16 bytes, is appended after
                // the existing entries.
                dst.Write(Klv(key, Be(count + 1, 4).Concat(value.Skip(4)).Concat(entry).ToArray()));
                if (!contextWritten)
                {
                    contextWritten = true;
                    dst.Write(Klv(CryptographicContext,
                        Be(0x3c0a, 2).Concat(Be(16, 2)).Concat(Guid.NewGuid().ToByteArray())
                        .Concat(Be(KeyIdTag, 2)).Concat(Be(16, 2)).Concat(keyId.ToByteArray(bigEndian: true)).ToArray()));
                }
            }
            else if (key[4] == 0x01 && key[5] == 0x02 && key.AsSpan(8, 4).SequenceEqual(new byte[] { 0x0d, 0x01, 0x03, 0x01 }))
                dst.Write(Asdcp.MiniMxf.Triplet(key, value, aesKey));
            else
                dst.Write(Klv(key, value));
        }
    }

    private static byte[] Klv(byte[] key, byte[] value) => key.Concat(Ber(value.Length)).Concat(value).ToArray();

    /// <summary>
    /// Always the four-byte long form, 0x83 and three length bytes, so a re-emitted packet can
    /// differ in size from its source and values must stay below 2^24 bytes.
    /// </summary>
    private static byte[] Ber(int length) => new byte[] { 0x83 }.Concat(Be((ulong)length, 3)).ToArray();

    private static byte[] Be(ulong v, int n) => Enumerable.Range(0, n).Select(i => (byte)(v >> (8 * (n - 1 - i)))).ToArray();

    private static ulong Be(byte[] b, int off, int n)
    {
        ulong v = 0;
        for (int i = 0; i < n; i++) v = (v << 8) | b[off + i];
        return v;
    }
}
