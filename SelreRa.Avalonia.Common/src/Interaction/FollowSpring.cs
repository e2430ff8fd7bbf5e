using System;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>A critically damped spring for glides that follow a moving goal: no overshoot, and it lands.</summary>
public static class FollowSpring
{
    /// <summary>Stiffness as an angular frequency (rad/s): about a quarter second to settle.</summary>
    public const double Omega = 18;

    /// <summary>One step of <paramref name="dt"/> seconds from position <paramref name="x"/> with velocity
    /// <paramref name="v"/> toward <paramref name="to"/>; arrived once within half a pixel and nearly still.</summary>
    public static (double X, double V, bool Arrived) Step(double x, double v, double to, double dt)
    {
        dt = Math.Clamp(dt, 0, 0.1);
        double a = -2 * Omega * v - Omega * Omega * (x - to);
        v += a * dt;
        x += v * dt;
        if (Math.Abs(x - to) < 0.5 && Math.Abs(v) < 20) return (to, 0, true);
        return (x, v, false);
    }
}
