using System.Collections.Immutable;
using System.Drawing;

namespace SelreRa.Core.TimedText;

/// <summary>
/// The resolved style of one run in a subtitle line: font, size, weight, colours and effect, plus the
/// span-level attributes a &lt;Font&gt; element can set and the layer each attribute came from.
/// </summary>
public record TimedTextStyle(string? FontId, string FontFamilyHint, double SizePt, FontWeight Weight, bool Italic,
    Color FillColor, EffectKind Effect, Color EffectColor, double EffectSizePt)
{
    public Color FillColor { get; set; } = FillColor;
    public EffectKind Effect { get; set; } = Effect;
    public Color EffectColor { get; set; } = EffectColor;

    /// <summary>
    /// The record's positional parameters carry font and colour; the span-level attributes below
    /// are init-only so they can be changed with `with`.
    /// </summary>
    public bool ItalicLeft { get; init; }

    public double? EffectSizeEm { get; init; }

    /// <summary>&lt;Font Script&gt;: Super/Sub write their scale, Normal is an EXPLICIT reset, and an absent
    /// attribute inherits the enclosing value.</summary>
    public ScriptKind Script { get; init; }

    /// <summary>Underline="yes" (also spelled Underlined): a set value holds until a span resets it with "no";
    /// an absent attribute inherits.</summary>
    public bool Underline { get; init; }

    /// <summary>&lt;Font Spacing&gt; in em, never below -1.</summary>
    public double SpacingEm { get; init; }

    /// <summary>&lt;Font AspectAdjust&gt;, default 1.</summary>
    public double AspectAdjust { get; init; } = 1;

    /// <summary>&lt;Font Feather&gt;; absent -> inherit.</summary>
    public bool Feather { get; init; }

    /// <summary>Per-attribute provenance. Each attribute is stamped at the layer that SET it
    /// (<see cref="TimedTextSpans.WithSpanAttributes"/>); a span that does not restate an attribute inherits its
    /// entry.</summary>
    public ImmutableDictionary<string, StyleSource> Sources { get; init; } = ImmutableDictionary<string, StyleSource>.Empty;

    /// <summary>The highest layer that set any of the given attribute names, or Standard when none did.</summary>
    public StyleSource SourceOf(params string[] attributes) =>
        attributes.Select(a => Sources.TryGetValue(a, out var s) ? s : StyleSource.Standard).DefaultIfEmpty(StyleSource.Standard).Max();

    /// <summary>
    /// A new instance is built on every access, so ReferenceEquals-based run merging never treats
    /// two Default reads as the same style.
    /// </summary>
    public static TimedTextStyle Default => new(null, "Arial", 42, FontWeight.Normal, false,
        Color.White, EffectKind.Shadow, Color.Black, 2);
}
