using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.DCP;

/// <summary>
/// What one of the checks observed, in one place, for the packaging page. This keeps all the observed states
/// distinguishable (on, run, passed, errors, warnings, infos) so a consumer cannot ignore one.
/// </summary>
public sealed record ReportCheckArea(string Key, string Label, bool Enabled, int Runs, int Passed,
    int Errors, int Warnings, int Infos, bool NothingSigned = false)
{
    /// <summary>Was the check switched on for this run and did at least one check of it run. "Turned off" and
    /// "turned on and nothing ran" are different facts, and a claim has to be able to tell them apart.</summary>
    public bool Ran => Enabled && Runs > 0;

    /// <summary>Ran, and found neither errors nor warnings.</summary>
    public bool Clean => Ran && Errors == 0 && Warnings == 0;

    /// <summary>What appears, plainly, for the reader of the package report. One line per area. It says
    /// "checked" rather than arriving at a verdict.</summary>
    public string Text
    {
        get
        {
            if (!Enabled) return Label + ": turned off for this run, so not checked.";
            if (Runs == 0)
            {
                // When nothing was signed, the check had nothing to look at, which is a different statement from
                // a run in which no check of this kind ran at all.
                return Label + (NothingSigned
                    ? ": not applicable, the documents are not signed."
                    : ": not checked (no check of this kind ran).");
            }
            // With Runs 1 and Passed 1 this reads "1 of 1 check run passed".
            var counts = $"{Passed} of {Runs} check {(Runs == 1 ? "run" : "runs")} passed";
            // Infos alone never move an area out of the clean sentence; they only add a note in
            // brackets.
            if (Errors == 0 && Warnings == 0)
                return $"{Label}: checked, {counts}, no errors or warnings"
                    + (Infos > 0 ? $" ({Infos} info)" : "") + ".";
            var parts = new List<string>();
            if (Errors > 0) parts.Add($"{Errors}" + (Errors == 1 ? " error" : " errors"));
            if (Warnings > 0) parts.Add($"{Warnings}" + (Warnings == 1 ? " warning" : " warnings"));
            if (Infos > 0) parts.Add($"{Infos} info");
            // Parts cannot be empty here, because reaching this line needs at least one error or
            // warning.
            return Label + $": checked, {counts}; " + string.Join(", ", parts) + " (under Findings).";
        }
    }

    /// <summary>
    /// Read the categories off the committed report, not off the settings, so the text is about this
    /// package rather than a later setting.
    /// </summary>
    public static ReportCheckArea For(DcpCheckReport report, string key, string label)
    {
        // A null EnabledCategories counts every area as on; a non-null list enables only the keys
        // it names, matched ignoring case.
        var enabled = report.EnabledCategories is null
            || report.EnabledCategories.Contains(key, System.StringComparer.OrdinalIgnoreCase);
        // Runs and Passed stay zero when the report holds no progress for this key, which Text
        // reports as "not checked".
        var t = 0;
        var p = 0;
        if (report.CheckProgress is { } progress &&
            progress.TryGetValue(key, out var categoryProgress))
        {
            t = categoryProgress.Total;
            p = categoryProgress.Passed;
        }
        // Findings are counted straight from Results, so an area can show errors even when its
        // progress entry is missing. Severities other than error, warning or info are not counted.
        var mine = (report.Results ?? new List<DcpCheckResult>())
            .Where(r => string.Equals(r.CategoryKey, key, System.StringComparison.OrdinalIgnoreCase))
            .ToList();
        // NothingSigned is never set here, so areas built by this method never say "not
        // applicable".
        return new ReportCheckArea(key, label, enabled, t, p,
            mine.Count(r => string.Equals(r.Severity, "error", System.StringComparison.OrdinalIgnoreCase)),
            mine.Count(r => string.Equals(r.Severity, "warning", System.StringComparison.OrdinalIgnoreCase)),
            mine.Count(r => string.Equals(r.Severity, "info", System.StringComparison.OrdinalIgnoreCase)));
    }
}
