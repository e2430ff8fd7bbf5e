using System.Collections.Generic;

namespace SelreRa.Core.QC;

/// Checks still being calibrated: their findings are listed but not
/// counted.
public static class ExperimentalChecks
{
    public const string LabelSuffix = " (experimental)";

    /// <summary>
    /// Ordinal comparison: check IDs must match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> Ids = new(System.StringComparer.Ordinal)
    {
        "artifact.banding",
        "artifact.macroblocking",
    };

    public static bool IsExperimental(string? checkId) => checkId != null && Ids.Contains(checkId);

    /// The scan summary sentence (empty when nothing was withheld).
    public static string Sentence(int count) => count > 0
        ? $" {count} experimental finding{(count == 1 ? "" : "s")} (banding, macroblocking) listed but not counted: those checks are still being calibrated."
        : "";
}
