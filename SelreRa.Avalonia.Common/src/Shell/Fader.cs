using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelreRa.Avalonia.Common.Interaction;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// A slider the way a fader is meant to feel.
/// Dead centre: wheel and drag values close to the detent (100) snap onto it.
/// The signal lights while the value sits on the detent and dims when the hand lets go.
/// And holding the modifier while dragging the thumb gears the drag down for fine adjustment.
/// </summary>
public static class Fader
{
    public const double DetentWindow = 5;
    public static readonly TimeSpan SignalHold = TimeSpan.FromMilliseconds(700);

    /// <summary>Narrowed while a drag is geared down, so a fine adjustment can pass close to the detent.</summary>
    public static double WindowFor(bool gearingDown) => gearingDown ? DetentWindow * 0.1 : DetentWindow;
    /// <summary>
    /// Weak keys let a slider be collected along with its redraw callback and drag state.
    /// </summary>
    private static readonly ConditionalWeakTable<Slider, Action> Redraw = new();

    public static double CapCentre(double value, double min, double max, double length, double capLength, bool vertical)
    {
        // A degenerate range puts the cap at the start end instead of dividing by zero; values
        // outside the range are held at the ends.
        var t = max > min ? Math.Clamp((value - min) / (max - min), 0, 1) : 0;
        // Vertical sliders have their minimum at the bottom, hence 1 - t. For t = 0.25, length 200
        // and cap 20: 10 + 0.25 × 180 = 55, or 145 when vertical.
        return capLength / 2 + (vertical ? 1 - t : t) * Math.Max(0, length - capLength);
    }

    public static readonly AttachedProperty<bool> GearDownProperty =
        AvaloniaProperty.RegisterAttached<Slider, bool>("GearDown", typeof(Fader));

    public static bool GetGearDown(Slider s) => s.GetValue(GearDownProperty);
    public static void SetGearDown(Slider s, bool v) => s.SetValue(GearDownProperty, v);

    /// <summary>True while a thumb drag on this slider is geared down.</summary>
    public static bool IsGearingDown(Slider s) => Drags.TryGetValue(s, out var d) && d.Active && d.Gear;

    // Keyed on the instance, compared for identity.
    private static readonly ConditionalWeakTable<Slider, Drag> Drags = new();

