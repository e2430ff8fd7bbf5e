using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.QC;

public sealed class BlankingChecker
{
    private readonly int _refTop, _refBottom, _refLeft, _refRight;
    private readonly BlankingBarWatch _bars;
    private readonly int _videoW, _videoH;
    private readonly int _tolerancePx;
    private readonly int _errorTolerancePx;
    private readonly int _errorDurationMs;
    private readonly int _blackLuma;
    private readonly int _shotCutPx;

    /// <summary>
    /// When true, an inward (intruding) deviation is only reported when the
    /// line-sum profile at the detected edge has the shape of a bar. Outward
    /// deviations are never gated by this. Default off.
    /// </summary>
    private readonly bool _shapeGateEnabled;

    /// <summary>
    /// Shape thresholds for the bar-shape test: the largest count tolerated in
    /// the band beyond the detected edge, and the smallest edge step.
    /// </summary>
    private readonly int _shapeBandMaxCount;
    private readonly int _shapeMinEdgeStep;
    private readonly bool _logBlanking;

    /// <summary>
    /// When true, a frame whose detected active region is implausibly small —
    /// below <see cref="_nearBlackMinActiveFrac"/> of the expected active extent
    /// on either axis — is treated as a near-black transition and no blanking
    /// evidence is recorded; open runs are closed. Default on.
    /// </summary>
    private readonly bool _nearBlackGuardEnabled;

    /// <summary>
    /// Fraction of the expected active extent the detected active region must
    /// cover on both axes for the frame to count as programme content.
    /// </summary>
    private readonly double _nearBlackMinActiveFrac;

    /// <summary>
    /// When true, an INWARD edge deviation is only accepted on an edge where
    /// the reference expects a bar matte (see <see cref="MatteExpectedOnEdge"/>).
    /// Default off.
    /// </summary>
    private readonly bool _matteRequiredForInward;

    /// <summary>
    /// When true, a steady bar established on an edge whose reference declares
    /// none is reported as an unexpected bar, and runs on such edges are only
    /// kept when they look like a sustained bar. Default off.
    /// </summary>
    private readonly bool _flagUnexpectedBars;

    /// <summary>
    /// Minimum extent, in pixels, a run's bar must have before it is kept as
    /// an unexpected bar.
    /// </summary>
    private readonly int _unexpectedBarMinPx;

    /// <summary>
    /// Maximum variation, in pixels of extent, tolerated within a run before it
    /// is judged too ragged to be a bar.
    /// </summary>
    private readonly int _unexpectedBarMaxJitterPx;

    /// <summary>
    /// Fewest frames a run must cover to be kept as an unexpected bar.
    /// </summary>
    private readonly int _unexpectedBarMinFrames;

    /// <summary>Severity attached to a reported <c>UnexpectedBar</c>.</summary>
    private readonly QcSeverity _unexpectedBarSeverity;

    /// <summary>
    /// When true, detected edge positions are tallied over the whole window and,
    /// at the final flush, runs that stay within tolerance of the programme's
    /// own established matte are dropped. Default on.
    /// </summary>
    private readonly bool _programMatteEnabled;

    /// <summary>
    /// Largest peak deviation, in pixels, at which a run on an edge that carries
    /// a matte is classified as fringe (reported as a warning).
    /// </summary>
    private readonly int _fringeMaxPx;

    /// <summary>
    /// Inward runs on a matte-carrying edge that last fewer than this many
    /// frames are classified as transient recessions (reported as a warning)
    /// when the shape gate is off. Clamped to a minimum of 1 frame.
    /// </summary>
    private readonly int _inwardPersistenceFrames;

    /// <summary>
    /// Frame index of the first frame the checker recorded.
    /// </summary>
    private int _firstSeenFrameIndex;
    private long _firstSeenMs = -1;
    private string _firstSeenTimecode = "";
    /// <summary>
    /// Histograms of the positions each edge was detected at across the whole
    /// window, used to establish the programme's own matte position.
    /// </summary>
    private readonly int[] _histTop;
    private readonly int[] _histBottom;
    private readonly int[] _histLeft;
    private readonly int[] _histRight;
    /// <summary>
    /// Share of the tallied frames, counted from the frame edge, at which the
    /// established matte position is read.
    /// </summary>
    private const double ProgMattePercentile = 0.05;
    /// <summary>
    /// Minimum distance from the frame edge, in pixels, for an established
    /// position to count as a matte.
    /// </summary>
    private const int ProgMatteMinBarPx = 4;


    // Calibration counters (per actor; drained at FlushFinalRun with -log-blanking).
    private int _calNearBlack;
    private int _calInwardDev;
    private int _calOutwardDev;
    private readonly Dictionary<string, int> _calByEdge = new(StringComparer.Ordinal);
    private readonly int[] _calBandMax = new int[5]; // bands: 0, 1-2, 3-4, 5-7, 8+
    private readonly int[] _calEdgeStep = new int[4]; // bands: 0-4, 5-9, 10-19, 20+

    /// <summary>
    /// Rate the frames were sampled at.
    /// </summary>
    private readonly double _sampleFps;

    // Effective per-side reference, as edge positions:
    //   top_eff    = top
    //   bottom_eff = (FrameH - 1) - bottom
    //   left_eff   = left
    //   right_eff  = (FrameW - 1) - right
    private readonly int _effTop, _effBottom, _effLeft, _effRight;

    private readonly bool _enabledTop, _enabledBottom, _enabledLeft, _enabledRight;

    private readonly BlankingNoiseGather _noise = new();

    /// <summary>
    /// Per-edge run state (active run and its extremes).
    /// </summary>
    private sealed class EdgeState
    {
        public bool InRun;
        public long RunStartMs;
        public int RunStartFrameIndex;
        public string RunStartTimecode = "";
        public long LastSeenMs;
        public string LastSeenTimecode = "";
        public int PeakDeviationPx;
        /// <summary>
        /// Detected edge position on the first deviant frame of the run.
        /// </summary>
        public int DetectedAtStart;
        public int MinDetected;
        public int MaxDetected;
        public int RunMaxBandBeyond;
        /// <summary>
        /// Last deviant frame's detected position, used to split a run when the
        /// edge jumps by more than the shot-cut threshold; <c>-1</c> while no
        /// deviant frame has been seen.
        /// </summary>
        public int LastDetected = -1;
    }

    private readonly EdgeState _topState = new();
    private readonly EdgeState _bottomState = new();
    private readonly EdgeState _leftState = new();
    private readonly EdgeState _rightState = new();

    private readonly List<BlankingRunReport> _completed = new();

    public BlankingChecker(
        int refTop, int refBottom, int refLeft, int refRight,
        int videoW, int videoH,
        int tolerancePx, int errorTolerancePx, int errorDurationMs,
        int blackLuma, int shotCutPx, double sampleFps,
        bool enabledTop = true, bool enabledBottom = true,
        bool enabledLeft = true, bool enabledRight = true,
        bool shapeGateEnabled = false, int shapeBandMaxCount = 2,
        int shapeMinEdgeStep = 16, bool logBlanking = false,
        bool nearBlackGuardEnabled = true, double nearBlackMinActiveFrac = 0.5,
        bool matteRequiredForInward = false,
        bool programMatteEnabled = true, int fringeMaxPx = 2,
        int inwardPersistenceFrames = 12,
        bool flagUnexpectedBars = false, int unexpectedBarMinPx = 8,
        int unexpectedBarMaxJitterPx = 4, int unexpectedBarMinFrames = 3,
        QcSeverity unexpectedBarSeverity = QcSeverity.Warning,
        bool framingEnabled = false, int framingTolerancePx = 2, int framingMinFrames = 24)
    {
        // When enabled, track the constant reference framing of the picture.
        if (framingEnabled) _framing = new FramingTracker(videoW, videoH, framingTolerancePx, framingMinFrames);
        // Negative references clamp to 0, meaning no bar on that edge.
        _refTop = Math.Max(0, refTop);
        _refBottom = Math.Max(0, refBottom);
        _refLeft = Math.Max(0, refLeft);
        _refRight = Math.Max(0, refRight);
        _videoW = videoW;
        _videoH = videoH;
        _tolerancePx = Math.Max(0, tolerancePx);
        // The error tolerance is never below the warning tolerance, so a deviation that is an
        // error always also counts as a deviation.
        _errorTolerancePx = Math.Max(_tolerancePx, errorTolerancePx);
        _errorDurationMs = Math.Max(0, errorDurationMs);
        _blackLuma = Math.Clamp(blackLuma, 0, 255);
        _shotCutPx = Math.Max(0, shotCutPx);
        // A non-positive rate falls back to 1 fps so the per-frame durations at flush cannot
        // divide by zero.
        _sampleFps = sampleFps > 0 ? sampleFps : 1.0;

        _effTop = _refTop;
        // End edges become positions counted from the start. Example: height 1080 with a bottom
        // reference of 140 gives 939.
        _effBottom = Math.Max(0, (_videoH - 1 - _refBottom));
        _effLeft = _refLeft;
        _effRight = Math.Max(0, (_videoW - 1 - _refRight));
        _enabledTop = enabledTop;
        _enabledBottom = enabledBottom;
        _enabledLeft = enabledLeft;
        _enabledRight = enabledRight;

        _bars = new BlankingBarWatch(
            _refTop, _refBottom, _refLeft, _refRight,
            enabledTop, enabledBottom, enabledLeft, enabledRight,
            _blackLuma, 16);
        _shapeGateEnabled = shapeGateEnabled;
        _shapeBandMaxCount = Math.Max(0, shapeBandMaxCount);
        _shapeMinEdgeStep = Math.Max(0, shapeMinEdgeStep);
        _logBlanking = logBlanking;
        _nearBlackGuardEnabled = nearBlackGuardEnabled;
        _nearBlackMinActiveFrac = nearBlackMinActiveFrac;
        _matteRequiredForInward = matteRequiredForInward;
        _flagUnexpectedBars = flagUnexpectedBars;
        _unexpectedBarMinPx = Math.Max(1, unexpectedBarMinPx);
        _unexpectedBarMaxJitterPx = Math.Max(0, unexpectedBarMaxJitterPx);
        _unexpectedBarMinFrames = Math.Max(1, unexpectedBarMinFrames);
        _unexpectedBarSeverity = unexpectedBarSeverity;
        _programMatteEnabled = programMatteEnabled;
        _fringeMaxPx = Math.Max(0, fringeMaxPx);
        _inwardPersistenceFrames = Math.Max(1, inwardPersistenceFrames);
        // The histograms are sized to the configured video, and positions from frames of other
        // sizes that fall outside are dropped at tally time.
        _histTop = new int[Math.Max(1, _videoH)];
        _histBottom = new int[Math.Max(1, _videoH)];
        _histLeft = new int[Math.Max(1, _videoW)];
        _histRight = new int[Math.Max(1, _videoW)];
        Console.WriteLine(
            $"[BlankingChecker] config: frame={_videoW}x{_videoH} " +
            $"ref(T/B/L/R)={_effTop}/{_effBottom}/{_effLeft}/{_effRight} " +
            $"tolPx={_tolerancePx} errTolPx={_errorTolerancePx} blackLuma={_blackLuma} " +
            $"edges(T/B/L/R)={_enabledTop}/{_enabledBottom}/{_enabledLeft}/{_enabledRight} " +
            $"shapeGate={_shapeGateEnabled}(bandMax={_shapeBandMaxCount},minStep={_shapeMinEdgeStep}) " +
            $"nearBlackGuard={_nearBlackGuardEnabled}(minActiveFrac={_nearBlackMinActiveFrac:F2}) " +
            $"fringeMaxPx={_fringeMaxPx} inwardPersistFrames={_inwardPersistenceFrames}");
    }

