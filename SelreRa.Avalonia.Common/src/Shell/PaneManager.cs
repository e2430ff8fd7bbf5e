using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Avalonia.Common.Shell
{
    /// <summary>
    /// A floatable side panel's options. <paramref name="LegacyFloatingKey"/> is the pre-placement
    /// <c>…Floating</c> preference key, read to migrate an old flag on first launch so the pane comes back the
    /// way it was left.
    /// </summary>
    public sealed record PaneOptions(
        double FloatWidth = 640, double FloatHeight = 520,
        double MinWidth = 320, double MinHeight = 240,
        bool ReopenAtLaunch = false, bool CloseDocks = false,
        string LegacyFloatingKey = null);

    /// <summary>
    /// Places panes between dock and float: drag the frame header to place, close the floating window to dock
    /// or hide, and only a floating pane pays for a window. Layout memory is per-app
    /// (<paramref name="appKey"/>) so one shell's preferences can't leak into another's.
    ///
    /// <para><c>In-place</c> — the pane stays where the XAML declared it. <see cref="RegisterInPlace"/>
    /// reparents nothing at registration; a move borrows the live control into its floating window and back to
    /// its OWN original slot on a dock.</para>
    ///
    /// <para><c>Frame</c> — a shell-built pane gets one generic <see cref="PaneFrame"/> registered with a
    /// <see cref="PaneDockArea"/>; a move reparents that one frame between the area and a <see cref="PaneWindow"/>,
    /// never the content's view. <paramref name="fallback"/> is each pane's own default placement when no
    /// preference has been stored yet.</para>
    /// </summary>
    public sealed class PaneManager
    {
        private readonly string _app;
        private readonly Window _owner;
        private readonly PaneDockArea _area;
        private readonly Dictionary<string, Entry> _panes = new();
        private readonly Dictionary<string, PanePlacement> _pendingRestore = new();
        private bool _ownerClosed;
        public event Action<string, PanePlacement> Changed;
        /// <summary>Fires before a pane's placement changes — the moment a consumer may need to release
        /// references to the control being moved. A frame pane that is not shown fires nothing.</summary>
        public event Action<string, PanePlacement> Moving;

        public PaneManager(string appKey, Window owner, PaneDockArea area = null)
        {
            _app = appKey; _owner = owner; _area = area;
            owner.Closed += (_, _) => _ownerClosed = true;
        }

        /// <summary>
        /// For example app "ed", pane "log", part "last" gives "pane.ed.log.last", keeping each
        /// app's preferences separate.
        /// </summary>
        private string Key(string id, string part) => $"pane.{_app}.{id}.{part}";

        /// <summary>Frame-style registration: the manager builds and owns the header, and on a move reparents the
        /// pane's own frame between <paramref name="slot"/> (or the registry's area) and a floating window.</summary>
        public void Register(string id, string title, Control content, double floatWidth = 640, double floatHeight = 520, PanePlacement fallback = PanePlacement.Hidden, PaneDockArea slot = null, bool bare = false)
        {
            var e = new Entry
            {
                Slot = slot, Title = title, W = floatWidth, H = floatHeight,
                Frame = new PaneFrame(id, title, content, bare)
            };
            e.Frame.PlaceRequested += f => Set(id, e.Placement == PanePlacement.Docked ? PanePlacement.Floating : PanePlacement.Docked);
            e.Frame.CloseRequested += f => Set(id, PanePlacement.Hidden);
            _panes[id] = e;

            var stored = UserPrefs.Get(Key(id, "placement"), fallback.ToString());
            // Starts hidden so the first Restore always performs a real move from nothing to the
            // stored placement.
            e.Placement = PanePlacement.Hidden;
            // LastVisible is never Hidden, so Toggle from hidden always has a visible spot to
            // return to; unreadable or Hidden values fall back to Docked.
            e.LastVisible = Enum.TryParse<PanePlacement>(UserPrefs.Get(Key(id, "last"), PanePlacement.Docked.ToString()), out var last) && last != PanePlacement.Hidden ? last : PanePlacement.Docked;
            // An unparseable stored placement falls back to the caller's default.
            _pendingRestore[id] = Enum.TryParse<PanePlacement>(stored, out var p) ? p : fallback;
        }

        /// <summary>In-place registration: the pane stays where the project XAML declared it, the manager only
        /// borrows it into a floating window and back to the same slot.</summary>
        public void RegisterInPlace(string id, string title, Control content, PaneOptions options)
        {
            var e = new Entry { Title = title, Content = content, Opt = options, W = options.FloatWidth, H = options.FloatHeight };
            _panes[id] = e;
            // The starting placement follows the declared control's current visibility, so nothing
            // moves until Restore or a Set.
            e.Placement = content.IsVisible ? PanePlacement.Docked : PanePlacement.Hidden;

            // A stored "last" wins; the legacy floating flag only applies when no stored value
            // exists.
            if (Enum.TryParse<PanePlacement>(UserPrefs.Get(Key(id, "last"), ""), out var last) && last != PanePlacement.Hidden) e.LastVisible = last;
            else if (options.LegacyFloatingKey is { } legacy && UserPrefs.Get(legacy, false)) e.LastVisible = PanePlacement.Floating;

            // Only panes with ReopenAtLaunch are restored at launch; others stay as the XAML
            // declared them.
            if (options.ReopenAtLaunch)
                _pendingRestore[id] = Enum.TryParse<PanePlacement>(UserPrefs.Get(Key(id, "placement"), ""), out var p)
                    ? p
                    : options.LegacyFloatingKey is { } legacy && UserPrefs.Get(legacy, false)
                    ? PanePlacement.Floating
                    : e.Placement;
        }

        /// <summary>Applies every registered pane's remembered placement in one pass without rewriting the
        /// preferences. Call once after registration.</summary>
        public void Restore()
        {
            // ToList copies the pending entries before Set runs over them; passing false restores
            // without writing preferences back.
            foreach (var (id, placement) in _pendingRestore.ToList()) Set(id, placement, false);
            _pendingRestore.Clear();
        }

        public PanePlacement PlacementOf(string id) => _panes.TryGetValue(id, out var e) ? e.Placement : PanePlacement.Hidden;
        public bool IsFloating(string id) => PlacementOf(id) == PanePlacement.Floating;
        public bool IsShown(string id) => PlacementOf(id) != PanePlacement.Hidden;
        public PanePlacement LastVisibleOf(string id) => _panes.TryGetValue(id, out var e) ? e.LastVisible : PanePlacement.Docked;

        /// <summary>Toggle visibility: hidden ⇒ back where it was left (a pane defaults to docked); shown ⇒ hides, remembering the spot.</summary>
        public void Toggle(string id)
        {
            if (!_panes.TryGetValue(id, out var e)) return;
            Set(id, e.Placement == PanePlacement.Hidden ? e.LastVisible : PanePlacement.Hidden);
        }

        /// <summary>The header button: float an open pane, dock a floating one.</summary>
        public void FloatOrDock(string id)
        {
            if (!_panes.TryGetValue(id, out var e)) return;
            Set(id, e.Placement == PanePlacement.Floating ? PanePlacement.Docked : PanePlacement.Floating);
        }

        public void Set(string id, PanePlacement to, bool remember = true)
        {
            if (!_panes.TryGetValue(id, out var e)) return;
            if (e.InPlace) { SetInPlace(id, e, to, remember); return; }
            var frame = e.Frame;
            // Floating with no window still proceeds, so a restore or repeated float to Floating
            // can reopen a window that was closed without updating the placement.
            if (e.Placement == to && !(to == PanePlacement.Floating && e.Window == null)) return;

            // A frame counts as shown if it has a parent or a window; a hidden frame has neither,
            // so Moving is skipped for it.
            bool wasShown = frame.Parent != null || e.Window != null;
            if (wasShown) Moving?.Invoke(id, to);
            _area?.Remove(frame);
            e.Slot?.Remove(frame);
            CloseWindow(e);

            e.Placement = to;
            frame.SetPlacementLabel(to);
            Remember(id, e, to, remember);
            // Each move bumps the counter; deferred work captures it and drops out if a later move
            // has happened, so only the newest request lands.
            int move = ++e.Move;

            // A pane that was shown has just been torn down, so its re-add waits one dispatcher turn. When
            // nothing was torn down the pane is added now, attached before Changed fires.
            void ReAdd()
            {
                // A later Set can run before this posted re-add; both the move counter and the
                // placement must still match or the stale add would reattach a pane that has since
                // moved.
                if (move != e.Move || e.Placement != to) return;
                if (to == PanePlacement.Docked) (e.Slot ?? _area)?.Add(frame);
                else if (to == PanePlacement.Floating) OpenWindow(id, e, frame);
                Changed?.Invoke(id, to);
            }

            // A frame just removed from its area or window is re-added a turn later, after the
            // teardown; a pane that was not shown, or is going hidden, runs ReAdd at once.
            if (wasShown && to != PanePlacement.Hidden) Dispatcher.UIThread.Post(ReAdd, DispatcherPriority.Background);
            else ReAdd();
        }

        private void Remember(string id, Entry e, PanePlacement to, bool remember)
        {
            if (to != PanePlacement.Hidden) e.LastVisible = to;
            if (!remember) return;
            // In-place panes without ReopenAtLaunch never store a placement, matching Restore
            // ignoring them; "last" is still stored so Toggle returns to the right spot.
            if (!e.InPlace || e.Opt.ReopenAtLaunch) UserPrefs.Set(Key(id, "placement"), to.ToString());
            UserPrefs.Set(Key(id, "last"), e.LastVisible.ToString());
        }

        /// <summary>Closes the pane's floating window without UserPrefs side effects, detaching its content and
        /// keeping the window's size for the next float.</summary>
        private void CloseWindow(Entry e)
        {
            if (e.Window is not { } win) return;
            win.Programmatic = true;
            // Content is detached before Close so the control can be reparented into its dock
            // slot.
            win.Content = null;
            // Sizes of 100 or less are ignored so a window that was never laid out cannot
            // overwrite the remembered float size.
            e.W = win.Bounds.Width > 100 ? win.Bounds.Width : e.W;
            e.H = win.Bounds.Height > 100 ? win.Bounds.Height : e.H;
            win.Close();
            e.Window = null;
        }

        private void OpenWindow(string id, Entry e, Control content)
        {
            var win = new PaneWindow(e.Title, content, e.W, e.H);
            if (e.Opt is { } o) { win.MinWidth = o.MinWidth; win.MinHeight = o.MinHeight; }
            win.Closed += (_, _) =>
            {
                // Programmatic closes come from CloseWindow or CloseAll, which already handle
                // state; a window replaced by a newer one must also not act on the pane.
                if (win.Programmatic || e.Window != win) return;
                // Closed by its own title bar: a frame pane docks; an in-place pane docks only if its option says so, else hides.
                e.W = win.Bounds.Width > 100 ? win.Bounds.Width : e.W;
                e.H = win.Bounds.Height > 100 ? win.Bounds.Height : e.H;
                win.Content = null;
                e.Window = null;
                // Posted so the Set runs outside the Closed handler; skipped once the owner has
                // closed so shutdown does not rewrite placement preferences.
                Dispatcher.UIThread.Post(() => { if (!_ownerClosed) Set(id, e.InPlace && e.Opt.CloseDocks ? PanePlacement.Docked : PanePlacement.Hidden); });
            };
            e.Window = win;
            win.ShowFor(_owner);
        }

        /// <summary>One borrow discipline for every in-place mover: the control reparents only between its OWN
        /// container and a floating window, and the floating host is built on the NEXT dispatcher turn.</summary>
        private void SetInPlace(string id, Entry e, PanePlacement to, bool remember)
        {
            var content = e.Content;
            if (e.Placement == to && !(to == PanePlacement.Floating && e.Window == null)) return;
            Moving?.Invoke(id, to);

            var from = e.Placement;
            e.Placement = to;
            Remember(id, e, to, remember);
            int move = ++e.Move;

            // Between docked and hidden, with no window and the control still in its container,
            // only IsVisible changes; no reparenting or dispatcher turn is needed.
            if (from != PanePlacement.Floating && to != PanePlacement.Floating && e.Window == null && content.Parent != null)
            { content.IsVisible = to == PanePlacement.Docked; Changed?.Invoke(id, to); return; }

            if (to == PanePlacement.Floating)
            {
                // The control is still in its own container: detach it, then add it to the host on the next turn.
                if (content.Parent is Panel p) { e.Parent = p; e.Index = p.Children.IndexOf(content); e.InGrid = p is Grid; if (e.InGrid) { e.Row = Grid.GetRow(content); e.Col = Grid.GetColumn(content); e.RowSpan = Grid.GetRowSpan(content); e.ColSpan = Grid.GetColumnSpan(content); } p.Children.Remove(content); }
                content.IsVisible = true;
                Dispatcher.UIThread.Post(() =>
                {
                    // Skips if a newer move has happened or the control has been parented
                    // elsewhere meanwhile, since one control cannot have two parents.
                    if (move != e.Move || e.Placement != PanePlacement.Floating || content.Parent != null) return;
                    double gap = Tok.Double("Raldenix.Space.Related", 8);
                    var hostGrid = new Grid() { ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }, Children = { content } };
                    var hostBox = new DockPanel { Margin = new Thickness(gap), Children = { hostGrid } };
                    OpenWindow(id, e, hostBox);
                    Changed?.Invoke(id, PanePlacement.Floating);
                }, DispatcherPriority.Background);
                return;
            }

            // Borrowed into a float: take it back out of the host.
            if (e.Window is { } win && win.Content is DockPanel box && box.Children.OfType<Grid>().FirstOrDefault() is { } host) host.Children.Clear();
            else if (content.Parent is Panel stray && stray != e.Parent) stray.Children.Remove(content);
            CloseWindow(e);

            Dispatcher.UIThread.Post(() =>
            {
                if (move != e.Move) return;
                // Checked again on the next turn in case the control was left under some other
                // panel in the meantime.
                if (content.Parent is Panel stray && stray != e.Parent) stray.Children.Remove(content);
                if (content.Parent == null && e.Parent is { } p)
                {
                    // Clamped because the container's children may have changed while the pane
                    // floated; for example index 5 in a panel now holding 3 children inserts at 3.
                    p.Children.Insert(Math.Clamp(e.Index, 0, p.Children.Count), content);
                    if (e.InGrid) { Grid.SetRow(content, e.Row); Grid.SetColumn(content, e.Col); Grid.SetRowSpan(content, e.RowSpan); Grid.SetColumnSpan(content, e.ColSpan); }
                }
                // The control goes back into its slot even when hiding; visibility alone then
                // decides whether it shows.
                content.IsVisible = e.Placement == PanePlacement.Docked;
                Changed?.Invoke(id, e.Placement);
            }, DispatcherPriority.Background);
        }

        /// <summary>Closes every floating window and cancels pending moves without remembering the change (process shutdown).</summary>
        public void CloseAll()
        {
            foreach (var e in _panes.Values)
            {
                // Bumping the counter makes every posted move stop, so nothing re-adds or reopens
                // after shutdown.
                e.Move++;
                if (e.Window is { } win) { win.Programmatic = true; win.Content = null; win.Close(); e.Window = null; }
            }
        }

        /// <summary>One registered toggle. A <see cref="Frame"/> pane (shell-built header) moves its own frame
        /// between <see cref="Slot"/> (or the registry's area when null) and a floating window; a <see cref="Content"/>
        /// pane (<see cref="RegisterInPlace"/>) borrows its declared control into its own floating window — no
        /// generic frame, no header.</summary>
        private sealed class Entry
        {
            public PaneDockArea Slot;          // docked home; null ⇒ the owning registry's area — frame-style only
            public PaneFrame Frame;
            public string Title = "";
            public PanePlacement Placement, LastVisible = PanePlacement.Docked;
            public PaneWindow Window;
            public double W = 640, H = 520;
            public int Move;
            // In-place panes: the declared control and where to put it back.
            public Control Content;
            public PaneOptions Opt;
            public Panel Parent;
            public int Index;
            public bool InGrid;
            public int Row, Col, RowSpan = 1, ColSpan = 1;
            public bool InPlace => Content != null;
        }
    }
}
