/*
 * Keyboard shortcuts of the Decut views. ModeFor maps Command or Control plus a digit key to a
 * viewer transport mode. Sheet is the grouped help table; All builds Shortcut entries from it, and
 * SectionsFor orders its group names.
 */
using SelreRa.Core.DCP;

namespace SelreRa.Core.Decut;

public static class DecutShortcuts
{
    /// <summary>⌘1-4 → a viewer's mode. null for any other key.</summary>
    public static DecutTransportMode? ModeFor(string key, bool cmdOrCtrl, bool alt, bool shift) => (cmdOrCtrl, alt, shift, key) switch
    {
        (true, false, false, "D1" or "NumPad1") => DecutTransportMode.Sync,
        (true, false, false, "D2" or "NumPad2") => DecutTransportMode.Match,
        (true, false, false, "D3" or "NumPad3") => DecutTransportMode.Free,
        (true, false, false, "D4" or "NumPad4") => DecutTransportMode.Link,
        _ => null
    };

    /// <summary>
    /// Each group pairs a name with key and label rows. A row's position in its group becomes part
    /// of its id in All, so reordering rows changes ids.
    /// </summary>
    public static readonly (string Group, (string Keys, string Label)[] Items)[] Sheet =
    [
        ("Playing", [
            ("Space", "Play or pause"),
            ("J  K  L", "Shuttle back, stop, forward (Shift: quarter speed)"),
            ("Left  Right", "One frame back or forward (Shift: ten)"),
            ("Home  End", "To the start or the end"),
            ("S", "Audio scrubbing on or off")
        ]),
        ("Stretches", [
            ("Up  Down", "The previous or next stretch, in the table's order"),
            ("[  ]", "The previous or next stretch"),
            ("P  N", "The previous or next difference (skips Match)"),
            ("Enter", "Put both viewers on the selected stretch again")
        ]),
        ("Conform", [
            ("Left  Right", "The previous or next shot"),
            ("Option Left  Right", "One frame back or forward (Shift: ten)"),
            ("Cmd- or Option-scroll", "Zoom the reference timeline at the pointer; drag it to scroll")
        ]),
        ("Viewers", [
            ("Cmd 1  2  3  4", "Sync, Match, Free, Link")
        ])
    ];

    /// <summary>
    /// Ids take the form decut.&lt;lowercased group&gt;.&lt;row index&gt;, e.g. the Space row is
    /// decut.playing.0.
    /// </summary>
    public static IReadOnlyList<Shortcut> All => [.. Sheet.SelectMany(g => g.Items.Select((it, i) =>
        new Shortcut($"decut.{g.Group.ToLowerInvariant()}.{i}", g.Group, KeysOf(it.Keys), it.Label)))];

    /// <summary>Group names in sheet order, with the section the cursor is in leading.</summary>
    public static IReadOnlyList<string> SectionsFor(string current) => [.. Sheet.Select(g => g.Group).OrderBy(g => g == current ? 0 : 1)];

    /// <summary>
    /// Entries mentioning scroll are kept whole with a ~ prefix. Others are split on spaces, so
    /// runs of spaces collapse, and known words become key symbols: "Option Left  Right" becomes "⌥
    /// ← →".
    /// </summary>
    private static string KeysOf(string keys) => keys.Contains("scroll", StringComparison.OrdinalIgnoreCase) ? "~" + keys :
        string.Join(' ', keys.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t => t switch
        {
            "Cmd" => "⌘",
            "Option" => "⌥",
            "Shift" => "⇧",
            "Left" => "←",
            "Right" => "→",
            "Up" => "↑",
            "Down" => "↓",
            _ => t
        }));
}
