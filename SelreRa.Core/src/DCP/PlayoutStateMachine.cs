using System;

namespace SelreRa.Core.DCP;

/// <summary>What the Play control should do right now.</summary>
public readonly record struct PlayDecision(PlayAction Action, int Index = -1, bool AskProxies = false);

/// <summary>
/// The playout: runs a list of items one by one on its own engine.
/// Independent of the grid — the grid only decides what the list is and who is locked.
///
/// Every decision here is a pure function of <see cref="IPlayoutDeck"/>, so the whole thing runs under
/// test with a fake deck and a fake clock.
///
/// Timeline for a DCP item: BeginLoad → (slot up, load gate waits) → TryRoll → Roll → … → EngineAtEnd → ItemEnded.
/// Timeline for a timed item: ShowTimed → wait → ItemEnded (no load gate).
/// </summary>
/// <remarks>Not thread-safe — drive it from one thread (the UI thread).</remarks>
public sealed class PlayoutStateMachine
{
    public const long LoadGiveUpMs = 20_000;
    public const long StallMs = 5000;
    public const double DefaultTimedMs = 3000;
    public const long NoticeMs = 12000;

    private readonly IPlayoutDeck _deck;

    private long _loadDeadlineMs;
    private long _timedEndsAtMs;
    private bool _stallRetried;
    private bool _selectionChangedSinceStop;
    private int _passDcpTried;
    private int _passDcpPlayed;
    private string? _notice;
    private long _noticeUntilMs;

    public PlayoutStateMachine(IPlayoutDeck deck) => _deck = deck ?? throw new ArgumentNullException(nameof(deck));

    public PlayoutMode Mode { get; private set; }
    public int Current { get; private set; } = -1;

    /// <summary>True when the grid owns the single playout engine: a show, an audition or a standby cue.</summary>
    public bool OwnsDeck => Mode != PlayoutMode.Idle || IsStandby;

    /// <summary>True while a show or a standby cue is running.</summary>
    public bool ShowActive => Mode == PlayoutMode.Show || IsStandby;

    public bool IsPaused { get; private set; }
    public bool IsStandby { get; private set; }

    public bool IsHeld { get; private set; }
    public int HoldNextIndex { get; private set; } = -1;
    public int LastOnAir { get; private set; } = -1;

    public bool IsLoading { get; private set; }
    public bool HasRolled { get; private set; }
    /// <summary>
    /// This stays true while paused, because Pause zeroes _timedEndsAtMs and moves the time left
    /// into _timedRemainOnPauseMs.
    /// </summary>
    public bool IsTimed => _timedEndsAtMs > 0 || _timedRemainOnPauseMs >= 0;

    /// <summary>
    /// When the current pass of the show began — set when the run starts at its first playable item.
    /// Zero when no show is running.
    /// </summary>
    public long ShowStartedAtMs { get; private set; }

    /// <summary>A transient message (a skipped item, the end of the show) for the stage or the log window. Null once it has expired.</summary>
    public string? Notice => _notice is not null && (_noticeUntilMs == 0 || _deck.NowMs < _noticeUntilMs) ? _notice : null;

    /// <summary>
    /// -1 means nothing is frozen. A frozen remainder is clamped to zero or more, so the sentinel
    /// never clashes with a real value.
    /// </summary>
    private long _loadRemainOnPauseMs = -1;   // -1 = not held now
    private long _timedRemainOnPauseMs = -1;
    private long _stallSinceMs = -1;

    /// <summary>How long an item will show for.</summary>
    public static double EffectiveDurationMs(bool isDcp, double durationMs)
    {
        // Timed media has no real duration, so it plays to the configured length — a DCP never falls back to it.
        if (!isDcp)
        {
            // A timed item with no length set falls back to DefaultTimedMs.
            return durationMs > 0 ? durationMs : DefaultTimedMs;
        }

        // A DCP with a negative or unknown duration reports zero instead.
        return Math.Max(0, durationMs);
    }

    /// <summary>Milliseconds into the current timed item, for the countdown; zero for a DCP.</summary>
    public double TimedElapsedMs()
    {
        if (Mode == PlayoutMode.Idle || Current < 0 || Current >= _deck.ItemCount || _deck.IsDcp(Current))
        {
            return 0;
        }

        double total = EffectiveDurationMs(false, _deck.DurationMs(Current));
        // For example, with a total of 3000 and 1000 left at pause, elapsed is 2000. While
        // running, elapsed is the total minus the time until _timedEndsAtMs.
        return _timedRemainOnPauseMs >= 0 ? Math.Clamp(total - _timedRemainOnPauseMs, 0, total)
            : _timedEndsAtMs > 0 ? Math.Clamp(total - (_timedEndsAtMs - _deck.NowMs), 0, total)
            : 0;
    }

