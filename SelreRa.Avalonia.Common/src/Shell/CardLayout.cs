/*
 * Lays out a card's two children, placing Top and Phase side by side when the width reaches
 * Breakpoint and stacking them with Gap between otherwise. Measure and arrange share one sizing
 * routine that records the chosen mode in _wide, which NeedHeight later reads, so Top and Phase
 * must be set before layout runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>Card body: the top block beside the phase block when wide,
/// stacked above it when narrow.</summary>
internal sealed class CardLayout : Panel
{
    public Control Top = null!;
    public Control Phase = null!;
    private bool _wide;

    public double Gap = 8;
    public double ColGap = 24;
    public double TopWidth = 244;
    public double Breakpoint = 520;

    /// <summary>
    /// An unbounded width is measured as 300, which is below the default 520 breakpoint, so the
    /// card stacks.
    /// </summary>
    protected override Size MeasureOverride(Size a) =>
        MeasureFor(double.IsInfinity(a.Width) ? 300 : a.Width, a.Height);

    private Size MeasureFor(double w, double h)
    {
        _wide = w >= Breakpoint;
        Phase.HorizontalAlignment = _wide ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        if (_wide)
        {
            Top.Measure(new Size(TopWidth, h));
            Phase.Measure(new Size(System.Math.Max(0, w - TopWidth - ColGap), h));
            return new Size(w, System.Math.Max(Top.DesiredSize.Height, Phase.DesiredSize.Height));
        }
        Top.Measure(new Size(w, double.PositiveInfinity));
        // When stacked, Phase gets the height left after Top and the gap. For example, h 400 with
        // Top 200 and Gap 8 gives 192.
        double rest = double.IsInfinity(h) ? double.PositiveInfinity
            : System.Math.Max(0, h - Top.DesiredSize.Height - Gap);
        Phase.Measure(new Size(w, rest));
        return new Size(w, Top.DesiredSize.Height + Gap + Phase.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size f)
    {
        // Re-measuring at the final size keeps _wide and the desired sizes in step with the width
        // actually arranged.
        MeasureFor(f.Width, f.Height);
        if (_wide)
        {
            Top.Arrange(new Rect(0, 0, TopWidth, f.Height));
            Phase.Arrange(new Rect(TopWidth + ColGap, 0,
                System.Math.Max(0, f.Width - TopWidth - ColGap), f.Height));
        }
        else
        {
            double top = Top.DesiredSize.Height;
            Top.Arrange(new Rect(0, 0, f.Width, top));
            Phase.Arrange(new Rect(0, top + Gap, f.Width,
                System.Math.Max(0, f.Height - top - Gap)));
        }
        return f;
    }

    /// <summary>Height the card needs so the phase block keeps a usable
    /// goniometer.</summary>
    public double NeedHeight()
    {
        // The phase block needs 152 plus the goniometer's chrome height, whatever Phase itself
        // measured.
        double phase = 152 + Goniometer.ChromeHeight;
        return _wide ? System.Math.Max(Top.DesiredSize.Height, phase)
                     : Top.DesiredSize.Height + Gap + phase;
    }
}
