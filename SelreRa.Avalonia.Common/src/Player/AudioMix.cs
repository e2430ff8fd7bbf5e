namespace SelreRa.Avalonia.Common.Player
{
    /// <summary>
    /// The group's one output mix (<see cref="AudioMixer.Default" />).
    /// </summary>
    public static class AudioMix
    {
        public const int Channels = 16;
        /// The gain for auditioning the LFE channel on its own.
        public const float LfeAuditionGain = 3.1623f;        // 10^(10/20): the isolated LFE +10 dB
        /// <summary>
        /// Volatile because the audio side reads it on another thread without a lock.
        /// </summary>
        public static volatile bool MonitorDiscrete;
        private static AudioMixer D => AudioMixer.Default;

        /// <summary>
        /// Every member forwards to the shared default mixer, so all players change and read one
        /// mix.
        /// </summary>
        public static float[] Effective => D.Effective;
        public static float GetGain(int c) => D.GetGain(c);
        public static bool GetMute(int c) => D.GetMute(c);
        public static bool GetSolo(int c) => D.GetSolo(c);
        public static bool IsIsolated(int channel, int presentChannels) => D.IsIsolated(channel, presentChannels);
        public static void SetGain(int c, float g) => D.SetGain(c, g);
        public static void SetMute(int c, bool m) => D.SetMute(c, m);
        public static void SetSolo(int c, bool s) => D.SetSolo(c, s);
        public static void SetState(bool[] mute, bool[] solo) => D.SetState(mute, solo);
        /// <summary>
        /// By default checks all 16 channels; pass the number actually present to leave out
        /// channels that are not there.
        /// </summary>
        public static bool IsFlat(int presentChannels = Channels) => D.IsFlat(presentChannels);
        public static System.Collections.Generic.List<string> NonFlatChannels(int presentChannels = Channels,
                                                                              System.Func<int, string>? label = null)
            => D.NonFlatChannels(presentChannels, label);
        public static void Reset() => D.Reset();
        public static float[] Levels => D.Levels;
        public static float[] Rms => D.Rms;
        public static int LevelSeq => D.LevelSeq;
        public static void ReportLevels(float[] peaks, float[] rms) => D.ReportLevels(peaks, rms);

        /// The output device the monitoring plays on, by index into the output-device list;
        /// -1 is the default device.
        public static volatile int OutputDeviceIndex = -1;
    }
}
