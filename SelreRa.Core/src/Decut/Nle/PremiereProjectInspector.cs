/*
 * Converts Premiere tick counts to seconds, and declares an exception type that carries only a
 * message.
 */
using System;

namespace SelreRa.Core.Decut.Nle;

/// <summary>Premiere time ticks: 254016000000 per second.</summary>
public static class PremiereTime
{
    public const long TicksPerSecond = 254_016_000_000L;

    public static double Seconds(long ticks)
    {
        // The double cast keeps the fraction, so 127008000000 ticks gives 0.5 seconds instead of
        // 0.
        return ticks / (double)TicksPerSecond;
    }
}

public sealed class PremiereFormatException(string message) : Exception(message);
