using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Library;

/// <summary>One reconciliation decision. <paramref name="Hashes"/> is the content identity that was
/// used (populated only when a hash comparison was needed): persist it so re-scans in the same state
/// are free.</summary>
public sealed record ReconcileAction(ReconcileKind Kind, FoundFile? Found, KnownFile? Known,
    string? Evidence, BlockHashes? Hashes);

public sealed record ReconcileOptions(
    long MtimeGranularityNs,
    bool FileIdsStable,
    bool WalkCompleted,
    bool VolumeOnline,
    int GuardMinFiles = 20,
    double GuardMinFraction = 0.5);

public sealed record ReconcileResult(
    IReadOnlyList<ReconcileAction> Actions,
    bool Suspicious,
    int PresentBefore,
    int FoundCount);

public static class Reconciler
{
    private const long Hour = 3_600_000_000_000L;

    /// <summary>
    /// A granularity of zero or less is treated as 1 ns, so only identical timestamps compare
    /// equal.
    /// </summary>
    public static bool SameMtime(long a, long b, long granularityNs) => Math.Abs(a - b) < Math.Max(1L, granularityNs);

    public static ReconcileResult Reconcile(
        IReadOnlyCollection<KnownFile> known,
        IReadOnlyCollection<FoundFile> found,
        ReconcileOptions o,
        Func<FoundFile, BlockHashes> hashOf)
    {
        var actions = new List<ReconcileAction>();

        // Per-file cache so each rename candidate is hashed at most once per reconcile pass.
        var cache = new Dictionary<string, BlockHashes>(StringComparer.Ordinal);
        // The assignment expression returns the hash it has just stored, so a miss calls hashOf
        // once and answers from the cache afterwards.
        BlockHashes HashCached(FoundFile f) => cache.TryGetValue(f.RelPath, out var h) ? h : cache[f.RelPath] = hashOf(f);

        // Dedup the known set by RelPath defensively. Prefer the present entry over an absent one, else the
        // first, so downstream reconcile is stable.
        var knownByPath = new Dictionary<string, KnownFile>(StringComparer.Ordinal);
        foreach (var k in known)
        {
            // The known collection may repeat a path. A present entry replaces an absent one,
            // otherwise the first entry kept stands.
            if (!knownByPath.TryGetValue(k.RelPath, out var existing) || (!existing.Present && k.Present))
                knownByPath[k.RelPath] = k;
        }
        var foundPaths = new HashSet<string>(found.Select(f => f.RelPath), StringComparer.Ordinal);

        // Phase 1 — paths that still exist.
        var unmatchedNew = new List<FoundFile>();
        // Holds database FileIds, not filesystem ids. A known entry matched by path here is never
        // offered as a rename candidate.
        var seenKnown = new HashSet<long>();
        foreach (var f in found)
        {
            if (!knownByPath.TryGetValue(f.RelPath, out var k))
            {
                unmatchedNew.Add(f);
                continue;
            }
            seenKnown.Add(k.FileId);

            if (!k.Present)
            {
                actions.Add(new ReconcileAction(ReconcileKind.Reappeared, f, k, "same_path", null));
                continue;
            }

            var sizeSame = f.SizeBytes == k.SizeBytes;
            if (sizeSame && SameMtime(f.MtimeNs, k.MtimeNs, o.MtimeGranularityNs))
            {
                actions.Add(new ReconcileAction(ReconcileKind.Unchanged, f, k, null, null));
                continue;
            }

            // Same size, mtime off by whole hours: a timezone or DST shift rewrites the timestamp without
            // touching the content. The file counts as unchanged only when its content key still matches.
            var drift = Math.Abs(f.MtimeNs - k.MtimeNs);
            // Example with one-second granularity: a drift of exactly 3,600,000,000,000 ns leaves
            // remainder 0 and qualifies, while a drift of 1,800,000,000,000 ns leaves a half-hour
            // remainder and goes straight to ReplacedInPlace.
            if (sizeSame && drift > 0 && drift % Hour < Math.Max(1L, o.MtimeGranularityNs)
                && k.SampledHash != null)
            {
                var h0 = HashCached(f);
                // Only the sampled hash is stored on the known entry, so the other block hashes
                // are left empty and the comparison rests on the content key alone.
                if (h0 != null && h0.SameContentKey(new BlockHashes(Array.Empty<byte>(), Array.Empty<byte>(), Array.Empty<byte>(), k.SampledHash)))
                {
                    actions.Add(new ReconcileAction(ReconcileKind.Unchanged, f, k, "mtime_shift", h0));
                    continue;
                }
            }

            actions.Add(new ReconcileAction(ReconcileKind.ReplacedInPlace, f, k, null, null));
        }

        // Pool of known entries whose path was not found and that were not matched by path.
        var orphans = known
            .Where(k => !foundPaths.Contains(k.RelPath) && !seenKnown.Contains(k.FileId))
            .ToList();
        // Each orphan is claimed by at most one found file. The first unmatched file in scan order
        // takes it.
        var used = new HashSet<long>();
        var presentOrphanIds = orphans.Where(k => k.Present).Select(k => k.FileId).ToHashSet();
        // Samples of present files that are not orphans are files still on disk under another
        // path. They veto the mtime-blind match below.
        var keptSampledHashes = known
            .Where(k => k.Present && !presentOrphanIds.Contains(k.FileId) && k.SampledHash != null)
            .Select(k => Convert.ToHexString(k.SampledHash!))
            .ToHashSet();
        // Phase 2+3 — attribute each unmatched file to an orphan.
        foreach (var f in unmatchedNew)
        {
            ReconcileAction? m = null;

            var candidates = orphans.Where(k => !used.Contains(k.FileId) && k.SizeBytes == f.SizeBytes).ToList();
            // Same-size orphans only. A file id match wins first, but only for a present orphan
            // and only when the options say file ids survive moves; an absent orphan can still be
            // matched by hash below.
            if (o.FileIdsStable
                && f.FsFileId is not null
                && candidates.FirstOrDefault(k =>
                    k.Present && k.FsFileId == f.FsFileId) is { } byId)
            {
                m = new ReconcileAction(ReconcileKind.Moved, f, byId, "fs_id", null);
            }

            if (m is null && candidates.Count > 0)
            {
                var h = HashCached(f);
                if (h is not null)
                {
                    // The strongest hash match needs the same mtime as well. A present orphan
                    // becomes Moved, an absent one Reappeared.
                    if (candidates.FirstOrDefault(k =>
                            k.SampledHash is not null
                            && SameMtime(f.MtimeNs, k.MtimeNs, o.MtimeGranularityNs)
                            && h.Sampled.AsSpan().SequenceEqual(k.SampledHash)) is { } byHash)
                    {
                        m = new ReconcileAction(byHash.Present ? ReconcileKind.Moved : ReconcileKind.Reappeared,
                            f, byHash, "size+mtime+sampled_hash", h);
                    }
                    else
                    {
                        // Same size and sample but a different mtime. Accept only a sole such candidate whose sample
                        // is not already held by a file still present under another path, so two distinct files are
                        // not conflated.
                        var byContent = candidates.Where(k =>
                            k.SampledHash is not null && h.Sampled.AsSpan().SequenceEqual(k.SampledHash)).ToList();
                        // The hex string gives byte-wise equality inside the hash set, which a
                        // byte array key would not. A sample held by a kept present file blocks
                        // the match, so the new file stays New.
                        if (byContent.Count == 1 && !keptSampledHashes.Contains(Convert.ToHexString(h.Sampled)))
                            m = new ReconcileAction(byContent[0].Present ? ReconcileKind.Moved : ReconcileKind.Reappeared,
                                f, byContent[0], "sampled_hash_only", h);
                    }
                }
            }

            if (m is not null)
            {
                used.Add(m.Known!.FileId);
                // The pass keeps any hash it computed, even for a match by file id, so it can be
                // persisted.
                actions.Add(m with { Hashes = m.Hashes ?? (cache.TryGetValue(f.RelPath, out var h0) ? h0 : null) });
            }
            else
            {
                // A file that was hashed but not matched still carries its hashes.
                actions.Add(new ReconcileAction(ReconcileKind.New, f, null, null, cache.TryGetValue(f.RelPath, out var h1) ? h1 : null));
            }
        }

        var presentBefore = known.Count(k => k.Present);

        // Guard: a mass disappearance on a completed walk of an online volume is flagged suspicious. An incomplete
        // walk or an offline volume, like a suspicious result, marks nothing missing.
        var suspicious = o.WalkCompleted && o.VolumeOnline
            && presentBefore >= o.GuardMinFiles && found.Count < presentBefore * o.GuardMinFraction;

        // Phase 4 — whatever was not attributed.
        if (o.WalkCompleted && o.VolumeOnline && !suspicious)
        {
            // Absent orphans are already missing, so only present ones that nothing claimed are
            // marked.
            foreach (var k in orphans.Where(k => k.Present && !used.Contains(k.FileId)))
                actions.Add(new ReconcileAction(ReconcileKind.Missing, null, k, null, null));
        }

        return new ReconcileResult(actions, suspicious, presentBefore, found.Count);
    }
}
