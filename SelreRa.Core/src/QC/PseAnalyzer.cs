/*
 * Screens frames for photosensitive-epilepsy risk. Callers create it through `FromOptions`, which
 * returns null when PSE is off. `CheckFrame` (4-byte BGR pixels) or `CheckYuvFrame` converts each
 * sample to a normalised luma plus 8-bit RGB and passes it to `Measure`. `Measure` averages screen
 * luminance and saturated-red share per grid cell, feeds the flash detector, records a level
 * sample and change frame, runs stripe-pattern analysis and updates the event runs. The previous
 * mean, the pattern orientation, period and phase, and the detector history all carry across
 * calls, so frames must arrive in time order. `Finish` closes open runs and returns the series,
 * and `DrainEvents` hands over the events.
 */
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Photosensitive-epilepsy screening (ITU-R BT.1702): each frame is cut into a grid of cells,
/// each cell's screen luminance (cd/m²) and saturated-red share measured, and the cells fed
/// to a <see cref="PseFlashDetector"/>. Breaches and cautions become runs of PSE events; every
/// frame becomes a sample of the PSE level series, and the frames on which a screen change was
/// counted are kept so chunked runs can recompute extended flashing across seams. Row and column
/// luminance profiles are searched for a repeating stripe pattern, judged by a
/// <see cref="PsePatternDetector"/>.
/// Frames with a negative index only prime the flash history.
/// </summary>
public sealed class PseAnalyzer
{
    private readonly AnalysisOptions _o;
    private readonly PseTransfer _transfer;
    private readonly int _grid;
    private readonly double _peakNits;
    private readonly PseFlashDetector _detector;
    private readonly PsePatternDetector _patterns = new();
    private readonly BreachRuns _runs;
    private readonly List<LevelSample> _samples = new();
    private readonly List<int> _changeFrames = new();
    private double? _prevMean;
    private int _prevPeriod, _prevOrient = -1;
    private double _prevPhase;

    private PseAnalyzer(AnalysisOptions o, PseTransfer transfer, double fps)
    {
        _o = o;
        _transfer = transfer;
        // The grid is clamped to 1–64 per side; a value of 8 gives 64 cells.
        _grid = Math.Clamp(o.PseSpatialGridDim, 1, 64);
        // Peak is the screen luminance of a full-scale signal under the resolved transfer. The
        // 1e-6 floor keeps the relative levels computed in `Measure` from dividing by zero.
        _peakNits = Math.Max(1e-6, Bt1702Luminance.ScreenCdM2(1.0, transfer));
        _detector = new PseFlashDetector(_grid * _grid, o.PseSlidingWindowMs, o.PseFlashesPerSecondCap, o.PseSpatialMinFraction);
        _runs = new BreachRuns("pse", fps);
    }

    /// <summary>
    /// The transfer comes from the probe's colour transfer; a null probe passes null to
    /// `ResolveTransfer`.
    /// </summary>
    public static PseAnalyzer? FromOptions(AnalysisOptions o, MediaProbeResult? probe, double fps)
        => o.PseEnabled ? new PseAnalyzer(o, Bt1702Luminance.ResolveTransfer(probe?.ColorTransfer), fps) : null;

    /// <summary>Frame indices on which a screen change was counted.</summary>
    public IReadOnlyList<int> ChangeFrames => _changeFrames;

