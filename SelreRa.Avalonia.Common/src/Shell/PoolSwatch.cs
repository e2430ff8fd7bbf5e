using Avalonia;using Avalonia.Controls;using Avalonia.Controls.Documents;using Avalonia.Layout;using Avalonia.Media;using SelreRa.Avalonia.Common.Interaction;using System;using System.Collections.Generic;using System.Globalization;
namespace SelreRa.Avalonia.Common.Shell;
/// <summary>A colour chip, a pool's identity seen from across the table: its fill at the fill-opacity, its pattern inked over it. Drawn code-behind because the per-pool facts are runtime data (<see cref="LanePatterns"/>); the colours and opacities come from <see cref="PoolBandStyle"/>. The chip has a fixed size.</summary>
public sealed class PoolSwatch : Control
{
  private readonly PoolBandStyle _style;
  /// <summary>
  /// Render reads Width and Height, not the arranged bounds, so the chip keeps this size even when
  /// its container stretches it.
  /// </summary>
  public PoolSwatch(PoolBandStyle style) { _style = style; Width = 22; Height = 14; }
 
  public override void Render(DrawingContext ctx)
  {
    // This is the fallback when the paper or frame brush is missing, so a missing resource draws
    // nothing rather than failing.
    IBrush clear = new SolidColorBrush(0x00000000);
    // The half-pixel inset puts the 1-pixel frame on whole pixels, and the reduced size keeps the
    // stroke inside the chip: 22 by 14 becomes a 21 by 13 rectangle at 0.5, 0.5.
    Rect bounds = new(0.5, 0.5, Width - 1, Height - 1);
    IBrush paper = this.TryFindResource("Raldenix.BgSecondaryBrush", ActualThemeVariant, out object? p) && p is IBrush pb ? pb : clear;
    IBrush frame = this.TryFindResource("Raldenix.BorderBrush", ActualThemeVariant, out object? f) && f is IBrush fb ? fb : clear;
    // A pool whose ink key is not found falls back to the border brush so it does not vanish from a legend.
    IBrush ink = this.TryFindResource(_style.InkKey, ActualThemeVariant, out object? i) && i is IBrush ib ? ib : frame;
 
    // The paper goes down first so a partly transparent fill looks the same whatever is behind the
    // chip.
    ctx.DrawRectangle(paper, null, bounds, 2, 2);
 
    bool high = ContrastPreference.High;
    // Under high contrast the pattern and frame use the primary text brush, and the fill is at least half opaque.
    IBrush glyph = this.TryFindResource("Raldenix.TextPrimaryBrush", ActualThemeVariant, out object? t) && t is IBrush tb ? tb : ink;
    // A pool with zero fill opacity gets no fill at all, even under high contrast. The
    // half-opacity floor only applies to pools that have a fill.
    if (_style.FillOpacity > 0)
      using (ctx.PushOpacity(high? Math.Max(0.5, _style.FillOpacity) : _style.FillOpacity))
        ctx.DrawRectangle(ink, null, bounds);
 
    // The pattern is drawn after the fill so it sits on top and is not dimmed by the fill opacity.
    LanePatterns.Draw(ctx, bounds, _style.Pattern, high? glyph : ink);
    // The frame is drawn last so it covers the fill's edge. Under high contrast it is thicker, 1.5
    // instead of 1.
    ctx.DrawRectangle(null, new Pen(high? glyph : frame, high? 1.5: 1), bounds, 2, 2);
  }
}
 
/// <summary>A swatch with its textual caption: chip, then name, with the tooltip on the pair.</summary>
public static class PoolLegend
{
  /// <summary>The pools in the order given, each as a chip and its caption.</summary>
  public static WrapPanel Build(IEnumerable<(PoolBandStyle Style, string Name, string Tooltip)> entries)
  {
    WrapPanel panel = new() { Orientation = Orientation.Horizontal, ItemSpacing = 16, LineSpacing = 4 };
    // Entries are not checked for duplicates, and an empty sequence returns an empty panel.
    foreach (var (style, name, tip) in entries)
    {
      StackPanel cell = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
      PoolSwatch swatch = new(style) { VerticalAlignment = VerticalAlignment.Center };
      TextBlock caption = new() { Text = name, VerticalAlignment = VerticalAlignment.Center, FontSize = Tok.Size("Raldenix.FontSizeSmall") };
      cell.Children.Add(swatch);
      cell.Children.Add(caption);
      // Name and tooltip both belong to the one pool so a screen reader does not have to merge details across two sibling controls.
      ToolTip.SetTip(cell, tip);
      panel.Children.Add(cell);
    }
    return panel;
  }
}
 
