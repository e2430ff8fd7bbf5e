namespace SelreRa.Core.QC;

/// <summary>
/// Tunable gates and detector flags for <see cref="QcAnalyzer.Analyze"/>.
/// </summary>
public record AnalysisOptions
{
    /// <summary>
    /// Shared instance for callers to copy with `with` expressions; it is never mutated through
    /// init setters. Collection members such as MlClasses and PerClassConfidenceThreshold are
    /// copied by reference, so a derived copy shares those instances unless they are replaced.
    /// </summary>
    public static readonly AnalysisOptions Default = new();

    /// <summary>
    /// No initializer, so this takes the enum's zero value; the same applies to BlankingArPreset,
    /// LineUpPreset and Tiling below.
    /// </summary>
    public SamplingMode SamplingMode { get; init; }

    /// <summary>
    /// Downstream detection sampling rate, in frames per second.
    /// </summary>
    public double ThrottleFps { get; init; } = 6.0;

    /// <summary>
    /// Master enable for classification + temporal event aggregation.
    /// Default ON.
    /// </summary>
    public bool ClassificationEnabled { get; init; } = true;

    /// <summary>
    /// Per-stage toggle inside the classification pipeline. Off by default.
    /// </summary>
    public bool ClassifyPipelineEnabled { get; init; } = false;

    /// <summary>
    /// Global classifier confidence threshold (0.5).
    /// </summary>
    public float ConfidenceThreshold { get; init; } = 0.50f;

    /// <summary>
    /// Per-class confidence overrides. Missing class falls back to
    /// <see cref="ConfidenceThreshold"/>.
    /// </summary>
    public IReadOnlyDictionary<string, float> PerClassConfidenceThreshold { get; init; }
        = new Dictionary<string, float>();

    /// <summary>
    /// Minimum consecutive-frame count for an event to commit. Default 1.
    /// </summary>
    public int MinEventFrames { get; init; } = 1;

    // ── QR + URL OCR (ported from v1.1) ──────────────────────────────

    public bool QrEnabled { get; init; } = false;
    /// <summary>
    /// Runs at its own rate, independent of ThrottleFps; at the defaults, QR is checked once per
    /// second while detection samples 6 frames per second.
    /// </summary>
    public double QrDetectFps { get; init; } = 1.0;
    public bool QrTryHarder { get; init; } = false;
    public bool QrIncludeOtherBarcodes { get; init; } = false;

    public bool UrlOcrEnabled { get; init; } = false;
    public double OcrDetectFps { get; init; } = 1.0;
    public int OcrMinRegionPersistenceFrames { get; init; } = 1;
    public string OcrLanguages { get; init; } = "en";
    /// <summary>
    /// Comma-separated list, so a pattern that itself contains a comma (such as a {2,3} quantifier)
    /// would be split apart when the list is divided on commas. The backslashes are C# escapes, so
    /// the runtime text holds single backslashes, as in \S+.
    /// </summary>
    public string UrlMatcherPatternsCsv { get; init; } = "https?://\\S+,www\\.\\S+,[a-zA-Z0-9-]+\\.(com|net|org|io|ai|tv|co|dev)(\\.[a-z]{2})?(/\\S*)?";
    /// <summary>
    /// Upper bound in pixels on the longer side of a frame handed to OCR.
    /// </summary>
    public int OcrMaxSideLen { get; init; } = 736;
    /// <summary>
    /// The same kind of MAD measure as EditMadThreshold, but on a much lower threshold.
    /// </summary>
    public double OcrSkipMadThreshold { get; init; } = 1.0;
    public bool OcrCaptureAllText { get; init; } = false;
    public double OcrCaptureMinBoxScore { get; init; } = 0.5;
    public double OcrCaptureDedupMinTextScore { get; init; } = 0.6;

    // ── Edit detection (ported from v1.1) ────────────────────────────

