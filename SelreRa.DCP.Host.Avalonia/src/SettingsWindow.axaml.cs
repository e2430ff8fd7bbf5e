/*
 * Presents settings as a sidebar of seven sections with one page shown at a time. ShowTab switches
 * the page, the highlighted sidebar button and the window title together. Nearly every control
 * event is passed straight to the main window, which holds and applies the settings, so this
 * window itself keeps only which section is showing. The logo handlers are the exception: they
 * write the path into the view model taken from DataContext, and choosing a logo first checks the
 * file's size.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SelreRa.Avalonia.Common.Controls;
using SelreRa.Avalonia.Common.Shell;

namespace SelreRa.DCP.Host.Avalonia;

// ===== SETTINGS WINDOW =====
// A standalone window with a section list down the left and the live controls down the right.
// The settings state lives with the main window; this window forwards its changes there.
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Receiver of every forwarder below; each one uses a null-conditional call, so while this is
    /// null the event is dropped without effect.
    /// </summary>
    readonly MainWindow _main;

    /// <summary>
    /// The accepted section names; ShowTab checks any requested name against this list.
    /// </summary>
    public static readonly string[] Tabs = { "validation", "playback", "monitoring", "proxies", "reports", "keyboard", "general" };
    /// <summary>
    /// Set only through ShowTab after the name is checked, so it only ever holds one of the names
    /// in Tabs.
    /// </summary>
    internal string CurrentTab { get; private set; } = "validation";
    internal bool AllowClose { get; set; }

    public SettingsWindow() { InitializeComponent(); }

    // Show one section (sidebar navigation).
    internal void ShowTab(string tab)
    {
        // An unknown name, including null, is replaced here, so ShowTab("audio") shows the
        // validation page and the title switch below never sees bad input.
        if (System.Array.IndexOf(Tabs, tab) < 0) tab = "validation";
        // Leaving the keyboard editor mid-capture would leave its global watcher running.
        if (tab != "keyboard" && PageKeyboard.Content is KeyMapEditor editor) editor.StopRecording();
        // Each page and its sidebar button are set as a pair from the same comparison, so exactly
        // one page is visible and one button has the active class; a new section needs a pair
        // here, an entry in Tabs and a title case.
        CurrentTab = tab;
        PageValidation.IsVisible = tab == "validation";
        TabValidation.Classes.Set("active", tab == "validation");
        PagePlayback.IsVisible = tab == "playback";
        TabPlayback.Classes.Set("active", tab == "playback");
        PageMonitoring.IsVisible = tab == "monitoring";
        TabMonitoring.Classes.Set("active", tab == "monitoring");
        PageProxies.IsVisible = tab == "proxies";
        TabProxies.Classes.Set("active", tab == "proxies");
        PageReports.IsVisible = tab == "reports";
        TabReports.Classes.Set("active", tab == "reports");
        PageKeyboard.IsVisible = tab == "keyboard";
        TabKeyboard.Classes.Set("active", tab == "keyboard");
        PageGeneral.IsVisible = tab == "general";
        TabGeneral.Classes.Set("active", tab == "general");
        // The default arm also covers "validation" itself.
        Title = tab switch { "playback" => "Playback", "monitoring" => "Monitoring", "proxies" => "Proxies",
                             "reports" => "Reports", "keyboard" => "Keyboard", "general" => "General", _ => "Validation" };
    }

    /// <summary>
    /// Sidebar buttons carry the section name in Tag; a sender that is not a Button, or whose Tag
    /// is not a string, is ignored.
    /// </summary>
    void OnTab(object sender, RoutedEventArgs e) { if (sender is Button b && b.Tag is string t) ShowTab(t); }

    // ----- forwarders to the main window's handlers -----

    void OnChangeReviewer(object s, RoutedEventArgs e) => _main?.OpenReviewerSheetAsync("reviewer", this);
    /// <summary>
    /// Selection handlers pass the original sender and arguments, so the main window sees this
    /// window's control as the sender.
    /// </summary>
    void OnBufferFramesChanged(object s, SelectionChangedEventArgs e) => _main?.OnBufferFramesChanged(s, e);
    void OnFourKChanged(object s, SelectionChangedEventArgs e) => _main?.OnFourKChanged(s, e);
    void OnFsControlsIdleChanged(object s, SelectionChangedEventArgs e) => _main?.OnFsControlsIdleChanged(s, e);
    void OnProducerTargetChanged(object s, SelectionChangedEventArgs e) => _main?.OnProducerTargetChanged(s, e);
    void OnDeckLinkFormatChanged(object s, SelectionChangedEventArgs e) => _main?.OnDeckLinkFormatChanged(s, e);
    void OnSurroundSwatch(object s, RoutedEventArgs e) => _main?.OnSurroundSwatch(s, e);
    /// <summary>
    /// IsChecked is nullable; comparing with true turns an unset or indeterminate box into false
    /// before it is passed on, and the same holds for the other check boxes below.
    /// </summary>
    void OnSurroundCheck(object s, RoutedEventArgs e) => _main?.SetSurroundOn(SurroundCheck.IsChecked == true);
    void OnTooltipsTogglePointerExited(object s, PointerEventArgs e) => _main?.OnTooltipsTogglePointerExited(s, e);
    void OnProxyDirBrowse(object s, RoutedEventArgs e) => _main?.OnProxyDirBrowse(s, e);
    void OnProxyDirReset(object s, RoutedEventArgs e) => _main?.OnProxyDirReset(s, e);
    void OnProxyDirReveal(object s, RoutedEventArgs e) => _main?.OnProxyDirReveal(s, e);
    void OnDeleteProxiesCheck(object s, RoutedEventArgs e) => _main?.SetDeleteProxiesOnQuit(SettingsDeleteProxies.IsChecked == true);
    void OnDeckLinkReleaseCheck(object s, RoutedEventArgs e) => _main?.SetDeckLinkReleaseInBackground(DeckLinkReleaseCheck.IsChecked == true);
    void OnVerboseCheck(object s, RoutedEventArgs e) => _main?.SetVerboseLogging(VerboseCheck.IsChecked == true);
    void OnOvAdd(object s, RoutedEventArgs e) => _main?.OnOvAdd();
    void OnOvRemove(object s, RoutedEventArgs e) => _main?.OnOvRemove();
    /// <summary>
    /// Up and down share OnOvMove, with -1 for up and 1 for down.
    /// </summary>
    void OnOvUp(object s, RoutedEventArgs e) => _main?.OnOvMove(-1);
    void OnOvDown(object s, RoutedEventArgs e) => _main?.OnOvMove(1);
    void OnOvReveal(object s, RoutedEventArgs e) => _main?.OnOvReveal();
    void OnOvForget(object s, RoutedEventArgs e) => _main?.OnOvForget();
    void OnTemplateSave(object s, RoutedEventArgs e) => _main?.OnReportTemplateSave();
    void OnTemplateRemove(object s, RoutedEventArgs e) => _main?.OnReportTemplateRemove();

    // Pick the company's own report logo. Capped at 1 MB: a larger file sets a status naming the limit.
    async void OnLogoChoose(object s, RoutedEventArgs e)
    {
        // Without that view model the click does nothing, and the picker never opens.
        if (DataContext is not MainWindowViewModel vm) return;
        // Keep light-dismiss on hold while the picker is open.
        using var hold = SelreRa.Avalonia.Common.Interaction.LightDismiss.Hold(this);
        // The hold is disposed when the method returns, so it covers this await and every early
        // return below.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose your company's logo",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PNG or JPEG image")
                { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } } },
        });
        // Cancelling the picker gives an empty list.
        if (files.Count == 0) return;
        // TryGetLocalPath gives null for an item with no local file-system path; such a choice is
        // dropped without a message.
        var path = files[0].TryGetLocalPath();
        if (path is null) return;
        // 1_048_576 bytes is 1024 × 1024 and the test is strictly greater, so a file of exactly
        // 1,048,576 bytes is accepted and one of 1,048,577 gets the status message.
        if (new System.IO.FileInfo(path).Length > 1_048_576L)
        {
            // The current ReportLogoPath is left as it was when the file is too large.
            vm.Status = "That logo is larger than 1 MB: choose a smaller PNG or JPEG.";
            return;
        }
        // Only the path is stored; the size is checked once here, not the file's contents.
        vm.ReportLogoPath = path;
    }

    /// <summary>
    /// Clears the logo by setting an empty path on the view model; does nothing when DataContext is
    /// not that view model.
    /// </summary>
    void OnLogoClear(object s, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm) vm.ReportLogoPath = "";
    }
}
