namespace SelreRa.Core.QC;

/// <summary>Artifact-analyser tuning: the broadcast closing pass's "what do you artifact-check, and how
/// hard" control surface. The total is strict by design; this is where an operator relaxes a noisy legacy
/// archive (combing permanently present, banding on source grain) back to QC sanity instead of ignoring
/// every finding.</summary>
/// <param name="CombRatio">Interlace-comb row-pair mismatch fraction (0–1); lower is stricter.</param>
/// <param name="CombMinFrames">Consecutive combed frames before the span is reported.</param>
/// <param name="BandingStep">Quantisation-plateau step in 8-bit codes; above it is source noise, not banding.</param>
/// <param name="BandingArea">Minimum flat fraction of the frame to call banding.</param>
/// <param name="MacroblockStrength">Codec-grid seam severity (0 … 8 severe).</param>
/// <param name="MacroblockMinFrames">Consecutive flagged frames before reporting.</param>
public sealed record ArtifactTuning(
    bool Combing,
    bool Cadence,
    double CombRatio,
    int CombPixelDelta,
    int CombMinFrames,
    bool Banding,
    double BandingStep,
    double BandingArea,
    bool Macroblock,
    double MacroblockStrength,
    int MacroblockMinFrames,
    bool DeadPixel = true)
{
    /// <summary>
    /// Combing, banding, macroblock and dead-pixel checks are on. Cadence is off unless something
    /// else requests it.
    /// </summary>
    public static ArtifactTuning Default => new(
        Combing: true, Cadence: false,
        CombRatio: 0.02, CombPixelDelta: 12, CombMinFrames: 1,
        Banding: true, BandingStep: 2.0, BandingArea: 0.02,
        Macroblock: true, MacroblockStrength: 0.5, MacroblockMinFrames: 1,
        DeadPixel: true);

    /// <summary>
    /// Ratios are held to 0–1 and rounded to four places. Frame minimums never drop below 1, so a
    /// single flagged frame can still report. Math.Round uses banker's rounding at exact midpoints.
    /// </summary>
    public ArtifactTuning Clamped() => this with
    {
        CombRatio = Math.Round(Math.Clamp(CombRatio, 0.0, 1.0), 4),
        CombPixelDelta = Math.Clamp(CombPixelDelta, 1, 255),
        CombMinFrames = Math.Clamp(CombMinFrames, 1, 600),
        BandingStep = Math.Round(Math.Clamp(BandingStep, 1.0, 32.0), 2),
        BandingArea = Math.Round(Math.Clamp(BandingArea, 0.0, 1.0), 4),
        MacroblockStrength = Math.Round(Math.Clamp(MacroblockStrength, 0.0, 8.0), 3),
        MacroblockMinFrames = Math.Clamp(MacroblockMinFrames, 1, 600),
    };

    /// <summary>
    /// Detector flags are ANDed with the incoming options, so tuning can only switch an analysis
    /// off, never on. Cadence is the exception: it is ORed in, but only while combing stays enabled
    /// on both sides. All thresholds are copied as-is, so call Clamped first if the values may be
    /// out of range.
    /// </summary>
    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        CombingEnabled = o.CombingEnabled && Combing,
        CadenceEnabled = o.CadenceEnabled || (Cadence && o.CombingEnabled && Combing),
        CombRatioThreshold = CombRatio,
        CombPixelDelta = CombPixelDelta,
        CombMinFrames = CombMinFrames,
        BandingEnabled = o.BandingEnabled && Banding,
        BandingStepCodes = BandingStep,
        BandingAreaFraction = BandingArea,
        MacroblockEnabled = o.MacroblockEnabled && Macroblock,
        MacroblockStrength = MacroblockStrength,
        MacroblockMinFrames = MacroblockMinFrames,
        DeadPixelEnabled = o.DeadPixelEnabled && DeadPixel,
    };
}

