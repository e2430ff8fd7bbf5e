using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.DCP;
using SelreRa.Core.DCP.Decode;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.CameraRaw;
using static SelreRa.Core.Audio.ScrubGrain;
using SelreRa.Core.Common;

namespace SelreRa.Avalonia.Common.Player;

/// <summary>The built-in proxy player: decodes a proxy (or a camera original) through the bundled ffmpeg, presents
/// its frames to a video output and plays its audio through a private renderer.</summary>
public sealed class ProxyPlayer
{
    public enum LoopMode { Off, Loop, PingPong }
    private const int AudioChannels = 2;
    private const int AudioRate = 48000;

	    private readonly string _ffmpeg;
	    private readonly IVideoOutput _sink;
	    private readonly Action<string>? _log;

    private Process? _proc;       // the video decode

    /// <summary>Open WITHOUT playing — loads the first frame and parks there.</summary>
    public void Open(string mp4) => Play(mp4, 0, startPaused: true);
    private Process? _aproc;      // the audio decode
    private AudioRenderer? _audio;
    private Task? _pumpTask;
    private CancellationTokenSource? _cts;

    private volatile bool _paused;
    private volatile bool _stepOnce;
    private volatile bool _audioActive;
    private volatile int _shownFrames;

    private volatile bool _mute;
    private volatile bool _slow;
    private volatile LoopMode _loop;
    private volatile int _volPct = 100;
    private volatile int _speed = 1; // 1, 2, 5…
    private long _rangeIn = -1;
    private long _rangeOut = -1;

    private int _videoWidth, _videoHeight;
    private double _fps;
    private int _audioCh;
    private double _durationSec;
    private double _startSec;
    private string? _mp4;

    private volatile bool _previewBusy;
    private Process? _previewProc;   // the one-shot scrub decode — Stop must be able to reach it
    private bool _sessionActive;
    private int _sessionW, _sessionH;

    private Process? _revProc;
    private volatile bool _revActive;
    private int _revGen;

    /// <summary>A Camera Raw clip serves its frames and audio through the R3D tool instead of ffmpeg.</summary>
    private volatile bool _rawClip;
    private R3dReader.Info? _rawInfo;
    private volatile bool _reprobe;
    private CameraRawSettings _raw = CameraRawSettings.Viewing;

    /// <summary>An accurate proxy (its sidecar says so) is decoded as rgb48 and mapped through the BT.1886 table;
    /// an older proxy uses the plain bgra rig.</summary>
    private volatile bool _accurate;
    private string _inRange = "tv";
	    private ScrubSession? _scrub;

    public ProxyPlayer(string ffmpegPath, IVideoOutput sink, Action<string>? log = null)
    {
        _ffmpeg = ffmpegPath;
        _sink = sink;
        _log = log;
    }

    public bool IsCameraRaw => _rawClip;
    public R3dReader.Info? RawInfo => _rawClip ? _rawInfo : null;
    public event Action? RawInfoChanged;
    public CameraRawSettings CameraRaw { get => _raw; set => _raw = value; }

    /// <summary>New Camera Raw settings re-open the current camera-original clip at the same frame.</summary>
    public void SetCameraRaw(CameraRawSettings settings)
    {
        _raw = settings;
        if (!_rawClip || _mp4 is not { } mp4) return;
        var frame = PositionFrame;
        // A decode that has already ended counts as paused, so new settings on a finished clip do
        // not start playback.
        var paused = _paused || _proc is not { HasExited: false };
        _reprobe = true;
        // Re-opening at frame − 0.5 uses the same half-frame seek as SeekToFrame, so the
        // re-decoded picture is the frame that was on screen.
        Play(mp4, frame > 0 ? (frame - 0.5) / Fps : 0, paused);
    }

    private ProcessStartInfo? RawVideoStart(string mp4, double sec, int? count)
    {
        if (!_rawClip) return null;
        var args = new List<string>(_raw.ToolArgs())
        { "--start", R3dReader.FrameAt(sec, Fps).ToString(CultureInfo.InvariantCulture) };
        if (count is { } n) { args.Add("--count"); args.Add(n.ToString(CultureInfo.InvariantCulture)); }
        return R3dReader.ToolStart("frames", mp4, args);
    }

    private ProcessStartInfo? RawAudioStart(string mp4, double sec, int? samples)
    {
        if (!_rawClip) return null;
        var args = new List<string>
        {
            "--format", "s24le",
            "--start-sample", ((long)Math.Round(Math.Max(0, sec) * AudioRate)).ToString(CultureInfo.InvariantCulture),
        };
        if (samples is { } n) { args.Add("--samples"); args.Add(n.ToString(CultureInfo.InvariantCulture)); }
        return R3dReader.ToolStart("audio", mp4, args);
    }

