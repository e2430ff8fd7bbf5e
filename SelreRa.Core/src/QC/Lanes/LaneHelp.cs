/*
 * Holds the help paragraph for each lane, looked up by lane id. A fixed table maps each id to a
 * paragraph that opens with a plain-language reading and ends with a technical note. For returns
 * that paragraph, or a placeholder built from the lane's title when the id has no entry, so a
 * lookup never comes back empty-handed. BandScaleNote is a separate sentence about how band lanes
 * are scaled, and For never adds it. The text is constant prose: threshold figures quoted in it do
 * not follow the AnalysisOptions values that LaneSet hands to the PSE lanes, so changing a default
 * means editing the matching paragraph too.
 */
namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The table is filled once by the static initializer and is only read afterwards, by For, so
/// lookups need no instance and no setup call. Each key must equal the LaneId string its lane
/// source returns, character for character; renaming a LaneId in a source without renaming its key
/// here quietly switches that lane to the placeholder text.
/// </summary>
public static class LaneHelp
{
    /// <summary>
    /// Starts with a space so it can be concatenated straight onto the end of a help paragraph. It
    /// describes the vertical scale that band lanes use, 0 to 100 %, and states that the shaded
    /// band runs from each frame's lowest to highest value. Line lanes such as "cuts" or
    /// "pse_delta" do not draw a band, so the note does not describe them.
    /// </summary>
    public const string BandScaleNote =
        " Drawn over the full range, 0 to 100 %; the band is the lowest to highest in each frame.";

