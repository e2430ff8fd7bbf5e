namespace SelreRa.Core.Library;

/// <summary>
/// rank-file-1 — the file schema the ranker gets: the probe measurements plus
/// the ingest identity fields. RelPath is empty for a direct file ingest.
/// </summary>
public sealed record RankFile(
    long FileId,
    string Name,
    long SizeBytes,
    string Integrity,
    long DurationUs,
    double Fps,
    string Codec,
    string Profile,
    int Width,
    int Height,
    int SarNum,
    int SarDen,
    int BitDepth,
    string Chroma,
    long BitrateBps,
    bool ColorComplete,
    int RootPriority,
    long FrameCount,
    string AudioCodec,
    int AudioChannels,
    int AudioRate,
    long? StartTcUs,
    string RelPath = "")
{
    /// <summary>File label: leaf name [+ "in folder"].</summary>
    public string Label => !string.IsNullOrEmpty(RelPath) && RelPath.Contains('/')
        ? Name + " in " + RelPath[..RelPath.LastIndexOf('/')]
        : Name;
}
