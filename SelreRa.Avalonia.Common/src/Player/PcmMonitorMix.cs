using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;

namespace SelreRa.Avalonia.Common.Player
{
    /// <summary>Fan-in feeder: source PCM (any int depth) -> f32 (stereo or discrete) -> ring.</summary>
    public static partial class PcmMonitorMix
    {
        /// <summary>
        /// Fixes the size of outF32, so each read asks for at most this many frames.
        /// </summary>
        public const int Chunk = 4096;   // frames per read

        /// <summary>
        /// Pump a frame reader onto the renderer's ring until the program ends
        /// or the token is cancelled. Discrete output keeps up to six source
        /// channels; otherwise the source is mixed down to stereo.
        /// </summary>
        public static void Pump(IPcmFrameReader r, double startSec, AudioRenderer ren,
                                System.Threading.CancellationToken ct,
                                bool discrete, string tag, Action<string> log,
                                Action onFirstChunk,
                                string source = "REALTIME PCM", string sourceNote = "(lossless source)",
                                AudioMixer mixer = null)
        {
            try
            {
                int ch = r.ChannelCount;
                int bw = r.BitsPerSample / 8;
                // bw is whole bytes per sample, so 8-bit and non-byte depths land here and the
                // program stays silent.
                if (ch < 1 || bw < 2 || bw > 4)   // 16/24/32-bit PCM
                {
                    log(tag + " PCM format unsupported (" + ch + "ch/"
                        + r.BitsPerSample + "bit) -- silent");
                    return;
                }
                // Seconds become a frame index: 1.5 s at 48000 Hz starts at frame 72000.
                long fAbs = (long)(startSec * r.SampleRate);
                if (fAbs < 0) fAbs = 0;
                // Discrete output keeps at most the first six channels; stereo always has two.
                int outCh = discrete ? (ch >= 6 ? 6 : ch) : 2;
                var outF32 = new float[Chunk * outCh];
                bool first = false;
                var meter = new MeterSchedule(mixer);
                // Stereo monitoring folds N->2 when the mixer has a fold;
                // otherwise the program is fed at its native channel count.
                var mix = mixer ?? AudioMixer.Default;
                bool monFold = !discrete && mix.Fold != null;
                // The fold path declares a two-channel program, because live metering then reads
                // the folded output instead of the source.
                mix.BeginProgram(monFold ? 2 : ch, r.SampleRate);
                // Optional dev capture of the stereo monitor output (raw
                // interleaved f32, appended), enabled by SELRERA_DEV_AUDIOTAP.
                FileStream tap = null;
                try
                {
                    if (!discrete)
                    {
                        string tp = Environment.GetEnvironmentVariable("SELRERA_DEV_AUDIOTAP");
                        if (!string.IsNullOrEmpty(tp))
                            tap = new FileStream(tp, FileMode.Append, FileAccess.Write,
                                                 FileShare.Read);
                    }
                }
                catch { tap = null; }
                long absFrames = 0;
                // Latest per-chunk peak/RMS levels reported by the decode.
                float[] poolC = null, poolF = null;
                Action<float[], float[]> levels = (pk, rms) => { poolC = pk; poolF = rms; };
                while (!ct.IsCancellationRequested && fAbs < r.TotalSamples)
                {
                    int want = (int)Math.Min((long)Chunk, r.TotalSamples - fAbs);
                    byte[] raw = r.ReadSamples(fAbs, want);
                    // Whole frames only; a short read that is not a frame multiple drops the
                    // trailing bytes, and an empty read ends the loop.
                    int got = raw.Length / (ch * bw);
                    if (got <= 0) break;
                    fAbs += got;
                    if (discrete) DecodeDiscrete(raw, got, ch, bw, outF32, outCh,
                        levels, mixer); else Downmix(raw, got, ch, bw, outF32, levels,
                        mixer);
                    absFrames += got;
                    if (tap != null)
                    {
                        // Two channels of 4-byte floats per frame; the tap is only opened for
                        // stereo, so outF32 holds exactly this layout.
                        var tb = new byte[got * 2 * 4];
                        Buffer.BlockCopy(outF32, 0, tb, 0, tb.Length);
                        tap.Write(tb, 0, tb.Length);
                    }
                    // Levels are queued only after the decode has reported them through the
                    // callback.
                    if (poolC != null && poolF != null)
                    {
                        LiveLoudness ll = null;
                        PhaseSnapshot phs = null;
                        if (!monFold)
                        {
                            (ll, phs) = mix.FeedLive(ToFloat(raw, got, ch, bw), got, ch);
                        }
                        else
                        {
                            // Folded stereo monitor: meter the folded output.
                            (ll, phs) = mix.FeedLive(outF32, got, outCh);
                        }
                        // Keyed by the cumulative frame count, so the report fires when the
                        // renderer has played through the end of this chunk.
                        meter.Enqueue(absFrames, poolC, poolF, ll, phs);
                    }
                    if (!first)
                    {
                        first = true;
                        // Runs once, after the first chunk is decoded and before any of it is
                        // pushed.
                        onFirstChunk();
                        log(tag + " audio: " + source + " " + ch + "ch @ "
                            + r.SampleRate + " Hz -> "
                            + (discrete ? "discrete " + outCh + "ch (5.1 bed; ch7+ held)" : "stereo")
                            + " " + sourceNote);
                    }
                    int off = 0;
                    while (off < got && !ct.IsCancellationRequested)
                    {
                        // Push may accept fewer frames than offered; the remainder is retried.
                        int n = ren.Push(outF32, off, got - off);
                        off += n;
                        // Publishing on every push keeps meters in step with playback while the
                        // ring is full.
                        meter.Publish((long)ren.FramesPlayed);
                        // A full ring returns zero, so back off briefly instead of spinning.
                        if (n == 0) Thread.Sleep(5);
                    }
                }
                // Drain the queued meter reports while the renderer plays out the tail.
                while (!ct.IsCancellationRequested && meter.Pending > 0)
                {
                    meter.Publish((long)ren.FramesPlayed);
                    Thread.Sleep(10);
                }
                // Reached only on the normal path; an exception leaves the tap to the error
                // handler.
                tap?.Dispose();
            }
            catch (Exception ex) { log(tag + " realtime audio error: " + ex.Message); }
        }

