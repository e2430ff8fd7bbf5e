using System;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The strip between two Grid panes that you grab to resize them. Used by the left column,
/// the right column, every window, and the plate cfg boxes alike, so resizing is one gesture
/// everywhere (a drag, or the arrow keys from the keyboard) rather than a different one per pane.
///
/// It resizes the pair of ROWS OR COLUMNS either side of it inside its own Grid. When one of those
/// panels has nothing that can usefully fill it (a workspace pick that is not relevant), pass that
/// panel as <see cref="Follow"/> and the strip hides with it, so the survivors really fill the space
/// instead of the hidden panel keeping its share.
///
/// Whatever the user drags is remembered per key, so it survives a workspace switch or a restart.
/// Double-click puts the strip back where it started (and forgets the remembered size).</summary>
public sealed class PanelSplitter : Thumb
{
	/// <summary>Which difference this strip controls. <see cref="Key"/> names it, and two strips with
	/// the same key would fight, so give every strip its own.</summary>
	public string Key { get; set; } = "";

	/// <summary>True = the strip sits between two COLUMNS (a vertical bar, resizes widths); false =
	/// between two ROWS (a horizontal bar, resizes heights).</summary>
	public bool Vertical { get; set; } = true;

	/// <summary>The definitions the two panes live in. Usually the same Grid as the strip; the plate's
	/// cfg boxes are the exception, their two boxes are themselves small Grids.</summary>
	public int BeforeIndex { get; set; }
	public int AfterIndex { get; set; }

	/// <summary>The pane shown or hidden as a whole. When it goes, its share follows it and comes back
	/// when the panel does, so resizing stays disabled while the user cannot see what they are resizing.</summary>
	private Control? _follow;
	public Control? Follow
	{
		get => _follow;
		set
		{
			_follow = value;
			if (value is not null)
				value.PropertyChanged += (_, e) =>
				{
					if (e.Property == Visual.IsVisibleProperty) ApplyFollow();
				};
		}
	}

	/// <summary>What the two definitions were when the layout first appeared. Restored on a reset and
	/// on restart, so passing through empty space does not leave a bar moved.</summary>
	private GridLength _initBefore, _initAfter;
	private bool _captured;

	/// <summary>True while the followed pane is away: the strip is hidden and the pane's share is held.</summary>
	private bool _collapsed;
	private GridLength _keptAfter;
	private double _keptMin;

	public PanelSplitter()
	{
		Focusable = true;
		// Transparent rather than null: a null background leaves only the visible centre line
		// pickable, so the strip would be hit only where the line is drawn. The whole strip must
		// accept the pointer or it is no handle at all.
		Background = Brushes.Transparent;
		Cursor = new Cursor(StandardCursorType.SizeAll);
		ToolTip.SetTip(this, "Drag to resize. Double-click to return to the default size. Arrow keys nudge it.");
		AutomationProperties.SetName(this, "Resize handle");

		DragStarted += OnStart;
		DragDelta += OnDelta;
		DragCompleted += OnDone;
		DoubleTapped += (_, _) => Reset();
		PointerEntered += (_, _) => { _hover = true; InvalidateVisual(); };
		PointerExited += (_, _) => { _hover = false; InvalidateVisual(); };
		// Restore as soon as it joins a tree, not on a Loaded that another control's handler can
		// gobble. A freshly built plate lands in the window's Content only after its own layout
		// pass, and a Content swap settles inside that same loop, so a Loaded may never arrive
		// and the box would come up at its designed size.
		AttachedToVisualTree += (_, _) => { Capture(); Restore(); ApplyFollow(); };
	}

	private bool _hover;
	private bool _drag;

