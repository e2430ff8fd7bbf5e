using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The handle between the picture above and the lanes below: a drag moves height from one to the other within
/// their least heights, a double-click asks for the standard sizes.
/// </summary>
public sealed class LaneBlockHandle : Border
{
    private double? _startY;
    private (double Lanes, double Upper) _start;

    /// <summary>The lanes' height and the picture's height now.</summary>
    public Func<(double Lanes, double Upper)>? Heights { get; set; }
    /// <summary>Applies the lanes' height and the picture's height.</summary>
    public Action<double, double>? Apply { get; set; }
    public double UpperMin { get; set; }
    public double LowerMin { get; set; }
    public event Action? ResetRequested;

    public LaneBlockHandle()
    {
        Background = Brushes.Transparent;
        MinHeight = 5;
        Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
        Focusable = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.ClickCount == 2) { _startY = null; ResetRequested?.Invoke(); e.Handled = true; return; }
        if (Heights is null) return;
        _start = Heights();
        _startY = e.GetPosition(null).Y;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_startY is not double y0 || Apply is null) return;
        double total = _start.Lanes + _start.Upper;
        double least = Math.Min(UpperMin, _start.Upper);   // a picture already under its least is not pushed up to it
        double upper = Math.Clamp(_start.Upper + e.GetPosition(null).Y - y0, least, Math.Max(least, total - LowerMin));
        Apply(total - upper, upper);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_startY is null) return;
        _startY = null;
        e.Pointer.Capture(null);
    }
}
