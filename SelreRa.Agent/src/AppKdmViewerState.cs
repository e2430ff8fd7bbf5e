/*
 * Immutable records carrying KDM key status and viewer playback state, plus a command record whose
 * optional fields default to null when not supplied.
 */
using System.Collections.Concurrent;
using SelreRa.Core.DCP;

namespace SelreRa.Agent;

// === kdm.*/viewer.* params & state ===
public sealed record AppKdmKey(string KeyType, string KeyId, bool MatchesOpenPackage, string Validity, string ValidityPhrase);
/// <summary>
/// Loaded and SignerLink sit outside the positional constructor, so they are set through an
/// initializer or a with expression.
/// </summary>
public sealed record AppKdmState(
    string LoadedTitle, string Status, string PackageStatus,
    IReadOnlyList<AppKdmKey> Keys, IReadOnlyList<string> MissingKeyIds,
    string DeviceThumbprint, string DeviceValidity, string DeviceError)
{
    /// <summary>
    /// Defaults to an empty array rather than null when not set.
    /// </summary>
    public IReadOnlyList<LoadedKdm> Loaded { get; init; } = Array.Empty<LoadedKdm>();
    public KdmSignerLink? SignerLink { get; init; }
}
public sealed record AppViewerState(
    string OpenPackage, int CplIndex, string Engine, bool Playing,
    long Frame, long TotalFrames, double Fps, string Timecode, int Speed,
    bool Reverse, string PreviewNote, string Blocked);

// Record-type params for command handlers.
public sealed record ViewerCommand(string Action, long? Frame = null, int? Frames = null, int? Speed = null, bool Reverse = false);
