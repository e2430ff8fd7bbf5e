using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Licensing;

/// <summary>Wires <see cref="LicenseRuntime"/> into an AvaloniaUI host's startup. Build a fresh
/// (hidden) window for the <c>buildMain</c> delegate so the main window is only created once
/// entitlement is resolved — that's the no-paid-window-on-screen guarantee.</summary>
public static class LicenseStartup
{
    /// <summary>Resolves the right first window to show: the gate when enforcement is on and the install
    /// is blocked (the main window is built once the gate reports entitlement), otherwise the main window
    /// directly. Call this from OnFrameworkInitializationCompleted.</summary>
    public static Window? FirstWindow(
        LicenseRuntime rt,
        Func<Window> buildMain,
        global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Set before the secret provider and any evaluate, so code reading LicenseRuntime.Current
        // during startup sees this runtime.
        LicenseRuntime.Current = rt;
        // Install the app's core decryption secret into the Core seam BEFORE the first evaluate/decrypt.
        // A missing secret leaves the provider returning null.
        SelreRa.Core.Licensing.LicenseSecret.Provider = () => rt.TryGetCoreSecret(out var b) ? b : null;
        if (rt.EnforcementActive())
        {
            var snapshot = rt.EvaluateBlocking();
            LicenseVerdict.Set(snapshot);
            if (Core.Licensing.LicenseEnforcement.ShouldBlock(snapshot))
            {
                // Declared null first so the onEntitled closure can capture the variable and close
                // the gate it belongs to.
                Window? gate = null;
                gate = LicenseGate.BuildGateWindow(rt, snapshot, onEntitled: () =>
                {
                    // The main window is built only here, after entitlement, so a blocked install
                    // never creates it.
                    var main = buildMain();
                    main.Show();
                    // Switching MainWindow before closing the gate keeps the desktop lifetime from
                    // seeing its main window close and shutting down.
                    desktop.MainWindow = main;
                    gate!.Close();
                });
                return gate;
            }
            // Enforcement is on but not blocking: the verdict is already set, so the main window
            // opens directly.
            return buildMain();
        }

        // Enforcement off — show the main window immediately and evaluate the license in the background.
        var mainOnly = buildMain();
        // Fire-and-forget; Changed is raised on a thread-pool thread, so listeners that touch UI
        // must marshal themselves.
        _ = Task.Run(async () =>
            LicenseVerdict.Set(await rt.EvaluateAsync()));
        return mainOnly;
    }

    /// <summary>The About-menu license line, plus whether it should be shown as a warning.</summary>
    public static (string, bool) AboutLine()
    {
        var s = LicenseVerdict.Last;
        // Null means no evaluation has finished yet, e.g. the background check after startup with
        // enforcement off.
        if (s is null) return ("License: checking…", false);
        return ("License: " + LicenseWindow.Describe(s), !s.IsEntitled);
    }
}

/// <summary>The license verdict the About menu label + the settings/manage window read, plus a
/// <see cref="Changed"/> event raised whenever it transitions (gate evaluate, activate, deactivate,
/// or a background revalidate). The app subscribes its own About-label updater to it.</summary>
public static class LicenseVerdict
{
    public static Core.Licensing.LicenseSnapshot? Last { get; private set; }
    public static event Action? Changed;
    public static void Set(Core.Licensing.LicenseSnapshot s)
    {
        Last = s;
        // A throwing listener stops later listeners in the invocation list, but Last has already
        // been updated.
        try { Changed?.Invoke(); } catch { /* a listener threw — keep the verdict */ }
    }
}
