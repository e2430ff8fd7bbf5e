/*
 * Immutable records describe a project: its media entries, its sequences with track and item
 * counts, and clip references whose tick positions convert to seconds.
 */
using System.Collections.Generic;

namespace SelreRa.Core.Decut.Nle;

public sealed record PremiereMedia(
    string Uid,
    string? ActualPath,
    string? FilePath,
    string? RelativePath,
    string? Title)
{
    /// <summary>
    /// Prefers ActualPath and falls back to FilePath, so it is null only when both are;
    /// RelativePath is never consulted.
    /// </summary>
    public string? Path => ActualPath ?? FilePath;
}

public sealed record PremiereReference(
    string SequenceName,
    string SequenceUid,
    string? TrackKind,
    int TrackIndex,
    int ItemIndex,
    long StartTicks,
    long EndTicks,
    long SourceInTicks,
    long SourceOutTicks,
    string ClipName,
    string? SourceKind,
    string? MediaUid,
    string? MediaPath,
    string? MediaRelativePath,
    string? MediaTitle)
{
    /// <summary>
    /// Ticks stay as stored; each of these converts through PremiereTime.Seconds on every read,
    /// with nothing cached.
    /// </summary>
    public double SequenceStart => PremiereTime.Seconds(StartTicks);
    public double SequenceEnd => PremiereTime.Seconds(EndTicks);
    public double SourceIn => PremiereTime.Seconds(SourceInTicks);
    public double SourceOut => PremiereTime.Seconds(SourceOutTicks);
}

public sealed record PremiereSequence(
    string Uid,
    string Name,
    int VideoTracks,
    int AudioTracks,
    int Items);

/// <summary>
/// References repeat media uid, path and title as their own fields instead of holding a
/// PremiereMedia from Media.
/// </summary>
public sealed record PremiereProject(
    string Path,
    string? AppDataVersion,
    string? ProjectVersion,
    IReadOnlyList<PremiereMedia> Media,
    IReadOnlyList<PremiereSequence> Sequences,
    IReadOnlyList<PremiereReference> References);
