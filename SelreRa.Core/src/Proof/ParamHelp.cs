namespace SelreRa.Core.Proof;

/// <summary>
/// Recipe Lab param help — friendly explanations of the technical ffmpeg/recipe
/// param names (lavfi filter knobs, vendor chroma codes, PSE strobe guards).
/// Surfaced as tooltips on the recipe editor rows + the rebuild-locked warning.
/// </summary>
public static class ParamHelp
{
    /// <summary>
    /// Keys match case-sensitively with the default comparer, so "Y" or "Period" falls through to
    /// the generic text.
    /// </summary>
    private static readonly Dictionary<string, string> _help = new()
    {
        ["y"]          = "Y (luma) plane code value at source bit-depth. Stomps every pixel's Y to this code via lavfi lutyuv. Example: 1000 @10-bit → super-white (R 103 Preferred Max=984).",
        ["u"]          = "U (Cb) plane code value at source bit-depth. Drives chroma toward blue when high. Paired with v to push out of gamut.",
        ["v"]          = "V (Cr) plane code value at source bit-depth. Drives chroma toward red when high. Paired with u for SATMAX bombs.",

        // PSE flashing strobe — values authored 8-bit; engine scales to bit_depth.
        ["lo"]         = "Low Y value of the PSE flash strobe, authored 8-bit. Engine scales to target bit-depth. Example: 16 → black-level flash floor.",
        ["hi"]         = "High Y value of the PSE flash strobe, authored 8-bit. Engine scales to target bit-depth. Example: 235 → white-level flash peak.",
        ["ylo"]        = "Lower luma code value of the saturated-red strobe, authored 8-bit. Engine scales to target bit-depth (BT.709 limited-range floor).",
        ["yhi"]        = "Upper luma code value of the saturated-red strobe, authored 8-bit. Engine scales to target bit-depth (BT.709 limited-range Y of saturated red).",
        ["cblo"]       = "Cb (U) value at peak red — pushes chroma toward the BT.709 red corner. Authored 8-bit; engine scales.",
        ["crhi"]       = "Cr (V) value at peak red — drives saturation past the BT.709 gamut wall. Authored 8-bit; engine scales.",
        ["chromaCtr"]  = "Neutral chroma center — Cb/Cr value on the non-flash half-cycle. Default 128 @8-bit; engine scales.",
        ["period"]     = "PSE strobe full-period length in frames. Example: 6 @24 fps = 4 flashes/sec — exceeds BT.1702-2 3 Hz limit.",
        ["halfcycle"]  = "Bright-half duration in frames within each strobe period. Example: 3 frames out of period=6 → 50% duty.",
        ["bar"]        = "Top blanking-bar height in PIXELS, from frame top. Example: 138 = 6 px past 2.39:1 spec bar (132) on 1080-tall raster.",

        // VFR/freeze recipe
        ["startframe"] = "Frame at which the freeze begins (within the recipe segment). Earlier frames decode normally; later frames repeat the start.",
        ["frames"]     = "Number of identical frames to emit when freeze triggers. Example: 10 → 10 consecutive YDIF=0 frames.",

        // Audio dropout
        ["from"]       = "Silence-window start time in SECONDS within the recipe segment.",
        ["to"]         = "Silence-window end time in SECONDS within the recipe segment. Gap = (to − from); silencedetect threshold is -50 dB / min 0.2 s.",

        // Noise / general
        ["amount"]     = "Bytes-between-corruptions for the noise bitstream filter. Lower = more damage. Example: 2000 → ~1 corrupt byte per 2 KB of packet data.",
    };

    /// <summary>
    /// Returns friendly help text for a recipe param key. Falls back to a generic
    /// "tunable parameter" blurb if the key isn't catalogued.
    /// </summary>
    public static string For(string key)
        => _help.TryGetValue(key, out var h) ? h
         : "Recipe parameter override (" + key + "). Adjusts a generator/verifier knob defined by the recipe template — see the recipe's catalog entry for what this controls.";
}