    /// <summary>Start the show from the first item. Does nothing if the grid is empty.</summary>
    public bool StartShow()
    {
        if (_deck.ItemCount == 0)
        {
            return false;
        }

        Start(0, PlayoutMode.Show);
        return true;
    }

    // ---- transitions ---------------------------------------------------------

    /// <summary>Put <paramref name="index"/> on this deck, in the given mode.</summary>
    public void Start(int index, PlayoutMode mode)
    {
        if (mode == PlayoutMode.Idle || index < 0 || index >= _deck.ItemCount)
        {
            return;
        }

        if (mode == PlayoutMode.Show)
        {
            // Left-out items are never on air — start at the first that is on. If there is a running show
            // and nothing left on, that is the end of the show, not a fresh run.
            int first = index;
            while (first < _deck.ItemCount && _deck.IsLeftOut(first))
            {
                first++;
            }

            if (first >= _deck.ItemCount)
            {
                // A rerun from the top (index 0) with nothing on ends at once. Wrapping is tried
                // only when the show has moved past some item and looping is on.
                if (_deck.LoopShow && index > 0 && FirstPlayable() >= 0)
                {
                    first = FirstPlayable();
                }
                else
                {
                    EndShow(index == 0 ? "Nothing to play — every item was left out." : "End of show.", toBlack: true);
                    return;
                }
            }

            index = first;
        }

        // A notice with no expiry is a finished run's report, so it goes now. A timed skip notice
        // is left to run out on its own.
        if (Mode == PlayoutMode.Idle && !IsStandby && _noticeUntilMs == 0)
        {
            // A finished run's report goes once the next run starts.
            ClearNotice();
        }

        IsStandby = false;
        IsHeld = false;
        HoldNextIndex = -1;
        Mode = mode;
        IsPaused = false;
        IsLoading = false;
        HasRolled = false;
        _loadRemainOnPauseMs = -1;
        _timedEndsAtMs = 0;
        _timedRemainOnPauseMs = -1;
        _stallSinceMs = -1;
        _stallRetried = false;
        Current = index;
        if (mode == PlayoutMode.Show)
        {
            LastOnAir = index;
            // Looping back through Start(0) lands on the first playable item, so the per-pass
            // counters reset each lap and the guard in ItemEnded judges one lap at a time.
            if (index == FirstPlayable())
            {
                // This is a fresh pass over the list — count it from here.
                ShowStartedAtMs = _deck.NowMs;
                _passDcpTried = 0;
                _passDcpPlayed = 0;
            }
        }
        else
        {
            ShowStartedAtMs = 0;
        }

        _deck.Log($"[playout] {(mode == PlayoutMode.Audition ? "audition" : "show")} item {index + 1}: {_deck.Title(index)}");
        BeginCurrent();
        _deck.Changed();
    }

    /// <summary>
    /// What air would do after the one on it — the next that is on, or -1 for none. On Standby the run
    /// would start from the top. Used only to label the Up next line.
    /// </summary>
    public int UpNext
    {
        get
        {
            if (IsStandby)
            {
                return NextPlayableFrom(0);
            }

            int i;
            if (IsHeld)
            {
                i = NextPlayableFrom(HoldNextIndex);
            }
            else if (Mode == PlayoutMode.Show && Current >= 0)
            {
                i = NextPlayableFrom(Current + 1);
                if (i < 0 && _deck.LoopShow)
                {
                    i = FirstPlayable();
                }
            }
            else
            {
                // Auditioning or idle: there is no "next" worth naming.
                return -1;
            }

            // With looping on and a single playable item, the next would be the current one, so
            // nothing is named.
            return IsStandby || i != Current ? i : -1;
        }
    }

    private int NextPlayableFrom(int index)
    {
        if (index < 0)
        {
            return -1;
        }

        for (int i = index; i < _deck.ItemCount; i++)
        {
            if (!_deck.IsLeftOut(i))
            {
                return i;
            }
        }

        return -1;
    }

