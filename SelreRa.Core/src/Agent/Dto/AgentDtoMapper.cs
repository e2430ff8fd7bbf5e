using System.Text.Json.Serialization;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;

namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// The one DcpCheckReport/RunVerdict -> transport-DTO mapper. Every string from disk, CPL XML or the PKL goes
/// through UntrustedText.Of; the plain/trusted fields are the app's own English phrases. GuidanceService and
/// IsdcfParser supply the plain-English detail. Read-only over the results; no GUI dependency.
/// </summary>
public static class AgentDtoMapper
{
    public const int TopFindingsCount = 5;

    /// <summary>The plain-English meaning of a verdict kind, with the partial-pass wording when checks were
    /// turned off.</summary>
    public static string Meaning(RunVerdict v) => v.Kind switch
    {
        RunVerdictKind.Pass when v.IsPartial => "PARTIAL PASS: no errors in the checks that ran, but some checks were " +
            "turned off for this run; this is not a full pass.",
        RunVerdictKind.Pass => "PASS: every applicable check ran and none found an error.",
        RunVerdictKind.Errors => "FAIL: one or more error-severity findings; errors block delivery.",
        RunVerdictKind.Incomplete => "INCOMPLETE: something that applied was not checked. This is NOT a pass.",
        RunVerdictKind.NotValidated => "NOT VALIDATED: nothing was validated. This is NOT a pass.",
        RunVerdictKind.RunFailed => "RUN FAILED: the validation did not complete. This is NOT a pass.",
        _ => "NOT RUN: no verdict has been computed.",
    };

    public static VerdictDto Verdict(RunVerdict v) => new(
        v.Kind.ToString(),
        v.Badge.Length > 0 ? v.Badge : "NOT RUN",
        v.ReportWord.Length > 0 ? v.ReportWord : "NOT VALIDATED",
        v.Headline,
        v.PartialNote,
        v.Errors, v.Warnings, v.Info,
        v.GapCount, (v.GapNotes ?? Array.Empty<string>()).ToList(),
        v.DisabledCategories, v.DisabledChecks, v.HashCheckOff,
        Meaning(v));

    /// <summary>One composition of the package; every field tolerates missing metadata.</summary>
    public static CompositionDto Composition(int index, string cplPath, DcpMetadata? m) => new(
        index,
        UntrustedText.Of(Path.GetFileName(cplPath), 2000)!,
        UntrustedText.Of(m?.CplId, 200),
        UntrustedText.Of(m?.Title, 2000),
        UntrustedText.Of(m?.ContentKind, 200),
        m?.Encrypted ?? false,
        m?.ReelCount ?? 0,
        m?.DurationDisplay,
        UntrustedText.Of(m?.EditRate, 200));

    /// <summary>The package and CPL facts of the chosen composition (cplIndex is 0-based).</summary>
    public static MetadataDto Metadata(string packagePath, int cplIndex, DcpMetadata m) => new(
        2,
        UntrustedText.Of(packagePath, 2000)!,
        cplIndex,
        m.CplCount,
        UntrustedText.Of(m.CplId, 200),
        UntrustedText.Of(m.Title, 2000),
        UntrustedText.Of(m.ContentTitleText, 2000),
        UntrustedText.Of(m.ContentKind, 200),
        UntrustedText.Of(m.EditRate, 200),
        m.Fps,
        m.DurationMs,
        m.DurationDisplay,
        UntrustedText.Of(m.PictureFormat, 200),
        UntrustedText.Of(m.AudioFormat, 200),
        UntrustedText.Of(m.TimedTextSummary, 2000),
        m.Encrypted,
        m.KeyIds?.Count ?? 0,
        m.PackageType,
        m.ReelCount,
        UntrustedText.Of(m.Issuer, 2000),
        UntrustedText.Of(m.Creator, 2000),
        UntrustedText.Of(m.IssueDate, 200),
        m.PackageSizeBytes,
        m.FileCount);

