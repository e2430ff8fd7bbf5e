using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SelreRa.Avalonia.Common.Player;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>
/// Timecode text box behaviours. Press and drag sideways to scrub the value; the
/// horizontal distance becomes a frame offset (coarse / gear modifiers pass through to
/// TimecodeDrag). Or click the box and type ("1030" / "+55", BMD-style): Enter
/// commits, Escape cancels, losing focus commits.
/// </summary>
public static class TimecodeDragAdjust
{
    /// <summary>
    /// Turning this on creates the per-box state and installs the handlers once. Turning it off
    /// later leaves them attached, since the handler only acts when the new value is true.
    /// </summary>
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Enabled", typeof(TimecodeDragAdjust));

    /// <summary>Frame rate used to read and format the timecode.</summary>
    public static readonly AttachedProperty<int> FpsProperty =
        AvaloniaProperty.RegisterAttached<TextBox, int>("Fps", typeof(TimecodeDragAdjust), 24);

    /// <summary>Clock ceiling in frames (0 = unbounded) — drags and entries clamp to it.</summary>
    public static readonly AttachedProperty<long> MaxFrameProperty =
        AvaloniaProperty.RegisterAttached<TextBox, long>("MaxFrame", typeof(TimecodeDragAdjust));

    /// <summary>Frame used when the box text doesn't read as an absolute timecode.</summary>
    public static readonly AttachedProperty<long> FallbackProperty =
        AvaloniaProperty.RegisterAttached<TextBox, long>("Fallback", typeof(TimecodeDragAdjust));

    /// <summary>
    /// Private state slot, set only while the behaviour is enabled. Handlers treat a null state as
    /// "not ours" and return.
    /// </summary>
    private static readonly AttachedProperty<State?> StateProperty =
        AvaloniaProperty.RegisterAttached<TextBox, State?>("TimecodeDragState", typeof(TimecodeDragAdjust));

    public static bool GetEnabled(TextBox c) => c.GetValue(EnabledProperty);
    public static void SetEnabled(TextBox c, bool v) => c.SetValue(EnabledProperty, v);
    public static int GetFps(TextBox c) => c.GetValue(FpsProperty);
    public static void SetFps(TextBox c, int v) => c.SetValue(FpsProperty, v);
    public static long GetMaxFrame(TextBox c) => c.GetValue(MaxFrameProperty);
    public static void SetMaxFrame(TextBox c, long v) => c.SetValue(MaxFrameProperty, v);
    public static long GetFallback(TextBox c) => c.GetValue(FallbackProperty);
    public static void SetFallback(TextBox c, long v) => c.SetValue(FallbackProperty, v);

    // Per-box pointer and entry state, created when the behaviour is enabled.
    private sealed class State
    {
        public bool Pressed, Dragging, WasFocused;
        public double StartX;
        public long StartFrame;
        public IPointer? Pointer;
        public bool Entering;
        public long BaseFrame;
        public TimecodeEntry Entry = new();
        public string Original = "";
    }

    /// <summary>
    /// Installs the hooks the first time Enabled becomes true on a box. The null-state check keeps
    /// a re-enable from adding a second set of handlers.
    /// </summary>
    static TimecodeDragAdjust()
    {
        EnabledProperty.Changed.AddClassHandler<TextBox>((c, e) =>
        {
            if (e.NewValue is true && c.GetValue(StateProperty) == null)
            {
                c.SetValue(StateProperty, new State());
                // Tunnel routing with handledEventsToo, so these run before the TextBox's own
                // pointer handling and still see events it marks handled.
                c.AddHandler(InputElement.PointerPressedEvent, OnPressed,
                    RoutingStrategies.Tunnel, handledEventsToo: true);
                c.AddHandler(InputElement.PointerMovedEvent, OnMoved,
                    RoutingStrategies.Tunnel, handledEventsToo: true);
                c.AddHandler(InputElement.PointerReleasedEvent, OnReleased,
                    RoutingStrategies.Tunnel, handledEventsToo: true);
                c.AddHandler(InputElement.PointerCaptureLostEvent,
                    (_, _) => End(c));
                c.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
                c.LostFocus += (_, _) => CommitEntry(c);
                // Select-all is posted rather than done now, so the TextBox's own focus and press
                // handling runs first and cannot clear the selection.
                c.GotFocus += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(c.SelectAll);
                c.Cursor = new Cursor(StandardCursorType.SizeWestEast);
            }
        });
    }

