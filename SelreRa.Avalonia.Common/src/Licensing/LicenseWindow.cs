using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace SelreRa.Avalonia.Common.Licensing;

/// <summary>Options for the manage/settings license window. All optional — the shared window
/// works standalone. Pass <see cref="BusyScope"/> to raise the host's keep-awake while the window is open;
/// pass the folder providers for the "Save Offline License File…" action.</summary>
public sealed class LicenseWindowOptions
{
    /// <summary>Hold an app-wide busy scope (keep-awake + main-window busy shade) open for the
    /// lifetime of the window, disposed on close. Host-agnostic: just a scope to enter
    /// and dispose — the caller wires it to its own busy mechanism.</summary>
    public Func<IDisposable?>? BusyScope { get; init; }

    /// <summary>The folder each native file dialog opens in (the host's last-used folder).</summary>
    public Func<string>? StartFolder { get; init; }

    /// <summary>Remembers the folder a file dialog was confirmed in, for next time.</summary>
    public Action<string>? RememberFolder { get; init; }

    /// <summary>Show the "Save Offline License File…" button (offline licensing / order fulfillment). Default on.</summary>
    public bool OfflineExport { get; init; } = true;
}

/// <summary>Manage-license UI, presented as a titled, fixed-size, modeless window. Shows status +
/// activate / deactivate / save an offline license file. The host passes an About-menu item that
/// calls <see cref="Show"/> — centered over the host window when given one, shown unowned otherwise.</summary>
public static class LicenseWindow
{
    /// <summary>Opens the (modeless) manage-license window. Pass <paramref name="owner"/> to center it over
    /// the host window and keep it above it; pass null to fall back to an unowned window (so
    /// there's always some way to reach it).</summary>
    public static void Show(LicenseRuntime rt, Window? owner, LicenseWindowOptions? options = null)
    {
        var opt = options ?? new LicenseWindowOptions();
        var productName = rt.Product.Name;
        var status = SheetText.Centered("Checking…", "Raldenix.FontSizeSection", FontWeight.SemiBold, TextTone.Primary);
        var detail = SheetText.Centered("", "Raldenix.FontSizeBody", FontWeight.Normal, TextTone.Dim);
        var fingerprint = SheetText.Centered("", "Raldenix.FontSizeSmall", FontWeight.Normal, TextTone.Dim);
        // Only the first 8 characters are shown; a string shorter than 8 throws here and the line
        // stays empty.
        try { fingerprint.Text = "This Mac: " + new Core.Licensing.DefaultMachineFingerprint().Compute()[..8]; } catch { /* fingerprint unavailable — just omit */ }

        var keyBox = new TextBox { Watermark = "Paste your license key (e.g. XXXXXX-XXXXXX-…)", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 6, 0, 0) };
        var activateBtn = new Button { Content = "Activate This Mac", HorizontalAlignment = HorizontalAlignment.Center };
        activateBtn.Classes.Add("sheetbtn");
        var deactivateBtn = new Button { Content = "Deactivate This Mac", HorizontalAlignment = HorizontalAlignment.Center };
        deactivateBtn.Classes.Add("sheetbtn");
        deactivateBtn.IsVisible = false;
        var exportBtn = new Button { Content = "Save Offline License File…", HorizontalAlignment = HorizontalAlignment.Center };
        exportBtn.Classes.Add("sheetbtn"); exportBtn.IsVisible = false;
        var closeBtn = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Center };
        closeBtn.Classes.Add("sheetbtn");

        // One flag guards Activate, Deactivate and Export together, so only one runtime call runs
        // per window at a time.
        bool busy = false;

        Window? win = null;

        void Apply(Core.Licensing.LicenseSnapshot s)
        {
            // Every state change in this window goes through LicenseVerdict, so the About line
            // tracks activate and deactivate.
            LicenseVerdict.Set(s); // keep the About-menu line + anything else bound on transitions
            var entitled = s.IsEntitled;
            status.Text = "License: " + Describe(s);
            Paint(status, entitled);                         // warn colour when not entitled, primary when active
            detail.Text = s.Detail ?? "";
            keyBox.IsVisible = !entitled;
            activateBtn.IsVisible = !entitled;
            deactivateBtn.IsVisible = entitled;
            // Export is offered only while entitled, and only when the host has not turned
            // OfflineExport off.
            exportBtn.IsVisible = entitled && opt.OfflineExport;
        }

        async Task Activate()
        {
            if (busy) return;
            var key = (keyBox.Text ?? "").Trim();
            // An empty or all-whitespace key is rejected locally, without a runtime call and
            // without setting busy.
            if (key.Length == 0) { status.Text = "Enter your license key first."; return; }
            busy = true; activateBtn.IsEnabled = false;
            status.Text = "Activating…"; detail.Text = "";
            // The snapshot is applied even when err is set, so the window shows the resulting
            // state with the error as its detail.
            try { var (s, err) = await rt.ActivateAsync(key); Apply(s); if (err != null) detail.Text = err; }
            catch (Exception e) { detail.Text = e.Message; }
            finally { busy = false; activateBtn.IsEnabled = true; }
        }
        async Task Deactivate()
        {
            if (busy) return; busy = true; deactivateBtn.IsEnabled = false;
            status.Text = "Deactivating…"; detail.Text = "";
            // The state is evaluated again after deactivating rather than using the returned
            // snapshot.
            try { var (_, err) = await rt.DeactivateAsync(); Apply(await rt.EvaluateAsync()); if (err != null) detail.Text = err; }
            catch (Exception e) { detail.Text = e.Message; }
            finally { busy = false; deactivateBtn.IsEnabled = true; }
        }

        async Task Export()
        {
            if (busy) return; busy = true; exportBtn.IsEnabled = false;
            detail.Text = "Checking out an offline license file…";
            try
            {
                var (json, err) = await rt.ExportOfflineLicenseFileAsync();
                // Either a null payload or an error message ends the export, and nothing is
                // written.
                if (json == null || err != null) { detail.Text = err ?? "could not export"; return; }
                var sp = TopLevel.GetTopLevel(exportBtn)?.StorageProvider;
                // Without a save-capable storage provider, the runtime writes the file to its own
                // path instead of asking the user.
                if (sp is { CanSave: true })
                {
                    var startFolder = opt.StartFolder?.Invoke();
                    // An unknown or missing start folder becomes null, and the picker then uses
                    // its default location.
                    var start = startFolder is null ? null : await sp.TryGetFolderFromPathAsync(startFolder);
                    var options = new FilePickerSaveOptions { SuggestedStartLocation = start, Title = "Save offline license file", SuggestedFileName = "license.lic", DefaultExtension = "lic", FileTypeChoices = new[] { new FilePickerFileType(productName + " license file") { Patterns = new[] { "*.lic" } } } };
                    var file = await sp.SaveFilePickerAsync(options);                // the system panel
                    if (file is null) { detail.Text = "Export canceled."; return; }
                    // Falls back to the URI path when the storage item has no local path.
                    var path = file.TryGetLocalPath() ?? file.Path.LocalPath;
                    var refusal = Core.IO.SaveLocation.Refusal(path);                 // OS app-data guard
                    // The refusal text is shown and nothing is written when the chosen location is
                    // in a guarded app-data folder.
                    if (refusal is not null) { detail.Text = refusal; return; }
                    var dir = System.IO.Path.GetDirectoryName(path);
                    // The folder is remembered only after the location has passed the guard,
                    // before the write.
                    if (!string.IsNullOrEmpty(dir)) opt.RememberFolder?.Invoke(dir);
                    await using var stream = await file.OpenWriteAsync();
                    // Disposing the writer flushes it before the stream is disposed; the success
                    // text is set only after WriteAsync completes.
                    await using (var writer = new System.IO.StreamWriter(stream))
                    {
                        await writer.WriteAsync(json);
                        detail.Text = "Saved. Put this file at " + rt.OfflineLicensePath + " on the offline Mac.";
                    }
                }
                else { var p = rt.WriteOfflineLicenseFile(json); detail.Text = "Saved to " + p; }
            }
            catch (Exception e) { detail.Text = e.Message; }
            finally { busy = false; exportBtn.IsEnabled = true; }
        }

        async Task Load()
        {
            // Started after Show, so the window first appears showing "Checking…" and then fills
            // in when evaluation finishes.
            try { var s = await rt.EvaluateAsync(); Apply(s); }
            catch (Exception e) { status.Text = "License: unavailable"; detail.Text = e.Message; }
        }

        activateBtn.Click += async (_, __) => await Activate();
        deactivateBtn.Click += async (_, __) => await Deactivate();
        exportBtn.Click += async (_, __) => await Export();

        var panel = new StackPanel { Margin = new Thickness(32, 24), Spacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = { SheetText.Centered(productName, "Raldenix.FontSizeTitle", FontWeight.SemiBold, TextTone.Primary),
                         status, detail, fingerprint, keyBox, activateBtn, deactivateBtn, exportBtn,
                         new Border { Height = 6 }, closeBtn } };
        win = new Window { Title = "License — " + productName, Width = 460, SizeToContent = global::Avalonia.Controls.SizeToContent.Height,
            CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        // win is assigned above, so this closure never sees null.
        closeBtn.Click += (_, __) => win.Close();

        // Hold an app-wide busy scope for the window's lifetime (keep-awake + the host's busy
        // shade on the main window). Disposed on close.
        var personModal = opt.BusyScope?.Invoke();
        // The scope is taken once the window exists and is released on Closed, whether it closes
        // by button or by the title bar.
        win.Closed += (_, __) => personModal?.Dispose();

        // Center on the host window when one is available; otherwise fall back to an unowned window so the
        // dialog is always reachable.
        if (owner != null) win.Show(owner);
        else win.Show();

        // Discarded on purpose: Load catches its own exceptions and writes them into the status
        // text.
        _ = Load();
    }

    private static void Paint(TextBlock t, bool ok)
    {
        // Clearing the local value brings back the theme colour, instead of fixing a brush that
        // would ignore theme changes.
        if (ok) { t.ClearValue(TextBlock.ForegroundProperty); return; }   // primary (theme) colour
        // If the warn brush resource is missing, the colour is left as it is.
        if (Application.Current?.TryGetResource("Raldenix.WarnBrush", null, out var b) == true && b is IBrush br) t.Foreground = br;
    }

    /// <summary>Plain-language description of the license state, with the SKU when active.</summary>
    public static string Describe(Core.Licensing.LicenseSnapshot s)
    {
        // The SKU is added only for the two active states; the other states ignore it.
        var sku = string.IsNullOrEmpty(s.Entitlements.Sku) ? "" : "  [" + s.Entitlements.Sku + "]";
        return s.State switch
        {
            Core.Licensing.LicenseState.Active => "active" + sku,
            Core.Licensing.LicenseState.OfflineValid => "active (offline)" + sku,
            Core.Licensing.LicenseState.NotActivated => "not activated",
            Core.Licensing.LicenseState.Expired => "expired",
            Core.Licensing.LicenseState.Suspended => "suspended",
            Core.Licensing.LicenseState.Revoked => "revoked",
            Core.Licensing.LicenseState.SeatLimitReached => "seat limit reached",
            _ => "unverified",
        };
    }
}
