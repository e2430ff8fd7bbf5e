using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>A File menu's Open Recent submenu: one flat level of the paths the
/// user has opened, newest first, a separator, and Clear Menu.</summary>
public sealed class RecentMenu
{
    private readonly RecentPaths _store;
    private readonly Action<string> _open;

    public RecentMenu(RecentPaths store, Action<string> open) {
        _store = store;
        _open = open;
    }

    public NativeMenu Menu { get; } = new();

    private string _shown = "\0";  // starts unequal to anything, so the first sync fills

    /// <summary>Rebuild the submenu only when the stored list of paths changed.</summary>
    public void SyncIfChanged() {
        List<string> paths = _store.Load();
        // The list joined by newlines serves as the change key, so an unchanged list skips the
        // rebuild.
        string key = string.Join("\n", paths);
        if (key == _shown) return;
        _shown = key;
        Menu.Items.Clear();
        foreach (string path in paths) {
            // The click handler opens the captured path.
            string captured = path;
            // The trailing slash is trimmed so a folder path yields its own name rather than an
            // empty one.
            string name = path.TrimEnd('/');
            name = System.IO.Path.GetFileName(name);  // the last folder or file
            // Underscores are doubled so the menu shows them literally instead of reading them as
            // access-key markers. An empty name falls back to the full path.
            var item = new NativeMenuItem((name is { Length: > 0 } ? name : path).Replace("_", "__"));
            item.Click += (_, _) => _open(captured);
            Menu.Items.Add(item);
        }

        if (paths.Count > 0) Menu.Items.Add(new NativeMenuItemSeparator());  // nothing to clear, no lone separator
        var clear = new NativeMenuItem("Clear Menu");
        // After clearing, the store is re-read and the menu is rebuilt through the same change
        // check.
        clear.Click += (_, _) => { _store.Clear(); SyncIfChanged(); };
        Menu.Items.Add(clear);
        clear.IsEnabled = paths.Count > 0;
    }
}
