namespace SelreRa.Core.Telemetry;

/// <summary>
/// Raw readings for the Deliver telemetry panel: delivery/render performance, machine (process CPU,
/// memory, disk) readings, and the analysis run state with its diagnostic counts.
/// </summary>
public sealed record DeliverTelemetryInput(
    bool Loaded,
    bool Playing,
    double DeliveredFps,
    double TargetFps,
    double MeanMs,
    double WorstMs,
    int    Late,
    int    WindowFrames,
    // Machine telemetry; Ok = false means the reading is unavailable.
    double CpuPct,
    bool   CpuOk,
    double MemPct,
    bool   MemOk,
    int    MemPressure,
    double DiskMBps,
    bool   DiskOk,
    // Analysis run + diagnostic counts.
    string RunState,
    string RunVerdict,
    string Elapsed,
    int    Critical,
    int    Error,
    int    Warning,
    int    Info,
    int    GroupsRan,
    int    GroupsNotRun,
    // Optional telemetry slices.
    DeliverMachineInput?  Machine  = null,
    DeliverAnalysisInput? Analysis = null);

/// <summary>
/// Optional machine slice attached to DeliverTelemetryInput; when absent the panel has only the
/// process CPU, memory and disk readings. GpuOk = false means GpuPct and GpuMemMb are unavailable,
/// and a null SpeedLimitPct means no speed-limit reading, not zero.
/// </summary>
public sealed record DeliverMachineInput(
    double AppMemMb,
    double AppMemPeakMb,
    double AppCpuPct,
    bool   GpuOk,
    double GpuPct,
    double GpuMemMb,
    int?   SpeedLimitPct,
    bool   ThermalOk);
