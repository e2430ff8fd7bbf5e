/*
 * Tracks a proxy or export run over a fixed list of items, turning progress events into counts, a
 * frame-weighted progress fraction, speed and time estimates, and panel text. The caller builds it
 * with the items and a start time, reports ItemStarted, Frames for the current item and
 * ItemFinished for each outcome, then calls Finish once; Snapshot can be taken at any point.
 * Per-item state, expected and done frames, and failure reasons live in parallel arrays indexed
 * like the item list. Encode time builds up only from ItemStarted until that item finishes or
 * Finish runs, so gaps between items do not lower the speed.
 */
using System.Linq;

namespace SelreRa.Core.DCP;

/// <summary>
/// The whole live-progress and failure model for a proxy creation run, kept free of any window
/// or process code so it can be tested directly: given the selection, it tracks what finished,
/// what encoded, what was skipped and why, what was written, and how to describe all of that.
/// </summary>
public sealed class ProxyRunModel
{
    /// <summary>
    /// These five arrays share one index with the item list and never change length after
    /// construction.
    /// </summary>
    private readonly ProxyRunItem[] _items;
    private readonly ProxyItemState[] _states;
    /// <summary>
    /// Starts as each item's expected count and is overwritten whenever Frames reports a positive
    /// total; zero means unknown.
    /// </summary>
    private readonly long[] _frames;
    private readonly long[] _done;
    private readonly string[] _why;
    private readonly double _startedAt;

    private double _encodeSeconds;
    private long _encodedFrames;
    /// <summary>
    /// A negative value means the encode clock is stopped; otherwise it holds the time of the last
    /// tick.
    /// </summary>
    private double _encodeSince = -1;
    /// <summary>
    /// Stays null until Finish, so elapsed time keeps running off the caller's clock until then.
    /// </summary>
    private double? _endedAt;
    private ProxyRunState _state = ProxyRunState.Running;

    public bool IsExport { get; set; }
    public string Recipe { get; set; } = "";
    public string Folder { get; set; } = "";
    /// <summary>
    /// Counted into the batch's ready and total figures in the final summary, but not into Count or
    /// the item list.
    /// </summary>
    public int SkippedCurrent { get; set; }
    /// <summary>
    /// Remains -1 until the first ItemStarted with a valid index.
    /// </summary>
    public int Current { get; private set; } = -1;
    public long CurrentBytes { get; private set; }
    public long TotalBytes { get; private set; }
    public ProxyThumb? Thumb { get; private set; }
    public ProxyThumb? Poster { get; private set; }

    public int Count => _items.Length;
    public bool IsBatch => _items.Length > 1;

    public ProxyRunModel(IReadOnlyList<ProxyRunItem> items, double now)
    {
        _items = items.ToArray();
        _states = new ProxyItemState[_items.Length];
        // Negative expectations are clamped to zero so they fall back to the batch average in
        // ExpectedFrames.
        _frames = _items.Select(i => Math.Max(0L, i.ExpectedFrames)).ToArray();
        _done = new long[_items.Length];
        _why = new string[_items.Length];
        _startedAt = now;
    }

    /// <summary>A real file began encoding; its bar starts at zero.</summary>
    public void ItemStarted(int index, double now)
    {
        // Out-of-range indexes are ignored rather than thrown.
        if (index < 0 || index >= Count)
            return;
        Current = index;
        _states[index] = ProxyItemState.Encoding;
        _done[index] = 0;
        CurrentBytes = 0;
        // Starts the encode clock; Frames and ItemFinished add the time elapsed since this point.
        _encodeSince = now;
    }

    /// <summary>Frame progress, and the size growing, plus the current frame as a thumbnail.</summary>
    public void Frames(int framesDone, int framesTotal, long bytes, ProxyThumb? thumb, double now)
    {
        // Frame reports that arrive before any item has started are dropped.
        if (Current < 0)
            return;
        if (framesTotal > 0)
            _frames[Current] = framesTotal;
        // Only forward progress counts: with 100 done, a report of 150 adds 50, and a later report
        // of 120 adds nothing and leaves 150.
        var added = Math.Max(0L, framesDone - _done[Current]);
        _done[Current] = Math.Max(_done[Current], framesDone);
        _encodedFrames += added;
        if (_encodeSince >= 0)
        {
            // A clock that runs backwards adds zero instead of subtracting time.
            _encodeSeconds += Math.Max(0, now - _encodeSince);
            _encodeSince = now;
        }
        // The reported size only grows, so a smaller late report never shrinks it.
        CurrentBytes = Math.Max(CurrentBytes, bytes);
        if (thumb is not null)
        {
            Thumb = thumb;
            // Thumb always follows the newest frame, but Poster changes only for thumbs whose
            // MeanLuma is at least 0.04.
            if (thumb.MeanLuma >= 0.04)
                Poster = thumb;
        }
    }