    public bool EditDetectionEnabled { get; init; } = true;
    /// <summary>
    /// Luma MAD on the 0-255 scale; a frame-to-frame difference above 30 counts as a cut.
    /// EditChromaMadThreshold applies the tighter chroma gate.
    /// </summary>
    public double EditMadThreshold { get; init; } = 30;
    /// <summary>
    /// Cb/Cr MAD threshold. Stricter than 30 because Cb and Cr scales
    /// are ~3× narrower than a 0-255 luma MAD, and uniform-tint scene
    /// changes legitimately shift chroma by tens.
    /// </summary>
    public double EditChromaMadThreshold { get; init; } = 6;
    public bool FlashGuardEnabled { get; init; } = true;
    /// <summary>
    /// With the defaults, 4 or more cuts each separated by at most 8 frames, with MAD values within
    /// 0.2 of one another, read as flashing rather than real edits.
    /// </summary>
    public int FlashGuardMinCuts { get; init; } = 4;
    public int FlashGuardMaxGapFrames { get; init; } = 8;
    public double FlashGuardMadTolerance { get; init; } = 0.2;
    public bool AdaptiveCutEnabled { get; init; } = false;
    /// <summary>
    /// When enabled, a cut needs MAD of at least 3× the recent average over a 4-frame window, and
    /// never less than 15, so dark or static scenes cannot cut on tiny absolute changes.
    /// </summary>
    public double AdaptiveCutRatio { get; init; } = 3;
    public double AdaptiveCutMinFloor { get; init; } = 15;
    public int AdaptiveCutWindow { get; init; } = 4;

    public bool LogPerFrameMad { get; init; } = false;
    public bool LogPerFrameBlanking { get; init; } = false;
    /// <summary>
    /// Extract a keyframe per shot for classification and representative
    /// selection.
    /// </summary>
    public bool CaptureThumbnails { get; init; } = true;

    // ── Clip in/out (ported from v1.1) ───────────────────────────────

    /// <summary>In-point in ms; negative = file start.</summary>
    public double InPointMs { get; init; } = -1;
    /// <summary>Out-point in ms; negative = file end.</summary>
    public double OutPointMs { get; init; } = -1;

    // ── Blanking quad (ported from v1.1) ─────────────────────────────

    public ArPreset BlankingArPreset { get; init; }
    /// <summary>
    /// Expected blanking in pixels per edge; 0 until set, or derived from BlankingArPreset.
    /// </summary>
    public int BlankingTop { get; init; }
    public int BlankingBottom { get; init; }
    public int BlankingLeft { get; init; }
    public int BlankingRight { get; init; }
    public bool BlankingEnabled { get; init; } = false;
    public bool BlankingCheckTop { get; init; } = true;
    public bool BlankingCheckBottom { get; init; } = true;
    public bool BlankingCheckLeft { get; init; } = true;
    public bool BlankingCheckRight { get; init; } = true;
    /// <summary>
    /// A fraction, not a percentage: 0.10 means 10%.
    /// </summary>
    public double BlankingContentMinPct { get; init; } = 0.10;
    public int BlankingTolerancePx { get; init; } = 1;
    /// <summary>
    /// Two bands: a deviation of up to 1 px is tolerated, and from 2 px it becomes an error once it
    /// lasts the set duration.
    /// </summary>
    public int BlankingErrorTolerancePx { get; init; } = 2;
    public int BlankingErrorDurationFrames { get; init; } = 1;
    /// <summary>
    /// 16 is nominal black in 8-bit limited-range video, the same value BlackFrameLumaThreshold
    /// uses.
    /// </summary>
    public int BlankingBlackLuma { get; init; } = 16;
    public int BlankingShotCutPx { get; init; } = 4;
    public bool BlankingShapeGateEnabled { get; init; } = true;
    public int BlankingShapeBandMaxCount { get; init; } = 7;
    public int BlankingShapeMinEdgeStep { get; init; } = 16;
    public bool BlankingNearBlackGuardEnabled { get; init; } = true;
    public double BlankingNearBlackMinActiveFraction { get; init; } = 0.5;
    public bool BlankingRequireMatteForInward { get; init; } = false;
    public bool BlankingProgramMatteEnabled { get; init; } = true;

    public bool BlankingFlagUnexpectedBars { get; init; } = true;
    /// <summary>
    /// A bar must be at least 8 px, stable to within 4 px, and last 3 frames before it is flagged
    /// as unexpected.
    /// </summary>
    public int BlankingUnexpectedBarMinPx { get; init; } = 8;
    public int BlankingUnexpectedBarMaxJitterPx { get; init; } = 4;
    public int BlankingUnexpectedBarMinFrames { get; init; } = 3;
    public QcSeverity BlankingUnexpectedBarSeverity { get; init; } = QcSeverity.Warning;

