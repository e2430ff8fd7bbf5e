using System;
using System.Linq;
using Avalonia.Input;
using SelreRa.Core.Keys;
using KeyGesture = SelreRa.Core.Keys.KeyGesture;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The suite's one key map, as the views read it: a key press becomes a gesture, and the gesture (or the two of a
/// chord) the command bound to it where the press happened.
/// </summary>
public static class SuiteKeys
{
    /// <summary>How long the first key of a chord waits for the second, in ms.</summary>
    public const int ChordMs = 1500;

    private static KeyMap _map = KeyCommands.New();
    private static KeyGesture? _prefix;
    private static long _prefixAt;

    /// <summary>The map in force; setting it tells <see cref="Changed"/>.</summary>
    public static KeyMap Map
    {
        get => _map;
        set { _map = value; _prefix = null; NotifyChanged(); }
    }

    /// <summary>The bindings changed.</summary>
    public static event Action? Changed;

    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>The gesture a key press makes.</summary>
    public static KeyGesture From(KeyEventArgs e)
    {
        var mods = KeyMods.None;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) mods |= KeyMods.Shift;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) mods |= KeyMods.Ctrl;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) mods |= KeyMods.Alt;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta)) mods |= KeyMods.Meta;
        return new KeyGesture(e.Key.ToString(), mods);
    }

    /// <summary>
    /// The id of the command this press fires in <paramref name="context"/>, or null. A press that starts a bound
    /// chord is held for <paramref name="chordMs"/> for its second key; a negative value takes single keys only.
    /// </summary>
    public static string? Match(KeyEventArgs e, KeyContext context, int chordMs = ChordMs)
    {
        var g = From(e);
        long now = Environment.TickCount64;
        if (_prefix is { } first && chordMs >= 0 && now - _prefixAt <= chordMs)
        {
            _prefix = null;
            if (_map.Resolve(first, g, context) is { } chord) return chord.Id;
        }
        _prefix = null;
        if (chordMs >= 0 && _map.IsPrefix(g, context))
        {
            _prefix = g;
            _prefixAt = now;
            return null;
        }
        return _map.Resolve(g, context)?.Id;
    }

    /// <summary>Whether this press is a single-key binding of <paramref name="commandId"/>.</summary>
    public static bool IsKeyOf(KeyEventArgs e, string commandId)
    {
        var g = From(e);
        return _map.ChordsOf(commandId).Any(c => !c.IsChord && c.First == g);
    }
}