	protected override void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);
		// The cursor direction is set here rather than in the constructor because Vertical is
		// normally assigned after construction.
		Cursor = new Cursor(Vertical ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth);

		// The margin shift is relative to the current margin, so this runs once per strip; a
		// second Loaded would move it another 2 px each way.
		if (_grabbed) return;
		// The strip belongs BETWEEN two columns. Put it wholly inside the left one and the seam is a
		// strip of that column's own colour with the boundary running up its middle, which is what
		// drawing it there was. Give it real width and nudge it onto the seam instead.
		_grabbed = true;
		var m = Margin;
		if (Vertical)
		{
			Width = 12;
			// Width 12 with 2 px taken off each side's margin lets the strip reach 2 px past its
			// cell, straddling the seam.
			Margin = new Thickness(m.Left - 2, m.Top, m.Right - 2, m.Bottom);
		}
		else
		{
			Height = 12;
			Margin = new Thickness(m.Left, m.Top - 2, m.Right, m.Bottom - 2);
		}
		ZIndex = 10; // over both panes even when this one is collapsed and they butt up against it
	}

	private bool _grabbed;

	/// <summary>Point the strip at two other definitions, in the same grid, and give back whatever it
	/// had: used when the panes it sits between come and go, so one strip is reused for each gap
	/// instead of every gap living for the whole program.</summary>
	public void Rebind(int before, string key)
	{
		// The after index moves with the before one, so the pair keeps its spacing on the new gap.
		AfterIndex += before - BeforeIndex;
		BeforeIndex = before;
		Key = key;
		// Clearing the flag makes Capture record the new pair's starting lengths instead of
		// keeping the previous gap's.
		_captured = false;
		Capture();
		Restore();
	}

	private Grid? G => Parent as Grid;

	/// <summary>
	/// With no Grid parent the count is 0, so Valid is false and every resize path returns early.
	/// </summary>
	private int Count => G is null ? 0 : (Vertical ? G.ColumnDefinitions.Count : G.RowDefinitions.Count);

	private GridLength Len(int i) => Vertical ? G!.ColumnDefinitions[i].Width : G!.RowDefinitions[i].Height;
	private void SetLen(int i, GridLength l) { if (Vertical) G!.ColumnDefinitions[i].Width = l; else G!.RowDefinitions[i].Height = l; }
	private double Min(int i) => Vertical ? G!.ColumnDefinitions[i].MinWidth : G!.RowDefinitions[i].MinHeight;
	private double Actual(int i) => Vertical ? G!.ColumnDefinitions[i].ActualWidth : G!.RowDefinitions[i].ActualHeight;

	private bool Valid => G is not null && BeforeIndex >= 0 && AfterIndex >= 0 && BeforeIndex < Count && AfterIndex < Count;

	private void Capture()
	{
		if (_captured || !Valid) return;
		_initBefore = Len(BeforeIndex);
		_initAfter = Len(AfterIndex);
		_captured = true;
	}

	// A GridLength parses from "180" (fixed pixels) and "3*" (a star, its share of what is left),
	// which is the same two forms the designer writes, so a saved value drops straight in.
	private static string Fmt(GridLength l) =>
		l.IsStar ? l.Value.ToString("R", CultureInfo.InvariantCulture) + "*" : l.Value.ToString("R", CultureInfo.InvariantCulture);

	private static bool TryParse(string s, out GridLength l)
	{
		l = default;
		bool star = s.EndsWith("*", StringComparison.Ordinal);
		// Only positive, finite numbers are accepted, so a zero, negative or unparsable saved part
		// leaves the designed size in place.
		if (!double.TryParse(star ? s[..^1] : s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v <= 0 || double.IsInfinity(v))
			return false;
		l = new GridLength(v, star ? GridUnitType.Star : GridUnitType.Pixel);
		return true;
	}

	private void Restore()
	{
		// While collapsed, the after definition is 0 and its real length sits in _keptAfter;
		// restoring now would overwrite that zero and reopen the hidden pane.
		if (!Valid || Key.Length == 0 || _collapsed) return;
		// The stored form is "before|after", for example "180|2.5*". An empty or one-part value
		// splits into fewer than two parts and restores nothing.
		var parts = UserPrefs.Get("split." + Key, "").Split('|');
		if (parts.Length == 2 && TryParse(parts[0], out var a) && TryParse(parts[1], out var b))
		{
			SetLen(BeforeIndex, a);
			SetLen(AfterIndex, b);
		}
	}

	private void Save()
	{
		// Saving while collapsed would record the zero share as the user's size.
		if (Key.Length == 0 || !Valid || _collapsed) return;
		UserPrefs.Set("split." + Key, Fmt(Len(BeforeIndex)) + "|" + Fmt(Len(AfterIndex)));
	}

	private void Reset()
	{
		// Without a capture there is no starting size to go back to.
		if (!Valid || !_captured) return;
		SetLen(BeforeIndex, _initBefore);
		SetLen(AfterIndex, _initAfter);
		// An empty value fails the parse in Restore, so the next start also comes up at the
		// captured sizes.
		if (Key.Length > 0) UserPrefs.Set("split." + Key, ""); // forget the remembered size too
	}

	private void OnStart(object? s, VectorEventArgs e)
	{
		_drag = true;
		InvalidateVisual();
		// Taking focus is what makes the arrow keys work on the same strip the pointer just used.
		Focus();
	}

	private void OnDone(object? s, VectorEventArgs e)
	{
		_drag = false;
		InvalidateVisual();
		Save();
	}

	private void OnDelta(object? s, VectorEventArgs e) =>
		Move(Vertical ? e.Vector.X : e.Vector.Y, incremental: true);

	/// <summary>Give a number of pixels to the first definition and take them from the second, keeping
	/// both inside their own minimums. When lengths are designed as stars ("2*", the usual case) the
	/// same movement is handed over as whole stars so the two panes keep sharing out the column, which
	/// matters once the window is resized: a pixel assignment would otherwise be turned back into a
	/// pixel ratio by <see cref="ColumnDefinitions"/>'s leftover handling.</summary>
	private void Move(double delta, bool incremental)
	{
		if (!Valid || G is null || delta == 0) return;
		Capture();
		// Rendered sizes are used, not the GridLength values, so star and pixel definitions are
		// compared in the same unit (pixels).
		double a = Actual(BeforeIndex), b = Actual(AfterIndex);
		double total = a + b;

		double beforeMin = Min(BeforeIndex), afterMin = Min(AfterIndex);
		// The new size is clamped so neither pane drops under its minimum. With a total of 300,
		// beforeMin 50 and afterMin 80, newBefore always lands in 50..220 whatever the delta.
		double newBefore = Math.Max(beforeMin, Math.Min(total - afterMin, a + delta));
		double newAfter = total - newBefore;
		// Moves under a hundredth of a pixel, including those fully eaten by the clamp, write
		// nothing and save nothing.
		if (Math.Abs(newBefore - a) < 0.01) return;

		var lb = Len(BeforeIndex);
		var la = Len(AfterIndex);
		// When only one side is a star, only the pixel side is set; the star side takes whatever
		// is left.
		if (lb.IsStar && la.IsStar)
		{
			double stars = lb.Value + la.Value;
			// The star total is kept and split in proportion to the new pixels. For example, 2*
			// and 1* showing 200 and 100 px, dragged +30, become 2.3* and 0.7*, still summing to
			// 3*.
			SetLen(BeforeIndex, new GridLength(stars * newBefore / total, GridUnitType.Star));
			SetLen(AfterIndex, new GridLength(stars * newAfter / total, GridUnitType.Star));
		}
		else if (lb.IsStar)
			SetLen(AfterIndex, new GridLength(newAfter, GridUnitType.Pixel));
		else if (la.IsStar)
			SetLen(BeforeIndex, new GridLength(newBefore, GridUnitType.Pixel));
		else
		{
			SetLen(BeforeIndex, new GridLength(newBefore, GridUnitType.Pixel));
			SetLen(AfterIndex, new GridLength(newAfter, GridUnitType.Pixel));
		}
		// A drag saves once in OnDone rather than on every delta; a key press is a complete move,
		// so it saves at once.
		if (!incremental) Save();
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		// One arrow press moves 16 px, or 64 px with Shift held.
		double step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 64 : 16;
		double? d = Vertical
			? e.Key == global::Avalonia.Input.Key.Left ? -step : e.Key == global::Avalonia.Input.Key.Right ? step : null
			: e.Key == global::Avalonia.Input.Key.Up ? -step : e.Key == global::Avalonia.Input.Key.Down ? step : null;
		if (d is not null)
		{
			Move(d.Value, incremental: false);
			e.Handled = true;
		}
		else if (e.Key == global::Avalonia.Input.Key.Home)
		{
			Reset();
			e.Handled = true;
		}
		else base.OnKeyDown(e);
	}

	// Visibility and watched pane.

	private void ApplyFollow()
	{
		if (_follow is null || !Valid) return;
		bool show = _follow.IsVisible;
		IsVisible = show;
		// The _collapsed guard keeps a second hide from overwriting the kept length with the 0 set
		// below.
		if (!show && !_collapsed)
		{
			// Hide the share with the panel, but keep the right to come back to it: a star definition
			// and its minimum, so a panel that is shown again returns at the size it always had.
			Capture();
			_keptAfter = Len(AfterIndex);
			_keptMin = Min(AfterIndex);
			_collapsed = true;
			// The minimum is cleared first, or it would hold the definition open at that minimum
			// despite the zero length.
			if (Vertical) G!.ColumnDefinitions[AfterIndex].MinWidth = 0;
			else G!.RowDefinitions[AfterIndex].MinHeight = 0;
			SetLen(AfterIndex, new GridLength(0));
		}
		else if (show && _collapsed)
		{
			_collapsed = false;
			// The minimum goes back before the length, matching the order it was taken away.
			if (Vertical) G!.ColumnDefinitions[AfterIndex].MinWidth = _keptMin;
			else G!.RowDefinitions[AfterIndex].MinHeight = _keptMin;
			SetLen(AfterIndex, _keptAfter);
		}
	}

	// Drawing. A thin seam normally, widening and lighting up under the pointer so it is discoverable
	// without every window growing a visible handle.

	public override void Render(DrawingContext ctx)
	{
		// Paint our own bounds first. This strip is transparent outside the seam it draws in the
		// middle, and that transparent body still has to take the pointer. Remove this and only
		// the seam itself responds.
		double w = Bounds.Width, h = Bounds.Height;
		ctx.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
		var color = (_drag || _hover)
			? (this.TryFindResource("Raldenix.AccentBrush", ActualThemeVariant, out var accent) && accent is IBrush ab ? ab : Brushes.Transparent)
			: (this.TryFindResource("Raldenix.BorderBrush", ActualThemeVariant, out var line) && line is IBrush lb ? lb : Brushes.Transparent);
		// The line is centred in the strip; on a 12 px strip a 3 px highlight starts at (12 - 3) /
		// 2 = 4.5.
		double thick = (_drag || _hover) ? 3 : 1;
		if (Vertical)
			ctx.DrawRectangle(color, null, new Rect((w - thick) / 2, 0, thick, h));
		else
			ctx.DrawRectangle(color, null, new Rect(0, (h - thick) / 2, w, thick));

		// Say it is focused. Many of these strips sit between two areas of coloured ground, so the
		// system focus rectangle can disappear into a matching colour and the keyboard loses its
		// place; an explicit accent border is the same every time.
		if (IsFocused)
			ctx.DrawRectangle(null,
				new Pen(this.TryFindResource("Raldenix.AccentBrush", ActualThemeVariant, out var acc) && acc is IBrush ac ? ac : Brushes.Transparent, 1),
				new Rect(0.5, 0.5, Math.Max(0, w - 1), Math.Max(0, h - 1)));
	}
}