    public bool BlankingFramingEnabled { get; init; } = false;
    public int BlankingFramingTolerancePx { get; init; } = 2;
    public double BlankingFramingMinSegmentSeconds { get; init; } = 1.0;
    public QcSeverity BlankingFramingSeverity { get; init; } = QcSeverity.Warning;

    public int BlankingFringeMaxPx { get; init; } = 2;
    /// <summary>
    /// Inward blanking errors need 12 frames to persist, far more than the 1 frame in
    /// BlankingErrorDurationFrames, so brief dark edges in the picture do not raise errors.
    /// </summary>
    public int BlankingInwardErrorPersistenceFrames { get; init; } = 12;

    /// <summary>
    /// Frames are scaled to this size before analysis, so the pixel thresholds above apply at that
    /// scale and not at source resolution.
    /// </summary>
    public int ExtractionSize { get; init; } = 640;

    // ── ML classifier (ported from v1.1) ─────────────────────────────

    public string[] MlClasses { get; init; } = Array.Empty<string>();
    public TilingConfig Tiling { get; init; }
    public bool VerboseClassificationLog { get; init; } = false;

    // ── Layerwise level detector (ported from v1.1) ──────────────────

    public bool LevelStatsEnabled { get; init; } = false;
    public bool SignalBrngEnabled { get; init; } = true;
    public bool SignalLumaSuperblackEnabled { get; init; } = true;
    public bool SignalLumaSuperwhiteEnabled { get; init; } = true;
    public bool SignalLumaSuperblackClippedEnabled { get; init; } = true;
    public bool SignalLumaSuperwhiteClippedEnabled { get; init; } = true;
    public bool SignalChromaIllegalEnabled { get; init; } = true;
    public bool SignalChromaIllegalClippedEnabled { get; init; } = true;
    public bool SignalRgbIllegalEnabled { get; init; } = true;
    public bool SignalRgbIllegalClippedEnabled { get; init; } = true;

    public bool HdrLevelStats { get; init; } = true;
    public bool ArchiveLevelStats { get; init; } = true;
    /// <summary>
    /// "auto" lets the transfer function and measurement mode be picked from stream metadata.
    /// </summary>
    public string HdrEotf { get; init; } = "auto";
    public string HdrMeasurementMode { get; init; } = "auto";
    public double HdrPeakRejectPct { get; init; } = 0;
    /// <summary>
    /// Also a fraction: 0.01 means 1% of the picture area.
    /// </summary>
    public double LumaPeakAreaPct { get; init; } = 0.01;

    // ── PSE / photosensitivity (ported from v1.1 frame loop) ────────

    public bool PseEnabled { get; init; } = false;
    public bool PseFlashEnabled { get; init; } = true;
    public bool PseSaturatedRedEnabled { get; init; } = true;
    /// <summary>
    /// 'PSE caution' marks as non-QC'able.
    /// </summary>
    public bool PseCautionEnabled { get; init; } = true;
    /// <summary>
    /// 0.10 is 10% of the screen area. Together with the 1000 ms window and the cap of 3, this
    /// means a fourth flash within any one second is a violation.
    /// </summary>
    public double PseFlashThresholdPct { get; init; } = 0.10;
    public long PseSlidingWindowMs { get; init; } = 1000;
    public int PseFlashesPerSecondCap { get; init; } = 3;
    /// <summary>
    /// Michelson contrast is (max−min)/(max+min); 0.10 means a 10% swing.
    /// </summary>
    public double PseMichelsonThreshold { get; init; } = 0.10;
    public double PseSpatialMinFraction { get; init; } = 0.25;
    /// <summary>
    /// A 16×16 grid gives 256 cells, and a 0.25 spatial fraction means 64 cells.
    /// </summary>
    public int PseSpatialGridDim { get; init; } = 16;
    public int PseSaturatedRedMinR { get; init; } = 128;
    /// <summary>
    /// A pixel counts as saturated red when R ≥ 128 and R is at least 2× G and B. Such pixels must
    /// cover 10% of the frame.
    /// </summary>
    public double PseSaturatedRedRatio { get; init; } = 2;
    public double PseRedPixelFractionMin { get; init; } = 0.10;

    // ── Temporal detectors (ported from v1.1, post-loop scratch) ─────

