using Avalonia;
using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// Window-header brand lockup: the app icon, then the current app's product name. After that comes
/// a small "by" byline with the maker's wordmark. The icon and the byline show the full name as
/// their tooltip; the product name shows the tagline.
/// </summary>
public partial class BrandHeader : UserControl
{
    /// <summary>
    /// All three properties default to an empty string, never null. Until the host sets them, the
    /// header shows a blank name and blank tooltips.
    /// </summary>
    public static readonly StyledProperty<string> ProductNameProperty =
        AvaloniaProperty.Register<BrandHeader, string>(nameof(ProductName), "");

    /// <summary>
    /// The full product name, shown as the tooltip of the app icon and the byline.
    /// </summary>
    public static readonly StyledProperty<string> FullNameProperty =
        AvaloniaProperty.Register<BrandHeader, string>(nameof(FullName), "");

    /// <summary>
    /// The tagline, shown as the product name's tooltip.
    /// </summary>
    public static readonly StyledProperty<string> TaglineProperty =
        AvaloniaProperty.Register<BrandHeader, string>(nameof(Tagline), "");

    /// <summary>
    /// The AXAML reaches this through a $parent ReflectionBinding, so renaming it breaks the
    /// binding without a compile error.
    /// </summary>
    public string ProductName
    {
        get => GetValue(ProductNameProperty);
        set => SetValue(ProductNameProperty, value);
    }

    /// <summary>
    /// One value feeds two tooltips, the app icon's and the byline's.
    /// </summary>
    public string FullName
    {
        get => GetValue(FullNameProperty);
        set => SetValue(FullNameProperty, value);
    }

    /// <summary>
    /// Tagline is shown only as the product name's tooltip and appears nowhere in the visible
    /// header.
    /// </summary>
    public string Tagline
    {
        get => GetValue(TaglineProperty);
        set => SetValue(TaglineProperty, value);
    }

    public BrandHeader()
    {
        InitializeComponent();
    }
}
