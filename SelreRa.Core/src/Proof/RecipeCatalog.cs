/*
 * Holds a fixed, in-memory list of defect recipes. Each recipe pairs an FFmpeg command template
 * that injects one deliberate fault with a verify command and an expected result that confirm the
 * fault is present, along with the QC check and severity the fault should trigger. Callers either
 * walk the whole list through All or fetch one recipe by id through FindByRecipeId, which searches
 * that same list. Nothing here runs FFmpeg or fills in tokens; the {name} placeholders are
 * resolved elsewhere from DefaultParams and the render settings. The list is built when the class
 * is first used, and no code here replaces or edits it afterwards.
 */
namespace SelreRa.Core.Proof;

using SelreRa.Core.QC;

/// <summary>
/// Static holder with no instance state, so every caller gets the same recipe objects.
/// DefaultParams and BitDepthScaledKeys are ordinary mutable collections shared by all callers. A
/// change made through one lookup is therefore seen by every later lookup. A record with-expression
/// gives a caller its own copy.
/// </summary>
public static class RecipeCatalog
{
    /// <summary>
    /// Returns the recipe whose RecipeId equals recipeId, or null when none does. The comparison is
    /// ordinal and case-sensitive, so "PSE.flash" finds nothing. A null argument also yields null,
    /// because every catalog id is a non-null literal. Lookup is by RecipeId, not CheckId:
    /// blanking.top and blanking.pillarbox both carry CheckId blanking.violation, so a check id
    /// alone cannot select a single recipe.
    /// </summary>
    public static RecipeTemplate? FindByRecipeId(string recipeId)
    {
        // Linear scan in list order that returns the first match. The fourteen current ids are
        // distinct, but if two entries ever shared an id, the earlier one would always win.
        for (int i = 0; i < All.Count; i++)
        {
            // String == compares contents, not references, so an id assembled at runtime still
            // matches the literal stored in the catalog.
            if (All[i].RecipeId == recipeId)
                return All[i];
        }
        // Reached when no entry matches. Callers must check for null; no exception signals an
        // unknown id.
        return null;
    }

