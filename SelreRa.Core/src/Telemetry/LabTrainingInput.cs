namespace SelreRa.Core.Telemetry;

/// <summary>
/// The readings of one training run: its state, epoch counter against its
/// maximum, the last and best top-1 accuracy and the last loss when measured,
/// the elapsed seconds, the architecture and compute device, and the measured
/// seconds per epoch when known.
/// </summary>
public sealed record LabTrainingInput(
    bool Running,
    int Epoch,
    int MaxEpochs,
    double? LastTop1,
    double? BestTop1,
    double? LastLoss,
    double ElapsedSeconds,
    string Architecture,
    string Device,
    double? SecondsPerEpoch = null);