    /// <summary>One file has its outcome, with the reason when there is one.</summary>
    public void ItemFinished(int index, ProxyItemState result, long bytes, string? why, double now)
    {
        if (index < 0 || index >= Count)
            return;
        // The clock stops only when the item that finishes is the current one.
        if (_encodeSince >= 0 && index == Current)
        {
            _encodeSeconds += Math.Max(0, now - _encodeSince);
            _encodeSince = -1;
        }
        _states[index] = result;
        _why[index] = why;
        // Created and Failed items fill their whole bar; AlreadyCurrent and Canceled keep whatever
        // frames they had.
        if (result is ProxyItemState.Created or ProxyItemState.Failed)
            _done[index] = _frames[index];
        if (result == ProxyItemState.Created)
            TotalBytes += Math.Max(0, bytes);
    }

    /// <summary>No run left encoding, so after a cancel what never started is simply stopped.</summary>
    public void Finish(bool canceled, double now)
    {
        _endedAt = now;
        if (_encodeSince >= 0)
        {
            _encodeSeconds += Math.Max(0, now - _encodeSince);
            _encodeSince = -1;
        }
        // After a cancel, items that were waiting or encoding become Canceled while finished ones
        // keep their outcome.
        if (canceled)
        {
            for (var i = 0; i < Count; i++)
                if (_states[i] is ProxyItemState.Waiting or ProxyItemState.Encoding)
                    _states[i] = ProxyItemState.Canceled;
            _state = ProxyRunState.Canceled;
            return;
        }
        var failed = _states.Count(s => s == ProxyItemState.Failed);
        // With 3 items and 1 failure the run is DoneWithFailures; with 3 failures it is Failed;
        // with none it is Done.
        _state = failed == 0 ? ProxyRunState.Done : failed == Count ? ProxyRunState.Failed : ProxyRunState.DoneWithFailures;
    }

    /// <summary>
    /// Waiting, Encoding and Canceled items do not count as finished.
    /// </summary>
    public int Finished => _states.Count(s => s is ProxyItemState.Created or ProxyItemState.AlreadyCurrent or ProxyItemState.Failed);
    public int Created => _states.Count(s => s == ProxyItemState.Created);
    public int AlreadyCurrent => _states.Count(s => s == ProxyItemState.AlreadyCurrent);
    public int Failed => _states.Count(s => s == ProxyItemState.Failed);

    /// <summary>Overall encode speed across the batch, from frames put down over time actually encoding.</summary>
    public double EncodeFps => _encodeSeconds > 0.5 ? _encodedFrames / _encodeSeconds : 0;

    /// <summary>A file's frame count, falling back to the batch's usual one when it is not marked.</summary>
    private double ExpectedFrames(int i)
    {
        // An item with a known count uses it directly.
        if (_frames[i] > 0)
            return _frames[i];
        // Unknown counts take the mean of the known ones: with frames 0, 1000 and 3000, the first
        // item weighs 2000; with none known, each weighs 1.
        var known = _frames.Where(f => f > 0).ToArray();
        return known.Length > 0 ? known.Average() : 1;
    }

    /// <summary>
    /// Batch progress 0..1, weighted by frame count rather than by file: a feature that is twice
    /// as long moves twice as far, and an item that failed is weighted in rather than making the
    /// bar stall.
    /// </summary>
    public double Fraction()
    {
        // A clean Done run shows a full bar no matter what the frame counts say.
        if (_state == ProxyRunState.Done)
            return 1;
        double total = 0, fraction = 0;
        for (var i = 0; i < Count; i++)
        {
            var weight = ExpectedFrames(i);
            total += weight;
            // With 1000 and 3000 frames, the first Created and the second at frame 1500, the
            // fraction is 2500 / 4000 = 0.625.
            fraction += _states[i] is ProxyItemState.Created or ProxyItemState.Failed ? weight : Math.Min(weight, _done[i]);
        }
        return total > 0 ? Math.Clamp(fraction / total, 0, 1) : 0;
    }

