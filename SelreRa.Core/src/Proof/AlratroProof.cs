/*
 * Immutable records describe a proof run. A ViolationRecipe describes one violation window and the
 * QC result it should produce, a ProofJob bundles the source and output paths, encode settings and
 * those recipes, RunProgress carries display state, and ProofManifest holds what ships beside the
 * artifact. Each constructor fills defaults so string and list members start non-null.
 */
using System.Collections.Generic;
using SelreRa.Core.Encoding;
using SelreRa.Core.QC;

namespace SelreRa.Core.Proof;

// === Data model ===

/// <summary>One seam violation the proof must force ffmpeg to produce.</summary>
public sealed record ViolationRecipe
{
    /// <summary>
    /// Defaults give a 2000 ms window starting at 0 ms that expects an Info event with an empty
    /// check id, and an empty Params dictionary.
    /// </summary>
    public ViolationRecipe()
    {
        DurationMs = 2000;
        ExpectedSeverity = QcSeverity.Info;
        ExpectEvent = true;
        Params = new Dictionary<string, string>();
        ExpectedCheckId = "";
        Label = "";
        RecipeId = "";
    }

    /// <summary>Stable test id, e.g. R5_rewind_global_timecode.</summary>
    public string RecipeId { get; init; }

    /// <summary>Friendly proof-panel caption.</summary>
    public string Label { get; init; }

    /// <summary>Violation start (ms).</summary>
    public long StartMs { get; init; }

    /// <summary>
    /// Window length in milliseconds, 2000 unless an initializer sets it.
    /// </summary>
    public long DurationMs { get; init; }
    /// <summary>
    /// Per-recipe string settings. The init accessor fixes only the dictionary reference, so
    /// entries can still be changed after construction.
    /// </summary>
    public Dictionary<string, string> Params { get; init; }

    /// <summary>What the QC service is expected to emit.</summary>
    public string ExpectedCheckId { get; init; }

    public QcSeverity ExpectedSeverity { get; init; }
    public bool ExpectEvent { get; init; }
}

/// <summary>Presentation state of a running proof.</summary>
public sealed record RunProgress(
    string Stage,
    int CurrentIndex,
    int TotalCount,
    string CurrentFile,
    string StatusMessage);

/// <summary>One unit of work for ProofRunner.</summary>
public sealed record ProofJob
{
    /// <summary>
    /// Defaults to prores_ks at bit depth 10, with empty strings and an empty recipe list. Spec is
    /// not assigned here.
    /// </summary>
    public ProofJob()
    {
        Recipes = new List<ViolationRecipe>();
        Codec = "prores_ks";
        BitDepth = 10;
        Creator = "";
        Notes = "";
        OutputPath = "";
        SourcePath = "";
    }

    public string SourcePath { get; init; }
    public string OutputPath { get; init; }
    /// <summary>
    /// The list itself stays mutable, so recipes can be added after the job is built.
    /// </summary>
    public List<ViolationRecipe> Recipes { get; init; }
    public EncodeSpec Spec { get; init; }
    public string Codec { get; init; }
    public int BitDepth { get; init; }
    public string Creator { get; init; }
    public string Notes { get; init; }
}

/// <summary>manifest.json as shipped next to a proof artifact.</summary>
public sealed record ProofManifest
{
    /// <summary>
    /// SchemaVersion starts at 2. SourceProbe is not assigned here, unlike the strings and lists.
    /// </summary>
    public ProofManifest()
    {
        SchemaVersion = 2;
        SourcePath = "";
        SourceSha256 = "";
        FfmpegVersion = "";
        CorpusId = "";
        Truth = new List<ManifestEntry>();
        ExpectedCuts = new List<ExpectedCut>();
        Creator = "";
        Notes = "";
        Summary = "";
    }

    public int SchemaVersion { get; init; }
    public string SourcePath { get; init; }
    public string SourceSha256 { get; init; }
    public ProofProbeSummary SourceProbe { get; init; }
    public string FfmpegVersion { get; init; }
    public string CorpusId { get; init; }
    public List<ManifestEntry> Truth { get; init; }
    public List<ExpectedCut> ExpectedCuts { get; init; }
    public string Creator { get; init; }
    public string Notes { get; init; }
    public string Summary { get; init; }
}
