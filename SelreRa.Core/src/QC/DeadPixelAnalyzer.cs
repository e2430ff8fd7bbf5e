namespace SelreRa.Core.QC;

/// <summary>
/// Finds a pixel that never moves while the picture around it does.
///
/// A dead or stuck pixel is one photosite. Frame subtraction cannot see it, because it sits still.
/// What makes it unmistakable is that everything around it is moving.
///
/// So the measurement keeps four sums for every pixel over the whole file. The first is how far the
/// pixel has moved between samples. The second is how far the 3x3 mean around it has moved between
/// samples. The third is the absolute difference of the pixel to the mean of its eight neighbours. The
/// fourth is the level the pixel is at.
///
/// A pixel is a candidate when its surroundings move, it moves much less than they do, and it stands
/// apart from its neighbours. Connected candidates are grouped into regions, and only small regions
/// are reported.
///
/// It looks at the luma plane alone, because a stuck pixel is a photosite.
/// </summary>
public sealed class DeadPixelAnalyzer
{
    /// <summary>One captured frame is looked at every half second of programme.</summary>
    public const long SampleIntervalMs = 500;

    /// <summary>
    /// The mean motion per pair, in code values, the 3x3 mean around a pixel has to reach before the
    /// pixel can be a candidate.
    /// </summary>
    public const float Move = 3.0f;
    /// <summary>
    /// A candidate moves less than this fraction of the motion of the 3x3 mean around it.
    /// </summary>
    public const float Ratio = 0.5f;
    /// <summary>
    /// Nothing stands out below this mean absolute difference from the neighbours, in code values.
    /// </summary>
    public const float Contrast = 30.0f;

    /// <summary>
    /// A neighbour that moves less than this per pair is joined to a candidate's region.
    /// </summary>
    public const float Still = 2.0f;

    /// <summary>
    /// A region whose extent reaches this many pixels beyond its first column or row, on either side,
    /// is not reported: a dead photosite is one or two pixels, not a long span.
    /// </summary>
    public const int MaxSpan = 3;

    /// <summary>
    /// At least this many motion pairs a shot has to hold before its candidates are kept in the
    /// per-shot run.
    /// </summary>
    public const int MinShotPairs = 9;

    /// <summary>The shots a stuck pixel has to show up in at the same place before the per-shot run reports it.</summary>
    public const int MinShots = 2;

    /// <summary>
    /// The mean absolute difference from the neighbours a candidate has to reach inside a single shot
    /// in the per-shot run.
    /// </summary>
    public const float ShotContrast = 60.0f;

    /// <summary>One candidate found within one shot, for the per-shot run.</summary>
    public readonly record struct ShotRegion(int Shot, long StartMs, long EndMs, int Pairs, Region Region);

    /// <summary>The same pixel at the same place found in two or more shots, and the shots that hold it.</summary>
    public readonly record struct ShotFinding(Region Region, IReadOnlyList<ShotRegion> Shots, int ShotsTotal);

    private readonly int _w, _h;
    private readonly double _fps;
    private readonly QcSeverity _severity;
    private readonly int[] _hs;
    private float[] _m, _mPrev;
    private byte[] _pPrev;
    private bool _havePrev;
    private readonly float[] _pA, _pB, _pC, _pV;
    private int _pPairs, _pSamples;
    // The same four accumulations over the current shot only, and the shot itself: how often it has been
    // seen and when it began. The whole-file accumulation above is untouched when _perShot is off.
    private readonly bool _perShot;
    private readonly float[] _sA, _sB, _sC, _sV;
    private int _sPairs, _sSamples, _shotIndex;
    private long _nextSampleMs = long.MinValue, _firstMs = -1, _lastMs = -1, _shotStartMs = -1;
    // A cut was reported since the last sample: the next sample starts a new shot, and the pair
    // straddling the cut is not added to the shot's motion sums.
    private bool _cutPending;
    private readonly List<ShotRegion> _shotRegions = new();

    /// <summary>Samples taken so far.</summary>
    public int SamplesTaken => _pSamples;

    /// <summary>Shots the measurement closed; the run's denominator for "same place in N of shots".</summary>
    public int ShotsClosed => _shotIndex;

    /// <summary>Candidates found on single shot evidence, kept apart from the reported list.</summary>
    public IReadOnlyList<ShotRegion> ShotRegions => _shotRegions;
    /// <summary>Width of the measured picture, in pixels.</summary>
    public int Width => _w;
    /// <summary>Height of the measured picture, in pixels.</summary>
    public int Height => _h;

