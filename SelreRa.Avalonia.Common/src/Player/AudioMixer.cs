using System;
using System.Collections.Generic;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Player;

/// <summary>
/// Holds the mix state for a fixed sixteen channels. Control methods rebuild a fresh Effective
/// array on each change, so a reader always sees one complete array and never a half-updated one.
/// </summary>
public sealed class AudioMixer
{
    public const int Channels = 16;

    public static readonly AudioMixer Default = new AudioMixer();

    /// <summary>
    /// Every channel starts at unity gain. It must match the Effective initializer below, so the
    /// mix is flat before the first Rebuild.
    /// </summary>
    private readonly float[] _gain = new float[Channels] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
    private readonly bool[] _mute = new bool[Channels];
    private readonly bool[] _solo = new bool[Channels];
    /// <summary>
    /// Replaced as a whole on each change and never written in place. A caller holding the old
    /// array keeps a consistent snapshot.
    /// </summary>
    private volatile float[] _effective = new float[Channels] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };

    private volatile MonitorFold _fold;

    public MonitorFold Fold => _fold;

    public void SetFold(MonitorFold fold) => _fold = fold;

    /// <summary>What the mix renders: Gain, silenced where muted or soloed away.</summary>
    public float[] Effective => _effective;

    /// <summary>Gain of one channel; 1 outside the channel range.</summary>
    public float GetGain(int c) => c is >= 0 and < Channels ? _gain[c] : 1f;
    public bool GetMute(int c) => c is >= 0 and < Channels && _mute[c];
    public bool GetSolo(int c) => c is >= 0 and < Channels && _solo[c];

    /// <summary>True when the channel is audible and either soloed or the only audible channel among the present ones.</summary>
    public bool IsIsolated(int channel, int presentChannels)
    {
        // Read the field once, so every check below sees the same array even if a Rebuild lands
        // midway.
        var e = _effective;
        // A present count above the array length is capped. With zero or a negative count, every
        // channel is out of range and the result is false.
        var present = Math.Min(presentChannels, e.Length);
        if (channel < 0 || channel >= present || e[channel] <= 0f) return false;
        if (GetSolo(channel)) return true;   // a soloed fader IS the open channel whoever else is muted
        for (int c = 0; c < present; c++)
            if (c != channel && e[c] > 0f) return false;
        return true;
    }

    /// <summary>
    /// Gain is clamped to 0..2, so 3.5 is stored as 2 and -1 as 0. An index outside 0..15 is
    /// ignored and does not rebuild.
    /// </summary>
    public void SetGain(int c, float g) { if (c is >= 0 and < Channels) { _gain[c] = g < 0 ? 0 : g > 2 ? 2 : g; Rebuild(); } }
    public void SetMute(int c, bool m) { if (c is >= 0 and < Channels) { _mute[c] = m; Rebuild(); } }
    public void SetSolo(int c, bool s) { if (c is >= 0 and < Channels) { _solo[c] = s; Rebuild(); } }
    /// <summary>
    /// Copies only as many entries as each array holds. Shorter arrays leave the remaining channels
    /// unchanged, and longer arrays are cut at sixteen.
    /// </summary>
    public void SetState(bool[] mute, bool[] solo)
    {
        for (int c = 0; c < Channels; c++)
        {
            if (c < mute.Length) _mute[c] = mute[c];
            if (c < solo.Length) _solo[c] = solo[c];
        }
        Rebuild();
    }

    /// <summary>True when no present channel is soloed, muted, silenced by solo or off unity gain.</summary>
    public bool IsFlat(int presentChannels = Channels) => NonFlatChannels(presentChannels).Count == 0;

    /// <summary>Names the channels that are not at default. `label` names a channel; the number is the fallback.</summary>
    public System.Collections.Generic.List<string> NonFlatChannels(int presentChannels = Channels, System.Func<int, string>? label = null)
    {
        // Only the present channels count, both for the solo test and for the list. A solo on a
        // channel past presentChannels does not mark the others silenced here, while Rebuild still
        // silences them.
        int n = Math.Clamp(presentChannels, 0, Channels);
        bool anySolo = false;
        for (int c = 0; c < n; c++) if (_solo[c]) { anySolo = true; break; }
        var hidden = new System.Collections.Generic.List<string>();
        for (int c = 0; c < n; c++)
        {
            var named = label?.Invoke(c);
            // An empty label counts as none. Channel index 2 falls back to "ch 3".
            string name = named is { Length: > 0 } ? named : "ch " + (c + 1);
            // Reasons are checked in priority order, so each channel gives one entry. For example,
            // gain 0.5 with no solo or mute reads "at 50 %". A gain within 0.005 of unity counts
            // as flat.
            if (_solo[c]) hidden.Add(name + " soloed");
            else if (_mute[c]) hidden.Add(name + " muted");
            else if (anySolo) hidden.Add(name + " silenced by solo");
            else if (Math.Abs(_gain[c] - 1f) > 0.005f) hidden.Add(name + " at " + Math.Round(_gain[c] * 100) + " %");
        }
        return hidden;
    }

    public void Reset()
    {
        for (int c = 0; c < Channels; c++) { _gain[c] = 1; _mute[c] = false; _solo[c] = false; }
        Rebuild();
    }

    public float[] Levels => _levels;  // peak per channel
    public float[] Rms => _rms;        // RMS per channel
    // Bumped once per newly-published batch.
    public int LevelSeq => System.Threading.Volatile.Read(in _levelSeq);
    // Channel roles, positionally parallel to the channels; handed to the analyzer when the count matches.
    public IReadOnlyList<DcpChannel>? Roles { get; set; }

    private int _levelSeq;
    private AudioLevelAnalyzer? _live;
    private StereoPhaseMeter? _phase;
    private int _liveSeq;
    private int _liveChannels;
    private int _liveRate;
    private volatile float[] _levels = new float[Channels];
    private volatile float[] _rms = new float[Channels];
    private volatile LiveLoudness _loudness = LiveLoudness.None;
    private volatile PhaseSnapshot _phaseSnap = PhaseSnapshot.None;
    public LiveLoudness Loudness => _loudness;
    public PhaseSnapshot Phase => _phaseSnap;
    public int LiveSeq => System.Threading.Volatile.Read(in _liveSeq);
    /// <summary>
    /// Defaults to channels 0 and 1.
    /// </summary>
    private int _phaseL, _phaseR = 1;   // the stereo pair whose correlation the phase meter reports
    /// <summary>The channel pair the phase meter correlates. Setting it rebuilds the live phase meter when the program carries
    /// both channels, and the scrub's meter while scrubbing.</summary>
    public (int L, int R) PhasePair
    {
        get => (_phaseL, _phaseR);
        set
        {
            _phaseL = value.L; _phaseR = value.R;
            // Only rebuilds when the live program carries the higher channel of the pair.
            // Otherwise the previous meter stays in place.
            if (_liveChannels > Math.Max(_phaseL, _phaseR))
            {
                _phase = new StereoPhaseMeter(_liveRate, 0.3, 4, _phaseL, _phaseR);
                _phaseSnap = PhaseSnapshot.None;
                System.Threading.Interlocked.Increment(ref _liveSeq);
            }
            if (_scrubbing) _scrubPhase = NewScrubPhase();
        }
    }

    public int LiveChannels => _liveChannels;
    /// <summary>Restarts the live measurement for the current program format.</summary>
    public void ResetLive() { if (_liveChannels > 0) BeginProgram(_liveChannels, _liveRate); }
    /// <summary>
    /// Roles go to the analyzer only when their count equals the channel count, so a mismatched
    /// list is dropped rather than misaligned.
    /// </summary>
    public void BeginProgram(int channels, int sampleRate)
    {
        _liveChannels = channels; _liveRate = sampleRate;
        var roles = Roles;
        _live = new AudioLevelAnalyzer(channels, sampleRate, null, roles is not null && roles.Count == channels ? roles : null, null);
        // A mono program, or one too narrow for the chosen pair, gets no phase meter, and readings
        // report None.
        _phase = channels > Math.Max(_phaseL, _phaseR) && channels >= 2 ? new StereoPhaseMeter(sampleRate, 0.3, 4, _phaseL, _phaseR) : null;
        _loudness = LiveLoudness.None; _phaseSnap = PhaseSnapshot.None;
        System.Threading.Interlocked.Increment(ref _liveSeq);
    }
    /// <summary>Feeds interleaved content blocks to the live analyzer and phase meter and returns both readings.</summary>
    public (LiveLoudness L, PhaseSnapshot P) FeedLive(float[] interleaved, int frames, int channels)
    {
        var live = _live;
        if (live is null) return (LiveLoudness.None, PhaseSnapshot.None);
        live.Feed(interleaved, frames);
        _phase?.Process(interleaved, frames, channels);
        return (live.Live(), _phase?.Snapshot() ?? PhaseSnapshot.None);
    }
    public void ReportLive(LiveLoudness l, PhaseSnapshot p)
    {
        // While scrubbing, content reports would overwrite the scrub's readings, so they are
        // dropped.
        if (_scrubbing) return;
        _loudness = l; _phaseSnap = p; System.Threading.Interlocked.Increment(ref _liveSeq);
    }

    // Scrub mode: while set, the meters are fed from scrub blocks and content reports are ignored.
    private volatile bool _scrubbing;
    public bool Scrubbing => _scrubbing;
    // The scrub's own phase meter and format.
    private int _scrubChannels, _scrubRate;
    private StereoPhaseMeter? _scrubPhase;
    public void BeginScrub(int channels, int sampleRate)
    {
        _scrubChannels = channels; _scrubRate = sampleRate;
        // Adopts the scrub format only when no program has begun yet, so a later PhasePair change
        // can find a channel count.
        if (_liveChannels <= 0) { _liveChannels = channels; _liveRate = sampleRate; }
        _scrubPhase = NewScrubPhase();
        _scrubbing = true;
        _loudness = LiveLoudness.None; _phaseSnap = PhaseSnapshot.None;
        _levels = new float[Channels]; _rms = new float[Channels];
        System.Threading.Interlocked.Increment(ref _liveSeq); System.Threading.Interlocked.Increment(ref _levelSeq);
    }
    /// <summary>
    /// Same rules as the live meter, plus a positive rate. Otherwise there is no scrub phase
    /// reading.
    /// </summary>
    private StereoPhaseMeter? NewScrubPhase() => _scrubChannels >= 2 && _scrubChannels > Math.Max(_phaseL, _phaseR) && _scrubRate > 0
        ? new StereoPhaseMeter(_scrubRate, 0.3, 4, _phaseL, _phaseR) : null;

    public PhaseSnapshot FeedScrub(float[] interleaved, int frames, int channels)
    {
        var meter = _scrubPhase;                     // the scrub's own instance, not the prime's
        if (!_scrubbing || meter is null) return PhaseSnapshot.None;
        meter.Process(interleaved, frames, channels);
        return meter.Snapshot();
    }
    public void ReportScrub(float[] peaks, float[] rms, PhaseSnapshot phase)
    {
        if (!_scrubbing) return;
        _levels = peaks; _rms = rms;
        System.Threading.Interlocked.Increment(ref _levelSeq);
        // Scrub blocks carry no loudness, so the loudness reading is cleared on every scrub
        // report.
        _loudness = LiveLoudness.None;
        _phaseSnap = phase;
        System.Threading.Interlocked.Increment(ref _liveSeq);
    }
    public void ReportScrubSilence()
    {
        if (!_scrubbing) return;
        _levels = new float[Channels]; _rms = new float[Channels];
        System.Threading.Interlocked.Increment(ref _levelSeq);
    }
    /// <summary>Ends a scrub and clears the live meters.</summary>
    public void EndScrub()
    {
        // Ending a scrub that never began leaves the live meters untouched.
        if (!_scrubbing) return;
        _scrubbing = false; _scrubPhase = null;
        _loudness = LiveLoudness.None; _phaseSnap = PhaseSnapshot.None;
        _levels = new float[Channels]; _rms = new float[Channels];
        System.Threading.Interlocked.Increment(ref _liveSeq); System.Threading.Interlocked.Increment(ref _levelSeq);
    }

    /// <summary>Publishes levels and raises LevelSeq; ignored while scrubbing.</summary>
    public void ReportLevels(float[] peaks, float[] rms)
    {
        if (_scrubbing) return;
        _levels = peaks; _rms = rms;
        System.Threading.Interlocked.Increment(ref _levelSeq);
    }

    /// <summary>
    /// Any solo silences every unsoloed channel, and mute wins over solo on the same channel.
    /// Builds a new array rather than editing the published one.
    /// </summary>
    private void Rebuild()
    {
        var anySolo = false;
        foreach (var s in _solo) if (s) { anySolo = true; break; }
        var eff = new float[Channels];
        for (int c = 0; c < Channels; c++)
            eff[c] = _mute[c] || (anySolo && !_solo[c]) ? 0f : _gain[c];
        _effective = eff; // volatile publish: audio-thread reads a complete, immutable array
    }

    // ---- the console's solo gesture: a click on a solo, then the rule the solo mode sets ----
    private int _soloClick = -1;
    private bool _userSoloIntent;

    /// <summary>Puts the state set so far into what the mix renders.</summary>
    public void Apply() => Rebuild();

    /// <summary>A pointer went down on channel <paramref name="c"/>'s solo; the change that follows is the user's.</summary>
    public void NoteSoloClick(int c) => _soloClick = c;

    /// <summary>The solo change now being made comes from the clicked button, not from code.</summary>
    public void MarkUserSoloIntent() => _userSoloIntent = _soloClick >= 0;

    /// <summary>
    /// After a user's solo on channel <paramref name="c"/>, the solo mode's rule decides the rest of the console
    /// (<see cref="SoloRules.PressSolo"/>, from the state before the press). A solo set by code is left alone.
    /// </summary>
    public void RequestSoloRule(int c)
    {
        bool user = _userSoloIntent && _soloClick == c;
        _userSoloIntent = false;
        _soloClick = -1;
        if (!user || c is < 0 or >= Channels) return;
        var before = (bool[])_solo.Clone();
        before[c] = !before[c];
        var mode = SoloRules.Parse(UserPrefs.Get<string>(SoloRules.PrefKey, SoloRules.DefaultValue));
        var next = SoloRules.PressSolo(mode, (bool[])_mute.Clone(), before, c);
        SetState(next.Mute, next.Solo);
    }
}
