using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreRa.Core.DCP;

/// <summary>
/// Positional record bound by System.Text.Json through its constructor: each JSON property maps to
/// the parameter with the matching JsonPropertyName. Parameters without a default must be present,
/// so the optional sections all default to null and older reports still load. A new field added
/// after Conformance needs a default too, or files lacking it stop deserializing. A null optional
/// field means the report predates that section, not that the check found nothing. Nullable ints
/// such as BypassedCount keep "absent" apart from zero. PassedChecks is stored as sent and is not
/// derived from Results here.
/// </summary>
internal sealed record PyReport(
    [property: JsonPropertyName("folderPath")]            string                         FolderPath,
    [property: JsonPropertyName("cplIndex")]              int                            CplIndex,
    [property: JsonPropertyName("totalChecks")]           int                            TotalChecks,
    [property: JsonPropertyName("passedChecks")]          int                            PassedChecks,
    [property: JsonPropertyName("results")]               List<PyCheckResult>            Results,
    [property: JsonPropertyName("counts")]                PyCounts                       Counts,
    [property: JsonPropertyName("completedAt")]           string                         CompletedAt,
    [property: JsonPropertyName("enabledCategories")]     List<string>                   EnabledCategories,
    [property: JsonPropertyName("checkProgress")]         Dictionary<string, PyCategoryProgress> CheckProgress,
    [property: JsonPropertyName("perCheck")]              Dictionary<string, PyPerCheck> PerCheck,
    [property: JsonPropertyName("skippedChecks")]         List<PySkippedCheck>           SkippedChecks,
    // Bypass / Silence count surface. Both default to null so older
    // report.json files deserialize without error.
    [property: JsonPropertyName("bypassedCount")]         int?                           BypassedCount = null,
    [property: JsonPropertyName("silencedCount")]         int?                           SilencedCount = null,
    // Pre-flight external-tool guard-rails. Both default to null so
    // older report.json files still deserialize.
    [property: JsonPropertyName("dependenciesOk")]        bool?                          DependenciesOk = null,
    [property: JsonPropertyName("dependencyError")]       string?                        DependencyError = null,
    // Delivery-manifest awareness surface. Both default to null so an
    // older report.json deserializes cleanly.
    [property: JsonPropertyName("delivery")]              PyDelivery?                    Delivery = null,
    [property: JsonPropertyName("packages")]              List<PyPackage>?               Packages = null,
    // Report schema version. Default null for back-compat with older
    // report.json files.
    [property: JsonPropertyName("reportSchema")]          int?                           ReportSchema = null,
    // SMPTE / Interop conformance summary.
    [property: JsonPropertyName("conformance")]           DcpConformance?                Conformance = null
);
