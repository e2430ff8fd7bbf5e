/*
 * Holds the application's shortcut table and the lookups built on it. The table is built once,
 * when the type is first used. Each entry that has a menu gesture but empty Keys gets its Keys
 * written from that gesture by KeysFromGesture. ById then indexes the finished array, so Get and
 * MenuGesture return entries whose keys are already filled in. Sections and SectionNotes are keyed
 * by the section constants, and SectionForTab and SectionsFor reorder the sections around the tab
 * a window shows.
 */
namespace SelreRa.Core.DCP;

/// <summary>
/// The application's keyboard shortcuts, as one list.
/// <para>
/// Each entry carries its section, the keys as a reader sees them and, for menu items, the
/// gesture the toolkit wants. The manual's keyboard-shortcuts topic and the shortcut sheet read
/// this same list.
/// </para>
/// </summary>
public static class DcpShortcuts
{
    /// <summary>
    /// Each constant is both the heading text a reader sees and the value stored in
    /// Shortcut.Section. Sections, SectionNotes and SectionForTab compare against these exact
    /// strings, so changing one text changes it everywhere at once.
    /// </summary>
    public const string Playback = "Playback";
    public const string Validation = "Validation";
    /// <summary>
    /// SectionForTab matches an incoming tab name against this constant and against Playlist. So
    /// these two strings must also equal the tab names the window passes in; editing either heading
    /// would stop its tab from being recognised.
    /// </summary>
    public const string Results = "Results";
    public const string Playlist = "Playlist";
    public const string File = "File";
    public const string Edit = "Edit";
    public const string View = "View";
    /// <summary>
    /// The name and the shown text differ here and for Help and Window. Code refers to the
    /// constant, while readers see "Package path".
    /// </summary>
    public const string PathBox = "Package path";
    public const string Help = "Manual and help";
    public const string Window = "Windows";

    /// <summary>The sections, in the order the manual shows them.</summary>
    public static readonly IReadOnlyList<string> Sections =
    [
        Playback, Validation, Results, Playlist, File, Edit, View, PathBox, Help, Window
    ];

    /// <summary>
    /// Where the shortcuts of a section work, for sections whose shortcuts only work somewhere
    /// particular.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SectionNotes = new Dictionary<string, string>
    {
        [Playback] = "On the Viewer tab and in Full-Screen Video. Not while typing in a text field.",
        [Results] = "On the Results tab.",
        [Playlist] = "On the Playlist tab, with a row selected.",
        [PathBox] = "In the package path box at the top of the window.",
    };

