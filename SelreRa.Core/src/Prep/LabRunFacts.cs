using System.Globalization;

namespace SelreRa.Core.Prep;

/// <summary>
/// What the header strip under Train shows about a training run.
/// </summary>
public sealed record LabRunFacts(
    string? Architecture,
    int? EpochsMax,
    int EpochsRun,
    int? BestEpoch,
    double? BestValLoss,
    double? BestTop1,
    double? BestMinRecall,
    string? Status,
    string Source)
{
    /// <summary>No run loaded, so every text is empty.</summary>
    public static readonly LabRunFacts Empty =
        new(Architecture: null, EpochsMax: null, EpochsRun: 0,
            BestEpoch: null, BestValLoss: null, BestTop1: null, BestMinRecall: null,
            Status: null, Source: "");

    /// <summary>"38 of 300". The strip says what ran, not just what asked to run.</summary>
    public string EpochsText => EpochsMax is { } max && EpochsRun != 0
        ? $"{EpochsRun} of {max}"
        : EpochsRun != 0 ? EpochsRun.ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Invariant culture keeps the strip's numbers the same on every machine locale.
    /// </summary>
    public string BestEpochText => BestEpoch?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Four decimals match the loss shown on the running training card.
    /// </summary>
    public string ValLossText => BestValLoss is { } v ? v.ToString("0.0000", CultureInfo.InvariantCulture) : "";
}
