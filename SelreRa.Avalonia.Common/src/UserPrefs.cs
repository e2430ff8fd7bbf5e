using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Avalonia.Threading;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// UI preferences that should survive a restart — window geometry, which tab was showing, where a tool was
/// pointed — held as one small JSON file in the user's own app-data folder. Not connection credentials and not
/// diagnostics, so it is kept apart from the secret store and from the log. Writes are debounced. Reading and
/// writing the file swallow their own errors: a preference that can't be read or written costs the user nothing
/// but a reset.
/// </summary>
public static class UserPrefs
{
    private static readonly string FilePath = Path.Combine(AppDataPaths.Root, "preferences.json");
    /// <summary>
    /// Loaded once, on first touch of the class; later edits to the file on disk are not picked up
    /// and are overwritten by the next flush.
    /// </summary>
    private static readonly Dictionary<string, JsonElement> Values = LoadOrEmpty();
    private static DispatcherTimer? _timer;
    private static bool _dirty;

    /// <summary>
    /// A change made inside the debounce window would otherwise be lost on exit; Flush is a no-op
    /// when nothing is dirty.
    /// </summary>
    static UserPrefs() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();

    /// <summary>The value under <paramref name="key"/>, or <paramref name="defaultValue"/> when absent, unreadable
    /// or of the wrong shape.</summary>
    public static T Get<T>(string key, T defaultValue)
    {
        if (!Values.TryGetValue(key, out var el)) return defaultValue;
        // A value that is JSON null deserialises to null for reference types, which also yields
        // the default.
        try { return JsonSerializer.Deserialize<T>(el.GetRawText()) ?? defaultValue; }
        catch { return defaultValue; }
    }

    /// <summary>
    /// Must run on the UI thread: the timer is a DispatcherTimer, and its first call creates it
    /// there.
    /// </summary>
    public static void Set<T>(string key, T value)
    {
        Values[key] = JsonSerializer.SerializeToElement(value);
        _dirty = true;
        if (_timer is null)
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (_, _) => { _timer.Stop(); Flush(); };
        }
        // Stop then Start restarts the 500 ms window, so a burst of changes, such as a window
        // drag, produces one write 500 ms after the last.
        _timer.Stop(); _timer.Start();
    }

    /// <summary>Rewrites every stored path under <paramref name="fromDir"/> to live under <paramref name="toDir"/>
    /// instead — for after a tool's output folder is moved, so a remembered "last source" / "last output" still
    /// resolves. Keys stay, and only whole path strings change (a path segment boundary, not a substring), so an
    /// unrelated preference that happens to start with the same characters is left alone. Returns how many were
    /// rewritten.</summary>
    public static int RewritePathPrefix(string fromDir, string toDir)
    {
        var fromN = fromDir.TrimEnd('/', '\\');
        var toN = toDir.TrimEnd('/', '\\');
        var rewritten = 0;
        // Copied first because Set replaces entries in Values while the loop walks it.
        foreach (var key in new List<string>(Values.Keys))
        {
            if (Values[key].ValueKind != JsonValueKind.String) continue;
            var value = Values[key].GetString() ?? "";
            // Matches the directory itself or anything under it at a separator: with fromN "/a/b",
            // "/a/b/x" matches but "/a/bc" does not.
            if (!string.Equals(value, fromN, StringComparison.Ordinal)
                && !(value.StartsWith(fromN, StringComparison.Ordinal)
                     && value.Length > fromN.Length && (value[fromN.Length] == '/' || value[fromN.Length] == '\\')))
                continue;
            // Keeps the original separator and tail: "/a/b/x" moved to "/c" becomes "/c/x".
            Set(key, toN + value.Substring(fromN.Length));
            rewritten++;
        }
        return rewritten;
    }

    public static void Flush()
    {
        if (!_dirty) return;
        // Cleared before writing, so a failed write is not retried until the next Set.
        _dirty = false;
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true });
            var tmp  = FilePath + ".tmp";          // write-then-rename so a crash mid-write can't corrupt the file
            File.WriteAllText(tmp, json);
            // The target is replaced only after the temporary file is fully written.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { /* preferences are best-effort */ }
    }

    private static Dictionary<string, JsonElement> LoadOrEmpty()
    {
        try
        {
            if (!File.Exists(FilePath)) return new Dictionary<string, JsonElement>();
            var text = File.ReadAllText(FilePath);
            // An empty or whitespace file counts as no preferences instead of a parse failure;
            // malformed JSON also yields an empty set.
            return string.IsNullOrWhiteSpace(text)
                ? new Dictionary<string, JsonElement>()
                : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text) ?? new Dictionary<string, JsonElement>();
        }
        catch { return new Dictionary<string, JsonElement>(); }
    }

    private static string AppFolder => Assembly.GetEntryAssembly()?.GetName().Name ?? "Raldenix";
}

/// <summary>Saves and restores a window's size, position and maximised state. Only whole pixels and a bool are
/// persisted — not the screen identity or the DPI scale, which are fixed by the monitor the restored position
/// lands on, so no screen-side calibration is perpetuated.</summary>
public static class WindowPlacement
{
    public static void Restore(global::Avalonia.Controls.Window w, double minWidth, double minHeight)
    {
        // A maximised window keeps its stored normal size out of play; the earlier size stays
        // saved for a later unmaximised restore.
        if (UserPrefs.Get("win.max", false)) { w.WindowState = global::Avalonia.Controls.WindowState.Maximized; return; }

        var width  = UserPrefs.Get("win.w", 0.0);
        var height = UserPrefs.Get("win.h", 0.0);
        // Sizes below the caller's minimum or above 20000 are treated as corrupt and the window
        // keeps its default size.
        if (width >= minWidth && height >= minHeight && width <= 20000 && height <= 20000)
        { w.Width = width; w.Height = height; }

        // int.MinValue marks "never saved", since any real coordinate, negative ones included, is
        // a valid position.
        var x = UserPrefs.Get("win.x", int.MinValue);
        var y = UserPrefs.Get("win.y", int.MinValue);
        if (x != int.MinValue && y != int.MinValue && w.Screens is { } screens)
        {
            var p = new global::Avalonia.PixelPoint(x, y);
            foreach (var s in screens.All)
                if (s.Bounds.Contains(p)) { w.Position = p; break; }   // ignored silently if it is off every screen
        }
    }

    public static void Save(global::Avalonia.Controls.Window w)
    {
        if (w.WindowState == global::Avalonia.Controls.WindowState.Maximized) { UserPrefs.Set("win.max", true); return; }
        // Minimised and other states save nothing, so minimising before exit keeps the last normal
        // geometry.
        if (w.WindowState != global::Avalonia.Controls.WindowState.Normal) return;
        UserPrefs.Set("win.max", false);
        UserPrefs.Set("win.w", w.Width);
        UserPrefs.Set("win.h", w.Height);
        UserPrefs.Set("win.x", w.Position.X);
        UserPrefs.Set("win.y", w.Position.Y);
    }
}