    /// <summary>
    /// Entries with empty Keys are menu accelerators, and the Select below fills in their Keys.
    /// Keys starting with ~ are read by Shortcut.Tokens as one text label rather than key glyphs.
    /// Ids must be unique: the ToDictionary that builds ById throws on a repeated id during type
    /// initialization, and that leaves the whole class unusable.
    /// </summary>
    public static readonly IReadOnlyList<Shortcut> All = new[]
    {
        // ----- Playback and the scrub bar -----
        new Shortcut("play.toggle", Playback, "Space", "Play / pause"),
        new Shortcut("play.shuttleBack", Playback, "J", "Shuttle back (press again to go faster)"),
        new Shortcut("play.stop", Playback, "K", "Stop"),
        new Shortcut("play.shuttleForward", Playback, "L", "Shuttle forward (press again to go faster)"),
        new Shortcut("play.slowBack", Playback, "⇧ J", "Slow reverse"),
        new Shortcut("play.slowForward", Playback, "⇧ L", "Slow forward"),
        new Shortcut("play.kstep", Playback, "K + J / K + L", "Step one frame back / forward while the Stop key is held"),
        new Shortcut("play.stepBack", Playback, "←", "Step one frame back"),
        new Shortcut("play.stepForward", Playback, "→", "Step one frame forward"),
        new Shortcut("play.back1s", Playback, "⇧ ←", "Jump back one second"),
        new Shortcut("play.forward1s", Playback, "⇧ →", "Jump forward one second"),
        new Shortcut("play.back10s", Playback, "⌥ ←", "Jump back ten seconds"),
        new Shortcut("play.forward10s", Playback, "⌥ →", "Jump forward ten seconds"),
        new Shortcut("play.back1m", Playback, "⌥ ⇧ ←", "Jump back one minute"),
        new Shortcut("play.forward1m", Playback, "⌥ ⇧ →", "Jump forward one minute"),
        new Shortcut("play.start", Playback, "Home", "Go to the start"),
        new Shortcut("play.end", Playback, "End", "Go to the end"),
        new Shortcut("play.prevEdit", Playback, "↑", "Previous edit point: the start, a reel start, IN, OUT, the end"),
        new Shortcut("play.nextEdit", Playback, "↓", "Next edit point"),
        new Shortcut("play.prevCue", Playback, "⇧ ↑", "Previous subtitle cue on the selected track"),
        new Shortcut("play.nextCue", Playback, "⇧ ↓", "Next subtitle cue on the selected track"),
        new Shortcut("play.inout", Playback, "⌥ / / ⌥ Keypad ÷", "Play IN to OUT once (the whole composition without marks)"),
        new Shortcut("play.around", Playback, "/ / Keypad ÷", "Play around the playhead: two seconds before to two seconds after, then back"),
        new Shortcut("play.typetc", Playback, "0 … 9", "Type a timecode, then Return to go there (+ or − first moves by it; . adds 00; Esc cancels)"),
        new Shortcut("play.copytc", Playback, "~⌘-click the timecode", "Copy the current timecode"),
        new Shortcut("play.markIn", Playback, "I", "Mark in"),
        new Shortcut("play.markOut", Playback, "O", "Mark out"),
        new Shortcut("play.goToIn", Playback, "⇧ I", "Go to mark in (or ⇧-click [)"),
        new Shortcut("play.goToOut", Playback, "⇧ O", "Go to mark out (or ⇧-click ])"),
        new Shortcut("play.clearIn", Playback, "⌥ I", "Clear mark in (or ⌥-click [)"),
        new Shortcut("play.clearOut", Playback, "⌥ O", "Clear mark out (or ⌥-click ])"),
        new Shortcut("play.copymarks", Playback, "~⌘-click a mark's timecode", "Copy the marked range (IN – OUT and its length)"),
        new Shortcut("play.clearBoth", Playback, "⌥ X", "Clear both marks"),
        new Shortcut("play.loop", Playback, "⌘ L", "Cycle the loop: off, loop, ping-pong"),
        new Shortcut("play.snap", Playback, "N", "Snapping on the scrub bar on / off (hold ⇧ while dragging for the opposite)"),
        new Shortcut("play.mute", Playback, "M", "Mute"),
        new Shortcut("play.fullscreen", Playback, "P", "Full-Screen Video on / off (works on every tab)"),
        new Shortcut("play.dblclick", Playback, "~Double-click the picture", "Full-Screen Video on / off"),
        new Shortcut("play.esc", Playback, "Esc", "Leave Full-Screen Video, or close the producer monitor"),
        new Shortcut("play.markstutter", Playback, "S", "Mark a stutter: writes the last 10 seconds of playback timing to the log"),
        new Shortcut("play.note", Playback, "⇧ M", "Add a review note at the frame on screen (playback pauses)"),
        new Shortcut("play.prevNote", Playback, "⌥ ↑", "Previous review note"),
        new Shortcut("play.nextNote", Playback, "⌥ ↓", "Next review note"),

        // ----- Zoom strip under the scrub bar -----
        new Shortcut("zoom.in", Playback, "= / ⌘ =", "Zoom the zoom strip in while it is showing (= is Premiere Pro's zoom-in key)"),
        new Shortcut("zoom.out", Playback, "⌘ −", "Zoom the zoom strip out while it is showing. Premiere Pro's − is reserved (it starts a typed relative timecode), so zoom out is ⌘ − (also Resolve's and Final Cut Pro's)"),
        new Shortcut("zoom.fit", Playback, "\\", "Zoom the strip to the whole composition; again returns to the span it had (Premiere Pro's Zoom to Sequence key)"),
        new Shortcut("zoom.scroll", Playback, "⌥ / ⌃ / ⌘ + scroll", "Zoom the strip about the pointer; scroll alone moves along it"),
        new Shortcut("zoom.find", Playback, "F", "Bring the playhead back into the zoom strip when it has scrolled out of view"),

        // ----- Validation -----
        new Shortcut("val.run", Validation, "", "Run Validation", MenuGesture: "Meta+R"),
        new Shortcut("val.cancel", Validation, "", "Cancel Validation", MenuGesture: "Meta+OemPeriod"),
        new Shortcut("val.find", Validation, "", "Find: the manual's search when the manual is open, otherwise the Validation tab's check filter", MenuGesture: "Meta+F"),

        // ----- Results -----
        new Shortcut("res.showall", Results, "Esc", "Show every finding again when the severity filter is hiding some"),
        new Shortcut("review.confirm", Results, "C", "Confirm the finding in focus, in the judgment editor with that choice made"),
        new Shortcut("review.waive", Results, "W", "Waive the finding in focus, in the judgment editor with that choice made"),
        new Shortcut("review.falsePositive", Results, "F", "Mark the finding in focus a False positive, in the judgment editor with that choice made"),

        // ----- Playlist -----
        new Shortcut("pl.up", Playlist, "⌥ ↑", "Move the selected row up"),
        new Shortcut("pl.down", Playlist, "⌥ ↓", "Move the selected row down"),
        new Shortcut("pl.clear", Playlist, "Esc", "Clear the selection (Play then starts from the top)"),

        // ----- File and the report -----
        new Shortcut("app.settings", File, "", "Settings… (in the SelreRa DCP menu)", MenuGesture: "Meta+OemComma"),
        new Shortcut("file.open", File, "", "Open DCP…", MenuGesture: "Meta+O"),
        new Shortcut("file.close", File, "", "Close DCP", MenuGesture: "Meta+W"),
        new Shortcut("file.export", File, "", "Export the report as HTML", MenuGesture: "Meta+E"),
        new Shortcut("file.savelog", File, "", "Save Log…", MenuGesture: "Meta+Shift+S"),
        new Shortcut("file.saveframe", File, "", "Save Frame (the picture the Viewer shows)", MenuGesture: "Meta+Alt+S"),

        // ----- Edit (text fields) -----
        new Shortcut("edit.undo", Edit, "", "Undo (text fields)", MenuGesture: "Meta+Z"),
        new Shortcut("edit.redo", Edit, "", "Redo (text fields)", MenuGesture: "Meta+Shift+Z"),
        new Shortcut("edit.cut", Edit, "", "Cut", MenuGesture: "Meta+X"),
        new Shortcut("edit.copy", Edit, "", "Copy", MenuGesture: "Meta+C"),
        new Shortcut("edit.paste", Edit, "", "Paste", MenuGesture: "Meta+V"),
        new Shortcut("edit.selectall", Edit, "", "Select All", MenuGesture: "Meta+A"),

        // ----- View -----
        new Shortcut("view.viewer", View, "", "Viewer tab", MenuGesture: "Meta+D1"),
        new Shortcut("view.metadata", View, "", "Metadata tab", MenuGesture: "Meta+D2"),
        new Shortcut("view.dcnc", View, "", "DCNC tab", MenuGesture: "Meta+D3"),
        new Shortcut("view.validation", View, "", "Validation tab", MenuGesture: "Meta+D4"),
        new Shortcut("view.results", View, "", "Results tab", MenuGesture: "Meta+D5"),
        new Shortcut("view.tools", View, "", "Tools tab", MenuGesture: "Meta+D6"),
        new Shortcut("view.playlist", View, "", "Playlist tab", MenuGesture: "Meta+D7"),
        new Shortcut("view.fsvideo", View, "", "Full-Screen Video", MenuGesture: "Meta+Shift+F"),
        new Shortcut("view.loudness", View, "", "Loudness strip under the scrub bar", MenuGesture: "Meta+Shift+L"),
        new Shortcut("view.waveform", View, "", "Audio waveform strip under the scrub bar", MenuGesture: "Meta+Shift+A"),
        new Shortcut("view.zoom", View, "", "Zoom strip under the scrub bar", MenuGesture: "Meta+Shift+Y"),
        new Shortcut("view.picture", View, "", "Picture strip under the scrub bar", MenuGesture: "Meta+Shift+B"),
        new Shortcut("view.winfull", View, "", "Window full screen (macOS)", MenuGesture: "Ctrl+Meta+F"),

        // ----- The package path box -----
        new Shortcut("path.recent", PathBox, "↓", "Show recent packages"),
        new Shortcut("path.open", PathBox, "Return", "Open the package typed or chosen"),
        new Shortcut("path.revert", PathBox, "Esc", "Put back the open package's path"),

        // ----- Help -----
        new Shortcut("help.shortcuts", Help, "", "This list of keyboard shortcuts", MenuGesture: "Meta+Shift+K"),
        new Shortcut("help.manual", Help, "⌘ /", "Open or close the manual (⌘? is macOS's own Help menu search)"),
        new Shortcut("help.topic", Help, "~Right-click", "The manual's topic for almost any control"),
        new Shortcut("help.manualsearch", Help, "⌘ F", "Search the manual (while it is open)"),
        new Shortcut("help.manualclose", Help, "Esc", "Close the manual (while it is focused)"),

        // ----- Windows -----
        new Shortcut("win.minimize", Window, "", "Minimize the window in front", MenuGesture: "Meta+M"),
        new Shortcut("win.closeother", Window, "⌘ W", "Close the window in front (About, an info sheet, the producer monitor)"),
    }
    .Select(s =>
    {
        // Only entries that carry a gesture are candidates for rewriting; plain key shortcuts pass
        // through untouched.
        var gesture = s.MenuGesture;
        // An entry keeps its own Keys whenever they are non-empty, even if it also has a gesture.
        // Otherwise a copy is made with Keys derived from the gesture. For example, val.run has ""
        // and "Meta+R" and becomes "⌘ R", while help.manual keeps "⌘ /".
        return gesture == null || s.Keys.Length != 0 ? s : s with { Keys = KeysFromGesture(gesture) };
    })
    .ToArray();

