/*
 * Maps QC finding names to three-part remediation text (meaning, why it matters, what to do) and
 * turns a found entry into tooltip text. Callers look up an entry either by the underscore-joined
 * name or by a dotted ID, which ForCheckId rewrites into that form before the same dictionary
 * lookup. Both lookups return null rather than throwing when the input is null, empty or unknown.
 * A non-null result can then go to ToTooltipString, which joins the three fields with blank lines
 * and fixed labels. All state is one private dictionary built once by its static initializer, no
 * member here writes to it afterwards, and CoverageCount reports its size.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.QC;

/// <summary>
/// Operator-facing remediation metadata for QC check IDs: what a finding
/// means, why it matters, what to do. The entries are formatted into
/// tooltip text for QC events.
///
/// Keying rule: SelreRa check IDs are dotted (e.g.
/// <c>QC-EBU.SignalLegal.SuperWhite</c>). The map key is the snake_case
/// class name an event carries. <see cref="ForCheckId"/> converts dots to
/// underscores before looking up.
/// </summary>
public static class QcRemediationMap
{
    /// <summary>
    /// Lookup by snake_case class name. Returns null for an empty name or
    /// an unmapped one.
    /// </summary>
    public static QcRemediationEntry? ForClassName(string className)
    {
        // This guard is needed because Dictionary.TryGetValue throws ArgumentNullException for a
        // null key, so a null name must be stopped here to honour the null-on-miss contract. An
        // empty string would only miss the lookup anyway, so for that case the guard just returns
        // early. Whitespace is not trimmed: a name with a leading space, such as " qr_detected",
        // reaches the lookup unchanged and misses.
        if (string.IsNullOrEmpty(className)) return null;
        // The map uses the default string comparer, which is ordinal and case-sensitive, so the
        // name must match a key exactly. For example, "qr_detected" finds its entry, while
        // "QR_Detected" or "qr-detected" returns null. A miss never throws and never adds anything
        // to the map; the caller is expected to handle the null, for example by showing no
        // remediation tooltip.
        return Map.TryGetValue(className, out var entry) ? entry : null;
    }

    /// <summary>
    /// Lookup by dotted SelreRa check ID (e.g.
    /// <c>QC-EBU.SignalLegal.SuperWhite</c>) — converts dots to underscores to
    /// match the snake_case keys, then defers to <see cref="ForClassName"/>.
    /// </summary>
    public static QcRemediationEntry? ForCheckId(string checkId)
    {
        // This check must come before the Replace call, because calling Replace on a null string
        // throws NullReferenceException. An empty ID also returns null here, which matches what
        // ForClassName would return for it.
        if (string.IsNullOrEmpty(checkId)) return null;
        // Replace(char, char) swaps every dot, not just the first, and keeps the string the same
        // length, so the repeated empty check inside ForClassName always passes here. Only dots
        // change: hyphens and letter case are carried through as they are, and the ordinal lookup
        // then decides whether a key matches. Traced example: "signal.luma.superwhite" becomes
        // "signal_luma_superwhite", which hits the super-white entry below, while
        // "Signal.Luma.SuperWhite" becomes "Signal_Luma_SuperWhite" and returns null because the
        // comparison is case-sensitive.
        return ForClassName(checkId.Replace('.', '_'));
    }

    /// <summary>
    /// Format a remediation entry as a tooltip string. Meaning first (sub-
    /// heading), why-it-matters second, what-to-do third — matches the
    /// MeaningPlain → WhyItMatters → WhatToDo field declaration order.
    /// </summary>
    public static string ToTooltipString(QcRemediationEntry entry)
        => $"{entry.MeaningPlain}\n\n"
         + $"Why it matters: {entry.WhyItMatters}\n\n"
         + $"What to do: {entry.WhatToDo}";

    /// <summary>
    /// Number of mapped entries — derived from the live dictionary, not a
    /// hand-maintained literal.
    /// </summary>
    public static int CoverageCount => Map.Count;

    /// <summary>
    /// Every entry is built by the static initializer before the map is first read through any
    /// member of this class. The entries use the indexer form ["key"] = value, which calls the
    /// indexer setter rather than Add. A key written twice therefore does not throw: the later
    /// entry silently replaces the earlier one, and CoverageCount counts the key once. Each key is
    /// lower-case snake_case, and each entry is built with named arguments, so every entry supplies
    /// all three text fields that ToTooltipString reads. The comment banners only group the entries
    /// for readers; the dictionary itself keeps no grouping or lookup order.
    /// </summary>
    private static readonly Dictionary<string, QcRemediationEntry> Map =
        new()
        {
            // ---------------------------------------------------------------
            // Detection and signal-legality checks
            // ---------------------------------------------------------------
            ["qr_detected"]           = new(
                MeaningPlain:
                    "A QR code was detected and successfully decoded. The decoded text appears in the event description.",
                WhyItMatters:
                    "QR codes in delivered content may carry tracking URLs, brand assets, "
                    + "competitor placements, or unauthorized links. Some delivery specs prohibit "
                    + "on-screen QR codes entirely; others require explicit approval.",
                WhatToDo:
                    "Click the event to scrub to the flagged frame. Verify the decoded content "
                    + "matches the expected sponsor / brand intent. Check the delivery spec for "
                    + "QR-code policy. Detector: ZXing.Net (Apache 2.0). Do NOT auto-open the URL."),

            ["url_detected"]          = new(
                MeaningPlain:
                    "A URL or web-address-shaped string was OCR'd from burnt-in text in the frame. "
                    + "The recognized URL appears in the event description.",
                WhyItMatters:
                    "URLs in delivered content may be unauthorized, broken, off-brand, or "
                    + "competitor placements. Some delivery specs prohibit on-screen URLs entirely. "
                    + "Captions are NOT scanned here (caption checks live in the QC-Cap.* family).",
                WhatToDo:
                    "Click the event to scrub to the flagged frame. Verify the URL matches the "
                    + "expected brand intent and resolves correctly. Check the delivery spec for "
                    + "on-screen URL policy. OCR: PaddleOCR via ONNX (Apache 2.0). Do NOT auto-open."),

            ["signal_luma_superwhite"] = new(
                MeaningPlain:
                    "Luma signal exceeds the EBU R 103 Preferred Maximum (984 in 10-bit). "
                    + "Highlights are out-of-gamut on the white side.",
                WhyItMatters:
                    "Some downstream encoders and broadcast paths clip super-whites to 940, "
                    + "producing flat-bright patches. Streaming distributors (Netflix PPBDS) "
                    + "reject deliveries with > 1% area super-white. R 103 distinguishes "
                    + "'Warning' (above Preferred Max, still inside Total Video Signal "
                    + "Range) from 'Critical' (above 1019, hard clip causing harmonic "
                    + "distortion).",
                WhatToDo:
                    "Pull highlights down 3-5 code values in your master grade. If the "
                    + "source is graded ProRes 422 HQ, the source bit-depth gives you "
                    + "headroom for a 1-2 code roll-off. Verify in Resolve scopes "
                    + "(limited-range overlay) or Tektronix WFM with the EBU R 103 "
                    + "graticule. Cite: EBU R 103 v3.0 Annex 1 Table 1; ITU-R BT.709-6 "
                    + "§4.6. See docs/delivery-spec-legal-ranges.md §2.1."),

            ["signal_luma_superblack"] = new(
                MeaningPlain:
                    "Luma signal drops below the EBU R 103 Preferred Minimum (20 in 10-bit). "
                    + "Shadows are out-of-gamut on the black side.",
                WhyItMatters:
                    "Crushed shadows (below 64) on conversion to limited-range RGB clip to "
                    + "pure black, losing detail and producing banding. The black floor in "
                    + "live broadcast (Australian OP-29) is strict 'no sub-blacks at all'.",
                WhatToDo:
                    "Lift the shadow point 3-5 code values in your master grade. If the look "
                    + "intent is crushed black, document the distributor exception. Otherwise "
                    + "soften the lift curve. Cite: EBU R 103 v3.0 Annex 1; ITU-R BT.709-6 "
                    + "§4.6; delivery-spec-legal-ranges.md §6A (Australian OP-29)."),

            ["signal_chroma_illegal"]  = new(
                MeaningPlain:
                    "Chroma (U/V) exceeds the legal-YUV gamut window. Saturation is outside "
                    + "what a downstream limited-range RGB decode can represent.",
                WhyItMatters:
                    "Over-saturated chroma clips during YUV->RGB decode, producing color "
                    + "shifts (oversaturated greens turn yellow, etc.) and codec artifacts. "
                    + "EBU R 103 treats this symmetrically with luma super-white/super-black.",
                WhatToDo:
                    "Reduce saturation in the problem region. If a specific shot has neon "
                    + "highlights, soft-clip the chroma curve. The implied-RGB de-matrix "
                    + "(per BT.601 §3A) is the spec-grade check; the raw-CbCr window is "
                    + "the engineering proxy. Cite: EBU R 103 v3.0; "
                    + "delivery-spec-legal-ranges.md §11.1 (chroma caveat)."),

            ["signal_rgb_illegal"]     = new(
                MeaningPlain:
                    "The implied RGB signal (after BT.709 matrix transform) has at least "
                    + "one channel outside the Total Video Signal Range. Cannot be "
                    + "represented in a downstream limited-range RGB pipeline.",
                WhyItMatters:
                    "Display rendering will clip the out-of-range channel, producing color "
                    + "shifts. This is the 'hard' boundary - the raw YUV passes but the "
                    + "decode goes out of bounds.",
                WhatToDo:
                    "Re-grade with the BT.709 RGB gamut as a hard rail. Most NLE scopes "
                    + "show a Gamut Limiter overlay - enable it. For HDR (BT.2100), this "
                    + "check is GATED OFF per NOTE 9b: sub-blacks and super-whites are NOT "
                    + "errors in PQ/HLG. Cite: ITU-R BT.709-6; BT.2100-0 NOTE 9b."),

            // ---------------------------------------------------------------
            // Photosensitive-epilepsy and blanking checks
            // ---------------------------------------------------------------
            ["pse_flash"]             = new(
                MeaningPlain:
                    "A potentially harmful flash sequence was detected per ITU-R BT.1702-3 Guideline 1: "
                    + "opposing luminance changes of 20 cd/m2 or more (when the darker image is below 160 cd/m2), or Michelson "
                    + "contrast above 1/17 (when the darker image is 160 cd/m2 or above, HDR), occurring more than "
                    + "three times in one second over more than a quarter of the screen.",
                WhyItMatters:
                    "Regulatory P0 - this is the photosensitive-epilepsy seizure risk. UK Ofcom (broadcast), "
                    + "WCAG 2.3.1 (web), and many national broadcasters mandate a Harding-equivalent test; a "
                    + "failed delivery carries liability for the broadcaster. Measured in screen cd/m2 (source "
                    + "luma mapped via BT.1702-3 Annex 2 / Table 1), not display-RGB.",
                WhatToDo:
                    "Seek to the flagged window (event row shows SMPTE timecode). Reduce the luminance swing "
                    + "of the flashes, lengthen the interval to fewer than three flashes per second, or reduce "
                    + "the flashing area below a quarter of the screen. For UK broadcast certification, "
                    + "re-run a Harding FPA. Cite: ITU-R BT.1702-3 (11/2023) Annex 1 Guideline 1; Ofcom "
                    + "Section 2.12; WCAG 2.3.1."),

            ["pse_saturated_red"]     = new(
                MeaningPlain:
                    "A flash sequence involving a transition TO or FROM saturated red was detected. Per ITU-R "
                    + "BT.1702-3, a saturated-red transition is potentially harmful IRRESPECTIVE of luminance - "
                    + "a distinct seizure-trigger family, not a milder variant of the luminance flash.",
                WhyItMatters:
                    "Same regulatory class as pse_flash. A red flash can be harmful even when the luminance "
                    + "change alone would be sub-threshold, so the engine evaluates red transitions on their "
                    + "own and counts them toward the same one-second flash-rate limit.",
                WhatToDo:
                    "Reduce the red saturation of the alternating content, or break the sequence with a fade "
                    + "or cut so fewer than three flashes occur per second over more than a quarter of the "
                    + "screen. Cite: ITU-R BT.1702-3 (11/2023) Annex 1 (saturated red, Guideline 1)."),

            ["pse_pattern"]           = new(
                MeaningPlain:
                    "A potentially harmful regular PATTERN (stripes / gratings) was detected per ITU-R BT.1702-3 "
                    + "Guideline 2: more than five light/dark stripe pairs whose bar-to-bar contrast meets the "
                    + "Guideline-1 flash threshold, covering more than a quarter of the screen when the pattern "
                    + "moves or oscillates, or more than 40% when it is stationary.",
                WhyItMatters:
                    "Same regulatory class as flash (photosensitive-epilepsy risk). High-contrast regular "
                    + "patterns - stripes, gratings, checks, rows of repeating elements - can trigger seizures "
                    + "even without flashing. Patterns that flow smoothly in one direction are exempt and are "
                    + "not flagged.",
                WhatToDo:
                    "Reduce the bar-to-bar contrast of the pattern, reduce its screen coverage below the area "
                    + "limit, or avoid oscillating / reversing it. Cite: ITU-R BT.1702-3 (11/2023) Annex 1 "
                    + "Attachment 1 (regular patterns)."),

            ["pse_flash_extended"]    = new(
                MeaningPlain:
                    "A compliant flash sequence persisted for more than five seconds. This is a CAUTION, not a "
                    + "conformance failure - the flashing stayed within the rate and area limits, but ITU-R "
                    + "BT.1702-3 Guideline 1 notes a sequence lasting more than five seconds may still pose a risk.",
                WhyItMatters:
                    "It is the one duration the spec explicitly calls out. Cumulative exposure to prolonged "
                    + "flashing can raise risk even when each second is within limits, so the operator should "
                    + "review the stretch even though it would pass a strict test.",
                WhatToDo:
                    "Review the flagged span. Consider shortening the flashing stretch or inserting a break. "
                    + "No conformance failure is implied. Cite: ITU-R BT.1702-3 (11/2023) Annex 1 Guideline 1 "
                    + "(five-second note)."),

            ["pse_flash_rate"]        = new(
                MeaningPlain:
                    "Flashing is present at two to three flashes per second - below the more-than- three-per-second "
                    + "hard limit, so it is a CAUTION, not a failure. The content is actively strobing but stays "
                    + "within the BT.1702-3 flash-rate limit.",
                WhyItMatters:
                    "Content can be visually aggressive and uncomfortable while remaining technically compliant. "
                    + "Surfacing it lets the operator make an editorial call on strobing that a pass/fail test "
                    + "would silently let through.",
                WhatToDo:
                    "Review the span. If the strobing is undesirable, lengthen the interval or reduce the "
                    + "luminance swing. No conformance failure is implied. Cite: ITU-R BT.1702-3 (11/2023) "
                    + "Annex 1 Guideline 1 (flash-rate limit)."),

            ["pse_flash_near_area"]   = new(
                MeaningPlain:
                    "A flash sequence would breach the flash-rate limit if the concurrent-area gate were slightly "
                    + "larger than the strict 25% of screen - it is just under the area line. This is a CAUTION, "
                    + "not a failure.",
                WhyItMatters:
                    "Flashes occupying just under a quarter of the screen pass the strict area gate but sit close "
                    + "to the threshold; small framing or scaling changes downstream could push them over. "
                    + "Surfacing it gives the operator margin awareness.",
                WhatToDo:
                    "Review the span. If the flashing area is near a quarter of the screen, reduce the flashing "
                    + "region or the flash rate to keep clear margin. No conformance failure is implied. Cite: "
                    + "ITU-R BT.1702-3 (11/2023) Annex 1 Guideline 1 (25% concurrent-area gate)."),

            ["pse_flash_near_contrast"]   = new(
                MeaningPlain:
                    "A flash sequence would breach the flash-rate limit if the per-cell contrast test were relaxed "
                    + "to 80% of the BT.1702-3 Guideline 1 threshold (16 cd/m2 below 160, or 0.8/17 Michelson at or "
                    + "above) - it is just under the contrast line. This is a CAUTION, not a failure.",
                WhyItMatters:
                    "Flashes whose luminance swing sits just below the harmful-contrast threshold pass the strict "
                    + "test but are close to it; grading or display changes could push them over. Surfacing it "
                    + "gives the operator contrast-margin awareness.",
                WhatToDo:
                    "Review the span. If the flashing contrast is near the threshold, reduce the luminance swing or "
                    + "the flash rate to keep clear margin. No conformance failure is implied. Cite: ITU-R "
                    + "BT.1702-3 (11/2023) Annex 1 Guideline 1 (flash contrast)."),

            ["blanking_violation"]    = new(
                MeaningPlain:
                    "The detected active-picture area does not match the expected delivery spec "
                    + "(aspect ratio / pillarbox / letterbox).",
                WhyItMatters:
                    "Operator may have delivered the wrong aspect ratio (e.g. 16:9 letterbox where "
                    + "2.39:1 was expected), or shifted the active region by a few pixels. Downstream "
                    + "display will crop or pillarbox incorrectly.",
                WhatToDo:
                    "Confirm the target deliverable's aspect ratio (Netflix PPBDS, distributor "
                    + "deck cover sheet). Re-export with correct AR / blanking geometry. The QC "
                    + "tool's reported AR + the expected AR should match within the spec tolerance "
                    + "(commonly 2 px per Channel 4 v5.2 §1.2.3)."),

            ["blanking_not_measurable"] = new(
                MeaningPlain:
                    "On these frames the band where the picture should meet the bar reads as scattered noise "
                    + "rather than a line, so the active-picture edge could not be measured there. Nothing is "
                    + "asserted about the blanking on those frames; the shot's other frames were measured.",
                WhyItMatters:
                    "Heavy film grain (or a picture too dark to show its edge) hides the edge from the "
                    + "measurement. If the grain is intended, there is nothing to fix; if the bars must be verified "
                    + "on every frame, those frames need a look by eye.",
                WhatToDo:
                    "Step through the span at full resolution and confirm the picture area by eye. If the grain is "
                    + "not intended, re-export from a cleaner master. Declaring the picture area lets the check "
                    + "measure the edge past the grain on most frames (the speck rule), so fewer frames are left unmeasured."),

            // ---------------------------------------------------------------
            // Signal range, clipped-signal and temporal checks
            // ---------------------------------------------------------------
            ["signal_brng"]           = new(
                MeaningPlain:
                    "BRNG (broadcast range) is FFmpeg's signalstats counter of pixels falling outside the legal "
                    + "broadcast Y/Cb/Cr window per frame. A non-zero BRNG means some pixels are out-of-broadcast-range. "
                    + "The dashed cyan trace on the SIGNAL pane shows BRNG percentage over time.",
                WhyItMatters:
                    "BRNG is a fast pre-screen: high values flag the frames most likely to trip super-white / "
                    + "super-black / chroma_illegal further downstream. Treat BRNG as a triage hint - jump to the "
                    + "spike frame and re-check with the spec-grade analyzers. This is NOT an edit-rate indicator "
                    + "(a 2026-06-04 operator misread that drove the UX-A pass).",
                WhatToDo:
                    "Click the BRNG spike on the SIGNAL chart to seek the source to that frame. Open Resolve / "
                    + "Tektronix scopes with the EBU R 103 graticule overlay and verify whether the spike is "
                    + "super-white, super-black, or chroma_illegal. Re-grade or re-export accordingly. Cite: FFmpeg "
                    + "signalstats `BRNG` filter output; EBU R 103 v3.0 Annex 1."),

            ["signal_luma_superwhite_clipped"] = new(
                MeaningPlain:
                    "Luma signal exceeds the EBU R 103 Total Video Signal Range upper bound (>1019 in 10-bit). "
                    + "The signal is in hard-clip territory - not just above the Preferred Max.",
                WhyItMatters:
                    "Codes above 1019 cause hard clipping in every downstream limited-range decode. Streaming "
                    + "distributors reject this outright. This is the Critical-severity counterpart to "
                    + "signal_luma_superwhite (Warning).",
                WhatToDo:
                    "Pull highlights down BEFORE delivery. If the source was master-graded above Total, the grade "
                    + "itself is the bug - not the export. Cite: EBU R 103 v3.0 Annex 1; "
                    + "delivery-spec-legal-ranges.md §2.1."),

            ["signal_luma_superblack_clipped"] = new(
                MeaningPlain:
                    "Luma signal drops below the EBU R 103 Total Video Signal Range lower bound (<4 in 10-bit). "
                    + "The signal is in hard-clip territory - not just below the Preferred Min.",
                WhyItMatters:
                    "Codes below 4 are crushed pure black with no recoverable shadow detail. Most distributors "
                    + "reject deliveries containing sub-Total black. Critical counterpart to signal_luma_superblack "
                    + "(Warning).",
                WhatToDo:
                    "Lift shadows BEFORE delivery. Cite: EBU R 103 v3.0 Annex 1; delivery-spec-legal-ranges.md §2.1."),

            ["signal_chroma_illegal_clipped"] = new(
                MeaningPlain:
                    "Chroma (Cb/Cr) exceeds the Total Video Signal Range gamut window. Saturation is in "
                    + "hard-clip territory.",
                WhyItMatters:
                    "Critical counterpart to signal_chroma_illegal. Saturated chroma above Total hard-clips on "
                    + "YUV->RGB decode, producing color shifts that no downstream grade can rescue.",
                WhatToDo:
                    "De-saturate the affected shots BEFORE delivery. The implied-RGB de-matrix (BT.601 §3A) is the "
                    + "spec-grade check. Cite: EBU R 103 v3.0; delivery-spec-legal-ranges.md §11.1."),

            ["signal_rgb_illegal_clipped"] = new(
                MeaningPlain:
                    "The implied RGB signal (after BT.709 matrix transform) has at least one channel past Total "
                    + "Video Signal Range. Hard-clip on display.",
                WhyItMatters:
                    "Critical counterpart to signal_rgb_illegal. Past the Total bound, no downstream pipeline can "
                    + "represent the value - display clips to boundary, producing visible color shifts.",
                WhatToDo:
                    "Re-grade with the BT.709 RGB gamut as a hard rail. For HDR (BT.2100), gating per NOTE 9b "
                    + "applies - sub-black and super-white are NOT errors in PQ/HLG. Cite: ITU-R BT.709-6; "
                    + "BT.2100-0 NOTE 9b."),

            ["temporal_freeze"]       = new(
                MeaningPlain:
                    "10+ consecutive identical frames detected. The picture has frozen - either a stuck frame in "
                    + "encoding or a missed cut on a still card.",
                WhyItMatters:
                    "Stuck-frame artifacts at delivery are an outright reject from most broadcasters. Often masks "
                    + "a bigger pipeline issue (corrupted source, stuck render).",
                WhatToDo:
                    "Seek to the freeze start (chart hover shows timecode). Confirm whether the freeze is "
                    + "intentional (still card / freeze frame) or a defect. If defect, re-render the affected "
                    + "segment. QC-Tf.1 (2026-06-04): the analyzer ships in SelreRa.Core/QC/TemporalFreezeAnalyzer.cs "
                    + "and is armable via the TEMPORAL pane toggle."),

            ["temporal_black_frames"] = new(
                MeaningPlain:
                    "Extended near-black run detected. A sequence of consecutive frames whose mean luma stays at "
                    + "or below the operator's black threshold (default 16, matching the BLANKING domain's "
                    + "BlankingBlackLuma).",
                WhyItMatters:
                    "Usually intentional - head/tail slates, fade-to-black between scenes, scene-out transitions. "
                    + "Worth reporting because delivery specs often constrain black-time (e.g. Netflix PPBDS limits "
                    + "leader/trailer black to specific durations; some broadcasters reject sustained black above "
                    + "N seconds mid-program). Operator triage decision: is this length of black correct for the "
                    + "delivery spec?",
                WhatToDo:
                    "Compare the reported duration against the delivery spec's black-time allowance. If within "
                    + "spec, no action. If exceeding, trim the run or verify the segment was intentionally placed "
                    + "by editorial. Note: when a black-frames run fully contains a temporal_freeze event, QcRunner "
                    + "suppresses the freeze (more-specific finding wins). Cite: QC-Bk.1 "
                    + "SelreRa.Core/QC/BlackFrameAnalyzer.cs."),

            // ---------------------------------------------------------------
            // Container, timecode and integrity checks
            // ---------------------------------------------------------------
            ["container_range_mistag"] = new(
                MeaningPlain:
                    "The output file is tagged color_range=pc (full range) but the pixel values are actually "
                    + "limited-range. The canonical Premiere ingest failure - tagged differently than encoded.",
                WhyItMatters:
                    "Downstream display interpreters that honor the tag expand the limited values into illegal "
                    + "levels - clipping highlights and crushing shadows. A top-3 broadcast failure mode.",
                WhatToDo:
                    "Re-export from the source NLE with explicit color_range=tv tag, OR re-mux with "
                    + "`ffmpeg -i in -c copy -color_range tv out`. Verify with ffprobe stream=color_range. "
                    + "Cite: FFmpeg color_range docs; PSE catalog memo."),

            ["container_field_order_lie"] = new(
                MeaningPlain:
                    "Stream is tagged field_order=bb (bottom-field-first interlaced) but the content is "
                    + "progressive. The flag lies about the picture structure.",
                WhyItMatters:
                    "Display devices that honor the field_order tag will deinterlace progressive content - "
                    + "introducing combing artifacts. Common at editorial conform when an asset is re-tagged "
                    + "without re-encoding.",
                WhatToDo:
                    "Re-encode with -flags +ilme+ildct turned OFF + the correct field_order tag (or progressive). "
                    + "Cite: FFmpeg field_order docs."),

            ["container_par_lie"]     = new(
                MeaningPlain:
                    "Sample Aspect Ratio (PAR) is set to 64:45 (anamorphic SD value) on an HD raster - producing "
                    + "a DAR of 1024:405. The PAR tag misrepresents the pixel grid.",
                WhyItMatters:
                    "Display devices stretch the image per the PAR tag, producing wrong-aspect playback. Common "
                    + "PAL/NTSC asset placed in an HD container without rescaling.",
                WhatToDo:
                    "Re-mux with -vf setsar=1/1 (square pixels) on an HD raster, OR rescale + re-export with "
                    + "correct PAR. Verify with ffprobe stream=sample_aspect_ratio."),

            ["container_packet_noise"] = new(
                MeaningPlain:
                    "Video packets are corrupted - typically a bitstream-filter `noise` application or a real "
                    + "transport-layer drop. Decoder will emit `error while decoding` warnings; some third-party "
                    + "decoders crash outright.",
                WhyItMatters:
                    "QUARANTINE-class severity. Files in this state can crash downstream decoders "
                    + "(operator-unsafe). Designed for fuzzing / error-resilience testing, NOT for delivery.",
                WhatToDo:
                    "Quarantine the file. Don't ship it. If the corruption is unintended, re-encode from the "
                    + "source. If you're testing decoder resilience, label the file explicitly as a test artifact."),

            ["container_timecode"]    = new(
                MeaningPlain:
                    "What the file says about its timecode: the start timecode, whether it counts drop frame, "
                    + "where it was read (a tmcd track or the stream's tag) and what continuity was checked. "
                    + "A file with no timecode track says so here as information: nothing in it is wrong unless "
                    + "the delivery requires timecode.",
                WhyItMatters:
                    "Deliveries are often specified to start at a timecode (01:00:00:00 is common) and to count "
                    + "drop or non-drop frame to match the frame rate; automation, conform and captions key on it.",
                WhatToDo:
                    "Compare the start and the drop-frame mode with the delivery specification. If the file "
                    + "carries no timecode and the specification requires one, re-export with a timecode track "
                    + "(-timecode in FFmpeg, the NLE's start timecode)."),

            ["container_timecode_break"] = new(
                MeaningPlain:
                    "At this frame the file's own timecode is not the previous run plus the frames since: it "
                    + "jumps forward, or goes back and repeats values. The finding names the frame, the timecode "
                    + "expected and the one found.",
                WhyItMatters:
                    "Playout automation, conform and caption placement assume one continuous timecode; a break "
                    + "lands cues in the wrong place and makes the file fail ingest at facilities that check it.",
                WhatToDo:
                    "Find the splice (the frame named) in the edit; export the program again with one continuous "
                    + "timecode from the sequence start instead of carrying the source clips' timecode through. "
                    + "Verify with ffprobe -show_frames or the tmcd samples."),

            ["container_integrity"]   = new(
                MeaningPlain:
                    "The file's hash was computed and compared with the manifest beside it (a .md5 / .sha256 "
                    + "sidecar, a checksums file or a Media Hash List): it matches, or the manifest names an "
                    + "algorithm this build cannot compute. The SHA-256 is kept in the report either way.",
                WhyItMatters:
                    "A matching hash proves the file is byte for byte the one the sender described; the recorded "
                    + "hash lets anyone check later that the file reviewed is the file delivered.",
                WhatToDo:
                    "Nothing when it matches. When the manifest's algorithm is not computable here (xxHash64, C4), "
                    + "verify with the sender's tool or ask for an MD5 / SHA-256 beside it."),

            ["container_integrity_mismatch"] = new(
                MeaningPlain:
                    "The file's hash differs from the one its manifest lists: the file is not the one the "
                    + "manifest describes. Both values are in the finding.",
                WhyItMatters:
                    "The file was changed, truncated or is a different copy from the one the sender hashed; "
                    + "anything else this report says is about a file the sender did not deliver.",
                WhatToDo:
                    "Do not ship or pass it. Compare the size with the sender's; transfer the file again and "
                    + "re-run; if the hash still differs, the manifest is for another version and the sender must "
                    + "say which."),

            // ---------------------------------------------------------------
            // Audio checks
            // ---------------------------------------------------------------
            ["audio_silence_gap"]     = new(
                MeaningPlain:
                    "A silence dropout (>=0.2 s below -50 dBFS) was detected. The audio track has a quiet gap "
                    + "that may indicate a missing element or a stitching error.",
                WhyItMatters:
                    "Silence gaps in dialog stems are commonly conform errors (missing reel boundary). "
                    + "Distributor PPBDS specs require continuous audio with no gaps over a defined threshold.",
                WhatToDo:
                    "Seek to the gap (chart hover shows timecode). Verify whether the silence is intentional "
                    + "(scene transition) or a defect. If defect, restore the missing element from source stems. "
                    + "Cite: FFmpeg silencedetect filter."),

            ["audio_clipping"]        = new(
                MeaningPlain:
                    "Audio is driven into hard digital clipping (Peak level dB approaching 0.0 with high "
                    + "flat-factor). The waveform is saturated at the rails.",
                WhyItMatters:
                    "Clipped audio is harsh-sounding distortion. Common QC failure on overdriven dialog stems or "
                    + "improperly normalized loudness passes. Distributor specs require peaks under -1 to -3 dBTP.",
                WhatToDo:
                    "Pull the clipped region down by the overshoot amount and re-render. Re-check loudness "
                    + "(R 128 / -24 LKFS BS.1770). Cite: FFmpeg astats / ITU-R BS.1770; EBU R 128."),

            ["audio_dual_mono"]       = new(
                MeaningPlain:
                    "A stereo pair carries the same signal on both channels over most of the program "
                    + "(correlation 0.999 or more and levels within 0.5 dB, second by second, silence left out). "
                    + "The pair is dual mono, not stereo.",
                WhyItMatters:
                    "A delivery spec that asks for stereo is not met by two copies of a mono mix; a stereo master "
                    + "that reads as dual mono has usually lost a channel in a conform or export. HBO's QC list "
                    + "asks for it (Dual Mono Detection).",
                WhatToDo:
                    "Check the source: if the program is stereo, re-export from the master; if the program is "
                    + "mono by design, deliver it as the spec says (often a true mono track) or waive with a note."),

            ["audio_silent_channel"]  = new(
                MeaningPlain:
                    "One channel never rises above the silence floor over the whole program while another "
                    + "channel of the same mix carries sound. The finding names the channel and gives the other "
                    + "channels' levels over the program beside it.",
                WhyItMatters:
                    "A dead channel is a missing element (a lost stem, a bad patch, a muted track on export), not "
                    + "a mono mix: a mono mix sounds on both channels. Delivery specs require every declared "
                    + "channel to carry its sound. An LFE, a data channel or a channel declared unused is expected "
                    + "to be quiet and is not reported.",
                WhatToDo:
                    "Open the mixer and solo the channel to confirm. Check the export's track routing and the "
                    + "source stems; re-export with the channel present, or document that the channel is meant to "
                    + "be empty and deliver a layout that says so."),

            ["audio_polarity_inverted"] = new(
                MeaningPlain:
                    "One channel of a pair is phase-reversed against the other: the pair's correlation over the "
                    + "program's sound is strongly negative (at or below the Audio pane's threshold, -0.8 by "
                    + "default; an inverted mono pair reads -1.0).",
                WhyItMatters:
                    "A mono fold-down cancels the sound the two channels share (dialogue, the centre of the mix), "
                    + "and a flipped channel reads as an out-of-phase, hollow stereo image. It passes a level "
                    + "check unnoticed.",
                WhatToDo:
                    "Find the inverted channel (fold the pair to mono and listen; compare with the source) and "
                    + "invert it back before re-export. Check the cabling or the plug-in chain that produced the "
                    + "flip. A pair that is dual mono is never also reported here."),

            // ---------------------------------------------------------------
            // Classifier and edit checks
            // ---------------------------------------------------------------
            ["offline_slug"]          = new(
                MeaningPlain:
                    "An offline / media-offline placeholder frame was detected - the colored 'Media Offline' card "
                    + "an NLE (Avid / Premiere / Resolve) renders when the source media for a clip is missing or "
                    + "unlinked.",
                WhyItMatters:
                    "Delivery-blocking. An offline slug inside the program means the conform shipped with "
                    + "unlinked media - the master is incomplete. Every distributor rejects a deliverable "
                    + "containing offline frames. This is the classic Avid/Resolve offline-slug failure "
                    + "(HBO QC requirements: 'Media Offline').",
                WhatToDo:
                    "Seek to the flagged range (event row shows SMPTE timecode). Relink the offline media in the "
                    + "source NLE, confirm the timeline conforms clean, and re-export the master. Never ship a "
                    + "delivery containing an offline slug."),

            ["artifact"]              = new(
                MeaningPlain:
                    "The classifier flagged a frame as a gross video artifact - visible corruption such as "
                    + "macroblocking, datamosh / smearing, or decode garbage that does not look like clean "
                    + "program content.",
                WhyItMatters:
                    "Indicates an encode or transport-layer fault (a corrupt GOP, a dropped reference, a bad "
                    + "re-wrap). Distributors reject visibly corrupted frames. Detection is probabilistic - treat "
                    + "it as a pointer to inspect, not a deterministic measurement.",
                WhatToDo:
                    "Seek to the flagged frames and inspect at full resolution. If the corruption is real, "
                    + "re-encode the affected segment from a clean source master. Distinguish a stylistic effect "
                    + "(intentional glitch) from a true defect before re-delivering. Pairs with the container "
                    + "corruption checks for transport-layer faults."),

            ["test_signal"]           = new(
                MeaningPlain:
                    "A test signal / test pattern was detected - SMPTE color bars or a similar alignment pattern.",
                WhyItMatters:
                    "Bars belong in the head/tail leader, not the program body. A test pattern inside the body "
                    + "is a conform error, and many delivery specs require leader bars to be trimmed from the "
                    + "final master.",
                WhatToDo:
                    "Confirm the pattern sits in the leader/slate region, not in the program. Trim or replace it "
                    + "per the delivery spec's first-frame-of-action requirement, then re-verify the head."),

            ["countdown_slate"]       = new(
                MeaningPlain:
                    "A countdown / academy leader was detected - the numbered countdown card that precedes the "
                    + "first frame of action.",
                WhyItMatters:
                    "Leader content. Most streaming and broadcast delivery specs require the countdown to be "
                    + "removed (or placed only in a defined leader window) for the final deliverable - a "
                    + "countdown inside the program is a reject.",
                WhatToDo:
                    "Confirm the countdown's placement against the delivery spec's leader / "
                    + "first-frame-of-action rule. Trim the leader so the master starts on the correct first "
                    + "frame, then re-check the head."),

            ["show_slate"]            = new(
                MeaningPlain:
                    "A show / identification slate card was detected (program title, ep number, delivery "
                    + "metadata). Note: this class is pending_train in the registry (index unassigned) and only "
                    + "fires once a model that includes it ships - see ClassRegistry built-ins (D-043).",
                WhyItMatters:
                    "Slate cards are leader/metadata content, not program. Delivery specs define where the slate "
                    + "may appear (leader window) and require it trimmed from the body.",
                WhatToDo:
                    "Confirm the slate sits in the defined leader window, not in the program body. Trim or "
                    + "reposition per the delivery spec, then re-verify the head."),

            ["edit_detection"]        = new(
                MeaningPlain:
                    "A scene cut was detected at this frame - the luma MAD (mean absolute difference) from the "
                    + "previous frame crossed the cut-detector Sensitivity threshold.",
                WhyItMatters:
                    "Edit points are reference markers, not defects: they let the operator verify cuts land where "
                    + "editorial intended and help localize nearby events. A false or missed cut usually means "
                    + "Sensitivity needs tuning for this content (telecine / dissolves / film grain shift the MAD "
                    + "baseline).",
                WhatToDo:
                    "Jump to the cut in the player and confirm it. If cuts are over- or under-detected, adjust "
                    + "the TEMPORAL pane Sensitivity slider and re-run. Cite: QC-Cut cut-detection (chroma-MAD "
                    + "secondary metric, ADR D-062)."),
        };
}
