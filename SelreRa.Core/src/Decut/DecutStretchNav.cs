namespace SelreRa.Core.Decut;

/// <summary>
/// Next/Previous step through the stretches, or through only the differences when
/// difference-only navigation is selected.
/// </summary>
public static class DecutStretchNav
{
    /// <param name="current">index of the current stretch, or -1 for none.</param>
    /// <param name="direction">+1 for next, -1 for previous.</param>
    /// <param name="differencesOnly">skip Match stretches.</param>
    /// <returns>the target index, or <paramref name="current"/> when there is nowhere to go.</returns>
    public static int Step(IReadOnlyList<DecutStretch> stretches, int current, int direction, bool differencesOnly)
    {
        if (stretches.Count == 0) return -1;
        int d = direction >= 0 ? 1 : -1;
        // With nothing selected, next starts at the first stretch and previous at the last, both
        // counting that stretch itself.
        int i = current < 0 ? (d > 0 ? 0 : stretches.Count - 1) : current + d;
        while (i >= 0 && i < stretches.Count)
        {
            // Any direction other than +1 and -1 is treated by its sign, with zero counting as
            // next.
            if (!differencesOnly || stretches[i].Kind != DecutStretchKind.Match) return i;
            i += d;
        }
        // When no later stretch qualifies the current index is kept, so -1 stays -1 when every
        // stretch is a Match in difference-only mode.
        return current; // nowhere to go — stay put
    }
}
