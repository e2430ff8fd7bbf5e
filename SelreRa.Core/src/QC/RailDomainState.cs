using System;
using System.Collections.Generic;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC
{
    /// <summary>
    /// The pure per-domain judgement rail-level dots and tinted rows rest on: how many findings a
    /// domain produced and the worst severity among them (<see cref="Worst"/>), plus whether that
    /// judgement belongs to an earlier run of a since-edited file. Separating "what the findings
    /// say" from "how they are shown" lets every layout present the very same value.
    /// </summary>
    /// <param name="Worst">Most severe finding among the domain's events; <see cref="QcSeverity.Ok"/> when the checks ran but found nothing (NOMINAL), <c>null</c> for <see cref="NoData"/>.</param>
    /// <param name="Count">Number of findings in the domain.</param>
    /// <param name="Stale">True when the domain's judgement belongs to an earlier run of the file.</param>
    public readonly record struct RailDomainState(QcSeverity? Worst, int Count, bool Stale)
    {
        /// <summary>Sentinel for "the domain's checks have not run".</summary>
        public static readonly RailDomainState NoData = new(Worst: null, Count: 0, Stale: false);

        /// <summary>True when the domain's checks have run — whether or not anything was found (NOMINAL counts).</summary>
        public bool HasData => Worst.HasValue;

        /// <summary>True when at least one finding backs the verdict — the precondition for phrasing a band description as findings rather than absence.</summary>
        public bool HasFindings => Count > 0;

        /// <summary>The pure judgement from a domain's event group.</summary>
        /// <param name="didRun">True when the layer produced a report record for this domain; false yields <see cref="NoData"/>.</param>
        public static RailDomainState Compute(bool didRun, IReadOnlyList<QcEvent>? events, bool stale)
        {
            // Not running is distinct from running and finding nothing: the first is NoData with a
            // null Worst, the second is Ok with count 0.
            if (!didRun) return NoData;

            int count = events?.Count ?? 0;
            // A null event list from a domain that did run counts as NOMINAL, not as NoData.
            if (count == 0) return new RailDomainState(QcSeverity.Ok, 0, stale);

            // Relies on QcSeverity ordering increasing with severity, so the numerically largest
            // value is the worst.
            var worst = events![0].Severity;
            for (int i = 1; i < count; i++)
                if (events[i].Severity > worst) worst = events[i].Severity;
            return new RailDomainState(worst, count, stale);
        }

        /// <summary>
        /// The judgement for one domain's run record in a loaded report; <see cref="NoData"/> when
        /// the report or a matching record is missing.
        /// </summary>
        /// <param name="report">The loaded QC report, or null when none could be loaded for the file.</param>
        /// <param name="domain">The run record's domain name.</param>
        /// <param name="stale">Earlier-run judgement.</param>
        public static RailDomainState FromReport(QcReport? report, string domain, bool stale)
        {
            if (report?.RunRecords == null) return NoData;

            // Only the first record with an exactly matching, case-sensitive domain name is used;
            // later duplicates are ignored.
            RunRecord? match = null;
            foreach (var rec in report.RunRecords)
            {
                if (!string.Equals(rec.Domain, domain, StringComparison.Ordinal)) continue;
                match = rec;
                break;     // one record per domain per run
            }

            return match == null ? NoData : Compute(true, match.Events, stale);
        }

        /// <summary>
        /// Roll up several domains' states into one overall judgement — worst severity among them,
        /// total findings, "ran" if any part has data, stale when any part is stale.
        /// </summary>
        /// <param name="parts">Every per-domain state behind the aggregate.</param>
        public static RailDomainState Combine(IEnumerable<RailDomainState> parts)
        {
            bool anyRan = false;
            QcSeverity? worst = null;
            int count = 0;
            bool stale = false;
            foreach (var part in parts)
            {
                // Parts without data contribute no severity, but their Count (always 0 for NoData)
                // and Stale flag are still folded in.
                if (part.Worst is { } w)
                {
                    anyRan = true;
                    if (worst is not { } current || w > current) worst = w;
                }
                count += part.Count;
                stale |= part.Stale;
            }

            // Returns NoData when every part is NoData, including an empty sequence, so an
            // aggregate never reports Ok without at least one domain having run.
            return anyRan ? new RailDomainState(worst, count, stale) : NoData;
        }
    }
}
