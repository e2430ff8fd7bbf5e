namespace SelreRa.Core.Prep;

/// <summary>
/// The part of a model's lineage that is about what it was made of and from - rendered into
/// the release record by ModelReleaseNote.
///
/// Every field is a plain string, and "not recorded" is a legitimate value: what was not kept
/// is not kept - rather than a guessed value. A note that reads "not recorded" is doing its
/// job; one that guessed would be worse.
///
/// Sources names where each field came from: "onnx" (metadata baked into the exported
/// file - ModelReleaseNote.ReadOnnxMetadata), "run.json" (the training run folder),
/// or "none".
/// </summary>
public sealed record ModelLineage(
    string StartingWeights,
    string DatasetFingerprint,
    string Trainer,
    string Device,
    string Precision,
    string RunId,
    string WeightsLicence,
    IReadOnlyDictionary<string, string> Sources);
