namespace SelreRa.Core.Common;

/// <summary>
/// A log that remembers only its most recent lines: by default the most recent
/// 500, and the oldest line is dropped when the limit is passed.
/// </summary>
public sealed class BoundedLog
{
    private readonly Queue<string> _lines = new();

    public BoundedLog(int capacity = 500)
    {
        // Zero would drop every line as it was added.
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity), "capacity must be at least 1");
        Capacity = capacity;
    }

    public int Capacity { get; }

    /// <summary>Lines currently held.</summary>
    public int Count => _lines.Count;

    /// <summary>How many lines have fallen off since the last Clear.</summary>
    public long Dropped { get; private set; }

    public void Add(string? line)
    {
        _lines.Enqueue(line ?? "");
        // A loop rather than one dequeue, though with one line added per call it runs at most
        // once.
        while (_lines.Count > Capacity) { _lines.Dequeue(); Dropped++; }
    }

    public void Clear() { _lines.Clear(); Dropped = 0; }

    /// <summary>Oldest first, ready for a viewer that appends line by line.</summary>
    public IReadOnlyCollection<string> Lines => _lines;

    public string Text(string newline = "\n") => string.Join(newline, _lines);
}
