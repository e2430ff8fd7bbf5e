using System;
using System.Collections.Generic;
using System.Linq;
using SelreRa.Core.QC;

namespace SelreRa.Core.Reports
{
    /// <summary>
    /// One finding's <b>review</b> — the human side of a finding's lifecycle. Sibling of
    /// <see cref="QcReviewNoteLine"/> (which is the free-text note about a finding); keyed by
    /// the finding's <see cref="FindingFingerprint"/>, **never** stored on <see cref="QcEvent"/> — mirrors the
    /// note-sidecar rule (the detector model must never carry a human opinion).
    /// </summary>
    public sealed record FindingDispositionRecord(
        string Fingerprint,
        FindingDisposition State,
        string Note,
        string OperatorName,
        DateTime DispositionedAtUtc,
        bool CarriedForward);
}

namespace SelreRa.Core.Reports
{
    /// <summary>
    /// Today's <b>review</b> state for one QC pass: the operator's signature (and any reviewed
    /// verdict wording) plus a per-<b>finding</b> <see cref="FindingDisposition"/>, keyed by the
    /// stable <see cref="FindingFingerprint"/> — *never* stored on <see cref="QcEvent"/>. Both the
    /// sign-step's TreeView (to *read* these colours/wording) and Act 2's review overlay (to *edit*
    /// them) build one of these and hand it down, so the two always see the same state.
    /// </summary>
    public sealed class QcDispositionSet
    {
        // ── the signature / reviewed wording ─────────────────────────────────
        public string? SignedOffBy { get; set; }
        /// <summary>
        /// Set alongside SignedOffBy; both round-trip through the sidecar, so a loaded set brings
        /// back the prior run's sign-off identity and time.
        /// </summary>
        public DateTime? SignedOffAtUtc { get; set; }
        /// <summary>The reviewed verdict wording (e.g. "REVIEWED PASS") — empty ⇒ use the 3-state
        /// computed verdict.</summary>
        public string? ReviewedHeadline { get; set; }
        /// <summary>The retained ghost line (truth ≠ verdict, e.g. "Automated: SOFT FAIL"), or empty.</summary>
        public string? AutomatedBadge { get; set; }
        /// <summary>
        /// Held here beside the headline and badge, but not written to the sidecar, so after a load
        /// it starts unset.
        /// </summary>
        public string? ReviewedDetail { get; set; }
        /// <summary>The reviewed verdict word that drives <see cref="DisplayVerdict"/>; empty ⇒ the computed verdict.</summary>
        public string? ReviewedWord { get; set; }
        /// <summary>
        /// The displayed verdict once <see cref="ReviewedWord"/> is non-empty: <c>"FAIL"</c> / <c>"NEEDS REWORK"</c>
        /// => <see cref="QcVerdict.Fail"/>, <c>"PASS"</c> => <see cref="QcVerdict.Pass"/>, else =>
        /// <see cref="QcVerdict.PassWithNotes"/> (which <c>VerdictLine</c> already words right).
        /// Empty/null => <see cref="ComputeVerdict"/> from the records ("the computer's answer stays
        /// the default"). Free-text wording is unchanged — only this one axis feeds the PDF badge.
        /// </summary>
        public QcVerdict DisplayVerdict(IReadOnlyList<QcEvent> events) => ReviewedWord switch
        {
            null or "" => ComputeVerdict(events),
            "FAIL" or "NEEDS REWORK" => QcVerdict.Fail,
            "PASS" => QcVerdict.Pass,
            _ => QcVerdict.PassWithNotes,
        };

        /// <summary>
        /// The top verdict line, worded from this set: the human's <see cref="ReviewedHeadline"/>
        /// (+ the retained ghost automated line when a ghost truth exists) when one's been written,
        /// else the computed 3-state word. Shared by the TreeView badge and the report, so the two
        /// can't drift apart.
        /// </summary>
        public string VerdictLine(string threeStateWord)
            => string.IsNullOrEmpty(ReviewedHeadline)
               ? threeStateWord
               : (string.IsNullOrEmpty(AutomatedBadge) ? "" : "Automated: " + AutomatedBadge + "  |  ") + ReviewedHeadline;

        /// <summary>
        /// THIS <i>run's</i> own disposition records, keyed by fingerprint — what today's Act-2 edits to save as the <c>.disposition.json</c>
        /// sidecar. Exposes <b>only the set's own</b> records (added via <see cref="Disposition"/>, and deliberately NOT the notes sidecar), so a
        /// save writes only what this run decided and never stamps the prior-run marks onto the new clip like a signature (the disposition-sidecar
        /// contamination hazard). Empty unless a clip was opened or edited this session. See <see cref="QcDispositionStore.Save"/>.
        /// </summary>
        public IReadOnlyCollection<FindingDispositionRecord> Records => _byFingerprint.Values;

        // ── per-finding disposition ──────────────────────────────────────────
        private readonly Dictionary<string, FindingDispositionRecord> _byFingerprint = new Dictionary<string, FindingDispositionRecord>();

        /// <summary>The finding's current disposition; unset ⇒ <see cref="FindingDisposition.New"/>.</summary>
        public FindingDisposition StateOf(QcEvent e) =>
            _byFingerprint.TryGetValue(FindingFingerprint.Of(e), out var r) ? r.State : FindingDisposition.New;

        /// <summary>The disposition record (if any) held for this finding, else null.</summary>
        public FindingDispositionRecord? Get(QcEvent e) =>
            _byFingerprint.TryGetValue(FindingFingerprint.Of(e), out var r) ? r : null;