    /// <summary>The naming-convention report: the already parsed fields, or IsdcfParser over the CPL title ?? "".
    /// Every field is listed with its friendly label, the correlation as its enum name, plus the errors and
    /// advisory notes.</summary>
    public static DcncDto Dcnc(DcpMetadata m)
    {
        // A missing title becomes an empty string, so the parser and the echoed title never see
        // null.
        string title = m.Title ?? "";
        // Fields that were already parsed win. The title is parsed here only when none were
        // stored.
        IsdcfFields f = m.Isdcf ?? IsdcfParser.Parse(title);
        return new DcncDto(2,
            UntrustedText.Of(title, 2000)!,
            f.IsValid,
            f.ConformsToConvention,
            f.MissingFieldCount,
            f.AllFields.Select(x => new DcncFieldDto(
                x.Name, IsdcfParser.FriendlyFieldName(x.Name),
                UntrustedText.Of(x.Value, 2000)!, UntrustedText.Of(x.Meaning, 2000)!,
                x.Correlation.ToString(),
                UntrustedText.Of(x.CorrelationDetail, 2000),
                UntrustedText.Of(x.Error, 2000),
                x.IsMissing)).ToList(),
            f.Errors.Select(e => UntrustedText.Of(e, 2000)!).ToList(),
            f.AdvisoryNotes.Select(a => UntrustedText.Of(a.Field + ": " + a.Message, 2000)!).ToList());
    }

    /// <summary>The check catalog, all from CheckCategoryService: the known categories in their own order, then any
    /// further category keys (ordinal order) that have no category definition. Each check carries its display
    /// name, whether it is slow, and whether it can be turned off.</summary>
    public static CheckListDto Checks()
    {
        IReadOnlyList<string> names = CheckCategoryService.GetAllKnownCheckNames();
        // Ordinal comparison keeps the toggle lookup exact, so names that differ only by case are
        // different checks.
        HashSet<string> toggleable = CheckCategoryService.GetToggleableCheckNames()
            .ToHashSet(StringComparer.Ordinal);
        Dictionary<string, List<string>> byCategory = names
            .GroupBy(CheckCategoryService.FindCategoryKey)
            .ToDictionary(g => g.Key, g => g.OrderBy(n => n, StringComparer.Ordinal).ToList());
        var categories = new List<CheckCategoryDto>();
        foreach (CheckCategoryDef def in CheckCategoryService.GetAllCategories())
        {
            // A known category with no checks still appears, with an empty check list.
            byCategory.TryGetValue(def.Key, out List<string>? cks);
            categories.Add(new CheckCategoryDto(def.Key, def.Label, def.SlowWarning,
                (cks ?? new List<string>()).Select(n => new CheckDto(
                    n, CheckCategoryService.GetKnownCheckInfo(n).Item1,
                    CheckCategoryService.IsSlowCheck(n), toggleable.Contains(n))).ToList()));
            // Removing each known key leaves only the category keys with no definition for the
            // loop below.
            byCategory.Remove(def.Key);
        }
        // Keys without a definition are appended after the known categories in ordinal order, with
        // the key doubling as the label and no slow warning.
        foreach ((string key, List<string> cks) in byCategory.OrderBy(k => k.Key, StringComparer.Ordinal))
            categories.Add(new CheckCategoryDto(key, key, null,
                cks.Select(n => new CheckDto(n, CheckCategoryService.GetKnownCheckInfo(n).Item1,
                    CheckCategoryService.IsSlowCheck(n), toggleable.Contains(n))).ToList()));
        return new CheckListDto(2, names.Count, categories,
            "Turning any check off makes the verdict PARTIAL PASS at best; turning off check_assets_pkl_hash " +
            "means a damaged essence file would not be detected.");
    }

    /// <summary>The checks the tool did NOT run (skipped checks), ordered by their skip class (descending),
    /// then by check name.</summary>
    public static IReadOnlyList<CheckNotRunDto> ChecksNotRun(DcpCheckReport r) =>
        (r.SkippedChecks ?? new List<DcpSkippedCheck>())
        .OrderByDescending(s => (int)SkipClassifier.Classify(s.Reason))
        .ThenBy(s => s.CheckName, StringComparer.Ordinal)
        .Select(s => new CheckNotRunDto(s.CheckName ?? "", s.CategoryKey ?? "",
            SkipClassifier.Classify(s.Reason).ToString(), UntrustedText.Of(s.Reason, 2000)!))
        .ToList();