    private int FirstPlayable()
    {
        for (int i = 0; i < _deck.ItemCount; i++)
        {
            if (!_deck.IsLeftOut(i))
            {
                return i;
            }
        }

        return -1;
    }

    private void BeginCurrent()
    {
        int index = Current;
        if (_deck.IsDcp(index))
        {
            _passDcpTried++;
            _deck.BeginLoad(index);
            IsLoading = true;
            // The deadline is set before TryRoll, which may roll or fail the item before
            // returning.
            _loadDeadlineMs = _deck.NowMs + LoadGiveUpMs;

            // The slot may already be up by the time BeginLoad returns. Roll now rather than leaving the
            // first frame to a timer.
            _ = TryRoll();
        }
        else
        {
            _deck.ShowTimed(index);
            // A duration of zero or less becomes 3000 ms, so an item started at 10000 ends at
            // 13000.
            _timedEndsAtMs = _deck.NowMs + (long)EffectiveDurationMs(false, _deck.DurationMs(index));
        }
    }

    /// <summary>Ask the load gate; once it says ready, roll. Returns true once the load is settled (rolled or failed).</summary>
    private bool TryRoll()
    {
        DcpReadyState state = _deck.CheckReady(Current);
        if (state.State == DcpReadiness.Ready)
        {
            Roll();
            return true;
        }

        if (state.State == DcpReadiness.Failed)
        {
            FailCurrent(state.Reason ?? "it could not be opened");
            return true;
        }

        return false;
    }

    private void Roll()
    {
        IsLoading = false;
        HasRolled = true;
        _stallSinceMs = -1;
        _stallRetried = false;
        _passDcpPlayed++;
        _deck.RollFromTop();
    }

    /// <summary>
    /// Standby: with the engine stopped, cue the first item. Press again to pull the cue off.
    /// Does nothing while a show or an audition is running.
    /// </summary>
    public void ToggleStandby()
    {
        if (_deck.ItemCount == 0)
        {
            return;
        }

        if (IsStandby)
        {
            // Pulling the cue keeps the picture as it is and clears any message.
            EndShow(null, toBlack: false);
            return;
        }

        if (Mode != PlayoutMode.Idle)
        {
            return;
        }

        // Standby leaves Mode idle and keeps the deck through IsStandby. DecidePlay then rolls the
        // show from the cue.
        IsStandby = true;
        // A spent message must not sit on the stage over the cue.
        ClearNotice();
        _deck.Cue(0);
        _deck.Changed();
    }

    // ---- grid selection ------------------------------------------------------

    /// <summary>
    /// The grid selection changed. Remember it, but do not move the playhead.
    /// </summary>
    public void NoteSelectionChanged()
    {
        if (Mode == PlayoutMode.Idle && !IsStandby)
        {
            // Selection changes during a run or a standby are ignored; they never become the
            // resume point.
            _selectionChangedSinceStop = true;
        }
    }

    /// <summary>
    /// The lock was opened: the next Play starts from the grid selection rather than from the last item
    /// that was on air.
    /// </summary>
    public void ResetResumePoint()
    {
        // A running show keeps its resume point.
        if (Mode != PlayoutMode.Idle)
        {
            return;
        }

        LastOnAir = -1;
        _selectionChangedSinceStop = false;
    }

    /// <summary>
    /// What the Play control should do right now. Decided here so the verb is one function under test,
    /// separate from the widget that reports it.
    /// </summary>
    public PlayDecision DecidePlay(int selection, bool locked)
    {
        int count = _deck.ItemCount;
        if (count == 0)
        {
            return new PlayDecision(PlayAction.None);
        }

        if (IsHeld)
        {
            // HoldNextIndex was in range when the hold began. Execute checks it again and ends the
            // show if it has since gone out of range.
            return new PlayDecision(PlayAction.ContinueFromHold, HoldNextIndex);
        }

        if (IsStandby)
        {
            return new PlayDecision(PlayAction.RollCue, 0);
        }

        if (locked)
        {
            return new PlayDecision(PlayAction.Locked);
        }

        if (Mode != PlayoutMode.Idle && !IsPaused)
        {
            return new PlayDecision(PlayAction.Pause);
        }

        if (IsPaused)
        {
            return new PlayDecision(PlayAction.Resume);
        }

        // A selection counts only if it changed since the last stop. Otherwise play resumes from
        // the last item on air, then falls back to the first. An out-of-range pick falls back to
        // 0.
        int pick = _selectionChangedSinceStop && selection >= 0 ? selection
            : LastOnAir >= 0 ? LastOnAir
            : 0;
        if (pick < 0 || pick >= count)
        {
            pick = 0;
        }

        // Proxies are asked about only when there is no resume point, that is, on a fresh start.
        return new PlayDecision(PlayAction.Start, pick, AskProxies: LastOnAir < 0);
    }

