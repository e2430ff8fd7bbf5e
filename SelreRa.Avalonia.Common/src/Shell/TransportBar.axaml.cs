using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The transport bar — the one player control: transport segments, the zoom,
/// picture, waveform and loudness lanes, the mark in/out pair, the scrub track
/// and the volume cluster.
///
/// Clips/Audio/Output/End reserve stable slot positions that the hosting
/// window fills with its own content.
/// </summary>
public partial class TransportBar : UserControl
{
    /// <summary>
    /// Defaults to true, so the transport is enabled until the host turns it off.
    /// </summary>
    public static readonly StyledProperty<bool> TransportEnabledProperty =
        AvaloniaProperty.Register<TransportBar, bool>(nameof(TransportEnabled), true);

    public static readonly StyledProperty<object?> AudioSlotProperty =
        AvaloniaProperty.Register<TransportBar, object?>(nameof(AudioSlot));

    public static readonly StyledProperty<object?> OutputSlotProperty =
        AvaloniaProperty.Register<TransportBar, object?>(nameof(OutputSlot));

    public static readonly StyledProperty<object?> EndSlotProperty =
        AvaloniaProperty.Register<TransportBar, object?>(nameof(EndSlot));

    /// <summary>Enable of the whole transport.</summary>
    public bool TransportEnabled
    {
        get => GetValue(TransportEnabledProperty);
        set => SetValue(TransportEnabledProperty, value);
    }

    /// <summary>Content hosted in the audio slot.</summary>
    public object? AudioSlot
    {
        get => GetValue(AudioSlotProperty);
        set => SetValue(AudioSlotProperty, value);
    }

    /// <summary>Content hosted in the output slot.</summary>
    public object? OutputSlot
    {
        get => GetValue(OutputSlotProperty);
        set => SetValue(OutputSlotProperty, value);
    }

    /// <summary>Content hosted in the end slot.</summary>
    public object? EndSlot
    {
        get => GetValue(EndSlotProperty);
        set => SetValue(EndSlotProperty, value);
    }

    /// <summary>PLAY ring stroke geometry: an arc swept CLOCKWISE from 12 o'clock
    /// around a circle of diameter LoudDefault, centered at (16,16). The fraction
    /// is clamped; 0 collapses to null (ring hidden), full 1 to a whole ellipse.
    /// LoudDefault here is only the 26-pt ring-geometry literal — it is not a loudness scale.</summary>
    private static Geometry? BuildRingGeometry(double frac)
    {
        frac = Clamp01(frac);
        // Fractions at or below 0.0008 yield no geometry, so a near-zero value hides the ring
        // instead of drawing a zero-length arc.
        if (frac <= 0.0008)
            return null;
        const double d = LoudDefault, c = 16d, r = d / 2d;
        // At 0.9992 or above a full ellipse is returned, because an arc whose end point coincides
        // with its start draws nothing.
        if (frac >= 0.9992)
            return new EllipseGeometry(new Rect(c - r, c - r, d, d));
        // Start at the top center; the end point follows the swept angle.
        double a = frac * 2d * Math.PI;
        // Sin for x and minus Cos for y measure the angle from 12 o'clock clockwise; at frac 0.25
        // (a = π/2) the end is (16 + r, 16), the 3 o'clock point.
        var end = new Point(c + r * Math.Sin(a), c - r * Math.Cos(a));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The figure is left unfilled and open, so only the stroke shows the ring.
            ctx.BeginFigure(new Point(c, c - r), isFilled: false);
            // The large-arc flag must flip past half a turn, otherwise the short arc to the same
            // end point would be drawn.
            ctx.ArcTo(end, new Size(r, r), rotationAngle: 0d,
                isLargeArc: frac > 0.5, SweepDirection.Clockwise);
            ctx.EndFigure(isClosed: false);
        }
        return geo;
    }
}
