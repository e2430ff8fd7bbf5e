namespace SelreRa.Core.Diagnostics;

/// <summary>
/// Watches a value that should change smoothly (a progress bar filling up, a
/// percentage) and reports when it flicks back: X, then Y, then X again. Handed the
/// value on every poll, it keeps the history of distinct values per name, which is
/// what lets it tell a flick from an ordinary change.
/// </summary>
public sealed class FlipDetector
{
    /// <summary>
    /// Longest span from the middle value to the return of the earlier value that still counts as a
    /// flip.
    /// </summary>
    private readonly double _windowMs;
    // A flip held shorter than this is not reported; a middle value shown for less
    // than one frame is invisible to a person.
    private readonly double _minVisibleMs;
    /// <summary>
    /// History for each name holds only distinct consecutive values. It grows for the life of the
    /// detector and is never trimmed.
    /// </summary>
    private readonly Dictionary<string, List<(string Value, double T)>> _history = new(StringComparer.Ordinal);

    public FlipDetector(double windowMs = 600, double minVisibleMs = 16)
    {
        _windowMs = windowMs;
        _minVisibleMs = minVisibleMs;
    }

    /// <summary>
    /// Timestamps are expected to rise. An earlier tMs makes tMs - tb negative, which fails the
    /// minimum-visible test, so nothing is reported.
    /// </summary>
    public IReadOnlyList<Flip> Record(string name, string value, double tMs)
    {
        if (!_history.TryGetValue(name, out var h)) _history[name] = h = new();

        // The same value reported again is nothing.
        if (h.Count > 0 && h[^1].Value == value) return Array.Empty<Flip>();

        // With the defaults, the sequence 40@0, 41@100, 40@150 is a flip: the middle value was
        // held 50 ms, which falls between 16 and 600.
        h.Add((value, tMs));

        // The last three distinct values, in order: X, then Y, then X again inside
        // the window. That is the whole definition of a flip.
        if (h.Count >= 3)
        {
            var (a, _)  = h[^3];
            var (b, tb) = h[^2];
            // Both limits are inclusive. Only the middle value's hold time is measured, not the
            // age of the first value.
            if (a == value && tMs - tb <= _windowMs && tMs - tb >= _minVisibleMs)
                return new[] { new Flip(name, a, b, tb, tMs) };
        }
        return Array.Empty<Flip>();
    }
}

public sealed record Flip(string Name, string From, string To, double AtMs, double BackAtMs)
{
    /// <summary>
    /// Time the middle value was visible, measured from its arrival until the earlier value came
    /// back.
    /// </summary>
    public double HeldMs => BackAtMs - AtMs;

    public override string ToString()
        => $"{Name}: {From} -> {To} -> {From} (the middle value showed for {HeldMs:0} ms)";
}
