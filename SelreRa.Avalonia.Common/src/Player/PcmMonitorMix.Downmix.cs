using System;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Player
{
    public static partial class PcmMonitorMix
    {
        /// <summary>-3 dB, the fold-down weight of the centre and the surrounds.</summary>
        private const float Minus3dB = 0.70710677f;

        /// <summary>
        /// Raw interleaved frames -> interleaved f32 stereo. Levels are metered per source channel before the trim;
        /// each channel then takes its trim and folds down the ITU way: L and R as they are, the centre and the
        /// surrounds at -3 dB into their side, the LFE left out. A mono source goes to both sides.
        /// </summary>
        public static void Downmix(byte[] raw, int frames, int ch, int bw, float[] outF32,
                                   Action<float[], float[]> report = null,
                                   AudioMixer mixer = null)
        {
            var mix = mixer ?? AudioMixer.Default;
            var trim = mix.Effective;
            var pk16 = new float[16]; var rms16 = new double[16];
            int pCh = ch < 16 ? ch : 16;
            for (int f = 0; f < frames; f++)
            {
                int fBase = f * ch * bw;
                float l = 0, r = 0;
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
                    if (c < pCh) { float a = s < 0 ? -s : s; if (a > pk16[c]) pk16[c] = a; rms16[c] += (double)s * s; }
                    s *= c < trim.Length ? trim[c] : 1f;
                    if (ch == 1) { l += s; r += s; continue; }
                    switch (c)
                    {
                        case 0: l += s; break;
                        case 1: r += s; break;
                        case 2: l += s * Minus3dB; r += s * Minus3dB; break;
                        case 4: l += s * Minus3dB; break;
                        case 5: r += s * Minus3dB; break;
                    }
                }
                outF32[f * 2] = l > 1f ? 1f : (l < -1f ? -1f : l);
                outF32[f * 2 + 1] = r > 1f ? 1f : (r < -1f ? -1f : r);
            }
            var rms16f = new float[16];
            if (frames > 0) for (int c = 0; c < pCh; c++) rms16f[c] = (float)Math.Sqrt(rms16[c] / frames);
            (report ?? mix.ReportLevels)(pk16, rms16f);
        }
    }
}
