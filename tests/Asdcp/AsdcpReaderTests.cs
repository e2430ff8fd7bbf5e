using System.Diagnostics;
using System.Security.Cryptography;
using SelreRa.Asdcp;
using SelreRa.Core.DCP;
using SelreRa.Core.DCP.Decode;
using Xunit;

namespace SelreRa.Tests.Asdcp;

[Collection("KdmKeyStore")]
public sealed class AsdcpReaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-asdcp-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, WorkingDirectory = _dir };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, "ffmpeg failed: " + err);
    }

    [Fact]
    public void Jp2kTrack_FramesDecodeToTheEncodedXyzColour()
    {
        var frame = new byte[64 * 32 * 6];
        for (int i = 0; i < frame.Length; i += 6)
        {
            BitConverter.TryWriteBytes(frame.AsSpan(i), (ushort)(2000 << 4));
            BitConverter.TryWriteBytes(frame.AsSpan(i + 2), (ushort)(1000 << 4));
            BitConverter.TryWriteBytes(frame.AsSpan(i + 4), (ushort)(3000 << 4));
        }
        File.WriteAllBytes(Path.Combine(_dir, "frame.xyz"), frame);
        Ffmpeg("-f", "rawvideo", "-pix_fmt", "xyz12le", "-s", "64x32", "-r", "24", "-stream_loop", "2", "-i", "frame.xyz",
               "-c:v", "libopenjpeg", "-format", "j2k", "-f", "mxf", "picture.mxf");

        Func<string, IMxfFrameReader> factory = NativeJp2kReader.Open;
        using var reader = factory(Path.Combine(_dir, "picture.mxf"));
        Assert.Equal(3, reader.FrameCount);
        Assert.Equal(24.0, reader.EditRateFps);

        using var decoder = new OpenJpegDecoder();
        var xyz = decoder.Decode(reader.ReadFrame(2));
        Assert.Equal((64, 32), (xyz.Width, xyz.Height));
        int centre = (16 * 64 + 32) * 3;
        Assert.Equal(2000, (int)Math.Round(xyz.Pixels[centre] * 4095));
        Assert.Equal(1000, (int)Math.Round(xyz.Pixels[centre + 1] * 4095));
        Assert.Equal(3000, (int)Math.Round(xyz.Pixels[centre + 2] * 4095));
        Assert.Throws<ArgumentOutOfRangeException>(() => reader.ReadFrame(3));
    }

    [Fact]
    public void PcmTrack_ReturnsTheSamplesWritten()
    {
        var pcm = new byte[5760 * 3];
        for (int i = 0; i < 5760; i++)
        {
            int v = (i * 1237) % 8_000_000 - 4_000_000;
            pcm[i * 3] = (byte)v; pcm[i * 3 + 1] = (byte)(v >> 8); pcm[i * 3 + 2] = (byte)(v >> 16);
        }
        File.WriteAllBytes(Path.Combine(_dir, "sound.s24"), pcm);
        Ffmpeg("-f", "s24le", "-ar", "48000", "-ac", "1", "-i", "sound.s24", "-c:a", "pcm_s24le", "-f", "mxf_opatom", "sound.mxf");

        Func<string, IPcmFrameReader> factory = NativePcmReader.Open;
        using var reader = factory(Path.Combine(_dir, "sound.mxf"));
        Assert.Equal((1, 48000, 24, 5760L), (reader.ChannelCount, reader.SampleRate, reader.BitsPerSample, reader.TotalSamples));
        Assert.Equal(pcm.AsSpan(1000 * 3, 250 * 3).ToArray(), reader.ReadSamples(1000, 250));
    }

    [Fact]
    public void TimedTextTrack_ReturnsXmlAndResource()
    {
        const string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SubtitleReel xmlns=\"http://www.smpte-ra.org/schemas/428-7/2010/DCST\"><Id>urn:uuid:1</Id></SubtitleReel>";
        var fontId = Guid.NewGuid();
        var font = RandomNumberGenerator.GetBytes(300);
        string path = Path.Combine(_dir, "subs.mxf");
        MiniMxf.WriteTimedText(path, xml, fontId, font);

        using var reader = NativeSubtitleReader.Open(path);
        Assert.Equal(xml, reader.XmlPayload);
        Assert.False(reader.IsEncrypted);
        Assert.Equal(1, reader.ResourceCount);
        Assert.Equal(fontId.ToString(), reader.ResourceId(0));
        Assert.Equal(font, reader.ResourceData(0));
    }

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

    [Fact]
    public void EncryptedTimedText_WithTheWrongKey_FailsWithTheReadersReason()
    {
        var keyId = Guid.NewGuid();
        string path = Path.Combine(_dir, "wrong.mxf");
        MiniMxf.WriteTimedText(path, "<SubtitleReel/>", Guid.NewGuid(), new byte[8], RandomNumberGenerator.GetBytes(16), keyId);
        KdmKeyStore.Add(keyId.ToString(), RandomNumberGenerator.GetBytes(16));

        var (outcome, detail) = SubtitleUnwrapper.Unwrap(path, _dir);

        Assert.Equal(SubtitleUnwrapOutcome.Failed, outcome);
        Assert.Contains("check value", detail);
    }
}
