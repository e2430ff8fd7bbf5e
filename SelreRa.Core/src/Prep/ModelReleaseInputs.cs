namespace SelreRa.Core.Prep;

/// <summary>
/// The input for the release record - everything needed to render the record of the model:
/// what it was trained from, on what, and started from.
/// </summary>
public sealed record ModelReleaseInputs(
    string FileName,
    string Sha256,
    string ReleasedOn,
    string Architecture,
    int InputSize,
    IReadOnlyList<string> Classes,
    string RunName,
    string TrainedFromDataset,
    string StartingWeightsLabel,
    string SourcePath,
    string HeldOutTestSet,
    object? Recall,
    ModelLineage Lineage);