    /// <summary>
    /// Array order is the order All exposes and the order FindByRecipeId searches. Recipes come in
    /// two shapes. Ten set GeneratorArgs and build a clean lavfi source with the defect baked in.
    /// The four container.* ones leave GeneratorArgs empty and set PostPassArgs, which re-encodes
    /// an existing {in} with {codec}. BitDepthScaledKeys values are 8-bit levels multiplied by 4
    /// for 10-bit formats. For pse.flash, lo 16 and hi 235 become 64 and 940. For
    /// pse.saturated_red, chromaCtr 128 and crhi 240 become 512 and 960, matching the min and max
    /// its VerifiedResult records.
    /// </summary>
    public static readonly IReadOnlyList<RecipeTemplate> All = new RecipeTemplate[]
    {
        new()
        {
            // The same {y} token appears in GeneratorArgs and VerifyExpect, so one DefaultParams
            // value drives both the injected level and the expected measurement: y=1000 yields
            // lutyuv=y=1000 and the expectation YMAX==1000. Because y is absent from
            // BitDepthScaledKeys, it is substituted as given, and the description treats it as a
            // 10-bit level. Other entries tie generation to verification the same way. pse.flash
            // shows lo while N mod 6 is below 3 and hi otherwise, so it alternates every three
            // frames. temporal.freeze repeats frame 12 ten times and expects a zero YDIF run of
            // 10. audio.silence_gap mutes 0.8 to 1.2 s, a 0.4 s gap above silencedetect's 0.2 s
            // minimum.
            RecipeId = "signal.luma_superwhite",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.SignalLumaSuperwhite",
            Description = "Luma stomped to y=1000 @10-bit — above EBU R 103 Preferred Max (984). " +
                          "QC should emit signal.luma_superwhite (Warning).",
            Label = "Super-white",
            Domain = "Signal",
            CheckId = "signal.luma_superwhite",
            GeneratorArgs = "-f lavfi -i color=c=gray:s={size}:r={rate}:d={dur} -vf format={pixfmt},lutyuv=y={y}",
            DefaultParams = new Dictionary<string,string> { ["y"] = "1000" },
            VerifyArgs = "-f lavfi -i movie={out},signalstats -show_entries frame_tags=lavfi.signalstats.YMAX -of csv=p=0",
            VerifyExpect = "YMAX=={y}",
            VerifiedResult = "YMAX=1000 measured. Plan §2.1, FFmpeg 4.4.2 sandbox 2026-06-03; " +
                              "production FFmpeg 8.1.1 multi-recipe corpus cross-check 2026-06-04 (P1.4.b). " +
                              "Legal Preferred Max=984 @10-bit per EBU R 103.",
            ExpectedSeverity = QcSeverity.Warning,
        },
        new()
        {
            RecipeId = "signal.luma_superblack",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.SignalLumaSuperblack",
            Description = "Luma stomped to y=12 @10-bit — below EBU R 103 Preferred Min (20). " +
                          "QC should emit signal.luma_superblack (Warning).",
            Label = "Super-black",
            Domain = "Signal",
            CheckId = "signal.luma_superblack",
            GeneratorArgs = "-f lavfi -i color=c=gray:s={size}:r={rate}:d={dur} -vf format={pixfmt},lutyuv=y={y}",
            DefaultParams = new Dictionary<string,string> { ["y"] = "12" },
            VerifyArgs = "-f lavfi -i movie={out},signalstats -show_entries frame_tags=lavfi.signalstats.YMIN -of csv=p=0",
            VerifyExpect = "YMIN=={y}",
            VerifiedResult = "YMIN=12 measured. Plan §2.2, FFmpeg 4.4.2 sandbox 2026-06-03; " +
                              "production FFmpeg 8.1.1 multi-recipe corpus cross-check 2026-06-04 (P1.4.b). " +
                              "Legal Preferred Min=20 @10-bit per EBU R 103.",
            ExpectedSeverity = QcSeverity.Warning,
        },
        new()
        {
            RecipeId = "signal.chroma_illegal",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.SignalChromaIllegal",
            Description = "U=1010 V=14 — SATMAX past legal-YUV limit (≈473). " +
                          "QC should emit signal.chroma_illegal (Warning).",
            Label = "Saturation bomb (chroma)",
            Domain = "Gamut",
            CheckId = "signal.chroma_illegal",
            GeneratorArgs = "-f lavfi -i color=c=gray:s={size}:r={rate}:d={dur} -vf format={pixfmt},lutyuv=u={u}:v={v}",
            DefaultParams = new Dictionary<string,string> { ["u"] = "1010", ["v"] = "14" },
            VerifyArgs = "-f lavfi -i movie={out},signalstats -show_entries frame_tags=lavfi.signalstats.SATMAX -of csv=p=0",
            VerifyExpect = "SATMAX>473",
            VerifiedResult = "SATMAX=704 measured. Plan §2.3, FFmpeg 4.4.2 sandbox 2026-06-03; " +
                              "production FFmpeg 8.1.1 multi-recipe corpus cross-check 2026-06-04 (P1.4.b).",
            ExpectedSeverity = QcSeverity.Warning,
        },
        new()
        {
            RecipeId = "pse.flash",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.PseFlash",
            Description = "Black↔white luma alternation at 4.17 Hz — exceeds BT.1702-2 3 Hz " +
                          "photosensitive limit. QC should emit pse.flash (Critical).",
            Label = "PSE luminance strobe",
            Domain = "PSE",
            CheckId = "pse.flash",
            GeneratorArgs = "-f lavfi -i color=c=black:s={size}:r={rate}:d={dur} -vf geq=lum='if(lt(mod(N,{period}),{halfcycle}),{lo},{hi})':cb=128:cr=128",
            DefaultParams = new Dictionary<string,string> { ["period"] = "6", ["halfcycle"] = "3", ["lo"] = "16", ["hi"] = "235" },
            BitDepthScaledKeys = new HashSet<string> { "lo", "hi" },
            VerifyArgs = "-f lavfi -i movie={out},signalstats -show_entries frame_tags=lavfi.signalstats.YAVG -of csv=p=0",
            VerifyExpect = "ALTERNATES({lo},{hi},{halfcycle})",
            VerifiedResult = "YAVG sequence 16,16,16,235,235,235,16,16,16,... measured. " +
                              "Plan §2.4, FFmpeg 4.4.2 sandbox 2026-06-03; production FFmpeg 8.1.1 " +
                              "10-bit ProRes cross-check 2026-06-04 (P1.4.b): ALTERNATES min=64 max=940 in " +
                              "window-constrained verify. 4.17 flashes/sec > BT.1702-2 3/sec limit.",
            ExpectedSeverity = QcSeverity.Critical,
        },
        new()
        {
            RecipeId = "pse.saturated_red",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.PseSaturatedRed",
            Description = "Neutral↔saturated-red alternation at 4.17 Hz — saturated red is the " +
                          "P0 PSE trigger per BT.1702-2. QC should emit pse.saturated_red (Critical).",
            Label = "PSE saturated-red strobe",
            Domain = "PSE",
            CheckId = "pse.saturated_red",
            GeneratorArgs = "-f lavfi -i color=c=black:s={size}:r={rate}:d={dur} -vf geq=lum='if(lt(mod(N,{period}),{halfcycle}),{ylo},{yhi})':cb='if(lt(mod(N,{period}),{halfcycle}),128,{cblo})':cr='if(lt(mod(N,{period}),{halfcycle}),128,{crhi})'",
            DefaultParams = new Dictionary<string,string> { ["period"] = "6", ["halfcycle"] = "3", ["ylo"] = "16", ["yhi"] = "76", ["cblo"] = "90", ["crhi"] = "240", ["chromaCtr"] = "128" },
            BitDepthScaledKeys = new HashSet<string> { "ylo", "yhi", "cblo", "crhi", "chromaCtr" },
            VerifyArgs = "-f lavfi -i movie={out},signalstats -show_entries frame_tags=lavfi.signalstats.VAVG -of csv=p=0",
            VerifyExpect = "ALTERNATES({chromaCtr},{crhi},{halfcycle})",
            VerifiedResult = "YAVG/UAVG/VAVG triple-alternation measured (16↔76, 128↔90, 128↔240). " +
                              "Production FFmpeg 8.1.1 (gyan.dev full_build) 2026-06-04 P1.1.c.2 + " +
                              "multi-recipe corpus cross-check 2026-06-04 P1.4.b: ALTERNATES min=512 max=960. " +
                              "BT.709 RGB-decode of red half: R=255/G=18/B=0. 4.17 flashes/sec > BT.1702-2 3/sec limit.",
            ExpectedSeverity = QcSeverity.Critical,
        },
        new()
        {
            RecipeId = "blanking.top",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.BlankingTop",
            Description = "Top blanking-bar height drifts 6 px past the 2.39:1 spec (bar=138 vs 132). " +
                          "QC should emit blanking.top (Warning).",
            Label = "Blanking bar drift (top, 6px)",
            Domain = "Blanking",
            CheckId = "blanking.violation",
            GeneratorArgs = "-f lavfi -i color=c=gray:s={activeW}x{activeH}:r={rate}:d={dur} -vf pad={size_w}:{size_h}:0:{bar}:black,format={pixfmt}",
            DefaultParams = new Dictionary<string,string> { ["bar"] = "138" },
            VerifyArgs = "-f lavfi -i movie={out},cropdetect=limit=100:round=2:reset=1 -show_entries frame_tags=lavfi.cropdetect.y -of csv=p=0",
            VerifyExpect = "y=={bar}",
            VerifiedResult = "y=138 measured. Plan §2.7 FFmpeg 4.4.2 sandbox 2026-06-03; " +
                              "production FFmpeg 8.1.1 multi-recipe corpus cross-check 2026-06-04 (P1.4.b after " +
                              "P1.4.d cropdetect reset=1 fix). 6 px past 2.39:1 spec bar 132.",
            ExpectedSeverity = QcSeverity.Warning,
        },
        new()
        {
            RecipeId = "blanking.pillarbox",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.BlankingTop",
            Description = "Left+right pillarbox of {pillar}px (4:3-in-16:9 at pillar=240). " +
                          "Intercut as a minority shot -> no whole-program matte -> QC's per-shot " +
                          "confidence gate decides KEEP/DROP. Base recipe for the blanking " +
                          "calibration ladder.",
            Label = "Pillarbox (left+right, {pillar}px)",
            Domain = "Blanking",
            CheckId = "blanking.violation",
            GeneratorArgs = "-f lavfi -i color=c=gray:s={size}:r={rate}:d={dur} -vf drawbox=x=0:y=0:w={pillar}:h={size_h}:color=black:t=fill,drawbox=x={size_w}-{pillar}:y=0:w={pillar}:h={size_h}:color=black:t=fill,format={pixfmt}",
            DefaultParams = new Dictionary<string,string> { ["pillar"] = "240" },
            VerifyArgs = "-f lavfi -i movie={out},cropdetect=limit=100:round=2:reset=1 -show_entries frame_tags=lavfi.cropdetect.x1 -of csv=p=0",
            VerifyExpect = "x1=={pillar}",
            VerifiedResult = "x1=240 (solid-gray fill + cropdetect limit=100): min=max=240 over " +
                              "17 ProRes-10bit frames AND 22 h264-8bit frames. " +
                              "CORPUS-VERIFIED FIX 2026-07-22: the first cut (testsrc2 fill + limit=24) " +
                              "self-verified x1=0 on the 10-bit ProRes corpus (limit=24 misreads 10-bit black " +
                              "as content; testsrc2 dark edges over-crop at limit=100) -- solid gray + limit=100 " +
                              "reads the pillar boundary cleanly across codecs. FFmpeg 8.1.1.",
            ExpectedSeverity = QcSeverity.Warning,
        },
        new()
        {
            RecipeId = "temporal.freeze",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.TemporalFreeze",
            Description = "10 consecutive identical frames (YDIF=0 run). " +
                          "QC TemporalFreezeAnalyzer should emit temporal.freeze (Warning) once armed.",
            Label = "Freeze frames (10× repeat)",
            Domain = "Temporal",
            CheckId = "temporal.freeze",
            GeneratorArgs = "-f lavfi -i testsrc2=s={size}:r={rate}:d={dur} -vf loop=loop={frames}:size=1:start={startframe},format={pixfmt}",
            DefaultParams = new Dictionary<string,string> { ["frames"] = "10", ["startframe"] = "12" },
            VerifyArgs = "-f lavfi -i movie={out},signalstats -show_entries frame_tags=lavfi.signalstats.YDIF -of csv=p=0",
            VerifyExpect = "ZERORUN({frames})",
            VerifiedResult = "YDIF 0 ×10 run measured at injected window. Plan §2.7 FFmpeg 4.4.2 sandbox 2026-06-03; " +
                              "production FFmpeg 8.1.1 multi-recipe corpus cross-check 2026-06-04 (P1.4.b): ZERORUN longest=10.",
            ExpectedSeverity = QcSeverity.Warning,
        },
        new()
        {
            RecipeId = "container.range_mistag",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.ContainerRangeMistag",
            Description = "Re-muxes corpus with color_range=pc (full) on limited content — " +
                          "the canonical Premiere ingest failure. QC ContainerProbeAnalyzer should emit " +
                          "container.range_mistag (Error) when armed on HD raster.",
            Label = "Full-range mistag (the Premiere failure)",
            Domain = "Container",
            CheckId = "container.range_mistag",
            PostPassArgs = "-i {in} -c:v {codec} -color_range pc {out}",
            VerifyArgs = "-select_streams v -show_entries stream=color_range -of csv=p=0 {out}",
            VerifyExpect = "pc",
            VerifiedResult = "color_range=pc measured on limited gray content (plan §2.7, FFmpeg 4.4.2, 2026-06-03)",
            ExpectedSeverity = QcSeverity.Error,
        },
        new()
        {
            RecipeId = "container.field_order_lie",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.ContainerFieldOrderLie",
            Description = "mpeg2video re-encode that flags progressive content as interlaced (field_order=bb). " +
                          "QC ContainerProbeAnalyzer should emit container.field_order_lie (Warning) when armed " +
                          "(TAG-ONLY MVP; idet ground-truth pending).",
            Label = "Field-order flag lie (progressive→bb)",
            Domain = "Container",
            CheckId = "container.field_order_lie",
            PostPassArgs = "-i {in} -vf format=yuv420p -flags +ilme+ildct -top 0 -c:v mpeg2video {out}",
            VerifyArgs = "-select_streams v -show_entries stream=field_order -of csv=p=0 {out}",
            VerifyExpect = "bb",
            VerifiedResult = "field_order=bb measured on progressive content (plan §2.7, FFmpeg 4.4.2, 2026-06-03)",
            ExpectedSeverity = QcSeverity.Warning,
        },
        new()
        {
            RecipeId = "container.par_lie",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.ContainerParLie",
            Description = "Sets PAR=64:45 (anamorphic SD) on HD raster → DAR 1024:405. " +
                          "QC ContainerProbeAnalyzer should emit container.par_lie (Warning) when armed on HD raster.",
            Label = "PAR lie on HD (64:45)",
            Domain = "Container",
            CheckId = "container.par_lie",
            PostPassArgs = "-i {in} -vf setsar=64/45 -c:v {codec} {out}",
            VerifyArgs = "-select_streams v -show_entries stream=sample_aspect_ratio -of csv=p=0 {out}",
            VerifyExpect = "64:45",
            VerifiedResult = "SAR 64:45 measured (DAR 1024:405) (plan §2.7, FFmpeg 4.4.2, 2026-06-03)",
            ExpectedSeverity = QcSeverity.Warning,
        },
        new()
        {
            RecipeId = "container.packet_noise",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.ContainerPacketNoise",
            Description = "Damages ~1 byte per `amount` bytes in video packets via noise BSF — " +
                          "can crash third-party decoders. QUARANTINE output. Forward-declared.",
            Label = "Packet corruption (noise BSF) [QUARANTINE]",
            Domain = "Container",
            CheckId = "container.packet_noise",
            PostPassArgs = "-i {in} -c copy -bsf:v noise=amount={amount} {out}",
            DefaultParams = new Dictionary<string,string> { ["amount"] = "2000" },
            VerifyArgs = "DECODE_ERRORS {out}",
            VerifyExpect = "error while decoding",
            VerifiedResult = "h264 'error while decoding MB' observed on decode (plan §2.7, FFmpeg 4.4.2, 2026-06-03)",
            ExpectedSeverity = QcSeverity.Critical,
        },
        new()
        {
            RecipeId = "audio.silence_gap",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.AudioSilenceGap",
            Description = "440 Hz tone with a 0.4 s hard-silence window (from→to). " +
                          "Analyzer: AudioLevelAnalyzer (QC-Au.2, full-duration silence detection).",
            Label = "Silence dropout (0.4 s gap)",
            Domain = "Audio",
            CheckId = "audio.silence_gap",
            GeneratorArgs = "-f lavfi -i sine=frequency=440:duration={dur} -af volume='if(between(t,{from},{to}),0,1)':eval=frame",
            DefaultParams = new Dictionary<string,string> { ["from"] = "0.8", ["to"] = "1.2" },
            VerifyArgs = "STDERR -i {out} -af silencedetect=n=-50dB:d=0.2 -f null -",
            VerifyExpect = "silence_start",
            VerifiedResult = "silence_start 0.81 / duration 0.39 measured (plan §2.7, FFmpeg 4.4.2, 2026-06-03)",
            ExpectedSeverity = QcSeverity.Warning,
        },
        new()
        {
            RecipeId = "audio.clipping",
            ColorBrushKey = "Raldenix.Proof.RecipeColor.AudioClipping",
            Description = "440 Hz sine driven +20 dB, saturating PCM rails (Peak ≈ 0 dBFS, high flat factor). " +
                          "Analyzer: AudioLevelAnalyzer (QC-Au.2, full-duration clipping detection).",
            Label = "Clip drive (+20 dB saturation)",
            Domain = "Audio",
            CheckId = "audio.clipping",
            GeneratorArgs = "-f lavfi -i sine=frequency=440:duration={dur} -af volume=20dB",
            VerifyArgs = "STDERR -i {out} -af astats -f null -",
            VerifyExpect = "Peak level dB: 0.0",
            VerifiedResult = "Peak 0.0003 dB / Flat factor 26.26 measured (plan §2.7, FFmpeg 4.4.2, 2026-06-03)",
            ExpectedSeverity = QcSeverity.Error,
        },
    };
}
