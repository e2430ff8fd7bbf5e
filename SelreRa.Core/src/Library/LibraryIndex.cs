namespace SelreRa.Core.Library;

/// <summary>Identity of one mounted export.</summary>
public sealed record VolumeInfo(
    string MountPoint, string Uuid, string UuidSource, string MountSource,
    string Label, string FsType, bool IsNetwork);

/// <summary>One file already recorded in the index.</summary>
public sealed record KnownFile(
    long FileId, string RelPath, long SizeBytes, long MtimeNs, long? FsFileId,
    byte[]? SampledHash, bool Present);

/// <summary>One file from the mount walk.</summary>
public sealed record FoundFile(
    string RelPath, string Name, long SizeBytes, long MtimeNs, long? BirthNs,
    long? FsFileId, string Kind);
