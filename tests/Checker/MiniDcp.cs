/*
 * Builds a one-reel SMPTE package on disk for the checker and parser tests. ffmpeg makes the
 * picture and sound MXF files first, because the PKL written afterwards holds each asset's SHA-1
 * hash and size; the CPL is written before the PKL for the same reason. The ASSETMAP then maps the
 * three assets and the PKL to their file names, flagging the PKL, and VOLINDEX completes the
 * package. CopyWithAlteredHash derives a copy of such a package with one hash changed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SelreRa.Tests.Checker;

/// <summary>A one-reel SMPTE DCP (ASSETMAP, VOLINDEX, PKL, CPL, picture and sound MXF made with ffmpeg).</summary>
internal static class MiniDcp
{
    public const string Title = "Test_FTR-1_F_EN-XX_51_2K_20260101_SMPTE_OV";

    public static async Task<string> WriteAsync(string dir, string picture = "-f lavfi -i color=gray:s=64x64:r=24",
        string sound = "-f lavfi -i sine=frequency=1000:sample_rate=48000 -t 1 -c:a pcm_s24le -f mxf_opatom")
    {
        Directory.CreateDirectory(dir);
        await Ffmpeg($"{picture} -t 1 -c:v libopenjpeg -pix_fmt xyz12le -format j2k -f mxf \"{Path.Combine(dir, "pic.mxf")}\"");
        await Ffmpeg($"{sound} \"{Path.Combine(dir, "snd.mxf")}\"");

        string pic = Id(), snd = Id(), cpl = Id(), pkl = Id();
        // Every track is 24 frames at 24/1, one second, matching the one second the default
        // arguments ask ffmpeg for.
        string Track(string kind, string id) =>
            $"<{kind}><Id>urn:uuid:{id}</Id><EditRate>24 1</EditRate><IntrinsicDuration>24</IntrinsicDuration>" +
            $"<EntryPoint>0</EntryPoint><Duration>24</Duration></{kind}>";
        File.WriteAllText(Path.Combine(dir, "cpl.xml"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<CompositionPlaylist xmlns=\"http://www.smpte-ra.org/schemas/429-7/2006/CPL\">" +
            $"<Id>urn:uuid:{cpl}</Id><IssueDate>2026-01-01T00:00:00+00:00</IssueDate><ContentTitleText>{Title}</ContentTitleText>" +
            $"<ContentKind>feature</ContentKind><ReelList><Reel><Id>urn:uuid:{Id()}</Id><AssetList>" +
            Track("MainPicture", pic) + Track("MainSound", snd) + "</AssetList></Reel></ReelList></CompositionPlaylist>");

        // Order matters to CopyWithAlteredHash: pic.mxf is listed first, so its Hash element is
        // the first one in the PKL.
        var files = new[] { (pic, "pic.mxf"), (snd, "snd.mxf"), (cpl, "cpl.xml") };
        File.WriteAllText(Path.Combine(dir, "pkl.xml"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            $"<PackingList xmlns=\"http://www.smpte-ra.org/schemas/429-8/2007/PKL\"><Id>urn:uuid:{pkl}</Id><IssueDate>2026-01-01T00:00:00+00:00</IssueDate><AssetList>" +
            string.Concat(files.Select(f =>
            {
                var path = Path.Combine(dir, f.Item2);
                // The hash is the Base64 of the SHA-1 digest of the file as ffmpeg just wrote it.
                return $"<Asset><Id>urn:uuid:{f.Item1}</Id><Hash>{Convert.ToBase64String(SHA1.HashData(File.ReadAllBytes(path)))}</Hash>" +
                       $"<Size>{new FileInfo(path).Length}</Size><Type>application/octet-stream</Type></Asset>";
            })) + "</AssetList></PackingList>");

        File.WriteAllText(Path.Combine(dir, "ASSETMAP.xml"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            $"<AssetMap xmlns=\"http://www.smpte-ra.org/schemas/429-9/2007/AM\"><Id>urn:uuid:{Id()}</Id><VolumeCount>1</VolumeCount><AssetList>" +
            string.Concat(files.Append((pkl, "pkl.xml")).Select(f =>
                $"<Asset><Id>urn:uuid:{f.Item1}</Id>{(f.Item2 == "pkl.xml" ? "<PackingList>true</PackingList>" : "")}" +
                $"<ChunkList><Chunk><Path>{f.Item2}</Path></Chunk></ChunkList></Asset>")) + "</AssetList></AssetMap>");
        File.WriteAllText(Path.Combine(dir, "VOLINDEX.xml"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><VolumeIndex xmlns=\"http://www.smpte-ra.org/schemas/429-9/2007/AM\"><Index>1</Index></VolumeIndex>");
        return dir;
    }

    /// <summary>A copy of the package whose PKL declares a wrong hash for its first asset (pic.mxf).</summary>
    public static string CopyWithAlteredHash(string source, string dir)
    {
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(source))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        var pkl = Path.Combine(dir, "pkl.xml");
        // A count of 1 makes the regex replace only the first Hash element, the picture's, and
        // leave the others as written.
        File.WriteAllText(pkl, new Regex("<Hash>[^<]*</Hash>").Replace(File.ReadAllText(pkl), "<Hash>AAAAAAAAAAAAAAAAAAAAAAAAAAA=</Hash>", 1));
        return dir;
    }

    private static string Id() => Guid.NewGuid().ToString();

    private static async Task Ffmpeg(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -nostdin -y " + args)
            { RedirectStandardError = true, UseShellExecute = false })!;
        // Standard error is read to the end before waiting for exit, so a child that writes a lot
        // cannot block on a full pipe; a non-zero exit throws with that text.
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + err);
    }
}