    /// <summary>One command-line argument, quoted so that a quote or trailing backslash in a path cannot split it.</summary>
    private static string QuoteArg(string value)
        => "\"" + Regex.Replace(value, @"(\\*)(""|$)",
               m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value == "\"" ? "\\\"" : "")) + "\"";

	    /// <summary>Off by default — the app wires the user's realtime monitor audio switch here.</summary>
	    public Func<bool> RealtimeAudioEnabled { get; set; } = () => false;
	    /// <summary>A lossless PCM source used instead of the proxy's own audio, when one is configured.</summary>
	    public Func<IPcmFrameReader?>? RealtimeAudioFactory { get; set; }
	    /// <summary>The audio mixer the monitor audio and the scrub grains play through.</summary>
	    public AudioMixer Mixer { get; set; } = AudioMixer.Default;
	    /// <summary>Volume (0–300 %) and mute apply to the transport renderer and the scrub renderer alike.</summary>
		    public void SetVolume(int pct) { _volPct = pct < 0 ? 0 : pct > 300 ? 300 : pct; ApplyGain(); }
		    public void SetMute(bool mute) { _mute = mute; ApplyGain(); }
		    public void SetLoop(LoopMode m) => _loop = m;
		    public void SetLoopRange(long inF, long outF) { _rangeIn = inF; _rangeOut = outF; }

	    // ---- RANGE VIEWING: play to an exact frame and STOP there (no looping). ----
	    private long _stopAt = -1;
	    /// <summary>
	    /// Interlocked keeps the 64-bit frame whole while the decode thread reads it.
	    /// </summary>
	    public void StopAt(long frame) => Interlocked.Exchange(ref _stopAt, frame);
	    /// <summary>Fires on the UI thread when playback has stopped at the requested frame.</summary>
	    public event Action<long>? StoppedAt;
	    /// <summary>Fires when the proxy cannot be opened at all: a container the bundled ffprobe does not read,
	    /// a damaged file, or one changed underneath.</summary>
	    public event Action<string>? OpenFailed;

	    /// <summary>The sentence shown to the user when a file cannot be opened.</summary>
	    public static string CannotOpenText(string path)
        => $"The built-in player cannot open \"{System.IO.Path.GetFileName(path)}\": its ffmpeg does not read this file's format (or the file is damaged).";
    private void ApplyGain()
    {
        // Both renderers get the same gain. A renderer that is being torn down is ignored.
        try { _audio?.SetGain(_mute ? 0 : _volPct / 100.0f); } catch { }
        // The scrub renderer follows the same volume and mute as the transport.
        try { _scrub?.Renderer.SetGain(_mute ? 0 : _volPct / 100.0f); } catch { }
    }

	    // ---------------- AUDIO SCRUB — a brief grain of sound starting at the paused frame ----------------
	    /// <summary>Off by default: hearing the material while scrubbing is the user's positive act. The grains play
	    /// through their own private <see cref="AudioRenderer"/>.</summary>
	    public bool AudioScrub { get; set; }
	    public bool IsAudioScrubbing => _scrub != null;
    public readonly record struct ScrubGrainInfo(
        long Frame, double Seconds, double FirstSamplesMs, double PeakDbfs, bool Played, string Outcome);
    public event Action<ScrubGrainInfo>? ScrubGrainDone;

	    /// <summary>One granular-scrub episode: the private renderer, the coalesced pending request and the worker
	    /// decoding the grains.</summary>
	    private sealed class ScrubSession
    {
        public required AudioRenderer Renderer;
        public required AudioMixer Mixer;
        public int Channels;
        public bool Discrete;
        public readonly object Gate = new();
        public long PendingFrame = -1, PendingStamp = 0, LastFrame = -1;
        public bool Busy;
        /// <summary>The mixer's scrub path was begun for this session and must be ended with it.</summary>
        public bool MixerBegun;
        public long Pushed;
        public volatile bool Dead;
        /// <summary>The grain currently decoding — ending the session kills it so the speaker goes silent immediately.</summary>
        public volatile Process? Proc;
        public Task? Worker;
    }

    private void BeginScrubAudio()
    {
        // A clip with no audio channels never opens a scrub renderer.
        if (_scrub != null || _audioCh <= 0) return;
        try
        {
            var discrete = AudioMix.MonitorDiscrete && _audioCh > 2;
	            // In discrete mode, more than 2 channels play on up to 6 renderer channels.
	            // Otherwise the mix is stereo.
	            var r = new AudioRenderer(discrete ? Math.Min(_audioCh, 6) : AudioChannels, AudioRate);
	            if (!r.Ok || !r.Start()) { r.Dispose(); L("[scrub] audio device unavailable -- the scrub is silent"); return; }
	            r.SetGain(_mute ? 0 : _volPct / 100.0f);
	            var mixer = Mixer;
	            _scrub = new ScrubSession { Renderer = r, Mixer = mixer, Channels = _audioCh, Discrete = discrete };
	        }
        catch (Exception e) { L($"[scrub] audio scrub setup error: {e.Message}"); }
    }

    private void EndScrubAudio()
    {
        // _scrub is cleared before the teardown so that new requests stop reaching this session.
        var s = _scrub; if (s == null) return; _scrub = null;
        s.Dead = true;
        try { if (s.Proc is { HasExited: false } p) p.Kill(true); } catch { }
        // The worker gets up to 300 ms to finish, after its decode is killed, before the renderer
        // and the mixer path are taken down.
        try { s.Worker?.Wait(300); } catch { }
        try { s.Renderer.Stop(); } catch { }
        try { s.Renderer.Dispose(); } catch { }
        // A session begun on the mixer's scrub path stands it down here, after its worker has finished.
        try { if (s.MixerBegun) s.Mixer.EndScrub(); } catch { }
    }

    private void RequestGrain(long frame)
    {
        var s = _scrub; if (s == null) return;
        string? mp4; if ((mp4 = _mp4) == null) return;
        lock (s.Gate)
        {
            if (!ShouldRequest(true, s.Channels, frame, s.LastFrame)) return;
            // First accepted grain of this session: begin the mixer's scrub path once.
            if (!s.MixerBegun) { s.MixerBegun = true; s.Mixer.BeginScrub(s.Channels, AudioRate); }
            s.LastFrame = frame;
            // Only the newest position is kept, so a burst of requests during a decode collapses
            // into one grain.
            s.PendingFrame = frame; s.PendingStamp = Stopwatch.GetTimestamp();
            if (s.Busy) return;
            s.Busy = true;
            s.Worker = Task.Run(() => GrainLoop(s, mp4));
        }
    }

    private static double MsSince(long stamp) => (Stopwatch.GetTimestamp() - stamp) * 1000.0 / Stopwatch.Frequency;

    private void GrainLoop(ScrubSession s, string mp4)
    {
        void Done(long f, double sec, double firstMs, double peakDb, bool played, string outcome)
        {
            try { ScrubGrainDone?.Invoke(new ScrubGrainInfo(f, sec, firstMs, peakDb, played, outcome)); } catch { }
        }
        var audible = false;       // the last grain may still be sounding → a silence report is owed
        var recording = false;     // a grain was reported → the quiet report is owed
        var clean = false;         // exited idle with Busy already cleared under the gate
        var lastPushedAt = 0L;     // when the last grain was pushed
        var lastGrainMs = 0.0;     //   ...and how long it plays
        float[] zeros = new float[16];
        try
        {
            while (!s.Dead)
            {
                long frame; long stamp;
                lock (s.Gate)
                {
                    frame = s.PendingFrame; stamp = s.PendingStamp;
                    s.PendingFrame = -1;
                    // The worker leaves only under the gate, with no pending frame and no report
                    // still owed. Clearing Busy there means a request arriving at the same moment
                    // either sees Busy and gets picked up, or starts a new worker.
                    if (frame < 0 && !audible && !recording) { s.Busy = false; clean = true; return; }
                }
                if (frame < 0)
                {
                    // silence once the last grain's tail has played out
                    var idleMs = MsSince(lastPushedAt) - lastGrainMs;
                    // The last grain counts as drained when the renderer has played everything
                    // pushed, or 250 ms after its expected end if the played count lags.
                    var drained = (long)s.Renderer.FramesPlayed >= s.Pushed || idleMs > 250;
                    // idleMs is negative while the last grain's nominal length is still playing,
                    // so silence is never reported early.
                    if (audible && idleMs >= 0 && drained)
                    { s.Mixer.ReportScrubSilence(); audible = false; }
                    // a quiet spell of 400 ms ends the reported scrub state
                    if (recording && !audible && idleMs >= 400)
                    { s.Mixer.ReportScrub(zeros, zeros, Core.Audio.PhaseSnapshot.None); recording = false; }
                    Thread.Sleep(4);
                    continue;
                }
                var startS = StartSeconds(frame, Fps);
                var ch = s.Channels;
                var samples = LengthFrames(Fps, AudioRate);
                // Each sample is 3 bytes of interleaved 24-bit PCM per channel. 2000 frames in
                // stereo are 12,000 bytes.
                var want = samples * ch * 3;
                var buf = new byte[want]; int got = 0;
                double firstAt = double.NaN;
                // The grain decodes the audio stream directly (24-bit signed, interleaved), with -ss before -i.
                var start = startS > 0.0001 ? $"-ss {startS.ToString("0.###", CultureInfo.InvariantCulture)} " : "";
	                var psi = RawAudioStart(mp4, startS, samples)
	                          ?? new ProcessStartInfo(_ffmpeg,
	                          $"{start}-nostdin -hide_banner -loglevel error -nostats " +
	                          $"{FfmpegInputPolicy.Inline("file")}-i {QuoteArg(mp4)} -vn -t {(samples / (double)AudioRate).ToString("0.###", CultureInfo.InvariantCulture)} " +
	                          $"-f s24le -acodec pcm_s24le -ar {AudioRate} -ac {ch.ToString()} -")
	                {
	                    RedirectStandardOutput = true, RedirectStandardError = true,
	                    UseShellExecute = false, CreateNoWindow = true,
	                };
	                Process? p = null;
                try
                {
                    p = Process.Start(psi); s.Proc = p;
                    // The session may have ended between the check and the process start. Killing
                    // the process here keeps a grain from sounding after EndScrubAudio.
                    if (s.Dead) { try { p?.Kill(true); } catch { } return; } // ended during the decode — the buffer is discarded
                    if (p != null)
                    {
                        var o = p.StandardOutput.BaseStream;
                        while (got < want)
                        {
                            var n = o.Read(buf, got, want - got);
                            if (n <= 0) break;
                            // The time to the first bytes is measured from the moment of the
                            // request, not from the process start, so it includes the time the
                            // request spent waiting in the queue.
                            if (got == 0) firstAt = MsSince(stamp);
                            got += n;
                        }
                        try { if (!p.WaitForExit(1000)) p.Kill(true); } catch { }
                    }
                }
                catch { /* a decode that cannot start leaves the grain empty */ }
                finally { s.Proc = null; try { p?.Dispose(); } catch { } }
                if (s.Dead) return;
                var frames = got / (ch * 3);
                if (frames <= 0) { Done(frame, startS, firstAt, double.NegativeInfinity, false, "no samples"); continue; }

                // Hold back until the renderer may take more; a newer pending position supersedes this grain.
                var superseded = false;
                // While the renderer cannot take more, the grain waits. A newer pending frame
                // abandons it, and so does a wait longer than 250 ms past the last grain's length.
                while (!s.Dead && !MayPush(s.Pushed, (long)s.Renderer.FramesPlayed, AudioRate))
                {
                    lock (s.Gate) { if (s.PendingFrame >= 0) { superseded = true; break; } }
                    if (superseded || MsSince(lastPushedAt) > lastGrainMs + 250) break;
                    Thread.Sleep(2);
                }
                if (s.Dead) return; // ended during the wait — nothing of this grain may reach the speaker

                var (mono, _, chPeaks, chRms) = PcmMonitorMix.Grain(buf, frames, ch, 3, s.Discrete, AudioRate, s.Mixer);
                // The peak is taken over the decoded channels only.
                var peak = 0f; for (var c = 0; c < chPeaks.Length && c < ch; c++) if (chPeaks[c] > peak) peak = chPeaks[c];
                // A linear peak of 0.5 reads 20·log10(0.5) ≈ −6.0 dBFS. Silence reads as negative
                // infinity.
                var db = peak > 0 ? 20 * Math.Log10(peak) : double.NegativeInfinity;
                if (superseded) { Done(frame, startS, firstAt, db, false, "dropped: a newer position was waiting"); continue; }

                // A grain whose request has gone stale while it decoded is refused.
                if (IsStale(MsSince(stamp)))
                { Done(frame, startS, firstAt, db, false, "dropped: stale"); continue; }

                var phase = s.Mixer.FeedScrub(PcmMonitorMix.ToFloat(buf, frames, ch, 3), frames, ch);
                // Push in renderer-capacity chunks, giving up after 50 attempts.
                var pushed = 0; var guard = 0;
                // The 50 attempts limit how long a grain can spin on a renderer that keeps
                // accepting 0 frames. Whatever was not pushed is dropped.
                while (pushed < frames && !s.Dead && guard++ < 50)
                {
                    var w = s.Renderer.Push(mono, pushed, frames - pushed);
                    pushed += w; if (w == 0) Thread.Sleep(2);
                }
                if (s.Dead) return;
                // The running total pushed is compared with FramesPlayed to tell when the renderer
                // has drained.
                s.Pushed += pushed;
                lastPushedAt = Stopwatch.GetTimestamp();
                // 2400 frames pushed at 48 kHz play for 50 ms.
                lastGrainMs = pushed * 1000.0 / AudioRate;
                s.Mixer.ReportScrub(chPeaks, chRms, phase); audible = true;
                recording = true;
                Done(frame, startS, firstAt, db, true, "played");
            }
        }
        catch (Exception e) { L($"[scrub] grain error: {e.Message}"); }
        finally
        {
            // When the loop left through the idle exit, Busy was already cleared under the gate.
            // Every other exit clears it here so the next request can start a worker.
            if (!clean) { lock (s.Gate) s.Busy = false; }
        }
    }
    private void L(string s)
    {
        try
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try { _log?.Invoke(s); } catch { }
            });
        }
        catch { /* a posting race at shutdown must never reach a decode thread */ }
    }

    public bool EncodeForVideoMonitor { get; set; }
    public int LowresLevel { get; private set; }
    private string _source = "a proxy (approximate)";
    public string SourceLabel => _source;

    private void ReadColorScheme(string mp4)
    {
        var side = ProxySidecar.Load(mp4);
        _accurate = side?.IsAccurateColor == true;
        // The JPEG encoder writes full range; every other recipe is limited.
        _inRange = side?.RecipeEncoder == "mjpeg" ? "pc" : "tv";
        LowresLevel = side?.LowresLevel ?? 0;
        // Only an accurate ProRes 4444 proxy is labelled as the reference proxy.
        var accurateProRes = _accurate
            && side!.RecipeEncoder == "prores_videotoolbox"
            && (side.RecipeVideoArgs.Contains("-profile:v 4", StringComparison.Ordinal)
                || side.RecipeVideoArgs.Contains("-profile:v 5", StringComparison.Ordinal));
        _source = accurateProRes ? "a Reference proxy (ProRes 4444)" : "a proxy (approximate)";
        if (_rawClip) _source = "the camera original (R3D)";
        L("[play] proxy color: " + (_accurate
            ? "16-bit BT.1886, BT.709 matrix"
            : "8-bit, untagged (an older proxy)") + "; source shown as " + _source);
    }

	    /// <summary>Bytes in one frame as ffmpeg emits it for the active scheme.</summary>
	    private int RawFrameBytes => _videoWidth * _videoHeight * (_accurate ? 6 : 4);

	    /// <summary>Buffers of presented read-ahead frames are returned here and reused.</summary>
	    private readonly ConcurrentBag<byte[]> _pool = [];
	    /// <summary>
	    /// A pooled buffer is reused only when its length matches. A buffer left over from another
	    /// picture size is dropped, and a new one is allocated.
	    /// </summary>
	    private byte[] Rent(int n) => _pool.TryTake(out var b) && b.Length == n ? b : new byte[n];
	    private void Recycle(RaldenixImage frame)
	    {
	        // The pool is bounded at 12 buffers.
	        if (_pool.Count < 12) _pool.Add(frame.Pixels);
	        // The monitor copy is the same size and returns to the same pool.
        if (frame.VideoMonitorPixels is { } vm && _pool.Count < 12) _pool.Add(vm);
    }

	    private void ReadAhead(Stream stream, int frameBytes, BlockingCollection<RaldenixImage> q, CancellationToken ct)
	    {
        var raw = new byte[frameBytes];
	        try
	        {
	            while (!ct.IsCancellationRequested)
	            {
	                // Fill the frame COMPLETELY: a pipe returns whatever is
	                // buffered (often 64 KiB), and dropping a partial read
	                // tears the stream out of sync with the frame grid —
	                // every frame after that would be shifted.
	                int got = 0; int r;

	                while (got < frameBytes && (r = stream.Read(raw, got, frameBytes - got)) > 0) got += r;
	                // A short final read ends the read-ahead. CompleteAdding in the finally block
	                // then makes the consumer's TryTake return false, and the decode loop ends.
	                if (got != frameBytes) break;                    // clean EOF or a broken stream only
	                var n = _videoWidth * _videoHeight * 4;
		                var bgra = Rent(n);
	                var vmFrame = EncodeForVideoMonitor ? Rent(n) : null;
	                XyzColorConverter.Rgb48Bt1886ToBgra(raw, _videoWidth, _videoHeight, bgra, vmFrame);
	                q.Add(new RaldenixImage(_videoWidth, _videoHeight, _videoWidth * 4, bgra).WithVideoMonitor(vmFrame).WithSource(_source), ct);
	            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { L("[play] proxy read-ahead ended: " + e.Message); }
        finally { q.CompleteAdding(); }
	    }
	    /// <summary>The ffmpeg pixel-format args — one definition feeds the continuous decode, the reverse window and
	    /// the one-shot preview, so the three cannot drift.</summary>
	    private string PixelArgs => _accurate
	        ? "-vf scale=in_range=" + _inRange + ":out_range=full:in_color_matrix=bt709:flags=accurate_rnd+full_chroma_int+bitexact -pix_fmt rgb48le"
	        : "-pix_fmt bgra";

	    private RaldenixImage ToImage(byte[] raw)
	    {
	        // The 8-bit path shows ffmpeg's bgra bytes as they are, without conversion.
	        if (!_accurate) return new RaldenixImage(_videoWidth, _videoHeight, _videoWidth * 4, raw).WithSource(_source);
	        var bgra = new byte[_videoWidth * _videoHeight * 4];
	        var monitor = EncodeForVideoMonitor ? new byte[_videoWidth * _videoHeight * 4] : null;
	        XyzColorConverter.Rgb48Bt1886ToBgra(raw, _videoWidth, _videoHeight, bgra, monitor);
	        return new RaldenixImage(_videoWidth, _videoHeight, _videoWidth * 4, bgra).WithVideoMonitor(monitor).WithSource(_source);
	    }

    public void Play(string mp4) => Play(mp4, 0, startPaused: false);

    private void Play(string mp4, double startSec, bool startPaused)
    {
        StopDecodes();
        if (string.IsNullOrEmpty(mp4) || !File.Exists(mp4)) { L($"[play] proxy file not found: {mp4}"); return; }
        // Re-arming another part of the same clip is a seek, not a new stream: no new probe.
        var restart = !string.Equals(_mp4, mp4, StringComparison.Ordinal) || _videoWidth <= 0 || _reprobe;
        // Only a reprobe of the same clip is told apart from a real clip change. That keeps the
        // live mixer measurement from being reset when Camera Raw settings change.
        var reprobe = _reprobe && string.Equals(_mp4, mp4, StringComparison.Ordinal);
        if (!string.Equals(_mp4, mp4, StringComparison.Ordinal) && _mp4 != null)
            _raw = _raw.WithoutClipValues(); // session-owned project defaults and general settings survive a new clip
        _reprobe = false;
        _mp4 = mp4;
        // A new clip is a new measurement; a reprobe of the same clip keeps it.
        if (restart && !reprobe) { try { Mixer.ResetLive(); } catch { } }
        if (restart && !Probe(mp4))
        {
            L("[play] ffprobe could not read geometry -- is the bundled ffprobe runnable? " +
              "(the bundled ffprobe may not include this file's container: SelreRa DCP's is QuickTime / MP4 only)");
            try { OpenFailed?.Invoke(mp4); } catch { }
            return;
        }
        if (restart) ReadColorScheme(mp4);
        if (startSec < 0) startSec = 0;
        if (_durationSec > 0 && startSec > _durationSec) startSec = _durationSec;
        _startSec = startSec;
        _shownFrames = 0;
        if (startSec <= 0.0001) L($"[play] {_videoWidth}x{_videoHeight} @ {Fps:0.###} fps -- decoding");

        EnsureSession();
        _paused = false;
        _stepOnce = false;
        _audioActive = false;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Audio starts from the next frame boundary.
        var startClock = Math.Ceiling(startSec * Fps - 1e-6) / Fps;
        if (startClock < 0) startClock = 0;
        // Paused with one pending step makes DecodeLoop present exactly one frame and then park.
        // No audio is started on this path.
        if (startPaused) { _paused = true; _stepOnce = true; }   // show the first frame, stay paused
	        else if (!RealtimeAudioEnabled() || !StartRealtimeAudio(startClock, ct))
	            StartAudio(mp4, startClock, ct);
        Task.Run(() => DecodeLoop(mp4, startSec, ct));
    }

    /// <summary>SEEK to an arbitrary CONTINUOUS position in SECONDS (slider scrubbing) — restarts decode at that point.</summary>
    public void Seek(double sec) => Seek(sec, _paused);

	    public void Seek(double sec, bool paused)
    {
        var p = _mp4; if (p == null) return;
        if (sec < 0) sec = 0;
        if (_durationSec > 0 && sec > _durationSec) sec = _durationSec;
		        Play(p, sec, paused);
    }

    /// <summary>Clip duration in seconds.</summary>
    public double DurationSeconds { get => _durationSec; }
    public double Fps { get => _fps > 0 ? _fps : 24.0; }
    public bool RateKnown { get => _fps > 0; }
    public bool HasMedia { get => _durationSec > 0 || _videoWidth > 0; }
    public bool IsPlaying => _proc is { HasExited: false } && !_paused;
    public int ShuttleSpeed => _speed;
    public bool IsReverse => _revActive && !_paused;
    public bool IsSlowMotion => _slow;

    /// <summary>Current CONTINUOUS position in seconds (advances at the clip rate).</summary>
    public double PositionSeconds
    {
        get
        {
            var f = Fps;
            // Ceiling undoes the half-frame offset of a frame seek. 1.979 s × 24 = 47.5 rounds up
            // to frame 48. The 1e-6 keeps an exact boundary such as 2.0 s × 24 = 48.0 from
            // rounding up to 49.
            var startFrame = (long)Math.Ceiling(_startSec * f - 1e-6); if (startFrame < 0) startFrame = 0;
            // The first frame shown after a seek is the start frame itself, so only the frames
            // after it advance the position. With start frame 48 and 3 frames shown, the position
            // is 50 / 24 s.
            return (startFrame + Math.Max(_shownFrames - 1, 0)) / f;
        }
    }

    // integer rate for frame arithmetic
    public int FpsInt => Math.Max(1, (int)Math.Round(Fps));

    /// <summary>Integer frame count of the clip — for frame seeks and bounds.</summary>
    public long TotalFrames => _durationSec > 0 ? (long)Math.Round(_durationSec * Fps) : 0;

    /// <summary>Current integer frame — for the clock.</summary>
    public long PositionFrame => (long)Math.Round(PositionSeconds * Fps);
    public int VideoWidth => _videoWidth;
    public int VideoHeight => _videoHeight;
    public int AudioChannelCount => _audioCh;

    /// <summary>Seek to a FRAME NUMBER, keeping the current paused state.</summary>
    public void SeekToFrame(long frame) => SeekToFrame(frame, _paused);

    public void SeekToFrame(long frame, bool paused)
    {
        // A manual jump drops any pending stop, so the stop cannot fire at an unrelated place.
        Interlocked.Exchange(ref _stopAt, -1);   // an explicit jump drops any pending stop
        long total = TotalFrames;
        if (frame < 0) frame = 0;
        // The frame is clamped to the last frame, total − 1, and only when a length is known.
        if (total > 0 && frame > total - 1) frame = total - 1;
        L($"[play] seek -> frame {frame}");
        // Seeking half a frame early lands the input seek just before the frame's timestamp rather
        // than on it. At 24 fps, frame 48 becomes 47.5 / 24 = 1.979 s, and PositionSeconds rounds
        // that back up to frame 48.
        double sec = (frame - 0.5) / Fps;
        if (sec < 0) sec = 0;
        Seek(sec, paused);
    }

    public void Pause()
    {
        // A pause ends any audio scrub.
        if (_scrub != null) EndScrubAudio();
        // The pending stop is dropped before the toggle, so it cannot fire during a later pass.
        Interlocked.Exchange(ref _stopAt, -1);
        // A pending stop is released, never consumed: it must not fire from a later decode pass.
        var p = _proc;
        // No live decode (or paused without audio): resume from the current position instead.
        if (p is null || p.HasExited || (_paused && _audio == null)) { Resume(); return; }
        _paused = !_paused;
        try
        {
            if (_audio != null)
            {
                // Stopping the renderer holds its buffered samples, so un-pausing continues from
                // where the sound stopped.
                if (_paused) { _audio.Stop(); /* suspended, not flushed */ }
                else _audio.Start();
            }
        }
        catch { }
    }

	    public void Resume()
    {
        if (_scrub != null) EndScrubAudio();
        var p = _proc;
        // Live paused: resume the audio clock and the video gate in one step. If the decode has ended,
        // seek to the current frame and start a fresh one.
        if (p is { HasExited: false } && _audio != null)
        {
            if (_paused)
            { _paused = false; try { _audio?.Start(); } catch { } }
            return;
        }
        SeekToFrame(PositionFrame, paused: false);
    }

	    /// <summary>Restart the decode at the given frame in the requested direction. Forward speed is approximated
	    /// by pacing with audio muted; reverse decodes small windows and presents them in descending order.</summary>
	    public void ResumeShuttle(bool reverse, bool slow, int speed, long fromFrame)
    { _slow = slow; _speed = Math.Clamp(speed, 1, 5); _paused = false; if (reverse) { try { _audio?.Stop(); } catch { } StartReverse(fromFrame); } else { SeekToFrame(fromFrame, paused: false); if (slow || _speed > 1) { try { _audio?.Stop(); } catch { } } } }
    public void ShuttleForward() => ShuttleForward(PositionFrame);

    public void ShuttleForward(long fromFrame)
    { _slow = false; var next = IsPlaying ? Math.Min(_speed + 1, 5) : 1; _speed = next; _paused = false; SeekToFrame(fromFrame, paused: false); if (_speed > 1) { try { _audio?.Stop(); } catch { } } }
    public void ShuttleStop() { _slow = false; _speed = 1; _paused = true; try { _audio?.Stop(); } catch { } }
    public void SlowForward() => SlowForward(PositionFrame);

	    public void SlowForward(long fromFrame)
    { _slow = true; _speed = 1; _paused = false; SeekToFrame(fromFrame, paused: false); try { _audio?.Stop(); } catch { } }

    public void SlowReverse() => SlowReverse(PositionFrame);

    public void SlowReverse(long fromFrame)
    { _slow = true; _speed = 1; _paused = false; try { _audio?.Stop(); } catch { } StartReverse(fromFrame); }

    /// <summary>Reverse shuttle: each press while reversing raises the speed, up to 5×.</summary>
    public void ShuttleReverse() => ShuttleReverse(PositionFrame);

	    public void ShuttleReverse(long fromFrame)
    { _slow = false; var next = _revActive && !_paused ? Math.Min(_speed + 1, 5) : 1; _speed = next; _paused = false; try { _audio?.Stop(); } catch { } StartReverse(fromFrame); }

	    private void StartReverse(long fromFrame)
    {
        var mp4 = _mp4; if (mp4 == null) return;
        if (_videoWidth <= 0 && !Probe(mp4)) return;
        StopDecodes();
        EnsureSession();
        // Each reverse run gets a generation number so that an older, cancelled loop cannot clear
        // _revActive for the newer one.
        var gen = Interlocked.Increment(ref _revGen);
        _revActive = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        Task.Run(() => ReverseLoop(mp4, fromFrame, ct, gen));
    }

    private void ReverseLoop(string mp4, long fromFrame, CancellationToken ct, int gen)
    {
        var stride = _videoWidth * 4;
        var frameBytes = RawFrameBytes;
        var fps = Fps;
        var per = 1000.0 / fps;
        var sw = Stopwatch.StartNew();
        long shown = 0;
        var cursor = fromFrame < 0 ? 0 : fromFrame;
        var floor = _loop != LoopMode.Off && _rangeIn >= 0 ? _rangeIn : 0L;
        try
        {
            while (!ct.IsCancellationRequested && cursor >= floor)
            {
                var divisor = _speed < 1 ? 1 : _speed;
                // The reverse window is limited to about 96 MiB of decoded frames. For example, a
                // 1920×1080 rgb48 frame is 12,441,600 bytes, which allows 8 frames; the value is
                // never below 2.
                var byMemory = (int)Math.Max(2L, (long)(96 * 1024 * 1024) / Math.Max(frameBytes, 1));
                // Each window holds 4 frames per speed step, between 2 and the smaller of 32 and
                // the memory limit. At 3× speed with the 8-frame limit above, the window is 8
                // frames.
                var count = Math.Clamp(4 * divisor, 2, Math.Min(32, byMemory));
                // The window ends at the cursor and reaches back count − 1 frames. It never
                // reaches below the loop-in floor.
                var start = cursor - count + 1;
                if (start < floor) start = floor;
                var n = (int)(cursor - start + 1);
                var frames = DecodeWindow(mp4, start, n, frameBytes, stride, ct);
                if (frames == null || frames.Count == 0) break;
                // Each window decodes forward, so it is walked from its last frame to its first to
                // play backwards.
                for (var k = frames.Count - 1; k >= 0; k--) // present newest-to-oldest
                {
                    while (_paused && !ct.IsCancellationRequested) Thread.Sleep(20);
                    if (ct.IsCancellationRequested) break;
	                    var f = start + k; _sink.PresentFrame(frames[k], TimeSpan.Zero);
	                    // A reverse frame sets the position to exactly that frame: start at f /
	                    // fps with one frame shown.
	                    _startSec = f / fps; _shownFrames = 1;
	                    shown++;
	                    while (!ct.IsCancellationRequested && !_paused)
	                    {
	                        // The deadline for frame n is n × frame time / speed, multiplied by 4
	                        // in slow motion. At 24 fps and 2× speed, frame 10 is due at 10 ×
	                        // 41.67 / 2 = 208 ms after the start.
	                        var due = (long)(shown * per / divisor * (_slow ? 4 : 1)) - sw.ElapsedMilliseconds;
	                        if (due <= 1) break;
	                        Thread.Sleep((int)Math.Min(due, 16));
	                    }
	                }
                // The next window ends just before this one starts, so no frame is shown twice.
                cursor = start - 1;
            }
            if (!ct.IsCancellationRequested)
            {
                // The loop mode is checked again on the UI thread because it may have been
                // switched off between posting and running.
                if (_loop == LoopMode.PingPong) global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (_loop == LoopMode.PingPong) SeekToFrame(floor, false); });
                else { _paused = true; L("[play] reverse reached start"); }
            }
        }
        catch { /* reverse decode is best-effort */ }
        finally { if (System.Threading.Volatile.Read(ref _revGen) == gen) _revActive = false; }
    }

    /// <summary>One reverse window: exactly [startFrame, +count) from ONE -ss-before-input ffmpeg session.</summary>
    private List<RaldenixImage>? DecodeWindow(string mp4, long startFrame, int count, int frameBytes, int stride, CancellationToken ct)
    {
        var list = new List<RaldenixImage>(count);
        // The window starts half a frame early, like a frame seek, so its first frame is
        // startFrame.
        var sec = (startFrame - 0.5) / Fps; if (sec < 0) sec = 0;
        var start = sec > 0.0001 ? $"-ss {sec.ToString("0.###", CultureInfo.InvariantCulture)} " : "";
	        var psi = RawVideoStart(mp4, sec, count)
	                  ?? new ProcessStartInfo(_ffmpeg,
	                  $"{start}-nostdin -hide_banner -loglevel error -nostats -apply_cropping codec " +
	                  $"{FfmpegInputPolicy.Inline("file")}-i {QuoteArg(mp4)} -frames:v {count.ToString()} -an -f rawvideo {PixelArgs} -")
	        {
	            RedirectStandardOutput = true, RedirectStandardError = true,
	            UseShellExecute = false, CreateNoWindow = true,
	        };
	        Process? p;
	        try { p = Process.Start(psi); } catch { return null; }
	        if (p == null) return null;
	        // A cancel that came during the start kills the process before it is tracked.
	        if (ct.IsCancellationRequested) { try { p.Kill(true); } catch { } return null; }
        _revProc = p;
        try
        {
            var s = p.StandardOutput.BaseStream;
            for (int i = 0; i < count && !ct.IsCancellationRequested; i++)
            {
                var raw = new byte[frameBytes]; int got = 0, r;
                while (got < frameBytes && (r = s.Read(raw, got, frameBytes - got)) > 0) got += r;
                // A short read ends the window early, and the frames read so far are still
                // returned.
                if (got != frameBytes) break;
                list.Add(ToImage(raw));
            }
            try { if (!p.WaitForExit(2000)) p.Kill(true); } catch { }
        }
        catch { }
        finally { if (_revProc == p) _revProc = null; }
        return list;
    }

    /// <summary>FRAME STEPPING: while paused, let the decode present exactly one more frame.</summary>
    public void Step()
    {
        if (_paused) _stepOnce = true;
    }

	    public void StepBack() { _paused = true; try { _audio?.Stop(); } catch { } SeekToFrame(PositionFrame - 1); }

	    public void StepForward() { _paused = true; try { _audio?.Stop(); } catch { } SeekToFrame(PositionFrame + 1); }
		
	    /// <summary>Begin a scrub at the current position: pause, open the session and, when audio scrub is on and
	    /// granted, the scrub audio stream.</summary>
	    public void BeginScrubPreview(bool audio = true)
    {
        var mp4 = _mp4; if (mp4 == null) return;
        if (_videoWidth <= 0 && !Probe(mp4)) return;
        _paused = true;
        try { _audio?.Stop(); } catch { }
        EnsureSession();
        if (AudioScrub && audio) BeginScrubAudio();
    }
    /// <summary>Decode one frame and show it DIRECTLY — no seek restart.</summary>
    public void PreviewFrameAt(double sec)
    {
        var mp4 = _mp4; if (mp4 == null || _videoWidth <= 0) return;
        // Ticks that arrive while a preview is decoding are dropped rather than queued, so
        // previews never pile up behind a fast slider.
        if (_previewBusy) return;   // one decode at a time; a dropped tick loses nothing
        _previewBusy = true;
        var t = sec < 0 ? 0 : (_durationSec > 0 && sec > _durationSec) ? _durationSec : sec;
        Task.Run(() => PreviewDecode(mp4, t));
    }

    /// <summary>Scrub preview at a frame: requests an audio grain when the scrub audio is live, then shows the frame.</summary>
    public void PreviewFrameAtFrame(long frame)
    {
        var tot = TotalFrames;
        if (frame < 0) frame = 0;
        if (tot > 0 && frame > tot - 1) frame = tot - 1;
        if (_scrub != null) RequestGrain(frame);
        // The preview frame uses the same half-frame seek as SeekToFrame.
        PreviewFrameAt((frame - 0.5) / Fps);
    }

	    private void PreviewDecode(string mp4, double sec)
    {
        try
        {
            var each = RawFrameBytes;
	            var psi = RawVideoStart(mp4, sec, 1)
	                      ?? new ProcessStartInfo(_ffmpeg,
	                      $"-nostdin -hide_banner -loglevel error -nostats -apply_cropping codec " +
	                      $"-ss {sec.ToString("0.###", CultureInfo.InvariantCulture)} {FfmpegInputPolicy.Inline("file")}-i {QuoteArg(mp4)} -frames:v 1 -an -f rawvideo {PixelArgs} -")
	            {
	                RedirectStandardOutput = true, RedirectStandardError = true,
	                UseShellExecute = false, CreateNoWindow = true,
	            };
	            var p = Process.Start(psi); _previewProc = p;
	            if (p == null) return;
            var s = p.StandardOutput.BaseStream;
            var raw = new byte[each]; int got = 0, r;
            while (got < each && (r = s.Read(raw, got, each - got)) > 0) got += r;
            try { if (!p.WaitForExit(2000)) p.Kill(true); } catch { }
            if (got == each) _sink.PresentFrame(ToImage(raw), TimeSpan.Zero);
		        }
		        catch { /* best-effort */ }
		        finally { _previewProc = null; _previewBusy = false; }
	    }

    private void StopDecodes()
    {
        // The scrub ends before the decodes are cancelled, so its grains stop with the main
        // session.
        if (_scrub != null) EndScrubAudio();          // a scrub stream dies with the main decode session
        try { _cts?.Cancel(); } catch { }
        try { if (_previewProc is { HasExited: false }) _previewProc.Kill(true); } catch { }
        _previewProc = null;
        try { if (_revProc is { HasExited: false }) _revProc.Kill(true); } catch { }
        _revProc = null;
        try { if (_proc is { HasExited: false }) _proc.Kill(true); } catch { }
        _proc = null;
        try { if (_aproc is { HasExited: false }) _aproc.Kill(true); } catch { }
        _aproc = null;
        // The pump gets up to 300 ms to exit after its process is killed, before the renderer it
        // feeds is disposed.
        try { _pumpTask?.Wait(300); } catch { }
        _pumpTask = null;
        try { _audio?.Stop(); } catch { }
        try { _audio?.Dispose(); } catch { }
        _audio = null;
    }

	    private void EnsureSession()
    {
        // One output session per picture size — re-arming another part of the clip keeps it.
        if (!_sessionActive || _sessionW != _videoWidth || _sessionH != _videoHeight)
        {
            _sink.BeginSession(_videoWidth, _videoHeight, Fps);
            _sessionActive = true; _sessionW = _videoWidth; _sessionH = _videoHeight;
        }
    }

    public void Stop()
    {
        StopDecodes();
        _sessionActive = false;
        try { _sink.EndSession(); } catch { }
    }

    /// <summary>Probe width, height, frame rate, duration, and audio-channel count — through the R3D reader for a
    /// camera original, otherwise via the ffprobe beside the bundled ffmpeg (no PATH dependency).</summary>
    private bool Probe(string mp4)
    {
        // Everything is cleared first so that a failed probe never leaves values from the previous
        // clip.
        _fps = 0; _videoWidth = 0; _videoHeight = 0; _durationSec = 0; _audioCh = 0;
        _rawClip = false; _rawInfo = null;
        if (R3dReader.Handles(mp4))
        {
            try
            {
                    var info = R3dReader.Probe(mp4, _raw);
                    _rawInfo = info;
                    _rawClip = true;
                    _videoWidth = info.DecodeWidth; _videoHeight = info.DecodeHeight;
                    _fps = info.Fps; _durationSec = info.Duration;
	                    // Audio that is not at 48 kHz is treated as absent, because every renderer
	                    // here runs at 48 kHz.
	                    _audioCh = info.AudioRate == AudioRate ? info.AudioChannels : 0;
                if (info.AudioChannels > 0 && info.AudioRate != AudioRate)
                    L($"[play] R3D audio at {info.AudioRate} Hz is not played (the player runs at 48 kHz)");
                var size = $"{info.Width}x{info.Height}";
                L($"[play] R3D {size} {info.Camera}: {_raw.Describe(info.DecodeLevel, _videoWidth, _videoHeight)}");
                try { RawInfoChanged?.Invoke(); } catch { }
                // A probe that finds no picture size counts as a failure, even with Camera Raw
                // information present.
                return _videoWidth > 0 && _videoHeight > 0;
            }
            catch (Exception e) { L("[play] R3D probe error: " + e.Message); return false; }
        }
        try
        {
            // ffprobe ships next to the bundled ffmpeg (…/ffmpeg/ffmpeg → …/ffmpeg/ffprobe).
            var dir = Path.GetDirectoryName(_ffmpeg) ?? "";
            var probe = Path.Combine(dir, "ffprobe");
            var psi = new ProcessStartInfo(probe,
                $"-v error {FfmpegInputPolicy.Inline("file")}-select_streams v:0 -show_entries stream=width,height,r_frame_rate -of csv=p=0 {QuoteArg(mp4)}")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p == null) return false;
            var outp = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            // The csv output is "width,height,rate". A missing stream gives fewer than 2 fields,
            // and the probe fails.
            var v = outp.Trim().Split(',');              // width,height,r_frame_rate
            if (v.Length < 2) return false;
            if (!int.TryParse(v[0], out _videoWidth) || !int.TryParse(v[1], out _videoHeight)) return false;
            if (v.Length >= 3 && v[2].Contains('/'))
            {
                // 24000/1001 gives about 23.976 fps. A zero or unreadable denominator leaves _fps
                // at 0, so Fps falls back to 24.
                var rate = v[2].Split('/');              // e.g. "24/1" or "24000/1001"
                if (double.TryParse(rate[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var num) &&
                    double.TryParse(rate[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var den) && den > 0)
                        _fps = num / den;
            }
            _durationSec = ProbeDuration(probe, mp4);  // format=duration — for seek / position clamping
            _audioCh = ProbeAudioChannels(probe, mp4);  // audio channel count (0 disables audio)
            return _videoWidth > 0 && _videoHeight > 0;
        }
        catch (Exception e) { L("[play] probe error: " + e.Message); return false; }
    }

    /// <summary>Clip length in seconds via ffprobe format=duration (used for seek + continuous position).</summary>
    private double ProbeDuration(string ffprobe, string mp4)
    {
        try
        {
            var psi = new ProcessStartInfo(ffprobe,
                $"-v error {FfmpegInputPolicy.Inline("file")}-show_entries format=duration -of default=nokey=1:noprint_wrappers=1 {QuoteArg(mp4)}")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p == null) return 0;
            var s = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }
        catch { return 0; }
    }

    /// <summary>Audio channel count via ffprobe (0 if none / unknown — PCM decode skipped).</summary>
    private int ProbeAudioChannels(string ffprobe, string mp4)
    {
        try
        {
            var psi = new ProcessStartInfo(ffprobe,
                $"-v error {FfmpegInputPolicy.Inline("file")}-select_streams a:0 -show_entries stream=channels -of default=nokey=1:noprint_wrappers=1 {QuoteArg(mp4)}")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p == null) return 0;
            var s = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return int.TryParse(s.Trim(), out var c) && c > 0 ? c : 0;
        }
        catch { return 0; }
    }

    /// <summary>REALTIME monitoring audio from the configured lossless PCM source — the user's switch.</summary>
    private bool StartRealtimeAudio(double startSec, CancellationToken ct)
    {
	        Core.DCP.IPcmFrameReader? reader = null;
	        try
	        {
	            var factory = RealtimeAudioFactory;
	            if (factory == null) return false;
	            reader = factory();
	            if (reader is null)
	            { L("[play] realtime PCM unavailable (no sound MXF, or a reel could not be opened) -- proxy audio"); return false; }
	            if (reader.SampleRate != AudioRate)
	            { L($"[play] realtime PCM {reader.SampleRate} Hz unsupported (device is {AudioRate}) -- proxy audio"); reader.Dispose(); return false; }
	            return StartPump(reader, startSec, ct, "-- proxy audio");
	        }
	        catch (Exception e)
	        { try { reader?.Dispose(); } catch { } L("[play] realtime audio setup error: " + e.Message + " -- proxy audio"); return false; }
    }

    /// <summary>One renderer + pump task over ANY PCM frame reader.</summary>
    private bool StartPump(IPcmFrameReader reader, double startSec, CancellationToken ct, string onFail,
	                           string source = "REALTIME PCM", string sourceNote = "(lossless source)")
	    {
        // DEVICE MODE: stereo normally, up to 6 discrete channels when the MonitorDiscrete switch is on.
        var chans = reader.ChannelCount;
        var discrete = AudioMix.MonitorDiscrete && chans > AudioChannels;
        var renderer = new AudioRenderer(discrete ? Math.Min(chans, 6) : AudioChannels, AudioRate);
        if (!renderer.Ok) { renderer.Dispose(); reader.Dispose(); L("[play] audio device unavailable " + onFail); return false; }
        if (!renderer.Start()) { renderer.Dispose(); reader.Dispose(); L("[play] audio device failed to start " + onFail); return false; }
        _audio = renderer;
        renderer.SetGain(_mute ? 0 : _volPct / 100.0f);    // apply the user's volume/mute to the freshly opened renderer
        var rd = reader;
	        _pumpTask = Task.Run(() => { try { RealtimeAudioLoop(rd, startSec, renderer, ct, discrete, source, sourceNote); } finally { try { rd.Dispose(); } catch { } } });
        return true;
    }

	    private void RealtimeAudioLoop(IPcmFrameReader r, double startSec, AudioRenderer ren, CancellationToken ct,
	        bool discrete, string source, string sourceNote)
	    {
	        PcmMonitorMix.Pump(r, startSec, ren, ct, discrete, "[play]", L, () => _audioActive = true,
	            source, sourceNote, Mixer);
	    }

	    private void StartAudio(string mp4, double startSec, CancellationToken ct)
    {
        try
        {
            if (_audioCh <= 0) { L("[play] proxy has no audio stream -- picture only"); return; }   // no audio stream
            var start = startSec > 0.0001 ? $"-ss {startSec.ToString("0.###", CultureInfo.InvariantCulture)} " : "";
	            var psi = RawAudioStart(mp4, startSec, null)
	                      ?? new ProcessStartInfo(_ffmpeg,
	                      $"{start}-nostdin -hide_banner -loglevel error -nostats " +
	                      $"{FfmpegInputPolicy.Inline("file")}-i {QuoteArg(mp4)} -vn -f s24le -acodec pcm_s24le -ar {AudioRate} -ac {_audioCh} -")
	            {
	                RedirectStandardOutput = true, RedirectStandardError = true,
	                UseShellExecute = false, CreateNoWindow = true,
	            };
	            Process? p;
	            try { p = Process.Start(psi); }
            catch (Exception e) { L("[play] audio ffmpeg did not start: " + e.Message); return; }
            if (p == null) return;
            _aproc = p;   // tracked for Stop()
	            var reader = new StreamPcmFrameReader(p.StandardOutput.BaseStream, _audioCh, AudioRate, 24, Fps,
	                (string[]?)null);
	            // Start 0 here because the ffmpeg or R3D process has already begun at startSec.
	            // The pump reads its stream from the start.
	            StartPump(reader, 0, ct, "-- picture only", "PROXY AAC", "(lossy proxy track)");
        }
        catch (Exception e) { L("[play] audio setup error: " + e.Message); }
    }

	    private void DecodeLoop(string mp4, double startSec, CancellationToken ct)
	    {
	        var frameBytes = RawFrameBytes;
	        var start = startSec > 0.0001 ? $"-ss {startSec.ToString("0.###", CultureInfo.InvariantCulture)} " : "";
		        var psi = RawVideoStart(mp4, startSec, null)
		            ?? new ProcessStartInfo(_ffmpeg,
		                $"{start}-nostdin -hide_banner -loglevel error -nostats -apply_cropping codec " +
		                $"{FfmpegInputPolicy.Inline("file")}-i {QuoteArg(mp4)} -an -f rawvideo {PixelArgs} -")
	        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
	        };
	        Process? p;
		        try { p = Process.Start(psi); }
	        catch (Exception e) { L($"[play] ffmpeg did not start: {e.Message}"); return; }
	        if (p == null) { L("[play] ffmpeg did not start"); return; }
        // A cancel that came during the start kills the process before it becomes the tracked
        // decode.
        if (ct.IsCancellationRequested) { try { p.Kill(true); } catch { } return; }
		        _proc = p;
		        var stream = p.StandardOutput.BaseStream;
		
		        // With the read-ahead, this buffer goes unused.
		        var buf = new byte[frameBytes];   // scratch for the synchronous path; the read-ahead uses its own buffers

	        var fps = Fps;
	        var per = 1000.0 / fps;
	        // Stopwatch clock anchored at decode start.
		        var sw = Stopwatch.StartNew();
		        long shown = 0;   // frames the clock has advanced past
		        // The meter records presentation times against the ideal frame period.
		        var pacing = new PacingMeter(L, "proxy", per, 2000);
		        // The accurate path decodes on a bounded read-ahead queue (4 frames), so the BT.1886 → BGRA
		        // conversion of the next frame runs while the current one is presented.
		        BlockingCollection<RaldenixImage>? q = null;
		        if (_accurate)
		        {
		            // The queue holds at most 4 frames, so the reader blocks rather than running
		            // ahead of presentation.
		            q = new BlockingCollection<RaldenixImage>(4);
		            var queue = q;
	            Task.Run(() => ReadAhead(stream, frameBytes, queue, ct));
	        }

        while (!ct.IsCancellationRequested)
        {
            while (_paused && !_stepOnce && !ct.IsCancellationRequested) Thread.Sleep(20);
            if (ct.IsCancellationRequested) break;
            RaldenixImage img;
            if (q != null)
            {
                // A timeout of −1 waits without limit. The call returns false only after the
                // read-ahead has completed and the queue is empty.
                try { if (!q.TryTake(out img, -1, ct)) break; }
                catch (OperationCanceledException) { break; }
            }
	            else
	            {
	                // Fill the frame COMPLETELY: a pipe returns whatever is
	                // buffered (often 64 KiB), and dropping a partial read tears
	                // the stream out of sync with the frame grid — every frame
	                // after that would be shifted. STREAM the bytes: never
	                // accumulate the whole file in RAM.
                int got = 0; int r;
                while (got < frameBytes && (r = stream.Read(buf, got, frameBytes - got)) > 0) got += r;
	                if (got != frameBytes) break;                    // clean EOF or a broken stream only
	                // The scratch buffer is reused for the next read, and the 8-bit ToImage wraps
	                // the bytes it is given, so each frame gets its own copy.
	                img = ToImage((byte[])buf.Clone());
	            }
		            _sink.PresentFrame(img, TimeSpan.FromMilliseconds(shown * per));
	            // Only read-ahead frames come from the pool, so only they go back to it.
	            if (q != null) Recycle(img);
	            shown++;
	            _shownFrames = (int)shown;
            pacing.Mark(sw.ElapsedMilliseconds);
            // RANGE VIEW: stop exactly at the requested frame.
            var stopAt = Interlocked.Read(ref _stopAt);
            // The stop is checked after the frame is presented, so the stop frame itself stays on
            // screen.
            if (stopAt >= 0 && !_paused && PositionFrame >= stopAt)
            {
                // The stop is consumed before it fires, so it fires once.
                Interlocked.Exchange(ref _stopAt, -1);
                _paused = true;
                try { _audio?.Stop(); } catch { }
                L("[play] stopped at frame " + stopAt);
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() => StoppedAt?.Invoke(stopAt));
            }
            else if (_loop != LoopMode.Off && _rangeOut >= 0 && !_paused && PositionFrame >= _rangeOut)
            {
                // SELECTION LOOP — seam by SEEK, never end of file.
                var mode = _loop;
                var ins = _rangeIn >= 0 ? _rangeIn : 0L;
                var outF = _rangeOut;
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (_loop == LoopMode.Off) return;
                    if (mode == LoopMode.PingPong) StartReverse(outF); else SeekToFrame(ins, false);
                });
                L("[play] loop at OUT frame " + outF);
                // The decode leaves its loop at the OUT frame. The posted seek or reverse stops
                // this process and starts the next one.
                return;   // the current decode ends; the new one carries on
            }
            else if (_stepOnce) { _stepOnce = false; _paused = true; }
            else
            {
	                // 1x with live audio: pace by the audio device's played samples; otherwise by the stopwatch.
                var divisor = _speed < 1 ? 1 : _speed;
                // Only 1× playback with audio flowing is paced by the device clock. Shuttle, slow
                // motion and silent clips use the stopwatch.
                if (divisor == 1 && !_slow && _audioActive && _audio is { } ren)
                {
                    // Frame n may be shown once n / fps seconds of audio have played. At 24 fps,
                    // frame 48 waits until 2.0 s (96,000 samples) have played.
                    var target = shown / fps;
                    var seenPlayed = -1.0;
                    var seenAt = sw.ElapsedMilliseconds;
	                    while (!ct.IsCancellationRequested && !_paused)
	                    {
                        var played = ren.FramesPlayed / (double)AudioRate;
                        var wait = target - played;
	                        if (wait <= 0.001) break;
	                        if (played != seenPlayed) { seenPlayed = played; seenAt = sw.ElapsedMilliseconds; }
                        else if (sw.ElapsedMilliseconds - seenAt > 500)
                        { _audioActive = false; L("[play] audio clock stalled at " + played.ToString("0.00", CultureInfo.InvariantCulture) + " s -- pacing by stopwatch"); break; }
	                        Thread.Sleep((int)Math.Min(wait * 1000, 16));
                    }
                }
	                else
	                    while (!ct.IsCancellationRequested && !_paused)
	                    {
	                        var due = (long)(shown * per / divisor * (_slow ? 4 : 1)) - sw.ElapsedMilliseconds;
	                        if (due <= 1) break;
	                        Thread.Sleep((int)Math.Min(due, 16));
	                    }
            }
        }
	        pacing.FinalFlush();
        L("[play] stopped after " + shown + " frame(s)");
        // Natural end: a loop restarts from the range start, ping-pong reverses from the last frame.
        if (!ct.IsCancellationRequested && !_paused && _loop != LoopMode.Off && TotalFrames > 1)
        {
            var mode = _loop;
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (_loop == LoopMode.Off) return;
                // Ping-pong turns around at the last frame. A plain loop restarts at the range IN
                // point, or at frame 0.
                if (mode == LoopMode.PingPong) StartReverse(TotalFrames - 1);
                else SeekToFrame(_rangeIn >= 0 ? _rangeIn : 0L, false);
            });
        }
    }
}
