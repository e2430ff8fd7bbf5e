namespace SelreRa.Core.DCP;

/// <summary>Which audio source playback follows.</summary>
public enum DcpAudioSource
{
    /// <summary>
    /// Proxy plays the generated proxy's audio; Realtime decodes the package's own sound.
    /// </summary>
    Proxy,
    Realtime,
}

public enum PlayAction { None, Locked, ContinueFromHold, RollCue, Pause, Resume, Start }

public enum PlayoutMode { Idle, Show, Audition }

/// <summary>
/// The playback deck a show runs against: the items, the engine's state and
/// the commands the show issues.
/// </summary>
public interface IPlayoutDeck
{
    /// <summary>
    /// Deck clock in milliseconds; show timing is measured against it.
    /// </summary>
    long NowMs { get; }

    int ItemCount { get; }

    bool IsDcp(int index);

    double DurationMs(int index);

    string Title(int index);

    bool LoopShow { get; }

    bool HoldAfterItem { get; }

    /// <summary>
    /// Items left out are skipped by the show but keep their index.
    /// </summary>
    bool IsLeftOut(int index);

    /// <summary>
    /// Starts loading without waiting; CheckReady reports when the item can play.
    /// </summary>
    void BeginLoad(int index);

    DcpReadyState CheckReady(int index);

    void RollFromTop();

    void PauseEngine();

    void ResumeEngine();

    void HaltEngine();

    bool EngineIsPlaying { get; }

    bool EngineAtEnd { get; }

    void ShowTimed(int index);

    void ShowBlack();

    void Cue(int index);

    /// <summary>
    /// Signals that deck state changed so observers can refresh.
    /// </summary>
    void Changed();

    void Log(string line);
}
