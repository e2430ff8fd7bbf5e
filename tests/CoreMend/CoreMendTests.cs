/*
 * Collects small checks from several areas. These cover manifest entries for exported files with
 * size and SHA-256, and the roster's refusal of an email someone already holds. They also cover
 * resetting clip values in camera raw settings, parsing OV locations, a QC finding set aside as a
 * false positive, and TTML cues timed in ticks.
 */
using SelreRa.Core.CameraRaw;
using SelreRa.Core.DCP;
using SelreRa.Core.QC;
using SelreRa.Core.Reports;
using SelreRa.Core.TimedText;
using SelreRa.Core.Review;
using Xunit;

namespace SelreRa.Tests.CoreMend;

public class CoreMendTests
{
    [Fact]
    public void ExportedFilesAreListedInOrderWithSizeAndSha256()
    {
        string dir = Directory.CreateTempSubdirectory("sidecars").FullName;
        string copy = Path.Combine(dir, "copy.mp4");
        string notes = Path.Combine(dir, "copy.notes.csv");
        File.WriteAllText(copy, "abc");
        File.WriteAllText(notes, "");

        // Entries keep the order given and carry their label with the bare file name.
        var files = ExportSidecars.Files(new List<(string what, string path)> { ("review copy", copy), ("notes csv", notes) },
            CancellationToken.None);

        // The sizes are the byte counts written, 3 and 0. The digests are the lowercase hex
        // SHA-256 of those bytes.
        Assert.Equal(new ManifestFile("review copy", "copy.mp4", 3,
            "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"), files[0]);
        Assert.Equal(new ManifestFile("notes csv", "copy.notes.csv", 0,
            "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855"), files[1]);
    }

    [Fact]
    public void AnEmailHeldByAnotherReviewerIsRefusedAndTheAddGoesThroughWithoutIt()
    {
        var roster = new ReviewerRoster();
        Assert.NotNull(ActiveReviewer.Update(roster, "", "Ann Lee", "Editor", "North", "ann@example.com").Person);

        // The email differs from the held one only in letter case and is still refused, so the
        // match ignores case. No person comes back, only the problem kind.
        var (refused, check) = ActiveReviewer.Update(roster, "", "Bob Ray", "Producer", "North", "ANN@example.com");
        Assert.Null(refused);
        Assert.Equal(ReviewerRoster.Problem.EmailBelongsToSomeoneElse, check.Kind);

        // The same person with an empty email goes through, so an empty email is not counted as
        // held by anyone.
        Assert.NotNull(ActiveReviewer.Update(roster, "", "Bob Ray", "Producer", "North", "").Person);
    }

    [Fact]
    public void ResettingTheClipKeepsTheLevelLookAndOutput()
    {
        var s = new CameraRawSettings
        {
            Level = "half", Look = "as-shot", Iso = 800, Kelvin = 5600, Tint = 1, Exposure = 0.5f, Lut = true,
            Pipeline = "ipp2", Space = "p3", Gamma = "pq", ToneMap = "low", RollOff = "soft", Hdrx = "x", ExtendedHighlights = true,
        };

        // WithoutClipValues returns ISO, Kelvin, tint, exposure, LUT, HDRx and extended highlights
        // to their defaults. It keeps level, look and the output settings from pipeline to
        // roll-off.
        Assert.Equal(new CameraRawSettings
        {
            Level = "half", Look = "as-shot", Pipeline = "ipp2", Space = "p3", Gamma = "pq", ToneMap = "low", RollOff = "soft",
        }, s.WithoutClipValues());
    }

    [Fact]
    public void ADriveRootKeepsItsSeparatorAsAnOvLocation()
    {
        // Entries are split on newlines and trimmed. The trailing separator comes off D:\Films\,
        // but a bare drive root keeps its backslash.
        Assert.Equal(new[] { @"D:\", @"D:\Films" }, OvLocations.Parse("D:\\\n D:\\Films\\ "));
    }

    [Fact]
    public void ACriticalFindingMarkedAFalsePositiveNoLongerFailsTheClip()
    {
        var finding = new QcEvent { CheckId = "black", ClassName = "black_frames", StartMs = 1000, EndMs = 2000, Severity = QcSeverity.Critical };
        var set = new QcDispositionSet();
        // Marked a false positive, the critical finding over 1000 to 2000 ms no longer fails the
        // clip, and the verdict is Pass.
        set.Disposition(finding, FindingDisposition.FalsePositive, "a fade", "Ann");

        Assert.Equal(QcVerdict.Pass, set.ComputeVerdict(new[] { finding }));
    }

    [Fact]
    public void TtmlCuesTimedInTicksLoad()
    {
        // With a tickRate of 10,000,000 per second, 10,000,000t is 1 s and 25,000,000t is 2.5 s.
        var track = TtmlSubtitleLoader.ParseTtml(
            "<tt xmlns=\"http://www.w3.org/ns/ttml\" xmlns:ttp=\"http://www.w3.org/ns/ttml#parameter\" ttp:tickRate=\"10000000\">" +
            "<body><div><p begin=\"10000000t\" end=\"25000000t\">Hello there</p></div></body></tt>");

        var cue = Assert.Single(track.Events);
        Assert.Equal((TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5)), (cue.TimeIn, cue.TimeOut));
    }
}
