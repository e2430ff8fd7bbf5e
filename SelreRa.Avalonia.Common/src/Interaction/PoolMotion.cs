using System;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>The motion the live views share: one easing curve, one breathing pulse, one tween length, all still under
/// reduced motion.</summary>
public static class PoolMotion
{
    /// <summary>Seconds one pulse takes.</summary>
    public const double PulsePeriod = 1.6;

    public static bool Reduce => MotionPreference.ReduceMotion;

    /// <summary>Ease in and out over 0..1 (smoothstep); outside it holds the end.</summary>
    public static double Ease(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>0..1 breathing at <paramref name="seconds"/>; steady full under reduced motion.</summary>
    public static double Pulse(double seconds, bool reduce) =>
        reduce ? 1 : 0.5 + 0.5 * Math.Cos(2 * Math.PI * seconds / PulsePeriod);

    /// <summary>How long a change tweens: none under reduced motion.</summary>
    public static double TweenSeconds(bool reduce) => reduce ? 0 : 0.25;
}
