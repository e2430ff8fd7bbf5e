using System;
using System.Collections.Generic;

namespace SelreRa.Core.DCP;

/// <summary>A named starting point for the Export sheet: a setting combination a manager wants often
/// enough to deserve a button, not a menu (the notes: "could also be made a preset selector").
/// Picking a preset PREFILLS the sheet's controls - the sheet and its output stay one honest path,
/// the QR-sheet rule (spec 9.24) - and editing anything after that is a custom export again, not a
/// second kind of export. Presets are a constant table here.</summary>
public static class ExportPresets
{
    /// <summary>ProRes 4444 at full size with nothing drawn on the picture: the preset for judging colour.</summary>
    public static readonly ExportPreset ColourReference = new(
        Name: "Color reference",
        Tip: "ProRes 4444 at full size with nothing drawn on the picture, converted exactly as the DCP is: for judging color. A large file.",
        Recipe: EncodeRecipe.Reference,
        Lowres: 0, Identity: false, Timecode: false, Watermark: false, Provenance: false);

    public static readonly ExportPreset Screener = new(
        Name: "Screener",
        Tip: "A small H.264 copy at half size with the identity, timecode and watermark burned in: what you send to a stakeholder.",
        Recipe: EncodeRecipe.Review,
        Lowres: 1,
        Identity: true, Timecode: true, Watermark: true, Provenance: false);

    /// <summary>A small H.264 copy at half size with nothing drawn on it.</summary>
    public static readonly ExportPreset Clean = new(
        Name: "Clean copy",
        Tip: "A small H.264 copy at half size with nothing drawn on the picture.",
        Recipe: EncodeRecipe.Review,
        Lowres: 1,
        Identity: false, Timecode: false, Watermark: false, Provenance: false);

    /// <summary>The three the sheet offers, most marked-up first.</summary>
    public static readonly IReadOnlyList<ExportPreset> All = new[] { Screener, ColourReference, Clean };

    /// <summary>Which preset, if any, these settings ARE: the same recipe, size and overlay toggles,
    /// with every overlay at its default style. -1 when none matches.</summary>
    public static int Match(ExportSettings s)
    {
        // A null recipe counts as Review here, in Differences and in EncodeLine, so an unset
        // recipe can still match the H.264 presets.
        EncodeRecipe r = s.Recipe ?? EncodeRecipe.Review;
        for (int i = 0; i < All.Count; i++)
        {
            ExportPreset p = All[i];
            if (SameRecipe(r, p.Recipe) && s.Lowres == p.Lowres && s.Identity == p.Identity && s.Timecode == p.Timecode
                && s.Watermark == p.Watermark && s.Provenance == p.Provenance
                && (s.Styles ?? OverlayStyles.Default) == OverlayStyles.Default)
                return i;
        }
        return -1;
    }

    /// <summary>A position, size or opacity that differs FROM THE PRESET names that line: the preset
    /// names what would export today, this names what makes that no longer true (spec 27.49).
    /// Colours are not here - a preset fixes a look, not a palette. Only what counts as that
    /// overlay's is reported: turning a corner block on when the preset left it off is a difference
    /// even when the numbers match the preset's other overlays.</summary>
    public static IReadOnlyList<string> Differences(int presetIndex, ExportSettings s)
    {
        var diffs = new List<string>();
        // Reports only a toggle that differs, for example "Watermark is off (the preset has it
        // on)".
        void Tick(string name, bool was, bool now) { if (was != now) diffs.Add(name + (now ? " is on" : " is off") + " (the preset has it " + (was ? "on" : "off") + ")"); }
        void Style(string name, OverlayStyle now, OverlayStyle was)
        {
            if (now.PositionName != was.PositionName)
                diffs.Add(name + " position: " + now.PositionName + " (the preset: " + was.PositionName + ")");
            if (now.Size != was.Size)
                diffs.Add(name + " size: " + now.Size + " (the preset: " + was.Size + ")");
            if (now.OpacityPct != was.OpacityPct)
                diffs.Add(name + " opacity: " + now.OpacityPct + " (the preset: " + was.OpacityPct + ")");
        }
        // An out-of-range index, including Match's -1, gives no differences instead of throwing.
        if (presetIndex < 0 || presetIndex >= All.Count) return diffs;
        ExportPreset p = All[presetIndex];
        Tick("Identity", p.Identity, s.Identity);
        Tick("Timecode", p.Timecode, s.Timecode);
        Tick("Watermark", p.Watermark, s.Watermark);
        Tick("Provenance", p.Provenance, s.Provenance);
        EncodeRecipe r = s.Recipe ?? EncodeRecipe.Review;
        if (!SameRecipe(r, p.Recipe)) diffs.Add("Encode: " + r.Describe() + " (the preset: " + p.Recipe.Describe() + ")");
        // Lowres is clamped to the six names, so a value above 5 is reported as "1/32".
        if (s.Lowres != p.Lowres) diffs.Add("Size: " + ScaleNames[Math.Clamp(s.Lowres, 0, 5)] + " (the preset: " + ScaleNames[Math.Clamp(p.Lowres, 0, 5)] + ")");
        OverlayStyles cur = s.Styles ?? OverlayStyles.Default, exp = OverlayStyles.Default;
        Style("Identity", cur.Identity, exp.Identity);
        Style("Timecode", cur.Timecode, exp.Timecode);
        Style("Watermark", cur.Watermark, exp.Watermark);
        Style("Provenance", cur.Provenance, exp.Provenance);
        return diffs;
    }

    /// <summary>
    /// Compares the effective ProRes profile instead of the raw field, so two recipes that resolve
    /// to the same profile count as the same.
    /// </summary>
    private static bool SameRecipe(EncodeRecipe a, EncodeRecipe b)
        => a.Encoder == b.Encoder && a.Quality == b.Quality && a.Container == b.Container && a.EffectiveProResProfile() == b.EffectiveProResProfile();

    /// <summary>
    /// Indexed by Lowres: each step halves the size, 0 is full size and 5 is 1/32.
    /// </summary>
    private static readonly string[] ScaleNames = { "full size", "1/2", "1/4", "1/8", "1/16", "1/32" };

    /// <summary>The sheet's own action button, derived from the SAME two decisions a run will
    /// make - the copies knob and whether a clean file will go too - so it cannot say "2 copies"
    /// while the export number says one.</summary>
    public static string ButtonText(int copies, bool cleanCopy)
        => "Export" + (copies > 1 ? " " + copies + " copies" : "") + (cleanCopy ? " + clean copy" : "") + "…";

    /// <summary>The settings line the preview panel shows under the picture: the two things a
    /// person verifies before committing - what gets written, and at what audio layout.</summary>
    public static string EncodeLine(EncodeRecipe recipe, int lowres, int audioLayoutIndex) =>
        $"{(recipe ?? EncodeRecipe.Review).Describe()} · {ScaleName(lowres)}{(lowres > 0 ? " size" : "")} · " +
        $"{(audioLayoutIndex == 0 ? "5.1 surround" : audioLayoutIndex == 1 ? "Lo/Ro stereo" : "silent")}";

    /// <summary>
    /// Clamps against the array length, so an out-of-range value shows the nearest name and never
    /// throws.
    /// </summary>
    public static string ScaleName(int lowres) => ScaleNames[Math.Clamp(lowres, 0, ScaleNames.Length - 1)];
}