    /// <param name="width">Width of the measured picture, in pixels.</param>
    /// <param name="height">Height of the measured picture, in pixels.</param>
    /// <param name="fps">Frame rate the report's timecodes are written in.</param>
    /// <param name="severity">Severity an event is reported at.</param>
    /// <param name="perShot">
    /// Also measure each shot on its own, so a stuck pixel shows up in the shots that hold it. The
    /// whole-file accumulation is unchanged; this is an extra run whose sums are cleared at each cut.
    /// </param>
    public DeadPixelAnalyzer(int width, int height, double fps, QcSeverity severity, bool perShot = false)
    {
        // A frame rate of zero or below would break the frame and timecode sums, so 25 is used.
        _w = width; _h = height; _fps = fps > 0 ? fps : 25.0; _severity = severity;
        _perShot = perShot;
        // Every per-pixel array has width * height entries, indexed y * width + x.
        int n = width * height;
        _hs = new int[n];
        _m = new float[n];
        _mPrev = new float[n];
        _pPrev = new byte[n];
        _pA = new float[n]; _pB = new float[n]; _pC = new float[n]; _pV = new float[n];
        if (perShot)
        {
            _sA = new float[n]; _sB = new float[n]; _sC = new float[n]; _sV = new float[n];
        }
        else _sA = _sB = _sC = _sV = [];
    }

    /// <summary>
    /// An analyser for a picture that can be looked at, or <c>null</c>: no report wanted, or a picture
    /// smaller than 3 x 3.
    /// </summary>
    public static DeadPixelAnalyzer? FromOptions(AnalysisOptions o, int width, int height, double fps)
        => o.DeadPixelEnabled && width >= 3 && height >= 3
            ? new DeadPixelAnalyzer(width, height, fps, o.DeadPixelSeverity, o.DeadPixelPerShotEnabled) : null;

    /// <summary>True when a capture is due, which is always at the first frame of the file.</summary>
    public bool Due(long posMs) => posMs >= _nextSampleMs;

    /// <summary>
    /// A shot just began, so the next sample starts a new shot and the pair straddling the cut is not
    /// measured in the per-shot run. Ignored when the per-shot run is off.
    /// </summary>
    public void Cut(long posMs)
    {
        // The cut takes effect only at the next Add. Several cuts between two samples close one
        // shot.
        _cutPending = _perShot;
    }

    /// <summary>
    /// Closes the current shot: when it holds samples it gets the next shot number and, with enough
    /// pairs, its candidates are kept. The shot's sums are then cleared for the next one.
    /// </summary>
    private void CloseShot()
    {
        // A shot with no samples gets no number, so shot numbers run without gaps over the shots
        // that were sampled.
        if (_sSamples > 0)
        {
            _shotIndex++;
            // Short shots are numbered and counted in ShotsClosed, but they give no candidates.
            if (_sPairs >= MinShotPairs)
                foreach (var c in Regions(_sA, _sB, _sC, _sV, _sPairs, _sSamples, ShotContrast))
                    _shotRegions.Add(new(_shotIndex, _shotStartMs, _lastMs + SampleIntervalMs, _sPairs, c));
        }
        // The sums are cleared even when the shot is empty, so the next shot always starts from
        // zero.
        Array.Clear(_sA); Array.Clear(_sB); Array.Clear(_sC); Array.Clear(_sV);
        _sPairs = 0; _sSamples = 0;
        _shotStartMs = -1;
    }

    /// <summary>
    /// The luma plane of a decoded frame, as 8 bits, with the picture's width. No colour conversion: a stuck
    /// photosite is a luminance fault. Callers keep one buffer between frames.
    /// </summary>
    public static void LumaFromYuv(SelreRa.Core.Decode.YuvFrame f, byte[] dest)
    {
        int w = f.Width, h = f.Height;
        if (f.BytesPerSample == 1)
        {
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(f.YPlane, y * f.YStride, dest, y * w, w);
        }
        else
        {
            // Little-endian 16 bit samples; keep the top 8 bits of the bit depth.
            int sh = Math.Max(0, f.BitDepth - 8);
            for (int y = 0; y < h; y++)
            {
                int si = y * f.YStride, di = y * w;
                for (int x = 0; x < w; x++)
                {
                    // Samples are little-endian, and only the top 8 bits of the bit depth are
                    // kept. For 10-bit, 1023 >> 2 = 255 and 512 >> 2 = 128. The clamp covers
                    // values above the stated depth.
                    int v = ((f.YPlane[si + 2 * x]) | (f.YPlane[si + 2 * x + 1] << 8)) >> sh;
                    dest[di + x] = (byte)(v > 255 ? 255 : v);
                }
            }
        }
    }

