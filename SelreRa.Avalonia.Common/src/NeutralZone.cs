using Avalonia.Controls;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// Re-skins a zone onto the SURFACES accent family (white ramp).
/// </summary>
public static class NeutralZone
{
    /// <summary>
    /// Re-maps the zone's highlight resources onto the white ramp: the solid
    /// fill for the keycaps/buttons/selection overlay, the text fills, the
    /// row underline, the armed-button tint.
    /// </summary>
    public static void Apply(Control zone)
    {
        // A missing target token leaves that key unmapped, so the zone keeps its inherited brush
        // for it.
        void Map(string key, string to)
        {
            var b = Tok.Brush(to);
            if (b is not null) zone.Resources[key] = b;
        }
        // Entries are written to the zone's own resources, so they override app-level values for
        // the zone and its descendants only.
        Map("Raldenix.AccentBrush", "Raldenix.TextPrimaryBrush");
        Map("Raldenix.AccentHoverBrush", "Raldenix.OnImpactTextBrush");
        Map("Raldenix.SegActiveTextBrush", "Raldenix.TextPrimaryBrush");
        Map("Raldenix.SegActiveFillBrush", "Raldenix.Overlay.White16Brush");
        Map("Raldenix.SegActiveFillHoverBrush", "Raldenix.Overlay.White24Brush");
        Map("Raldenix.SelectionTintBrush", "Raldenix.Overlay.White10Brush");
        Map("Raldenix.ActiveRowTintBrush", "Raldenix.Overlay.White10Brush");
        Map("Raldenix.MarkRangeBrush", "Raldenix.Overlay.White24Brush");
        Map("Raldenix.GlyphRestBrush", "Raldenix.TextDimBrush");
        Map("Raldenix.OnFillBrush", "Raldenix.Overlay.White10Brush");
    }

    /// <summary>
    /// Resolves a resource brush through the control's own scope, falling
    /// back to the design tokens when it is not found anywhere in the tree.
    /// </summary>
    public static IBrush? Brush(Control from, string key)
    {
        // When a key is found but holds a non-brush value, the result is null, with no fallback to
        // the tokens.
        if (!from.TryFindResource(key, out var value))
            return Tok.Brush(key);
        return value as IBrush;
    }
}
