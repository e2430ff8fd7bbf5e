/*
 * Declares immutable records that System.Text.Json fills from JSON, binding each constructor
 * parameter to the camelCase key named in its JsonPropertyName attribute; one record summarises a
 * delivery and the other tallies a package's checks, each carrying lists of nested records.
 */
using System.Text.Json.Serialization;

namespace SelreRa.Core.DCP;

/// <summary>
/// Ovs defaults to null, so a delivery built without that list leaves it null; OvCount is a
/// separate value and is not computed from Ovs.
/// </summary>
internal sealed record PyDelivery(
    [property: JsonPropertyName("isDelivery")]          bool   IsDelivery,
    [property: JsonPropertyName("role")]                string Role,
    [property: JsonPropertyName("vfName")]              string VfName,
    [property: JsonPropertyName("ovCount")]             int    OvCount,
    [property: JsonPropertyName("ovsAllSound")]         bool   OvsAllSound,
    [property: JsonPropertyName("externalRefsResolved")] bool   ExternalRefsResolved,
    [property: JsonPropertyName("headline")]            string Headline,
    [property: JsonPropertyName("ovs")]                 List<PyDeliveryOv>? Ovs = null
);

/// <summary>
/// TotalChecks and PassedChecks are stored as given rather than counted from Results, and
/// SkippedChecks is nullable, so readers must handle it being null.
/// </summary>
internal sealed record PyPackage(
    [property: JsonPropertyName("name")]          string            Name,
    [property: JsonPropertyName("role")]          string            Role,
    [property: JsonPropertyName("path")]          string            Path,
    [property: JsonPropertyName("totalChecks")]   int               TotalChecks,
    [property: JsonPropertyName("passedChecks")]  int               PassedChecks,
    [property: JsonPropertyName("results")]       List<PyCheckResult> Results,
    [property: JsonPropertyName("skippedChecks")] List<PySkippedCheck>? SkippedChecks
);