    /// <summary>Act on a decision the caller has already confirmed.</summary>
    public void Execute(PlayDecision decision)
    {
        switch (decision.Action)
        {
            case PlayAction.ContinueFromHold:
                IsHeld = false;
                // Clear the hold first; Start resets it as well, but EndShow needs it cleared too.
                if (decision.Index >= 0 && decision.Index < _deck.ItemCount)
                {
                    Start(decision.Index, PlayoutMode.Show);
                }
                else
                {
                    EndShow("End of show.", toBlack: true);
                }
                break;
            case PlayAction.RollCue:
                Start(0, PlayoutMode.Show);
                break;
            case PlayAction.Pause:
                Pause();
                break;
            case PlayAction.Resume:
                Resume();
                break;
            case PlayAction.Start:
                // Once a Play has used the selection, it must change again before it wins over the
                // resume point.
                _selectionChangedSinceStop = false;
                Start(decision.Index, PlayoutMode.Show);
                break;
        }
    }

    /// <summary>True while a show is running — the only time the skip buttons do anything.</summary>
    public bool ShowRunning => Mode == PlayoutMode.Show;

    /// <summary>
    /// Play the item after the current one, or end the show after the last.
    /// Only does anything while a show is running.
    /// </summary>
    public bool Next(int selection)
    {
        if (_deck.ItemCount == 0 || !ShowRunning)
        {
            return false;
        }

        int target = Current + 1;
        if (target >= _deck.ItemCount)
        {
            EndShow("End of show.", toBlack: true);
            return true;
        }

        // Start moves forward past left-out items, so the target may land further on than Current
        // + 1.
        Start(Math.Max(0, target), PlayoutMode.Show);
        return true;
    }

    /// <summary>
    /// Play the item before the current one. Only does anything while a show is running.
    /// </summary>
    public bool Prev(int selection)
    {
        if (_deck.ItemCount == 0 || !ShowRunning)
        {
            return false;
        }

        int target = Current - 1;
        while (target >= 0 && _deck.IsLeftOut(target))
        {
            target--;
        }
        if (target < 0)
        {
            return false;
        }

        // Left-out items are stepped over backwards, so the target is the nearest earlier item
        // that is on.
        Start(target, PlayoutMode.Show);
        return true;
    }

    /// <summary>Stop whatever this deck is doing.</summary>
    public void Stop() => EndShow(null, toBlack: true);

    // ---- audition ------------------------------------------------------------

    /// <summary>
    /// Play one item on the playout deck. Refused with a message while a show is running;
    /// a bad index does nothing.
    /// </summary>
    public string? Audition(int index)
    {
        if (ShowActive)
        {
            return "A show is running — stop it before auditioning an item.";
        }

        if (index < 0 || index >= _deck.ItemCount)
        {
            return null;
        }

        Start(index, PlayoutMode.Audition);
        return null;
    }

    // ---- pause/resume --------------------------------------------------------

    /// <summary>Pause the engine if one is loaded, and freeze any pending load or timed countdown.</summary>
    public void Pause()
    {
        if (Mode == PlayoutMode.Idle || IsPaused)
        {
            return;
        }

        // A hold is not playing, so there is nothing to freeze — the hold just resumes or is ended.
        if (IsHeld)
        {
            return;
        }

        long now = _deck.NowMs;
        if (_timedEndsAtMs > 0)
        {
            _timedRemainOnPauseMs = Math.Max(0, _timedEndsAtMs - now);
            _timedEndsAtMs = 0;
        }

        // Only the remaining time is frozen. The deadline itself is rebuilt on Resume.
        if (IsLoading)
        {
            _loadRemainOnPauseMs = Math.Max(0, _loadDeadlineMs - now);
        }

        // Before the roll there is no engine running to pause.
        if (HasRolled)
        {
            _deck.PauseEngine();
        }

        IsPaused = true;
        _deck.Changed();
    }

