namespace SelreRa.Core.Library;

/// <summary>
/// Per-call timeouts and tool paths for library child processes.
/// </summary>
public sealed class LibraryChildLimits
{
    public TimeSpan FrameTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan ProbeTimeout  { get; init; } = TimeSpan.FromSeconds(60);
    public string? FfmpegPath     { get; init; }
    public string? FfprobePath    { get; init; }
}

/// <summary>Child exited abnormally (crash).</summary>
public sealed class LibraryChildCrashException : Exception
{
    public int ExitCode { get; }
    /// <summary>
    /// The tail is trimmed so trailing newlines from captured output don't end the message.
    /// </summary>
    public LibraryChildCrashException(string tool, int exit, string tail)
        : base($"{tool} died with exit {exit}: {tail.Trim()}") => ExitCode = exit;
}

/// <summary>Child went over its memory limit and was killed.</summary>
public sealed class LibraryChildMemoryException : Exception
{
    public LibraryChildMemoryException(string tool, long bytes)
        : base($"{tool} passed the memory limit ({bytes >> 20} MB) and was killed") { }
}
