using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Keys;

/// <summary>
/// One gesture: a key name and which modifiers are down, in a form that names nothing a UI
/// owns. The key is a string rather than an enum for two reasons that are both about the
/// consumers: Avalonia's key set and WPF's are not the same type, so the only shared name
/// for "the Left arrow" is the one they agree on - WPF's - held as text; and a text form
/// ("Meta+L") is what the file, the export, the Go To field and the help line all want.
/// </summary>
public readonly record struct KeyGesture(string Key, KeyMods Mods)
{
    /// <summary>
    /// Parse the text form - modifiers first, each followed by '+', then the key. The modifiers
    /// are Shift, Ctrl or Control, Alt or Option, and Meta, Command or Cmd; the key is kept as
    /// written. Throws <see cref="FormatException"/> on anything that is not a gesture; the file
    /// reader wants that, a pressed key does not.
    /// </summary>
    public static KeyGesture Parse(string text)
    {
        if (TryParse(text, out var g)) return g;
        throw new FormatException("Not a key gesture: '" + text + "'");
    }

    public static bool TryParse(string text, out KeyGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Parts are trimmed, so "Shift + L" parses the same as "Shift+L". An ending such as
        // "Shift+" leaves an empty key part, which is rejected below.
        var parts = text.Trim().Split('+', StringSplitOptions.TrimEntries);
        var mods = KeyMods.None;
        // Every part except the last must name a modifier. Repeating one, as in "Shift+Shift+A",
        // just sets the same flag again.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i])
            {
                case "Shift": mods |= KeyMods.Shift; break;
                case "Ctrl": case "Control": mods |= KeyMods.Ctrl; break;
                case "Alt": case "Option": mods |= KeyMods.Alt; break;
                case "Meta": case "Command": case "Cmd": mods |= KeyMods.Meta; break;
                // Modifier names are matched case-sensitively, so "shift+A" is rejected.
                default: return false; // "A+Q" is not a gesture: only the last part is the key
            }
        }
        // The key part is kept exactly as written and is not checked against any list of known
        // keys.
        var key = parts[^1];
        if (key.Length == 0) return false;
        gesture = new KeyGesture(key, mods);
        return true;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        // Modifiers are written in a fixed order, whatever order they were typed in. That way
        // "Shift+Ctrl+A" round-trips to "Ctrl+Shift+A", which compares equal.
        if (Mods.HasFlag(KeyMods.Ctrl)) sb.Append("Ctrl+");
        if (Mods.HasFlag(KeyMods.Alt)) sb.Append("Alt+");
        if (Mods.HasFlag(KeyMods.Shift)) sb.Append("Shift+");
        if (Mods.HasFlag(KeyMods.Meta)) sb.Append("Meta+");
        return sb.Append(Key).ToString();
    }

    /// <summary>One gesture as the caps line shows it: "⌃ ⌥ ⇧ ⌘ =", with the modifier glyphs in that fixed order.</summary>
    public string Caps
    {
        get
        {
            var parts = new List<string>();
            if (Mods.HasFlag(KeyMods.Ctrl)) parts.Add("⌃");
            if (Mods.HasFlag(KeyMods.Alt)) parts.Add("⌥");
            if (Mods.HasFlag(KeyMods.Shift)) parts.Add("⇧");
            if (Mods.HasFlag(KeyMods.Meta)) parts.Add("⌘");
            parts.Add(KeyName(Key));
            return string.Join(" ", parts);
        }
    }

    /// <summary>
    /// The caps-line name of a key. The punctuation keys get their symbol, the arrows and
    /// editing keys their glyph, digits and keypad keys a readable form; any other key is shown
    /// by its own name.
    /// </summary>
    public static string KeyName(string key) => key switch
    {
        "OemPlus" => "=",
        "OemMinus" => "−",
        "OemPipe" or "OemBackslash" => "\\",
        "OemOpenBrackets" => "[",
        "OemCloseBrackets" => "]",
        "OemSemicolon" => ";",
        "OemQuotes" => "'",
        "OemComma" => ",",
        "OemPeriod" => ".",
        "OemQuestion" => "/",
        "OemTilde" => "`",
        "Add" => "Keypad +",
        "Subtract" => "Keypad −",
        "Multiply" => "Keypad ×",
        "Divide" => "Keypad ÷",
        "Decimal" => "Keypad .",
        "Left" => "←",
        "Right" => "→",
        "Up" => "↑",
        "Down" => "↓",
        "Return" or "Enter" => "↩",
        "Escape" => "Esc",
        "Back" => "⌫",
        "Tab" => "⇥",
        "Space" => "Space",
        _ when key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1]) => key[1..], // WPF's D1..D9: the digit is the name
        _ when key.StartsWith("NumPad", StringComparison.Ordinal) => "Keypad " + key[6..],
        _ => key,
    };

    /// <summary>This gesture with other modifiers, for the caps lines: one entry lists every modifier its key takes.</summary>
    public KeyGesture With(KeyMods mods) => this with { Mods = mods };
}

/// <summary>
/// One step is a gesture; two steps is a chord, and no more than two are allowed. On a
/// keyboard a chord takes the first gesture and then the second, in order.
/// </summary>
public sealed class KeyChord : IEquatable<KeyChord>
{
    public IReadOnlyList<KeyGesture> Steps { get; }

    public KeyChord(params KeyGesture[] steps)
    {
        // A zero-step or three-step chord is rejected here, which is why TryParse reports three or
        // more gestures as false.
        if (steps.Length is < 1 or > 2) throw new ArgumentException("A chord is one or two gestures.");
        Steps = steps;
    }

    public bool IsChord => Steps.Count == 2;
    public KeyGesture First => Steps[0];

    public override string ToString() => string.Join(" ", Steps.Select(s => s.ToString()));

    /// <summary>Every step, for the caps line: a chord lists both, in order: "⌘ K, then P".</summary>
    public string Caps => string.Join(", then ", Steps.Select(s => s.Caps));

    public bool Equals(KeyChord? other) => other is not null && Steps.SequenceEqual(other.Steps);
    public override bool Equals(object? obj) => Equals(obj as KeyChord);
    /// <summary>
    /// The hash is built from the steps in order, to match the order-sensitive SequenceEqual in
    /// Equals.
    /// </summary>
    public override int GetHashCode() => Steps.Aggregate(17, (h, s) => HashCode.Combine(h, s));

    /// <summary>A one-step chord from one gesture text.</summary>
    public static KeyChord Single(string gesture) => new(KeyGesture.Parse(gesture));

    /// <summary>
    /// Parse one or two gestures in the text form, in order; throws on anything else. The file
    /// reader stays strict; a key the user typed comes through <see cref="TryParse"/>.
    /// </summary>
    public static KeyChord Parse(string text) => new(text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(KeyGesture.Parse).ToArray());

    /// <summary>The tolerant entry point, for a key the user typed by hand. False for blank, anything unrecognised, or three or more gestures.</summary>
    public static bool TryParse(string text, out KeyChord? chord)
    {
        chord = null;
        try
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            chord = Parse(text);
            return true;
        }
        catch (Exception) { return false; }
    }
}

/// <summary>
/// A command - an action the app can do: play, pause, jump ten seconds, turn a strip on or off, accept a
/// review entry - with its default gestures. Immutable. The table of them is data; everything
/// else is policy over that data.
/// </summary>
public sealed record KeyCommand(string Id, string Name, KeyContext Context, params string[] Defaults);
