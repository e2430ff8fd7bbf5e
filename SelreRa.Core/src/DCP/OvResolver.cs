using System.IO;

namespace SelreRa.Core.DCP;

/// <summary>
/// What an OV/VF DCP pair actually is, decided from its ASSETMAPs. The OV holds the essence the
/// versions share; a Version File cites essence that lives in another package's folder.
/// </summary>
public sealed record OvResolutionResult(
    // True when the selected package cites essence outside its own folder.
    bool IsVf,
    OvPairingState State,
    // One entry per picture reel, in reel order. ResolvedOvId is null when unresolved.
    IReadOnlyList<ResolvedAsset> Picture,
    // One entry per sound reel that declares essence.
    IReadOnlyList<ResolvedAsset> Sound,
    // The OV folders a Version File cited from.
    IReadOnlyList<string> ChosenOvFolders,
    // Assets a VF cites that are in no known OV — its OV is not present.
    IReadOnlyList<string> UnresolvedUuids,
    // Cites that a different OV also declares, chosen first-wins.
    IReadOnlyList<string> AmbiguousUuids,
    bool IsComplete,
    string Reason,
    // Assets the package's own ASSETMAP declares whose files are not in its folder.
    IReadOnlyList<string>? MissingOwnUuids = null);

/// <summary>
/// Pure and IO-free. Every id is compared only after NormUuid, so "urn:uuid:AB-CD" and "ab-cd"
/// count as the same asset.
/// </summary>
public static class OvResolver
{
    /// <summary>
    /// Resolve the essence mapping of a picture+sound pair.
    ///
    /// <para><paramref name="ownDeclared"/> is every id the package's own ASSETMAP declares. A
    /// CPL-listed asset declared there but absent from the package's own asset map is reported as
    /// missing from the package rather than searched for in other packages.</para>
    /// </summary>
    public static OvResolutionResult Resolve(
        IReadOnlyList<ReelAssetRef> reels,
        IReadOnlyDictionary<string, string> ownAssetMap,
        string ownFolder,
        IReadOnlyList<CandidatePackage> candidates,
        IReadOnlyCollection<string>? ownDeclared = null)
    {
        // Null inputs count as empty. With no reels the result is OvSelfContained and complete,
        // with empty lists.
        reels ??= Array.Empty<ReelAssetRef>();
        ownFolder ??= "";
        candidates ??= Array.Empty<CandidatePackage>();

        var own = Normalise(ownAssetMap);
        var declared = new HashSet<string>(StringComparer.Ordinal);
        // Empty ids are dropped. They could never match, because NormUuid maps every blank id to
        // "".
        foreach (var raw in ownDeclared ?? Array.Empty<string>())
        {
            var n = NormUuid(raw);
            if (n.Length > 0) declared.Add(n);
        }

        var chosenOv = new List<string>();
        // Candidate order is kept, and it decides the first-wins choice when several OVs declare
        // the same id.
        var cands = candidates.Select(c => (Folder: c.Folder, Map: Normalise(c.AssetMap))).ToList();
        var picture = new List<ResolvedAsset>(reels.Count);
        var sound = new List<ResolvedAsset>();
        var unresolved = new List<string>();
        var ambiguous = new List<string>();
        var missingOwn = new List<string>();
        bool anyExternal = false;
        // This tracks picture only. An unresolved sound id is listed in UnresolvedUuids but never
        // clears IsComplete or changes the state.
        bool allPictureResolved = true;

        foreach (var reel in reels)
        {
            var p = ResolveOne(reel.ReelIndex, "Picture", reel.PictureUuid, own, declared, ownFolder,
                               cands, ref anyExternal, unresolved, ambiguous, chosenOv, missingOwn);
            picture.Add(p);
            if (!p.Resolved) allPictureResolved = false;

            // Sound is optional per reel. Sound therefore holds fewer entries than Picture when
            // some reels have none, and its positions need not match reel order.
            if (!string.IsNullOrWhiteSpace(reel.SoundUuid))
            {
                var s = ResolveOne(reel.ReelIndex, "Sound", reel.SoundUuid, own, declared, ownFolder,
                                   cands, ref anyExternal, unresolved, ambiguous, chosenOv, missingOwn);
                sound.Add(s);
            }
        }

        // anyExternal is checked first, so a single external cite makes the package a VF.
        // Own-folder gaps count toward OvIncomplete only when nothing is external.
        var state = !anyExternal
            ? (missingOwn.Count > 0 ? OvPairingState.OvIncomplete : OvPairingState.OvSelfContained)
            : !allPictureResolved ? OvPairingState.VfUnresolved
            : ambiguous.Count > 0 ? OvPairingState.VfAmbiguous
            : OvPairingState.VfResolved;

        return new OvResolutionResult(
            IsVf: anyExternal,
            State: state,
            Picture: picture,
            Sound: sound,
            ChosenOvFolders: chosenOv,
            UnresolvedUuids: unresolved,
            AmbiguousUuids: ambiguous,
            IsComplete: allPictureResolved,
            Reason: Describe(state, chosenOv, unresolved, ambiguous, missingOwn),
            MissingOwnUuids: missingOwn);
    }

