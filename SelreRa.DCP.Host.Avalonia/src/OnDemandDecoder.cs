using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.DCP;
using SelreRa.Core.DCP.Decode;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Playback;
using SelreRa.Avalonia.Common.Player;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// Plays a DCP straight off the MXF picture essence: one J2K frame at natural 2K
/// (lowres 0) on the CPU, decoded asynchronously and handed to the GPU via the IVideoOutput contract,
/// with the sound desk's 48 kHz float stream (when on disk) running on its own thread (transference §4.7).
/// Frame-step / scrub / transport; no proxy, no whole-frame RAM decode. (The direct-playback path.)
/// </summary>
public sealed class OnDemandDecoder : IDisposable
{
    private const int AudioRate = 48000;
    private readonly Func<string, IMxfFrameReader>? _factory;
    private readonly IReadOnlyList<string> _paths;
    private readonly IVideoOutput _sink;
    private readonly Action<string>? _log;
    private int _lowres;
    private IMxfFrameReader? _reader;
    private SelreRa.Core.DCP.Decode.OpenJpegDecoder? _decoder;
    private volatile bool _busy;
    private long _bytesRead;
    private bool _sessionOpen;
    private bool _disposed;
    private int _w;
    private int _h;
    private long _frame;
    private CancellationTokenSource? _cts;
    private volatile bool _playing;
    private volatile bool _audioActive;
    private AudioRenderer? _audio;
    private volatile bool _mute;
    private Stopwatch? _playSw;
    private double _playStartSec;
    private volatile bool _reverse;
    private volatile bool _slow;
    private volatile bool _pending;
    private long _dropped;
    private long _tRead;
    private long _tDecode;
    private long _tConvert;
    private long _tFrames;
    private long _perfDropBase;
    private long _perfLastMs;
    private volatile bool _videoMonitor;
    private long _tCacheHits;
    private volatile bool _pfActive;
    private int _pfLive;
    private int _pfGen;
    private long _pfFrom;
    private long _tPfDecode;
    private long _tPfFrames;
    private long _tPfRead;
    private long _pfReadMaxTicks;
    private long _pfDecMaxTicks;
    private long _tMisses;
    private long _tInline;
    private const int PrefetchWaitMs = 100;
    private long _lastStallMs;
    private int _stallsQuiet;
    private volatile bool _firstOfRun;
    private PlaybackHealthKind _lastHealth;
    private int _cantWindows;
    private bool _warnedThisRun;
    private TimeSpan _gcPauseBase;
    private int _gen2Base;
    private long _allocBase;
    private readonly object _sync = new object();
    private readonly object _showGate = new object();
    private long _showWant = -1L;
    private volatile int _volPct = 100;
    private volatile int _speed = 1;
    private int _prefetchDepth = 6;
    private int _prefetchWorkers = 3;
    private int _prefetchThreads = 3;
    private readonly object _pfSync = new object();
    /// <summary>
    /// Keyed by frame index. Each entry holds a pooled BGRA buffer, its size and the optional
    /// video-monitor twin. Access is always under _pfSync.
    /// </summary>
    private readonly Dictionary<long, (byte[] bgra, int w, int h, byte[]? video)> _pfCache = new();
    private readonly BgraPool _bgraPool = new BgraPool();
    private long _pfClaim = -1L;
    private long _lastRunEndMs = -1L;
    private int _depthMin = int.MaxValue;

    public long BytesRead => System.Threading.Interlocked.Read(ref _bytesRead);
    /// <summary>
    /// VSync scheduling: the main thread presents from the GPU timer callback
    /// at the display cadence, and the shuttle clock is set by whole refresh cycles (deterministic,
    /// no error feedback). Off = the original sleep-based frame pacing.
    /// </summary>
    public bool VsyncPacing { get; set; }

    /// <summary>
    /// Cap on the decoded frames held ahead of the play point (memory bound), clamped 1..480.
    /// </summary>
    public int PrefetchDepth
    {
        get => _prefetchDepth;
        set => _prefetchDepth = value < 1 ? 1 : value > 480 ? 480 : value;
    }

    /// <summary>
    /// Play prefetch: worker threads decode sequential frames ahead of the play point
    /// so playback never decodes on the main thread.
    /// </summary>
    public bool PrefetchEnabled { get; set; } = true;
    /// <summary>
    /// Prefetch decode worker count, clamped 1..16.
    /// </summary>
    public int PrefetchWorkers
    {
        get => _prefetchWorkers;
        set => _prefetchWorkers = value < 1 ? 1 : value > 16 ? 16 : value;
    }

    /// <summary>
    /// JPEG 2000 decoding threads inside each prefetch worker, clamped 1..16.
    /// </summary>
    public int PrefetchThreads
    {
        get => _prefetchThreads;
        set => _prefetchThreads = value < 1 ? 1 : value > 16 ? 16 : value;
    }

    /// <summary>
    /// Settings "Buffer length": 0 = automatic, else the frames played ahead of the play
    /// point. Read when playback starts, and again by PlanFor when the settings panel
    /// asks what the buffer plan would do.
    /// </summary>
    public int BufferFramesSetting { get; set; }

    /// <summary>
    /// Settings "Decode workers": 0 = automatic, else the worker count the host
    /// resolved at launch -- clamped 1..16 when used.
    /// </summary>
    public int DecodeWorkersSetting { get; set; }

    /// <summary>
    /// Settings "Decode threads per worker" (OpenJPEG threads each worker's
    /// decoder may spread one image over), 0 = automatic. Clamped 1..16 when used.
    /// </summary>
    public int DecodeThreadsSetting { get; set; }

    /// <summary>
    /// The buffer plan as it was actually built for the current run -- null
    /// until a playback starts.
    /// </summary>
    public PlaybackBufferPlan? LastPlan { get; private set; }

    /// <summary>
    /// What the buffer plan would build for the current clip and this machine,
    /// so the settings panel can quote it before the player ever runs. Until a
    /// frame has been shown the picture size is taken as 2048x1080.
    /// </summary>
    public PlaybackBufferPlan PlanFor(int customFrames)
    {
        // Bytes per frame at 4 bytes a pixel. At the fallback size this is 2048 × 1080 × 4 =
        // 8,847,360.
        long xyz = (long)(_w > 0 ? _w : 2048) * (_h > 0 ? _h : 1080) * 4;
        double fps = Fps > 0 ? Fps : 24;
        long gc = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return PlaybackBufferPlan.For(Environment.ProcessorCount, xyz, fps, gc, customFrames);
    }
    /// <summary>
    /// Display pre-roll (transference §4.21.1): when stepping to a frame at rest,
    /// warm the prefetch cache AHEAD with workers that leave the playhead where it is,
    /// capped at the prefetch depth, so a following play presents already cached.
    /// Off unless enabled; cancelled the moment the play loop takes the workers.
    /// </summary>
    public bool PrerollEnabled { get; set; }

    /// <summary>Also produce the video-monitor encoding of every decoded frame; a change
    /// drops the cached frames so none of the old kind is shown.</summary>
    public bool EncodeForVideoMonitor
    {
        get => _videoMonitor;
        set
        {
            if (_videoMonitor == value) return;
            _videoMonitor = value;
            lock (_pfSync) { _pfCache.Clear(); }
        }
    }

    private byte[]? VideoMonitorTwin(SelreRa.Core.DCP.Decode.XyzFrame xyz)
    {
        if (!_videoMonitor) return null;
        // The twin is rented at the same size as the main frame, so both come from the one pool.
        var twin = _bgraPool.Rent(xyz.Width * xyz.Height * 4);
        XyzColorConverter.ConvertToBgra32(xyz, twin, XyzColorConverter.Encoding.Bt1886);
        return twin;
    }

    /// <summary>
    /// Lock-free running maximum. The loop retries only when another thread changed the slot
    /// between the read and the swap, and exits once v is not above the current value, so the slot
    /// only ever rises.
    /// </summary>
    private static void Max(ref long slot, long v)
    {
        long cur;
        do { cur = Interlocked.Read(ref slot); }
        while (v > cur && Interlocked.CompareExchange(ref slot, v, cur) != cur);
    }

    /// <summary>Raised once per run after two consecutive can't-keep-up windows.</summary>
    public event Action<PlaybackHealthReport>? CantKeepUp;

    /// <summary>A picture file opened with a tolerated header fault; the text is the host notice.</summary>
    public event Action<string>? HeaderTolerated;

    /// <summary>Log the health verdict every window and the frame table with every stall line.</summary>
    public bool VerboseTrace { get; set; }

    /// <summary>Decoded frames held ahead of the play point and the cap, while prefetch playback runs.</summary>
    public (int filled, int depth)? BufferLevel
    {
        get
        {
            if (!_playing || !_pfActive) return null;
            int count;
            lock (_pfSync) { count = _pfCache.Count; }
            // The reported count is capped at the depth, because the cache can briefly hold more
            // than that.
            return (Math.Min(count, PrefetchDepth), PrefetchDepth);
        }
    }

    public PlaybackTrace Trace { get; } = new PlaybackTrace(2400, null);

    private CancellationTokenSource? _preCts;
    private volatile bool _preActive;
    private int _preLive;
    private long _preClaim = -1L, _preFrom = -1L;
    private void PrewarmFrom(long from)
    {
        if (!PrerollEnabled || _disposed || _playing || _pending) return;
        if (_factory == null || _paths.Count == 0) return;
        if (_reader == null && !Open()) return;
        long total = TotalFrames;
        if (total <= 0) return;
        // The start frame is clamped into 0 to the last frame before the nearness check below.
        if (from < 0) from = 0; if (from > total - 1) from = total - 1;
        if (_preActive && Math.Abs(from - _preFrom) < 4) return;   // already warming this area
        StopPrewarm();
        var cts = new CancellationTokenSource();
        _preCts = cts; _preFrom = from;
        // Workers claim with Increment minus one, so the first frame claimed is from itself.
        Interlocked.Exchange(ref _preClaim, from);
        _preActive = true; _preLive = PrefetchWorkers;
        var ct = cts.Token;
        for (int w = 0; w < PrefetchWorkers; w++)
            _ = Task.Run(() => PrewarmLoop(ct));
        L("[direct] preroll: warming cache from frame " + from);
    }

    private void StopPrewarm()
    {
        _preActive = false;
        var c = _preCts; _preCts = null;
        try { c?.Cancel(); } catch { }
        try { c?.Dispose(); } catch { }
    }