    // Keyed by LaneId so the UI can look a lane up from its descriptor (LaneId + Title
    // are already right there at every call site) without threading a Help field through
    // every lane source. Keys match the actual LaneId each source emits: signal lanes
    // are constructed bare ("luma", "cb"/"cr", "sat"), while the PSE lanes carry a
    // "pse_" prefix ("pse_luma", "pse_density", ...).
    private static readonly Dictionary<string, string> Text = new()
    {
        // --- Signal ("luma", "cb", "cr", "sat") ---

        ["luma"] =
              "Luma (Y') - the picture's brightness on its own, with color set aside. The band "
            + "shows each frame's darkest-to-brightest spread (min / typical / max), so a "
            + "glance tells you whether shadows are crushed or highlights are blown out; the "
            + "two guide lines mark the broadcast-legal window. Technical: BT.601-weighted "
            + "luma, legal SDR range 16 (reference black) to 235 (reference white) at 8-bit "
            + "(scaled for 10-bit). Samples outside the Preferred window raise "
            + "signal.luma_superblack / signal.luma_superwhite (Warning); pixels hitting the "
            + "hard Total-range clip raise the Critical *_clipped variants.",

        ["cb"] =
              "Cb - the blue-vs-yellow part of the color. Picture a needle that swings toward "
            + "blue or toward yellow; sitting in the middle means no blue/yellow tint at all. "
            + "Use it to spot a color cast or confirm that grays are truly neutral. "
            + "Technical: one of the two BT.601 color-difference channels; 128 is neutral at "
            + "8-bit, lower leans yellow, higher leans blue. Computed on the YUV decode path "
            + "(flat at zero on bitmap-only sources). Chroma outside the legal window raises "
            + "signal.chroma_illegal.",

        ["cr"] =
              "Cr - the red-vs-cyan part of the color. A needle that swings toward red or "
            + "toward cyan; the middle means no red/cyan tint. Read it alongside Cb to judge "
            + "the overall color balance and catch casts. Technical: the other BT.601 "
            + "color-difference channel; 128 is neutral at 8-bit, lower leans cyan, higher "
            + "leans red. From the YUV decode path. Chroma outside the legal window raises "
            + "signal.chroma_illegal.",

        ["sat"] =
              "Saturation - how much color is present each frame, regardless of which hue. "
            + "Flat near the bottom means black-and-white or muted; high means vivid, punchy "
            + "color (bars, graphics, neon). Good for spotting over-saturated passages or "
            + "confirming a clip is genuinely monochrome. Technical: per-pixel chroma "
            + "magnitude - the distance of Cb/Cr from neutral, sqrt(Cb^2 + Cr^2) - normalized "
            + "by the maximum possible chroma so the lane reads 0-1. Informational on its own; "
            + "the related legality findings are signal.chroma_illegal and the out-of-gamut "
            + "RGB checks.",

        ["rgb_r"] =
              "Implied Red - what the red channel is doing, reconstructed from the video. "
            + "Watch for red detail being crushed to black or pushed past white. Technical: "
            + "the file is stored as YUV, so R is recovered per pixel with the BT.709 "
            + "YUV-to-RGB transform, then shown as each frame's min / typical / max envelope "
            + "in the same legal range as luma. Out-of-range red contributes to "
            + "signal.rgb_illegal. Drawn in red.",

        ["rgb_g"] =
              "Implied Green - what the green channel is doing, reconstructed from the video. "
            + "Green carries most of the perceived brightness, so clipping here is very "
            + "visible. Technical: recovered per pixel via the BT.709 YUV-to-RGB transform "
            + "and shown as a per-frame min / typical / max envelope, same legal range as "
            + "luma. Out-of-range green contributes to signal.rgb_illegal. Drawn in green.",

        ["rgb_b"] =
              "Implied Blue - what the blue channel is doing, reconstructed from the video. "
            + "Blue often clips first in over-saturated or mis-graded shots, so it is an "
            + "early warning. Technical: recovered per pixel via the BT.709 YUV-to-RGB "
            + "transform, shown as a per-frame min / typical / max envelope, same legal range "
            + "as luma. Out-of-range blue contributes to signal.rgb_illegal. Drawn in blue.",

        ["rgb_clip"] =
              "RGB clip - how much of the frame has color slammed past the hard limit of the "
            + "signal range. Flat at zero is what you want; a spike means red, green, or blue "
            + "has hit the ceiling or floor and detail there is gone for good. Technical: the "
            + "fraction of pixels whose reconstructed R/G/B leaves the legal range. The dashed "
            + "amber line is the tolerance (default ~1%); crossing it raises "
            + "signal.rgb_illegal (Warning for out-of-gamut, Critical when pixels reach the "
            + "hard Total-range clip).",

        ["brng"] =
              "BRNG (broadcast range) - an early warning that brightness is drifting out of "
            + "the legal window, before it becomes a hard fail. Low and flat is healthy; a "
            + "rising trace means more pixels per frame are sitting out of range. Technical: "
            + "the percentage of Y' samples per frame outside the nominal broadcast window "
            + "(about 16-235 at 8-bit); the threshold is tunable and crossing it raises "
            + "signal.brng. Note: this is a levels measure, not a scene-change count - cuts "
            + "are the separate Cuts lane below.",

        ["cuts"] =
              "Cuts - where the analyzer detected scene changes (shot boundaries). Each "
            + "vertical tick is one cut; use them to jump between shots or to sanity-check "
            + "that the detector's sensitivity suits the content. Technical: a cut is flagged "
            + "when the average pixel difference from the previous frame (luma MAD) exceeds "
            + "the configured threshold, tunable in the TEMPORAL pane. Cuts also stop the "
            + "gap-merge step from bridging two findings across a hard cut.",

        // --- PSE (raw series + threshold overlays) ---

        ["pse_luma"] =
              "PSE brightness (Y') - the average brightness of each frame, the raw signal the "
            + "photosensitive-epilepsy (PSE) flash analysis runs on. On its own it is just "
            + "context: steady means the flash tests are quiet, while sharp steps or repeated "
            + "spikes are what build toward a flash finding. Technical: BT.601-weighted mean "
            + "luma per frame; it feeds the jump, contrast, area and red qualifiers in the "
            + "lanes below (the actual pass/fail measures). Spec basis: ITU-R BT.1702-3.",

        ["pse_density"] =
              "Flash rate - how many brightness flashes happened in the last second (a rolling "
            + "count). This is the core PSE safety check: rapid flashing can trigger "
            + "seizures, so the rate is capped. Below the line is fine; touching or crossing "
            + "it is the danger zone. Technical: flashes counted over a 1-second trailing "
            + "window; the dashed line is the cap (default 3 per second), per Ofcom guidance "
            + "and ITU-R BT.1702-3. A Critical pse.flash fires only when the count crosses "
            + "the cap AND the flash also passes the contrast (CONTRAST) and area (AREA) "
            + "qualifiers.",

        ["pse_red"] =
              "Saturated red - how much of the frame is bright, strongly-red pixels. Deep "
            + "saturated red is a PSE hazard on its own (it can provoke seizures even without "
            + "rapid flashing), so it is checked separately. Technical: the per-frame "
            + "fraction of pixels passing the saturated-red test (R well above green and "
            + "blue, and bright). The dashed line is the coverage limit (default 10%); a "
            + "flashing frame that crosses it raises a Critical pse.saturated_red, "
            + "independent of the flash-rate cap. Per ITU-R BT.1702-3.",

        ["pse_delta"] =
              "Frame-to-frame jump - how big a brightness step there was from the previous "
            + "frame, up or down. It is the quick first filter: small steps can never be "
            + "flashes, big steps move on to the stricter tests. Technical: the absolute "
            + "change in mean luma between consecutive frames. The dashed line is the "
            + "candidate threshold (default 10%); below it a frame is never a flash, above "
            + "it the CONTRAST and AREA lanes decide. Scrub here to see which frames were "
            + "even in the running.",

        ["pse_michelson"] =
              "Flash contrast - how strong the light-to-dark swing is across a flash. A big "
            + "jump only counts if the swing itself is strong, and this is that strength "
            + "test. Technical: Michelson contrast - (Lmax - Lmin) / (Lmax + Lmin) - across "
            + "the mean-luma values in the trailing window, so it is fair whether the swing "
            + "sits in shadow or highlight. The dashed line is the threshold (default 10%; "
            + "ITU-R BT.1702-3 calls for ~10% or more). Scrub here to understand why a frame "
            + "did or did not qualify as a spec-grade flash.",

        ["pse_spatial"] =
              "Flash area - how much of the screen actually flashed. A bright jump confined "
            + "to a tiny corner (a small graphic or logo) is not a full-screen flash, and "
            + "this lane is what tells the analyzer the difference. Technical: the frame is "
            + "split into a grid (16x16) and this is the fraction of cells whose brightness "
            + "jumped past the threshold versus the previous frame. The dashed line is the "
            + "minimum affected area (default 25%). Part of the ITU-R BT.1702-3 flash test, "
            + "alongside rate and contrast.",
    };

    /// <summary>
    /// The lookup uses the dictionary's default string comparer, which is ordinal and
    /// case-sensitive, so "luma" matches but "Luma" falls through to the placeholder. Example:
    /// For("cuts", "Cuts") returns the Cuts paragraph, while For("rgb_x", "X") returns "X - no
    /// description yet.". A null title concatenates as empty and gives " - no description yet.",
    /// and a null laneId makes TryGetValue throw ArgumentNullException. Each id returned by the
    /// lane sources shown alongside this class, such as "rgb_clip" and "pse_spatial", has an entry.
    /// </summary>
    public static string For(string laneId, string title)
        => Text.TryGetValue(laneId, out var s) ? s : title + " - no description yet.";
}
