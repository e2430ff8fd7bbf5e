using System;

namespace SelreRa.Avalonia.Common.Player;

/// <summary>One meter's hold and decay, tied to wall time rather than to draws.</summary>
public static class MeterBallistics
{
    /// <summary>How long the latest report is held before it is treated as stale.</summary>
    public const long StaleMs = 300;

    /// <summary>Release factor applied to the shown value on each redraw.</summary>
    public const double FallPerRedraw = 0.8;

    /// <summary>The next displayed bar height. A fresh report is held at once; a report older than `StaleMs` (or none)
    /// drops the hold to zero; the shown value releases by `FallPerRedraw` per call but never below the hold.</summary>
    public static double Next(double shown, ref double held, ref long heldAtMs, double level, bool fresh, long nowMs)
    {
        // nowMs must be nonzero on a fresh report, since heldAtMs == 0 means nothing has been
        // held.
        if (fresh) { held = level; heldAtMs = nowMs; }
        else if (heldAtMs == 0 || nowMs - heldAtMs > StaleMs) held = 0;
        // Decays geometrically. Shown 1.0 with a hold of 0 gives 0.8, then 0.64, and so on.
        return Math.Max(held, shown * FallPerRedraw);
    }
}