    /// <summary>Temporal freeze detection is off by default.</summary>
    public bool TemporalFreezeEnabled { get; init; } = false;
    public int TemporalFreezeMinFrames { get; init; } = 2;
    /// <summary>
    /// Normalised frame difference; 0.002 is 0.2%, so near-identical frames count as frozen.
    /// </summary>
    public double TemporalFreezeYdifEpsilon { get; init; } = 0.002;
    public bool CombingEnabled { get; init; } = false;
    public bool CadenceEnabled { get; init; } = false;
    public double CombRatioThreshold { get; init; } = 0.02;
    public int CombPixelDelta { get; init; } = 12;
    public double CombMotionEpsilon { get; init; } = 0.004;
    public int CombMinFrames { get; init; } = 1;
    public bool BandingEnabled { get; init; } = false;
    /// <summary>
    /// The step is measured in code values, so 2 means 2 levels on the 8-bit scale.
    /// </summary>
    public double BandingStepCodes { get; init; } = 2;
    public double BandingAreaFraction { get; init; } = 0.02;
    public int BandingMinFrames { get; init; } = 1;
    public bool MacroblockEnabled { get; init; } = false;
    public double MacroblockStrength { get; init; } = 0.5;
    public int MacroblockMinFrames { get; init; } = 1;

    // ── Container probes (ported from v1.1) ──────────────────────────

    public bool ContainerProbeEnabled { get; init; } = false;
    public bool ContainerCheckTimecode { get; init; } = true;
    public bool FileIntegrityEnabled { get; init; } = true;
    public bool HdrEnabled { get; init; } = false;

    public bool CaptionEnabled { get; init; } = false;
    public bool CaptionWhisperEnabled { get; init; } = false;
    public string WhisperModelSize { get; init; } = "base";

    // ── v1.1 port: skip frame loop ──────────────────────────────────

    /// <summary>
    /// Force-skip the per-frame analysis loop.
    /// </summary>
    public bool SkipFrameLoop { get; init; } = false;

    // ── v1.1 port: PSE warmup window (suppresses event log for the
    // first N ms of the file) ────────────────────────────────────────
    public long PseWarmupMs { get; init; } = 0;

    // ── v1.1 port: whole-file aggregate probes (SSIM / PSNR / SMPTE /
    // Timecode) ───────────────────────────────────────────────────────
    public bool RunWholeFileProbes { get; init; } = true;

    // ── audio level detection ──
    public bool AudioLevelEnabled { get; init; } = false;
    /// <summary>RMS window size in ms. Default 20 ms.</summary>
    public int AudioWindowMs { get; init; } = 20;
    /// <summary>Per-window dBFS threshold below which a window counts as silent.</summary>
    public double AudioSilenceRmsDbfs { get; init; } = -50;
    /// <summary>Minimum duration a silent run must last to count as a QC event.</summary>
    public long AudioMinSilenceMs { get; init; } = 2000;
    /// <summary>Sample magnitude at or above this counts as a clip.</summary>
    public double AudioClipPeakThreshold { get; init; } = 0.999;
    /// <summary>Minimum run length in ms to count as a clip event.</summary>
    public long AudioMinClipMs { get; init; } = 1;

    // ── audio DSP pipeline (dual-mono / silent-channel / polarity / click) ──

    public bool DualMonoEnabled { get; init; } = true;
    /// <summary>Min share (0..1) of gated blocks where L≈R must hold to count as dual-mono.</summary>
    public double DualMonoMinShare { get; init; } = 0.9;
    public QcSeverity DualMonoSeverity { get; init; } = QcSeverity.Warning;

    public bool SilentChannelEnabled { get; init; } = true;
    public QcSeverity SilentChannelSeverity { get; init; } = QcSeverity.Warning;

    public bool PolarityEnabled { get; init; } = true;
    /// <summary>Below this L-vs-R Pearson correlation the polarity detector raises.</summary>
    public double PolarityMinCorrelation { get; init; } = 0.8;
    public QcSeverity PolaritySeverity { get; init; } = QcSeverity.Warning;

    public bool AudioClickEnabled { get; init; } = true;
    /// <summary>Sample-to-sample diff must exceed neighborhood median by this factor to count as a fixed-level click.</summary>
    public double AudioClickRatio { get; init; } = 12;
    /// <summary>Maximum click width in samples. Default 8.</summary>
    public int AudioClickMaxWidth { get; init; } = 8;
    /// <summary>Minimum prominence above local median to count as a peak.</summary>
    public double AudioClickMinProminence { get; init; } = 3;
    public QcSeverity AudioClickSeverity { get; init; } = QcSeverity.Warning;

