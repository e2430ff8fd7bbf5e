using Avalonia;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>Which colour set the Blanking aid overlay draws in. Standard is the suite's own warning, pass and
/// fail quartet — the same colours the results panel uses, so the two never disagree. High contrast is the same
/// meaning at full saturation. Color-blind safe is a separate set chosen to stay distinct under deuteranopia,
/// which the ordinary red-versus-green quartet does not. Mono drops colour for white marks whose dash pattern
/// carries the meaning. Custom lets each role be picked outright.</summary>
public enum AidPreset { Standard, High, Safe, Mono, Custom }

/// <summary>What one overlay element stands for. The expected edge is the target; the three measured roles are
/// the verdict, and they deliberately share a shape and differ in colour and dash.</summary>
public enum AidRole { Expected, Pass, Warn, Fail }

/// <summary>The colour and per-role geometry of the Blanking aid overlay, in one place, so the picture, the
/// legend and the Settings page cannot drift apart. Geometry is deliberately preset-independent: switching
/// preset changes only hue, because a changed shape would look like a different measurement rather than a
/// different palette, and a different measurement is the one thing the overlay must never imply.</summary>
public static class AidPalette
{
    private const string PresetKey = "aid.preset";

    private static AidPreset? _preset;

    /// <summary>Bumped on every change, so a canvas redraws only when it has to.</summary>
    public static int Version { get; private set; }

    public static event System.Action? Changed;

    public static AidPreset Preset
    {
        // Read lazily and cached; an unknown or hand-edited name falls back to Standard.
        get => _preset ??= System.Enum.TryParse(UserPrefs.Get(PresetKey, "Standard"), out AidPreset p) ? p : AidPreset.Standard;
        set
        {
            // Reading Preset here loads the cache first, so setting the current value causes no
            // write and no redraw.
            if (Preset == value) return;
            _preset = value;
            UserPrefs.Set(PresetKey, value.ToString());
            Bump();
        }
    }

    public static string Label(AidPreset p) => p switch
    {
        AidPreset.Standard => "Standard",
        AidPreset.High => "High contrast",
        AidPreset.Safe => "Color-blind safe",
        AidPreset.Mono => "Mono",
        _ => "Custom",
    };

    /// <summary>One line on what a preset conveys, for its tooltip.</summary>
    public static string Tip(AidPreset p) => p switch
    {
        AidPreset.Standard => "The suite's own warning, pass and fail colors.",
        AidPreset.High => "Fully saturated colors, for a dim room or a bright picture.",
        AidPreset.Safe => "A set that stays distinct under red-green and blue-yellow color blindness.",
        AidPreset.Mono => "White marks only; the meaning is carried by the line pattern. Keeps the picture's chroma untouched.",
        _ => "Your own color for each role.",
    };

    public static string RoleLabel(AidRole r) => r switch
    {
        AidRole.Expected => "Expected edge",
        AidRole.Pass => "Measured, within tolerance",
        AidRole.Warn => "Measured, warning",
        _ => "Measured, failing",
    };

    private static string RoleKey(AidRole r) => r.ToString();
    /// <summary>
    /// Custom maps to Standard here; Colour only reaches it after a missing or unparsable custom
    /// value.
    /// </summary>
    private static string PresetToken(AidPreset p) => p switch
    {
        AidPreset.High => "High", AidPreset.Safe => "Safe", AidPreset.Mono => "Mono", _ => "Standard",
    };

    public static Color Colour(AidRole role) => Colour(Preset, role);

    public static Color Colour(AidPreset preset, AidRole role)
    {
        if (preset == AidPreset.Custom)
        {
            // An unset or unparsable custom colour uses the Standard colour for that role, so
            // Custom is never blank.
            var stored = UserPrefs.Get("aid.custom." + RoleKey(role), "");
            if (stored.Length > 0 && Color.TryParse(stored, out var c)) return c;
            preset = AidPreset.Standard;
        }
        // The key is "Raldenix.Aid.<preset>.<role>", e.g. "Raldenix.Aid.Safe.Fail"; a missing token
        // gives default(Color), which is fully transparent.
        return Token("Raldenix.Aid." + PresetToken(preset) + "." + RoleKey(role), default(Color));
    }

    /// <summary>Colour as a brush, for the bar and the readout's dots.</summary>
    public static IBrush Brush(AidRole role)
        => new SolidColorBrush(Colour(role), 1.0).ToImmutable();

    public static Color Halo => Token("Raldenix.Aid.Halo", default(Color));

    /// <summary>Store a custom colour and, if Custom is the current preset, redraw.</summary>
    public static void SetCustom(AidRole role, Color colour)
    {
        UserPrefs.Set("aid.custom." + RoleKey(role), colour.ToString());
        // Custom colours are stored even when another preset is active, but only a visible change
        // bumps Version.
        if (Preset == AidPreset.Custom) Bump();
    }

    /// <summary>Parse and store, for a text field. Returns false rather than saving something unreadable.</summary>
    public static bool TrySetCustom(AidRole role, string text)
    {
        if (!Color.TryParse(text.Trim(), out var c)) return false;
        // Alpha is forced to 255, so a pasted #80RRGGBB is stored opaque and the overlay cannot be
        // made to fade away.
        SetCustom(role, new Color(255, c.R, c.G, c.B));
        return true;
    }

    private static void Bump() { Version++; Changed?.Invoke(); }

    /// <summary>A number from the theme, falling back when the key is absent, so the overlay stays usable if a
    /// token is removed rather than drawing nothing.</summary>
    public static double Num(string tokenKey, double fallback)
        => Token(tokenKey, fallback);

    /// <summary>A value from the application's own resources under the current theme variant, or
    /// <paramref name="fallback"/> when absent or of another type.</summary>
    private static T Token<T>(string key, T fallback)
    {
        var app = Application.Current;
        // Unlike Tok, this searches only the application's own dictionary under the current theme
        // variant, and a value of another type also falls back.
        return app is not null && app.Resources.TryGetResource(key, app.ActualThemeVariant, out var v) && v is T t
            ? t
            : fallback;
    }
}
