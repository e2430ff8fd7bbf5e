namespace SelreRa.Core.Proof;

/// <summary>
/// Result of a forced-fail proof generation run.
/// </summary>
/// <param name="Ok">True if the proof was built without abort.</param>
/// <param name="OutputPath">Absolute path to the rebuilt .mxf (or empty on failure).</param>
/// <param name="ManifestPath">Absolute path to the sidecar proof.json (or empty on failure).</param>
/// <param name="Error">Human-readable error message when Ok is false.</param>
/// <param name="Manifest">Typed manifest payload for downstream consumers.</param>
/// <param name="RecipesGenerated">Count of recipes that successfully fired.</param>
/// <param name="RecipesSkipped">Count of recipes whose match condition wasn't met (e.g. flashing in audio-only sources).</param>
public sealed record ProofRunResult(
    bool Ok,
    string OutputPath,
    string ManifestPath,
    string Error,
    ProofManifest Manifest,
    int RecipesGenerated,
    int RecipesSkipped);
