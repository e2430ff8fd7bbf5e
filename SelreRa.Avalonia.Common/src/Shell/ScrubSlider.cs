using System;
using Avalonia;
using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The transport's scrub: a slider whose value passes through <see cref="Snap"/> before it lands.</summary>
public sealed class ScrubSlider : Slider
{
    static ScrubSlider()
    {
        ValueProperty.OverrideMetadata<ScrubSlider>(new StyledPropertyMetadata<double>(coerce: (o, v) =>
        {
            var s = (ScrubSlider)o;
            v = Math.Clamp(v, s.Minimum, Math.Max(s.Minimum, s.Maximum));
            return s.Snap?.Invoke(v) ?? v;
        }));
    }

    protected override Type StyleKeyOverride => typeof(Slider);

    /// <summary>Maps a provisional value to the one the slider takes.</summary>
    public Func<double, double>? Snap { get; set; }
}