    /// <summary>Warms frames ahead of the play point; never moves the playhead, never
    /// evicts (eviction happens only in DecodeAndPresent). A decode slower than the play
    /// point is caught by the play path's own wait.</summary>
    private void PrewarmLoop(CancellationToken ct)
    {
        IMxfFrameReader? reader = null;
        SelreRa.Core.DCP.Decode.OpenJpegDecoder? dec = null;
        try
        {
            if (_factory == null || _paths.Count == 0) return;
            reader = _paths.Count == 1
                ? _factory(_paths[0])
                : new StitchedMxfFrameReader(_paths.Select(p => _factory(p)).ToList());
            dec = new SelreRa.Core.DCP.Decode.OpenJpegDecoder(PrefetchThreads) { ReuseBuffers = true };
            long total = TotalFrames;
            // Inclusive limit. For example, from 100 with depth 6 warms frames 100 to 106.
            long limit = _preFrom + PrefetchDepth;
            while (!ct.IsCancellationRequested)
            {
                long f = Interlocked.Increment(ref _preClaim) - 1;
                if (f >= total || f > limit) break;   // ahead of the cap: wait for the play point
                // Frames already in the cache are skipped, so preroll never decodes a frame twice.
                lock (_pfSync) { if (_pfCache.ContainsKey(f)) continue; }
                byte[] frame = reader.ReadFrame((int)f);
                Interlocked.Add(ref _bytesRead, frame.Length);
                var xyz = dec.Decode(frame, _lowres);
                var bgra = _bgraPool.Rent(xyz.Width * xyz.Height * 4);
                XyzColorConverter.ConvertToBgra32(xyz, bgra);
                var twin = VideoMonitorTwin(xyz);
                // Checked after the decode, so a worker cancelled mid-decode stores nothing.
                if (ct.IsCancellationRequested) break;
                lock (_pfSync) { _pfCache[f] = (bgra, xyz.Width, xyz.Height, twin); }
            }
        }
        catch (Exception e) { L("[direct] preroll worker ended: " + e.Message); }
        finally
        {
            // The last preroll worker to exit clears the flag; StopPrewarm also clears it
            // directly.
            if (Interlocked.Decrement(ref _preLive) == 0) _preActive = false;
            try { reader?.Dispose(); } catch { }
            try { dec?.Dispose(); } catch { }
        }
    }

    /// <summary>Why the essence would not open, set when Open() returns false, so a
    /// refusal can say something more useful than a red wash.</summary>
    public string? LastOpenError { get; private set; }

    public bool Open()
    {
        LastOpenError = null;
        // LastOpenError is cleared even when already open, so a success never carries an earlier
        // error.
        if (_reader != null) return true;
        if (_factory == null || _paths.Count == 0) { LastOpenError = "no picture essence was resolved"; return false; }
        try
        {
            if (_paths.Count == 1) _reader = OpenReel(0);
            else
            {
                // Reel by reel: one that will not open is reported on its own,
                // not buried in a single concatenated message.
                var readers = new List<IMxfFrameReader>(_paths.Count);
                var failures = new List<string>();
                for (int i = 0; i < _paths.Count; i++)
                {
                    // OpenReel rethrows every failure as an IOException, so this catch collects
                    // each reel that fails.
                    try { readers.Add(OpenReel(i)); }
                    catch (IOException e) { failures.Add(e.Message); L("[direct] " + e.Message); }
                }
                if (failures.Count > 0)
                {
                    // If any reel fails, every reader already opened is disposed and nothing is
                    // stitched.
                    foreach (var rd in readers) rd?.Dispose();
                    throw new IOException(failures.Count == 1
                        ? failures[0]
                        : failures.Count + " of " + _paths.Count + " picture files would not open. "
                          + string.Join(" ", failures.ConvertAll(f => "[" + f + "]")));
                }
                _reader = new StitchedMxfFrameReader(readers);
            }
            _decoder = new SelreRa.Core.DCP.Decode.OpenJpegDecoder { ReuseBuffers = true };   // main-thread preview decoder
            TotalFrames = _reader.FrameCount;
            Fps = _reader.EditRateFps > 0 ? _reader.EditRateFps : 24;
            // 4K direct encode: auto-reduce the playback decode per the
            // 4K policy and say so; Full Resolution opts out.
            if (Direct4kReduction >= 0 && TotalFrames > 0)
            {
                try
                {
                    // The probe decodes frame 0 at lowres 3, an eighth of each dimension. Shifting
                    // left by 3 scales the width back up, so 512 gives about 4096.
                    var probe = _decoder.Decode(_reader.ReadFrame(0), 3);
                    int width = probe.Width << 3;     // approximate full-res width
                    // The host's level before any 4K policy raise. Later changes never go below
                    // it.
                    _baseLowres = _lowres;
                    // 3000 falls between a 2K width (2048) and a 4K width (4096).
                    if (width >= 3000)
                    {
                        Is4K = true;
                        int at = FourKPolicy.Reduction(FourK, FourKMeasuredFps, Fps);
                        // The policy only ever raises the reduction here, never lowers it.
                        if (_lowres < at)
                        {
                            L("[direct] 4K source (~" + width + "px wide): direct preview at lowres " + at
                              + " -- REDUCED resolution (" + FourK
                              + (FourKMeasuredFps > 0 ? ", this Mac measured " + FourKMeasuredFps.ToString("0.0") + " fps at full res" : ", not measured yet")
                              + ")");
                            _lowres = at;
                            PreviewNote = FourKNote(at);
                        }
                        else
                        {
                            L("[direct] 4K source (~" + width + "px wide): FULL resolution ("
                              + FourK + (FourKMeasuredFps > 0 ? ", this Mac measured " + FourKMeasuredFps.ToString("0.0") + " fps" : "") + ")");
                        }
                        // Auto with nothing measured yet: establish the number now, on
                        // a quiet warm decoder, while the first preview settles.
                        if (FourKPolicy.NeedsCalibration(FourK, FourKMeasuredFps)) StartFourKCalibration();
                    }
                }
                catch (Exception pe) { L("[direct] 4K probe skipped: " + pe.Message); }
            }
            for (int i = 0; i < _paths.Count; i++)
            {
                string folder = Path.GetDirectoryName(_paths[i]) ?? ""; long len = 0;
                try { len = new FileInfo(_paths[i]).Length; } catch { }
                L("[direct] reel " + (i + 1) + " of " + _paths.Count + ": " + Path.GetFileName(_paths[i])
                  + " (in " + (string.IsNullOrEmpty(folder) ? "" : Path.GetFileName(folder)) + ", " + (len / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB)");
            }
            L("[direct] on-demand open: " + TotalFrames + " frame(s) @ " + Fps.ToString("0.###") + " fps, lowres " + _lowres + " (" + _paths.Count + " reel(s), no proxy)");
            return true;
        }
        catch (Exception e) { L("[direct] open failed: " + e.Message); LastOpenError = e.Message; Dispose(); return false; }
    }

    /// <summary>Open one picture file; a tolerated header fault is opened
    /// but reported in the log and the host notice. A file that will not open is
    /// rethrown as an IOException that explains the reel.</summary>
    private IMxfFrameReader OpenReel(int i)
    {
        try
        {
            var reader = _factory!(_paths[i]);
            if (MxfFileDiagnosis.ToleratedHeader(_paths[i]) is var tolerated && tolerated.HasValue)
            {
                L("[direct] " + PlaybackBlockExplainer.ReelFailure(i, _paths.Count, _paths[i],
                    tolerated.Value.Text + " It plays; Validation reports it."));
                var notice = PlaybackBlockExplainer.ToleratedHeaderNotice(
                    i, _paths.Count, _paths[i], tolerated.Value.ShortBy);
                // The notice is raised on the UI thread; an exception from a handler is swallowed.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { try { HeaderTolerated?.Invoke(notice); } catch { } });
            }
            return reader;
        }
        catch (Exception e)
        {
            // The file's own description is appended to the message, and the original exception is
            // kept as the inner exception.
            var nature = MxfFileDiagnosis.Describe(_paths[i]);
            throw new IOException(PlaybackBlockExplainer.ReelFailure(i, _paths.Count, _paths[i],
                PlaybackBlockExplainer.TidyDetail(e.Message) + (nature.Length > 0 ? " " + nature : "")), e);
        }
    }
    public string? PreviewNote { get; private set; }

    /// <summary>Settings "4K playback": Auto follows the machine, Reduced forces, Full holds.
    /// The measurement is read at every open.</summary>
    public FourKMode FourK { get; set; }
    public double FourKMeasuredFps { get; set; }

    /// <summary>The open essence is about 4K wide (found by the probe decode at open).</summary>
    public bool Is4K { get; private set; }

    /// <summary>A number was established for the currently open DCP by the quiet-time
    /// calibration.</summary>
    public event Action<double>? FourKMeasured;

    /// <summary>Full-resolution 4K on Auto dropped frames in two windows, so the next play
    /// is demoted to 1/2; carries the rate shown. The host adopts the value.
    /// </summary>
    public event Action<double>? FourKFellBack;

    /// <summary>
    /// Lowres 1 is half size, 2 a quarter, 3 or more an eighth; 0 or below reads as "reduced".
    /// </summary>
    private static string FourKNote(int reduction) => "4K — " + reduction switch
    { 1 => "1/2", 2 => "1/4", >= 3 => "1/8", _ => "reduced" } + " preview";

    public long TotalFrames { get; private set; }
    /// <summary>
    /// Rounded and at least 1. For example, 23.976 gives 24.
    /// </summary>
    public int FpsInt => Math.Max(1, (int)Math.Round(Fps));
    public long PositionFrame => _frame;
    public int VideoWidth => _w;
    public int VideoHeight => _h;
    public bool IsPlaying => _playing || _pending;
    /// <summary>VSync pacing is live right now: the hub may park it while the clock has nothing due.</summary>
    public bool VsyncActive => VsyncPacing && _playing && _speed == 1 && !_reverse && !_slow;

    /// <summary>Playhead time in seconds, derived from the engine so it stays honest under jitter.
    /// Prefers the audio playback position when a sidecar audio stream is running; otherwise the
    /// frame clock. Used for audio-only playhead scrubbing (transference §4.8).</summary>
    public double PlayheadSeconds
    {
        get
        {
            double frameClock = (_playSw?.ElapsedMilliseconds ?? 0) / 1000.0;
            // With audio running, the time is the samples played divided by 48,000. For example,
            // 96,000 samples gives 2.0 s.
            double elapsed = _audioActive ? (_audio is { } ar ? ar.FramesPlayed / (double)AudioRate : frameClock) : frameClock;
            return _playStartSec + elapsed;
        }
    }

    /// <summary>
    /// VSync presentation: takes the newest cached frame at or before <paramref name="want"/>,
    /// drops every cached frame up to it and moves the playhead there. False when none is ready.
    /// </summary>
    public bool TryTakeReadyUpTo(long want, out RaldenixImage img, out long index)
    {
        img = default!;
        index = -1;
        if (_disposed || want < 0) return false;
        lock (_pfSync)
        {
            long best = -1;
            // Picks the newest cached frame not after want. For example, with frames 10, 12 and 15
            // cached and want 14, frame 12 is taken and 10 and 12 are dropped.
            foreach (var k in _pfCache.Keys) if (k <= want && k > best) best = k;
            if (best < 0) return false;
            var entry = _pfCache[best];
            img = new RaldenixImage(entry.w, entry.h, entry.w * 4, entry.bgra).WithVideoMonitor(entry.video).WithSource("the DCP");
            index = best;
            List<long>? stale = null;
            // Keys are collected first because a Dictionary cannot be modified while it is
            // enumerated. The taken frame and everything before it are removed, so only later
            // frames remain.
            foreach (var k in _pfCache.Keys) if (k <= best) (stale ??= new()).Add(k);
            if (stale != null) foreach (var k in stale) _pfCache.Remove(k);
        }
        // Written outside the lock; the workers read it for back-pressure.
        _frame = index;
        return true;
    }

    // ---- Audio monitoring sidecar (48 kHz PCM lifted with the picture; playback only) ----
    /// <summary>Opens the 48 kHz PCM reader that tracks the picture.
    /// The host supplies this only when the DCP carries PCM essence, and it gates the play path.</summary>
    public Func<IPcmFrameReader>? AudioFactory { get; set; }

    /// <summary>
    /// Monitoring volume 0..300 (% of unity; above 100 is digital boost).
    /// </summary>
    public void SetVolume(int pct) { _volPct = pct < 0 ? 0 : pct > 300 ? 300 : pct; ApplyGain(); }
    public void SetMute(bool mute) { _mute = mute; ApplyGain(); }

    /// <summary>Pushes volume+mute to the live renderer gain (applies mid-play, main-thread change;
    /// the audio thread reads it there). No-op until/after the stream exists.</summary>
    private void ApplyGain()
    {
        // Mute forces gain 0; otherwise the gain is percent over 100, so 150 gives 1.5.
        try { _audio?.SetGain(_mute ? 0f : _volPct / 100f); } catch { }
    }

    /// <summary>
    /// Every log line is posted to the UI thread. Neither the post nor the callback can throw into
    /// the caller.
    /// </summary>
    private void L(string s) { try { global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { try { _log?.Invoke(s); } catch { } }); } catch { } }

