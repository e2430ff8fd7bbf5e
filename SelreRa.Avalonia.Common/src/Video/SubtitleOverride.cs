using Avalonia.Media;
using SelreRa.Core.TimedText;
using Color = System.Drawing.Color;

namespace SelreRa.Avalonia.Common.Video;

public sealed record SubtitleOverride {
    // Initialize-only set of overriding attributes for a subtitle block.
    // Nulls mean no effect. Scale multiplies the style's size. Fill replaces the text colour while
    // keeping the style's alpha. Effect (+ optional EffectColor) replaces the subtitle's own effect.
    public FontFamily? Family {
        get;
        init;
    }

    public double Scale {
        get;
        init;
    } = 1.0;

    public double RaisePct {
        get;
        init;
    }

    public Color? Fill {
        get;
        init;
    }

    public EffectKind? Effect {
        get;
        init;
    }

    public Color? EffectColor {
        get;
        init;
    }

    public double Thickness {
        get;
        init;
    } = 1.0;

    public bool Wrap {
        get;
        init;
    }

    // Converts an Avalonia colour to its System.Drawing equivalent, preserving alpha; anything else yields null.
    public static Color? FromToken( object? resource ) {
        // Only a boxed Avalonia Color matches here. Brushes, strings and null all give null.
        var c = resource as global::Avalonia.Media.Color?;

        return c is null
                       ? null
                       : System.Drawing.Color.FromArgb( c.Value.A, c.Value.R, c.Value.G, c.Value.B );
    }

    // Returns a copy of the style with the override's attributes applied. Size scale is
    // multiplicative; Fill replaces the text colour while keeping the style's alpha channel.
    // Effect (+ optional EffectColor) replaces the subtitle's own effect; enabling an effect over a
    // fully transparent effect colour makes that colour opaque.
    public TimedTextStyle Apply( TimedTextStyle s ) {
        // Size scales multiplicatively, so 20pt at Scale 1.5 becomes 30pt. A Scale of 0 yields a
        // zero size.
        var style = s with {
            SizePt = s.SizePt * this.Scale,
        };

        var fill = this.Fill;
        // The fill's own alpha is ignored. For example, base alpha 128 with an opaque red fill
        // gives red at alpha 128.
        style.FillColor = fill.HasValue ? Color.FromArgb( s.FillColor.A, fill.Value ) : s.FillColor;

        var effect = this.Effect;
        style.Effect   = effect ?? s.Effect;
        // An explicit EffectColor always wins, but its alpha comes from the base effect colour, or
        // 255 when that is fully transparent. Without an explicit colour, enabling a non-None
        // effect over a base colour with alpha 0 reuses that colour's RGB at alpha 255. Otherwise
        // the base effect colour is kept unchanged.
        style.EffectColor = ( this.EffectColor ??
                              ( effect is { } e && e != EffectKind.None && s.EffectColor.A == 0
                                        ? s.EffectColor
                                        : default( Color? ) ) ) is { } ec
                                    ? Color.FromArgb( s.EffectColor.A != 0 ? s.EffectColor.A : 255, ec )
                                    : s.EffectColor;

        return style;
    }
}