    public void CheckFrame(in RaldenixImage frame, int frameIndex, long posMs, string timecode)
    {
        if (frame.IsEmpty) return;
        var f = frame;
        Measure(frame.Width, frame.Height, (x, y) =>
        {
            var row = f.RowSpan(y);
            // Pixels are 4 bytes laid out B, G, R. Luma uses the BT.709 weights normalised to 0–1,
            // so pure white gives 1.0.
            int p = x * 4;
            int b = row[p], g = row[p + 1], r = row[p + 2];
            double v = (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;
            return (v, r, g, b);
        }, frameIndex, posMs);
    }

    public void CheckYuvFrame(YuvFrame yuv, int frameIndex, long posMs, string timecode)
    {
        if (yuv is null || yuv.Width <= 0 || yuv.Height <= 0) return;
        // Bytes per sample is at least 1 and bit depth at least 8, so malformed frame metadata
        // cannot zero the arithmetic below.
        int bps = Math.Max(1, yuv.BytesPerSample);
        int bd = Math.Max(8, yuv.BitDepth);
        int shift = bd - 8;
        int sx = Math.Max(1, yuv.ChromaSubsampleX), sy = Math.Max(1, yuv.ChromaSubsampleY);
        // Two-byte samples are read little-endian, so bytes 0x00, 0x02 give 512. An offset past
        // the plane's end reads as 0 rather than throwing.
        int Code(byte[] plane, int off) => off + bps > plane.Length ? 0 : bps == 1 ? plane[off] : plane[off] | (plane[off + 1] << 8);
        Measure(yuv.Width, yuv.Height, (x, y) =>
        {
            int yc = Code(yuv.YPlane, y * yuv.YStride + x * bps);
            // The chroma position divides by the subsampling; in 4:2:0 (2, 2), pixel (10, 7) reads
            // chroma sample (5, 3).
            int cOff = (y / sy) * yuv.CStride + (x / sx) * bps;
            // Luma honours the file's limited or full range. Chroma is normalised as full range
            // and then centred on zero.
            double v = Bt1702Luminance.NormalizedV(yc, bd, yuv.IsLimitedRange);
            double u = Bt1702Luminance.NormalizedV(Code(yuv.CbPlane, cOff), bd, false) - 0.5;
            double w = Bt1702Luminance.NormalizedV(Code(yuv.CrPlane, cOff), bd, false) - 0.5;
            // These are the BT.709 YCbCr-to-RGB coefficients, clamped to 0–255. The RGB only feeds
            // the saturated-red test; luminance still comes from v.
            int r = (int)Math.Clamp((v + 1.5748 * w) * 255, 0, 255);
            int g = (int)Math.Clamp((v - 0.1873 * u - 0.4681 * w) * 255, 0, 255);
            int b = (int)Math.Clamp((v + 1.8556 * u) * 255, 0, 255);
            return (v, r, g, b);
        }, frameIndex, posMs);
    }

    /// <summary>The PSE level series of the frames seen so far; open event runs are closed.</summary>
    public LevelSeries Finish()
    {
        _runs.Flush();
        return new LevelSeries(_samples.ToList(), new LegalityLimits(0.0, 1.0, _o.PseFlashesPerSecondCap, "pse"));
    }

    public IReadOnlyList<QcEvent> DrainEvents() => _runs.Drain();

    private void Measure(int width, int height, Func<int, int, (double V, int R, int G, int B)> pixel, int frameIndex, long posMs)
    {
        int cells = _grid * _grid;
        var nitsSum = new double[cells];
        var redCount = new int[cells];
        var count = new int[cells];
        // Samples every `step` pixels so the shorter side yields about 256 samples. For 1920×1080
        // the step is 4, giving 480 columns and 270 rows.
        int step = Math.Max(1, Math.Min(width, height) / 256);
        // Ceiling division matches the largest index that `x / step` and `y / step` reach.
        int pw = (width + step - 1) / step, ph = (height + step - 1) / step;
        // Column profiles per horizontal band (vertical stripes), row profiles per vertical band.
        var colProf = new double[_grid, pw];
        // Each column profile is split by grid row and each row profile by grid column, so that
        // `Pattern` can tell how many bands repeat.
        var rowProf = new double[_grid, ph];
        var colCnt = new int[_grid, pw];
        var rowCnt = new int[_grid, ph];
        int red = 0, total = 0;
        for (int y = 0; y < height; y += step)
        {
            // Maps the sample to its cell row, clamped for safety. For example, grid 4, height
            // 1080 and y = 540 give band 2.
            int cy = Math.Min(_grid - 1, y * _grid / height);
            for (int x = 0; x < width; x += step)
            {
                int cx = Math.Min(_grid - 1, x * _grid / width);
                int c = cy * _grid + cx;
                var (v, r, g, b) = pixel(x, y);
                double nits = Bt1702Luminance.ScreenCdM2(v, _transfer);
                nitsSum[c] += nits;
                colProf[cy, x / step] += nits; colCnt[cy, x / step]++;
                rowProf[cx, y / step] += nits; rowCnt[cx, y / step]++;
                count[c]++;
                total++;
                // A sample counts as saturated red when R reaches the minimum and is at least the
                // ratio times both G and B.
                if (r >= _o.PseSaturatedRedMinR && r >= _o.PseSaturatedRedRatio * g && r >= _o.PseSaturatedRedRatio * b)
                {
                    redCount[c]++;
                    red++;
                }
            }
        }
        // This only triggers for a non-positive width or height, since any positive size samples
        // at least pixel (0, 0).
        if (total == 0) return;

        var cellNits = new double[cells];
        var cellRed = new bool[cells];
        double sum = 0, min = double.MaxValue, max = double.MinValue;
        for (int c = 0; c < cells; c++)
        {
            // A cell with no samples reads 0 cd/m². This can happen when the grid has more cells
            // along a side than there are samples.
            cellNits[c] = count[c] > 0 ? nitsSum[c] / count[c] : 0;
            // All cells stay non-red when the saturated-red check is off, whatever the pixels
            // show.
            cellRed[c] = _o.PseSaturatedRedEnabled && count[c] > 0 && (double)redCount[c] / count[c] >= _o.PseRedPixelFractionMin;
            // Levels are relative to the transfer's peak. The mean is unweighted over cells and is
            // not clamped to 1.
            double rel = cellNits[c] / _peakNits;
            sum += rel;
            min = Math.Min(min, rel);
            max = Math.Max(max, rel);
        }
        double mean = sum / cells;
        // The detector ingests every frame, including priming frames with negative indices, so its
        // sliding window is already filled at the first real frame.
        var result = _detector.Ingest(cellNits, cellRed, posMs);
        // Delta and Michelson contrast compare against the previous frame's mean, converted back
        // to nits for Michelson. Both are 0 on the first frame.
        double delta = _prevMean is { } p ? Math.Abs(mean - p) : 0;
        double michelson = _prevMean is { } q ? Bt1702Luminance.Michelson(mean * _peakNits, q * _peakNits) : 0;
        // Updated before the priming return so the first real frame compares against the last
        // priming frame.
        _prevMean = mean;
        if (frameIndex < 0) return;

        // Stored frame indices let chunked runs recount extended flashing across chunk seams.
        if (result.ChangeRegistered) _changeFrames.Add(frameIndex);
        _samples.Add(new LevelSample(posMs, frameIndex, mean, min, max, 0, 0, result.Flashes,
            RedFraction: (double)red / total, Michelson: michelson, SpatialExtent: result.ChangedArea,
            FrameLumaDelta: delta));

        var pattern = Pattern(colProf, colCnt, rowProf, rowCnt);
        // Pattern analysis runs only for real frames, so priming frames leave the stored phase
        // untouched.
        _runs.Frame("pse_pattern", pattern.Harmful, frameIndex, posMs, pattern.Area,
            $"a {pattern.Regime} stripe pattern over {pattern.Area * 100:0.#}% of the screen");

        string detail = $"{result.Flashes} flash(es) in {_o.PseSlidingWindowMs} ms over {result.ChangedArea * 100:0.#}% of the screen";
        // A breach is reported as pse_flash when the detector reports no red involvement, and as
        // pse_saturated_red when it does and the red check is on.
        bool flash = _o.PseFlashEnabled && result.Breach;
        _runs.Frame("pse_flash", flash && !result.RedInvolved, frameIndex, posMs, result.Flashes, detail);
        _runs.Frame("pse_saturated_red", flash && result.RedInvolved && _o.PseSaturatedRedEnabled, frameIndex, posMs, result.Flashes, detail + ", saturated red");
        // Cautions apply only to frames without a breach, so one frame never feeds both a breach
        // run and a caution run.
        bool caution = _o.PseCautionEnabled && !result.Breach;
        _runs.Frame("pse_flash_extended", caution && result.CautionExtended, frameIndex, posMs, result.Flashes, detail);
        _runs.Frame("pse_flash_rate", caution && result.CautionRate, frameIndex, posMs, result.Flashes, detail);
        // The near-area caution carries the changed area as its value, while the other flash runs
        // carry the flash count.
        _runs.Frame("pse_flash_near_area", caution && result.CautionNearArea, frameIndex, posMs, result.ChangedArea, detail);
        _runs.Frame("pse_flash_near_contrast", caution && result.CautionNearContrast, frameIndex, posMs, result.Flashes, detail);
    }

    /// <summary>
    /// The frame's dominant stripe pattern: the stronger of the periodic column profile (vertical
    /// stripes) and row profile (horizontal stripes); its area is the share of bands across the
    /// picture that repeat at the same period, its phase shift the movement since the last frame.
    /// </summary>
    private PsePatternDetector.PatternResult Pattern(double[,] colProf, int[,] colCnt, double[,] rowProf, int[,] rowCnt)
    {
        // Averages all bands at each position, weighted by sample counts, giving one profile for
        // the whole picture.
        static double[] Whole(double[,] prof, int[,] cnt)
        {
            int bands = prof.GetLength(0), n = prof.GetLength(1);
            var whole = new double[n];
            for (int i = 0; i < n; i++)
            {
                double s = 0; int c = 0;
                for (int k = 0; k < bands; k++) { s += prof[k, i]; c += cnt[k, i]; }
                whole[i] = c > 0 ? s / c : 0;
            }
            return whole;
        }
        // Gives one band's mean profile; a position with no samples reads 0.
        static double[] Band(double[,] prof, int[,] cnt, int k)
        {
            int n = prof.GetLength(1);
            var band = new double[n];
            for (int i = 0; i < n; i++) band[i] = cnt[k, i] > 0 ? prof[k, i] / cnt[k, i] : 0;
            return band;
        }

        var cols = Whole(colProf, colCnt);
        var rows = Whole(rowProf, rowCnt);
        var pc = PsePeriodicity.Analyze(cols);
        var pr = PsePeriodicity.Analyze(rows);
        // Vertical stripes win when only the column profile is periodic or when it is at least as
        // strong, so a tie goes to vertical.
        bool vertical = pc.IsPeriodic && (!pr.IsPeriodic || pc.PeakStrength >= pr.PeakStrength);
        var best = vertical ? pc : pr;
        if (!best.IsPeriodic)
        {
            // Resetting the orientation means the next periodic frame starts with no phase shift,
            // rather than being compared with a stale pattern.
            _prevOrient = -1;
            return _patterns.Ingest(0, 0, -1, 0, 0, 0, 0);
        }

        var (prof, cnt, profile) = vertical ? (colProf, colCnt, cols) : (rowProf, rowCnt, rows);
        int periodic = 0, bandCount = prof.GetLength(0);
        for (int k = 0; k < bandCount; k++)
        {
            var b = PsePeriodicity.Analyze(Band(prof, cnt, k));
            // A band counts when it repeats within one sample of the whole-picture period. For
            // example, 6 of 8 bands give an area of 0.75.
            if (b.IsPeriodic && Math.Abs(b.Period - best.Period) <= 1) periodic++;
        }
        double area = (double)periodic / bandCount;

        // Phase: the offset within one period where the profile correlates best with a cosine.
        int period = best.Period;
        // This is the Fourier coefficient at the chosen period. `Atan2`'s −π..π is scaled to an
        // offset of −period/2..period/2 in sample steps.
        double re = 0, im = 0;
        for (int i = 0; i < profile.Length; i++)
        {
            double a = 2 * Math.PI * i / period;
            re += profile[i] * Math.Cos(a);
            im += profile[i] * Math.Sin(a);
        }
        double phase = Math.Atan2(im, re) / (2 * Math.PI) * period;
        int orient = vertical ? 0 : 1;
        double shift = 0;
        // A shift is measured only when orientation and period are unchanged since the last frame.
        if (orient == _prevOrient && period == _prevPeriod)
        {
            shift = phase - _prevPhase;
            // Wraps the shift into half a period either way. For example, with period 10, phases 4
            // then −5 give −9, which wraps to 1.
            shift -= Math.Round(shift / period) * period;
        }
        // Stored for the next frame's shift; a non-periodic frame resets only the orientation.
        _prevOrient = orient;
        _prevPeriod = period;
        _prevPhase = phase;
        return _patterns.Ingest(area, period, orient, best.Cycles, best.LightNits, best.DarkNits, shift);
    }
}