        /// <summary>Grain fill for scrubbing: one grain's frames -> decoded f32
        /// (discrete up to 6ch, stereo otherwise) with the scrub seam fade
        /// applied, plus the peak/RMS levels the decode reports.</summary>
        public static (float[] grain, int ch, float[] pk, float[] rms) Grain(
            byte[] raw, int frames, int ch, int bw, bool discrete, int sampleRate,
            AudioMixer mixer = null)
        {
            int outCh = discrete ? (ch >= 6 ? 6 : ch) : 2;
            // A negative frame count still gives an empty grain rather than throwing.
            var grain = new float[Math.Max(0, frames) * outCh];
            // Zeroed level arrays are returned when the format is rejected, so callers always get
            // 16 entries.
            var pk = new float[16]; var rms = new float[16];
            if (frames <= 0 || ch < 1 || bw < 2 || bw > 4) return (grain, outCh, pk, rms);
            Action<float[], float[]> levels = (p, r) => { pk = p; rms = r; };
            if (discrete) DecodeDiscrete(raw, frames, ch, bw, grain, outCh, levels, mixer);
            else Downmix(raw, frames, ch, bw, grain, levels, mixer);
            // The fade is applied after decode, to the output channel layout.
            ScrubGrain.ApplyFade(grain, frames, outCh, ScrubGrain.FadeFrames(frames, sampleRate));
            return (grain, outCh, pk, rms);
        }

        /// <summary>Raw interleaved frames -> interleaved f32 at the native
        /// channel count (no level trim).</summary>
        public static float[] ToFloat(byte[] raw, int frames, int ch, int bw)
        {
            var outF32 = new float[frames * ch];
            int o = 0, r = 0;
            while (o < outF32.Length)
            {
                int v;
                // Little-endian; the short cast sign-extends 16-bit samples.
                if (bw == 2) v = (short)(raw[r] | (raw[r + 1] << 8));
                else if (bw == 3)
                {
                    v = raw[r] | (raw[r + 1] << 8) | (raw[r + 2] << 16);
                    // Sign-extends the 24-bit value into a full int.
                    if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                }
                else v = raw[r] | (raw[r + 1] << 8) | (raw[r + 2] << 16) | (raw[r + 3] << 24);
                // Each depth is scaled by its full range: -32768 becomes -1.0, 8388607 becomes
                // just under 1.0.
                outF32[o] = bw == 2 ? v / 32768f : (bw == 3 ? v / 8388608f : v / (float)int.MaxValue);
                o++; r += bw;
            }
            return outF32;
        }

