using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Interaction;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// How a run ended. The host names a clean pass Done, a pass with findings Warnings and a stop Canceled; those are
/// the same outcomes as Pass, Findings and Cancelled.
/// </summary>
public enum RunOutcome
{
    None,
    Pass,
    Findings,
    Incomplete,
    Errors,
    Failed,
    Cancelled,
    Done = Pass,
    Warnings = Findings,
    Canceled = Cancelled,
}

/// <summary>What one check (one dot of the run monitor, one segment of a progress row) stands at.</summary>
public enum RunPipState
{
    Pending,
    Running,
    Skipped,
    Clean,
    Info,
    Findings,
    Errors,
    // The host's and the QC panel's names for the same states, so the monitor draws every dot they give it.
    Waiting = Pending,
    Off = Skipped,
    Done = Clean,
    Warning = Findings,
    Problems = Findings,
    Error = Errors,
}

/// <summary>The glyph beside an outcome: none, a check, a caution or a cross.</summary>
public enum RunMark { None, Check, Caution, Cross }

/// <summary>
/// A status dot in a fixed cell: filled and outlined by its brushes, and while live it breathes, so a running check
/// reads as running without text. Reduced motion keeps it still.
/// </summary>
public sealed class LiveDot : Control
{
    private DispatcherTimer? _timer;
    private bool _live;
    private double _cell = 11, _dot = 9;

    public IBrush? Fill { get; set; }
    public IBrush? Stroke { get; set; }

    public double CellSize
    {
        get => _cell;
        set { _cell = value; Width = value; Height = value; InvalidateVisual(); }
    }

    public double DotSize
    {
        get => _dot;
        set { _dot = value; InvalidateVisual(); }
    }

    public bool IsLive
    {
        get => _live;
        set
        {
            if (_live == value) return;
            _live = value;
            if (_live && !MotionPreference.ReduceMotion)
            {
                _timer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Render, (_, _) => InvalidateVisual());
                _timer.Start();
            }
            else _timer?.Stop();
            InvalidateVisual();
        }
    }

    public LiveDot()
    {
        Width = _cell;
        Height = _cell;
        DetachedFromVisualTree += (_, _) => _timer?.Stop();
        AttachedToVisualTree += (_, _) => { if (_live && !MotionPreference.ReduceMotion) _timer?.Start(); };
    }

    public override void Render(DrawingContext ctx)
    {
        var c = new Point(_cell / 2, _cell / 2);
        double r = _dot / 2;
        if (_live && !MotionPreference.ReduceMotion)
        {
            double pulse = PoolMotion.Pulse(Environment.TickCount64 / 1000.0, false);
            if (Fill is { } halo)
                using (ctx.PushOpacity(0.35 * pulse))
                    ctx.DrawEllipse(halo, null, c, r + 1.5, r + 1.5);
        }
        ctx.DrawEllipse(Fill, Stroke is null ? null : new Pen(Stroke, 1), c, r - 0.5, r - 0.5);
    }
}

/// <summary>
/// A fraction shown on screen that eases toward the one measured: it never runs backward within a run, and a done
/// run goes to its end.
/// </summary>
public sealed class EasedFraction
{
    /// <summary>Seconds for the gap to shrink to about a third.</summary>
    public const double TimeConstant = 0.18;

    private double _target;

    public double Shown { get; private set; }

    public bool Settled => Math.Abs(Shown - _target) < 0.0005;

    public void SetTarget(double fraction, bool done)
    {
        fraction = double.IsNaN(fraction) ? 0 : Math.Clamp(fraction, 0, 1);
        // A new run starts from zero; within a run the fill only moves forward.
        if (fraction < _target && !done) Shown = fraction;
        _target = fraction;
    }

    public void Step(double dt, bool reduce)
    {
        if (reduce || dt <= 0 && Settled) { Shown = _target; return; }
        Shown += (_target - Shown) * (1 - Math.Exp(-dt / TimeConstant));
        if (Settled) Shown = _target;
    }
}
