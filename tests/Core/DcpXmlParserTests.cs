/*
 * Checks DcpXmlParser.ParseCpl on two packages. A hand-written CPL with one picture track tests
 * the text fields, rate and duration, and a MiniDcp package made with ffmpeg tests what is read
 * from the MXF headers. Each test deletes its temporary folder in a finally block, so a failed
 * assertion leaves nothing behind.
 */
using SelreRa.Core.DCP;
using Xunit;

namespace SelreRa.Tests.Core;

public class DcpXmlParserTests
{
    private const string CplId = "11111111-2222-4333-8444-555555555555";

    private static string WritePackage()
    {
        var dir = Directory.CreateTempSubdirectory("selrera-cpl-").FullName;
        File.WriteAllText(Path.Combine(dir, "CPL_test.xml"), $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <CompositionPlaylist xmlns="http://www.smpte-ra.org/schemas/429-7/2006/CPL">
              <Id>urn:uuid:{CplId}</Id>
              <IssueDate>2024-03-15T10:00:00+00:00</IssueDate>
              <Issuer>Test Lab</Issuer>
              <ContentTitleText>TestFilm_FTR_F_EN-XX_US-R_51_2K_DI_20240315_DLX_SMPTE_OV</ContentTitleText>
              <ContentKind>feature</ContentKind>
              <ReelList>
                <Reel>
                  <Id>urn:uuid:21111111-2222-4333-8444-555555555555</Id>
                  <AssetList>
                    <MainPicture>
                      <Id>urn:uuid:31111111-2222-4333-8444-555555555555</Id>
                      <EditRate>24 1</EditRate>
                      <IntrinsicDuration>48</IntrinsicDuration>
                      <EntryPoint>0</EntryPoint>
                      <Duration>48</Duration>
                      <FrameRate>24 1</FrameRate>
                      <ScreenAspectRatio>1998 1080</ScreenAspectRatio>
                    </MainPicture>
                  </AssetList>
                </Reel>
              </ReelList>
            </CompositionPlaylist>
            """);
        return dir;
    }

    [Fact]
    public void ParseCpl_ReadsTitleIdRateAndDuration()
    {
        var dir = WritePackage();
        try
        {
            var meta = DcpXmlParser.ParseCpl(Path.Combine(dir, "CPL_test.xml"), dir, 1);

            Assert.Equal("TestFilm_FTR_F_EN-XX_US-R_51_2K_DI_20240315_DLX_SMPTE_OV", meta.Title);
            Assert.Equal(CplId, meta.CplId);
            Assert.Equal("feature", meta.ContentKind);
            Assert.Equal(24.0, meta.Fps, 3);
            Assert.Equal(1, meta.ReelCount);
            // The duration follows from the picture track: 48 frames at 24 frames per second is 2
            // seconds, 2000 ms.
            Assert.Equal(2000.0, meta.DurationMs, 3);
            // Isdcf is expected to be decoded from the content title text.
            Assert.True(meta.Isdcf.IsDecoded);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task ParseCpl_ReadsPictureAndSoundFromTheMxfHeaders()
    {
        var dir = await Checker.MiniDcp.WriteAsync(Directory.CreateTempSubdirectory("selrera-mxf-").FullName);
        try
        {
            var meta = DcpXmlParser.ParseCpl(Path.Combine(dir, "cpl.xml"), dir, 1);

            // These values follow from MiniDcp's default ffmpeg arguments: a 64x64 picture and a
            // one-channel 48 kHz sine in 24-bit PCM.
            Assert.Equal((64, 64), (meta.PictureProbe.StoredWidth, meta.PictureProbe.StoredHeight));
            Assert.Equal((48000, 1, 24), (meta.AudioProbe.AudioSamplingRate, meta.AudioProbe.ChannelCount, meta.AudioProbe.QuantizationBits));
            Assert.Contains("64 x 64", meta.PictureFormat);
            // The format strings are only checked to contain these pieces, not matched whole.
            Assert.Contains("48 kHz, 24-bit", meta.AudioFormat);
        }
        finally { Directory.Delete(dir, true); }
    }
}
