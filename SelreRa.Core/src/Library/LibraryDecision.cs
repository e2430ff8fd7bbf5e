namespace SelreRa.Core.Library;

/// <summary>
/// One recorded relationship between two files. A decision ties to file
/// content (size + content key) on each side, with the paths, ids and epochs
/// it was seen at kept alongside.
/// </summary>
public sealed record LibraryDecision(
    string Subject,
    string Decision,
    byte[] AContentKey,
    byte[] BContentKey,
    long ASizeBytes,
    long? BSizeBytes,
    string DecidedBy,
    string AppVersion,
    string? Note = null,
    long? SupersedesId = null,
    string? ToolViewJson = null,
    long? AFileId = null,
    long? BFileId = null,
    string? APath = null,
    string? BPath = null,
    long? AEpoch = null,
    long? BEpoch = null,
    string? DecidedUtc = null);
