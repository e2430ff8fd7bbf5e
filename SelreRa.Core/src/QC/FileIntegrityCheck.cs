/*
 * Judges whether a file's computed hashes agree with the checksum entries found beside it, and
 * turns the verdict into a single `QcEvent` spanning the whole file plus a `FileIntegrityRecord`.
 * `Wanted` names the extra algorithms to pass to `FileHasher.Compute`. `Analyze` then compares
 * only entries whose normalised algorithm has a computed digest in the result.
 */
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>
/// Compares a file's computed hashes with the checksums found beside it and reports the
/// verdict: <c>match</c>, <c>mismatch</c>, <c>unsupported</c> (no listed algorithm is
/// computable here) or <c>none</c> (no manifest).
/// </summary>
public static class FileIntegrityCheck
{
    /// <summary>The supported algorithms, other than the SHA-256 always computed, that the manifests list.</summary>
    public static IEnumerable<string> Wanted(IReadOnlyList<ChecksumEntry> checksums) =>
        checksums.Where(c => c.IsSupported)
            .Select(c => FileHasher.Normalise(c.Algorithm))
            .Where(a => a != "sha256")
            .Distinct(StringComparer.Ordinal);

    public static (List<QcEvent> Events, FileIntegrityRecord Record) Analyze(
        FileHashResult hash, IReadOnlyList<ChecksumEntry> checksums, double fps, long durationMs)
    {
        var events = new List<QcEvent>();
        // With no manifests there is no event, the verdict is "none" and no sidecar path is
        // recorded.
        if (checksums.Count == 0)
            return (events, new FileIntegrityRecord(hash.SizeBytes, hash.Hashes, "none", null));

        // An entry is comparable only if it is supported and was actually computed. Names are
        // normalised, so "SHA-1" in a manifest finds the "sha1" digest.
        var comparable = checksums.Where(c => c.IsSupported && hash.Hashes.ContainsKey(FileHasher.Normalise(c.Algorithm))).ToList();
        string verdict;
        ChecksumEntry shown;
        string description;
        if (comparable.Count == 0)
        {
            verdict = "unsupported";
            // With nothing comparable, the first listed entry is the one named in the report.
            shown = checksums[0];
            description = $"The manifest {Path.GetFileName(shown.SidecarPath)} lists {shown.Algorithm}, which this build cannot compute; "
                + $"the file's SHA-256 is {hash.Sha256} ({hash.SizeBytes:N0} bytes).";
        }
        else
        {
            // The first disagreeing entry decides the verdict even when other entries agree. Hex
            // is compared ignoring case, so upper-case manifests match the lower-case digests.
            var wrong = comparable.FirstOrDefault(c => !string.Equals(
                hash.Hashes[FileHasher.Normalise(c.Algorithm)], c.Hex, StringComparison.OrdinalIgnoreCase));
            if (wrong is not null)
            {
                verdict = "mismatch";
                shown = wrong;
                description = $"The file's {wrong.Algorithm} is {hash.Hashes[FileHasher.Normalise(wrong.Algorithm)]}, "
                    + $"but {Path.GetFileName(wrong.SidecarPath)} lists {wrong.Hex} ({hash.SizeBytes:N0} bytes).";
            }
            else
            {
                verdict = "match";
                shown = comparable[0];
                // `Distinct` runs on the algorithm names as written, so "SHA-256" and "sha256"
                // from two manifests would both be listed.
                description = $"The file's {string.Join(", ", comparable.Select(c => c.Algorithm).Distinct())} "
                    + $"match {Path.GetFileName(shown.SidecarPath)}; SHA-256 {hash.Sha256} ({hash.SizeBytes:N0} bytes).";
            }
        }

        // Only a mismatch gets its own class and check id; "match" and "unsupported" share the
        // plain integrity class and its severity.
        string className = verdict == "mismatch" ? "container_integrity_mismatch" : "container_integrity";
        // A missing or non-positive frame rate falls back to 25 fps. For example, 90,000 ms at 25
        // fps gives an end frame of 2250.
        double f = fps > 0 ? fps : 25.0;
        // A negative duration is clamped to 0, so the event then covers frame 0 only.
        long end = Math.Max(0, durationMs);
        events.Add(new QcEvent
        {
            CheckId = verdict == "mismatch" ? "container.integrity_mismatch" : "container.integrity",
            CheckName = QcSeverityMap.LabelForClass(className),
            ClassName = className,
            Severity = QcSeverityMap.ForClass(className),
            StartMs = 0,
            EndMs = end,
            StartFrame = 0,
            EndFrame = (int)Math.Round(end / 1000.0 * f),
            StartTimecode = SmpteTimecode.FromSeconds(0, f),
            EndTimecode = SmpteTimecode.FromSeconds(end / 1000.0, f),
            PeakConfidence = 1f,
            AvgConfidence = 1f,
            Description = description,
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        });
        return (events, new FileIntegrityRecord(hash.SizeBytes, hash.Hashes, verdict, shown.SidecarPath));
    }
}
