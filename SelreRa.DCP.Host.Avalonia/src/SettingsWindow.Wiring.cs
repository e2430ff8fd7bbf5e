/*
 * Provides the settings window, which shares the main window's data context, hides instead of
 * closing unless AllowClose is set, and forwards the surround colour box's events to the main
 * window. The static row builder makes one overlay folder row whose bindings read Tip, Number,
 * Path and Offline from whatever data context the row inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SelreRa.Avalonia.Common.Shell;

namespace SelreRa.DCP.Host.Avalonia;

// Closing only hides the window unless AllowClose is set; Escape or
// Meta+W hide it as well.
public partial class SettingsWindow : Window
{
    public SettingsWindow(MainWindow main) {
        InitializeComponent();
        // The window starts with the main window's data context, and the handler below keeps it in
        // step whenever the main window's context is replaced.
        _main = main; DataContext = main.DataContext;
        main.DataContextChanged += (_, _) => DataContext = main.DataContext;
        Closing += (_, e) => {
            (PageKeyboard.Content as KeyMapEditor)?.StopRecording();
            // Cancelling and hiding keeps this same instance alive so it can be shown again later.
            if (!AllowClose) { e.Cancel = true; Hide(); }
        };

        KeyDown += (_, e) => {
            if (e.Key == Key.Escape || (e.Key == Key.W && e.KeyModifiers.HasFlag(KeyModifiers.Meta))) {
                Hide();
                // Marking the key handled stops other handlers from also acting on Escape or
                // Meta+W.
                e.Handled = true;
            }
        };

        // The handler passes the box itself as the sender with fresh routed args; the
        // null-conditional call skips forwarding when _main is null.
        SurroundHexBox.ColourChanged += (_, _) => _main?.OnSurroundChanged(SurroundHexBox, new RoutedEventArgs());
        SurroundHexBox.Picked += (_, _) => _main?.OnSurroundPicked();
        SurroundHexBox.PickerOpened += (_, _) => _main?.OnSurroundPickerOpened();
        SurroundHexBox.PickerCancelled += (_, _) => _main?.OnSurroundPickerCancelled();
    }

    // One overlay folder row: number, folder icon, path and an offline pill.
    internal static Control BuildOverlayFolderRow()
    {
        // The columns are an 18-pixel number, a 22-pixel icon, the path filling the remaining
        // width, and the pill sized to its content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18,22,*,Auto"),
            Height = 22,
        };
        row.Bind(ToolTip.TipProperty, new Binding("Tip"));

        var number = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(number, 0);
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        // GetResourceObservable keeps the bound value updated when the resource changes, for
        // example on a theme switch.
        number.Bind(TextBlock.FontSizeProperty, number.GetResourceObservable("Raldenix.FontSizeSmall"));
        number.Bind(TextBlock.ForegroundProperty, number.GetResourceObservable("Raldenix.TextDimBrush"));
        row.Children.Add(number);

        var icon = new PathIcon { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 1);
        icon.Bind(Layoutable.WidthProperty, icon.GetResourceObservable("Raldenix.Icon.Size"));
        icon.Bind(Layoutable.HeightProperty, icon.GetResourceObservable("Raldenix.Icon.Size"));
        icon.Classes.Add("ovfolder");
        // The "offline" class is added while Offline is true and removed when it becomes false, so
        // styles can dim the icon.
        icon.BindClass("offline", new Binding("Offline"), null);
        icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable("Raldenix.Icon.FolderOutline"));
        row.Children.Add(icon);

        var path = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 8, 0),
        };
        Grid.SetColumn(path, 2);
        path.Bind(TextBlock.TextProperty, new Binding("Path"));
        path.Classes.Add("ovpath");
        path.BindClass("offline", new Binding("Offline"), null);
        row.Children.Add(path);

        var pillText = new TextBlock { Text = "Not connected" };
        pillText.Bind(TextBlock.FontSizeProperty, pillText.GetResourceObservable("Raldenix.FontSizeSmall"));
        pillText.Bind(TextBlock.ForegroundProperty, pillText.GetResourceObservable("Raldenix.TextDimBrush"));

        var pill = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = pillText,
        };
        Grid.SetColumn(pill, 3);
        pill.Classes.Add("offlinepill");
        // The pill is visible only while Offline is true; otherwise its Auto column collapses to
        // zero width.
        pill.Bind(Visual.IsVisibleProperty, new Binding("Offline"));
        row.Children.Add(pill);

        return row;
    }
}
