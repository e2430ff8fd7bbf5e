namespace SelreRa.Core.Proof;

/// <summary>
/// Result of a forced-fail proof generation run.
/// </summary>
/// <param name="Success">True if the proof was built without abort.</param>
/// <param name="OutputPath">Absolute path to the rebuilt .mxf (or empty on failure).</param>
/// <param name="ManifestPath">Absolute path to the sidecar proof.json (or empty on failure).</param>
/// <param name="ErrorMessage">Human-readable error message when Success is false.</param>
/// <param name="Manifest">Typed manifest payload for downstream consumers.</param>
/// <param name="GeneratedRecipeCount">Count of recipes that successfully fired.</param>
/// <param name="SkippedRecipeCount">Count of recipes whose match condition wasn't met (e.g. flashing in audio-only sources).</param>
public sealed record ProofRunResult(
    bool Success,
    string OutputPath,
    string ManifestPath,
    string ErrorMessage,
    ProofManifest Manifest,
    int GeneratedRecipeCount,
    int SkippedRecipeCount);
