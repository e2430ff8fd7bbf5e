namespace SelreRa.Core.Library;

/// <summary>
/// What a walk reports along the way, so the caller can show it is alive on a
/// drive that takes minutes.
/// </summary>
public sealed record WalkProgress(int Files, int Directories, string CurrentDirectory);

/// <summary>What a walk is asked to do.</summary>
/// <remarks>
/// A caller that needs only names turns off reading file ids. <c>ReportEvery</c>
/// bounds how often the caller is interrupted.
/// </remarks>
public sealed record WalkOptions(bool ReadFileIds = true, int ReportEvery = 2000);

/// <summary>The tree below a root, flat.</summary>
/// <remarks>
/// <see cref="Completed"/> says whether the walk reached every entry or was
/// cancelled.
///
/// Failures are data rather than exceptions: a half-readable drive is a result
/// with <c>Errors</c> nonzero, not a dead button.
/// </remarks>
public sealed record WalkResult(
    IReadOnlyList<FoundFile> Files,
    bool Completed,
    int Directories,
    int Errors,
    long MedianMicrosPerEntry,
    IReadOnlyList<string>? ErrorPaths);