    /// <summary>
    /// Records where a left press starts. It only becomes a drag once OnMoved sees enough
    /// horizontal travel.
    /// </summary>
    private static void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not TextBox c || c.GetValue(StateProperty) is not { } s ||
            !c.IsEffectivelyEnabled) return;
        if (!e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) return; // RMB etc untouched
        s.Pressed = true;
        s.Dragging = false;
        s.WasFocused = c.IsFocused;
        s.StartX = e.GetPosition(c).X;
        // Committing before StartFrame is read means the drag starts from the committed value, not
        // from the pre-entry text.
        if (s.Entering) CommitEntry(c); // a press during an open entry commits it
        s.StartFrame = CurrentFrame(c);
        s.Pointer = e.Pointer;
    }

    private static void OnMoved(object? sender, PointerEventArgs e)
    {
        // Runs only between a press and its release or capture loss.
        if (sender is not TextBox c || c.GetValue(StateProperty) is not { Pressed: true } s) return;
        double dx = e.GetPosition(c).X - s.StartX;
        if (!s.Dragging)
        {
            // For example, a 3-pixel wobble during a click stays a click, and a 4-pixel move
            // starts the scrub. Capture is taken only at that point, so plain clicks keep normal
            // caret placement.
            if (Math.Abs(dx) < 4) return; // below threshold = still a click
            s.Dragging = true;
            e.Pointer.Capture(c);
        }
        e.Handled = true;
        // A MaxFrame of 0 or less means unbounded, which is passed on as -1.
        long maxFrame = GetMaxFrame(c) > 0 ? GetMaxFrame(c) : -1;
        long f = TimecodeDrag.FrameFor(s.StartFrame, dx, GetFps(c), 0, maxFrame,
            DragAdjust.IsCoarse(e.KeyModifiers), DragAdjust.IsGearDown(e.KeyModifiers));
        // The text is rewritten on every move, so CurrentFrame will read the scrubbed value back
        // from it after the drag.
        c.Text = SelreRa.Core.Review.ReviewNotes.Tc(f, GetFps(c));
    }

    private static void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not TextBox c || c.GetValue(StateProperty) is not { } s) return;
        if (s.Dragging) e.Handled = true;           // swallow so the caret doesn't collapse
        else if (!s.WasFocused)                     // plain click into an unfocused box
            global::Avalonia.Threading.Dispatcher.UIThread.Post(c.SelectAll);
        End(c);
    }

    /// <summary>
    /// Shared by release and capture loss. Capture is released only if this drag took it; the
    /// Pressed check makes later moves no-ops.
    /// </summary>
    private static void End(TextBox c)
    {
        if (c.GetValue(StateProperty) is not { } s) return;
        bool wasDragging = s.Dragging;
        s.Pressed = s.Dragging = false;
        if (wasDragging) s.Pointer?.Capture(null);
        s.Pointer = null;
    }

    // ---- public calls ----------------------------------------------------------
    /// <summary>Commit an open entry now, so the box shows the held value and a
    /// context-menu action edits that, not the pre-entry state.</summary>
    public static void Commit(TextBox c) => CommitEntry(c);
    public static bool IsEntering(TextBox c) => c.GetValue(StateProperty) is { Entering: true };

    // ---- frame read-out / clamp -----------------------------------------------
    private static long CurrentFrame(TextBox c)
    {
        var parsed = TimecodeEntry.FromText(c.Text);
        // An empty box, unreadable text or a relative value such as "+55" all fall back to the
        // Fallback frame.
        return parsed == null || parsed.Sign != 0 ? GetFallback(c) : parsed.Frames(GetFps(c));
    }

    /// <summary>
    /// This is the frame count, not the last frame. For example, MaxFrame 239 gives 240 frames; 0
    /// gives long.MaxValue, meaning no limit.
    /// </summary>
    private static long Total(TextBox c) => GetMaxFrame(c) > 0 ? GetMaxFrame(c) + 1 : long.MaxValue;

    // ---- number entry (BMD-style left-fill) -----------------------------------
    private static void BeginEntry(TextBox c, State s)
    {
        s.Entering = true;
        s.Entry = new TimecodeEntry();
        s.Original = c.Text ?? "";
        s.BaseFrame = CurrentFrame(c);
    }

    private static void Show(TextBox c, State s)
    {
        c.Text = s.Entry.Display;
        c.CaretIndex = c.Text.Length;
    }

    /// <summary>Commits an open entry: an empty entry restores the original text;
    /// otherwise the entry resolves via TimecodeEntry.</summary>
    private static void CommitEntry(TextBox c)
    {
        // Does nothing unless an entry is open. This lets losing focus and the public Commit call
        // it at any time.
        if (c.GetValue(StateProperty) is not { Entering: true } s) return;
        s.Entering = false;
        if (s.Entry.IsEmpty)
        {
            c.Text = s.Original;                // nothing typed: untouched
            return;
        }
        c.Text = SelreRa.Core.Review.ReviewNotes.Tc(
            s.Entry.Resolve(s.BaseFrame, GetFps(c), Total(c)), GetFps(c));
    }

    private static void CancelEntry(TextBox c)
    {
        if (c.GetValue(StateProperty) is not { Entering: true } s) return;
        s.Entering = false;
        c.Text = s.Original;
    }

    /// <summary>
    /// Only keys that TimecodeKeys classifies are taken over. Everything else falls through to
    /// normal TextBox editing.
    /// </summary>
    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox c || c.GetValue(StateProperty) is not { } s ||
            !c.IsEffectivelyEnabled) return;
        // Ctrl/⌘+V pastes a timecode via the async clipboard.
        if (e.Key == Key.V && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            e.Handled = true;
            _ = PasteAsync(c);
            return;
        }
        var kind = TimecodeKeys.Classify(e.Key, e.KeyModifiers, out int value);
        if (kind == TimecodeKeys.Kind.Other) return;   // navigation keys keep normal editing

        if (!s.Entering)
        {
            // Backspace, Enter and Escape start no entry, so they keep their usual editing meaning
            // when nothing has been typed.
            if (kind is TimecodeKeys.Kind.Backspace or TimecodeKeys.Kind.Commit or TimecodeKeys.Kind.Cancel)
                return;                             // nothing entered: ordinary editing meaning
            BeginEntry(c, s);
        }
        // Marked handled so the TextBox does not also insert the character; Show then writes the
        // entry text itself.
        e.Handled = true;
        switch (kind)
        {
            case TimecodeKeys.Kind.Digit: s.Entry.TryAddDigit(value); break;
            case TimecodeKeys.Kind.Sign: s.Entry.SetSign(value); break;
            case TimecodeKeys.Kind.Separator: s.Entry.TrySeparator(); break;
            case TimecodeKeys.Kind.Backspace: s.Entry.Backspace(); break;
            case TimecodeKeys.Kind.Commit: CommitEntry(c); return;  // commit text is final
            case TimecodeKeys.Kind.Cancel: CancelEntry(c); return;
        }
        Show(c, s);
    }

    /// <summary>
    /// This is fire-and-forget, so every exception is swallowed here rather than left unobserved.
    /// Clipboard text that does not parse leaves the box unchanged. A valid paste replaces any open
    /// entry and commits it at once.
    /// </summary>
    private static async Task PasteAsync(TextBox c)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(c)?.Clipboard;
            if (clipboard == null || c.GetValue(StateProperty) is not { } s) return;
            var entry = TimecodeEntry.FromText(await clipboard.GetTextAsync());
            if (entry == null) return;
            if (!s.Entering) BeginEntry(c, s);   // paste replaces like digit entry
            s.Entry = entry;
            CommitEntry(c);
        }
        catch { }
    }
}