    /// <summary>The validation findings in REPORT order: every Error first, then Warnings, then Info. Within a
    /// severity the provider's own order is kept. Guidance that cannot be looked up falls back to a tool-issue
    /// entry.</summary>
    public static IReadOnlyList<FindingDto> Findings(DcpCheckReport r)
    {
        var all = new List<FindingDto>();
        // Ids are assigned in the emitted order, errors first, so an id equals the finding's
        // position in the report list that paging and Brief rely on.
        int id = 0;
        // Severities are matched case-insensitively against these lowercase words. A result whose
        // severity is none of the three is never emitted.
        string[] order = { "error", "warning", "info" };
        foreach (string severity in order)
        {
            foreach (DcpCheckResult x in (r.Results ?? new List<DcpCheckResult>()).Where(
                         x => string.Equals(x.Severity, severity, StringComparison.OrdinalIgnoreCase)))
            {
                string name = x.CheckName ?? "";
                GuidanceEntry g;
                // A guidance lookup failure must not abort the whole list. The finding is kept
                // with a ToolIssue impact and empty guidance text instead.
                try { g = GuidanceService.GetCheckGuidance(name, x.Description); }
                catch { g = new GuidanceEntry(PlaybackImpact.ToolIssue, "", "", "", "", "", false); }
                all.Add(new FindingDto(id++, severity,
                    x.CategoryKey ?? x.Category ?? "",
                    name,
                    UntrustedText.Of(x.Description ?? "", 2000)!,
                    string.IsNullOrEmpty(x.Asset) ? null : UntrustedText.Of(x.Asset, 2000),
                    g.Impact.ToString(),
                    g.ImpactLabel ?? "",
                    g.Meaning,
                    g.Action,
                    g.IsFalsePositive,
                    !g.IsFalsePositive && g.Impact == PlaybackImpact.Note && severity == "info",
                    null, null));
            }
        }
        return all;
    }

    /// <summary>The first <see cref="TopFindingsCount"/> findings in report order, each with the first line of its
    /// description.</summary>
    public static IReadOnlyList<FindingBriefDto> Brief(IReadOnlyList<FindingDto> all) => all
        .Take(TopFindingsCount)
        .Select(f => new FindingBriefDto(f.Severity, f.Check, f.ImpactLabel, UntrustedText.Of(FirstLine(f.Description.Text), 200)!))
        .ToList();

    private static string FirstLine(string s)
    {
        // The description is cut at the first LF only, and Trim then drops a CR left by a CRLF
        // line end.
        int i = s.IndexOf('\n');
        return (i < 0 ? s : s[..i]).Trim();
    }

    /// <summary>One page of findings: optional case-insensitive severity filter with Total = the filtered count;
    /// offset and limit are clamped, no sort. The next offset is null on the last page.</summary>
    public static FindingsPageDto FindingsPage(string jobId, IReadOnlyList<FindingDto> all, int offset, int limit, string? severity = null)
    {
        IEnumerable<FindingDto> src = all;
        if (!string.IsNullOrWhiteSpace(severity))
            src = src.Where(f => string.Equals(f.Severity, severity, StringComparison.OrdinalIgnoreCase));
        // The filter is materialised before paging so that Total is the filtered count, not the
        // size of the full list.
        List<FindingDto> filtered = src.ToList();
        offset = Math.Max(0, offset);
        // Limit is forced into 1..200, so a zero or negative limit still returns one item and no
        // caller can pull an unbounded page.
        limit = Math.Clamp(limit, 1, 200);
        List<FindingDto> page = filtered.Skip(offset).Take(limit).ToList();
        // The next offset is null once the page reaches the end of the filtered list. For example,
        // with 7 findings, offset 5 and limit 5 the page holds 2 items, 5 + 2 >= 7, so there is no
        // next page. An offset past the end gives an empty page and a null next offset.
        return new FindingsPageDto(2, jobId, filtered.Count, offset, limit,
            offset + page.Count >= filtered.Count ? null : offset + page.Count, page);
    }

    public static string LeqMBadge(LeqMVerdictState s) => s switch
    {
        LeqMVerdictState.Pass => "PASS",
        LeqMVerdictState.Fail => "FAIL",
        LeqMVerdictState.Informative => "REFERENCE",
        _ => "N/A",
    };

    /// <summary>NaN/Infinity -> null, otherwise the value rounded to the given number of decimals.</summary>
    public static double? Finite(double v, int digits = 1) =>
        double.IsFinite(v) ? Math.Round(v, digits) : null;