    static Fader()
    {
        // Turning GearDown on hooks the drag handlers onto the slider, once.
        GearDownProperty.Changed.AddClassHandler<Slider>((s, e) =>
        {
            // Only the first switch to true attaches handlers; setting it false later, or true
            // again, adds nothing, so handlers never pile up.
            if (e.NewValue is not true || Drags.TryGetValue(s, out _)) return;
            Drags.Add(s, new Drag());
            // Tunnelling, and handledEventsToo: Slider's built-in thumb drag handles the pointer
            // events, so they would otherwise never reach us.
            s.AddHandler(InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel, true);
            s.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, true);
            s.AddHandler(InputElement.PointerReleasedEvent, (_, _) => End(s), RoutingStrategies.Tunnel, true);
            // Capture loss also ends the drag, so a drag cut short without a release does not keep
            // reacting to later moves.
            s.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => End(s), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        });
    }

    // Pure for tests. Absolute from where the drag started, so it can't drift.
    public static double DragValue(double refValue, double deltaPoints, double travel,
        double min, double max, bool gearDown, bool vertical, bool reversed)
    {
        // With no measurable travel or an empty range there is no scale to work with, so the start
        // value is only clamped.
        if (travel <= 0 || max <= min) return Math.Clamp(refValue, min, max);
        // Value per screen point. A range of 0 to 200 over 400 points of travel gives 0.5 per
        // point, or 0.05 per point while geared down.
        var perPointe = (max - min) / travel * (gearDown ? 0.1 : 1.0);
        // A vertical slider's value runs up while screen y runs down, so the delta is flipped for it;
        // IsDirectionReversed flips it once more.
        if (vertical) deltaPoints = -deltaPoints;
        if (reversed) deltaPoints = -deltaPoints;
        return Math.Clamp(refValue + deltaPoints * perPointe, min, max);
    }

    private sealed class Drag
    {
        public bool Active;
        public bool Gear;
        public double RefPos, RefValue;
    }

    private static double Axis(Slider s, PointerEventArgs e) =>
        s.Orientation == Orientation.Vertical ? e.GetPosition(s).Y : e.GetPosition(s).X;

    private static double Travel(Slider s)
    {
        var track = s.GetVisualDescendants().OfType<Track>().FirstOrDefault();
        var thumb = track?.Thumb;
        // Before the template is applied there is no Track or Thumb; a travel of 0 then makes
        // DragValue leave the value where the drag started.
        if (track is null || thumb is null) return 0;
        return s.Orientation == Orientation.Vertical
            ? track.Bounds.Height - thumb.Bounds.Height
            : track.Bounds.Width - thumb.Bounds.Width;
    }

    private static void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Slider s || !Drags.TryGetValue(s, out var d)) return;
        // Only a left-button press that lands on the thumb or inside it starts a geared drag;
        // presses on the track are left to the slider.
        d.Active = e.GetCurrentPoint(s).Properties.IsLeftButtonPressed
            && e.Source is Visual v && v.GetSelfAndVisualAncestors().OfType<Thumb>().Any();
        if (!d.Active) return;
        d.Gear = DragAdjust.IsGearDown(e.KeyModifiers);
        d.RefPos = Axis(s, e);
        d.RefValue = s.Value;
    }

    private static void OnMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Slider s || !Drags.TryGetValue(s, out var d) || !d.Active) return;

        var gear = DragAdjust.IsGearDown(e.KeyModifiers);
        var pos = Axis(s, e);
        // Rebase when the modifier changes, so letting go doesn't jump.
        if (gear != d.Gear) { d.Gear = gear; d.RefPos = pos; d.RefValue = s.Value; }

        // The delta is measured from the reference point, not the previous move, so rounding in
        // one step never accumulates into the next.
        var v = DragValue(d.RefValue, pos - d.RefPos, Travel(s), s.Minimum, s.Maximum,
            gear, s.Orientation == Orientation.Vertical, s.IsDirectionReversed);

        // Honour snap-to-tick, so a geared drag still lands on a tick.
        if (s.IsSnapToTickEnabled && s.TickFrequency > 0)
            v = Math.Clamp(Math.Round((v - s.Minimum) / s.TickFrequency) * s.TickFrequency + s.Minimum, s.Minimum, s.Maximum);

        s.Value = v;
        // Marking the move handled keeps the slider's own thumb drag from overwriting the value
        // set here.
        e.Handled = true;
    }

    private static void End(Slider s)
    {
        if (Drags.TryGetValue(s, out var d)) d.Active = false;
    }

    /// <summary>True while the handle is sitting dead centre.</summary>
    public static bool IsSignalling(Slider s) => s.Classes.Contains("detent");

    /// <summary>The page sets this: which control's whisker to repaint (the signal changes nothing else).</summary>
    public static void OnSignal(Slider s, Action redraw) => Redraw.AddOrUpdate(s, redraw);

    /// <summary>Snap an EVENT value (wheel/drag, never a key) to centre.
    /// True when it snapped, so the caller doesn't also apply what it computed.</summary>
    public static bool Snap(Slider s, double value, double detent = 100)
    {
        // A value already exactly on the detent is not snapped again, so it falls through to
        // lighting the signal; anything else within the window is pulled to the detent and
        // reported as snapped. With the default window of 5 and a detent of 100, a wheel value of
        // 96 snaps to 100, 94 does not; while geared down the window is 0.5.
        if (value != detent && Math.Abs(value - detent) <= WindowFor(IsGearingDown(s)))
        {
            s.Value = detent;
            return true;
        }
        // Leaving the detent dims at once; landing on it lights only when not already lit, so
        // repeated events do not start extra timers.
        if (value != detent) SetSignal(s, false);
        else if (!IsSignalling(s)) Light(s);
        return false;
    }

    /// <summary>Light the signal, then settle it once SignalHold has passed.</summary>
    private static void Light(Slider s)
    {
        SetSignal(s, true);
        // One-shot timer; Settle decides whether to dim or check again.
        DispatcherTimer.RunOnce(() => Settle(s), SignalHold);
    }

    /// <summary>Dim at once if the hand really is gone, otherwise wait a little and look again.</summary>
    private static void Settle(Slider s)
    {
        // The signal may already have been dimmed by moving off the detent, in which case there is
        // nothing to settle.
        if (!IsSignalling(s)) return;
        // A pressed thumb means the hand is still on this control.
        if (s.GetVisualDescendants().OfType<Thumb>().Any(t => t.Classes.Contains(":pressed")))
            DispatcherTimer.RunOnce(() => Settle(s), TimeSpan.FromMilliseconds(200));
        else SetSignal(s, false);
    }

    private static void SetSignal(Slider s, bool on)
    {
        // Unchanged state returns early, so the redraw callback runs only on a real change.
        if (IsSignalling(s) == on) return;
        s.Classes.Set("detent", on);
        // Sliders the page never registered with OnSignal just change class, with no repaint.
        if (Redraw.TryGetValue(s, out var r)) r();
    }
}