        /// <summary>
        /// Decode raw interleaved frames into a discrete-output bed:
        /// channel[i] -> channel[i] with the mixer's per-channel trim, no
        /// downmix. Per-channel peak/RMS (up to 16 channels) is measured
        /// before the trim and reported.
        /// </summary>
        public static void DecodeDiscrete(byte[] raw, int frames, int ch, int bw,
                                          float[] outF32, int outCh,
                                          Action<float[], float[]> report = null,
                                          AudioMixer mixer = null)
        {
            var mix = mixer ?? AudioMixer.Default;
            var trim = mix.Effective;
            var pk16 = new float[16]; var rms16 = new double[16];
            // Level arrays hold 16 slots, so channels beyond 16 are decoded but not metered.
            int pCh = ch < 16 ? ch : 16;
            for (int f = 0; f < frames; f++)
            {
                int fBase = f * ch * bw;
                for (int c = 0; c < ch; c++)
                {
                    int idx = fBase + c * bw;
                    int v;
                    if (bw == 2) v = (short)(raw[idx] | (raw[idx + 1] << 8));
                    else if (bw == 3)
                    {
                        v = raw[idx] | (raw[idx + 1] << 8) | (raw[idx + 2] << 16);
                        if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                    }
                    else v = raw[idx] | (raw[idx + 1] << 8) | (raw[idx + 2] << 16) | (raw[idx + 3] << 24);
                    float s = bw == 2 ? v / 32768f : (bw == 3 ? v / 8388608f : v / (float)int.MaxValue);
                    // Peak and RMS are taken before the trim, so they show the source level, not
                    // the monitored one.
                    if (c < pCh) { float a = s < 0 ? -s : s; if (a > pk16[c]) pk16[c] = a; rms16[c] += (double)s * s; }
                    if (c < outCh)
                    {
                        // Channels without a trim entry pass at unity gain.
                        float t = c < trim.Length ? trim[c] : 1f;   // per-channel trim
                        float o = s * t;
                        // Clamped to [-1, 1] because a trim above unity can push a sample past
                        // full scale.
                        outF32[f * outCh + c] = o > 1f ? 1f : (o < -1f ? -1f : o);
                    }
                }
            }
            var rms16f = new float[16];
            // RMS per channel over the chunk; with zero frames every RMS stays 0.
            if (frames > 0) for (int c = 0; c < pCh; c++) rms16f[c] = (float)Math.Sqrt(rms16[c] / frames);
            (report ?? mix.ReportLevels)(pk16, rms16f);
        }

        /// <summary>
        /// Meter report schedule: queued chunk levels are reported to the
        /// mixer only once the renderer has played up to that chunk, so
        /// meters follow what is audible rather than what was decoded.
        /// </summary>
        public sealed class MeterSchedule
        {
            private readonly AudioMixer _mixer;
            private readonly Queue<(long end, float[] pk, float[] rms,
                                    LiveLoudness loud, PhaseSnapshot phase)> _q = new();
            /// <summary>
            /// -1 means nothing has been reported yet, so the first chunk always reports.
            /// </summary>
            private long _reportedEnd = -1;
            public MeterSchedule(AudioMixer mixer = null) { _mixer = mixer ?? AudioMixer.Default; }
            public int Pending => _q.Count;
            /// <summary>End frame of the last reported chunk.</summary>
            public long ReportedEnd => _reportedEnd;
            /// <summary>Queue a chunk's levels; optional live loudness and phase
            /// are reported together with them.</summary>
            public void Enqueue(long endFrame, float[] pk, float[] rms,
                                LiveLoudness loud = null, PhaseSnapshot phase = null)
                => _q.Enqueue((endFrame, pk, rms, loud, phase));
            /// <summary>Advance to the chunk now audible and report it once.
            /// Returns true when a new chunk was reported.</summary>
            public bool Publish(long playedFrames)
            {
                while (_q.Count > 1 && _q.Peek().end <= playedFrames) _q.Dequeue();
                // An empty queue means nothing new to show.
                if (_q.Count == 0) return false;
                var head = _q.Peek();
                // The chunk is reported once more as it leaves the queue; _reportedEnd prevents a
                // duplicate report.
                if (head.end <= playedFrames) _q.Dequeue();
                // The chunk currently playing is reported only once, even though Publish runs on
                // every push.
                if (head.end == _reportedEnd) return false;
                _reportedEnd = head.end;
                _mixer.ReportLevels(head.pk, head.rms);
                // Live loudness is optional.
                if (head.loud != null) _mixer.ReportLive(head.loud, head.phase ?? PhaseSnapshot.None);
                return true;
            }
        }
    }
}