    /// <summary>
    /// One measurement against the sample before it. The mean of the pixel's eight neighbours is taken
    /// with the edges clamped, so a frame edge is a plateau and not a difference.
    /// </summary>
    public void Add(byte[] p, long posMs)
    {
        // _nextSampleMs starts at long.MinValue, so the first Due is always true. From then on
        // samples are spaced from the time actually taken, not from a fixed grid.
        _nextSampleMs = posMs + SampleIntervalMs;
        if (_firstMs < 0) _firstMs = posMs;
        // A cut at this moment and a pair to score across it? Not scored in the per-shot sums: the next
        // pair compares the new shot with itself.
        bool acrossCut = _perShot && _havePrev && !_cutPending;
        // The old shot is closed before _shotStartMs is set, because CloseShot resets it to -1. In
        // the other order the new shot would lose its start.
        if (_perShot && _cutPending) { CloseShot(); _cutPending = false; }
        // The start stays at -1 until the first sample of a shot, so one shot's start is set once.
        if (_perShot && _shotStartMs < 0) _shotStartMs = posMs;
        _lastMs = posMs;
        int w = _w, h = _h;
        for (int y = 0; y < h; y++)
        {
            int i = y * w;
            for (int x = 0; x < w; x++)
                _hs[i + x] = p[i + (x > 0 ? x - 1 : 0)] + p[i + x] + p[i + (x < w - 1 ? x + 1 : w - 1)];
        }
        for (int y = 0; y < h; y++)
        {
            int i = y * w;
            int ya = (y > 0 ? y - 1 : 0) * w;
            int yc = (y < h - 1 ? y + 1 : h - 1) * w;
            for (int x = 0; x < w; x++)
            {
                int ii = i + x;
                // The 3x3 box sum is the three row sums stacked, and taking the centre away leaves
                // the eight neighbours. For example, eight neighbours at 100 around a centre at
                // 250 give 800 / 8 = 100, so sp is 150. At an edge, the clamped index counts the
                // edge pixel again in place of the missing neighbour.
                float m = (_hs[ya + x] + _hs[ii] + _hs[yc + x] - p[ii]) / 8f;
                _m[ii] = m;
                float sp = Math.Abs(p[ii] - m);
                _pC[ii] += sp;
                _pV[ii] += p[ii];
                if (_perShot) { _sC[ii] += sp; _sV[ii] += p[ii]; }
                if (_havePrev)
                {
                    float a = Math.Abs(p[ii] - _pPrev[ii]), b = Math.Abs(m - _mPrev[ii]);
                    _pA[ii] += a;
                    _pB[ii] += b;
                    // A and B are summed per pair, while C and V are summed per sample (line 233).
                    // Regions divides each sum by its own count.
                    if (acrossCut) { _sA[ii] += a; _sB[ii] += b; }
                }
            }
        }
        // Pairs are always one fewer than samples in the whole-file run. The first sample only
        // sets _pPrev and _mPrev.
        if (_havePrev) _pPairs++; // a sample after the first only
        _pSamples++;
        if (_perShot) { _sSamples++; if (acrossCut) _sPairs++; }
        // Keep the two means rather than recompute: the next call needs this one.
        float[] t = _mPrev; _mPrev = _m; _m = t;
        // _pPrev is overwritten only after every motion difference above has read the old values.
        Buffer.BlockCopy(p, 0, _pPrev, 0, w * h);
        _havePrev = true;
    }

