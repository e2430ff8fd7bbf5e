using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

/// <summary>The whole status vector in one snapshot. Every field that can carry
/// a backend string is UntrustedText. The optional trailing fields carry
/// presentation details (connected identity, build, tab, memory use) and
/// <c>Jobs</c> lists the running jobs.</summary>
public sealed record AppStatusDto(
    int DtoVersion,
    string AppVersion,
    string Tier,
    bool AppConnected,
    string AppState,
    UntrustedText OpenPackage,
    bool ShowOwnsDeck,
    bool ModalOpen,
    IReadOnlyList<JobSummaryDto> Jobs,
    UntrustedText ConnectedAs = null,
    string Build = null,
    string Tab = null,
    long? MemoryMb = null);