    /// <summary>
    /// Lookup order is own asset map, then own declared ids, then candidates. Only an id that fails
    /// the first two marks the package a VF.
    /// </summary>
    private static ResolvedAsset ResolveOne(
        int reelIndex, string kind, string? rawUuid,
        Dictionary<string, string> own, HashSet<string> declared, string ownFolder,
        List<(string Folder, Dictionary<string, string> Map)> cands,
        ref bool isVf, List<string> unresolved, List<string> ambiguous,
        List<string> chosenOv, List<string> missingOwn)
    {
        var uuid = NormUuid(rawUuid);
        // An empty id is unresolved but is listed nowhere and does not mark a VF. For a picture
        // reel it still clears IsComplete.
        if (uuid.Length == 0)
            return new ResolvedAsset(reelIndex, kind, "", null, null, false);

        // Own folder wins.
        if (own.TryGetValue(uuid, out var leaf))
            return new ResolvedAsset(reelIndex, kind, uuid, leaf, ownFolder, true);

        // In the package's own ASSETMAP but not in its asset map: the package is incomplete as
        // written, so it is not searched for elsewhere.
        if (declared.Contains(uuid))
        {
            // The Contains guards keep each id listed once, even when several reels cite it.
            if (!missingOwn.Contains(uuid)) missingOwn.Add(uuid);
            return new ResolvedAsset(reelIndex, kind, uuid, null, null, false);
        }

        // This is set before searching, so an id found in no candidate still makes the package a
        // VF.
        isVf = true;
        var hits = cands.Where(c => c.Map.ContainsKey(uuid)).ToList();
        if (hits.Count == 0)
        {
            if (!unresolved.Contains(uuid)) unresolved.Add(uuid);
            return new ResolvedAsset(reelIndex, kind, uuid, null, null, false);
        }
        // An ambiguous id still resolves. It is recorded so the caller can confirm which OV was
        // used.
        if (hits.Count > 1 && !ambiguous.Contains(uuid)) ambiguous.Add(uuid);
        var chosen = hits[0];   // first wins — ambiguity is reported, never presumed
        if (!chosenOv.Contains(chosen.Folder)) chosenOv.Add(chosen.Folder);
        return new ResolvedAsset(reelIndex, kind, uuid, chosen.Map[uuid], chosen.Folder, true);
    }

    private static Dictionary<string, string> Normalise(IReadOnlyDictionary<string, string>? map)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (map == null) return d;
        foreach (var kv in map)
        {
            var k = NormUuid(kv.Key);
            // Keys that normalise to the same id collapse into one entry, and the last value wins.
            if (k.Length > 0) d[k] = kv.Value;
        }
        return d;
    }

    private static string NormUuid(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return "";
        var u = uuid.Trim();
        if (u.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
            u = u.Substring("urn:uuid:".Length);
        // For example, " urn:uuid:AB-CD " becomes "ab-cd". The prefix match ignores case.
        return u.ToLowerInvariant();
    }

    private static string Describe(OvPairingState state, List<string> chosenOv, List<string> unresolved,
                                   List<string> ambiguous, List<string> missingOwn) => state switch
    {
        OvPairingState.OvIncomplete
            => "Original Version (incomplete): " + missingOwn.Count + " asset(s) it lists are missing from its own folder.",
        OvPairingState.OvSelfContained
            => "Original Version (self-contained): all essence resolves in this package.",
        OvPairingState.VfResolved
            => "Version File: external essence resolved from " + (chosenOv.Count == 1 ? "its OV." : chosenOv.Count + " OV package(s)."),
        OvPairingState.VfAmbiguous
            => "Version File: resolved, but " + ambiguous.Count + " asset(s) could come from more than one OV — confirm the OV before use.",
        OvPairingState.VfUnresolved
            => "Version File: " + unresolved.Count + " picture reel asset(s) are not in any known OV — its OV is not present.",
        _ => "",
    };
}