    // Bar framing / usage (constant reference picture); null when disabled.
    private readonly FramingTracker? _framing;
    /// <summary>
    /// Fraction of the shorter run's frame span two runs on different edges
    /// must share to be counted as one episode.
    /// </summary>
    public const double ConcurrentOverlapFraction = 0.8;

    /// <summary>Constant reference framing for the actor, or null when disabled or empty.</summary>
    public (IReadOnlyList<FramingSegment> Left, IReadOnlyList<FramingSegment> Right)? FramingResult() => _framing?.Result();

    /// <summary>
    /// Builds a checker from a full <see cref="AnalysisOptions"/> graph and
    /// the video’s actual frame dimensions. Returns null when blanking is
    /// disabled or the declared dimensions are invalid.
    /// </summary>
    public static BlankingChecker? FromOptions(
        AnalysisOptions options, int videoW, int videoH, double sampleFps)
    {
        if (!options.BlankingEnabled) return null;
        if (videoW <= 0 || videoH <= 0) return null;
        // The error duration is converted from frames to ms at the sample rate, rounded up.
        // Example: 12 frames at 25 fps gives 480 ms.
        int errorDurMs = (int)Math.Ceiling(
            options.BlankingErrorDurationFrames * 1000.0 /
            Math.Max(0.001, sampleFps));
        return new BlankingChecker(
            options.BlankingTop, options.BlankingBottom,
            options.BlankingLeft, options.BlankingRight,
            videoW, videoH,
            options.BlankingTolerancePx, options.BlankingErrorTolerancePx,
            errorDurMs, options.BlankingBlackLuma, options.BlankingShotCutPx,
            sampleFps,
            options.BlankingCheckTop, options.BlankingCheckBottom,
            options.BlankingCheckLeft, options.BlankingCheckRight,
            options.BlankingShapeGateEnabled, options.BlankingShapeBandMaxCount,
            options.BlankingShapeMinEdgeStep,
            options.LogPerFrameBlanking || options.LogPerFrameMad,
            options.BlankingNearBlackGuardEnabled, options.BlankingNearBlackMinActiveFraction,
            options.BlankingRequireMatteForInward,
            options.BlankingProgramMatteEnabled, options.BlankingFringeMaxPx,
            options.BlankingInwardErrorPersistenceFrames,
            options.BlankingFlagUnexpectedBars, options.BlankingUnexpectedBarMinPx,
            options.BlankingUnexpectedBarMaxJitterPx, options.BlankingUnexpectedBarMinFrames,
            options.BlankingUnexpectedBarSeverity,
            framingEnabled: options.BlankingFramingEnabled,
            framingTolerancePx: options.BlankingFramingTolerancePx,
            framingMinFrames: Math.Max(2, (int)Math.Ceiling(
                options.BlankingFramingMinSegmentSeconds * Math.Max(0.001, sampleFps))));
    }

    /// <summary>
    /// Process one video frame and return the per-frame outcome.
    /// </summary>
    public BlankingFrameOutcome CheckFrame(in RaldenixImage frame, int frameIndex,
                                        long posMs, string timecode, bool isSceneCut = false)
    {
        if (!_enabledTop && !_enabledBottom && !_enabledLeft && !_enabledRight)
            return new BlankingFrameOutcome(Violating: false,
                                            WorstDeviationPx: 0,
                                            ShotCutSplit: false);

        // Runs are closed before this frame is judged, so no run ever spans a cut; the noise
        // gatherer is told too.
        if (isSceneCut)
        {
            CloseAllOpenRuns(posMs, frameIndex, timecode);
            _noise.Cut();
        }

        // The frame is counted before any early return below, so noise episodes see every
        // processed frame, including blank and noisy ones.
        _noise.Frame();
        if (_bars.Active && !frame.IsEmpty)
        {
            var f = frame;
            _bars.Observe(frameIndex, posMs, timecode, frame.Width, frame.Height,
                (x, y) =>
                {
                    var row = f.RowSpan(y);
                    byte b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2];
                    // Integer luma with weights out of 1024 (306+601+117 = 1024), so white at 255
                    // gives exactly 255. Bytes are read in B, G, R order, four bytes per pixel.
                    int l = (306 * r + 601 * g + 117 * b) >> 10;
                    // The second value flags a coloured pixel: one dark enough to count as black
                    // yet spread by more than 16 across its channels.
                    return (l, l <= _blackLuma && Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 16);
                });
        }

        // Edges are detected even when bar watching is off; the bar watch above and the edge runs
        // below keep separate state.
        var (top, bottom, left, right, rowCounts, colCounts, noise) = DetectEdges(frame);

        // A frame with no detectable content ends every open run at this frame instead of leaving
        // it to persist.
        if (top is null)
        {
            CloseAllOpenRuns(posMs, frameIndex, timecode);
            return new BlankingFrameOutcome(Violating: false,
                                            WorstDeviationPx: 0,
                                            ShotCutSplit: false);
        }

        // Noisy edges make this frame unusable as evidence, so open runs close here rather than
        // being extended by unreliable readings.
        if (noise is { Count: > 0 })
        {
            _noise.Noise(frameIndex, posMs, timecode, noise);
            CloseAllOpenRuns(posMs, frameIndex, timecode);
            return new BlankingFrameOutcome(Violating: false, WorstDeviationPx: 0,
                ShotCutSplit: false);
        }

