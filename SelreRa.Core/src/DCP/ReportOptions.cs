namespace SelreRa.Core.DCP;

/// <summary>
/// How much of the report to print: the sections left out, the preset they came from, and the
/// cover sheet, when there is one.
/// </summary>
public sealed record ReportOptions(IReadOnlyList<ReportSection> Omit, string Preset = "Full", ReportCover? Cover = null)
{
    public static ReportOptions Full { get; } = new(Array.Empty<ReportSection>());

    public static IReadOnlyList<string> PresetNames { get; } = ["Full", "Summary", "Custom"];

    /// <summary>The sections a preset leaves out; Custom leaves out the operator's own choice.</summary>
    public static IReadOnlyCollection<ReportSection> PresetOmits(string preset, IReadOnlyCollection<ReportSection> custom) => preset switch
    {
        "Summary" => [ReportSection.Assets, ReportSection.Signatures, ReportSection.Kdm, ReportSection.Naming],
        "Custom" => custom ?? [],
        _ => [],
    };

    public bool Omits(ReportSection section) => Omit.Contains(section);

    public bool IsTrimmed => Omit.Count > 0;

    /// <summary>A line for the report saying which sections were left out.</summary>
    public string OmittedSentence =>
        IsTrimmed ? "Left out of this report: " + string.Join(", ", Omit.Distinct().Select(s => s.ToString())) + "." : "";
}