    /// <summary>The current file's own run as a 0..1 position and width on that 0..1 bar.</summary>
    public (double Start, double Width)? CurrentSegment()
    {
        // There is no segment for a single item, before the first start, or once the run has
        // ended.
        if (!IsBatch || Current < 0 || _state != ProxyRunState.Running)
            return null;
        double total = 0, before = 0;
        for (var i = 0; i < Count; i++)
        {
            var weight = ExpectedFrames(i);
            if (i < Current)
                before += weight;
            total += weight;
        }
        // With weights 1000 and 3000 and the second item current, the segment starts at 0.25 and
        // is 0.75 wide.
        return total > 0 ? (before / total, ExpectedFrames(Current) / total) : null;
    }

    /// <summary>Seconds to go, estimated only once there is a stable speed to be honest about.</summary>
    public double? RemainingSeconds()
    {
        var fps = EncodeFps;
        // Needs at least three seconds of encoding as well as a positive speed before giving an
        // estimate.
        if (_state != ProxyRunState.Running || fps <= 0 || _encodeSeconds < 3)
            return null;
        double left = 0;
        for (var i = 0; i < Count; i++)
            if (_states[i] is ProxyItemState.Waiting or ProxyItemState.Encoding)
                left += Math.Max(0, ExpectedFrames(i) - _done[i]);
        // With 6000 frames left across waiting and encoding items at 50 fps, this returns 120
        // seconds.
        return left / fps;
    }

    public ProxyRunSnapshot Snapshot(double now)
    {
        // After Finish the duration is frozen at the end time instead of growing with now.
        var total = RunProgressModel.FormatDuration((_endedAt ?? now) - _startedAt);
        var items = new List<(ProxyItemState, string)>();
        for (var i = 0; i < Count; i++)
            items.Add((_states[i], Tip(i)));
        // A batch shows, for example, "2 of 5 done" followed by the duration; a single item shows
        // only the duration.
        var counts = IsBatch ? $"{Finished} of {Count} done · {total}" : total;
        var segment = CurrentSegment();

        switch (_state)
        {
            case ProxyRunState.Running:
            {
                var done = Current >= 0 ? _items[Current].Title : "";
                var now2 = IsBatch && Current >= 0 ? $"{Current + 1} of {Count} · {done}" : done;
                // Under 45 seconds reads as less than a minute; otherwise it uses the formatted
                // duration; with no estimate it is null.
                var remaining = RemainingSeconds() is { } secs
                    ? secs < 45 ? "less than a minute left" : "about " + RunProgressModel.FormatDuration(secs) + " left"
                    : null;
                return new ProxyRunSnapshot(
                    ProxyRunState.Running,
                    RunningHeadline(),
                    now2, Fraction(), remaining, RunningDetail(), counts,
                    items, segment?.Item1, segment?.Item2, Thumb);
            }
            case ProxyRunState.Canceled:
            {
                var noun = IsExport ? "copy" : "proxy";
                var detail = !IsBatch
                    ? "The unfinished " + noun + " was removed"
                    : $"{Created} of {Count} created · the unfinished {noun} was removed";
                // Names the file and frame only when the current item itself was cut off by the
                // cancel.
                var line = Current >= 0 && _states[Current] == ProxyItemState.Canceled
                    ? "Canceled during " + _items[Current].Title + (_done[Current] > 0 ? " at frame " + _done[Current].ToString("N0") : "")
                    : "Canceled";
                return Final(ProxyRunState.Canceled, "Canceled", detail, line, total, items, Poster ?? Thumb);
            }
            case ProxyRunState.Failed:
            {
                // Uses the first failed item in list order, with its reason when one was given.
                var detail = FirstFailure() ?? "The encode did not finish";
                var line = IsBatch ? $"{Failed} of {Count} failed" : "Nothing was written; hover the dot or see the log for details";
                return Final(ProxyRunState.Failed, kindNoun + " failed", detail, line, total, items, Poster ?? Thumb);
            }
            default:
            {
                var done = IsExport
                    ? _state == ProxyRunState.DoneWithFailures ? "Copies exported, some failed" : IsBatch ? "Copies exported" : "Review copy exported"
                    : _state == ProxyRunState.DoneWithFailures ? "Proxies created, some failed" : IsBatch ? "Proxies created" : "Proxy created";
                // For a batch of 3 with 1 created, 1 already current, 1 failed and 2 skipped, this
                // reads "4 of 5 ready · 1 created, 3 already current, 1 failed".
                var detail = !IsBatch
                    ? Current >= 0 ? _items[Current].Title : ""
                    : $"{Created + AlreadyCurrent + SkippedCurrent} of {Count + SkippedCurrent} ready · {Created} created" +
                      (AlreadyCurrent + SkippedCurrent > 0 ? $", {AlreadyCurrent + SkippedCurrent} already current" : "") +
                      (Failed > 0 ? $", {Failed} failed" : "");
                // The speed part is left out when there was no measurable encode time, and the
                // folder only when one was set.
                var line = (EncodeFps > 0 ? $"Average {Math.Round(EncodeFps):N0} fps · " : "") +
                    (TotalBytes > 0 ? RunProgressModel.FormatBytes(TotalBytes) + " written" : "Nothing new written") +
                    (Folder.Length > 0 ? (IsExport ? " in " : " to ") + Folder : "");
                return Final(_state, done, detail, line, total, items, Poster ?? Thumb);
            }
        }
    }

