using System;

namespace SelreRa.Avalonia.Common.Player;

/// <summary>
/// The mixer's solo rule. Solo means THIS channel rides alone, and "alone" has two readings:
///   <c>Only</c>  — exactly one channel is audible. Pressing solo on a clear channel mutes every other
///                    channel and solos it alone. Pressing it on the solo'd channel clears every mute and
///                    every solo.
///   <c>Add</c>   — soloed channels add up. Pressing solo on a clear channel adds it to the audible set;
///                    pressing it on a solo'd channel drops it. Mutes are left alone.
///
/// <c>Only</c> is the default. <c>Add</c> is the alternative for an operator who wants two takes of the
/// same line against each other.
/// </summary>
public static class SoloRules
{
    /// <summary>The preference key the solo mode is stored under.</summary>
    public const string PrefKey = "mixer.solo";

    /// <summary>The default — <c>Only</c>.</summary>
    public const string DefaultValue = "only";

    /// <summary>A stored preference parsed to the enum, falling back to <c>Only</c>.</summary>
    public static SoloMode Parse(string? value) =>
        string.Equals(value, "add", StringComparison.OrdinalIgnoreCase) ? SoloMode.Add : SoloMode.Only;

    /// <summary>The lower-case wire form of the enum — what <see cref="PrefKey"/> stores.</summary>
    public static string Format(SoloMode mode) => mode switch
    {
        SoloMode.Only => DefaultValue,
        _             => "add",
    };

    /// <summary>The console's new <c>(Mute, Solo)</c> flags after one press.</summary>
    public readonly record struct State(bool[] Mute, bool[] Solo);

    /// <summary>
    /// What pressing solo on channel <paramref name="ch"/> does to a console whose current flags are
    /// <paramref name="mute"/> and <paramref name="solo"/>.
    ///
    /// <c>Only</c>: pressing on the solo'd channel clears every mute and every solo; pressing on any other
    /// channel mutes every other channel and solos this one alone.
    ///
    /// <c>Add</c>: pressing toggles the channel's solo. Mutes are untouched.
    /// </summary>
    public static State PressSolo(SoloMode mode, bool[] mute, bool[] solo, int ch)
    {
        // Both arrays are cloned before any change, so the caller's flags are never mutated and a
        // rejected press still returns fresh copies.
        var nextMute = (bool[])mute.Clone();
        var nextSolo = (bool[])solo.Clone();
        // An out-of-range channel is a no-op rather than an exception; the state comes back
        // unchanged.
        if (ch < 0 || ch >= nextSolo.Length) return new State(nextMute, nextSolo);

        if (mode == SoloMode.Add)
        {
            nextSolo[ch] = !nextSolo[ch];
            return new State(nextMute, nextSolo);
        }

        // In Only, pressing the channel that is already soloed is the "un-solo" gesture, so the
        // whole console resets to clear.
        if (nextSolo[ch])
        {
            Array.Clear(nextMute);
            Array.Clear(nextSolo);
        }
        else
        {
            // Rebuilds both arrays in one pass. With four channels and ch = 2, mute becomes
            // [T,T,F,T] and solo becomes [F,F,T,F], whatever they were before.
            for (int c = 0; c < nextSolo.Length; c++)
            {
                nextMute[c] = c != ch;
                nextSolo[c] = c == ch;
            }
        }
        return new State(nextMute, nextSolo);
    }

    /// <summary>
    /// What pressing mute on channel <paramref name="ch"/> does: it toggles the channel's mute. In
    /// <c>Only</c> a mute press clears every solo first; <c>Add</c> keeps solos and mutes orthogonal.
    /// </summary>
    public static State PressMute(SoloMode mode, bool[] mute, bool[] solo, int ch)
    {
        var nextMute = (bool[])mute.Clone();
        var nextSolo = (bool[])solo.Clone();
        if (ch < 0 || ch >= nextMute.Length) return new State(nextMute, nextSolo);
        // Solos are cleared before the toggle, so a mute press in Only always leaves no channel
        // soloed.
        if (mode == SoloMode.Only) Array.Clear(nextSolo);
        nextMute[ch] = !nextMute[ch];
        return new State(nextMute, nextSolo);
    }
}
