using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreRa.Core.DCP;

/// <summary>
/// What this packager declares a delivery conforms to under the
/// interoperable Bv2.1 profile, composition by composition.
/// </summary>
public sealed record DcpConformance(
    [property: JsonPropertyName("bv21")] IReadOnlyList<DcpBv21Composition>? Bv21 = null)
{
    /// <summary>
    /// The compositions that have at least one clause recorded against them.
    /// </summary>
    public IEnumerable<DcpBv21Composition> Checked => (Bv21 ?? []).Where(c => c.Rules is { Count: > 0 });
}

/// <summary>One composition's entry in the Bv2.1 matrix.</summary>
/// <param name="State">
/// declared — the packager claims the profile for this CPL (no SMPTE
/// flavour failed); smpte — SMPTE, so not in scope; interop — RDD 52
/// applies to SMPTE CPLs only; error — the CPL could not be read.
/// </param>
/// <param name="Flavors">The SMPTE flavours this CPL declares, and how each fares.</param>
public sealed record DcpBv21Composition(
    [property: JsonPropertyName("cpl")] string? Cpl,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("profile")] string? Profile = null,
    [property: JsonPropertyName("rules")] IReadOnlyList<DcpBv21Rule>? Rules = null,
    [property: JsonPropertyName("summary")] DcpBv21Summary? Summary = null,
    [property: JsonPropertyName("flavors")] IReadOnlyList<DcpSmpteFlavor>? Flavors = null)
{
    /// <summary>True when this packager declares the interoperable profile for this CPL.</summary>
    public bool Declared => State == "declared";

    /// <summary>
    /// Any State other than the three listed, including null, reads as "could not be read", so an
    /// unrecognised value is reported as an unreadable CPL.
    /// </summary>
    public string StateWords => State switch
    {
        "declared" => "declares the Bv2.1 profile",
        "smpte" => "SMPTE, does not declare the Bv2.1 profile",
        "interop" => "Interop: RDD 52 does not apply",
        _ => "could not be read",
    };
}

/// <summary>
/// One clause of RDD 52. <paramref name="State" /> is conforms,
/// does_not_conform, not_applicable, or not_checked.
/// </summary>
public sealed record DcpBv21Rule(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("clause")] string? Clause,
    [property: JsonPropertyName("keyword")] string? Keyword,
    [property: JsonPropertyName("requirement")] string? Requirement,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("detail")] string? Detail = null,
    [property: JsonPropertyName("findings")] IReadOnlyList<string>? Findings = null,
    [property: JsonPropertyName("sampled")] bool? Sampled = null)
{
    /// <summary>
    /// Static so a label can be produced from a bare state string; null or any unknown state, such
    /// as a misspelled one, falls through to "Not checked" rather than failing.
    /// </summary>
    public static string Words(string? state) => state switch
    {
        "conforms" => "Conforms",
        "does_not_conform" => "Does not conform",
        "not_applicable" => "Does not apply",
        _ => "Not checked",
    };
}

/// <summary>
/// Counts of the CPL's rules by state, with the same four keys the rule states use; the record
/// itself does not check that they add up to the number of rules.
/// </summary>
public sealed record DcpBv21Summary(
    [property: JsonPropertyName("conforms")] int Conforms,
    [property: JsonPropertyName("does_not_conform")] int DoesNotConform,
    [property: JsonPropertyName("not_applicable")] int NotApplicable,
    [property: JsonPropertyName("not_checked")] int NotChecked);

/// <summary>One SMPTE flavour's entry in a CPL's <c>flavors</c> block.</summary>
public sealed record DcpSmpteFlavor(
    [property: JsonPropertyName("flavor")] string? Flavor,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("failed")] IReadOnlyList<string>? Failed = null,
    [property: JsonPropertyName("not_checked")] IReadOnlyList<string>? NotChecked = null)
{
    /// <summary>
    /// Only "met" and "met_as_checked" count as success; null or any other state, including an
    /// unknown one, is shown as "Not met", the opposite default to rule states, which fall back to
    /// "Not checked".
    /// </summary>
    public string Words => State switch
    {
        "met" => "Met",
        "met_as_checked" => "Met as far as checked",
        _ => "Not met",
    };
}