    /// <summary>
    /// Static field initializers run in textual order, so All must stay above this line. If this
    /// line were moved above All, ToDictionary would run on a null All and the type initializer
    /// would fail.
    /// </summary>
    static readonly Dictionary<string, Shortcut> ById = All.ToDictionary(s => s.Id);

    /// <summary>
    /// Throws KeyNotFoundException for an id not in All, and the dictionary lookup throws
    /// ArgumentNullException for a null id. Callers can use it for fixed ids whose absence is a
    /// programming error.
    /// </summary>
    public static Shortcut Get(string id)
        => ById.TryGetValue(id, out var s) ? s : throw new KeyNotFoundException($"No shortcut '{id}' in DcpShortcuts.");

    /// <summary>The gesture the toolkit wants for one of the accelerators it manages.</summary>
    public static string MenuGesture(string id)
        => Get(id).MenuGesture ?? throw new InvalidOperationException($"Shortcut '{id}' has no menu gesture.");

    /// <summary>
    /// The section that matches the tab a window is showing. Null for a tab none of the
    /// shortcuts belong to.
    /// </summary>
    public static string? SectionForTab(string tab)
        => tab switch
        {
            "Preview"    => Playback,
            "Checks"     => Validation,
            Results      => Results,
            Playlist     => Playlist,
            _            => null,
        };