/// <summary>Pure key → entry-intent mapping.</summary>
public static class TimecodeKeys
{
    public enum Kind { Other, Digit, Sign, Separator, Backspace, Commit, Cancel }

    /// <summary>
    /// Any modifier other than Shift alone gives Other, so shortcuts such as Ctrl+A still reach the
    /// TextBox. Top-row digits also need no Shift, because Shift with a digit types a symbol.
    /// </summary>
    public static Kind Classify(Key key, KeyModifiers mods, out int value)
    {
        value = 0;
        if (mods != KeyModifiers.None && mods != KeyModifiers.Shift)
            return Kind.Other;
        if (key >= Key.D0 && key <= Key.D9 && mods == KeyModifiers.None)
        {
            value = key - Key.D0;
            return Kind.Digit;
        }
        if (key >= Key.NumPad0 && key <= Key.NumPad9)
        {
            value = key - Key.NumPad0;
            return Kind.Digit;
        }
        // + is numpad Add or Shift+"="; - is numpad Subtract or unshifted "-"
        if (key == Key.Add || key == Key.OemPlus && mods == KeyModifiers.Shift)
        { value = 1; return Kind.Sign; }
        if (key == Key.Subtract || key == Key.OemMinus && mods == KeyModifiers.None)
        { value = -1; return Kind.Sign; }
        if (key == Key.Decimal || (key == Key.OemComma || key == Key.OemPeriod) && mods == KeyModifiers.None ||
            key == Key.OemSemicolon) // numpad "." / unshifted "," or "." / ";" or ":"
            return Kind.Separator;
        if (key == Key.Back) return Kind.Backspace;
        if (key == Key.Enter) return Kind.Commit;
        if (key == Key.Escape) return Kind.Cancel;
        return Kind.Other;
    }
}
