/*
 * Declares the closed sets of states the DCP code reports in: check and hash results, ISDCF naming
 * matches, proxy generation and use, playback health, dependency readiness and validation
 * outcomes. No member takes an explicit value except where noted, so each enum's first member is
 * what an unassigned field of that type holds.
 */
namespace SelreRa.Core.DCP;

public enum AccessState { Carried, NotCarried, Advisory, Mismatch, NotChecked }

public enum AssetHashStatus { Verified, Mismatch, NotChecked, Missing, Unattributed }

public enum BatchSkipReason { NotDcp, AlreadyCurrent }

/// <summary>
/// Auto is last, so the default value of this enum is AutoBarTop, not Auto.
/// </summary>
public enum BurnInAnchor
{
    AutoBarTop,
    AutoBarBottom,
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
    Auto,
}

/// <summary>
/// Orphaned is an alias holding the same value as Orphan, so the two compare equal and a switch
/// cannot tell them apart.
/// </summary>
public enum CheckRowStatus { Pass, Fail, Skipped, Orphan, Orphaned = Orphan }

public enum DcpDependencyStatus { Ready, ScriptExtractionFailed, MissingClairmeta, NoPython, Cancelled }

public enum DcpDocumentKind { Cpl, AssetMap, Pkl, VolIndex }

public enum DcpProgressKind
{
    LogLine,
    PhaseProgress,
    CheckStarted,
    CheckDone,
    ChecksDiscovered,
    Plan,
    HashProgress,
}

public enum DependencyStopStrip { LeaveAlone, RestorePackage, RestoreProblem, Clear }

public enum FilmTitleSource { FullTitle, DcncAbbreviation, None }

public enum FourKMode { Auto, Full, Half }

public enum IsdcfCorrelation { Unknown, NotApplicable, Verified, Mismatch, Inferred, Missing, Unrecognized }

public enum IsdcfMismatchSeverity { None, Advisory, Error }

public enum IsdcfSegmentKind { Plain, Separator, Verified, Mismatch, Advisory, Unrecognized, Inferred, Descriptive }

public enum OvPairingState { OvSelfContained, VfResolved, VfAmbiguous, VfUnresolved, OvIncomplete }

public enum PlaybackHealthKind { NotEnoughData, KeepsUp, Marginal, CantKeepUp }

public enum PlaybackImpact { WillNotPlay, MayFail, Glitch, BestPractice, Cosmetic, ToolIssue, Note }

public enum ProxyAudioLayout { None, Multichannel51, LoRoStereo }

public enum ProxyBinding { Matches, OtherComposition, PictureDiffers, Unverifiable }

public enum ProxyItemState { Waiting, Encoding, Created, AlreadyCurrent, Failed, Canceled }

public enum ProxyPlayReason { ShowChoseSource, ItemOptedOut, NoProxy, ProxyStale, ProxyGenerating, ProxyUsed }

public enum ProxyPlaySource { Source, Proxy }

public enum ProxyRunState { Running, Done, DoneWithFailures, Failed, Canceled }

public enum ProxySourceState { Current, Orphaned, Stale, Offline }

/// <summary>
/// Same members in the same order as SpaceVerdict, so a cast by underlying value maps each one to
/// its namesake, though the two types are distinct.
/// </summary>
public enum ProxySpaceVerdict { Fits, Tight, Refuse, Unknown }

public enum ReportSection { Conformance, Package, Loudness, Assets, Signatures, Kdm, ReviewNotes, Naming }

public enum RunVerdictKind { NotRun, Pass, Errors, RunFailed, Incomplete, NotValidated }

public enum SkipClass { NotApplicable, DisabledByOperator, DidNotRun }

public enum StatusSegmentAction
{
    None,
    ShowResults,
    ShowErrors,
    ShowWarnings,
    ShowInfo,
    ShowNotes,
    ShowReasons,
    ShowChecks,
}

public enum StorageKind { Unknown, Local, External, Network }

public enum SubtitleUnwrapOutcome { NotApplicable, Decrypted, Failed }

/// <summary>
/// Unknown is -1, so an unassigned field reads as Nominal rather than Unknown; the known levels
/// rise from 0 to 3.
/// </summary>
public enum ThermalLevel
{
    Unknown = -1,
    Nominal = 0,
    Fair = 1,
    Serious = 2,
    Critical = 3,
}

/// <summary>
/// Completed is the zero value, so an outcome field left unassigned reads as Completed.
/// </summary>
public enum ValidationOutcomeKind
{
    Completed,
    PackageNotFound,
    NoComposition,
    CompositionUnreadable,
    EngineMissing,
    Cancelled,
    Failed,
    RequestSuperseded,
}

public enum VerdictSurface { App, Report }
