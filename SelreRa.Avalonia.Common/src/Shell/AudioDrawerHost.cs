using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// One per app: registers the mixer drawer's pane as the "Audio" pane. It wires the drawer's meter,
/// float and placement state to the pane manager. It also keeps an optional rail toggle button's
/// checked state in step with the pane (pass null when there is no toggle).
/// </summary>
public sealed class AudioDrawerHost
{
    public const string PaneId = "mixer";

    public bool IsShown => _panes.IsShown(PaneId);
    public bool IsFloating => _panes.IsFloating(PaneId);

    /// <summary>Fires on every placement change of the mixer pane, with whether the pane is shown.</summary>
    public event Action<bool>? ShownChanged;

    private readonly global::Avalonia.Threading.DispatcherTimer _tick = new()
    {
        Interval = TimeSpan.FromMilliseconds(100),
    };
    private readonly PaneManager _panes;
    private readonly MixerDrawer _drawer;

    /// <summary>
    /// The toggle is optional. A null toggle skips both the seed and the sync in Changed.
    /// </summary>
    public AudioDrawerHost(PaneManager panes, MixerDrawer drawer, string app,
                           PaneOptions options, bool metersOnByDefault, ToggleButton? toggle = null)
    {
        _panes = panes;
        _drawer = drawer;
        // Each app may pass its own LegacyFloatingKey; fall back to the shared pane.* key.
        panes.RegisterInPlace(PaneId, "Audio", drawer,
            options with { LegacyFloatingKey = options.LegacyFloatingKey ?? $"pane.{app}.mixer.floating" });

        drawer.AllowFloat = true;   // the mixer floats

        // Meter state is per app, so one app's choice does not change another's default.
        string metersKey = $"pane.{app}.mixer.meters";
        drawer.SetMetersOn(UserPrefs.Get(metersKey, metersOnByDefault));
        drawer.MetersToggled += on => UserPrefs.Set(metersKey, on);

        drawer.FloatClicked += () => panes.FloatOrDock(PaneId);

        // The handler is the only path that keeps the drawer's float state, the toggle and
        // ShownChanged in step. Any placement change made through the pane manager reaches all
        // three.
        panes.Changed += (id, p) =>
        {
            if (id != PaneId) return;
            drawer.SetFloating(p == PanePlacement.Floating);
            if (toggle != null) toggle.IsChecked = p != PanePlacement.Hidden;
            ShownChanged?.Invoke(p != PanePlacement.Hidden);
        };

        // Seed the checked state so we don't wait for the next Changed to settle it.
        if (toggle != null) toggle.IsChecked = drawer.IsVisible;

        // Meters refresh ten times a second, but only while the panel is effectively visible, so a
        // hidden or collapsed drawer costs one visibility check per tick.
        _tick.Tick += (_, _) => { if (drawer.Panel.IsEffectivelyVisible) drawer.Panel.Tick(); };
        _tick.Start();
    }

    /// <summary>Rail-button click → the open/closed toggle.</summary>
    public void Toggle() => _panes.Toggle(PaneId);

    /// <summary>Explicit open for the app's own logic — a no-op while shown.</summary>
    public void Show() { if (!IsShown) _panes.Toggle(PaneId); }

    /// <summary>Dev automation from environment variables:
    /// SELRERA_DEV_MIXER=open|meters|float|dock, SELRERA_DEV_PANELS (the shared token list:
    /// mixer, mixermeters, mixerfloat, mixerdock), SELRERA_DEV_MIXERFLOAT=1 (undock into floating after
    /// 300ms) and SELRERA_LAB_AUDIO=1 (the old name for mixer-open, kept). Dock together with float
    /// redocks after 3s, proving the round trip. Call once the app and its panes are wired.</summary>
    public void ApplyDevHooks()
    {
        // An unset variable reads as an empty string, so every later Contains, TryParse and Length
        // test simply fails instead of throwing.
        static string Env(string n) => Environment.GetEnvironmentVariable(n) ?? "";
        string mix = Env("SELRERA_DEV_MIXER");
        // SELRERA_DEV_PANELS is the shared token list; the older mixer-specific names below still work.
        string panels = Env("SELRERA_DEV_PANELS");
        // Contains is a plain substring test, so a panels token such as "mixermeters" or
        // "mixerfloat" also matches "mixer" and opens the pane.
        bool open = mix.Contains("open") || panels.Contains(PaneId) || Env("SELRERA_LAB_AUDIO") == "1";
        bool meters = mix.Contains("meters") || panels.Contains("mixermeters");
        // Float implies open: Show runs first so there is a pane to undock.
        bool dev = mix.Contains("float") || panels.Contains("mixerfloat") || Env("SELRERA_DEV_MIXERFLOAT") == "1";
        bool dock = mix.Contains("dock") || panels.Contains("mixerdock");
        if (open || dev) Show();
        if (meters) _drawer.SetMetersOn(true);
        // The 300ms delay lets the Show placement settle first. The inner check skips the switch
        // if the pane went floating in the meantime.
        if (dev && !IsFloating)
            global::Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            { if (!IsFloating) _panes.Set(PaneId, PanePlacement.Floating, true); }, TimeSpan.FromMilliseconds(300));
        // Dock alone does nothing. It only redocks, 3s later, a pane that the float hook undocked.
        if (dev && dock)
            global::Avalonia.Threading.DispatcherTimer.RunOnce(() => _panes.Set(PaneId, PanePlacement.Docked, true),
                TimeSpan.FromSeconds(3));

        // SELRERA_DEV_BUSASSIGN=<stripIdx> opens that strip's assign popover 6s after the app is up.
        var panel = _drawer.Panel;
        if (int.TryParse(Env("SELRERA_DEV_BUSASSIGN"), out int strip))
            global::Avalonia.Threading.DispatcherTimer.RunOnce(() => panel.DevOpenAssign(strip), TimeSpan.FromSeconds(6));
        // SELRERA_DEV_BUSSCRIPT=<script> hands a dev script to the mixer panel after 6s.
        string script = Env("SELRERA_DEV_BUSSCRIPT");
        if (script.Length > 0)
            global::Avalonia.Threading.DispatcherTimer.RunOnce(() => panel.DevRun(script), TimeSpan.FromSeconds(6));

        // SELRERA_DEV_BUSMOVE=<stripIdx>:<targetId>:<targetParam> runs a scripted assign after 5s;
        // anything other than exactly three fields fires nothing.
        string[] mv = Env("SELRERA_DEV_BUSMOVE").Split(':');
        // Split always returns at least one field, so an unset variable yields one empty field and
        // fires nothing.
        if (mv.Length == 3 && int.TryParse(mv[0], out int mvStrip))
            global::Avalonia.Threading.DispatcherTimer.RunOnce(() => panel.DevAssign(mvStrip, mv[1], mv[2]), TimeSpan.FromSeconds(5));
    }
}