    /// <summary>Resume from a pause. Does nothing if not paused.</summary>
    public void Resume()
    {
        if (!IsPaused)
        {
            return;
        }

        IsPaused = false;
        long now = _deck.NowMs;

        // A timed countdown and a DCP load never run at once, so only one of these branches
        // applies.
        if (_timedRemainOnPauseMs >= 0)
        {
            _timedEndsAtMs = now + _timedRemainOnPauseMs;
            _timedRemainOnPauseMs = -1;
        }
        else if (IsLoading)
        {
            // Resuming with 7000 ms left at 50000 sets the deadline to 57000. The paused time does
            // not count against the load.
            _loadDeadlineMs = now + Math.Max(0, _loadRemainOnPauseMs);
            _loadRemainOnPauseMs = -1;
            TryRoll();   // the slot may have finished while we were paused; do not wait for the next tick
        }
        else if (HasRolled)
        {
            _stallSinceMs = -1;
            // Clear any partial stall, so time spent paused is not counted as a stall.
            _deck.ResumeEngine();
        }

        _deck.Changed();
    }

    // ---- watchdog ------------------------------------------------------------

    /// <summary>Called on a timer while a show or audition is running. Advances, rolls, and routes failures.</summary>
    public void Tick()
    {
        // A paused or held run must not advance, fail a load, or count a stall.
        if (Mode == PlayoutMode.Idle || IsPaused || IsHeld)
        {
            return;
        }

        long now = _deck.NowMs;

        if (IsLoading)
        {
            // The gate is asked before the deadline, so a load that became ready on the last tick
            // still rolls.
            if (TryRoll())
            {
                return;
            }

            // This is a strict comparison. With LoadGiveUpMs at 20000 and a start at 1000, the
            // item fails on the first tick after 21000.
            if (now > _loadDeadlineMs)
            {
                FailCurrent($"it did not open within {LoadGiveUpMs / 1000} s");
            }
            else
            {
                // Still loading: let the view show progress.
                _deck.Changed();
            }

            return;
        }

        if (_timedEndsAtMs > 0)
        {
            if (now >= _timedEndsAtMs)
            {
                ItemEnded();
            }

            return;
        }

        if (!HasRolled)
        {
            return;
        }

        bool isPlaying = _deck.EngineIsPlaying;
        // A stop at the end is a normal finish, not a stall. It is checked before the stall logic.
        if (!isPlaying && _deck.EngineAtEnd)
        {
            ItemEnded();
            return;
        }

        if (isPlaying)
        {
            _stallSinceMs = -1;
            return;
        }

        // The first tick that finds the engine stopped only starts the stall clock. An item fails
        // after about StallMs, one resume, then StallMs more (about 10 s in all).
        if (_stallSinceMs < 0)
        {
            _stallSinceMs = now;
            return;
        }

        if (now - _stallSinceMs < StallMs)
        {
            return;
        }

        if (!_stallRetried)
        {
            // Try one restart; a second stall fails the item.
            _stallRetried = true;
            // Restart the clock, so the resumed engine gets a full StallMs before it is failed.
            _stallSinceMs = now;
            _deck.Log($"[playout] engine stopped before the end; trying to continue: {_deck.Title(Current)}");
            _deck.ResumeEngine();
            return;
        }

        FailCurrent("playback stopped before the end");
    }

    private void FailCurrent(string reason)
    {
        int index = Current;
        string name = _deck.Title(index);
        string spelled = $"SKIPPED — {name}: {reason}";
        _deck.Log($"[playout] skipped {name}: {reason}");

        IsLoading = false;

        // Halt and go to black before moving on, so the failed item's picture never stays on air
        // under the next one.
        _deck.HaltEngine();
        _deck.ShowBlack();

        // An audition ends here with a message that never expires, instead of advancing.
        if (Mode == PlayoutMode.Audition)
        {
            // An audition has no "next item" to continue with; report and stop.
            EndShow($"Could not play {name}: {reason}", toBlack: true);
            return;
        }

        // ItemEnded may already have started the next item, put up a hold, or ended the show. The
        // notice is set after it, so the outcome it reports is known.
        ItemEnded();

        // A running show or a hold gets a notice that lasts NoticeMs. Otherwise EndShow has just
        // set the end message, and the skip is put in front of it with no expiry, for example
        // "SKIPPED — A: r  ·  End of show.".
        if (Mode != PlayoutMode.Idle || IsHeld)
        {
            SetNotice(spelled);
        }
        else
        {
            // No run to skip across — the message is the run's whole report.
            _notice = _notice is null ? spelled : spelled + "  ·  " + _notice;
            _noticeUntilMs = 0;
        }

        _deck.Changed();
    }