    /// <summary>
    /// A pixel is a candidate when the picture around it moves, it moves less than half as much as
    /// that, and it stands out of the pixels around it. Candidates and the still pixels next to them
    /// are grouped into regions, and regions that span too far are dropped.
    /// <para>
    /// <paramref name="sA"/>, <paramref name="sB"/>, <paramref name="sC"/> and <paramref name="sV"/> are
    /// the motion, neighbourhood motion, contrast and level sums, so that the same test runs on the
    /// whole programme and on each shot in the per-shot run.
    /// </para>
    /// </summary>
    public List<Region> Regions(
        float[] sA, float[] sB, float[] sC, float[] sV, int pairs, int samples, float contrast = Contrast)
    {
        var found = new List<Region>();
        // With no pairs there is no motion to compare, so nothing is a candidate. This also avoids
        // dividing by zero.
        if (pairs <= 0 || samples <= 0) return found;
        int w = _w, h = _h, n = w * h;
        // A and B are mean motion per pair, and C and level are means per sample. With pairs = 9,
        // an sB of 45 gives b = 5, which is above Move.
        float ip = 1f / pairs, isa = 1f / samples;
        bool Cand(int k)
        {
            float b = sB[k] * ip;
            // The picture around the pixel has to move, the pixel much less, and it has to stand apart.
            return b >= Move
                && sA[k] * ip < Ratio * b
                && sC[k] * isa >= contrast;
        }
        // A still pixel that is not a candidate may still join a region. This way a cluster with a
        // weaker edge pixel grows to its full extent instead of splitting.
        bool StillPx(int k) => sA[k] * ip < Still || Cand(k);
        var seen = new bool[n];
        var st = new Stack<int>();
        for (int i0 = 0; i0 < n; i0++)
        {
            // The flood starts only from a candidate, so every region holds at least one. best
            // starts at that candidate, which keeps it valid.
            if (seen[i0] || !Cand(i0)) continue;
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            int best = i0;
            float bc = -1;
            seen[i0] = true;
            st.Push(i0);
            while (st.Count > 0)
            {
                int i = st.Pop();
                int yy = i / w, xx = i - yy * w;
                if (xx < x0) x0 = xx; if (xx > x1) x1 = xx;
                if (yy < y0) y0 = yy; if (yy > y1) y1 = yy;
                // The pixel reported is the candidate with the highest contrast sum. Still,
                // non-candidate members widen the box but are never chosen.
                if (Cand(i) && sC[i] > bc) { bc = sC[i]; best = i; }
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yn = yy + dy;
                    if (yn < 0 || yn >= h) continue;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xh = xx + dx;
                        // (dx | dy) == 0 only for the centre. The bounds checks keep the flood
                        // from wrapping to the next row.
                        if ((dx | dy) == 0 || xh < 0 || xh >= w) continue;
                        int j = yn * w + xh;
                        if (!seen[j] && StillPx(j)) { seen[j] = true; st.Push(j); }
                    }
                }
            }
            // A region is dropped once its extent reaches MaxSpan beyond its first column or row.
            // A box of up to 3 x 3 is kept, and one 4 wide or 4 high is not.
            if (x1 - x0 >= MaxSpan || y1 - y0 >= MaxSpan) continue;
            int by = best / w, bx = best - by * w;
            found.Add(new Region(x0, y0, x1, y1, bx, by, sV[best] * isa, sA[best] * ip, sB[best] * ip, sC[best] * isa));
        }
        return found;
    }

    /// <summary>The events this run reports. None at all when nothing was sampled, or nothing stands out.</summary>
    public List<SelreRa.Core.Reports.QcEvent> Finish()
    {
        var events = new List<SelreRa.Core.Reports.QcEvent>();
        // With no samples, _firstMs and _lastMs are still -1, so no event is made.
        if (_pSamples == 0) return events;
        long endMs = _lastMs + SampleIntervalMs;
        var found = Regions(_pA, _pB, _pC, _pV, _pPairs, _pSamples);
        foreach (var r in found)
            events.Add(Event(r, _firstMs, endMs));
        Console.WriteLine($"[DeadPixel] {_pSamples} sample(s), {_pPairs} pair(s): {found.Count} region(s)");
        foreach (var r in found)
            Console.WriteLine($"[DeadPixel] ({r.X},{r.Y}) {r.X1 - r.X0 + 1}x{r.Y1 - r.Y0 + 1} level {r.Level:0} A {r.A:0.0} B {r.B:0.0} C {r.C:0.0}");
        if (_perShot)
        {
            // The last shot has no cut after it and is closed here. Its candidates only exist
            // after this call.
            CloseShot();
            var rep = ShotFindings(_shotRegions, found, _shotIndex);
            Console.WriteLine($"[DeadPixel] per shot: {_shotIndex} shot(s), {_shotRegions.Count} shot region(s), {rep.Count} at the same place in {MinShots} or more shots");
            foreach (var f in rep)
                events.Add(ShotEvent(f));
        }
        return events;
    }

    /// <summary>
    /// The same photosite found in two or more shots, taken out of the per-shot candidates: the same
    /// place within a pixel, and a place the whole-file run did not name.
    /// </summary>
    public static List<ShotFinding> ShotFindings(
        IReadOnlyList<ShotRegion> shotRegions, IReadOnlyList<Region> program, int shotsTotal)
    {
        var groups = new List<List<ShotRegion>>();
        foreach (var sr in shotRegions.OrderBy(x => x.Shot))
        {
            // The same photosite: within one pixel of the group's first member.
            var g = groups.FirstOrDefault(
                gr => Math.Abs(gr[0].Region.X - sr.Region.X) <= 1 && Math.Abs(gr[0].Region.Y - sr.Region.Y) <= 1
                    // One candidate per shot: a group's members are the same pixel in different shots.
                    && gr[^1].Shot != sr.Shot);
            if (g is null) groups.Add([sr]); else g.Add(sr);
        }
        var result = new List<ShotFinding>();
        foreach (var g in groups)
        {
            if (g.Count < MinShots) continue;
            // The finding is placed at the member with the highest contrast.
            var best = g.OrderByDescending(x => x.Region.C).First().Region;
            // Left out if the whole-file run has this pixel at the same place: then it is already
            // reported, and repeating it here would name one photosite twice.
            if (program.Any(p => Math.Abs(p.X - best.X) <= 1 && Math.Abs(p.Y - best.Y) <= 1)) continue;
            result.Add(new ShotFinding(best, g, shotsTotal));
        }
        // Findings are ordered by the start of their first shot.
        return result.OrderBy(f => f.Shots[0].StartMs).ToList();
    }

    private SelreRa.Core.Reports.QcEvent ShotEvent(ShotFinding f)
    {
        var r = f.Region;
        int ww = r.X1 - r.X0 + 1, hh = r.Y1 - r.Y0 + 1;
        // Level is a mean 8-bit code value. 32 or below reads as dead, 224 or above as hot, and
        // anything between as stuck.
        string level = r.Level <= 32 ? "stays near black (dead)"
            : r.Level >= 224 ? "stays near white (hot)"
            : $"holds near level {r.Level:0} (stuck)";
        string what = ww == 1 && hh == 1 ? "A pixel" : $"A {ww} x {hh} pixel cluster";
        string where = string.Join(", ", f.Shots.Select(s =>
            $"shot {s.Shot} ({SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(s.StartMs / 1000.0, _fps)} to {SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(s.EndMs / 1000.0, _fps)})"));
        string desc = $"{what} at x {r.X}, y {r.Y} {level} while the picture around it changes, " +
            $"in {f.Shots.Count} of {f.ShotsTotal} shots: {where}. " +
            $"In those shots it moves {r.A:0.0} code values a " +
            $"sample against {r.B:0.0} around it, and stands {r.C:0} apart from its neighbours; " +
            "over the whole program it is not found.";
        // The event spans from the first shot holding the pixel to the end of the last one,
        // including the shots between them that lack it.
        var last = f.Shots[^1];
        return Event(r, f.Shots[0].StartMs, last.EndMs, desc);
    }

    private SelreRa.Core.Reports.QcEvent Event(Region r, long startMs, long endMs, string? description = null)
    {
        int ww = r.X1 - r.X0 + 1, hh = r.Y1 - r.Y0 + 1;
        string level = r.Level <= 32 ? "stays near black (dead)" : r.Level >= 224 ? "stays near white (hot)" : $"holds near level {r.Level:0} (stuck)";
        string what = ww == 1 && hh == 1 ? "A pixel" : $"A {ww} x {hh} pixel cluster";
        string desc = description ?? $"{what} at x {r.X}, y {r.Y} {level} while the picture around it changes, " +
            $"over the whole program: it moves {r.A:0.0} code values a " +
            $"sample against {r.B:0.0} around it, and stands {r.C:0} apart from its neighbours.";
        return new SelreRa.Core.Reports.QcEvent
        {
            CheckId = "artifact.dead_pixel",
            CheckName = "Dead or stuck pixel",
            ClassName = "artifact_dead_pixel",
            Severity = _severity,
            StartMs = startMs,
            EndMs = Math.Max(startMs + 1, endMs),
            StartFrame = (int)Math.Round(startMs / 1000.0 * _fps),
            EndFrame = (int)Math.Round(endMs / 1000.0 * _fps),
            StartTimecode = SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(startMs / 1000.0, _fps),
            EndTimecode = SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(endMs / 1000.0, _fps),
            PeakConfidence = 1f,
            AvgConfidence = 1f,
            Description = desc,
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        };
    }

    /// <summary>
    /// A candidate region: its bounding box, the strongest pixel in it at <paramref name="X"/>,
    /// <paramref name="Y"/>, and that pixel's mean level. <paramref name="A"/> and <paramref name="B"/>
    /// are the pixel's and its neighbourhood's mean motion per pair, in code values;
    /// <paramref name="C"/> is the mean difference from its neighbours.
    /// </summary>
    public readonly record struct Region(
        int X0, int Y0, int X1, int Y1, int X, int Y, float Level, float A, float B, float C);
}
