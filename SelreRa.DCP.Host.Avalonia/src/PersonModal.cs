namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// Tracks whether a person-centre modal is open. Ref-counted, so nested
/// open/close stays balanced.
/// </summary>
internal static class PersonModal
{
    private static int _depth;

    /// <summary>True while at least one person-centre modal is open.</summary>
    public static bool IsOpen => System.Threading.Volatile.Read(ref _depth) > 0;

    /// <summary>Marks a modal open; the returned scope marks it closed. Disposing it again has no further effect.</summary>
    public static IDisposable Enter()
    {
        // Increment happens before the scope exists, so every returned scope owns exactly one
        // count.
        System.Threading.Interlocked.Increment(ref _depth);
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            // Exchange lets only the first Dispose decrement, so a scope disposed twice cannot
            // drive the depth below the number of modals actually open.
            if (System.Threading.Interlocked.Exchange(ref _done, 1) == 0)
                System.Threading.Interlocked.Decrement(ref _depth);
        }
    }
}