    /// <summary>
    /// Produces headlines such as "Export failed", "Proxies failed" or "Proxy failed".
    /// </summary>
    private string kindNoun => IsExport ? "Export" : IsBatch ? "Proxies" : "Proxy";

    private string RunningHeadline() => IsExport ? (IsBatch ? "Exporting copies" : "Exporting review copy") : IsBatch ? "Creating proxies" : "Generating proxy";

    private string RunningDetail()
    {
        if (Current < 0)
            return "Starting…";
        var parts = new List<string>();
        var total = _frames[Current];
        // Before the first frame arrives, the detail says the package is opening instead of
        // showing a frame count.
        parts.Add(_done[Current] > 0 ? "Frame " + _done[Current].ToString("N0") + (total > 0 ? " of " + total.ToString("N0") : "") : "Opening the package…");
        var fps = EncodeFps;
        if (fps > 0)
        {
            parts.Add(Math.Round(fps).ToString("N0") + " fps");
            var source = _items[Current].SourceFps;
            if (source > 0)
                parts.Add((fps / source).ToString("0.0") + "× real time");
        }
        if (Recipe.Length > 0)
            parts.Add(Recipe);
        if (CurrentBytes > 0)
            parts.Add(RunProgressModel.FormatBytes(CurrentBytes));
        return string.Join(" · ", parts);
    }

    private string Tip(int i)
    {
        var title = _items[i].Title;
        return _states[i] switch
        {
            ProxyItemState.Waiting => title + ": waiting",
            ProxyItemState.Encoding => title + ": encoding now",
            ProxyItemState.Created => title + (IsExport ? ": exported" : ": created"),
            ProxyItemState.AlreadyCurrent => title + ": already had a current proxy",
            ProxyItemState.Failed => title + ": failed" + (_why[i] is { Length: > 0 } w ? " (" + w + ")" : ""),
            ProxyItemState.Canceled => title + ": canceled",
            _ => title,
        };
    }

    private string? FirstFailure()
    {
        for (var i = 0; i < Count; i++)
            if (_states[i] == ProxyItemState.Failed)
            {
                var why = _why[i];
                return _items[i].Title + (why is { Length: > 0 } ? ": " + why : " failed");
            }
        return null;
    }

    /// <summary>
    /// Places headline, then the fraction, then duration with " total" in the Remaining slot,
    /// detail in Detail, empty Counts and no segment, in that order.
    /// </summary>
    private ProxyRunSnapshot Final(ProxyRunState state, string eyebrow, string headline, string detail, string duration,
        List<(ProxyItemState, string)> items, ProxyThumb? thumb) =>
        new(state, eyebrow, headline, Fraction(), duration + " total", detail, "", items, null, null, thumb);
}
