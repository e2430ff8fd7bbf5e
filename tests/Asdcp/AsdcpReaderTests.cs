/*
 * Checks an encrypted timed-text MXF made by MiniMxf. Unwrapping it gives NotApplicable while
 * KdmKeyStore holds no key for it. Once the key is added, unwrapping decrypts it and writes the
 * XML under the MXF's base name and the font under its resource id, byte for byte.
 */
using System.Security.Cryptography;
using SelreRa.Asdcp;
using SelreRa.Core.DCP;
using Xunit;

namespace SelreRa.Tests.Asdcp;

/// <summary>
/// KdmKeyStore is static shared state, so this class joins the collection of that name and xUnit
/// does not run it in parallel with that collection's other tests.
/// </summary>
[Collection("KdmKeyStore")]
public sealed class AsdcpReaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-asdcp-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void EncryptedTimedText_IsUnwrappedWithTheStoredKey()
    {
        const string xml = "<SubtitleReel><Id>urn:uuid:2</Id></SubtitleReel>";
        var fontId = Guid.NewGuid();
        var keyId = Guid.NewGuid();
        var key = RandomNumberGenerator.GetBytes(16);
        var font = RandomNumberGenerator.GetBytes(40);
        string path = Path.Combine(_dir, "enc.mxf");
        MiniMxf.WriteTimedText(path, xml, fontId, font, key, keyId);
        string outDir = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;

        Assert.Equal(SubtitleUnwrapOutcome.NotApplicable, SubtitleUnwrapper.Unwrap(path, outDir).Outcome);
        KdmKeyStore.Add(keyId.ToString(), key);
        var (outcome, detail) = SubtitleUnwrapper.Unwrap(path, outDir);

        Assert.True(outcome == SubtitleUnwrapOutcome.Decrypted, detail);
        Assert.Equal(xml, File.ReadAllText(Path.Combine(outDir, "enc")));
        Assert.Equal(font, File.ReadAllBytes(Path.Combine(outDir, fontId.ToString())));
    }
}
