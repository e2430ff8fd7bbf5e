using SelreRa.Core.DCP.Decode;
using System;
using System.Collections.Generic;

namespace SelreRa.Core.DCP;

/// <summary>Slice J - the export preview half (spec 9.24). The burn-in list the Export sheet
/// builds from its checkboxes, and the single frame the preview draws: the frame through the SAME
/// <see cref="BurnInCompositor"/> the encoder pipes (so the composite shows the band the encoded file
/// will have, spec 9.23 - black above, the overlays on it, nothing beneath), then the 709 stand-in,
/// no colour code. UI-free and headless-testable; no burn fires when the lists are empty (the honest
/// "nothing is drawn on it" path).</summary>
public static class ExportPreview
{
    /// <summary>The Screener watermark text used when the sheet's text field is blank.</summary>
    public const string DefaultWatermark = "CONFIDENTIAL SCREENER";

    /// <summary>The burns the preview draws from the sheet's checkboxes - the SAME choices handed
    /// to the export, so the preview is the export made visible, not a lookalike:
    /// identity, timecode, the Screener watermark (text in <paramref name="watermarkText"/> - the
    /// sheet's text field), provenance (the small caption).</summary>
    public static List<BurnIn> Burns(bool identity, bool timecode, bool watermark, string? watermarkText, bool provenance)
        => Burns(identity, timecode, watermark, watermarkText, provenance, OverlayStyles.Default, new ExportFields("", "", ""));

    /// <summary>The burns the preview draws, from the same four checkboxes AND the per-overlay
    /// placements in <paramref name="styles"/> (position, size, opacity) and the <paramref name="fields"/>
    /// its tokens expand with. Defaults are the anchors today's hardcoded corners were, so the
    /// default export is byte-for-byte what it was before customisation existed.</summary>
    public static List<BurnIn> Burns(bool identity, bool timecode, bool watermark, string? watermarkText, bool provenance,
                                     OverlayStyles styles, ExportFields fields)
    {
        // Order is identity, timecode, watermark, provenance, the same order the export builds, so
        // overlaps stack the same way in both.
        var burns = new List<BurnIn>();
        if (identity) burns.Add(new BurnIn(BurnInSource.Identity, styles.Identity.Anchor, "", styles.Identity.HeightFrac, styles.Identity.Opacity,
            true, "white", styles.Identity.OffsetXFrac, styles.Identity.OffsetYFrac));
        if (timecode) burns.Add(new BurnIn(BurnInSource.Timecode, styles.Timecode.Anchor, "", styles.Timecode.HeightFrac, styles.Timecode.Opacity,
            true, "white", styles.Timecode.OffsetXFrac, styles.Timecode.OffsetYFrac));
        if (watermark)
        {
            // A blank or whitespace-only field falls back to the default text; a real one is
            // trimmed before its tokens expand, so surrounding spaces never reach the picture.
            string text = ExportOverlayText.Expand(string.IsNullOrWhiteSpace(watermarkText) ? DefaultWatermark : watermarkText!.Trim(), fields);
            // Tokens can expand to nothing (empty fields), and a watermark with no text is dropped
            // rather than drawn as an empty block.
            if (text.Length > 0)
                burns.Add(new BurnIn(BurnInSource.Watermark, styles.Watermark.Anchor, text, styles.Watermark.HeightFrac, styles.Watermark.Opacity,
                    true, "white", styles.Watermark.OffsetXFrac, styles.Watermark.OffsetYFrac));
        }
        // The provenance caption travels as the Diagnostic source; SourceName maps it back to
        // "Provenance" for the sheet.
        if (provenance) burns.Add(new BurnIn(BurnInSource.Diagnostic, styles.Provenance.Anchor, "", styles.Provenance.HeightFrac, styles.Provenance.Opacity,
            true, "white", styles.Provenance.OffsetXFrac, styles.Provenance.OffsetYFrac));
        return burns;
    }

    /// <summary>The overlay's name as the sheet shows it; the diagnostic burn is the provenance caption.</summary>
    public static string SourceName(BurnInSource s) => s switch
    {
        BurnInSource.Identity => "Identity",
        BurnInSource.Timecode => "Timecode",
        BurnInSource.Watermark => "Watermark",
        BurnInSource.Diagnostic => "Provenance",
        _ => s.ToString(),
    };

    /// <summary>The touched-corner note: the same <see cref="ExportOverlayLayout.Note"/> the encoded
    /// export shows, so the preview improves exactly when the encoded output would.</summary>
    public static string? OverlapNote(IReadOnlyList<BurnIn> burns, BurnInContext ctx, int frameIndex, int width, int height) =>
        ExportOverlayLayout.Note(new[] { "" }, _ => burns, ctx, frameIndex, width, height);

    /// <summary>The height the rendered preview has: the composed picture plus the band on
    /// each side (9.23) - the band overlays draw into.</summary>
    public static int RenderedHeight(XyzFrame xyz, BurnInContext ctx)
        => xyz.Height + Math.Max(0, ctx.BandTop) + Math.Max(0, ctx.BandBottom);

    /// <summary>The preview frame, BGRA ready for a WriteableBitmap: the XYZ through the exact
    /// encoder compositing, then 709, no colour code.</summary>
    public static byte[] Render(XyzFrame xyz, IReadOnlyList<BurnIn> burns, BurnInContext ctx, int frameIndex,
                                SubtitleBurner? subtitles = null)
    {
        // Convert first at full picture height; the compositor adds the bands, so the buffer only
        // grows when a burn runs.
        var rgb = XyzColorConverter.ConvertToRgb48(xyz, XyzColorConverter.Encoding.Bt1886);
        // With no burns and no subtitles the compositor is skipped, so rgb keeps the picture's own
        // height and no band is added.
        bool composed = burns.Count > 0 || (subtitles != null && !subtitles.IsEmpty);
        if (composed)
            rgb = new BurnInCompositor(burns, ctx) { Subtitles = subtitles }.ComposeFrame(rgb, frameIndex, xyz.Width, xyz.Height);
        // After compositing, rows include the band on each side; negative band sizes count as zero.
        // Example: 858 picture rows with a 40-row top band and 0 bottom give 898.
        int rows = composed ? RenderedHeight(xyz, ctx) : xyz.Height;
        // Four bytes per pixel (B, G, R, A) over the rows rgb actually holds.
        var bgra = new byte[xyz.Width * rows * 4];
        // rows matches rgb: band rows only when the compositor ran, picture rows alone otherwise.
        XyzColorConverter.Rgb48Bt1886ToBgra(rgb, xyz.Width, rows, bgra, null);
        return bgra;
    }
}