    /// <summary>
    /// The sections in the manual's order, with the current tab's section moved first when the
    /// tab has one.
    /// </summary>
    public static IReadOnlyList<string> SectionsFor(string tab)
    {
        // The tab names "Preview" and "Checks" map to Playback and Validation. "Results" and
        // "Playlist" map to their own sections. Any other tab gives null.
        var first = SectionForTab(tab);
        // With no matching section, the shared Sections list itself is returned. Otherwise a new
        // list is built. For tab "Results" this gives Results, Playback, Validation, Playlist,
        // File, Edit, View, Package path, Manual and help, Windows. The rest keep the manual's
        // order with the matching section removed, so it appears only once.
        return first == null
            ? Sections
            : [first, .. Sections.Where(s => s != first)];
    }

    /// <summary>
    /// The key glyphs a toolkit accelerator gesture stands for, such as "Meta+Shift+S" as
    /// "⇧ ⌘ S".
    /// </summary>
    public static string KeysFromGesture(string gesture)
    {
        // The last part is the key and everything before it is a modifier. "Meta+Shift+S" gives
        // modifiers ["Meta", "Shift"] and key "S". A gesture with no '+' has no modifiers.
        var parts = gesture.Split('+');
        // The range excludes the last element. For a single-part gesture this is an empty array,
        // and none of the glyphs below are added.
        var modifiers = parts[..^1];
        var output = new List<string>();
        // The glyphs are emitted in a fixed order (⌃, ⌥, ⇧, ⌘) whatever order the gesture lists
        // them in. So "Meta+Shift+S" and "Shift+Meta+S" both give "⇧ ⌘ S". A modifier named twice
        // still yields one glyph, and a modifier not named here yields none.
        if (modifiers.Contains("Ctrl")) output.Add("⌃");
        if (modifiers.Contains("Alt")) output.Add("⌥");
        if (modifiers.Contains("Shift")) output.Add("⇧");
        if (modifiers.Contains("Meta")) output.Add("⌘");
        // The key name goes through KeyName, so "Meta+D1" ends as "⌘ 1" and "Meta+OemComma" as "⌘
        // ,".
        output.Add(KeyName(parts[^1]));
        // The tokens are joined with single spaces because Shortcut.Tokens splits Keys at spaces
        // to find the individual keys. "Ctrl+Meta+F" becomes "⌃ ⌘ F", which is three tokens.
        return string.Join(" ", output);
    }

    /// <summary>
    /// Translates the listed toolkit key names into glyphs. Digit keys arrive as "D" plus one
    /// digit, and the last arm turns "D7" into "7". Any other name, such as "R" or "F", is returned
    /// unchanged, and so is a two-letter name like "DX" whose second character is not a digit.
    /// </summary>
    static string KeyName(string key) => key switch
    {
        "OemPeriod" => ".",
        "OemComma" => ",",
        "OemQuestion" => "/",
        "Left" => "←",
        "Right" => "→",
        "Up" => "↑",
        "Down" => "↓",
        _ => key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1]) ? key[1..] : key,
    };
}
