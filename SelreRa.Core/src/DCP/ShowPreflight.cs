/*
 * Checks each DCP item in a show before playback and reports why it may not play, asking an
 * IShowPreflightProbe for every folder, composition, proxy and key lookup. Non-DCP items are
 * skipped. For the rest, the checks run in order: folder, readable compositions, chosen CPL, CPL
 * faults, proxy, then keys, and each fatal finding stops that item's remaining checks. Any
 * exception from the probe counts as a negative answer. WillNotPlay separates fatal problems from
 * the non-fatal proxy fallback warning.
 */
namespace SelreRa.Core.DCP;

public sealed record ShowPreflightItem(int Index, string Title, bool IsDcp, string SourcePath, string CplUuid, int CplIndex, bool WillUseProxy);

public sealed record CompositionFacts(
    string CplId,
    bool Encrypted,
    IReadOnlyList<string> KeyIds,
    string? Unreadable = null);

public sealed record ShowPreflightProblem(int Index, string Title, string Problem, bool WillNotPlay);

public static class ShowPreflight
{
    /// <summary>
    /// Returns problems in item order, possibly several per item; an empty list means nothing was
    /// found.
    /// </summary>
    public static IReadOnlyList<ShowPreflightProblem> Check(IReadOnlyList<ShowPreflightItem> items, IShowPreflightProbe probe)
    {
        var problems = new List<ShowPreflightProblem>();
        foreach (var it in items)
        {
            if (!it.IsDcp)
            {
                continue;
            }

            // A null or whitespace-only path is treated as no folder at all.
            var folder = it.SourcePath?.Trim() ?? "";
            if (folder.Length == 0)
            {
                Add("no package folder is set.", true);
                continue;
            }

            var exists = false;
            try { exists = probe.FolderExists(folder); } catch { exists = false; }
            if (!exists)
            {
                Add($"the package folder is missing (moved, renamed, or its drive is not mounted): {folder}", true);
                continue;
            }

            IReadOnlyList<CompositionFacts> comps;
            try { comps = probe.Compositions(folder); } catch { comps = Array.Empty<CompositionFacts>(); }
            if (comps.Count == 0)
            {
                Add("no composition (CPL) could be read in the package.", true);
                continue;
            }

            CompositionFacts? chosen = null;
            // With no CPL id requested, the first composition the probe returns is used; otherwise
            // ids are compared after CompositionPicker.Normalize on both sides.
            var wanted = CompositionPicker.Normalize(it.CplUuid);
            if (wanted.Length == 0)
            {
                chosen = comps[0];
            }
            else
            {
                foreach (var c in comps)
                {
                    if (CompositionPicker.Normalize(c.CplId) == wanted)
                    {
                        chosen = c;
                        break;
                    }
                }

                if (chosen is null)
                {
                    Add("its composition (CPL) is no longer in the package.", true);
                    continue;
                }
            }

            // A non-empty Unreadable text is inserted into the message as given, after "its
            // composition (CPL)".
            var faults = chosen.Unreadable;
            if (faults is not null && faults.Length > 0)
            {
                Add($"its composition (CPL) {faults}.", true);
                continue;
            }

            // Usable is true only when the item asks for a proxy and the probe confirms it; a
            // usable proxy bypasses the key check for encrypted compositions.
            var usable = it.WillUseProxy && SafeProxy(probe, it.Index);
            // For encrypted compositions, an unusable proxy is not warned about here; the key
            // check below decides instead.
            if (it.WillUseProxy && !usable && !chosen.Encrypted)
            {
                Add("its proxy is missing or out of date — it will play from the DCP instead.", false);
            }

            if (chosen.Encrypted && !usable)
            {
                var missing = 0;
                foreach (var key in chosen.KeyIds)
                {
                    var haveIt = false;
                    try { haveIt = probe.HasKey(key); } catch { haveIt = false; }
                    if (!haveIt)
                    {
                        missing++;
                    }
                }

                if (missing > 0)
                {
                    // For example, 3 key ids with 1 missing gives "1 of its 3 content keys"; all 3
                    // missing gives the no-KDM message. An empty KeyIds list reports nothing.
                    var message = missing == chosen.KeyIds.Count
                        ? "encrypted, and no KDM is loaded for it."
                        : $"encrypted, and {missing} of its {chosen.KeyIds.Count} content keys have no KDM loaded.";
                    Add(message, true);
                }
            }

            // Local function capturing the current item; dead defaults to true, so only the proxy
            // warning passes false.
            void Add(string problem, bool dead = true) => problems.Add(new ShowPreflightProblem(it.Index, it.Title, problem, dead));
        }

        return problems;

        // Static local so it cannot capture loop state; any probe exception means the proxy is not
        // usable.
        static bool SafeProxy(IShowPreflightProbe probe, int index)
        {
            try { return probe.ProxyUsable(index); } catch { return false; }
        }
    }
}
