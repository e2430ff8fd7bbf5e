using System.Collections.Immutable;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

using SelreRa.Core.Imaging;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// The production blanking / safe-area guide, painted over the video preview.
///
/// <para><b>Reference and measured margins.</b> A REFERENCE (a verified-clean window,
/// <see cref="SetReferenceMargins"/>) is drawn as dashed expected lines on every edge where
/// no passing measurement agrees with it. PER-EDGE measurements (<see cref="SetMeasured"/>)
/// are each colour-coded: Pass / Warn / Fail lines, with end ticks on fail.</para>
///
/// <para><b>Presets are a render option, not new colours</b>, so they survive theme
/// changes; a per-session <see cref="PresetOverride"/> replaces the palette's preset.</para>
/// </summary>
public sealed class BlankingOverlayControl : Control
{
    /// <summary>The video raster the lines are drawn against, and its pixel-aspect ratio.</summary>
    private int _videoWidth;
    private int _videoHeight;

    /// <summary>The REFERENCE margins — the verified-clean window.</summary>
    private Margins _reference;
    private bool _hasReference;

    /// <summary>The per-edge measurements.</summary>
    private EdgeMark _mLeft, _mTop, _mRight, _mBottom;
    private bool _hasMeasured;

    /// <summary>The Fail pen's halo, drawn behind the end ticks.</summary>
    private IPen _haloSolid = null!;

    /// <summary>Reference-mode pens — the expected lines and their halo.</summary>
    private IPen _expected = null!, _expectedHalo = null!;

    /// <summary>Pixel measurements, recomputed with the pens.</summary>
    private double _inset, _tick;

    /// <summary>The per-session preset override; <c>null</c> follows the palette.</summary>
    private AidPreset? _presetOverride;

    /// <summary>The state-colour pen pairs: a core line and its recessive halo.</summary>
    private IPen[] _pass = [], _warn = [], _fail = [];

    /// <summary>Which <see cref="AidPalette.Version"/> the pens were built against.</summary>
    private int _builtVersion = -1;

    private double _pixelAspectRatio = 1;

    public BlankingOverlayControl()
    {
        // Clipping keeps halos and end ticks inside the control's bounds.
        ClipToBounds = true;
        // The overlay takes no pointer input, so it passes through to the preview underneath.
        IsHitTestVisible = false;
        AidPalette.Changed += OnPaletteChanged;
    }

    /// <inheritdoc cref="AidPalette.Changed"/>
    private void OnPaletteChanged() =>
        Dispatcher.UIThread.Post(InvalidateVisual);

