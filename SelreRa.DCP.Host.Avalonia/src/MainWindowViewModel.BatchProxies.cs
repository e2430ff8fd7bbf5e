/*
 * Runs a batch proxy encode over the selected playlist items. It checks the deck policy,
 * classifies each candidate on a worker thread, builds a work list and checks the whole batch
 * against estimated disk space. It then encodes the queued items one at a time, rescanning each
 * item's status afterwards. IsBatchRunning is set during the scan and again during the encode
 * loop, and each phase's finally block clears it on any exit. The run's cancellation source is
 * kept in _batchCts for the loop's duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    private async Task CreateAllProxiesAsync(System.Collections.Generic.IReadOnlyList<PlaylistItem> candidates)
    {
        // A non-null refusal is shown as both statuses and the method stops before touching any
        // state.
        var denied = ShowDeckPolicy.Refusal(DeckAction.CreateProxy, DeckNow);
        if (denied != null) { BatchStatus = denied; Status = denied; return; }
        if (candidates == null || candidates.Count == 0) { BatchStatus = "Nothing selected"; Status = BatchStatus; return; }
        var proxyDir = ResolveProxyDir();
        IsBatchRunning = true;
        BatchWorkList work;
        try
        {
            // DCP-vs-proxy classification + file existence on a worker.
            var queries = new PlaylistProxyQuery[candidates.Count];
            for (var qi = 0; qi < candidates.Count; qi++) queries[qi] = ProxyQueryFor(candidates[qi]);
            // Copied to a local so the worker lambda reads the active proxy path as it is now, not
            // a later value of the field.
            var active = _lastProxyPath;
            var statuses = await Task.Run(() => PlaylistProxyScan.StatusesFor(proxyDir, queries, active));
            var batchItems = new List<BatchItem>(candidates.Count);
            for (var i = 0; i < candidates.Count; i++)
            {
                var it = candidates[i];
                // Only DCP items with a source path whose proxy is missing or stale are
                // queued; any other status counts as already current.
                var needsEncode = it.IsDcp && !string.IsNullOrWhiteSpace(it.SourcePath)
                    && (statuses[i] == PlaylistItemProxyStatus.None || statuses[i] == PlaylistItemProxyStatus.Stale);
                batchItems.Add(new BatchItem(it.IsDcp, needsEncode));
            }
            // ToEncode holds indices into candidates, which is why later code reads
            // candidates[idx] rather than the work list's own items.
            work = PlaylistProxyBatchPlan.BuildWorkList(batchItems, force: false);
            // One gate for the whole batch, over the sum of the estimates; unknown-length items
            // are counted apart.
            if (work.ToEncode.Count > 0)
            {
                var unknownLength = 0;
                var needed = ProxySpaceCheck.EstimateBatchBytes(
                    work.ToEncode.Select(idx => ProxySizeFor(candidates[idx].DurationMs, candidates[idx].Fps, candidates[idx].Format, candidates[idx].Audio, !string.IsNullOrEmpty(candidates[idx].Audio))),
                    out unknownLength);
                // A refusal returns here, and the finally block below still clears IsBatchRunning.
                var batchSpace = await CheckProxySpaceAsync(needed, $"{Plural(work.ToEncode.Count, "proxy", "proxies")}");
                if (!batchSpace.MayStart) { BatchStatus = batchSpace.Message; Status = batchSpace.Message; return; }
                if (batchSpace.Verdict == ProxySpaceVerdict.Tight) Status = batchSpace.Message;
                if (unknownLength > 0) Log($"[proxy-space] {Plural(unknownLength, "item")} of unknown length not counted in the estimate");
            }
        }
        finally
        {
            IsBatchRunning = false;
        }
        // Every skip reason other than AlreadyCurrent is reported as non-DCP.
        var skippedCurrent = work.Skipped.Count(s => s.Reason == BatchSkipReason.AlreadyCurrent);
        var skippedNonDcp = work.Skipped.Count(s => s.Reason != BatchSkipReason.AlreadyCurrent);
        var cts = new CancellationTokenSource();
        _batchCts = cts;
        IsBatchRunning = true;
        BatchProgress = 0;
        var toDo = work.ToEncode.Count;
        BatchStatus = toDo == 0 ? "Nothing to encode" : $"Creating proxies: 0 of {toDo}…";
        Log($"[batch] create proxies: {toDo} to encode, {skippedCurrent} already current, {skippedNonDcp} non-DCP skipped");
        int done = 0, errors = 0;
        if (toDo > 0) ProxyRunBegin(work.ToEncode.Select(i => new ProxyRunItem(candidates[i].Title, ExpectedFrames(candidates[i].DurationMs, candidates[i].Fps), candidates[i].Fps)).ToList(), ProxyRunRecipeLabel(true), batch: true);
        if (toDo > 0 && _proxyRunModel != null) _proxyRunModel.SkippedCurrent = skippedCurrent;
        try
        {
            for (var runIdx = 0; runIdx < toDo; runIdx++)
            {
                // Cancellation is checked between items; the item in flight only sees it through
                // the token passed to the encode.
                if (cts.IsCancellationRequested) break;
                var chosen = candidates[work.ToEncode[runIdx]];
                var current = runIdx + 1;
                BatchStatus = $"Creating proxies: {current} of {toDo} — {chosen.Title}";
                chosen.ProxyStatus = PlaylistItemProxyStatus.Generating;
                ProxyRunItemStarted(current - 1);
                var encodeResult = await EncodeOneForBatchAsync(chosen, proxyDir, cts.Token);
                // A failure after cancellation is not counted as an error. If 2 of 5 succeed and
                // the third is canceled, the result is done=2, errors=0.
                if (encodeResult.Ok) done++; else if (!cts.IsCancellationRequested) errors++;
                // Precedence: a canceled failure is Canceled, any other failure is Failed, and a
                // success is AlreadyCurrent if cached, otherwise Created.
                ProxyRunItemFinished(current - 1,
                    cts.IsCancellationRequested && !encodeResult.Ok ? ProxyItemState.Canceled : !encodeResult.Ok ? ProxyItemState.Failed : encodeResult.Cached ? ProxyItemState.AlreadyCurrent : ProxyItemState.Created,
                    encodeResult.Path, encodeResult.Error);
                var query = ProxyQueryFor(chosen);
                var activeProxy = _lastProxyPath;
                // The item's status comes from a fresh scan of the proxy directory, not from the
                // encode result.
                var status = await Task.Run(() => PlaylistProxyScan.StatusesFor(proxyDir, new[] { query }, activeProxy)[0]);
                chosen.ProxyStatus = status;
                BatchProgress = (int)(100.0 * current / Math.Max(1, toDo));
            }
        }
        finally
        {
            // Read before Dispose, which makes the source unusable.
            var canceled = cts.IsCancellationRequested;
            IsBatchRunning = false;
            BatchProgress = 0;
            // Cleared only if no other run has replaced the field, so a newer batch's source is
            // kept.
            if (ReferenceEquals(_batchCts, cts)) _batchCts = null;
            cts.Dispose();
            RefreshPlaylistProxyStatus();
            if (toDo > 0) ProxyRunEnd(canceled);
            // A canceled run builds its summary inline. A completed run's summary comes from
            // Summarize with the same counts.
            var summary = canceled
                ? $"{done} of {toDo} created{(skippedCurrent > 0 ? $", {skippedCurrent} already current" : "")}{(errors > 0 ? $", {errors} failed" : "")}; the unfinished proxy was removed."
                : PlaylistProxyBatchPlan.Summarize(new BatchOutcome(done, skippedCurrent, skippedNonDcp, errors));
            BatchStatus = canceled ? $"Batch canceled — {summary}" : summary;
            Status = BatchStatus;
            Log($"[batch] {BatchStatus}");
        }
    }
}
