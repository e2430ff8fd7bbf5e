using System;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>Follows at most once an interval: how long a request must wait after the last move.</summary>
public static class FollowThrottle
{
    public static TimeSpan WaitBeforeMove(long nowMs, long lastMoveMs, TimeSpan interval)
    {
        double left = lastMoveMs + interval.TotalMilliseconds - nowMs;
        return left > 0 ? TimeSpan.FromMilliseconds(left) : TimeSpan.Zero;
    }
}