public sealed record FindingGroupHead(string Group, int Count, string Worst, string WorstTokenKey, bool Folded)
{
    /// <summary>"1 finding", otherwise "n findings".</summary>
    public string CountText => Count + (Count == 1 ? " finding" : " findings");

    /// <summary>Points right while folded, down while open.</summary>
    public string Chevron => Folded ? "▸" : "▾";

    /// <summary>Says what the click does.</summary>
    public string Tip => Group + ": " + CountText + ", the worst " + Worst.ToLowerInvariant() + ". "
        + (Folded ? "Click to show them." : "Click to fold them away; the counts do not change.");
}

public sealed class FindingGroupHeader : Grid
{
    public FindingGroupHeader(FindingGroupHead h)
    {
        // Column 0 is the leading chevron; the title/count/badge follow it.
        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto");
        // Space above the group, as a margin rather than a divider line.
        Margin = new Thickness(0, Tok.Double("Raldenix.Space.Related", 8), 0, 0);
        ToolTip.SetTip(this, h.Tip);
        var chev = new TextBlock { Text = h.Chevron, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0) };
        if (Tok.Brush("Raldenix.TextDimBrush") is { } d) chev.Foreground = d;
        var title = new TextBlock { Text = h.Group, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("eyebrow");
        var count = new TextBlock { Text = h.CountText, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0) };
        count.Classes.Add("hint");
        // The worst severity in the group, shown as a tag on its severity token.
        var tag = new TextBlock { Text = h.Worst, FontWeight = FontWeight.SemiBold,
            FontSize = Tok.Size("Raldenix.FontSizeSmall") };
        if (Tok.Brush("Raldenix.OnSeverityTextBrush") is { } on) tag.Foreground = on;
        var tagBg = new Border { Child = tag, VerticalAlignment = VerticalAlignment.Center };
        tagBg.Classes.Add("statustag");
        if (Tok.Brush(h.WorstTokenKey) is { } b) tagBg.Background = b;
        ToolTip.SetTip(tagBg, "The most serious finding in this group.");

        Grid.SetColumn(chev, 0);
        Grid.SetColumn(title, 1); Grid.SetColumn(count, 2); Grid.SetColumn(tagBg, 3);
        Children.Add(chev); Children.Add(title); Children.Add(count); Children.Add(tagBg);
    }
}

/// <summary>Builds the group header cell around the page's own finding-row template.</summary>
public static class FindingListTemplate
{
    public static IDataTemplate Create(IDataTemplate rowTemplate) =>
        new FuncDataTemplate<object?>((item, _) => item switch
        {
            FindingGroupHead h => new FindingGroupHeader(h),
            _ => rowTemplate.Build(item) ?? new TextBlock(),
        });
}
