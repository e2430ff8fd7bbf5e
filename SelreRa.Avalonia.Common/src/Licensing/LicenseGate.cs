using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SelreRa.Core.Licensing;

namespace SelreRa.Avalonia.Common.Licensing;

/// <summary>
/// The full-blocking activation gate. When enforcement is on and no valid Keygen license is present on
/// this machine, the shell shows ONE modal window: the user pastes a (scoped) Keygen license key, we
/// activate this machine, and the main app unblocks in place.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Build the gate sheet (not yet shown by the caller). <paramref name="rt"/> is the host app's Keygen
    /// runtime; <paramref name="snap"/> is the state at launch (Inactive/Expired/Suspended...) so the
    /// message says why; <paramref name="onEntitled"/> runs once activation yields an entitled snapshot.
    /// Returns the Window for the caller to show.
    /// </summary>
    public static Window BuildGateWindow(LicenseRuntime rt, LicenseSnapshot snap, Action onEntitled)
    {
        // The product name serves as both the window title suffix and the heading, so each app
        // brands the gate without extra parameters.
        string brand = rt.Product.Name;

        var title = SheetText.Centered(brand, "Raldenix.FontSizeTitle", FontWeight.SemiBold);
        var header = SheetText.Centered("This app requires an active license.", "Raldenix.FontSizeSection");
        var message = SheetText.Centered(Describe(snap), "Raldenix.FontSizeBody", tone: TextTone.Dim);
        // The warning brush is applied only if the theme defines it; otherwise the dim tone from
        // SheetText stays.
        Paint(message); // warning tint

        var keyBox = new TextBox { Watermark = "Paste your license key (e.g. XXXXXX-XXXXXX-…)", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 10, 0, 0) };
        var status = SheetText.Centered("", "Raldenix.FontSizeBody");
        var activate = new Button { Content = "Activate This Mac", HorizontalAlignment = HorizontalAlignment.Center };
        activate.Classes.Add("sheetbtn");
        activate.Margin = new Thickness(0, 8, 0, 0);

        var quit = new Button { Content = "Quit", HorizontalAlignment = HorizontalAlignment.Center };
        quit.Classes.Add("sheetbtn");
        quit.Margin = new Thickness(0, 8, 0, 16);

        var help = SheetText.Centered("Need a key? Contact DorsaDex — licensing@vendor.example", "Raldenix.FontSizeSmall", tone: TextTone.Dim);

        // Guards against re-entry while an activation is awaited, so a second click or Enter press
        // during the network call is ignored.
        bool busy = false;

        async void OnActivate(object? _, RoutedEventArgs __)
        {
            if (busy) return;
            // The key is trimmed here and again in ActivateAsync. Blank or whitespace-only input
            // never reaches the network.
            var key = (keyBox.Text ?? "").Trim();
            if (key.Length == 0) { status.Text = "Enter your license key first."; return; }
            // The button stays disabled only for the duration of the attempt; the finally block
            // always re-enables it.
            busy = true; activate.IsEnabled = false; status.Text = "Activating…";
            try
            {
                var (result, err) = await rt.ActivateAsync(key);
                // The verdict is recorded even on failure, so AllowsAgent reflects the latest
                // attempt rather than the launch-time state.
                LicenseVerdict.Set(result);
                // Only an entitled result hands control back to the host; any other state keeps
                // the window open with a reason shown.
                if (result.IsEntitled) { onEntitled(); }
                else status.Text = err ?? "Activation failed: " + Describe(result);
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { busy = false; activate.IsEnabled = true; }
        }

        activate.Click += OnActivate;

        var content = new StackPanel { Margin = new Thickness(32, 24, 32, 24), Spacing = 2, HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = { title, header, message, keyBox, activate, status, help, quit } };

        var w = new Window
        {
            Title = "License — " + brand,
            Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = content,
        };
        // The handler captures w, but it is attached only after w is assigned, so Quit never sees
        // it unset.
        void OnQuit(object? _, RoutedEventArgs __) => w.Close();

        // Non-dismissive anywhere but Quit / a successful activation.
        quit.Click += OnQuit;
        return w;
    }

    /// <summary>Tint a text block with the semantic warning brush.</summary>
    private static void Paint(TextBlock t)
    {
        if (Application.Current is { } app && app.TryGetResource("Raldenix.WarnBrush", null, out var r) && r is IBrush b)
            t.Foreground = b;
    }

    /// <summary>
    /// Known terminal states get fixed wording; any other state shows the service's own detail, or
    /// a generic line when that is empty.
    /// </summary>
    private static string Describe(LicenseSnapshot s) => s.State switch
    {
        LicenseState.NotActivated => "No active license on this Mac. Enter your key to activate.",
        LicenseState.Expired => "Your license has expired. Enter a current key, or contact DorsaDex.",
        LicenseState.Suspended => "This license is suspended. Contact DorsaDex.",
        LicenseState.Revoked => "This license was revoked. Contact DorsaDex.",
        LicenseState.Overdeployed => "This license has reached its machine limit. Deactivate another machine first, then activate here.",
        _ => string.IsNullOrEmpty(s.Detail) ? "The license could not be verified." : s.Detail,
    };
}
