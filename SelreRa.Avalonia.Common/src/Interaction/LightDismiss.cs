using System;
using Avalonia;
using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>
/// A window that dismisses itself when it loses focus must not do so while it has opened a system picker of its own:
/// a hold marks it for the picker's lifetime. Holds nest.
/// </summary>
public static class LightDismiss
{
    private static readonly AttachedProperty<int> HoldsProperty =
        AvaloniaProperty.RegisterAttached<Window, int>("Holds", typeof(LightDismiss));

    /// <summary>Whether anything holds <paramref name="w"/> open now.</summary>
    public static bool IsHeld(Window w) => w.GetValue(HoldsProperty) > 0;

    public static IDisposable Hold(Window w)
    {
        w.SetValue(HoldsProperty, w.GetValue(HoldsProperty) + 1);
        return new Release(w);
    }

    private sealed class Release(Window w) : IDisposable
    {
        private Window? _window = w;

        public void Dispose()
        {
            if (_window is null) return;
            _window.SetValue(HoldsProperty, Math.Max(0, _window.GetValue(HoldsProperty) - 1));
            _window = null;
        }
    }
}