        /// <summary>
        /// Set the finding's review from a manual reviewer decision and stamp who/when. Marks the finding as <b>human-reviewed</b> (clears any inherited
        /// sidecar flag), so the open-clip WORKING line says "you · working" not "from prior run". Disposition is EXPLICIT: <c>New</c> CLEARS any user
        /// decision (including a carried sidecar mark), so a fresh finding is "Not reviewed" (grey) until the reviewer deliberately
        /// accepts / marks / addresses it. See <see cref="AddRecord"/> for the sidecar-side set.
        /// </summary>
        public void Disposition(QcEvent e, FindingDisposition state, string note, string operatorName)
        {
            // The fingerprint is the only key, so two events with the same fingerprint share one
            // record and one state.
            var f = FindingFingerprint.Of(e);
            // New is never stored: removing the entry is what makes StateOf report New, and it
            // also drops a carried-forward mark, so that mark is not saved again.
            if (state == FindingDisposition.New)
                _byFingerprint.Remove(f);              // drop stale override (incl. a carried-forward mark) ⇒ FRESH on read
            else
                _byFingerprint[f] = new FindingDispositionRecord(f, state, note ?? "", operatorName ?? "", DateTime.UtcNow, false);
        }

        /// <summary>
        /// Record a disposition carried forward from a prior run's <c>.disposition.json</c> sidecar (the "fresh each run; sidecar only carries
        /// forward what the reviewer marked" model). Deliberately separate from <see cref="Disposition"/> so the on-open load is clearly "prior run"
        /// rather than a user action stamped now. A null/empty <paramref name="record"/> is ignored.
        /// </summary>
        public void AddRecord(FindingDispositionRecord? record)
        {
            // A record with no fingerprint could never match an event, so it is dropped rather
            // than stored under an empty key.
            if (record == null || string.IsNullOrEmpty(record.Fingerprint)) return;
            // Last write wins: a duplicate fingerprint in the file, or a later manual decision,
            // replaces the earlier record.
            _byFingerprint[record.Fingerprint] = record;
        }

        /// <summary>
        /// A finding is <b>resolved</b> — and so excluded from the verdict — once the team has decided about
        /// it (re-scoped out of the flag, or confirmed it's not a defect). Every other state leaves its
        /// severity verdict-bearing.
        /// </summary>
        public static bool IsResolved(FindingDisposition s)
            => s == FindingDisposition.Accepted
            || s == FindingDisposition.Approved
            || s == FindingDisposition.FalsePositive;

        /// <summary>
        /// Whether a single finding currently drives a <see cref="QcVerdict.Fail"/> — a <b>Fail</b> or
        /// <b>Critical</b> finding that is <b>not</b> <see cref="IsResolved">resolved</see>. No human
        /// acknowledgement gates this; the ✓-accept checkbox is for the report, not the verdict badge.
        /// </summary>
        public bool IsBlocking(QcEvent e)
            => e != null
            && !IsResolved(StateOf(e))
            && (e.Severity == QcSeverity.Fail || e.Severity == QcSeverity.Critical);

        /// <summary>
        /// The clip's QC verdict, with <see cref="FindingDisposition"/> driving the score badge:
        /// <b>FAIL</b> iff any <see cref="IsBlocking">blocking</see> finding — <b>unchecked</b> Fail/Critical —
        /// <b>PASS</b> iff there is none and every finding is marked a false positive (no flags), otherwise
        /// <b>PASS WITH NOTES</b>. An empty list is <b>PASS</b>.
        /// </summary>
        public QcVerdict ComputeVerdict(IReadOnlyList<QcEvent> events)
        {
            // No findings at all counts as a clean pass, and a null list is treated the same as an
            // empty one.
            if (events == null || events.Count == 0) return QcVerdict.Pass;
            // The Fail check runs first, so one unresolved Fail or Critical finding outweighs any
            // number of false positives.
            if (events.Any(IsBlocking)) return QcVerdict.Fail;                          // unchecked Fail/Critical ⇒ Fail
            // Only a finding marked FalsePositive stops being a flag; every other state stays a flag for the team.
            bool hasUnchecked = events.Any(e => StateOf(e) != FindingDisposition.FalsePositive);   // flags remain ⇒ with notes
            // Pass is reached only when every finding is FalsePositive; an empty list has already
            // returned Pass above.
            return hasUnchecked ? QcVerdict.PassWithNotes : QcVerdict.Pass;              // all false positives ⇒ Pass, else with notes
        }

        /// <summary>
        /// Notes are kept in a separate list from the disposition records, and Save writes only
        /// Records, so notes never reach the disposition sidecar.
        /// </summary>
        public System.Collections.Generic.List<QcReviewNoteLine> Notes { get; } = new();

        /// <summary>
        /// Tally every event in the list by its disposition state. The returned dictionary has an entry
        /// (possibly zero) for every <see cref="FindingDisposition"/> enum value, in declaration order.
        /// </summary>
        public IReadOnlyDictionary<FindingDisposition, int> Tally(IReadOnlyList<QcEvent> events)
        {
            // Every enum value is seeded with zero first, so callers can index any state without a
            // missing-key check, and the increment below never hits an absent key.
            var counts = new Dictionary<FindingDisposition, int>();
            foreach (FindingDisposition s in System.Enum.GetValues(typeof(FindingDisposition)))
                counts[s] = 0;
            // A null list yields all-zero counts. Events with no stored record are counted under
            // New, and events that share a fingerprint are each counted once.
            if (events != null)
                foreach (var e in events)
                    counts[StateOf(e)]++;
            // The total of the counts equals the number of events passed in, not the number of
            // stored records.
            return counts;
        }
    }
}
