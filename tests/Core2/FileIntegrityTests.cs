/*
 * Runs the checksum path end to end. ChecksumSidecar.Find picks up a checksums.md5 lying beside
 * the media, and Wanted turns its entries into the algorithms FileHasher computes. Analyze then
 * compares the computed digests with the listed ones, here giving a single mismatch event.
 */
using SelreRa.Core.QC;
using Xunit;

namespace SelreRa.Tests.Core2;

public sealed class FileIntegrityTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-hash-").FullName;

    /// <summary>
    /// Each test instance owns its temp folder, which is deleted here. An IOException during
    /// cleanup is swallowed so that it cannot fail a test that has already passed.
    /// </summary>
    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void AChecksumListThatDisagreesIsAMismatchFinding()
    {
        var media = Path.Combine(_dir, "clip.mov");
        File.WriteAllText(media, "picture and sound");
        // The listed digest is not the MD5 of "picture and sound", so the check must disagree.
        File.WriteAllText(Path.Combine(_dir, "checksums.md5"), "00112233445566778899aabbccddeeff  clip.mov\n");

        var sums = ChecksumSidecar.Find(media);
        var hash = FileHasher.Compute(media, FileIntegrityCheck.Wanted(sums).ToList(), null, default);
        var (events, record) = FileIntegrityCheck.Analyze(hash, sums, 25, 1000);

        Assert.Equal("mismatch", record.Verdict);
        Assert.Equal("container.integrity_mismatch", Assert.Single(events).CheckId);
        Assert.True(record.Hashes.ContainsKey("md5"));
    }
}