    /// <summary>The audio level report: state, package, leqM with its verdict, loudness, layout and per-channel
    /// rows in file order. Missing figures are null.</summary>
    // ReSharper disable InconsistentNaming
    public static AudioLevelsDto AudioLevels(
        string? packagePath, int cplIndex, bool matchesOpen, bool analyzing, int progress, string? status,
        AudioAnalysis? analysis, LeqMVerdict? verdict)
    {
        // Analyzing takes precedence, so a stale earlier analysis is reported as in progress while
        // a new run is under way.
        string state = analyzing ? "analyzing" : analysis == null ? "not_analyzed" : "analyzed";
        string? note = state switch
        {
            "analyzing" => $"The app is measuring the audio ({Math.Clamp(progress, 0, 100)}%); call audio_levels_get again in a few seconds.",
            "not_analyzed" => "No measurement yet: call audio_analyze with the package's path and waitSeconds 60.",
            _ => matchesOpen ? null : "These figures are for another composition than the one open now; call audio_analyze for the open one.",
        };
        string? packageName = string.IsNullOrWhiteSpace(packagePath) ? null
            : Path.GetFileName(packagePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        LeqMDto? lm = null;
        LoudnessDto? lo = null;
        AudioLayoutDto? lay = null;
        var channels = new List<AudioChannelDto>();
        if (analysis != null)
        {
            AudioAnalysis a = analysis;
            // A verdict passed in by the caller wins. Otherwise one is judged from the same
            // analysis.
            LeqMVerdict v = verdict ?? LeqMLimits.Judge(a, null);
            lm = new LeqMDto(a.HasLeqM ? Finite(a.LeqM) : null, a.HasLeqM10 ? Finite(a.LeqM10Max) : null,
                v.State.ToString(), LeqMBadge(v.State), UntrustedText.Of(v.Text, 2000)!,
                v.Limit?.MaxDb, v.Limit?.Body, v.Limit?.Applies, v.Tip);
            lo = new LoudnessDto(a.HasLoudness ? Finite(a.IntegratedLufs) : null,
                Finite(a.LoudnessRangeLu), Finite(a.MaxShortTermLufs), Finite(a.MaxMomentaryLufs),
                a.HasTruePeak ? Finite(a.TruePeakDbtp) : null);
            lay = new AudioLayoutDto(a.Layout.Name, a.Layout.Labelled, a.Layout.Beyond51, a.Layout.VerdictReliable);
            // The per-channel arrays may be shorter than Channels. Missing names fall back to
            // "ch1", "ch2" and so on, missing flags read false, and missing figures are null.
            for (int i = 0; i < a.Channels; i++)
            {
                channels.Add(new AudioChannelDto(
                    UntrustedText.Of(i < a.ChannelNames.Length ? a.ChannelNames[i] : "ch" + (i + 1), 200)!,
                    i < a.IncludedInLoudness.Length && a.IncludedInLoudness[i],
                    i < a.IncludedInLeqM.Length && a.IncludedInLeqM[i],
                    i < a.ChannelPeakDbfs.Length ? Finite(a.ChannelPeakDbfs[i]) : null,
                    i < a.ChannelRmsDbfsOverall.Length ? Finite(a.ChannelRmsDbfsOverall[i]) : null,
                    i < a.ChannelTruePeakDbtp.Length ? Finite(a.ChannelTruePeakDbtp[i]) : null));
            }
        }
        return new AudioLevelsDto(2, state,
            UntrustedText.Of(packagePath, 2000)!, UntrustedText.Of(packageName, 2000)!,
            cplIndex, matchesOpen, analyzing ? Math.Clamp(progress, 0, 100) : 0,
            UntrustedText.Of(string.IsNullOrWhiteSpace(status) ? null : status, 2000)!,
            lm, lo, lay, analysis == null ? null : Finite(analysis.DurationSeconds, 2),
            analysis?.SampleRate, channels, note, AudioMeaning);
    }

    /// <summary>The explanation sent with every audio level report.</summary>
    public const string AudioMeaning =
        "Leq(m) (ISO 21727 / TASA) is the cinema loudness figure: leqM.badge PASS or FAIL judges it against TASA " +
        "Leq(m) 85 for trailers and teasers or SAWA 82 for advertisements, to the nearest 1 dB; any other " +
        "ContentKind is REFERENCE (no published limit). bs1770 is ITU-R BS.1770 (LUFS, LFE excluded), the " +
        "broadcast and streaming measure, shown for reference. A null figure could not be measured.";
    // ReSharper restore InconsistentNaming
}