/// <summary>
/// What the product is called, where the app announces itself. Names with a recorded art entry are drawn as
/// glyph geometry from ProductNameArt; other names fall back to bold text.
/// </summary>
public sealed class ProductNameMark : Decorator
{
  public static readonly StyledProperty<string> ProductNameProperty = AvaloniaProperty.Register<ProductNameMark, string>(nameof(ProductName), "");
  public static readonly StyledProperty<double> CapHeightProperty = AvaloniaProperty.Register<ProductNameMark, double>(nameof(CapHeight), 13d);
  public static readonly StyledProperty<IBrush> ForegroundProperty = TextElement.ForegroundProperty.AddOwner<ProductNameMark>();
 
  public string ProductName { get => GetValue(ProductNameProperty); set => SetValue(ProductNameProperty, value); }
  public double CapHeight { get => GetValue(CapHeightProperty); set => SetValue(CapHeightProperty, value); }
  public IBrush Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
 
  static ProductNameMark()
  {
    // Each of these properties rebuilds the child from scratch, so Rebuild must not depend on the
    // previous child.
    ProductNameProperty.Changed.AddClassHandler<ProductNameMark>((m, _) => m.Rebuild());
    CapHeightProperty.Changed.AddClassHandler<ProductNameMark>((m, _) => m.Rebuild());
    ForegroundProperty.Changed.AddClassHandler<ProductNameMark>((m, _) => m.Rebuild());
  }
 
  /// <summary>
  /// The product name as heading mark: the brand-name cap height token sets its size, and the primary text
  /// brush its colour.
  /// </summary>
  public static ProductNameMark Heading(string productName)
  {
    ProductNameMark mark = new() { ProductName = productName, HorizontalAlignment = HorizontalAlignment.Center };
    // These are resource bindings, so a theme change resizes and recolours the mark.
    mark.Bind(CapHeightProperty, mark.GetResourceObservable("Raldenix.BrandName.CapHeightHeading"));
    mark.Bind(ForegroundProperty, mark.GetResourceObservable("Raldenix.TextPrimaryBrush"));
    return mark;
  }
 
  /// <summary>True when ProductName matched a drawable art entry; false means the text fallback is on screen.</summary>
  public bool IsDrawn => this.Child is global::Avalonia.Controls.Shapes.Path;
 
  private void Rebuild()
  {
    string name = ProductName ?? "";
    // The accessible name is set in both branches, so drawn art is still announced by name.
    global::Avalonia.Automation.AutomationProperties.SetName(this, name);
 
    if (SelreRa.Core.Common.ProductNameArt.TryGet(name, out string svgData, out double xHeight))
    {
      // Art is recorded at a cap height of 100 units; scale it to the requested cap height.
      double scale = CapHeight / 100.0;
      // RenderTransform does not affect layout, so the box is sized to the scaled art. For
      // example, at CapHeight 13 the scale is 0.13, and an xHeight of 300 gives a width of 39. A
      // top-left origin and Stretch.None keep the scaled glyphs inside that box.
      global::Avalonia.Controls.Shapes.Path path = new()
      {
        Data = global::Avalonia.Media.Geometry.Parse(svgData),
        Fill = Foreground,
        Width = xHeight * scale, Height = CapHeight,
        Stretch = global::Avalonia.Media.Stretch.None,
        RenderTransform = new global::Avalonia.Media.ScaleTransform(scale, scale),
        RenderTransformOrigin = new global::Avalonia.RelativePoint(0, 0, global::Avalonia.RelativeUnit.Relative),
        ClipToBounds = false,
        VerticalAlignment = VerticalAlignment.Bottom
      };
      Child = path;
      return;
    }
 
    // Capitals are taken as 0.72 of the font size. A cap height of 13 gives a font size of about
    // 18.06.
    Child = new TextBlock
    {
      Text = name, FontWeight = FontWeight.Bold,
      FontSize = CapHeight / 0.72, Foreground = Foreground,
      VerticalAlignment = VerticalAlignment.Bottom
    };
  }
}
