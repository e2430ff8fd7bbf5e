using SelreRa.Core.Keys;

namespace SelreRa.Core.DCP;

/// <summary>
/// The DCP player's key map: the shared controller commands, the player's own, and the fixed
/// shortcuts (the ones in the manual, but not re-bindable).
///
/// A re-bindable command's keys in the shortcut list are dressed from the live map, not from
/// the static <see cref="DcpShortcuts"/> table, which only fills in what the map doesn't own.
/// </summary>
public static class DcpKeyMap
{
    /// <summary>The command list: the player's own commands and its menu commands.</summary>
    public static IReadOnlyList<KeyCommand> Commands { get; } = new[]
    {
        // The DCP player's own commands.
        new KeyCommand("play.prevCue", "Previous subtitle cue", KeyContext.Viewer, "Shift+Up"),
        new KeyCommand("play.nextCue", "Next subtitle cue", KeyContext.Viewer, "Shift+Down"),
        new KeyCommand("play.prevNote", "Previous review note", KeyContext.Viewer, "Alt+Up"),
        new KeyCommand("play.nextNote", "Next review note", KeyContext.Viewer, "Alt+Down"),
        new KeyCommand("play.around", "Play around the playhead", KeyContext.Viewer, "OemQuestion", "Divide"),
        new KeyCommand("play.inout", "Play IN to OUT once", KeyContext.Viewer, "Alt+OemQuestion", "Alt+Divide"),
        new KeyCommand("play.markstutter", "Mark a stutter in the log", KeyContext.Viewer, "S"),
        new KeyCommand("play.note", "Add a review note", KeyContext.Viewer, "Shift+M"),
        new KeyCommand("play.fullscreen", "Full-Screen Video on / off", KeyContext.Global, "P"),
        new KeyCommand("res.showall", "Show every finding again", KeyContext.Results, "Escape"),

        // The playlist tab.
        new KeyCommand("pl.up", "Move the selected playlist row up", KeyContext.Playlist, "Alt+Up"),
        new KeyCommand("pl.down", "Move the selected playlist row down", KeyContext.Playlist, "Alt+Down"),
        new KeyCommand("pl.clear", "Clear the playlist selection", KeyContext.Playlist, "Escape"),

        // Menu commands.
        new KeyCommand("val.run", "Run Validation", KeyContext.Global, "Meta+R"),
        new KeyCommand("val.cancel", "Cancel Validation", KeyContext.Global, "Meta+OemPeriod"),
        new KeyCommand("file.export", "Export the report as HTML", KeyContext.Global, "Meta+E"),
        new KeyCommand("file.savelog", "Save Log", KeyContext.Global, "Meta+Shift+S"),
        new KeyCommand("file.saveframe", "Save Frame", KeyContext.Global, "Meta+Alt+S"),
        new KeyCommand("view.viewer", "Viewer tab", KeyContext.Global, "Meta+D1"),
        new KeyCommand("view.metadata", "Metadata tab", KeyContext.Global, "Meta+D2"),
        new KeyCommand("view.dcnc", "DCNC tab", KeyContext.Global, "Meta+D3"),
        new KeyCommand("view.validation", "Validation tab", KeyContext.Global, "Meta+D4"),
        new KeyCommand("view.results", "Results tab", KeyContext.Global, "Meta+D5"),
        new KeyCommand("view.tools", "Tools tab", KeyContext.Global, "Meta+D6"),
        new KeyCommand("view.playlist", "Playlist tab", KeyContext.Global, "Meta+D7"),
        new KeyCommand("view.fsvideo", "Full-Screen Video (menu)", KeyContext.Global, "Meta+Shift+F"),
        new KeyCommand("help.shortcuts", "Keyboard Shortcuts", KeyContext.Global, "Meta+Shift+K"),
    };

    /// <summary>Fixed gestures that no command and no shortcut row owns.</summary>
    private static readonly (string Gesture, string What, KeyContext Where)[] OtherFixed =
    {
        ("Meta+OemQuestion", "Open or close the manual", KeyContext.Global),
    };