    /// <summary>
    /// A per-session guide preset; <c>null</c> follows the palette's preset. Assigning
    /// invalidates the pens and repaints.
    /// </summary>
    public AidPreset? PresetOverride
    {
        get { return _presetOverride; }
        set
        {
            // Assigning the current value again neither rebuilds the pens nor repaints.
            if (_presetOverride == value)
            {
                return;
            }

            _presetOverride = value;
            // Resetting the built version to -1, its unbuilt value, sends the next EnsurePens into
            // a rebuild so the new preset's colour is used.
            _builtVersion = -1;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The video raster the lines are drawn against, and its pixel-aspect ratio.
    /// </summary>
    public void SetSessionGeometry(int videoWidth, int videoHeight, double pixelAspectRatio)
    {
        // Render reads these fields without synchronisation, so every setter must run on the UI
        // thread.
        Dispatcher.UIThread.VerifyAccess();
        _videoWidth = videoWidth;
        _videoHeight = videoHeight;
        _pixelAspectRatio = pixelAspectRatio;
        InvalidateVisual();
    }

    /// <summary>The REFERENCE mode: a verified-clean window.</summary>
    public void SetReferenceMargins(int left, int top, int right, int bottom)
    {
        Dispatcher.UIThread.VerifyAccess();
        _reference = new Margins(left, top, right, bottom);
        _hasReference = true;
        InvalidateVisual();
    }

    public void ClearReferenceMargins()
    {
        Dispatcher.UIThread.VerifyAccess();
        _reference = default;
        _hasReference = false;
        InvalidateVisual();
    }

    /// <summary>Per-edge measurements, each colour-coded.</summary>
    public void SetMeasured(EdgeMark left, EdgeMark top, EdgeMark right, EdgeMark bottom)
    {
        Dispatcher.UIThread.VerifyAccess();
        _mLeft = left;
        _mTop = top;
        _mRight = right;
        _mBottom = bottom;
        // The marks are stored before the flag is set, and Render reads both only after the
        // invalidation.
        _hasMeasured = true;
        InvalidateVisual();
    }

    /// <summary>
    /// Convenience: detected margins, all marked <see cref="AidState.Fail"/>. The full
    /// three-state colouring is <see cref="SetMeasured"/>; calling this replaces the
    /// measured set.
    /// </summary>
    public void SetDetectedMargins(int left, int top, int right, int bottom) =>
        SetMeasured(
            new EdgeMark(left, AidState.Fail, true),
            new EdgeMark(top, AidState.Fail, true),
            new EdgeMark(right, AidState.Fail, true),
            new EdgeMark(bottom, AidState.Fail, true));

    /// <summary>Clear the measured set.</summary>
    public void ClearDetectedMargins()
    {
        Dispatcher.UIThread.VerifyAccess();
        // The stored marks are kept, but with the flag cleared neither Render nor Agrees reads
        // them.
        _hasMeasured = false;
        InvalidateVisual();
    }

    /// <summary>Clear everything — the geometry included, so nothing re-draws a stale raster.</summary>
    public void Clear()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Zero geometry with a pixel aspect ratio of 1 returns the control to its unconfigured
        // raster.
        _videoWidth = _videoHeight = 0;
        _pixelAspectRatio = 1;
        _reference = default;
        _hasReference = false;
        _hasMeasured = false;
        InvalidateVisual();
    }

    /// <summary>
    /// A dash pattern in the stroke's own units: the on/off lengths are divided by the
    /// thickness because <see cref="DashStyle.Dashes"/> are multiples of it.
    /// </summary>
    private static DashStyle Dash(double on, double off, double thickness) =>
        new([on / thickness, off / thickness], 0);

    /// <summary>
    /// Build the two pens of one role: a coloured core over a recessive halo, both
    /// dashed when <paramref name="dashOn"/> is positive.
    /// </summary>
    private IPen[] Build(AidRole role, double w, double halo, double dashOn, double gap)
    {
        IBrush brush = new SolidColorBrush(AidPalette.Colour(_presetOverride ?? AidPalette.Preset, role)).ToImmutable();
        IBrush haloBrush = new SolidColorBrush(AidPalette.Halo).ToImmutable();
        // The halo is wider than the core by the spread on each side. For example, weight 1.5 and
        // spread 1 give 3.5.
        double haloWidth = w + 2 * halo;
        return dashOn > 0
            ? [
                new Pen { Brush = brush, Thickness = w, DashStyle = Dash(dashOn, gap, w) },
                new Pen { Brush = haloBrush, Thickness = haloWidth, DashStyle = Dash(dashOn, gap, haloWidth) },
            ]
            : [
                new Pen { Brush = brush, Thickness = w },
                new Pen { Brush = haloBrush, Thickness = haloWidth },
            ];
    }

    private void EnsurePens()
    {
        // Rebuilt only when the palette (and so a theme or a per-session preset) changes.
        if (_builtVersion == AidPalette.Version && _expected is not null)
        {
            return;
        }

        double weight = AidPalette.Num("Raldenix.Aid.LineWeight", 1.5);
        double spread = AidPalette.Num("Raldenix.Aid.HaloSpread", 1.0);
        double dashLong = AidPalette.Num("Raldenix.Aid.DashLong", 8.0);
        double dashShort = AidPalette.Num("Raldenix.Aid.DashShort", 3.0);
        double dashGap = AidPalette.Num("Raldenix.Aid.DashGap", 3.0);
        _inset = AidPalette.Num("Raldenix.Aid.EdgeInset", 1.0);
        _tick = AidPalette.Num("Raldenix.Aid.TickLength", 12.0);

        // Reference lines use the long dash.
        IPen[] plan = Build(AidRole.Expected, weight, spread, dashLong, dashGap);
        _expected = plan[0];
        _expectedHalo = plan[1];

        // Pass uses the short dash; Warn and Fail are solid.
        _pass = Build(AidRole.Pass, weight, spread, dashShort, dashGap);
        _warn = Build(AidRole.Warn, weight, spread, 0, dashGap);
        _fail = Build(AidRole.Fail, weight, spread, 0, dashGap);

        // The end ticks' halo.
        _haloSolid = _fail[1];

        _builtVersion = AidPalette.Version;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // With neither a reference nor a measured set there is nothing to draw, so the fit is not
        // computed.
        if (!_hasReference && !_hasMeasured)
        {
            return;
        }

        // Drawn off the control's real bounds and its TopLevel's rendering scaling.
        Rect b = Bounds;
        // The fit is snapped to the device scaling, which falls back to 1 while the control has no
        // TopLevel.
        PictureFit fit = PictureFit.Compute(
            b.Width,
            b.Height,
            _videoWidth,
            _videoHeight,
            _pixelAspectRatio).SnappedTo(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);

        // Nothing is drawn unless the picture has a valid, aspect-fitted placement inside the
        // bounds.
        if (!fit.IsValid || !fit.IsAspectFitted)
        {
            return;
        }

        // Pens are built lazily here, on the UI thread, only once something will actually be
        // drawn.
        EnsurePens();

        // An edge where a passing measurement already sits at the same margin gets no dashed
        // reference line, so the line is not drawn twice.
        if (_hasReference)
        {
            // Agrees is false whenever no measured set is held, so then every reference edge is
            // drawn.
            if (!Agrees(_mLeft, _reference.Left))
            {
                Line(context, fit, true, LeftEdge(fit, _reference.Left), _expected, _expectedHalo, ticks: false);
            }
            if (!Agrees(_mRight, _reference.Right))
            {
                Line(context, fit, true, RightEdge(fit, _reference.Right), _expected, _expectedHalo, ticks: false);
            }
            if (!Agrees(_mTop, _reference.Top))
            {
                Line(context, fit, false, TopEdge(fit, _reference.Top), _expected, _expectedHalo, ticks: false);
            }
            if (!Agrees(_mBottom, _reference.Bottom))
            {
                Line(context, fit, false, BottomEdge(fit, _reference.Bottom), _expected, _expectedHalo, ticks: false);
            }
        }

        if (_hasMeasured)
        {
            Measured(context, fit, _mLeft, true, LeftEdge(fit, _mLeft.Margin));
            Measured(context, fit, _mRight, true, RightEdge(fit, _mRight.Margin));
            Measured(context, fit, _mTop, false, TopEdge(fit, _mTop.Margin));
            Measured(context, fit, _mBottom, false, BottomEdge(fit, _mBottom.Margin));
        }
    }

    /// <summary>One measured margin: nothing when hidden, otherwise a colour-coded line.</summary>
    private void Measured(DrawingContext c, PictureFit fit, EdgeMark m, bool vertical, EdgePlacement e)
    {
        if (!m.Visible)
        {
            return;
        }

        // Any state other than Warn or Fail is drawn with the Pass pens.
        IPen[] pens = m.State switch
        {
            AidState.Warn => _warn,
            AidState.Fail => _fail,
            _ => _pass,
        };
        // Only Fail lines get end ticks.
        Line(c, fit, vertical, e, pens[0], pens[1], ticks: m.State == AidState.Fail);
    }

    /// <summary>
    /// One edge line through <paramref name="e"/>'s line position, spanning the picture,
    /// drawn as its halo then its core. <paramref name="ticks"/> also draws the end marks
    /// across the line at both ends.
    /// </summary>
    private void Line(DrawingContext c, PictureFit fit, bool vertical, EdgePlacement e, IPen stroke, IPen halo, bool ticks)
    {
        Point a = vertical ? new Point(e.LinePosition, fit.Y) : new Point(fit.X, e.LinePosition);
        Point b = vertical ? new Point(e.LinePosition, fit.Bottom) : new Point(fit.Right, e.LinePosition);
        // The halo goes first so the core is painted on top of it.
        c.DrawLine(halo, a, b);
        c.DrawLine(stroke, a, b);

        if (!ticks)
        {
            return;
        }

        // Ticks are centred on each line end: a tick length of 12 reaches 6 to either side.
        double half = _tick / 2;

        void Tick(Point p)
        {
            // Ticks run across the line, so they are horizontal on a vertical line and vertical on
            // a horizontal one.
            Point ta = vertical ? new Point(p.X - half, p.Y) : new Point(p.X, p.Y - half);
            Point tb = vertical ? new Point(p.X + half, p.Y) : new Point(p.X, p.Y + half);
            c.DrawLine(_haloSolid, ta, tb);
            c.DrawLine(stroke, ta, tb);
        }

        Tick(a);
        Tick(b);
    }

    /// <summary>
    /// A zero or negative margin puts the edge on the picture boundary but moves its line inward by
    /// the edge inset, so the stroke is not clipped at the picture edge. For example, fit.X = 100
    /// with an inset of 1 gives Position 100 and LinePosition 101. A positive margin uses the same
    /// value for both.
    /// </summary>
    private EdgePlacement LeftEdge(in PictureFit fit, int px) => px <= 0
        ? new(fit.X, fit.X + _inset)
        : new(
            fit.XFromLeft(PictureFit.MarginFraction(px, _videoWidth)),
            fit.XFromLeft(PictureFit.MarginFraction(px, _videoWidth)));

    /// <summary>
    /// The inset is subtracted here because the right edge's line moves inward, to the left.
    /// </summary>
    private EdgePlacement RightEdge(in PictureFit fit, int px) => px <= 0
        ? new(fit.Right, fit.Right - _inset)
        : new(
            fit.XFromRight(PictureFit.MarginFraction(px, _videoWidth)),
            fit.XFromRight(PictureFit.MarginFraction(px, _videoWidth)));

    private EdgePlacement TopEdge(in PictureFit fit, int px) => px <= 0
        ? new(fit.Y, fit.Y + _inset)
        : new(
            fit.YFromTop(PictureFit.MarginFraction(px, _videoHeight)),
            fit.YFromTop(PictureFit.MarginFraction(px, _videoHeight)));

    /// <summary>
    /// The inset is subtracted here because the bottom edge's line moves inward, upward.
    /// </summary>
    private EdgePlacement BottomEdge(in PictureFit fit, int px) => px <= 0
        ? new(fit.Bottom, fit.Bottom - _inset)
        : new(
            fit.YFromBottom(PictureFit.MarginFraction(px, _videoHeight)),
            fit.YFromBottom(PictureFit.MarginFraction(px, _videoHeight)));

    /// <summary>Does a passing measurement agree with the reference on this edge?</summary>
    private bool Agrees(EdgeMark m, int expected) => _hasMeasured
        && m.Visible
        && m.State == AidState.Pass
        // Negative margins count as zero.
        && Math.Max(0, m.Margin) == Math.Max(0, expected);

    /// <summary>
    /// The reference window's four margins (pixels, per edge).
    /// </summary>
    private readonly record struct Margins(int Left, int Top, int Right, int Bottom);

    /// <summary>Where an edge sits (<c>Position</c>) and where its line runs (<c>LinePosition</c>).</summary>
    private readonly record struct EdgePlacement(double Position, double LinePosition);
}