/// <summary>Container/claim check tuning — the "pick what you check for" control for the containment
/// classifier (RangeMistag/FieldOrderLie/ParLie), parallel to ArtifactTuning for the analyser. Every flag is
/// an advertised-vs-ground-truth contradiction. Defaults are all on, with no line-up preset.</summary>
public sealed record ContainerTuning(
    bool RangeMistag,  // container tags full-range but the stream is legal limited
    bool FieldOrderLie,// container says progressive but it's interlaced
    bool ParLie,       // declared PAR disagrees with the aperture→PAR geometry
    bool As11 = true,  // "is it already AS-11?" report
    LineUpPreset LineUp = LineUpPreset.None, // bars/tone leader verdict
    bool Timecode = true, // source carries an embedded start timecode
    bool Integrity = true) // a truncated / CRC-broken / parse-error source is a finding, not a pass
{
    /// <summary>
    /// All contradiction detectors are armed, and the line-up preset is None.
    /// </summary>
    public static ContainerTuning Default => new(RangeMistag: true, FieldOrderLie: true, ParLie: true,
        As11: true, LineUp: LineUpPreset.None, Timecode: true, Integrity: true);

    /// <summary>How many of the three contradiction detectors are armed.</summary>
    public int Armed => (RangeMistag ? 1 : 0) + (FieldOrderLie ? 1 : 0) + (ParLie ? 1 : 0);

    /// <summary>
    /// Contradiction flags overwrite the incoming options outright, so they can turn a check on or
    /// off. The other flags here can only narrow a check the options already enabled. The line-up
    /// preset is taken only when the container probe is on; otherwise the incoming preset is kept.
    /// </summary>
    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        ContainerCheckRangeMistag = RangeMistag,
        ContainerCheckFieldOrderLie = FieldOrderLie,
        ContainerCheckParLie = ParLie,
        As11CheckEnabled = o.As11CheckEnabled && As11,
        LineUpPreset = o.ContainerProbeEnabled ? LineUp : o.LineUpPreset,
        ContainerCheckTimecode = o.ContainerCheckTimecode && Timecode,
        FileIntegrityEnabled = o.FileIntegrityEnabled && Integrity,
    };
}

/// <summary>OCR/QR tuning — the "pick what you hunt for" control, parallel to Artifact/ContainerTuning. Only
/// the optional finds are tunable here — QR codes and online addresses (URLs), both off by default.
/// </summary>
public sealed record CodesTuning(
    bool Qr,
    double QrFps,
    bool QrTryHarder,
    bool QrOtherBarcodes,
    bool UrlOcr,
    double OcrFps,
    int OcrPersistence,
    string UrlPatterns)
{
    /// <summary>
    /// Everything is off here. The rates and patterns only matter once a preset or this tuning
    /// turns a finder on.
    /// </summary>
    public static CodesTuning Default => new(Qr: false, QrFps: 1.0, QrTryHarder: false, QrOtherBarcodes: false,
        UrlOcr: false, OcrFps: 1.0, OcrPersistence: 1, UrlPatterns: DefaultPatterns);

    /// <summary>Same patterns the options default carries, so Reset agrees with the pipeline's own default.
    /// </summary>
    public static readonly string DefaultPatterns = new AnalysisOptions().UrlMatcherPatternsCsv;

    /// <summary>
    /// Both rates are snapped to half-frame steps after clamping. For example, 3.3 becomes 6.6,
    /// rounds to 7, and ends as 3.5. 0.1 clamps to 0.5. Blank or whitespace patterns fall back to
    /// DefaultPatterns, so the matcher never receives an empty list.
    /// </summary>
    public CodesTuning Clamped() => this with
    {
        QrFps = Math.Round(Math.Clamp(QrFps, 0.5, 24.0) * 2.0) / 2.0,
        OcrFps = Math.Round(Math.Clamp(OcrFps, 0.5, 12.0) * 2.0) / 2.0,
        OcrPersistence = Math.Clamp(OcrPersistence, 1, 10),
        UrlPatterns = string.IsNullOrWhiteSpace(UrlPatterns) ? DefaultPatterns : UrlPatterns.Trim(),
    };

    /// <summary>
    /// Enables are ORed, while rates, persistence and patterns overwrite the incoming values even
    /// when the finder stays off.
    /// </summary>
    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        QrEnabled = o.QrEnabled || Qr, // an explicit upgrade never turns a stricter preset down
        QrDetectFps = QrFps,
        QrTryHarder = QrTryHarder,
        QrIncludeOtherBarcodes = QrOtherBarcodes,
        UrlOcrEnabled = o.UrlOcrEnabled || UrlOcr,
        OcrDetectFps = OcrFps,
        OcrMinRegionPersistenceFrames = OcrPersistence,
        UrlMatcherPatternsCsv = UrlPatterns,
    };
}

/// <summary>The two opt-in analyses (HDR and embedded captions), surfaced as ON/OFF — parallel to the
/// artifact and container tunings. Both are off by default; arming one only ever adds the analysis, it never
/// turns an already enabled one off.</summary>
public sealed record OptInTuning(
    bool Hdr,
    bool Captions)
{
    public static OptInTuning Default => new(Hdr: false, Captions: false);

    /// <summary>
    /// Each analysis is ORed with the incoming options, so either side can enable it and neither
    /// can disable it.
    /// </summary>
    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        HdrEnabled = o.HdrEnabled || Hdr,
        CaptionEnabled = o.CaptionEnabled || Captions,
    };
}
