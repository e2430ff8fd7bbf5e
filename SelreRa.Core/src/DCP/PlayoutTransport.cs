namespace SelreRa.Core.DCP;

/// <summary>
/// Which of the playout controls should show and respond.
///
/// Pulled out so the rule is one pure function under test. The client renders the result; it does not decide anything.
/// </summary>
public static class PlayoutTransport
{
    /// <summary>
    /// The transport for a grid in its current state.
    /// </summary>
    /// <param name="itemCount">How many lines the grid holds.</param>
    /// <param name="onAir">Whether the single playout deck is running or cued for this grid, or holding at a boundary.</param>
    /// <param name="showOnAir">Whether that is a show (as opposed to an audition).</param>
    /// <param name="standby">Whether standby is cued for this grid.</param>
    /// <param name="locked">Whether this window is the locked Show grid.</param>
    /// <param name="held">Whether the run stopped at a hold boundary.</param>
    /// <param name="preparing">Whether the playout deck is still spinning up for this lock session.</param>
    public static PlayoutTransportView View(int itemCount, bool onAir, bool showOnAir, bool standby, bool locked, bool held, bool preparing = false)
    {
        // The row stays visible for an empty grid that is on air or locked, so Stop and the lock
        // remain reachable.
        bool hasItems = itemCount > 0;

        // PlayEnabled reads as held || (!locked && !standby). A hold makes Play available even on
        // the locked grid or under standby, as long as there are items and the deck is not still
        // preparing.
        return new PlayoutTransportView(
            RowVisible: hasItems || onAir || locked,
            LockVisible: onAir || locked,
            PlayEnabled: hasItems && !preparing && (held || !locked && !standby),
            SkipEnabled: showOnAir && !locked,
            StopEnabled: (onAir || standby) && !locked,
            StartShowEnabled: !locked && !preparing,
            StandbyEnabled: !onAir && !preparing,
            AuditionEnabled: !locked && !showOnAir && !standby && !preparing);
    }
}

/// <summary>
/// What the transport shows, as one value the client only draws.
/// </summary>
public readonly record struct PlayoutTransportView(
    bool RowVisible,
    bool LockVisible,
    bool PlayEnabled,
    bool SkipEnabled,
    bool StopEnabled,
    bool StartShowEnabled = true,
    bool StandbyEnabled = true,
    bool AuditionEnabled = true);
