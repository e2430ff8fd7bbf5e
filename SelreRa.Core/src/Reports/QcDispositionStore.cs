using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.QC;

namespace SelreRa.Core.Reports
{
    /// <summary>
    /// Save / load a <see cref="QcDispositionSet"/> as a JSON sidecar next to a clip — the parallel of
    /// <see cref="QcReviewNoteLineTxtSink"/> / <see cref="QcReviewNoteLineTxtSource"/> for the *review*
    /// data (per-finding dispositions + the signature), so it too can be saved down ("to update the
    /// report") and carried forward-and-caught-up on the next pass. A failed or absent file loads as an
    /// empty set (treat as "nothing carried forward"), so it never blocks QC.
    /// </summary>
    public static class QcDispositionStore
    {
        /// <summary>The disposition sidecar path for a media file.</summary>
        public static string SidecarPathFor(string mediaPath) => mediaPath + ".raldenix-disposition.json";

        // String enums, omit nulls — a carried-forward dispositions sidecar in the same
        // dialect as the rest of the QC artifact family.
        private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        // The sign-off identity fields JSON-round-trip, so signing carries forward
        // sidecar-to-sidecar; Load's prior-run records arrive marked CarriedForward.
        private sealed class Doc
        {
            /// <summary>
            /// Only the sign-off identity is persisted; the reviewed headline, badge, detail and
            /// word are not kept in the file.
            /// </summary>
            public string? SignedOffBy { get; set; }
            public DateTime? SignedOffAtUtc { get; set; }
            /// <summary>
            /// Always written as 1; Load does not read or check it.
            /// </summary>
            public int Version { get; set; } = 1;
            public List<FindingDispositionRecord> Records { get; set; } = new();
        }

        /// <summary>Write <paramref name="set"/> to <paramref name="path"/> as JSON.</summary>
        public static void Save(QcDispositionSet set, string path)
        {
            // A null set writes nothing and leaves any existing file unchanged.
            if (set == null) return;
            var doc = new Doc
            {
                SignedOffBy = set.SignedOffBy,
                SignedOffAtUtc = set.SignedOffAtUtc,
                Records = set.Records.ToList()
            };
            // This overwrites the whole file, and IO errors are not caught here, unlike in Load.
            System.IO.File.WriteAllText(path, JsonSerializer.Serialize(doc, Opts));
        }

        /// <summary>Load a saved set; missing file / parse failure ⇒ an empty set.</summary>
        public static QcDispositionSet Load(string path)
        {
            // Every early exit returns this fresh set, so a missing file, empty path, literal null
            // or bad JSON all load as "nothing carried forward".
            var set = new QcDispositionSet();
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return set;
            try
            {
                // Because of the string-enum converter, a state name not in the enum makes this
                // throw, and the catch below then returns whatever was added before the failure.
                var doc = JsonSerializer.Deserialize<Doc>(System.IO.File.ReadAllText(path), Opts);
                // A file whose content is the JSON literal null deserializes to null here.
                if (doc == null) return set;
                // Loaded = a PRIOR run's signature + marks ⇒ CarriedForward (readout CF).
                set.SignedOffBy = doc.SignedOffBy;
                // The timestamp is copied as stored; Save stamps records with DateTime.UtcNow.
                set.SignedOffAtUtc = doc.SignedOffAtUtc;
                // A missing Records array is treated as empty, and each loaded record is flagged
                // CarriedForward using a copy made by `with`.
                foreach (var r in doc.Records ?? new List<FindingDispositionRecord>())
                    set.AddRecord(r with { CarriedForward = true });
            }
            catch (Exception ex) { Console.WriteLine($"[QcDispositionStore] Load failed for '{path}': {ex.Message}. Starting empty."); }
            // Reached both on success and after a logged failure, so partially loaded records may
            // already be in the set.
            return set;
        }

        /// <summary>
        /// The set's records whose fingerprint matches none of <paramref name="events"/> — dispositions
        /// left over from findings that no longer occur.
        /// </summary>
        public static IReadOnlyList<FindingDispositionRecord> Orphans(QcDispositionSet set, IReadOnlyList<QcEvent> events)
        {
            // A null set has no records, so there are no orphans.
            if (set == null) return Array.Empty<FindingDispositionRecord>();
            // A null event list makes every record an orphan. Building a HashSet keeps each lookup
            // constant time and tolerates duplicate fingerprints.
            var live = new HashSet<string>((events ?? Array.Empty<QcEvent>()).Select(FindingFingerprint.Of));
            // The result is a materialized copy, so it stays valid if the set is changed later.
            return set.Records.Where(r => !live.Contains(r.Fingerprint)).ToList();
        }
    }
}
