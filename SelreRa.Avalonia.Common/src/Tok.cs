using System;
using Avalonia;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common;

/// <summary>Lookups into the theme's dictionaries, for the handful of values a view needs in code rather than
/// as a binding (a stroke thickness, a Cartesian column width, a chart palette). Every call has a fallback, so a
/// missing token renders as its old literal instead of throwing during the first paint.</summary>
public static class Tok
{
    /// <summary>
    /// Null when there is no running application, no match, or the resource is found but stored as
    /// null, so every typed wrapper below falls through to its fallback.
    /// </summary>
    private static object? Find(string key)
    {
        var app = global::Avalonia.Application.Current;
        return app is not null && app.TryGetResource(key, null, out var v) ? v : null;
    }

    /// <summary>
    /// Falls back to 13, a font size, so a missing size token still lays out readable text rather
    /// than collapsing to zero.
    /// </summary>
    public static double Size(string key) => Find(key) is double d ? d : 13;

    public static IBrush? Brush(string key) => Find(key) as IBrush;

    public static Color Color(string key, Color fallback = default) => Find(key) is Color c ? c : fallback;

    public static double Double(string key, double fallback = 0) => Find(key) is double d ? d : fallback;

    public static Geometry? Icon(string key) => Find(key) as Geometry;

    public static Thickness Thickness(string key) => Find(key) is Thickness t ? t : default;

    public static CornerRadius Radius(string key) => Find(key) is CornerRadius r ? r : default;

    /// <summary>The prefix of the shared style classes (status, card, chip); the theme's classes carry none.</summary>
    public const string G = "";

    /// <summary>The font size of a type role.</summary>
    public static double FS(TypeRole role) => Size("Raldenix.FontSizeSmall");

    /// <summary>Redraws <paramref name="c"/> when the theme changes, so what it reads from the tokens in code follows.</summary>
    public static void Use(global::Avalonia.Controls.Control c) => c.ActualThemeVariantChanged += (_, _) => c.InvalidateVisual();
}

/// <summary>The roles text plays, each with its size in the theme.</summary>
public enum TypeRole { Secondary }
