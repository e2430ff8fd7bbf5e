/*
 * Plain records for matching each reel's picture and optional sound uuids against candidate
 * package folders and their asset maps.
 */
using System.Collections.Generic;
using System.IO;

namespace SelreRa.Core.DCP;

public sealed record ReelAssetRef(int ReelIndex, string PictureUuid, string? SoundUuid);
public sealed record CandidatePackage(string Folder, IReadOnlyDictionary<string, string> AssetMap);
/// <summary>
/// Path and SourceFolder are nullable, with Resolved as a separate flag.
/// </summary>
public sealed record ResolvedAsset(int ReelIndex, string Kind, string Uuid,
    string? Path, string? SourceFolder, bool Resolved);