    /// <summary>Every ~5 s while playing, log the achieved rate and where the frame budget went (read off the
    /// worker thread, convert run on the UI thread). Says which leg to shrink.</summary>
    private void MaybeReportPerf()
    {
        long now = Environment.TickCount64;
        // The first call of a run only sets the baseline and returns; PlayLoop zeroes _perfLastMs
        // so this happens at each play start.
        if (_perfLastMs == 0) { _perfLastMs = now; _perfDropBase = Interlocked.Read(ref _dropped); Interlocked.Exchange(ref _tFrames, 0); Interlocked.Exchange(ref _tRead, 0); Interlocked.Exchange(ref _tDecode, 0); Interlocked.Exchange(ref _tConvert, 0); Interlocked.Exchange(ref _tCacheHits, 0); Interlocked.Exchange(ref _tPfDecode, 0); Interlocked.Exchange(ref _tPfFrames, 0); Interlocked.Exchange(ref _tPfRead, 0); Interlocked.Exchange(ref _pfReadMaxTicks, 0); Interlocked.Exchange(ref _pfDecMaxTicks, 0); Interlocked.Exchange(ref _tMisses, 0); Interlocked.Exchange(ref _tInline, 0); _depthMin = int.MaxValue; _gcPauseBase = GC.GetTotalPauseDuration(); _gen2Base = GC.CollectionCount(2); _allocBase = GC.GetTotalAllocatedBytes(); return; }
        // Windows are 5 s long; earlier calls return without touching the counters.
        if (now - _perfLastMs < 5000) return;
        long tF = Interlocked.Exchange(ref _tFrames, 0), tR = Interlocked.Exchange(ref _tRead, 0), tD = Interlocked.Exchange(ref _tDecode, 0), tC = Interlocked.Exchange(ref _tConvert, 0);
        long drop = Interlocked.Read(ref _dropped); long dropWin = drop - _perfDropBase; _perfDropBase = drop;
        double secs = (now - _perfLastMs) / 1000.0; _perfLastMs = now;
        // A window with no frames shown logs nothing and skips the health check, although its
        // counters were already reset above.
        if (tF <= 0 || secs <= 0) return;
        // 4K policy: Auto at full resolution that drops frames is demoted for the next play,
        // on the second dropping window, so one congested second cannot flip it.
        if (Is4K && _lowres == 0 && _baseLowres == 0 && FourK == FourKMode.Auto && dropWin > 0 && ++_fourKStrikes == 2)
        {
            // The strike count is reset only at play start, not by a clean window, so any second
            // dropping window of a run qualifies. The test for exactly 2 fires once per run.
            _demoteNextPlay = true;
            double seen = tF / secs;
            L("[direct] full-res 4K dropped frames in two windows -- next play uses 1/2 (Auto)");
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { try { FourKFellBack?.Invoke(seen); } catch { } });
        }
        // Stopwatch ticks to milliseconds. At a frequency of 10,000,000 a tick is 0.0001 ms.
        double msPerTick = 1000.0 / Stopwatch.Frequency;
        double r = tR * msPerTick / tF, d = tD * msPerTick / tF, c = tC * msPerTick / tF;
        // Per-frame budget. For example, 24 fps gives 41.7 ms.
        double budget = 1000.0 / (Fps > 0 ? Fps : 24);
        long cacheHits = Interlocked.Exchange(ref _tCacheHits, 0);
        long pfF = Interlocked.Exchange(ref _tPfFrames, 0), pfD = Interlocked.Exchange(ref _tPfDecode, 0), pfR = Interlocked.Exchange(ref _tPfRead, 0);
        long pfRmax = Interlocked.Exchange(ref _pfReadMaxTicks, 0), pfDmax = Interlocked.Exchange(ref _pfDecMaxTicks, 0);
        long misses = Interlocked.Exchange(ref _tMisses, 0), inline = Interlocked.Exchange(ref _tInline, 0);
        // int.MaxValue means no frame was sampled in the window, and is printed as 0.
        int depth = _depthMin; _depthMin = int.MaxValue;   // the window's low-water mark, read and reset each 5 s
        var lines = new string[5];
        lines[0] = string.Format("[perf] direct r{0}: {1:0.0} fps shown, {2} dropped in {3:0.0}s | avg ms/frame: read {4:0.0} + decode {5:0.0} + convert {6:0.0} = {7:0.0} (budget {8:0.0})",
            _lowres, tF / secs, dropWin, secs, r, d, c, r + d + c, budget);
        lines[1] = cacheHits > 0 ? " | prefetch " + cacheHits + "/" + tF + " hits" : "";
        lines[2] = pfF > 0 ? string.Format(" | {0} workers {1:0} ms/frame -> {2:0.0} fps decoded",
            PrefetchWorkers, pfD * msPerTick / pfF, pfF / secs) : "";
        // Worker decode time is shown as the total minus the read, because the worker total spans
        // read, decode and convert together.
        lines[3] = pfF > 0 ? string.Format(" | [D-348] worker read {0:0.0} (max {1:0}) decode {2:0.0} (max {3:0}) ms | dry {4}, inline {5} | buffer min {6}/{7}",
            pfR * msPerTick / pfF, pfRmax * msPerTick, (pfD - pfR) * msPerTick / pfF, pfDmax * msPerTick,
            misses, inline, depth == int.MaxValue ? 0 : depth, PrefetchDepth) : "";
        lines[4] = PerfSystemTail();
        L(string.Concat(lines));
        // The health assessment reads the real play loop the user watched.
        CheckHealth(secs, budget);
    }

    private string PerfSystemTail()
    {
        try
        {
            var pause = GC.GetTotalPauseDuration();
            int gen2 = GC.CollectionCount(2);
            // GC figures are deltas since the previous window; the bases move forward each time.
            double pauseMs = (pause - _gcPauseBase).TotalMilliseconds;
            int collections = gen2 - _gen2Base;
            _gcPauseBase = pause; _gen2Base = gen2;
            long allocated = GC.GetTotalAllocatedBytes();
            double allocMB = (allocated - _allocBase) / (1024.0 * 1024.0);
            _allocBase = allocated;
            var thermal = SelreRa.Avalonia.Common.Telemetry.SystemProbe.Thermal();
            // Thermal state is printed only from Fair upwards.
            return " | gc pause " + pauseMs.ToString("0") + " ms, " + collections + " full, "
                + allocMB.ToString("0") + " MB allocated | pool queue " + ThreadPool.PendingWorkItemCount
                + ((int)thermal >= (int)ThermalLevel.Fair ? " | thermal " + PlaybackHealth.Describe(thermal) : "")
                + (SelreRa.Avalonia.Common.Telemetry.SystemProbe.LowPower() ? " | LOW POWER MODE" : "");
        }
        catch { return ""; }
    }

    /// <summary>
    /// Assesses the live play window and logs the named condition when it
    /// changes (or every window under verbose tracing); two consecutive can't-keep-up
    /// windows raise CantKeepUp once per run. Speed/reverse/slow windows are the user's
    /// operating mode, not a claim failure, so they stay silent.
    /// </summary>
    private void CheckHealth(double secs, double budget)
    {
        // Shuttle, reverse and slow runs are never assessed, so their windows never count toward
        // CantKeepUp.
        if (_speed != 1 || _reverse || _slow) return;
        try
        {
            var rep = PlaybackHealth.Assess(Trace.Summarize(secs * 1000.0, budget, PrefetchWorkers), Conditions());
            if (rep.Kind == PlaybackHealthKind.NotEnoughData) return;
            if (rep.Kind != _lastHealth || VerboseTrace)
            {
                _lastHealth = rep.Kind;
                L("[health] " + string.Join(" | ", rep.Lines()));
            }
            if (rep.CantKeepUp)
            {
                // Two windows in a row are needed, because any good window resets the count.
                // _warnedThisRun, reset at play start, limits the event to once per run.
                if (++_cantWindows >= 2 && !_warnedThisRun)
                {
                    _warnedThisRun = true;
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { try { CantKeepUp?.Invoke(rep); } catch { } });
                }
            }
            else _cantWindows = 0;
        }
        catch { }
    }

    /// <summary>J2K decodes the main thread has skipped past -- the continuous perceptual-fluidity metric (transference §2.15 Metric 1).</summary>
    public long DroppedFrames => Interlocked.Read(ref _dropped);

    /// <summary>
    /// Background read-ahead worker: keeps up to PrefetchDepth frames decoded ahead of
    /// the play point so the UI thread's DecodeAndPresent finds them in the cache instead of
    /// blocking on the J2K decode. Owns its own reader + decoder (concurrent with the main
    /// thread's). Stops when its CancellationToken fires or past the end.
    /// </summary>
    private void PrefetchLoop(CancellationToken ct, int gen)
    {
        IMxfFrameReader? reader = null;
        SelreRa.Core.DCP.Decode.OpenJpegDecoder? dec = null;
        try
        {
            if (_factory == null || _paths.Count == 0) return;
            reader = _paths.Count == 1
                ? _factory(_paths[0])
                : new StitchedMxfFrameReader(_paths.Select(p => _factory(p)).ToList());
            dec = new SelreRa.Core.DCP.Decode.OpenJpegDecoder(PrefetchThreads) { ReuseBuffers = true };
            long total = TotalFrames;
            while (!ct.IsCancellationRequested)
            {
                long f = Interlocked.Increment(ref _pfClaim) - 1;   // claim the next unclaimed frame
                // Each claim is unique because it comes from Increment minus one. After this check
                // the worker waits while its frame is more than PrefetchDepth past the playhead.
                // For example, with _frame 100 and depth 6, frame 107 waits until the playhead
                // reaches 101.
                if (f >= total) break;
                while (!ct.IsCancellationRequested && f - Interlocked.Read(ref _frame) > PrefetchDepth) Thread.Sleep(2); // buffer full: wait until the play point advances
                if (ct.IsCancellationRequested) break;
                // keep-ahead: never decode a frame the play point has already shown or passed
                // (that is a full J2K decode thrown away).
                if (f > Interlocked.Read(ref _frame))
                {
                    long t0 = Stopwatch.GetTimestamp();
                    byte[] frame = reader.ReadFrame((int)f);
                    Interlocked.Add(ref _bytesRead, frame.Length);
                    long t1 = Stopwatch.GetTimestamp();
                    var xyz = dec.Decode(frame, _lowres);
                    var bgra = _bgraPool.Rent(xyz.Width * xyz.Height * 4);
                    XyzColorConverter.ConvertToBgra32(xyz, bgra);
                    var twin = VideoMonitorTwin(xyz);
                    // t0..t1 is the read and t1..t2 is decode plus convert. The decode total added
                    // below spans t0..t2 with the read included.
                    long t2 = Stopwatch.GetTimestamp();
                    // Breakdown of how heavy decode is on the worker pool
                    Interlocked.Add(ref _tPfDecode, t2 - t0);
                    Interlocked.Add(ref _tPfRead, t1 - t0);   // per-worker read ticks (demand-read budget)
                    Max(ref _pfReadMaxTicks, t1 - t0);         // worst single read -> a dry-buffer stall spike (read vs J2K)
                    Max(ref _pfDecMaxTicks, t2 - t1);
                    Interlocked.Increment(ref _tPfFrames);
                    Trace.Decode(f, (t1 - t0) * 1000.0 / Stopwatch.Frequency, (t2 - t1) * 1000.0 / Stopwatch.Frequency);
                    // Both the generation and the playhead are read again under the cache lock,
                    // because either may have moved during the decode. A frame that fails either
                    // test is simply not stored.
                    lock (_pfSync)
                    {
                        // a loop/bounce restart bumps _pfGen: never let a pre-restart frame land in the NEW cache.
                        if (gen == Volatile.Read(ref _pfGen) && f > Interlocked.Read(ref _frame)) _pfCache[f] = (bgra, xyz.Width, xyz.Height, twin); // only if still a future frame of THIS run
                    }
                }
            }
        }
        catch (Exception e) { L("[direct] prefetch worker ended: " + e.Message); }
        finally
        {
            // A stopped worker must not claim the flag a successor run owns; the count reset lives in the play loop.
            if (gen == Volatile.Read(ref _pfGen) && Interlocked.Decrement(ref _pfLive) == 0) _pfActive = false;
            try { reader?.Dispose(); } catch { }
            try { dec?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Samples the open timeline and returns its scan data (per-sample
    /// min/avg/max and the derived black spans) for the ruler strip (transference §5.2 /
    /// §5.8 major task group 3). Frames are decoded at the supplied reduced level straight off
    /// the picture essence. Runs its own reader + decoder and never touches the playback state.
    /// </summary>
    public SelreRa.Core.QC.ClipScan? SampleOverview(double samplesPerSecond, int lowres,
        Func<bool> busy, IProgress<double>? progress, CancellationToken ct)
    {
        if (_factory == null || _paths.Count == 0) return null;
        long total = TotalFrames;
        double fps = Fps > 0 ? Fps : 24.0;
        if (total <= 0 || samplesPerSecond <= 0) return null;
        double dur = total / fps;
        // Sample count. For example, 1440 frames at 24 fps is 60 s, which at 2 samples a second
        // gives 120. At least one sample is always taken.
        int n = Math.Max(1, (int)Math.Floor(dur * samplesPerSecond));
        var mins = new float[n]; var avgs = new float[n]; var maxs = new float[n]; var blackN = new bool[n];
        IMxfFrameReader? reader = null;
        SelreRa.Core.DCP.Decode.OpenJpegDecoder? dec = null;
        var sw = Stopwatch.StartNew();
        long wasteMs = 0; int waits = 0;
        try
        {
            reader = _paths.Count == 1
                ? _factory(_paths[0])
                : new StitchedMxfFrameReader(_paths.Select(p => _factory(p)).ToList());
            // A single J2K thread keeps the scan light next to playback.
            dec = new SelreRa.Core.DCP.Decode.OpenJpegDecoder(1);
            for (int i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                long waitStart = Stopwatch.GetTimestamp();
                // A progress value of −1 tells the caller the scan is waiting rather than working.
                DecodeBudget.WaitForQuiet(ct, w =>
                {
                    if (w) { progress?.Report(-1); if (waits == 0) L("[overview] waiting for playback at sample " + i + " of " + n); }
                });
                long waitMs = (long)Stopwatch.GetElapsedTime(waitStart).TotalMilliseconds;
                // Waits of 150 ms or less are not counted as waiting for playback.
                if (waitMs > 150) { wasteMs += waitMs; waits++; }
                while (busy())
                { progress?.Report(-1); Thread.Sleep(250); ct.ThrowIfCancellationRequested(); }
                // Sample i maps to round(i / samplesPerSecond × fps), clamped to the last frame.
                // For example, i 3 at 2 samples a second and 24 fps is frame 36.
                long f = Math.Min(total - 1, (long)Math.Round(i / samplesPerSecond * fps));
                byte[] frame = reader.ReadFrame((int)f);
                byte[] bgra;
                int w, h;
                using (ThreadPrecedence.Register())   // scan is foreground-latency work
                {
                    var xyz = dec.Decode(frame, Math.Clamp(lowres, 0, 5));
                    // A fresh buffer owned by this scan, kept apart from the playback pool.
                    bgra = new byte[xyz.Width * xyz.Height * 4];
                    XyzColorConverter.ConvertToBgra32(xyz, bgra);
                    w = xyz.Width; h = xyz.Height;
                }
                var q = SelreRa.Core.QC.ClipScanner.Read(bgra, w, h);   // one pass -> min/avg/max + black flag
                mins[i] = q.Min; avgs[i] = q.Avg; maxs[i] = q.Max; blackN[i] = q.IsBlack;
                // Progress is reported every fifth sample, then 1 at the end.
                if (i % 5 == 0) progress?.Report((i + 1) / (double)n);
            }
            progress?.Report(1);
            // 1 << lowres is the size divisor, so lowres 2 prints 1/4.
            L("[overview] " + n + " samples at 1/" + (1 << Math.Clamp(lowres, 0, 5)) + " size in "
              + sw.Elapsed.TotalSeconds.ToString("0.0") + "s total, " + (wasteMs / 1000.0).ToString("0.0")
              + "s of it waiting for playback in " + waits + " pause(s); "
              + ((sw.Elapsed.TotalMilliseconds - wasteMs) / n).ToString("0.0") + " ms a frame working ("
              + n + " frames of " + total + ")");
            return new SelreRa.Core.QC.ClipScan(dur, samplesPerSecond, mins, avgs, maxs,
                SelreRa.Core.QC.ClipScanner.BlackSpans(blackN, samplesPerSecond, dur),
                Array.Empty<SelreRa.Core.QC.ClipThumb>(), null);
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception e) { L("[overview] scan stopped: " + e.Message); return null; }
        finally
        {
            try { reader?.Dispose(); } catch { }
            try { dec?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Stable identity of the open package for overview-cache keys: sizes and
    /// timestamps of the picture reels (no file content read).
    /// </summary>
    public string OverviewKey()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var path in _paths)
        {
            try
            {
                var fi = new FileInfo(path);
                sb.Append(path).Append('|').Append(fi.Length).Append('|').Append(fi.LastWriteTimeUtc.Ticks).Append(';');
            }
            catch { sb.Append(path).Append(';'); }
        }
        var bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        // Path, length and write time of each reel go into the key; an unreadable reel contributes
        // only its path. The first 16 bytes of the SHA-256 give a 32-character lowercase hex key.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes), 0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Offline decode benchmark: the throughput CEILING for an explicit (workers x
    /// threadsPerJ2K) config with the transport stopped -- J2K decode only, no prefetch
    /// cache, no playhead logic; each worker opens its own reader and claims frames from a
    /// shared counter. Run on a quiet engine to compare (workers x threads) configs
    /// against the calibration gate.
    /// </summary>
    public double BenchOne(int workers, int threads, long from, int frames, int? lowres = null)
    {
        if (_factory == null || _paths.Count == 0) { L("[bench] no picture reels"); return 0; }
        long total = TotalFrames; if (total <= 0) { L("[bench] not open (TotalFrames=0)"); return 0; }
        if (workers < 1) workers = 1; if (workers > 16) workers = 16;
        if (threads < 1) threads = 1; if (threads > 16) threads = 16;
        if (from < 0 || from >= total) from = 0;
        if (frames < 1) frames = 1;
        // For example, from 100, 120 frames and 150 total gives an end of 150, so 50 frames.
        long last = Math.Min(from + frames, total);   // exclusive end
        if (last - from < 1) { L("[bench] no frames in range"); return 0; }
        Interlocked.Exchange(ref _benchClaim, from);  // frame 0 of the run, not of the clip
        long produced = 0;
        var sw = Stopwatch.StartNew();
        var tasks = new Task[workers];
        for (int w = 0; w < workers; w++)
        {
            tasks[w] = Task.Run(() =>
            {
                IMxfFrameReader? reader = null;
                SelreRa.Core.DCP.Decode.OpenJpegDecoder? dec = null;
                try
                {
                    reader = _paths.Count == 1
                        ? _factory(_paths[0])
                        : new StitchedMxfFrameReader(_paths.Select(p => _factory(p)).ToList());
                    dec = new SelreRa.Core.DCP.Decode.OpenJpegDecoder(threads);
                    while (true)
                    {
                        long f = Interlocked.Increment(ref _benchClaim) - 1;
                        if (f >= last) break;
                        var frame = reader.ReadFrame((int)f);
                        var xyz = dec.Decode(frame, lowres ?? _lowres);
                        var bgra = XyzColorConverter.ConvertToBgra32(xyz);
                        // A frame counts only when the conversion returned pixel bytes.
                        if (bgra.Length > 0) Interlocked.Increment(ref produced);
                    }
                }
                catch (Exception e) { L("[bench] worker ended: " + e.Message); }
                finally
                {
                    try { reader?.Dispose(); } catch { }
                    try { dec?.Dispose(); } catch { }
                }
            });
        }
        // Blocks the caller until every worker has finished.
        Task.WaitAll(tasks);
        sw.Stop();
        double secs = sw.Elapsed.TotalSeconds;
        double fpsOut = secs > 0 ? produced / secs : 0;
        // For example, 4 workers producing 100 frames in 2 s gives 80 ms a frame per worker.
        double msPerFrame = produced > 0 ? secs * 1000.0 * workers / produced : 0;  // per worker
        L(string.Format("[bench] {0}w x {1}t lowres {2}: {3} frames in {4:0.000}s -> {5:0.0} fps CEILING ({6:0.0} ms/frame/worker)",
            workers, threads, lowres ?? _lowres, produced, secs, fpsOut, msPerFrame));
        return fpsOut;
    }

    /// <summary>
    /// Sweep harness: a warm-up pass, then BenchOne over a fixed set of
    /// (workers x threads) configs, for tuning sessions.
    /// </summary>
    public void RunDecodeSweep(long from, int frames)
    {
        try
        {
            if (TotalFrames <= 0 && !Open()) { L("[bench] cannot open for sweep"); return; }
            if (frames < 1) frames = 120;
            L("[bench] === decode sweep: lowres " + _lowres + ", " + frames + " frames from " + from + ", " + TotalFrames + " total, " + Fps.ToString("0.###") + " fps target ===");
            // The warm-up result is discarded.
            BenchOne(3, 3, from, Math.Min(24, frames));                                   // warm-up
            var cfgs = new (int w, int t)[] { (3, 3), (8, 1), (4, 2), (5, 2), (6, 2), (4, 3), (8, 2), (10, 1), (16, 1) };
            foreach (var (w, t) in cfgs)
            {
                if (_disposed) { L("[bench] aborted (decoder disposed)"); return; }
                BenchOne(w, t, from, frames);
            }
            L("[bench] === sweep complete ===");
        }
        catch (Exception e) { L("[bench] sweep failed: " + e.Message); }
    }

    /// <summary>
    /// Calibration: a short full-resolution BenchOne probe on its own workers (no
    /// transport) after the first open, once the preview has settled. A first short pass
    /// warms the decoder and the reader and is not counted.
    /// </summary>
    private void StartFourKCalibration()
    {
        _ = Task.Run(() =>
        {
            try
            {
                Thread.Sleep(1500);   // let the first preview settle
                if (_disposed || _playing) return;
                var plan = PlanFor(0);
                // Measures from a third of the way in, at most frame 240. For example, 600 frames
                // gives 200.
                long from = Math.Min(240, Math.Max(0, TotalFrames / 3));
                BenchOne(plan.Workers, 1, from, 16, lowres: 0);          // warm the decoder and the reader
                if (_disposed || _playing) return;
                // Counted pass: 72 frames at full resolution, one J2K thread per worker, starting
                // right after the 16 warm-up frames.
                double fps = BenchOne(plan.Workers, 1, from + 16, 72, lowres: 0);
                if (fps > 0 && !_disposed)
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { try { FourKMeasured?.Invoke(fps); } catch { } });
            }
            catch (Exception e) { L("[direct] 4K measurement skipped: " + e.Message); }
        });
    }

    /// <summary>A number arrived: remember it and re-read the policy's verdict. Never
    /// mid-play -- an in-flight playback keeps its decode. Returns true when the preview
    /// decode level changed, false for a 2K project, while playing, or when the open
    /// is already at that decode.</summary>
    public bool ApplyFourKMeasurement(double measuredFps)
    {
        FourKMeasuredFps = measuredFps;
        if (!Is4K || _playing) return false;   // 2K never; an in-flight playback keeps its decode
        // Never finer than the host's base level.
        int want = Math.Max(_baseLowres, FourKPolicy.Reduction(FourK, measuredFps, Fps));
        if (want == _lowres) return false;
        _lowres = want;
        // The note stays only while the decode is reduced beyond the base level.
        PreviewNote = want > _baseLowres ? FourKNote(want) : null;
        L("[direct] 4K now plays at " + (want == 0 ? "FULL resolution" : "lowres " + want) + " (this Mac measured " + measuredFps.ToString("0.0") + " fps at full res)");
        return true;
    }

    public void ShowFrame(long frame)
    {
        SelreRa.Core.DCP.DecodeBudget.NoteActivity();   // O-402: interactive work starts here -- background paths back off until playback is quiet
        Interlocked.Exchange(ref _stopAt, -1L);   // O-298: a manual step cancels the pending run-to-frame stop
        if (_playing || _pending) Pause();
        if (_reader == null && !Open()) return;
        // CS-030 tempo: park this and return; the latest wins (coalesce). Never
        // decode inline on the caller -- it blocks the thread that services paint,
        // so stepped scrubbing starves itself. No queue.
        long total = TotalFrames;
        if (frame < 0) frame = 0;
        if (total > 0 && frame > total - 1) frame = total - 1;
        // Coalescing. While a decode is running, a new request only overwrites _showWant, so
        // intermediate frames are skipped and the latest wins.
        lock (_showGate)
        {
            if (_busy) { _showWant = frame; return; }
            _busy = true;
        }
        long run = frame;
        _ = Task.Run(() =>
        {
            while (true)
            {
                try { DecodeAndPresent(run); }
                catch (Exception e) { L("[direct] frame " + run + " failed: " + e.Message); }
                lock (_showGate)
                {
                    // _busy is cleared in the same lock that ShowFrame checks. A request arriving
                    // now either parks here before the drain ends or sees _busy false and starts a
                    // new task, so none is lost.
                    if (_showWant < 0 || _disposed) { _showWant = -1; _busy = false; break; }
                    run = _showWant; _showWant = -1;
                }
            }
        });
        // After this decode claims the lone reader, warm forward from here.
        PrewarmFrom(run);
    }

    /// <summary>
    /// Consumes a read-ahead hit: the cached BGRA for the frame + its dimensions, dropping
    /// every entry at-or-before it so the cache only holds future frames. False = a cache miss
    /// (caller decodes). Lock-held.
    /// </summary>
    private bool TryTakeCached(long f, out byte[] bgra, out int w, out int h, out byte[]? video)
    {
        lock (_pfSync)
        {
            bool hit = _pfCache.TryGetValue(f, out var cached);
            if (hit) { bgra = cached.bgra; w = cached.w; h = cached.h; video = cached.video; }
            else { bgra = Array.Empty<byte>(); w = 0; h = 0; video = null; }
            // Eviction runs on a miss as well: every entry at or before f is dropped whether or
            // not f itself was cached. The cache therefore never keeps frames behind the play
            // point.
            if (_pfCache.Count > 0)
            {
                List<long>? stale = null;
                foreach (var k in _pfCache.Keys) if (k <= f) (stale ??= new()).Add(k);
                if (stale != null) foreach (var k in stale) _pfCache.Remove(k);
            }
            return hit;
        }
    }
    private bool DecodeAndPresent(long f)
    {
        byte[] bgra; int w, h;
        int pfDepth = 0;
        if (_pfActive) { lock (_pfSync) { pfDepth = _pfCache.Count; } if (pfDepth < _depthMin) _depthMin = pfDepth; } // buffer fill at show time -> the 5 s window's low-water mark
        byte[]? video;
        bool cached = TryTakeCached(f, out bgra, out w, out h, out video);
        PresentKind how = cached ? PresentKind.Cache : PresentKind.Decode;
        if (!cached && _pfActive) Interlocked.Increment(ref _tMisses);   // a shown frame the workers had not produced yet
        // While prefetch runs, a miss at or after the first worker frame is given up to
        // PrefetchWaitMs, polling every 1 ms, to land in the cache. Only after that does it decode
        // on the spot.
        if (!cached && _pfActive && f >= _pfFrom && !_disposed)
        {
            // Wait briefly for the worker rather than racing it for the one reader.
            long until = Environment.TickCount64 + PrefetchWaitMs;
            while (!cached && !_disposed && Environment.TickCount64 < until)
            {
                Thread.Sleep(1);
                cached = TryTakeCached(f, out bgra, out w, out h, out video);
            }
        }
        if (cached)
        {
            if (_disposed) return false;   // disposed mid-wait: present nothing
            Interlocked.Increment(ref _tCacheHits);   // perf instrumentation: prefetch coverage
            Interlocked.Increment(ref _tFrames);      // cache hits count toward the perf rate
        }
        else
        {
            how = PresentKind.Inline;
            if (_pfActive) Interlocked.Increment(ref _tInline);   // a duplicate decode on the reader the workers share
            // The inline path uses the single main reader and decoder, so it is serialised with
            // Dispose through _sync. Prefetch workers never touch these; each opens its own.
            Monitor.Enter(_sync);
            try
            {
                var r = _reader; var d = _decoder;
                // Stale-view guard: a disposed reader or decoder produces no frame.
                if (_disposed || r == null || d == null) return false;
                if (f < 0 || f > TotalFrames - 1) return false;
                long tRd = Stopwatch.GetTimestamp();
                var frame = r.ReadFrame((int)f); Interlocked.Add(ref _bytesRead, frame.Length);
                long tDc = Stopwatch.GetTimestamp();
                var xyz = d.Decode(frame, _lowres);
                if (DevFrameHash) DevDumpXyz(f, xyz);   // raw XYZ, BEFORE the shared converter
                long tCv = Stopwatch.GetTimestamp();
                bgra = _bgraPool.Rent(xyz.Width * xyz.Height * 4);
                XyzColorConverter.ConvertToBgra32(xyz, bgra);
                video = VideoMonitorTwin(xyz);
                long tEnd = Stopwatch.GetTimestamp();
                Interlocked.Add(ref _tRead, tDc - tRd); Interlocked.Add(ref _tDecode, tCv - tDc); Interlocked.Add(ref _tConvert, tEnd - tCv); Interlocked.Increment(ref _tFrames);
                w = xyz.Width; h = xyz.Height;
            }
            finally { Monitor.Exit(_sync); }
            // This frame is decoded; raise the worker CLAIM horizon to at least f+1 so a worker
            // that later starts/continues from a low claim cannot claim (and re-decode) this frame.
            // Only ever raises.
            long want = f + 1;
            // Compare-and-swap loop. It retries while another thread moved the claim and stops
            // once the claim is already at or above f+1, so the claim never moves backwards.
            for (long cur = Interlocked.Read(ref _pfClaim); cur < want;)
            {
                long prev = Interlocked.CompareExchange(ref _pfClaim, want, cur);
                if (prev == cur) break;
                cur = prev;
            }
        }
        if (!_sessionOpen || _w != w || _h != h) { _sink.BeginSession(w, h, Fps); _sessionOpen = true; _w = w; _h = h; }
        double fpsV = Fps;
        var pos = fpsV > 0 ? TimeSpan.FromSeconds(f / fpsV) : TimeSpan.Zero;
        if (DevFrameHash) LogFrameHash(f, how, bgra, w, h);
        _sink.PresentFrame(new RaldenixImage(w, h, w * 4, bgra).WithVideoMonitor(video).WithSource("the DCP"), pos);
        // The pixel buffer goes back to the pool as soon as PresentFrame returns, so the next Rent
        // of the same size may hand it out again and overwrite it.
        _bgraPool.Return(bgra);
        if (video != null) _bgraPool.Return(video);   // same size class: whichever twin rents next reuses it
        // Set after presenting. The workers' back-pressure and keep-ahead checks read this value.
        _frame = f;
        if (_playing) NoteShown(f, pfDepth, how);     // perf instrumentation: actual realized rate while playing
        return true;
    }

    /// <summary>Frame-pixel probe: with SELRERA_DEV_FRAMEHASH=1 each shown frame logs
    /// an FNV-1a hash of its presented BGRA8 plus how it was presented; when
    /// SELRERA_DEV_FRAMEDUMP names a directory the BGRA8 is also written as
    /// f{N}_{W}x{H}.bgra. Zero cost unless the env var is set.</summary>
    private static readonly bool DevFrameHash = Environment.GetEnvironmentVariable("SELRERA_DEV_FRAMEHASH") == "1";

    /// <summary>
    /// Channel proof dump.
    /// With SELRERA_DEV_FRAMEDUMP set, writes the decoder's raw XYZ for an inline-decoded
    /// frame as f{N}_WxH.xyz12: each sample as a little-endian uint16 12-bit count
    /// (value x 4095). Runs BEFORE the shared converter, so "the J2K decode is correct" is a
    /// statement about this file alone. Dev-only.
    /// </summary>
    private static void DevDumpXyz(long f, SelreRa.Core.DCP.Decode.XyzFrame xyz)
    {
        string? dir = Environment.GetEnvironmentVariable("SELRERA_DEV_FRAMEDUMP");
        if (dir is not { Length: > 0 }) return;
        try
        {
            var data = new byte[xyz.Pixels.Length * 2];
            // Two bytes per sample, low byte first (little-endian).
            for (int i = 0, o = 0; i < xyz.Pixels.Length; i++, o += 2)
            {
                int v = (int)(xyz.Pixels[i] * 4095f + 0.5f);   // 12-bit count (the encoding's precision)
                data[o] = (byte)v; data[o + 1] = (byte)(v >> 8);
            }
            File.WriteAllBytes(Path.Combine(dir, "f" + f + "_" + xyz.Width + "x" + xyz.Height + ".xyz12"), data);
        }
        catch { }
    }
    private void LogFrameHash(long f, PresentKind how, byte[] bgra, int w, int h)
    {
        // FNV-1a 64: each byte is XORed in, then multiplied by the prime; the hash covers exactly
        // the frame's w × h × 4 bytes.
        const long fnvOffset = unchecked((long)0xcbf29ce484222325UL), fnvPrime = 0x100000001b3;
        ulong h64 = unchecked((ulong)fnvOffset);
        int n = w * h * 4;
        for (int i = 0; i < n; i++) { h64 ^= bgra[i]; h64 *= (ulong)fnvPrime; }
        L("[framehash] f=" + f + " how=" + how + " lowres=" + _lowres + " " + w + "x" + h + " hash=" + h64.ToString("x16"));
        string? dir = Environment.GetEnvironmentVariable("SELRERA_DEV_FRAMEDUMP");
        if (dir is { Length: > 0 })
        {
            try
            {
                File.WriteAllBytes(System.IO.Path.Combine(dir, "f" + f + "_" + w + "x" + h + ".bgra"), bgra.AsSpan(0, n).ToArray());
            }
            catch { }
        }
    }
    /// <summary>
    /// Per-frame playback observation (transference §2.15):
    /// the shown frame's source, buffer depth at show time, and the gap since the previous
    /// frame -- recorded into the playback trace. Stalls breaching two budget intervals,
    /// and frames not taken from the cache, are echoed live (at most one line per ~2 s).
    /// </summary>
    private void NoteShown(long f, int depthNow, PresentKind how)
    {
        bool engaged = _pfActive;
        // Without prefetch there is no buffer to miss, so every frame is recorded as shown from
        // the cache.
        if (!engaged) how = PresentKind.Cache;
        if (_firstOfRun) { _firstOfRun = false; how = PresentKind.Cache; } // the run's own first frame is not a question of playback feel
        double gap = Trace.Present(f, engaged ? Math.Min(depthNow, PrefetchDepth) : 0, engaged ? PrefetchDepth : 0, how);
        if (_speed != 1 || _reverse || _slow) return;   // operating modes are not verdicts
        double budget = 1000.0 / (Fps > 0 ? Fps : 24.0);
        // A frame counts as slow when it arrives more than two frame budgets after the previous
        // one. At 24 fps that is over 83.3 ms.
        bool slowFrame = gap > budget * 2;
        if (how == PresentKind.Cache && !slowFrame) return;   // prefetch hit on time: nothing to say
        // Live echo: bounded to one detailed line per ~2 s during a run (the coalesced count rides along).
        long now = Environment.TickCount64;
        // At most one detailed line per 2 s; frames inside that interval are only counted and
        // reported with the next line.
        if (now - _lastStallMs < 2000) { _stallsQuiet++; return; }
        string quiet = _stallsQuiet > 0 ? " (+" + _stallsQuiet + " more since the last stall line)" : "";
        _stallsQuiet = 0; _lastStallMs = now;
        string cause = how switch
        {
            PresentKind.Decode => "the buffer was empty, waited for it",
            PresentKind.Inline => "not decoded in time, decoded on the spot",
            _ => "shown late"
        };
        var summary = Trace.Summarize(2000, budget, PrefetchWorkers);
        L("[stall] frame " + f + " (" + PlaybackTrace.Media(f, Fps) + "): " + cause
          + ", " + gap.ToString("0") + " ms after the previous frame" + quiet
          + " | last 2 s: " + summary.Describe());
        if (VerboseTrace)
            foreach (var row in Trace.Table(2000, budget, Fps))
                L("[stall]   " + row);
    }

    /// <summary>The situation under which the open program plays, as the rules of
    /// playback health judge it: the project's own edit rate, the storage and
    /// thermal reality underneath it, and the buffer the plan this Mac affords.
    /// Storage is whatever DescribeStorage detected and remembered for this open.</summary>
    public PlaybackConditions Conditions()
    {
        // Storage reads as unknown until DescribeStorage has run for this instance.
        var (kind, fs, _) = _storage ?? (StorageKind.Unknown, "", "");
        return new PlaybackConditions(
            Fps > 0 ? Fps : 24,
            kind, fs,
            SelreRa.Avalonia.Common.Telemetry.SystemProbe.Thermal(),
            SelreRa.Avalonia.Common.Telemetry.SystemProbe.LowPower(),
            BufferFramesSetting <= 0,
            PrefetchDepth, PlanFor(0).Frames);
    }

    public string DescribeStorage()
    {
        // Probed on the first call only; later calls reuse the stored result.
        if (_storage == null && _paths.Count > 0)
            _storage = SelreRa.Avalonia.Common.Telemetry.SystemProbe.Storage(_paths[0]);
        var (kind, fsType, where) = _storage ?? (StorageKind.Unknown, "", "");
        return PlaybackHealth.Describe(kind, fsType) + (where.Length > 0 ? " at " + where : "");
    }

    private (StorageKind kind, string fsType, string where)? _storage;   // remembered once per open

    /// <summary>The playback diagnosis block -- what the buffer and the
    /// workers are, what was just presented, what was dropped and waited for, and
    /// what sits under the media -- ready to paste or to reproduce a frame against.</summary>
    public IReadOnlyList<string> StutterReport(double windowMs = 10000)
    {
        // After playback stops the last window is all empty by accident of time, so
        // the window ends at the last frame that was shown (up to ~50 s, never
        // more) and says where it now stands.
        double stopped = Trace.LastPresentMs < 0 ? 0
            : Math.Clamp(Trace.NowMs - Trace.LastPresentMs, 0, 50000);
        // The window is stretched back by the time since the last frame. For example, 10 s
        // requested and stopped 3 s ago reads 13 s.
        double effective = windowMs + stopped;
        double budget = 1000.0 / (Fps > 0 ? Fps : 24.0);
        var summary = Trace.Summarize(effective, budget, PrefetchWorkers);
        var report = new List<string>();
        report.Add("marked at frame " + _frame + " (" + PlaybackTrace.Media(_frame, Fps) + ")" + (IsPlaying ? " while playing" : stopped > 0 ? ", " + (stopped / 1000.0).ToString("0.0") + " s after playback stopped" : ""));
        report.Add("last " + (windowMs / 1000.0).ToString("0") + " s: " + summary.Describe());
        // The verdict first -- then the standing facts the same window
        // was read against, so nothing has to be added up by hand.
        var health = PlaybackHealth.Assess(summary, Conditions());
        foreach (var line in health.Lines()) report.Add("health: " + line);
        report.Add("media on " + DescribeStorage() + " | " + SelreRa.Avalonia.Common.Telemetry.SystemProbe.State());
        if (LastPlan is { } plan)
            report.Add("buffer " + (plan.IsAuto ? "auto " : "") + plan.Describe()
                       + " | decode " + PrefetchWorkers + " worker(s) x " + PrefetchThreads + " thread(s)"
                       + " | RES r" + _lowres);
        report.AddRange(Trace.Table(effective, budget, Fps));
        return report;
    }

    /// <summary>Reverse playback active (transference §2.14 Area 5).</summary>
    public bool IsReverse => _reverse;
    /// <summary>Slow-mo playback active (1/4 rate, both directions).</summary>
    public bool IsSlow => _slow;
    public int ShuttleSpeed => _speed;

    public void SetLoop(int mode) { _loop = mode < 0 ? 0 : mode > 2 ? 2 : mode; } // 0 off, 1 loop, 2 bounce

    /// <summary>In/out range for looping (source timeline frames); negative = clip start/end.</summary>
    public void SetLoopRange(long inF, long outF) { _rangeIn = inF; _rangeOut = outF; }

    /// <summary>Stop forward playback before showing a frame past <paramref name="frame"/>; -1 = none. O-298.</summary>
    public void StopAt(long frame) { Interlocked.Exchange(ref _stopAt, frame); }

    /// <summary>Forward playback reached the StopAt frame and stopped.</summary>
    public event Action<long>? StoppedAt;

    public void TogglePlay()
    {
        if (_playing || _pending) { Pause(); return; }
        Play(_frame);
    }

    private volatile int _loop;       // 0 off, 1 loop at out, 2 bounce (ping-pong in<->out)
    private int _baseLowres;
    /// <summary>
    /// Dropping windows of full-resolution 4K on Auto in the current run; the
    /// second one demotes the next play to 1/2.
    /// </summary>
    private int _fourKStrikes;
    private volatile bool _demoteNextPlay;   // applied at the next play start
    private long _rangeIn = -1, _rangeOut = -1;

    /// <summary>4K probe at open: -1 = off, 0 or more = probe the essence width and apply
    /// the 4K policy.</summary>
    public int Direct4kReduction { get; set; } = -1;

    /// <summary>Real content rate for timing/audio math (read at open).</summary>
    public double Fps { get; private set; } = 24.0;
    private long _benchClaim = -1;      // shared frame claim across benchmark workers (independent of the user playhead)
    private long _stopAt = -1;          // O-298: actual run-to-frame stop; -1 = none.

    public OnDemandDecoder(Func<string, IMxfFrameReader>? factory, IReadOnlyList<string> paths, IVideoOutput sink, int lowres, Action<string>? log)
    {
        _factory = factory; _paths = paths; _sink = sink; _log = log;
        // Lowres is clamped to 0..3.
        _lowres = lowres < 0 ? 0 : lowres > 3 ? 3 : lowres;
    }

    public void Play(long fromFrame)
    {
        Interlocked.Exchange(ref _stopAt, -1L);   // O-298: a fresh Play is a fresh run -- no stale stop
        if (_playing) return;
        // At or past the last frame, play starts again from frame 0.
        if (TotalFrames > 0 && fromFrame >= TotalFrames - 1) fromFrame = 0;   // O-301: play from Start when the playhead is parked at the end
        StartLoop(fromFrame, 1, false, false);
    }
    public int Speed => _speed;       // forward picture rate multiplier 1..5 (valid only while _playing)
    public bool Reverse => _reverse;  // current shuttle direction

    /// <summary>
    /// Engage the shuttle at an explicit speed right now, clamped 1..5, forward or reverse.
    /// </summary>
    public void ShuttleAt(int speed, bool reverse)
    {
        Shuttle(Math.Clamp(speed, 1, 5), reverse, false);
    }

    /// <summary>Right-arrow parity: forward 1x; a repeat while already forward speeds 1x->2x->...->5x (cap).</summary>
    public void ShuttleForward() => Shuttle(SameShuttle(false, false) ? Math.Min(_speed + 1, 5) : 1, false, false);
    /// <summary>Left-arrow parity: reverse at 1x; a repeat while already reversing speeds 1x->...->5x.</summary>
    public void ShuttleReverse() => Shuttle(SameShuttle(true, false) ? Math.Min(_speed + 1, 5) : 1, true, false);
    /// <summary>Slow-mo forward: 1/4 rate at unity speed.</summary>
    public void SlowForward() => Shuttle(1, false, true);
    /// <summary>Slow-mo reverse: 1/4 rate at unity speed.</summary>
    public void SlowReverse() => Shuttle(1, true, true);
    /// <summary>True when the already-running shuttle is the same direction AND the same rate mode (forward-speed vs slow-mo).</summary>
    private bool SameShuttle(bool reverse, bool slow) => (_playing || _pending) && _reverse == reverse && _slow == slow;
    /// <summary>
    /// (Re)start the play loop in the given direction and speed, preserving the current
    /// frame. If already playing (any direction/speed), hand off to a fresh StartLoop after the
    /// current loop exits. Slow-mo: rate = fps*speed/4.
    /// </summary>
    private void Shuttle(int speed, bool reverse, bool slow)
    {
        if (_disposed) return;
        long cur = _frame;                       // continue from exact viewer position (scrub resume)
        _speed = speed; _reverse = reverse; _slow = slow;
        if (_playing)
        {
            // Handoff. _pending marks a restart as wanted and the running loop is cancelled. The
            // task below waits up to 2 s for the loop's finally to clear _playing, then starts
            // only if nothing cleared _pending in between; Pause clears it.
            _pending = true;
            try { _cts?.Cancel(); } catch { }
            _ = Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                while (_playing && sw.ElapsedMilliseconds < 2000) Thread.Sleep(5);
                // StartLoop returns without starting while _playing is still set, so a loop that
                // outlasts the 2 s wait leaves no new run behind.
                if (_pending) StartLoop(cur, speed, reverse, slow);
            });
            return;
        }
        StartLoop(cur, speed, reverse, slow);
    }

    /// <summary>Begin a background playback loop at <paramref name="from"/> in the given direction,
    /// speed and slow-mode (<paramref name="speed"/> 1-5: forward multiplier; <paramref name="reverse"/>
    /// = backward; <paramref name="slow"/> = 1/4 real-time). Owns its own CancellationTokenSource
    /// (field <see cref="_cts"/>) and sets <see cref="_playing"/>. No-op if already playing.</summary>
    private void StartLoop(long from, int speed, bool reverse, bool slow)
    {
        if (_playing || _disposed) return;
        StopPrewarm();   // user intent takes the workers back
        if (_reader == null && !Open()) { _pending = false; return; }
        long total = TotalFrames;
        if (total <= 0) { _pending = false; return; }
        long start = from < 0 ? 0 : from > total - 1 ? total - 1 : from;
        _speed = speed < 1 ? 1 : speed > 5 ? 5 : speed; _reverse = reverse; _slow = slow;
        var cts = new CancellationTokenSource();
        _cts = cts;
        // IsPlaying reads _playing or _pending, so setting _playing before clearing _pending keeps
        // IsPlaying true through the whole handoff.
        _playing = true;
        _pending = false;
        _ = Task.Run(() => PlayLoop(start, _speed, reverse, slow, cts));
    }

    /// <summary>Stop the play loop. No-op if not playing.
    /// Cancels the loop's <see cref="CancellationTokenSource"/>; settable from main thread.</summary>
    public void Pause()
    {
        Interlocked.Exchange(ref _stopAt, -1L);   // an explicit pause cancels a pending run-to-frame stop (O-298)
        _pending = false;
        try { _cts?.Cancel(); } catch { }
    }

    /// <summary>Schedules a playback restart at <paramref name="from"/> once the current loop exits
    /// (reuses the shuttle pending/handoff pattern). Used by loop wrap-around and bounce.</summary>
    private void RestartAt(long from, int speed, bool reverse, bool slow, CancellationTokenSource own)
    {
        // Called from inside PlayLoop on its own token. The loop returns straight after, its
        // finally clears _playing, and only then does the waiting task start the next run.
        _pending = true;
        try { own.Cancel(); } catch { }
        _ = Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            while (_playing && sw.ElapsedMilliseconds < 2000) Thread.Sleep(5);
            if (_pending) StartLoop(from, speed, reverse, slow);
        });
    }

    /// <summary>
    /// Background play loop: paces one frame at a time at
    /// <c>Fps × speed [× slow-mo 1/4]</c> from <paramref name="start"/>, decodes and presents via
    /// <see cref="DecodeAndPresent"/> (or, under VSync pacing, only advances the clock while the
    /// host presents from the cache). Forward or reverse by <paramref name="reverse"/>.
    /// </summary>
    private void PlayLoop(long start, int speed, bool reverse, bool slow, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        _perfLastMs = 0; // perf instrumentation: reset the 5 s realized-rate window at play start
        Trace.BeginRun(); _firstOfRun = true; _stallsQuiet = 0; _lastStallMs = 0; _cantWindows = 0; _warnedThisRun = false; _lastHealth = PlaybackHealthKind.NotEnoughData; // per-run stall/health echo state
        AudioRenderer? ren = null; CancellationTokenSource? pfCts = null; _audioActive = false;
        System.Runtime.GCLatencyMode? gcMode = null;   // no blocking gen-2 pause inside an uninterrupted 1x forward pass.
        var budget = DecodeBudget.HoldForPlayback();   // yields to GPU-grid marks and scan while the video runs
        try
        {
            // Frames per second of the clock. For example, 24 fps at speed 3 gives 72, and slow
            // mode at speed 1 gives 6.
            double fps = Fps; double pace = fps * speed / (slow ? 4.0 : 1.0);
            bool vsyncOn = VsyncPacing && speed == 1 && !reverse && !slow;
            // The previous GC latency mode is kept so the finally block can restore it; only a 1x
            // forward run changes it.
            if (speed == 1 && !reverse && !slow) { gcMode = System.Runtime.GCSettings.LatencyMode; System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency; }
            // A demotion raised by the previous run applies once, here. It reduces to at least 1/2
            // and never finer than the host's base level.
            if (_demoteNextPlay && Is4K) { _demoteNextPlay = false; _lowres = Math.Max(_baseLowres, 1); PreviewNote = FourKNote(_lowres); }
            _fourKStrikes = 0;
            bool usePf = PrefetchEnabled || vsyncOn;   // vsync scheduler requires the cache; the bit is never persisted
            // O-306: the buffer and the decode workers are sized once per run from the
            // machine, the open project and the user's length preference.
            // The plan has one home (PlaybackBufferPlan.For) and the settings panel
            // quotes it from there.
            if ((speed == 1 && !reverse && !slow))
            {
                // Buffer depth, workers and threads are re-planned only for a 1x forward run.
                // Shuttle and slow runs keep the sizes of the last such run.
                var plan = PlanFor(BufferFramesSetting);
                _prefetchDepth = plan.Frames;
                _prefetchWorkers = DecodeWorkersSetting > 0 ? Math.Clamp(DecodeWorkersSetting, 1, 16) : plan.Workers;
                _prefetchThreads = DecodeThreadsSetting > 0 ? Math.Clamp(DecodeThreadsSetting, 1, 16) : plan.Threads;
                // Pool cap covers the buffer, one in-flight frame per worker and some slack. For
                // example, depth 48 and 4 workers give 56.
                _bgraPool.Cap = _prefetchDepth + _prefetchWorkers + 4;
                LastPlan = plan;
                L("[direct] buffer " + (plan.IsAuto ? "auto " : "") + plan.Describe() + " · decode " + _prefetchWorkers
                  + " worker(s) x " + _prefetchThreads + " thread(s) on " + Environment.ProcessorCount + " cores");
            }
            if (vsyncOn && !PrefetchEnabled) L("[direct] prefetch cache forced ON for the vsync scheduler");
            // O-337: a run that starts soon after the last one ended counts as a resume.
            bool resumed = PlaybackPriming.IsResume(Interlocked.Read(ref _lastRunEndMs), Environment.TickCount64);
            if (usePf && speed == 1 && !reverse && !slow && _factory != null)
            {
                pfCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                long claim0 = PlaybackPriming.FirstWorkerFrame(start, vsyncOn);
                // The playhead is moved before any worker starts, because workers measure both the
                // back-pressure wait and the keep-ahead skip against _frame.
                Interlocked.Exchange(ref _frame, PlaybackPriming.PositionBeforeFirstPresent(start, vsyncOn));
                // The generation is bumped before the cache is cleared. A worker from the previous
                // run that is still mid-decode then fails the gen check under the lock and cannot
                // drop an old frame into the fresh cache.
                int gen = Interlocked.Increment(ref _pfGen);   // invalidate any pre-restart worker before the cache is cleared
                lock (_pfSync) { _pfCache.Clear(); }
                // _pfFrom is the first worker frame. DecodeAndPresent waits for the workers only
                // at or after it.
                Interlocked.Exchange(ref _pfClaim, claim0); _pfFrom = claim0; _pfActive = true;
                _pfLive = PrefetchWorkers;
                var pt = pfCts.Token;
                for (int n = 0; n < PrefetchWorkers; n++) _ = Task.Run(() => PrefetchLoop(pt, gen));   // parallel prefetch workers = parallel decode
            }
            // O-337: prime the cache before the clock starts. Time-capped at 2.5 s so a
            // seek into a long-uncached region cannot stall the start.
            if (pfCts != null)
            {
                // Priming ends when the ready count reaches the target, the run is cancelled, or
                // 2.5 s pass, whichever comes first.
                int target = PlaybackPriming.Target(_prefetchDepth, resumed, Is4K && _lowres == 0);
                long primeFrom = _pfFrom;
                long t0 = Environment.TickCount64;
                const int primeCapMs = 2500;
                int ready = 0;
                while (!ct.IsCancellationRequested && Environment.TickCount64 < t0 + primeCapMs)
                {
                    lock (_pfSync)
                        ready = PlaybackPriming.ReadyCount(_pfCache.Keys, primeFrom, _prefetchDepth);
                    if (ready >= target) break;
                    Thread.Sleep(5);
                }
                L("[direct] primed " + ready + "/" + target + " frame(s) in "
                  + (Environment.TickCount64 - t0) + " ms" + (resumed ? " (resume)" : " (cold start)"));
            }
            if (speed == 1 && !reverse && !slow) // transference §2.14 Area 8 / §4.7: 48 kHz PCM monitoring runs alongside a 1x forward play
            {
                try
                {
                    var reader = AudioFactory?.Invoke();
                    // Only 48 kHz PCM is monitored; any other rate plays the picture silent and
                    // releases the reader.
                    if (reader != null && reader.SampleRate != AudioRate)
                    {
                        L("[direct] audio: " + reader.SampleRate + " Hz PCM not supported (48 kHz only) -- silent"); ((IDisposable)reader).Dispose(); reader = null;
                    }
                    if (reader != null)
                    {
                        int srcCh = reader.ChannelCount;
                        bool discrete = AudioMix.MonitorDiscrete && srcCh > 2;   // O-323
                        // Discrete monitoring passes up to 6 channels, so an 8-channel source
                        // plays its first 6. Otherwise the output is a stereo downmix.
                        int outCh = discrete ? Math.Min(srcCh, 6) : 2;
                        ren = new AudioRenderer(outCh, AudioRate);   // O-323: discrete-or-downmix monitor, device native
                        if (ren.Ok && ren.Start())
                        {
                            _audio = ren;
                            ApplyGain();
                            var rd = reader; var rr = ren; double startSec = start / fps;
                            // The audio task owns the reader and the renderer from here and
                            // disposes both when it ends.
                            _ = Task.Run(() => { try { AudioLoop(rd, startSec, rr, ct, discrete); } finally { try { ((IDisposable)rd).Dispose(); } catch { } try { rr.Stop(); } catch { } try { rr.Dispose(); } catch { } } });
                        }
                        else { try { ren?.Dispose(); } catch { } ren = null; ((IDisposable)reader).Dispose(); }
                    }
                }
                catch (Exception ae) { L("[direct] audio setup: " + ae.Message + " -- silent"); }
            }
            L("[direct] " + (reverse ? "reverse" : "play") + (speed > 1 ? " x" + speed : slow ? " x1/4" : "") + " from frame " + start + (ren != null ? "" : " (silent)"));
            if (speed == 1 && !reverse && !slow)
            {
                try   // One context line at play start (evidence path; the next stall says where it happened).
                {
                    int chosen = AudioMix.OutputDeviceIndex;
                    string?[] devs = chosen >= 0 ? AudioDevices.List() : Array.Empty<string>();
                    L("[play] context: media on " + DescribeStorage() + " | "
                      + SelreRa.Avalonia.Common.Telemetry.SystemProbe.State() + " | audio "
                      + (ren != null ? ((chosen >= 0 && chosen < devs.Length) ? devs[chosen]! : "system default output") + ", " + ren.Channels + " ch" : "none")
                      + " | " + (vsyncOn ? "vsync scheduler" : "direct present") + ", prefetch " + (usePf ? "on" : "off") + ", RES r" + _lowres + (Is4K ? " (4K)" : ""));
                }
                catch { }
            }

            var w = System.Diagnostics.Stopwatch.StartNew();   // wall-clock for frame pacing
            _playSw = w;                                       // playhead clock for the host timeline (transference §4.7 transport sync even without audio)
            _playStartSec = fps > 0 ? start / fps : 0;
            long cur = start;
            // The start frame is shown before the clock loop; if it cannot be presented the run
            // ends at once.
            if (!DecodeAndPresent(cur)) return;
            while (!ct.IsCancellationRequested)
            {
                // The clock is the audio samples played when audio is running, otherwise the wall
                // clock. For example, 24,000 samples at 48 kHz gives 0.5 s.
                double elapsed = _audioActive ? (_audio is { } lr ? lr.FramesPlayed / (double)AudioRate : w.ElapsedMilliseconds / 1000.0) : w.ElapsedMilliseconds / 1000.0;
                long advance = (long)(elapsed * pace);
                long next = reverse ? start - advance : start + advance;
                // due is where the clock says the playhead should be, but always at least one
                // frame beyond cur in the play direction. For example, start 100, pace 24 and 0.5
                // s elapsed give next 112; if cur is already 112, due becomes 113.
                long due = reverse ? Math.Min(cur - 1, next) : Math.Max(cur + 1, next);
                // O-298: stop-at-frame. _stopAt holds the last frame the playhead may
                // show (forward only); -1 = no stop. Checked before the decode: never
                // present a frame past the stop.
                long stop = Interlocked.Read(ref _stopAt);
                if (!reverse && stop >= 0 && due > stop)
                {
                    Interlocked.Exchange(ref _stopAt, -1L);
                    L("[direct] stopped at frame " + stop);
                    // Raised directly on the play thread, not posted to the UI thread.
                    var cb = StoppedAt; if (cb != null) cb(stop);
                    break;
                }
                // Self-contained loop wrap (in↔out); falls back to the whole clip if
                // the range is inverted. Read live so the latest in/out wins.
                long total = TotalFrames;
                // Loop range. The out point is used only when looping is on and it lies inside the
                // clip, otherwise the last frame. The in point is clamped to the last frame. An
                // inverted pair falls back to the whole clip.
                long outFrame = (_loop != 0 && _rangeOut >= 0 && _rangeOut < total) ? _rangeOut : total - 1;
                long calcIn = (_loop != 0 && _rangeIn >= 0) ? Math.Min(_rangeIn, total - 1) : 0;
                if (calcIn > outFrame) { calcIn = 0; outFrame = total - 1; }
                if (!reverse && due > outFrame)
                {
                    // Forward loop restarts forward at the in point; forward bounce turns round at
                    // the out point and plays in reverse.
                    if (_loop == 1) { L("[direct] loop at frame " + outFrame); RestartAt(calcIn, speed, false, slow, cts); return; }
                    if (_loop == 2) { L("[direct] bounce at frame " + outFrame); RestartAt(outFrame, speed, true, slow, cts); return; }
                    break;
                }
                if (reverse && due < calcIn)
                {
                    // Reverse loop restarts in reverse from the out point; reverse bounce turns
                    // round at the in point and plays forward.
                    if (_loop == 1) { L("[direct] loop at frame " + calcIn); RestartAt(outFrame, speed, true, slow, cts); return; }
                    if (_loop == 2) { L("[direct] bounce at frame " + calcIn); RestartAt(calcIn, speed, false, slow, cts); return; }
                    break;
                }
                // wait until the due frame's time
                double dt = Math.Abs(due - start) / pace - elapsed;
                // dt is the time at which due falls, minus the elapsed time. For example, due 13
                // frames from start at pace 24 is 0.5417 s; with 0.52 s elapsed the wait is about
                // 21.7 ms. The sleep is taken in slices of at most 16 ms, so cancellation is
                // noticed and the clock re-read.
                while (!ct.IsCancellationRequested && dt > 0.001) { Thread.Sleep((int)Math.Min(dt * 1000, 16)); elapsed = _audioActive ? (_audio is { } lr2 ? lr2.FramesPlayed / (double)AudioRate : w.ElapsedMilliseconds / 1000.0) : w.ElapsedMilliseconds / 1000.0; dt = Math.Abs(due - start) / pace - elapsed; }
                if (ct.IsCancellationRequested) break;
                // Frames skipped over to reach due. For example, forward from cur 100 with due 103
                // drops 101 and 102, a count of 2.
                long drop = reverse ? (cur - 1) - due : due - (cur + 1);   // frames this frame's deadline left behind = will be dropped
                if (!vsyncOn && drop > 0) Interlocked.Add(ref _dropped, drop);   // perf instrumentation (metric 1, fluidity); vsync mode's record is the Trace rings
                // VSync pacing: the host presents from the cache on its display tick
                // (TryTakeReadyUpTo); this loop only advances the clock.
                if (vsyncOn) { if (_disposed) break; }
                else if (!DecodeAndPresent(due)) break;   // empty source range at the play point: end the run cleanly
                // cur advances in VSync mode too, so due keeps moving although nothing is
                // presented in this loop.
                cur = due;
                if (!vsyncOn) MaybeReportPerf();   // transference §2.15 live perf probe (every ~5 s while playing)
            }
            L("[direct] play stopped at frame " + _frame);
        }
        catch (Exception e) { L("[direct] play error: " + e.Message); }
        finally
        {
            if (gcMode.HasValue) { try { System.Runtime.GCSettings.LatencyMode = gcMode.Value; } catch { } }
            budget.Dispose();                                                  // O-400: released on every exit path, including the play error above
            _audioActive = false; _audio = null;
            // Cleared before the cancel, so the play path stops waiting on the workers at once.
            _pfActive = false;   // stop the workers (gen-guarded in the workers)
            try { pfCts?.Cancel(); pfCts?.Dispose(); } catch { }
            lock (_pfSync) { _pfCache.Clear(); }    // release decoded frames so memory falls back
            // The end time lets the next run decide whether it counts as a resume.
            Interlocked.Exchange(ref _lastRunEndMs, Environment.TickCount64);
            // _playing is cleared last, after the workers are cancelled, the cache is emptied and
            // the end time is stamped. A handoff waiting on _playing therefore starts its new run
            // only once this run's state is gone.
            _playing = false; try { cts.Cancel(); } catch { }
        }
    }

    /// <summary>
    /// Audio playback thread: reads the 48 kHz PCM from the picture start, mixes it to the
    /// monitor layout, and pushes the result to <see cref="AudioRenderer"/> (whose callback
    /// thread paces the device). Exits on cancel or end-of-range (transference §4.7).
    /// </summary>
    private void AudioLoop(IPcmFrameReader r, double startSec, AudioRenderer ren, CancellationToken ct, bool discrete)
        => PcmMonitorMix.Pump(r, startSec, ren, ct, discrete, "[direct]", L,
                              onFirstChunk: () => _audioActive = true, source: "REALTIME PCM", sourceNote: "(lossless source)");

    public void Dispose()
    {
        // Playback and preroll are cancelled first, so their loops stop claiming frames while the
        // shared reader is released.
        Pause(); StopPrewarm();
        // Taken under _sync, the same lock an inline decode holds. A decode in progress finishes
        // before the reader and decoder are disposed, and the next one sees _disposed inside the
        // lock.
        lock (_sync)
        {
            _disposed = true;
            try { _reader?.Dispose(); } catch { }
            _reader = null;
            try { _decoder?.Dispose(); } catch { }
            _decoder = null;
        }
    }

    /// <summary>Reuses BGRA buffers of the size last rented; holds at most <see cref="Cap"/>.</summary>
    private sealed class BgraPool
    {
        /// <summary>
        /// Set per run from the buffer plan.
        /// </summary>
        public int Cap = 16;
        private readonly Stack<byte[]> _free = new Stack<byte[]>();
        private readonly object _g = new object();

        public byte[] Rent(int size)
        {
            lock (_g)
            {
                // Buffers of another size are popped and dropped, so a size change drains the
                // stack of the old size.
                while (_free.Count > 0)
                {
                    var buf = _free.Pop();
                    if (buf.Length == size) return buf;
                }
            }
            // Allocated outside the lock.
            return new byte[size];
        }

        public void Return(byte[]? b)
        {
            if (b == null || b.Length == 0) return;
            lock (_g)
            {
                // Beyond Cap a returned buffer is left to the GC.
                if (_free.Count < Cap) _free.Push(b);
            }
        }
    }
}
