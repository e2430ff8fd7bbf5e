using System;
using System.Collections.Generic;
using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>
/// While a dialog is up over a window, the window's own content takes no pointer input, so a click that slips past
/// the dialog (a second screen, a dock click) cannot act behind it. Nested dialogs count; the last one out restores.
/// </summary>
public static class ModalOwnerShield
{
    private static readonly Dictionary<Window, (int Depth, bool WasHitTestVisible)> Shielded = new();

    public static IDisposable Enter(Window? owner)
    {
        if (owner?.Content is not Control content) return new Scope(null);
        if (Shielded.TryGetValue(owner, out var s)) Shielded[owner] = (s.Depth + 1, s.WasHitTestVisible);
        else
        {
            Shielded[owner] = (1, content.IsHitTestVisible);
            content.IsHitTestVisible = false;
        }
        return new Scope(owner);
    }

    private static void Leave(Window owner)
    {
        if (!Shielded.TryGetValue(owner, out var s)) return;
        if (s.Depth > 1) { Shielded[owner] = (s.Depth - 1, s.WasHitTestVisible); return; }
        Shielded.Remove(owner);
        if (owner.Content is Control content) content.IsHitTestVisible = s.WasHitTestVisible;
    }

    private sealed class Scope(Window? owner) : IDisposable
    {
        private Window? _owner = owner;

        public void Dispose()
        {
            if (_owner is null) return;
            Leave(_owner);
            _owner = null;
        }
    }
}
