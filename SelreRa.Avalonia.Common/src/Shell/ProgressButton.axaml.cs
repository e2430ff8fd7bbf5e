/*
 * Holds a label, glyph, progress value, busy flag and command as Avalonia styled properties, so
 * styles or markup bindings can set each one; the CLR properties only read and write those values,
 * and the constructor loads the paired markup.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Shell;

public partial class ProgressButton : UserControl
{
    #region Properties and fields

    /// <summary>
    /// Registered under nameof(Label) so the name matches its CLR wrapper, which markup bindings
    /// resolve by name; the default is null.
    /// </summary>
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<ProgressButton, string?>(nameof(Label));

    public static readonly StyledProperty<string?> GlyphProperty =
        AvaloniaProperty.Register<ProgressButton, string?>(nameof(Glyph));

    /// <summary>
    /// Defaults to 0.0, and no coercion or range is applied, so any double is stored as given.
    /// </summary>
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<ProgressButton, double>(nameof(Progress));

    public static readonly StyledProperty<bool> IsBusyProperty =
        AvaloniaProperty.Register<ProgressButton, bool>(nameof(IsBusy));

    /// <summary>
    /// Only stores the command; nothing here calls Execute or CanExecute.
    /// </summary>
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<ProgressButton, ICommand?>(nameof(Command));

    /// <summary>
    /// Gets or sets the button label.
    /// </summary>
    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>
    /// Gets or sets the button glyph.
    /// </summary>
    public string? Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    /// <summary>
    /// Gets or sets the busy state progress.
    /// </summary>
    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    /// <summary>
    /// Gets or sets the busy state.
    /// </summary>
    public bool IsBusy
    {
        get => GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    #endregion

    public ProgressButton()
    {
        // Builds the control's content from its markup, so it must run before any named child
        // element is used.
        InitializeComponent();
    }
}
