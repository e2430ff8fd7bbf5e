using System.Collections.Generic;

namespace SelreRa.Core.Reports;

/// <summary>
/// Operator-entered context rendered at the top of a QC report — a deliverable
/// formality: who ran the check, for which project/client, against which spec.
/// Every field is operator-supplied and may be empty; <see cref="Empty"/> is
/// the "no context collected" value.
///
/// Lines are rendered trimmed once, here, by <see cref="Lines"/>
/// so the report writers stay in lockstep. Whitespace-only fields
/// count as empty.
/// </summary>
public sealed record QcOperatorContext(
    string Operator,
    string Project,
    string Client,
    string SpecProfile,
    string Notes)
{
    /// <summary>The all-empty context; <see cref="Lines"/> yields nothing.</summary>
    public static readonly QcOperatorContext Empty =
        new(Operator: "", Project: "", Client: "", SpecProfile: "", Notes: "");

    /// <summary>True when every field is blank — nothing worth a header line.</summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Operator)
        && string.IsNullOrWhiteSpace(Project)
        && string.IsNullOrWhiteSpace(Client)
        && string.IsNullOrWhiteSpace(SpecProfile)
        && string.IsNullOrWhiteSpace(Notes);

    /// <summary>
    /// The non-blank fields as `(label, value)` pairs in report order —
    /// trimmed, ready for the header renderers. The one place the
    /// label set lives, so adding a field threads it into every format at once.
    /// </summary>
    public IEnumerable<(string Label, string Value)> Lines()
    {
        // Each field is tested with IsNullOrWhiteSpace before trimming, so a whitespace-only value
        // yields no line at all rather than a label with an empty value.
        if (!string.IsNullOrWhiteSpace(Operator))
            yield return ("Operator", Operator.Trim());
        // The order of these checks is the order of the header lines in every report format;
        // moving one reorders all of them.
        if (!string.IsNullOrWhiteSpace(Project))
            yield return ("Project", Project.Trim());
        if (!string.IsNullOrWhiteSpace(Client))
            yield return ("Client", Client.Trim());
        // The label here is two words with a space, unlike the property name, so renderers must
        // not derive labels from member names.
        if (!string.IsNullOrWhiteSpace(SpecProfile))
            yield return ("Spec profile", SpecProfile.Trim());
        // Notes are only trimmed at the ends, so any line breaks inside them reach the renderers
        // as they are.
        if (!string.IsNullOrWhiteSpace(Notes))
            yield return ("Notes", Notes.Trim());
    }
}