    /// <summary>The current item is over: advance to the next run item, or end the run if it is audition/last.</summary>
    private void ItemEnded()
    {
        if (Mode == PlayoutMode.Audition)
        {
            string played = _deck.Title(Current);
            EndShow($"Auditioned: {played}", toBlack: false);
            return;
        }

        int next = NextPlayableFrom(Current + 1);
        if (next >= 0)
        {
            // Holding always wins over auto-advance, so the next item waits on black for Play.
            if (_deck.HoldAfterItem)
            {
                HoldAtBoundary(next);
                return;
            }
            Start(next, PlayoutMode.Show);
            return;
        }

        if (_deck.LoopShow)
        {
            // A pass with nothing playable is looping over failures — do not spin forever on the same one.
            if (_passDcpTried > 0 && _passDcpPlayed == 0)
            {
                EndShow("Show stopped — no DCP in the show could play. Check the skipped items.", toBlack: true);
                return;
            }
            // The hold also applies at the wrap, where Play continues from the top.
            if (_deck.HoldAfterItem)
            {
                HoldAtBoundary(0);
                return;
            }
            Start(0, PlayoutMode.Show);
        }
        else
        {
            EndShow("End of show.", toBlack: true);
        }
    }

    /// <summary>Finish the item on air at a boundary: stop, hold on black, and wait for Play.</summary>
    private void HoldAtBoundary(int next)
    {
        _deck.HaltEngine();
        IsLoading = false;
        _timedEndsAtMs = 0;
        _timedRemainOnPauseMs = -1;
        IsHeld = true;
        HoldNextIndex = next;
        _deck.ShowBlack();
        _deck.Changed();
    }

    /// <summary>End the current run or audition. Optional message, kept until cleared.</summary>
    public void EndShow(string? message, bool toBlack)
    {
        // Halt the engine before clearing state, so no frame plays while the deck is marked idle.
        _deck.HaltEngine();
        Mode = PlayoutMode.Idle;
        IsPaused = false;
        IsLoading = false;
        HasRolled = false;
        _timedEndsAtMs = 0;
        _timedRemainOnPauseMs = -1;
        _loadRemainOnPauseMs = -1;
        Current = -1;
        IsStandby = false;
        IsHeld = false;
        HoldNextIndex = -1;
        ShowStartedAtMs = 0;
        // A new run after a stop starts from the last item on air unless the selection changes
        // again.
        _selectionChangedSinceStop = false;

        if (toBlack)
        {
            _deck.ShowBlack();
        }

        // A message that just happened (skip, end of audition) stays until the operator does something whose
        // outcome it answers.
        if (message is null)
        {
            ClearNotice();
        }
        else
        {
            _notice = message;
            _noticeUntilMs = 0;
        }

        _deck.Changed();
    }

    private void SetNotice(string text)
    {
        _notice = text;
        _noticeUntilMs = _deck.NowMs + NoticeMs;
    }

    private void ClearNotice()
    {
        _notice = null;
        _noticeUntilMs = 0;
    }

    /// <summary>One status line. Starts with the transient notice, if any.</summary>
    public string StatusLine()
    {
        if (IsHeld)
        {
            string next = HoldNextIndex >= 0 && HoldNextIndex < _deck.ItemCount ? _deck.Title(HoldNextIndex) : "end of show";
            return Join(Notice, $"HELD — press Play to continue: {next}");
        }

        // A stale Current outside the list shows only the notice.
        if (Mode == PlayoutMode.Idle || Current < 0 || Current >= _deck.ItemCount)
        {
            return Notice ?? "";
        }

        string name = _deck.Title(Current);
        string state = IsPaused ? "paused"
            : IsLoading ? "loading…"
            : _timedEndsAtMs > 0 ? "showing"
            : HasRolled && _deck.EngineIsPlaying ? "playing"
            : "cued";
        string prefix = Mode == PlayoutMode.Audition ? "Audition" : $"Item {Current + 1} / {_deck.ItemCount}";
        string tail = Mode == PlayoutMode.Audition ? "  ·  stops at end" : "";

        return Join(Notice, $"{prefix}  ·  {state}  ·  {name}{tail}");
    }

    private static string Join(string? notice, string line)
    {
        return notice is not null ? notice + "  ·  " + line : line;
    }
}