    // ── dead-pixel detector ──
    public bool DeadPixelEnabled { get; init; } = false;
    public QcSeverity DeadPixelSeverity { get; init; } = QcSeverity.Warning;
    /// <summary>
    /// Per-shot dead-pixel detection mode (v1.5k). On by default.
    /// </summary>
    public bool DeadPixelPerShotEnabled { get; init; } = true;

    // ── AS-11 DPP audio-channel check ──
    /// <summary>AS-11 DPP §6.5 audio-channel check.</summary>
    public bool As11CheckEnabled { get; init; } = false;

    // ── Probe-stage: LineUp zone detection (§3.4) ──
    /// <summary>Line-up zone detection preset.</summary>
    public LineUpPreset LineUpPreset { get; init; }
    /// <summary>
    /// Derived, not init-settable: line-up zones are detected when the AS-11 check is on or a
    /// preset other than Off is chosen, so enabling As11CheckEnabled alone turns line-up detection
    /// on even with LineUpPreset left at Off.
    /// </summary>
    public bool LineUpWanted => As11CheckEnabled || LineUpPreset != LineUpPreset.None;

    // ── audio-language detection ──
    /// <summary>
    /// AudioLanguage classification (dominant-language detection over audio).
    /// </summary>
    public bool AudioLanguageEnabled { get; init; } = false;
    /// <summary>Per-window audio dispatch size in PCM milliseconds. Default 10 s.</summary>
    public int AudioLanguageWindowMs { get; init; } = 10000;
    /// <summary>Floor probability below which per-window detections are discarded. Default 0.5.</summary>
    public double AudioLanguageMinProbability { get; init; } = 0.5;
    /// <summary>Minimum non-transition dwell (milliseconds) per language before it participates in the dominant-language decision. Default 0 ms.</summary>
    public long AudioLanguageMinSpanMs { get; init; } = 0;

    // ── v1.5j: container metadata sanity detectors ───────────────────────

    /// <summary>v1.5j: range-mistag — file labelled TV / studio but pixels are full-range.</summary>
    public bool ContainerCheckRangeMistag { get; init; } = true;

    /// <summary>v1.5j: field-order-lie — composite says interlaced, frames progressive.</summary>
    public bool ContainerCheckFieldOrderLie { get; init; } = true;

    /// <summary>v1.5j: PAR-lie — DAR ≠ width×PAR/height within tolerance.</summary>
    public bool ContainerCheckParLie { get; init; } = true;

    /// <summary>v1.5j: HD or 4K file missing colour-tag metadata.</summary>
    public bool ContainerCheckColorTags { get; init; } = false;

    // ── v1.5j: frame_timing detector ────────────────────────────────────

    /// <summary>v1.5j: VFR↔CFR fraud, duplicates, drops via the PTS lens.</summary>
    public bool ContainerCheckFrameTiming { get; init; } = true;

    /// <summary>
    /// v1.5j: gap-factor for drops detection. A normal inter-frame delta
    /// above this× the median fps × 1000 is treated as a presumed drop.
    /// Default 1.5.
    /// </summary>
    public double DropFrameGapFactor { get; init; } = 1.5;

    /// <summary>
    /// Per-packet noise detector.
    /// </summary>
    public bool ContainerCheckPacketNoise { get; init; } = true;

    /// <summary>
    /// Min consecutive noise packets for a run to be reported. Default 1.
    /// </summary>
    public int PacketNoiseMinFrames { get; init; } = 1;

    // ── black-frame detector ─────────────────────────────────
    /// <summary>
    /// v1.5j: BLACK_FRAME_SEGMENT detector — mean-luma + fixed luma threshold.
    /// </summary>
    public bool BlackFrameEnabled { get; init; } = false;

    /// <summary>
    /// v1.5j: fixed luma threshold (0..255, default 16).
    /// </summary>
    public int BlackFrameLumaThreshold { get; init; } = 16;

    /// <summary>
    /// v1.5j: minimum frame count a contiguous black run must span to be
    /// reported. Default 1.
    /// </summary>
    public int BlackFrameMinFrames { get; init; } = 1;

    /// <summary>Reported only when frame width×height ≥ this fraction of total.</summary>
    public double BlackFramePictureRatio { get; init; } = 0.98;
}