        return ApplyDetectedEdges(top, bottom, left, right, rowCounts, colCounts, frameIndex, posMs, timecode);
    }

    /// <summary>
    /// YUV path: edge detection at the stored resolution on the luma plane,
    /// with the coarse edges cleaned of colour specks and chroma smear and then
    /// refined to the half crossing before they are judged.
    /// </summary>
    public BlankingFrameOutcome CheckYuvFrame(YuvFrame yuv, int frameIndex,
                                              long posMs, string timecode,
                                              bool isSceneCut = false)
    {
        if (!_enabledTop && !_enabledBottom && !_enabledLeft && !_enabledRight)
            return new BlankingFrameOutcome(false, 0, false);

        if (isSceneCut)
        {
            CloseAllOpenRuns(posMs, frameIndex, timecode);
            _noise.Cut();
        }

        _noise.Frame();
        if (_bars.Active)
        {
            var y = yuv;
            _bars.Observe(frameIndex, posMs, timecode, yuv.Width, yuv.Height,
                (x, yy) => BlankingEdgeRefiner.YuvLumaColour(y, x, yy, _blackLuma, 16));
        }

        var counts = BlankingSnap.BuildCountsFromYuv(
            yuv, _blackLuma, 16, BlankingSnap.BlankingColorMatrix.Bt709);

        // Null counts are treated like a frame with no picture; all runs close.
        if (counts is null)
        {
            CloseAllOpenRuns(posMs, frameIndex, timecode);
            return new BlankingFrameOutcome(false, 0, false);
        }

        // Must stay equal to the row and column thresholds in the RGB DetectEdges so both paths
        // find the same coarse edges.
        const int Thr = 8;
        var (top, bottom, left, right) = BlankingSnap.DetectEdges(counts, Thr);
        if (top is null)
        {
            CloseAllOpenRuns(posMs, frameIndex, timecode);
            return new BlankingFrameOutcome(false, 0, false);
        }

        // Skip isolated colour specks at the coarse edges, judged against the
        // declared bar lines.
        const int minCrowd = 8;
        (top, bottom, left, right) = BlankingEdgeRefiner.SkipColourSpecks(
            yuv, counts, top, bottom, left, right,
            DeclaredBarLines(),
            _blackLuma, 16, minCrowd);

        // Pull back edges that read past the true boundary because of chroma smear.
        (top, bottom, left, right) = BlankingEdgeRefiner.ExcludeChromaSmear(
            yuv, counts, top, bottom, left, right, _blackLuma, 8);

        var (refinedTop, refinedBottom, refinedLeft, refinedRight) =
            BlankingEdgeRefiner.ToHalfCrossing(yuv, counts, top, bottom, left, right);

        // Deviation evidence is the refined edge. A frame whose edges read as
        // noise is recorded as noise, and open runs are closed.
        var noiseReadings = BlankingEdgeNoise.Measure(yuv, refinedTop, refinedBottom,
            refinedLeft, refinedRight, _blackLuma, 16);
        if (_logBlanking) LogNoise(noiseReadings, frameIndex, timecode);
        var noiseEdges = BlankingEdgeNoise.NoiseEdges(
            noiseReadings,
            _enabledTop, _enabledBottom, _enabledLeft, _enabledRight);
        // Noise is checked only on enabled edges; a noisy frame is recorded, closes all runs and
        // is not tallied into the matte histograms.
        if (noiseEdges.Count > 0)
        {
            _noise.Noise(frameIndex, posMs, timecode, noiseEdges);
            CloseAllOpenRuns(posMs, frameIndex, timecode);
            return new BlankingFrameOutcome(false, 0, false);
        }
        if (_logBlanking) LogInwardRawBand(yuv, refinedTop, refinedBottom, refinedLeft, refinedRight, frameIndex, timecode);
        return ApplyDetectedEdges(refinedTop, refinedBottom, refinedLeft, refinedRight,
            counts.RowCounts, counts.ColCounts, frameIndex, posMs, timecode);
    }

    /// <summary>
    /// Logs luma statistics of the band between the reference and an inward
    /// detected edge, for edges where the reference expects a matte.
    /// </summary>
    private void LogInwardRawBand(YuvFrame yuv, int? top, int? bottom, int? left, int? right,
        int frameIndex, string timecode)
    {
        if (yuv == null || yuv.IsRgbNative || yuv.YPlane.Length == 0) return;

        Trace("Top", top ?? 0, _effTop, true, false, MatteExpectedOnEdge(_effTop, true, _videoH));
        Trace("Bottom", bottom ?? (_videoH - 1), _effBottom, false, false, MatteExpectedOnEdge(_effBottom, false, _videoH));
        Trace("Left", left ?? 0, _effLeft, true, true, MatteExpectedOnEdge(_effLeft, true, _videoW));
        Trace("Right", right ?? (_videoW - 1), _effRight, false, true, MatteExpectedOnEdge(_effRight, false, _videoW));

        void Trace(string edge, int detected, int reference, bool fromStart, bool vertical, bool referenced)
        {
            if (!referenced) return;
            // Only inward bands between the reference and the detected edge are sampled. Example:
            // top reference 40 and detection 50 with tolerance 2 gives rows 40..49.
            bool inward = fromStart ? detected > reference : detected < reference;
            if (!inward || Math.Abs(detected - reference) <= _tolerancePx) return;

            int lo = fromStart ? reference : detected + 1;
            int hi = fromStart ? detected - 1 : reference;
            if (hi < lo) return;

            int bytesPerSample = Math.Max(1, yuv.BytesPerSample);
            // Samples wider than 8 bits are read little-endian and shifted down to the 8-bit
            // scale, so they compare against _blackLuma.
            int shift = yuv.BitDepth > 8 ? yuv.BitDepth - 8 : 0;
            long sum = 0, sumSq = 0, count = 0, above = 0;
            int max = 0;
            int width = yuv.Width;
            int height = yuv.Height;
            int stride = yuv.YStride;
            byte[] plane = yuv.YPlane;
            int y0 = vertical ? 0 : lo;
            int y1 = vertical ? height - 1 : hi;
            int x0 = vertical ? lo : 0;
            int x1 = vertical ? hi : width - 1;
            for (int yy = y0; yy <= y1; yy++)
            {
                for (int xx = x0; xx <= x1; xx++)
                {
                    long off = (long)yy * stride + (long)xx * bytesPerSample;
                    // Offsets outside the plane are skipped rather than read, so a stride or size
                    // mismatch only shrinks the sample.
                    if (off < 0 || off + bytesPerSample > plane.Length) continue;
                    int v = bytesPerSample == 1
                        ? plane[off]
                        : (plane[off] | (plane[off + 1] << 8)) >> shift;
                    sum += v;
                    sumSq += (long)v * v;
                    count++;
                    if (v > max) max = v;
                    if (v > _blackLuma) above++;
                }
            }
            if (count == 0) return;

            double mean = (double)sum / count;
            // The variance is computed as E[v²] - mean² and can dip below zero by rounding, hence
            // the guard before the square root.
            double variance = (double)sumSq / count - mean * mean;
            double std = variance > 0 ? Math.Sqrt(variance) : 0;
            Console.WriteLine(
                $"[BlankingChecker.rawband] f={frameIndex} tc={timecode} edge={edge} " +
                $"det={detected} ref={reference} bandW={hi - lo + 1} " +
                $"yMean={mean:F2} yMax={max} yStd={std:F2} above{_blackLuma}={above}/{count}");
        }
    }

    private BlankingFrameOutcome ApplyDetectedEdges(int? detectedTop, int? detectedBottom, int? detectedLeft, int? detectedRight,
        int[] rowCounts, int[] colCounts,
        int frameIndex, long posMs, string timecode)
    {
        bool blankingSeen = false;
        int observedTolerancePx = 0;
        // The first frame to reach here is recorded once; advisories at flush anchor their span on
        // it and are skipped if no frame ever arrived.
        if (_firstSeenMs < 0)
        {
            _firstSeenMs = posMs;
            _firstSeenFrameIndex = frameIndex;
            _firstSeenTimecode = timecode;
        }
        // Near-black transition guard: an active region collapsed below the
        // configured fraction of the expected active area on either axis is a
        // blackout fade, not real blanking. Record nothing and close any open run.
        if (_nearBlackGuardEnabled)
        {
            // A null edge stands for no bar, so the frame boundary is used in its place: 0 on
            // start edges and dim-1 on end edges.
            int top0 = detectedTop ?? 0;
            int bottom0 = detectedBottom ?? _videoH - 1;
            int left0 = detectedLeft ?? 0;
            int right0 = detectedRight ?? _videoW - 1;
            int activeH = bottom0 - top0 + 1;
            int activeW = right0 - left0 + 1;
            // The expected active area is what the declared bars leave open.
            double expectedFracW = (double)Math.Max(1, _videoW - _refLeft - _refRight) / _videoW;
            double expectedFracH = (double)Math.Max(1, _videoH - _refTop - _refBottom) / _videoH;
            if (IsNearBlackCollapse(top0, bottom0, left0, right0,
                    _videoW, _videoH, _nearBlackMinActiveFrac, expectedFracW, expectedFracH))
            {
                _calNearBlack++;
                if (_logBlanking)
                {
                    Console.WriteLine(
                        $"[BlankingChecker.nearblack] f={frameIndex} tc={timecode} " +
                        $"activeH={activeH}/{_videoH} activeW={activeW}/{_videoW} " +
                        $"-> near-black, blanking suppressed");
                }
                // A near-black frame closes runs but is never tallied into the matte histograms,
                // so fades do not drag the established matte inward.
                CloseAllOpenRuns(posMs, frameIndex, timecode);
                return new BlankingFrameOutcome(
                    Violating: false,
                    WorstDeviationPx: 0,
                    ShotCutSplit: false);
            }
        }

        // Tally this frame’s edge positions into the window-wide histograms
        // that establish the edge’s resting (matte) position.
        if (_programMatteEnabled)
        {
            int ht = detectedTop ?? 0;
            // The unsigned compare rejects both negative positions and positions beyond the array
            // in one test.
            if ((uint)ht < (uint)_histTop.Length) _histTop[ht]++;
            int hb = detectedBottom ?? (_videoH - 1);
            if ((uint)hb < (uint)_histBottom.Length) _histBottom[hb]++;
            int hl = detectedLeft ?? 0;
            if ((uint)hl < (uint)_histLeft.Length) _histLeft[hl]++;
            int hr = detectedRight ?? (_videoW - 1);
            if ((uint)hr < (uint)_histRight.Length) _histRight[hr]++;
        }

        // Constant-framing evidence: add this frame’s active-area box only when the
        // rows between the edges are sufficiently covered and every edge looks like a bar.
        if (_framing != null)
        {
            int topP = detectedTop ?? 0;
            int botP = detectedBottom ?? (_videoH - 1);
            int leftP = detectedLeft ?? 0;
            int rightP = detectedRight ?? (_videoW - 1);
            bool framingRowCoverageOk = true;
            // Row coverage is tested only when the counts span the edges; otherwise it counts as
            // met and only the bar-shape checks decide.
            if (rowCounts != null && topP >= 0 && botP > topP && botP < rowCounts.Length)
            {
                long rowSum = 0;
                for (int row = topP; row <= botP; row++) rowSum += rowCounts[row];
                // Black pixels between the edges must reach the near-black fraction of the box's
                // full width. Example: 800 rows at width 1920 with 0.5 requires 768,000 counted
                // pixels.
                framingRowCoverageOk = rowSum >= _nearBlackMinActiveFrac * (botP - topP + 1) * _videoW;
            }
            if (framingRowCoverageOk && EdgeLooksLikeBar(rowCounts, topP, true, _videoH) && EdgeLooksLikeBar(rowCounts, botP, false, _videoH) && EdgeLooksLikeBar(colCounts, leftP, true, _videoW) && EdgeLooksLikeBar(colCounts, rightP, false, _videoW))
                _framing.Add(frameIndex, posMs, topP, botP, leftP, rightP);
        }

        if (_enabledTop)
        {
            // Dev is recorded for the frame's observed tolerance whether or not the gates below
            // judge the edge deviant.
            int dev = Math.Abs((detectedTop ?? 0) - _effTop);
            if (_logBlanking) LogEdgeShape("Top", detectedTop ?? 0, _effTop, rowCounts, true, frameIndex, timecode);
            observedTolerancePx = Math.Max(observedTolerancePx, dev);
            blankingSeen |= UpdateEdge(
                _topState, "Top",
                EdgeDeviant(detectedTop ?? 0, _effTop, rowCounts, true, _videoH),
                dev, detectedTop ?? 0, _effTop,
                OutwardBandMaxFor(detectedTop ?? 0, _effTop, rowCounts, true),
                    frameIndex, posMs, timecode);
        }
        if (_enabledBottom)
        {
            int dev = Math.Abs((detectedBottom ?? (_videoH - 1)) - _effBottom);
            if (_logBlanking) LogEdgeShape("Bottom", detectedBottom ?? (_videoH - 1), _effBottom, rowCounts, false, frameIndex, timecode);
            observedTolerancePx = Math.Max(observedTolerancePx, dev);
            blankingSeen |= UpdateEdge(
                _bottomState, "Bottom",
                EdgeDeviant(detectedBottom ?? (_videoH - 1), _effBottom, rowCounts, false, _videoH),
                dev, detectedBottom ?? (_videoH - 1), _effBottom,
                OutwardBandMaxFor(detectedBottom ?? (_videoH - 1), _effBottom, rowCounts, false),
                    frameIndex, posMs, timecode);
        }
        if (_enabledLeft)
        {
            int dev = Math.Abs((detectedLeft ?? 0) - _effLeft);
            if (_logBlanking) LogEdgeShape("Left", detectedLeft ?? 0, _effLeft, colCounts, true, frameIndex, timecode);
            observedTolerancePx = Math.Max(observedTolerancePx, dev);
            blankingSeen |= UpdateEdge(
                _leftState, "Left",
                EdgeDeviant(detectedLeft ?? 0, _effLeft, colCounts, true, _videoW),
                dev, detectedLeft ?? 0, _effLeft,
                OutwardBandMaxFor(detectedLeft ?? 0, _effLeft, colCounts, true),
                    frameIndex, posMs, timecode);
        }
        if (_enabledRight)
        {
            int dev = Math.Abs((detectedRight ?? (_videoW - 1)) - _effRight);
            if (_logBlanking) LogEdgeShape("Right", detectedRight ?? (_videoW - 1), _effRight, colCounts, false, frameIndex, timecode);
            observedTolerancePx = Math.Max(observedTolerancePx, dev);
            blankingSeen |= UpdateEdge(
                _rightState, "Right",
                EdgeDeviant(detectedRight ?? (_videoW - 1), _effRight, colCounts, false, _videoW),
                dev, detectedRight ?? (_videoW - 1), _effRight,
                OutwardBandMaxFor(detectedRight ?? (_videoW - 1), _effRight, colCounts, false),
                    frameIndex, posMs, timecode);
        }

        // The third field reports only a shot-cut split on some edge; runs closed by a return to
        // tolerance leave it false.
        return new BlankingFrameOutcome(
            Violating: _topState.InRun || _bottomState.InRun || _leftState.InRun || _rightState.InRun,
            WorstDeviationPx: observedTolerancePx,
            ShotCutSplit: blankingSeen);
    }

    /// <summary>
    /// Close out and emit every still-open per-edge run. Called once at
    /// the end of the actor’s track.
    /// <para>
    /// When program-matte detection is on, runs on edges where the reference
    /// declares no matte are dropped when they stay consistent with the matte
    /// position established from the whole window, and advisories are added
    /// where the established matte disagrees with the reference or where a
    /// bar appears on an edge the reference leaves free.
    /// </para>
    /// </summary>
    public void FlushFinalRun(long endMs, int endFrameIndex, string endTimecode)
    {
        // Bars and noise are flushed first and runs closed next, so every run is in _completed
        // before the program-matte filter reads it.
        _bars.Flush();
        _noise.Flush();
        CloseAllOpenRuns(endMs, endFrameIndex, endTimecode);

        // With no completed runs the advisories are skipped as well, even when the measured matte
        // disagrees with the reference.
        if (_programMatteEnabled && _completed.Count > 0)
        {
            // Where the reference SAYS the matte is, per edge.
            bool refTopEdge = MatteExpectedOnEdge(_effTop, true, _videoH);
            bool refBottomEdge = MatteExpectedOnEdge(_effBottom, false, _videoH);
            bool refLeftEdge = MatteExpectedOnEdge(_effLeft, true, _videoW);
            bool refRightEdge = MatteExpectedOnEdge(_effRight, false, _videoW);

            // Where the matte actually sits, per edge, read from the histograms
            // at a percentile depth counted from the frame edge.
            var (mt, hasT) = EstablishMatteEdge(_histTop, true, _videoH, ProgMattePercentile, ProgMatteMinBarPx);
            var (mb, hasB) = EstablishMatteEdge(_histBottom, false, _videoH, ProgMattePercentile, ProgMatteMinBarPx);
            var (ml, hasL) = EstablishMatteEdge(_histLeft, true, _videoW, ProgMattePercentile, ProgMatteMinBarPx);
            var (mr, hasR) = EstablishMatteEdge(_histRight, false, _videoW, ProgMattePercentile, ProgMatteMinBarPx);

            int before = _completed.Count;
            // Drop runs on edges without a declared matte that stay consistent
            // with the established matte position.
            _completed.RemoveAll(r => r.Edge switch
            {
                "Top" => !refTopEdge && RunConsistent(r, hasT, mt, fromStart: true, edgeDim: _videoH),
                "Bottom" => !refBottomEdge && RunConsistent(r, hasB, mb, fromStart: false, edgeDim: _videoH),
                "Left" => !refLeftEdge && RunConsistent(r, hasL, ml, fromStart: true, edgeDim: _videoW),
                "Right" => !refRightEdge && RunConsistent(r, hasR, mr, fromStart: false, edgeDim: _videoW),
                _ => false
            });
            Console.WriteLine(
                $"[BlankingChecker.matte] established T={mt}/{hasT} B={mb}/{hasB} " +
                $"L={ml}/{hasL} R={mr}/{hasR} refEdge(T/B/L/R)={refTopEdge}/{refBottomEdge}/{refLeftEdge}/{refRightEdge} " +
                $"=> runs {before} -> {_completed.Count}");

            AdviseReferenceMismatch("Top", refTopEdge, hasT, mt, _effTop);
            AdviseReferenceMismatch("Bottom", refBottomEdge, hasB, mb, _effBottom);
            AdviseReferenceMismatch("Left", refLeftEdge, hasL, ml, _effLeft);
            AdviseReferenceMismatch("Right", refRightEdge, hasR, mr, _effRight);
            AdviseUnexpectedBar("Top", refTopEdge, hasT, mt, fromStart: true, edgeDim: _videoH);
            AdviseUnexpectedBar("Bottom", refBottomEdge, hasB, mb, fromStart: false, edgeDim: _videoH);
            AdviseUnexpectedBar("Left", refLeftEdge, hasL, ml, fromStart: true, edgeDim: _videoW);
            AdviseUnexpectedBar("Right", refRightEdge, hasR, mr, fromStart: false, edgeDim: _videoW);
        }

        // Advisory: the reference declares a matte on this edge and the signal
        // established one, but at a position further than the tolerance from
        // the reference. Reported as info, never as blanking.
        void AdviseReferenceMismatch(string edge, bool referenced, bool hasMatte, int measured, int reference)
        {
            if (!referenced || !hasMatte) return;
            int dev = Math.Abs(measured - reference);
            if (dev <= _tolerancePx) return;
            // Without any recorded frame there is no span to anchor the advisory, so none is
            // emitted.
            if (_firstSeenMs < 0) return;
            // Advisories are given a span of one sampled frame, rounded up to whole milliseconds.
            // Example: 25 fps gives 40 ms.
            long frameMs = (long)Math.Ceiling(1000.0 / _sampleFps);
            _completed.Add(new BlankingRunReport(
                Edge: edge,
                StartFrameIndex: _firstSeenFrameIndex,
                EndFrameIndex: _firstSeenFrameIndex + 1,
                StartMs: _firstSeenMs,
                EndMs: _firstSeenMs + frameMs,
                StartTimecode: _firstSeenTimecode,
                EndTimecode: _firstSeenTimecode,
                DetectedAtStart: measured,
                PeakDeviationPx: dev,
                ReferencePx: reference,
                Severity: QcSeverity.Info,
                TolerancePx: _tolerancePx,
                MinDetected: measured,
                MaxDetected: measured,
                IsFringe: false,
                IsReferenceAdvisory: true,
                OccurrenceCount: 1,
                AggregateDeviantMs: 0,
                IsTransientRecession: false,
                IsUnexpectedBar: false));
            Console.WriteLine(
                $"[BlankingChecker.advisory] edge={edge} measured={measured} " +
                $"ref={reference} diff={dev}px (> tol {_tolerancePx}px) -> measured-vs-reference advisory emitted");
        }

        // The reference-free dual of AdviseReferenceMismatch: when the signal
        // establishes a steady bar on an edge whose reference declares none,
        // report the bar's extent from the frame edge at the configured severity.
        void AdviseUnexpectedBar(string edge, bool referenced, bool hasMatte, int measured, bool fromStart, int edgeDim)
        {
            if (!_flagUnexpectedBars) return;
            if (referenced || !hasMatte) return;
            // Bar extent is counted from the frame edge. Example: a bottom matte at 1059 in 1080
            // rows gives a 20 px bar.
            int barExtent = fromStart ? measured : (edgeDim - 1 - measured);
            if (barExtent <= _tolerancePx) return;
            if (_firstSeenMs < 0) return;
            long frameMs = (long)Math.Ceiling(1000.0 / _sampleFps);
            var trueBar = fromStart ? 0 : (edgeDim - 1);
            _completed.Add(new BlankingRunReport(
                Edge: edge,
                StartFrameIndex: _firstSeenFrameIndex,
                EndFrameIndex: _firstSeenFrameIndex + 1,
                StartMs: _firstSeenMs,
                EndMs: _firstSeenMs + frameMs,
                StartTimecode: _firstSeenTimecode,
                EndTimecode: _firstSeenTimecode,
                DetectedAtStart: measured,
                PeakDeviationPx: barExtent,
                ReferencePx: trueBar,
                Severity: _unexpectedBarSeverity,
                TolerancePx: _tolerancePx,
                MinDetected: measured,
                MaxDetected: measured,
                IsFringe: false,
                IsReferenceAdvisory: false,
                OccurrenceCount: 1,
                AggregateDeviantMs: 0,
                IsTransientRecession: false,
                IsUnexpectedBar: true));
            Console.WriteLine(
                $"[BlankingChecker.unexpected] edge={edge} measuredBar={barExtent}px (matte at {measured}, " +
                $"ref boundary {trueBar}, tol {_tolerancePx}px) -> unexpected-bar finding emitted");
        }

        if (_logBlanking)
        {
            string edgeBreakdown = string.Join(" ", _calByEdge.Select(kv => $"{kv.Key}={kv.Value}"));
            Console.WriteLine(
                $"[BlankingChecker.summary] frame={_videoW}x{_videoH} " +
                $"ref(T/B/L/R)={_effTop}/{_effBottom}/{_effLeft}/{_effRight} " +
                $"tolPx={_tolerancePx} errTolPx={_errorTolerancePx} blackLuma={_blackLuma} " +
                $"edges(T/B/L/R)={_enabledTop}/{_enabledBottom}/{_enabledLeft}/{_enabledRight} " +
                $"shapeGate={_shapeGateEnabled}(bandMax<={_shapeBandMaxCount},step>={_shapeMinEdgeStep}) " +
                $"nearBlackGuard={_nearBlackGuardEnabled}(minActiveFrac={_nearBlackMinActiveFrac:F2})");
            Console.WriteLine(
                $"[BlankingChecker.summary] nearBlackSuppressed={_calNearBlack} " +
                $"deviantEdgeHits inward={_calInwardDev} outward={_calOutwardDev} " +
                $"byEdge[{edgeBreakdown}]");
            Console.WriteLine(
                $"[BlankingChecker.summary] bandMax[0]={_calBandMax[0]} [1-2]={_calBandMax[1]} " +
                $"[3-4]={_calBandMax[2]} [5-7]={_calBandMax[3]} [8+]={_calBandMax[4]} | " +
                $"edgeStep[0-4]={_calEdgeStep[0]} [5-9]={_calEdgeStep[1]} " +
                $"[10-19]={_calEdgeStep[2]} [20+]={_calEdgeStep[3]}");
        }
    }

    /// <summary>
    /// Snapshot of the accumulated program-derived matte histograms (per-edge
    /// edge-position tallies). Returns null when program-matte is disabled.
    /// Caller transfers ownership.
    /// </summary>
    public BlankingProgramHistograms? ProgramHistograms()
    {
        if (!_programMatteEnabled) return null;
        return new BlankingProgramHistograms(_videoW, _videoH,
            (int[])_histTop.Clone(), (int[])_histBottom.Clone(),
            (int[])_histLeft.Clone(), (int[])_histRight.Clone());
    }

    /// <summary>
    /// Declared bar-edge lines in storage coordinates, per enabled edge with a
    /// non-zero reference; null where the edge declares no bar.
    /// </summary>
    private (int? top, int? bottom, int? left, int? right) DeclaredBarLines()
    {
        int? top = _enabledTop && _refTop > 0 ? _refTop : null;
        int? bottom = _enabledBottom && _refBottom > 0 ? (_videoH - 1 - _refBottom) : null;
        int? left = _enabledLeft && _refLeft > 0 ? _refLeft : null;
        int? right = _enabledRight && _refRight > 0 ? (_videoW - 1 - _refRight) : null;
        return (top, bottom, left, right);
    }



    /// <summary>
    /// Returns the newly confirmed bar-stretch episodes.
    /// </summary>
    public IReadOnlyList<BarStretch> DrainBarStretches() => _bars.Drain();

    /// <summary>
    /// Returns the newly completed edge-noise episodes.
    /// </summary>
    public IReadOnlyList<NoiseStretch> DrainNoiseStretches() => _noise.Drain();

    private static void LogNoise(
        (EdgeNoiseReading? Top, EdgeNoiseReading? Bottom, EdgeNoiseReading? Left, EdgeNoiseReading? Right) r,
        int frameIndex, string timecode)
    {
        void One(string edge, EdgeNoiseReading? x)
        {
            if (x.HasValue) Console.WriteLine(
                $"[BlankingChecker.noise] f={frameIndex} tc={timecode} " + BlankingEdgeNoise.Trace(edge, x.Value));
        }
        One("Top", r.Top);
        One("Bottom", r.Bottom);
        One("Left", r.Left);
        One("Right", r.Right);
    }

    /// <summary>
    /// Returns and clears the per-run blanking report list.
    /// </summary>
    public IReadOnlyList<BlankingRunReport> DrainRuns()
    {
        // The list is copied before clearing so the returned list does not change when the checker
        // records more runs.
        var copy = _completed.ToArray();
        _completed.Clear();
        return copy;
    }

    /// <summary>
    /// The edge order used when composing a combined edge label (an episode that
    /// crosses more than one edge is named as e.g. <c>Top+Bottom</c>).
    /// </summary>
    private static readonly string[] EdgeOrder = { "Top", "Bottom", "Left", "Right" };

    /// <summary>
    /// Coalesces the runs into episodes: concurrent runs on different edges are
    /// folded into one report per episode, all unexpected-bar reports are folded
    /// into one, and reference advisories pass through unchanged. A folded report
    /// keeps each edge's first detected position in <see cref="BlankingRunReport.EdgeDetections"/>
    /// and its member runs in <c>Parts</c>.
    /// </summary>
    public static IReadOnlyList<BlankingRunReport> CoalesceRuns(
        IReadOnlyList<BlankingRunReport> runs)
    {
        // Zero or one run is returned as is, so a lone advisory or unexpected bar keeps its
        // fields.
        if (runs == null || runs.Count <= 1) return runs ?? Array.Empty<BlankingRunReport>();

        var passthrough = new List<BlankingRunReport>();
        var bars = new List<BlankingRunReport>();
        var all = new List<BlankingRunReport>();
        foreach (var r in runs)
        {
            if (r.IsReferenceAdvisory) passthrough.Add(r);
            else if (r.IsUnexpectedBar) bars.Add(r);
            else all.Add(r);
        }

        // Union-find over the remaining runs: concurrent runs share a group.
        int n = all.Count;
        // Find uses path halving. Unions are formed over all pairs, so concurrency links
        // transitively: A~B and B~C group A, B and C even when A and C do not overlap.
        int Find(int[] parent, int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        int[] parent = new int[n];
        for (int i = 0; i < n; i++) parent[i] = i;
        for (int j = 0; j < n; j++)
            for (int i = 0; i < j; i++)
                if (Concurrent(all[i], all[j])) parent[Find(parent, j)] = Find(parent, i);

        var groups = new List<List<BlankingRunReport>>();
        var byRoot = new Dictionary<int, List<BlankingRunReport>>();
        for (int i = 0; i < n; i++)
        {
            int r = Find(parent, i);
            // Groups are kept in first-member order so output order follows the input, not
            // dictionary order.
            if (!byRoot.TryGetValue(r, out var g)) { g = new List<BlankingRunReport>(); byRoot[r] = g; groups.Add(g); }
            g.Add(all[i]);
        }

        var folded = new List<BlankingRunReport>(groups.Count + passthrough.Count + 1);
        // Merged groups report zero Min/MaxDetected; per-edge detail lives in EdgeDetections and
        // Parts.
        foreach (var g in groups) folded.Add(g.Count == 1 ? g[0] : MergeGroup(g)); // singleton passes through UNTOUCHED
        var folded_bar = MergeUnexpectedBars(bars);
        if (folded_bar != null) folded.Add(folded_bar);
        folded.AddRange(passthrough);          // advisories carry no edge crossing
        return folded;
    }

    /// <summary>
    /// Combined edge label of the members, in <see cref="EdgeOrder"/>.
    /// </summary>
    private static string EdgeLabel(IEnumerable<BlankingRunReport> members)
    {
        var present = new HashSet<string>(
            members.SelectMany(r => r.Edge.Split('+')), StringComparer.Ordinal);
        // Edges are split on '+' so already-combined labels fold back into the canonical order
        // without repeats.
        var label = string.Join("+", EdgeOrder.Where(present.Contains));
        return label.Length > 0 ? label : members.First().Edge;
    }

    private static BlankingRunReport MergeGroup(List<BlankingRunReport> bucket)
    {
        // First and last are chosen separately, so the merged span runs from the earliest start to
        // the latest end even when these come from different runs.
        var first = bucket.OrderBy(r => r.StartFrameIndex).ThenBy(r => r.StartMs).First();
        var last = bucket.OrderBy(r => r.EndFrameIndex).ThenBy(r => r.EndMs).Last();
        // Taking the maximum relies on QcSeverity values rising with severity.
        var worst = bucket.Aggregate(bucket[0].Severity, (w, r) => r.Severity > w ? r.Severity : w);
        // One detected extent per contributing edge (first detection of that edge).
        var labelEdgeDetections = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in bucket.OrderBy(r => r.StartFrameIndex))
            if (!labelEdgeDetections.ContainsKey(r.Edge)) labelEdgeDetections[r.Edge] = r.DetectedAtStart;
        return new BlankingRunReport(
            Edge: EdgeLabel(bucket),
            StartFrameIndex: first.StartFrameIndex,
            EndFrameIndex: last.EndFrameIndex,
            StartMs: first.StartMs,
            EndMs: last.EndMs,
            StartTimecode: first.StartTimecode,
            EndTimecode: last.EndTimecode,
            DetectedAtStart: first.DetectedAtStart,
            PeakDeviationPx: bucket.Max(r => r.PeakDeviationPx),
            ReferencePx: first.ReferencePx,
            Severity: worst,
            TolerancePx: first.TolerancePx,
            MinDetected: 0,
            MaxDetected: 0,
            IsFringe: bucket.All(r => r.IsFringe),
            IsReferenceAdvisory: false,
            OccurrenceCount: 1,
            AggregateDeviantMs: 0,
            IsTransientRecession: bucket.All(r => r.IsTransientRecession),
            IsUnexpectedBar: false)
        {
            EdgeDetections = labelEdgeDetections,
            Parts = bucket.OrderBy(r => Array.IndexOf(EdgeOrder, r.Edge)).ThenBy(r => r.StartFrameIndex).ToList(),
        };
    }

    /// <summary>The fold of all unexpected-bar reports into one.</summary>
    internal static BlankingRunReport? MergeUnexpectedBars(IReadOnlyList<BlankingRunReport> bars)
    {
        if (bars.Count == 0) return null;
        if (bars.Count == 1) return bars[0];                // a single part passes through untouched
        var first = bars.OrderBy(r => r.StartFrameIndex).First();
        var edgeDetections = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in bars) if (!edgeDetections.ContainsKey(r.Edge)) edgeDetections[r.Edge] = r.DetectedAtStart;
        return first with
        {
            Edge = EdgeLabel(bars),
            PeakDeviationPx = bars.Max(r => r.PeakDeviationPx),
            Severity = bars.Aggregate(bars[0].Severity, (w, r) => r.Severity > w ? r.Severity : w),
            EdgeDetections = edgeDetections,
            Parts = bars.OrderBy(r => Array.IndexOf(EdgeOrder, r.Edge)).ToList(),
        };
    }

    /// <summary>
    /// Whether two runs on different edges belong to one episode: they share
    /// the same span exactly, or (neither being fringe or a transient
    /// recession) their frame spans overlap by at least
    /// <see cref="ConcurrentOverlapFraction"/> of the shorter span.
    /// </summary>
    internal static bool Concurrent(BlankingRunReport a, BlankingRunReport b)
    {
        if (string.Equals(a.Edge, b.Edge, StringComparison.Ordinal)) return false; // cross-edge only
        // Identical spans count as concurrent even for fringe or recession runs, which the overlap
        // test below would exclude.
        if (a.StartFrameIndex == b.StartFrameIndex && a.StartMs == b.StartMs && a.EndMs == b.EndMs)
        {
            return true;
        }
        if (a.IsFringe || b.IsFringe || a.IsTransientRecession || b.IsTransientRecession) return false;
        // Zero-length runs are widened to one frame so an instantaneous run can still overlap.
        int aStart = a.StartFrameIndex, aEnd = Math.Max(a.EndFrameIndex, a.StartFrameIndex + 1);
        int bStart = b.StartFrameIndex, bEnd = Math.Max(b.EndFrameIndex, b.StartFrameIndex + 1);
        int overlap = Math.Min(aEnd, bEnd) - Math.Max(aStart, bStart);
        if (overlap <= 0) return false;  // the two spans must actually overlap
        int shorter = Math.Min(aEnd - aStart, bEnd - bStart);
        // Example: spans 10..20 and 12..40 overlap by 8 frames, and 8 >= 0.8*10, so they are
        // concurrent.
        return overlap >= ConcurrentOverlapFraction * shorter;
    }

    /// <summary>
    /// Folds fringe runs sharing edge, reference, start position and peak
    /// deviation into one aggregate each, and transient-recession runs sharing
    /// edge and reference likewise. Singletons and all other runs pass through
    /// unchanged. The result is ordered by start time.
    /// </summary>
    public static IReadOnlyList<BlankingRunReport> AggregateFringeRuns(IReadOnlyList<BlankingRunReport> runs)
    {
        if (runs == null || runs.Count <= 1) return runs ?? Array.Empty<BlankingRunReport>();

        var result = new List<BlankingRunReport>(runs.Count);
        var fringeBuckets = new Dictionary<(string Edge, int ReferencePx, int DetectedAtStart, int PeakDeviationPx), List<BlankingRunReport>>();
        var recessionBuckets = new Dictionary<(string Edge, int ReferencePx), List<BlankingRunReport>>();
        foreach (var r in runs)
        {
            if (r.IsReferenceAdvisory || r.IsUnexpectedBar) { result.Add(r); continue; }
            // Recession runs are bucketed by edge and reference only, so recessions at different
            // depths fold together; fringe runs also need the same start position and peak.
            if (r.IsTransientRecession && !r.IsFringe)
            {
                var key = (r.Edge, r.ReferencePx);
                if (!recessionBuckets.TryGetValue(key, out var loss)) recessionBuckets[key] = loss = new List<BlankingRunReport>();
                loss.Add(r);
            }
            else if (!r.IsFringe)
            {
                result.Add(r);
            }
            else
            {
                var key = (r.Edge, r.ReferencePx, r.DetectedAtStart, r.PeakDeviationPx);
                if (!fringeBuckets.TryGetValue(key, out var list)) fringeBuckets[key] = list = new List<BlankingRunReport>();
                list.Add(r);
            }
        }

        foreach (var bucket in fringeBuckets.Values) result.Add(bucket.Count == 1 ? bucket[0] : FoldRun(bucket));
        foreach (var bucket in recessionBuckets.Values) result.Add(bucket.Count == 1 ? bucket[0] : FoldRun(bucket));
        result.Sort((a, b) => a.StartMs == b.StartMs
            ? a.StartFrameIndex.CompareTo(b.StartFrameIndex)
            : a.StartMs.CompareTo(b.StartMs));
        return result;
    }

    /// <summary>
    /// Fold one bucket into a single aggregate spanning its runs, at warning
    /// severity, with the summed occurrence count and deviant duration.
    /// </summary>
    private static BlankingRunReport FoldRun(List<BlankingRunReport> bucket)
    {
        var ordered = bucket.OrderBy(r => r.StartMs).ToList();
        var first = ordered[0];
        var last = ordered[ordered.Count - 1];
        // Summing per-run durations excludes the gaps between runs, unlike the folded span.
        long aggregateDeviantMs = ordered.Sum(r => Math.Max(0L, r.EndMs - r.StartMs));

        return first with
        {
            EndFrameIndex = last.EndFrameIndex,
            EndMs = last.EndMs,
            EndTimecode = last.EndTimecode,
            PeakDeviationPx = ordered.Max(r => r.PeakDeviationPx),
            MinDetected = ordered.Min(r => r.MinDetected),
            MaxDetected = ordered.Max(r => r.MaxDetected),
            Severity = QcSeverity.Warning,
            OccurrenceCount = ordered.Sum(r => Math.Max(1, r.OccurrenceCount)),
            AggregateDeviantMs = aggregateDeviantMs,
        };
    }

    private void LogEdgeShape(string edge, int detected, int reference, int[] counts, bool fromStart, int frameIndex, string timecode)
    {
        int dev = Math.Abs(detected - reference);
        if (dev <= _tolerancePx) return;

        bool inward = fromStart ? detected > reference : detected < reference;
        var shape = counts != null ? BlankingSnap.AnalyzeBar(counts, detected, fromStart)
                                    : new BlankingSnap.BlankingBarShape(0, 0, 0.0, 0);

        if (inward) _calInwardDev++; else _calOutwardDev++;
        _calByEdge[edge] = _calByEdge.TryGetValue(edge, out var n) ? n + 1 : 1;

        int bi = shape.BandMaxCount;
        _calBandMax[bi == 0 ? 0 : bi <= 2 ? 1 : bi <= 4 ? 2 : bi <= 7 ? 3 : 4]++;
        int ei = shape.EdgeStep;
        _calEdgeStep[ei <= 4 ? 0 : ei <= 9 ? 1 : ei <= 19 ? 2 : 3]++;

        Console.WriteLine(
            $"[BlankingChecker.shape] f={frameIndex} tc={timecode} edge={edge} " +
            $"det={detected} ref={reference} dev={dev} {(inward ? "INWARD" : "outward")} " +
            $"bandW={shape.BandWidth} bandMax={shape.BandMaxCount} bandMean={shape.BandMeanCount:F2} " +
            $"edgeStep={shape.EdgeStep}");
    }
    /// <summary>
    /// The program’s own matte position on one edge, read from the accumulated
    /// edge-position histogram at the <paramref name="percentile"/> depth counted
    /// from that edge. <c>hasMatte</c> is whether that position lies at least
    /// <paramref name="minBarPx"/> from the frame edge.
    /// </summary>
    internal static (int position, bool hasMatte) EstablishMatteEdge(
        int[]? posHistogram, bool fromStart, int dim, double percentile, int minBarPx)
    {
        // The position is read where the cumulative count, taken from the frame edge inward, first
        // reaches the percentile share. Example: with 1000 tallied frames and 0.05, want = 50, so
        // the result is the innermost position reached by the 50 frames closest to the edge.
        long total = 0;
        if (posHistogram == null)
            return (fromStart ? 0 : dim - 1, false);

        foreach (int c in posHistogram) total += c;
        if (total == 0)
            return (fromStart ? 0 : dim - 1, false);

        long want = (long)Math.Ceiling(Math.Clamp(percentile, 0.0, 1.0) * total);
        // A percentile of 0 would make want 0 and select position 0 even when its count is empty;
        // forcing at least 1 lands on the first populated bin.
        if (want < 1) want = 1;

        long cum = 0;
        if (fromStart)
        {
            for (int p = 0; p < posHistogram.Length; p++)
            {
                cum += posHistogram[p];
                if (cum >= want)
                    return (p, p >= minBarPx);
            }
            // These fallbacks only trigger if the histogram total and its bins disagree; they
            // report no matte.
            return (0, false);
        }
        for (int p = posHistogram.Length - 1; p >= 0; p--)
        {
            cum += posHistogram[p];
            if (cum >= want)
                return (p, p <= dim - 1 - minBarPx);
        }
        return (dim - 1, false);
    }

    /// <summary>
    /// Whether the reference (a pixel offset into the frame) claims a bar
    /// matte on a given edge: a non-zero reference on a start edge, or a
    /// reference that leaves a non-empty tail on an end edge.
    /// </summary>
    internal static bool MatteExpectedOnEdge(int reference, bool fromStart, int edgeDim)
    {
        // Effective references are edge positions, so an end edge declares a bar when its
        // reference sits below the last index. Example: for height 1080 with a bottom reference of
        // 0, _effBottom is 1079 and no matte is expected.
        return fromStart ? reference > 0 : reference < (edgeDim - 1);
    }

    /// <summary>
    /// Whether the detected edge deviates from the reference beyond tolerance,
    /// subject to the matte requirement and the bar-shape gate for inward
    /// deviations.
    /// </summary>
    private bool EdgeDeviant(
        int detected, int reference,
        int[] counts, bool fromStart, int edgeDim)
    {
        int dev = Math.Abs(detected - reference);
        // Deviation is symmetric. Only the matte requirement and the shape gate below tell inward
        // from outward.
        if (dev <= _tolerancePx) return false;

        bool inward = fromStart ? detected > reference
                                 : detected < reference;
        // When this is required, an inward reading on an edge with no declared bar is ignored
        // entirely; it neither opens nor extends a run.
        if (inward && _matteRequiredForInward &&
            !MatteExpectedOnEdge(reference, fromStart, edgeDim))
        {
            return false;
        }

        // Outward deviations, and frames with no counts, bypass the shape gate.
        if (!_shapeGateEnabled || counts == null) return true;
        if (!inward) return true;

        var shape = BlankingSnap.AnalyzeBar(counts, detected, fromStart);
        return BlankingSnap.InwardLooksLikeBar(shape,
            _shapeBandMaxCount, _shapeMinEdgeStep);
    }

    /// <summary>
    /// Largest band count beyond an outward-deviating edge, used for the fringe
    /// classification; 0 when fringe detection is off, the edge is within
    /// tolerance or the deviation is inward.
    /// </summary>
    private int OutwardBandMaxFor(int detected, int reference, int[] counts, bool fromStart)
    {
        // This result only feeds the fringe test in EmitRun, which needs _fringeMaxPx > 0, so it
        // is skipped when fringe detection is off.
        if (_fringeMaxPx <= 0) return 0;
        if (Math.Abs(detected - reference) <= _tolerancePx) return 0;
        bool inward = fromStart ? detected > reference : detected < reference;
        if (inward) return 0;
        // Without counts a large value is returned, above any sane band limit, so the run can
        // never qualify as fringe. Halving int.MaxValue leaves headroom.
        if (counts == null) return int.MaxValue / 2;
        return BlankingSnap.AnalyzeBar(counts, detected, fromStart).BandMaxCount;
    }

    /// <summary>
    /// Near-black transition guard, shared by the RGB (<see cref="CheckFrame"/>)
    /// and YUV (<see cref="CheckYuvFrame"/>) paths.
    /// <para>
    /// True when the detected active region is implausibly small on EITHER axis
    /// — below <paramref name="minActiveFrac"/> of the frame. That is the
    /// signature of a near-black fade in or out, not real blanking.
    /// </para>
    /// </summary>
    internal static bool IsNearBlackCollapse(int top, int bottom, int left, int right,
                                             int videoW, int videoH, double minActiveFrac)
        => IsNearBlackCollapse(top, bottom, left, right, videoW, videoH, minActiveFrac,
                               expectedFracW: 1.0, expectedFracH: 1.0);

    /// <summary>
    /// The expected fractions are clamped to at least 0.01 so a reference that declares bars
    /// covering the whole axis cannot make the threshold zero and switch the guard off. Example: on
    /// 1920x1080 with 140 px top and bottom bars, efh is 800/1080; with minActiveFrac 0.5 the
    /// active height must reach 0.5*800 = 400 rows.
    /// </summary>
    internal static bool IsNearBlackCollapse(int top, int bottom, int left, int right,
                                             int videoW, int videoH, double minActiveFrac,
                                             double expectedFracW, double expectedFracH)
    {
        int activeH = bottom - top + 1;
        int activeW = right - left + 1;
        double efw = Math.Clamp(expectedFracW, 0.01, 1.0);
        double efh = Math.Clamp(expectedFracH, 0.01, 1.0);
        // The active region is compared against the expected active extent,
        // not the whole frame.
        return activeH < minActiveFrac * efh * videoH || activeW < minActiveFrac * efw * videoW;
    }

    /// <summary>
    /// Advances one edge's run state with this frame's result. A run closes at
    /// the first in-tolerance frame; a jump larger than the shot-cut threshold
    /// splits it, in which case true is returned.
    /// </summary>
    private bool UpdateEdge(EdgeState st, string edge, bool isDeviant, int deviation,
        int detected, int reference, int outwardBandMax,
        int frameIndex, long posMs, string timecode)
    {
        st.LastSeenMs = posMs;
        st.LastSeenTimecode = timecode;
        if (!isDeviant)
        {
            // LastDetected is reset so a later run does not measure its jump from a position seen
            // before the run closed.
            st.LastDetected = -1;
            if (st.InRun) EmitRun(st, edge, posMs, frameIndex, timecode, reference);
            return false;
        }

        bool split = false;
        // A split needs a known previous position; LastDetected is -1 after any in-tolerance frame
        // or after CloseAllOpenRuns, so the first deviant frame after those never splits.
        if (st.InRun && _shotCutPx > 0 && st.LastDetected >= 0 &&
            Math.Abs(detected - st.LastDetected) > _shotCutPx)
        {
            // The old run ends at this frame and the code below immediately reopens it from this
            // frame's position, so both runs report the same boundary frame.
            EmitRun(st, edge, posMs, frameIndex, timecode, reference);
            split = true;
        }

        if (!st.InRun)
        {
            st.InRun = true;
            st.RunStartMs = posMs;
            st.RunStartFrameIndex = frameIndex;
            st.RunStartTimecode = timecode;
            st.PeakDeviationPx = deviation;
            st.DetectedAtStart = detected;
            st.MinDetected = detected;
            st.MaxDetected = detected;
            st.RunMaxBandBeyond = outwardBandMax;
        }
        else
        {
            st.PeakDeviationPx = Math.Max(st.PeakDeviationPx, deviation);
            if (detected < st.MinDetected) st.MinDetected = detected;
            if (detected > st.MaxDetected) st.MaxDetected = detected;
            if (outwardBandMax > st.RunMaxBandBeyond) st.RunMaxBandBeyond = outwardBandMax;
        }
        st.LastDetected = detected;
        return split;
    }

    /// <summary>
    /// Closes the edge's open run and records its report with its severity.
    /// </summary>
    private void EmitRun(EdgeState st, string edge, long endMs, int endFrameIndex, string endTimecode, int reference)
    {
        long durationMs = Math.Max(0L, endMs - st.RunStartMs);
        bool matteExpected = edge switch
        {
            "Top" => MatteExpectedOnEdge(_effTop, true, _videoH),
            "Bottom" => MatteExpectedOnEdge(_effBottom, false, _videoH),
            "Left" => MatteExpectedOnEdge(_effLeft, true, _videoW),
            "Right" => MatteExpectedOnEdge(_effRight, false, _videoW),
            _ => false
        };
        // A run is fringe only when the edge carries a declared matte, the peak deviation stays
        // within _fringeMaxPx, and the largest band count beyond the edge over the run stays
        // within the shape band limit. Setting _fringeMaxPx to 0 turns fringe classification off.
        bool isFringe = _fringeMaxPx > 0 && matteExpected &&
            st.PeakDeviationPx <= _fringeMaxPx && st.RunMaxBandBeyond <= _shapeBandMaxCount;
        bool fromStart = edge == "Top" || edge == "Left";
        // MinDetected and MaxDetected bound every deviant position in the run, so testing the
        // outer one proves the whole run lay inward. Example: for Top with reference 40, positions
        // 43..47 give MinDetected 43 >= 40.
        bool allInward = fromStart ? st.MinDetected >= reference : st.MaxDetected <= reference;
        // The run covers at least one frame even when it closes on its own start index, for
        // example at a scene cut that lands on the opening frame.
        int runFrames = Math.Max(1, endFrameIndex - st.RunStartFrameIndex);
        // Transient recession applies only with the shape gate off, only to runs that stayed on
        // the inward side of the reference for every frame, and only when they are shorter than
        // the persistence count. A persistence of 1 can never be undercut, so the check excludes
        // it.
        bool transientRecession = !isFringe && !_shapeGateEnabled && _inwardPersistenceFrames > 1 &&
            matteExpected && allInward && runFrames < _inwardPersistenceFrames;
        // The order of tests matters. Fringe and recession are always warnings. With the shape
        // gate on, every other run is an error whatever its length. Otherwise a run becomes an
        // error once it lasts _errorDurationMs or its peak exceeds the error tolerance.
        QcSeverity severity = isFringe || transientRecession ? QcSeverity.Warning
            : _shapeGateEnabled ? QcSeverity.Error
            : durationMs >= _errorDurationMs || st.PeakDeviationPx > _errorTolerancePx ? QcSeverity.Error
            : QcSeverity.Warning;

        _completed.Add(new BlankingRunReport(
            Edge: edge,
            StartFrameIndex: st.RunStartFrameIndex,
            EndFrameIndex: endFrameIndex,
            StartMs: st.RunStartMs,
            EndMs: endMs,
            StartTimecode: st.RunStartTimecode,
            EndTimecode: endTimecode,
            DetectedAtStart: st.DetectedAtStart,
            PeakDeviationPx: st.PeakDeviationPx,
            ReferencePx: reference,
            Severity: severity,
            TolerancePx: _tolerancePx,
            MinDetected: st.MinDetected,
            MaxDetected: st.MaxDetected,
            IsFringe: isFringe,
            IsReferenceAdvisory: false,
            OccurrenceCount: 1,
            AggregateDeviantMs: 0,
            IsTransientRecession: transientRecession,
            IsUnexpectedBar: false));
        // Min and max are not reset here because a new run always sets them from its first frame.
        st.InRun = false;
        st.PeakDeviationPx = 0;
        st.RunMaxBandBeyond = 0;
    }

    private void CloseAllOpenRuns(long endMs, int endFrameIndex, string endTimecode)
    {
        if (_topState.InRun) EmitRun(_topState, "Top", endMs, endFrameIndex, endTimecode, _effTop);
        if (_bottomState.InRun) EmitRun(_bottomState, "Bottom", endMs, endFrameIndex, endTimecode, _effBottom);
        if (_leftState.InRun) EmitRun(_leftState, "Left", endMs, endFrameIndex, endTimecode, _effLeft);
        if (_rightState.InRun) EmitRun(_rightState, "Right", endMs, endFrameIndex, endTimecode, _effRight);
        // The jump baseline is cleared even on edges with no open run, so the next deviant frame
        // starts a run without testing for a shot-cut split.
        _topState.LastDetected = _bottomState.LastDetected = _leftState.LastDetected = _rightState.LastDetected = -1;
    }

    /// <summary>
    /// RGB edge detection: per-row and per-column counts, coarse edges from the
    /// first/last line reaching the threshold, colour-speck skipping, half-crossing
    /// refinement and edge-noise measurement.
    /// </summary>
    private DetectedEdges DetectEdges(in RaldenixImage frame)
    {
        int width = frame.Width;
        int height = frame.Height;
        if (width <= 0 || height <= 0)
            return new DetectedEdges(null, null, null, null, null, null);

        // The counts are sized to this frame's own dimensions, not to the configured video size.
        var rowCounts = new int[height];
        var colCounts = new int[width];
        BlankingSnap.ScanRowsCols(in frame, _blackLuma, 16, rowCounts, colCounts);

        const int rowThr = 8;
        const int colThr = 8;
        // Once no row reaches the threshold, bottom, left and right cannot exist either, so
        // detection stops early and the caller closes all runs.
        int? top = FirstIndex(rowCounts, rowThr);
        if (top is null)
            return new DetectedEdges(null, null, null, null, null, null);
        int? bottom = LastIndex(rowCounts, rowThr);
        int? left = FirstIndex(colCounts, colThr);
        int? right = LastIndex(colCounts, colThr);

        // Specks are skipped before refining so that the half crossing is measured at the cleaned
        // edge and not at an isolated coloured pixel.
        var counts = new FrameCounts(width, height, rowCounts, colCounts);
        (top, bottom, left, right) = BlankingEdgeRefiner.SkipColourSpecks(
            frame, counts, top, bottom, left, right,
            DeclaredBarLines(), _blackLuma, 16, 8);
        (top, bottom, left, right) = BlankingEdgeRefiner.ToHalfCrossing(
            frame, counts, top, bottom, left, right);

        // The noise check is run on the refined edges, after speck skipping and half-crossing, so
        // that it judges the same positions that would be compared with the reference.
        var noise = BlankingEdgeNoise.NoiseEdges(
            BlankingEdgeNoise.Measure(frame, top, bottom, left, right, _blackLuma, 16),
            _enabledTop, _enabledBottom, _enabledLeft, _enabledRight);
        return new DetectedEdges(top, bottom, left, right, rowCounts, colCounts, noise);
    }

    /// <summary>
    /// Returns null when no line reaches minCount, which callers treat as a frame with no
    /// detectable picture.
    /// </summary>
    private static int? FirstIndex(int[] counts, int minCount)
    {
        for (int i = 0; i < counts.Length; i++)
            if (counts[i] >= minCount) return i;
        return null;
    }

    private static int? LastIndex(int[] counts, int minCount)
    {
        for (int i = counts.Length - 1; i >= 0; i--)
            if (counts[i] >= minCount) return i;
        return null;
    }

    /// <summary>
    /// Whether the detected edge has the shape of a bar; an edge at the frame
    /// boundary (no bar) always passes, missing counts never do.
    /// </summary>
    private bool EdgeLooksLikeBar(int[]? counts, int det, bool fromStart, int dim)
    {
        if (counts == null) return false;
        // The frame-boundary case passes because a missing bar cannot be judged on its shape.
        if (fromStart ? det <= 0 : det >= dim - 1) return true;
        return BlankingSnap.InwardLooksLikeBar(
            BlankingSnap.AnalyzeBar(counts, det, fromStart), _shapeBandMaxCount, _shapeMinEdgeStep);
    }

    /// <summary>
    /// Whether a run on an edge without a declared matte is explained away:
    /// with an established matte, when the run stays within tolerance of it;
    /// without one, always unless unexpected bars are flagged, in which case
    /// only a thick, steady, sustained bar is kept.
    /// </summary>
    private bool RunConsistent(BlankingRunReport r, bool hasMatte, int matte, bool fromStart, int edgeDim)
    {
        // With an established matte, the run is explained away when it never reaches more than the
        // tolerance past that matte toward the frame edge. Example: matte at top 60, tolerance 2;
        // a run whose MinDetected is 57 is kept.
        if (hasMatte)
            return !(fromStart ? r.MinDetected < matte - _tolerancePx : r.MaxDetected > matte + _tolerancePx);
        if (!_flagUnexpectedBars) return true;

        // Bar extent is the outermost reading and jitter is the spread of readings, both measured
        // from the frame edge. Example: Right on width 1920 with Min 1900 and Max 1905 gives a bar
        // of 14 and jitter of 5.
        int bar = fromStart ? r.MinDetected : edgeDim - 1 - r.MaxDetected;
        int jitter = (fromStart ? r.MaxDetected : edgeDim - 1 - r.MinDetected) - bar;
        int frames = r.EndFrameIndex - r.StartFrameIndex;
        bool thin = bar < _unexpectedBarMinPx;
        bool ragged = jitter > _unexpectedBarMaxJitterPx;
        bool brief = frames < _unexpectedBarMinFrames;
        bool kept = !thin && !ragged && !brief;
        Console.WriteLine(
            $"[BlankingChecker.recover] edge={r.Edge} bar={bar}px jitter={jitter} frames={frames} -> " +
            (kept ? "KEPT" : ("DROPPED " +
                (thin ? $"thin(<{_unexpectedBarMinPx}) " : "") +
                (ragged ? $"jitter(>{_unexpectedBarMaxJitterPx}) " : "") +
                (brief ? $"short(<{_unexpectedBarMinFrames}) " : "")).Trim()));
        // True means drop, so only a run that is thick, steady and long enough survives.
        return !kept;
    }

    private readonly record struct DetectedEdges(
        int? Top, int? Bottom, int? Left, int? Right,
        int[]? RowCounts, int[]? ColCounts,
        List<string>? Noise = null);
}
