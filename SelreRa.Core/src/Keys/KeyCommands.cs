using System.Collections.Generic;

namespace SelreRa.Core.Keys;

/// <summary>
/// The shortcuts, and what each key means in each place. This is a data table and nothing else,
/// so every rule about it - a gesture is one that exists, one job does not appear behind two
/// switches, the Library keys are all distinct, a chord's prefix does nothing on its own, the
/// preset is consistent - is a test that reads a file, without loading any of the windows.
///
/// <para>The defaults are the ones the windows shipped with: the ruler's +/- and backslash, the
/// viewer's Space / J / K / L, four levels of arrow-key stepping, set and clear of marks, Home
/// and End. Where the same gesture means something else elsewhere, the names of the two
/// contexts say.</para>
/// </summary>
public static class KeyCommands
{
    /// <summary>How far one jump key moves, seconds; null for any other command.</summary>
    public static int? JumpSeconds(string id) => id switch
    {
        "play.back1s" => -1, "play.forward1s" => 1,
        "play.back10s" => -10, "play.forward10s" => 10,
        "play.back1m" => -60, "play.forward1m" => 60,
        _ => null,
    };

    /// <summary>A fresh key map holding the defaults.</summary>
    public static KeyMap New() => new KeyMap(All);

    /// <summary>Every command, grouped by where it works. The order inside a group is the order the screen lists them in.</summary>
    public static IReadOnlyList<KeyCommand> All { get; } = new[]
    {
        // The zoom strip.
        new KeyCommand("zoom.in", "Zoom the strip in", KeyContext.Viewer, "OemPlus", "Meta+OemPlus"),
        new KeyCommand("zoom.out", "Zoom the strip out", KeyContext.Viewer, "Meta+OemMinus"),
        new KeyCommand("zoom.fit", "Fit the whole timeline", KeyContext.Viewer, "OemPipe", "OemBackslash"),
        new KeyCommand("zoom.find", "Bring the playhead into the zoom strip", KeyContext.Viewer, "F"),
        // One gesture per strip, wherever the keyboard is.
        new KeyCommand("view.loudness", "Toggle the Loudness strip", KeyContext.Global, "Meta+Shift+L"),
        new KeyCommand("view.waveform", "Toggle the Waveform strip", KeyContext.Global, "Meta+Shift+A"),
        new KeyCommand("view.zoom", "Toggle the Zoom strip", KeyContext.Global, "Meta+Shift+Y"),
        new KeyCommand("view.picture", "Toggle the Picture strip", KeyContext.Global, "Meta+Shift+B"),
        // The review: these act on the selected finding, not on the whole list.
        new KeyCommand("review.confirm", "Confirm the selected finding", KeyContext.Results, "C"),
        new KeyCommand("review.waive", "Waive the selected finding", KeyContext.Results, "W"),
        new KeyCommand("review.falsePositive", "Mark the selected finding a false positive", KeyContext.Results, "F"),
        // Transport, step, jumps.
        new KeyCommand("play.toggle", "Play / pause", KeyContext.Viewer, "Space"),
        new KeyCommand("play.shuttleBack", "Shuttle back (again: faster)", KeyContext.Viewer, "J"),
        new KeyCommand("play.stop", "Stop", KeyContext.Viewer, "K"),
        new KeyCommand("play.shuttleForward", "Shuttle forward (again: faster)", KeyContext.Viewer, "L"),
        new KeyCommand("play.slowBack", "Slow reverse", KeyContext.Viewer, "Shift+J"),
        new KeyCommand("play.slowForward", "Slow forward", KeyContext.Viewer, "Shift+L"),
        new KeyCommand("play.stepBack", "Step one frame back", KeyContext.Viewer, "Left"),
        new KeyCommand("play.stepForward", "Step one frame forward", KeyContext.Viewer, "Right"),
        new KeyCommand("play.back1s", "Jump back one second", KeyContext.Viewer, "Shift+Left"),
        new KeyCommand("play.forward1s", "Jump forward one second", KeyContext.Viewer, "Shift+Right"),
        new KeyCommand("play.back10s", "Jump back ten seconds", KeyContext.Viewer, "Alt+Left"),
        new KeyCommand("play.forward10s", "Jump forward ten seconds", KeyContext.Viewer, "Alt+Right"),
        new KeyCommand("play.back1m", "Jump back one minute", KeyContext.Viewer, "Alt+Shift+Left"),
        new KeyCommand("play.forward1m", "Jump forward one minute", KeyContext.Viewer, "Alt+Shift+Right"),
        new KeyCommand("play.start", "Go to the start", KeyContext.Viewer, "Home"),
        new KeyCommand("play.end", "Go to the end", KeyContext.Viewer, "End"),
        // Edit points and marks.
        new KeyCommand("play.prevEdit", "Previous edit point (the start, a reel start, IN, OUT, the end)", KeyContext.Viewer, "Up"),
        new KeyCommand("play.nextEdit", "Next edit point", KeyContext.Viewer, "Down"),
        new KeyCommand("play.markIn", "Mark in", KeyContext.Viewer, "I"),
        new KeyCommand("play.markOut", "Mark out", KeyContext.Viewer, "O"),
        new KeyCommand("play.goToIn", "Go to mark in", KeyContext.Viewer, "Shift+I"),
        new KeyCommand("play.goToOut", "Go to mark out", KeyContext.Viewer, "Shift+O"),
        new KeyCommand("play.clearIn", "Clear mark in", KeyContext.Viewer, "Alt+I"),
        new KeyCommand("play.clearOut", "Clear mark out", KeyContext.Viewer, "Alt+O"),
        new KeyCommand("play.clearBoth", "Clear both marks", KeyContext.Viewer, "Alt+X"),
        // One press moves the loop on to its next mode.
        new KeyCommand("play.loop", "Cycle the loop: off, loop, ping-pong", KeyContext.Viewer, "Meta+L"),
        new KeyCommand("play.snap", "Snapping on the scrub bar on / off", KeyContext.Viewer, "N"),
        new KeyCommand("play.mute", "Mute", KeyContext.Viewer, "M"),
    };
}