    /// <summary>
    /// A fresh map: the shared and the player's commands, the menu gestures of shortcut rows no
    /// command owns, and the other fixed gestures.
    /// </summary>
    public static KeyMap New()
    {
        // The shared commands come first, then the player's own; rows whose Id matches a command
        // here are never turned into fixed gestures below.
        var map = new KeyMap(KeyCommands.All.Concat(Commands));

        // Shortcut rows with a menu gesture but no command become fixed gestures.
        foreach (var shortcut in DcpShortcuts.All)
        {
            // A shortcut row becomes a fixed gesture only when it has a menu gesture, no command
            // owns its Id, and the gesture parses; a row whose gesture fails to parse is skipped
            // silently.
            var gesture = shortcut.MenuGesture;
            if (gesture is not null && map.Command(shortcut.Id) is null && KeyGesture.TryParse(gesture, out var parsed))
                map.AddFixed(parsed, shortcut.What, KeyContext.Global);
        }

        // These use Parse rather than TryParse, so a bad gesture string in OtherFixed throws while
        // the map is being built.
        foreach (var (gesture, what, where) in OtherFixed)
            map.AddFixed(KeyGesture.Parse(gesture), what, where);
        return map;
    }

    /// <summary>A command's menu gesture: the first single-step chord bound to it with Ctrl or Meta.</summary>
    public static KeyGesture? MenuGesture(KeyMap map, string commandId) =>
        map.ChordsOf(commandId)
            .Where(c => !c.IsChord && (c.First.Mods & (KeyMods.Ctrl | KeyMods.Meta)) != 0)
            .Select(c => (KeyGesture?)c.First).FirstOrDefault();

    /// <summary>A command's full key binding as display caps: every way to do it, separated by " / ".</summary>
    public static string KeysText(KeyMap map, string commandId)
    {
        // Distinct drops repeated display text, for example when two bindings render to the same
        // caps.
        var chords = map.ChordsOf(commandId);
        return chords.Count == 0
            ? ""
            : string.Join(" / ", chords.Select(c => string.Join(" then ", c.Steps.Select(s => s.Caps))).Distinct());
    }

    /// <summary>
    /// The K-step row's keys, read from the live map: Stop held with Shuttle back or forward.
    /// When any of the three has no one-key shortcut, says so.
    /// </summary>
    static string KStepKeys(KeyMap map)
    {
        // Only one-step chords count, so a command bound only to multi-step chords reads as having
        // no key here.
        static string? alone(KeyMap m, string id)
        {
            return m.ChordsOf(id).Where(c => !c.IsChord).Select(c => c.First.Caps).FirstOrDefault();
        }
        var stop = alone(map, "play.stop");
        var back = alone(map, "play.shuttleBack");
        var forward = alone(map, "play.shuttleForward");
        // All three keys must exist; if one is missing, the row shows the "~No key" note instead
        // of a half-formed combination.
        return stop is not null && back is not null && forward is not null
            ? $"{stop} + {back} / {stop} + {forward}"
            : "~No key (Stop, Shuttle back and forward need one-key shortcuts)";
    }

    /// <summary>
    /// The whole shortcut table (<see cref="DcpShortcuts.All"/> is the static record) dressed
    /// from the live <c>map</c>: a command row's keys come from its chords ("~No key" when it has
    /// none), its wording from the command's name once re-bound, and its menu gesture from the
    /// map. The K-step row is built by <see cref="KStepKeys"/>; rows with no command stay as they are.
    /// </summary>
    public static IReadOnlyList<Shortcut> Shortcuts(KeyMap map)
    {
        return DcpShortcuts.All.Select(s =>
        {
            // The K-step row owns no command of its own, so it is rebuilt from the Stop and
            // Shuttle bindings before the command lookup.
            if (s.Id == "play.kstep")
                return s with { Keys = KStepKeys(map) };

            var command = map.Command(s.Id);
            if (command is null)
                return s; // a fixed-gesture row: the manual's own words, always

            var keys = KeysText(map, s.Id);
            // A menu gesture is shown only for rows that had one in the static table, even if the
            // live map binds a Ctrl or Meta chord.
            var labelled = s.MenuGesture is not null ? MenuGesture(map, s.Id) : null;
            var menuGesture = labelled is null ? null
                : KeyGesture.TryParse(s.MenuGesture, out var ship) && ship == labelled.Value
                    ? s.MenuGesture
                    : labelled.Value.ToString();
            return s with
            {
                Keys = keys.Length == 0 ? "~No key" : keys,
                What = map.IsChanged(s.Id) ? command.Name : s.What,
                MenuGesture = menuGesture,
            };
        }).ToArray();
    }
}
