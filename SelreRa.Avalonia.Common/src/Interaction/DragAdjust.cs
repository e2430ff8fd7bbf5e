using Avalonia.Input;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>The drag modifiers every value drag shares: Shift moves coarse (a second at a time), ⌘/Ctrl gears down (finer).</summary>
public static class DragAdjust
{
    public static bool IsCoarse(KeyModifiers m) => m.HasFlag(KeyModifiers.Shift);

    public static bool IsGearDown(KeyModifiers m) => m.HasFlag(KeyModifiers.Meta) || m.HasFlag(KeyModifiers.Control);
}
