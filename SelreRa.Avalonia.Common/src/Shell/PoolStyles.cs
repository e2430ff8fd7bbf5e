/*
 * Maps each of four domain values (pool state, relationship class, pool reference plus a timelines
 * flag, and pool format) to a band style made of a lane pattern, a brush resource-key string and a
 * number between 0.0 and 0.60. The class holds no state, and each call builds a new style from a
 * switch, so the overload chosen depends only on the argument type. Any enum value not listed
 * falls to that overload's last arm. Brushes are named by key strings, so a misspelt key compiles
 * without error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using SelreRa.Core.Library.Viz;
using Point = Avalonia.Point;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>Per-state visual vocabulary — hue AND pattern within the raldenix band system.</summary>
public static class PoolStyles
{
    /// <summary>
    /// States that share a brush key and number are told apart only by pattern: Expired and BoundTo
    /// both give the muted key and 0.0, and differ only as Hatch versus Chevrons. OnFile and
    /// Violated both give Stripes and differ in key and number (0.10 versus 0.35). Scheduled keeps
    /// Active's accent key but changes Solid to Dots and 0.55 to 0.22.
    /// </summary>
    public static PoolBandStyle For(PoolState s) => s switch
    {
        PoolState.Active    => new(LanePattern.Solid,   "Raldenix.AccentBrush",     0.55),
        PoolState.Scheduled => new(LanePattern.Dots,    "Raldenix.AccentBrush",     0.22),
        PoolState.Expired   => new(LanePattern.Hatch,   "Raldenix.TextMutedBrush",  0.0),
        PoolState.OnFile    => new(LanePattern.Stripes, "Raldenix.TextDimBrush",    0.10),
        PoolState.BoundTo   => new(LanePattern.Chevrons,"Raldenix.TextMutedBrush",  0.0),
        PoolState.Violated  => new(LanePattern.Stripes, "Raldenix.WarnBrush",       0.35),
        _                   => new(LanePattern.Dots,    "Raldenix.BorderBrush",     0.0),
    };

    /// <summary>Relationship analytics. Color used only for convergence/divergence.</summary>
    public static PoolBandStyle For(RelationshipClass r) => r switch
    {
        RelationshipClass.Convergence => new(LanePattern.Solid,   "Raldenix.AccentBrush",     0.55),
        RelationshipClass.Divergence  => new(LanePattern.Stripes, "Raldenix.Diff.MovedBrush",   0.40),
        _                             => new(LanePattern.Dots,    "Raldenix.TextMutedBrush",   0.0),
    };

    /// <summary>Relationship Over Time — once timelines are read, the external pool is shown solid and any other hatched; before that every pool is dotted.</summary>
    public static PoolBandStyle For(PoolRef r, bool timelinesRead) =>
        timelinesRead
            ? (r == PoolRef.External ? new(LanePattern.Solid, "Raldenix.InfoBrush", 0.55) : new(LanePattern.Hatch, "Raldenix.TextMutedBrush", 0.0))
            : new(LanePattern.Dots, "Raldenix.TextMutedBrush", 0.0);

    /// <summary>Pool formats.</summary>
    public static PoolBandStyle For(PoolFormat f) => f switch
    {
        PoolFormat.Observed   => new(LanePattern.Solid,     "Raldenix.AccentBrush",   0.60),
        PoolFormat.Independent=> new(LanePattern.Dots,      "Raldenix.AccentBrush",   0.35),
        PoolFormat.Coupled    => new(LanePattern.Stripes,   "Raldenix.AccentBrush",   0.35),
        PoolFormat.External   => new(LanePattern.Hatch,     "Raldenix.AccentBrush",   0.20),
        PoolFormat.MultiColumnForm => new(LanePattern.Chevrons, "Raldenix.TextDimBrush", 0.18),
        _                     => new(LanePattern.Cross,     "Raldenix.TextMutedBrush", 0.10),
    };
}
