/*
 * Checks IsdcfParser on underscore-separated package names, with hyphens splitting a part into
 * subfields. A complete name must fill every field in IsdcfNameSegments.FieldOrder. A shortened
 * name must mark the skipped fields missing while the later values still land in their own named
 * fields.
 */
using SelreRa.Core.DCP;
using Xunit;

namespace SelreRa.Tests.Core;

public class IsdcfParserTests
{
    [Fact]
    public void Parse_FullName_FillsEveryFieldInOrder()
    {
        // Each underscore part fills the next field in order. A part such as FTR-2 is split on the
        // hyphen, giving Type FTR and Version 2.
        var f = IsdcfParser.Parse("TestFilm_FTR-2_F-178_EN-fr_US-R_51-HI-VI_2K_DI_20240315_DLX_SMPTE_OV");

        Assert.True(f.IsValid);
        Assert.Equal(0, f.MissingFieldCount);
        Assert.Equal(IsdcfNameSegments.FieldOrder, f.AllFields.Select(x => x.Name));
        Assert.Equal("TestFilm", f.Get("FilmTitle")!.Value);
        var type = f.Get("ContentType")!;
        Assert.Equal("FTR", type.Subfields!["Type"]);
        Assert.Equal("2", type.Subfields["Version"]);
        Assert.Equal("178", f.Get("ProjectorAspectRatio")!.Subfields!["ImageAspectRatio"]);
        Assert.Equal("fr", f.Get("Language")!.Subfields!["SubtitleLanguage"]);
        Assert.Equal("51", f.Get("AudioType")!.Subfields!["Channels"]);
        Assert.Equal("SMPTE", f.Get("Standard")!.Subfields!["Schema"]);
    }

    [Fact]
    public void Parse_OmittedFields_AreMarkedMissingAndLaterValuesKeepTheirPlace()
    {
        // Territory, studio and facility are absent here, so the parser has to skip ahead to place
        // 51 as the audio type rather than in the next slot.
        var f = IsdcfParser.Parse("TestFilm_TLR_S_EN-XX_51_4K_20240315_SMPTE");

        Assert.True(f.Get("TerritoryRating")!.IsMissing);
        Assert.True(f.Get("Studio")!.IsMissing);
        Assert.True(f.Get("Facility")!.IsMissing);
        Assert.Equal("51", f.Get("AudioType")!.Value);
        Assert.True(f.Get("AudioType")!.AssignedViaSkip);
        Assert.Equal("20240315", f.Get("Date")!.Value);
        // An absent package type reads as a blank OV. The count of 3 below shows it is not one of
        // the missing fields.
        Assert.True(f.Get("PackageType")!.IsBlankOv);
        Assert.Equal(3, f.MissingFieldCount);
        Assert.True(f.IsDecoded);
    }
}
