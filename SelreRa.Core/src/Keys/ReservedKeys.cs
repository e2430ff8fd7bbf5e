namespace SelreRa.Core.Keys;

/// <summary>One key chord to report, and why the app can not have it.</summary>
public sealed record Reservation(string Reason, string What);

/// <summary>One chord worth offering instead, and why.</summary>
public sealed record KeySuggestion(KeyGesture Gesture, string Why);

/// <summary>The chords the editor keeps back from any command.</summary>
/// <remarks>
/// <para>Two things keep them back. macOS reserves some chords before the app sees the key at all: <c>⌘Q</c> is
/// Quit, <c>⌘H</c> is Hide, <c>⌘M</c> is Minimize, <c>⌘Tab</c> is how a person changes app and <c>⌘Space</c> is
/// Spotlight: a shortcut on any of those never reaches the app. And in the video viewer a number is the first digit
/// of a timecode someone is typing, and the signs, separators, Return, Escape and Backspace that go with it build,
/// run and cancel that timecode: a command on one of those would take the key out of the timecode itself.</para>
/// </remarks>
public static class ReservedKeys
{
    private const string TimecodeReason =
        "While you type a timecode in the Viewer these keys are its characters: the digits, + and - (move by that much), . : ; , (separators), Return (go there), Esc (cancel) and Backspace.";

    /// <summary>Why a chord is kept from commands in this context, or null if it is free.</summary>
    public static Reservation? Check(KeyGesture g, KeyContext ctx)
    {
        // Only ⌘ alone, or ⌘ with ⌃, is refused. Adding ⇧ or ⌥ makes, for example, ⌘⇧Q a different
        // chord here.
        if (g.Mods.HasFlag(KeyMods.Meta) && OsKeys.Contains(g.Key) && !g.Mods.HasFlag(KeyMods.Shift) && !g.Mods.HasFlag(KeyMods.Alt))
            return new("macOS keeps ⌘Q (quit), ⌘H (hide), ⌘M (minimize), ⌘Tab (switch app) and ⌘Space (search) for itself.", g.Caps);
        // Digits, bare or with shift, and the timecode's signs and keys belong to a timecode typed in the Viewer.
        if (ctx is KeyContext.Viewer or KeyContext.Global)
        {
            // Shifted digits count because they still type a digit key into the timecode field.
            if ((g.Mods == KeyMods.None || g.Mods == KeyMods.Shift) && Digits.Contains(g.Key))
                return new(TimecodeReason, g.Caps);
            // Without the ⇧ or ⌃ that + normally needs, bare OemPlus is allowed. Premiere's Zoom
            // In uses that key.
            if (g.Mods == KeyMods.None && g.Key is "OemPeriod" or "OemComma" or "OemMinus" or "Subtract" or "OemSemicolon" or "Decimal" or "Add" or "Return" or "Enter" or "Back")
                return new(TimecodeReason, g.Caps);
            // Shift+OemPlus gives '+' and Shift+OemSemicolon gives ':', and both are timecode
            // characters.
            if (g.Mods == KeyMods.Shift && g.Key is "OemPlus" or "OemSemicolon")
                return new(TimecodeReason, g.Caps);
            // Escape is refused only when bare. Escape with a modifier cannot cancel a timecode.
            if (g.Mods == KeyMods.None && g.Key == "Escape")
                return new(TimecodeReason, g.Caps);
        }
        return null;
    }

    /// <summary>
    /// Both the number row and the keypad digits are included, D0 to D9 and NumPad0 to NumPad9.
    /// </summary>
    private static readonly HashSet<string> Digits = new(Enumerable.Range(0, 10).SelectMany(i => new[] { "D" + i, "NumPad" + i }));

    private static readonly HashSet<string> OsKeys = new() { "Q", "H", "M", "Tab", "Space" };

    /// <summary>Up to three free chords to offer instead: the editor's own alternates first, then the same key with another modifier.</summary>
    /// <param name="wanted">The chord the person wanted.</param>
    /// <param name="ctx">The context a suggestion must be free in.</param>
    /// <param name="isTaken">What a chord already stands on, so a suggestion never trades one for another.</param>
    /// <param name="alternates">Another chord the editor itself accepts for the action, in the editor's preference order: its own convention first, where there is one.</param>
    public static IReadOnlyList<KeySuggestion> Suggest(KeyGesture wanted, KeyContext ctx,
        Func<KeyGesture, bool> isTaken, IEnumerable<KeyGesture>? alternates = null)
    {
        var list = new List<KeySuggestion>();
        void Try(KeyGesture g, string why)
        {
            // A candidate is skipped if the list is full, it is already listed, it is the wanted
            // chord, it is reserved here, or it is already in use. So at most three suggestions
            // come back, all different.
            if (list.Count >= 3 || list.Any(s => s.Gesture == g) || g == wanted || Check(g, ctx) != null || isTaken(g))
                return;
            list.Add(new(g, why));
        }
        // Alternates are tried first, so the editor's own keys fill the three places before any
        // modifier swap.
        foreach (var g in alternates ?? [])
            Try(g, "the editor's own other key for this");
        // Shift stays; the other modifiers are swapped for each one in turn.
        var m = wanted.Mods & ~(KeyMods.Ctrl | KeyMods.Alt | KeyMods.Meta);
        // If the wanted chord already has ⌘, this gives the same chord back, and the g == wanted
        // check drops it.
        Try(wanted.With(m | KeyMods.Meta), "the same key with ⌘, the macOS convention");
        Try(wanted.With(m | KeyMods.Alt), "the same key with ⌥");
        Try(wanted.With(m | KeyMods.Ctrl), "the same key with ⌃");
        // Adding ⇧ alone is skipped for one-character keys, so Shift+a letter is never offered,
        // since a single letter with ⇧ just types a capital.
        if (wanted.Key.Length > 1)
            Try(wanted.With(m | KeyMods.Shift), "the same key with ⇧");
        return list;
    }
}
