/*
 * Contract for reaching the application: whether it is attached, its version, a state snapshot,
 * deck state and optional feature interfaces.
 */
using SelreRa.Core.DCP;

namespace SelreRa.Agent;

public sealed record AppSnapshot(string State, string OpenPackagePath, bool ModalOpen);

public interface IAppBridge
{
    bool IsAttached { get; }
    string AppVersion { get; }
    AppSnapshot Snapshot();
    DeckState DeckState();

    /// <summary>
    /// These members return null by default, so an implementer may skip them and callers must
    /// null-check each feature.
    /// </summary>
    string EngineVersion => null;
    string ReviewDirectory => null;
    IAppValidationRunner AppValidation => null;
    IAppAudio AppAudio => null;
    IAppPlaylist AppPlaylist => null;
    IAppViewer AppViewer => null;
    IAppTools AppTools => null;
    IAppInspect AppInspect => null;
    IAppSettings AppSettings => null;
    IAppReview AppReview => null;
}
