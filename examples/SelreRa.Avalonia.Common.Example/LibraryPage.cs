using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Decut;
using SelreRa.Core.Library;
using SelreRa.Core.Library.Viz;

namespace SelreRa.Avalonia.Common.Example;

/// <summary>Library and Decut: a read of the input's folder tree (walk, fingerprints, file details, relatives by a
/// conform of clip B, the render, against clip A, the source) shown as its stages, its facets and its pool map with the
/// pools' legend, and the conform itself as a match plot and a reorder map. Clicks, keys and hovers go to the status line.</summary>
public sealed class LibraryPage : UserControl
{
    private readonly Action<string> _status;
    private readonly StageStrip _stages = new();
    private readonly MatchPlot _plot = new() { Width = 420, Height = 420, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ReorderMap _reorder = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly FacetBars _facets = new();
    private readonly PoolMap _pool = new() { Height = 240 };
    private readonly ContentControl _legend = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly ScanMonitor _monitor;
    private readonly StageAnnouncer _announcer = new();
    private readonly FacetFilter _filter = new();
    private List<FacetRow> _rows = [];
    private List<string> _cellOfRow = [];

    public LibraryPage(ExampleInput input, Action<string> status)
    {
        _status = status;
        _monitor = new ScanMonitor(() => _clock.Elapsed.TotalSeconds);

        _plot.MarkClicked += id => { _reorder.Selected = (int)id; status(id < 0 ? "Match plot: selection cleared" : "Match plot: " + _plot.TipFor!(id)); };
        _plot.MarkDoubleClicked += id => status("Match plot, opened: " + _plot.TipFor!(id));
        _plot.MarkFocused += id => { if (id >= 0) status("Match plot, keyboard on: " + _plot.TipFor!(id)); };
        _plot.ViewChanged += v => status(v is null ? "Match plot: whole view"
            : $"Match plot: zoomed to {v.X0 * 3600:0.00}-{v.X1 * 3600:0.00} s across, {v.Y0 * 3600:0.00}-{v.Y1 * 3600:0.00} s up");
        _facets.BandClicked += (kind, value) => { _filter.Toggle(Enum.Parse<FacetKind>(kind), value); ShowFacets(); };
        _facets.BandFocused += (kind, value) => { if (kind is not null) status($"Facets, keyboard on: {kind} {value}"); };
        _pool.CellClicked += key => { _pool.Selected = key; status("Pool map: " + _pool.TipFor!(key)); };
        _pool.CellDoubleClicked += key => status("Pool map, opened: " + _pool.TipFor!(key));
        _pool.CellHovered += key => { if (key is not null) status("Pool map, pointer on: " + _pool.TipFor!(key)); };
        _pool.CellFocused += key => { if (key is not null) status("Pool map, keyboard on: " + _pool.TipFor!(key)); };

        static TextBlock Head(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
        var conform = new StackPanel { Margin = new Thickness(8), Children =
        {
            Head($"Match plot: {Path.GetFileName(input.ClipB)} placed in {Path.GetFileName(input.ClipA)} (drag to zoom, right-click or Esc for all)"),
            _plot, Head("Reorder map: A across, B up"), _reorder,
        } };
        var library = new StackPanel { Margin = new Thickness(8), Children =
        {
            Head("Reading " + input.Tree), _stages, Head("Facets (click a band to filter)"), _facets,
            Head("Pool map: the folders by size, banded by format"), _pool, _legend,
        } };
        Grid.SetColumn(library, 1);
        Content = new ScrollViewer { Content = new Grid { ColumnDefinitions = new("Auto,*"), Children = { conform, library } } };
        Ready = LoadAsync(input);
    }

    /// <summary>Done when the page has computed its input and fed its controls.</summary>
    public Task Ready { get; }

    private async Task LoadAsync(ExampleInput input)
    {
        _monitor.Begin();
        try
        {
            var walk = await Task.Run(() => LibraryWalker.Walk(input.Tree, "", new WalkOptions(ReportEvery: 1), CancellationToken.None,
                p => Report("scan", p.Files, 0, p.CurrentDirectory)));
            if (!walk.Completed)
                throw new IOException($"The walk of {input.Tree} did not complete: {string.Join("; ", walk.ErrorPaths ?? [])}");
            var files = walk.Files;
            var hashes = new List<BlockHashes>();
            foreach (var f in files)
            {
                hashes.Add(await Task.Run(() => Hash(Path.Combine(input.Tree, f.RelPath))));
                Report("sign", hashes.Count, files.Count, f.RelPath);
            }
            // A media file ffprobe can't read counts as unreadable, as the read's other failures do.
            var probes = new List<(DecutProbe? Probe, string Status)>();
            foreach (var f in files)
            {
                try { probes.Add(f.Kind is "video" or "audio" ? (await DecutFrameExtractor.ProbeAsync(Path.Combine(input.Tree, f.RelPath)), "done") : (null, "")); }
                catch (InvalidOperationException) { probes.Add((null, "failed")); }
                Report("details", probes.Count, files.Count, f.RelPath);
            }
            // The conform's percent is of the two files it reads, the render and clip A; the rail counts the files.
            var result = await DecutConformRun.RunAsync(input.ClipB, [input.ClipA], null, null, Path.Combine(input.WorkDir, "conform-cache"),
                new Progress<(string Stage, int Percent)>(p => Report("pairs", p.Percent * 2 / 100, 2, p.Stage)));

            // A file is a relative when it holds the conform's render or the source it placed shots in.
            var placed = result.Plan.Shots.Count > 0 ? new[] { Hash(input.ClipB), Hash(input.ClipA) } : [];
            var folders = new List<PoolFolderStat>();
            _rows = [];
            for (var i = 0; i < files.Count; i++)
            {
                var (f, (probe, probed)) = (files[i], probes[i]);
                var rel = placed.Any(hashes[i].SameContentKey) ? RelationshipClass.RecutOnly : RelationshipClass.NoneYet;
                var format = PoolClassifier.Format(f.Kind, probe?.Codec ?? "");
                var durUs = (long)((probe?.Duration ?? 0) * 1e6);
                _rows.Add(new FacetRow(i, FacetBands.Format(format), FacetBands.Resolution(probe?.Width ?? 0), FacetBands.Size(f.SizeBytes),
                    FacetBands.Length(durUs), FacetBands.Relationship(rel), f.SizeBytes));
                var tally = new PoolTally();
                tally.Add(PoolClassifier.State(true, f.Kind, "", probed, true), format, rel, PoolRef.NotReferenced,
                    1, f.SizeBytes, durUs, durUs > 0 ? 0 : 1);
                folders.Add(new PoolFolderStat(1, Path.GetDirectoryName(f.RelPath) ?? "", tally));
                Report("groups", i + 1, files.Count, f.RelPath);
            }
            var roots = PoolTree.Build(new PoolSnapshot(1, DateTime.UtcNow.ToString("o"),
                [new PoolVolume(1, Path.GetFileName(input.Tree), true, DateTime.UtcNow.ToString("o"))], folders, 0, 0, true));
            var view = PoolTree.Focus(roots[0]);
            _cellOfRow = [.. folders.Select(s => PoolTree.CellFor(roots, view, 1, s.Folder) ?? "")];
            ShowPool(view);
            ShowFacets();
            _monitor.End(false);
            Show();
            ShowConform(result);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            _monitor.End(true);
            var said = $"{e.Message}: {input.ClipA} and {input.ClipB}";
            _stages.Set(_monitor.Rails(), "", said, false, false);
            _status(said);
        }
    }

    private static BlockHashes Hash(string path)
    {
        using var s = File.OpenRead(path);
        return BlockHasher.Compute(s);
    }

    /// <summary>One progress event of the read: the monitor counts it, the strip draws it, the announcer may say it.</summary>
    private void Report(string stage, long done, long total, string detail)
    {
        _monitor.Event(stage, done, total, detail);
        Dispatcher.UIThread.Post(Show);
    }

    private void Show()
    {
        var rails = _monitor.Rails();
        _stages.Set(rails, _monitor.NowReading, _monitor.StallText ?? "", _monitor.Running, _monitor.Stalled);
        if (_announcer.Next(rails, _monitor.Running, _monitor.Stalled, _clock.Elapsed.TotalSeconds) is { } said) _status(said);
    }

    /// <summary>The conform's shots: each placed shot a segment on the tape of the render and its source (a block per
    /// file), and a stretch of the reorder map, whose A is that one source, clip A.</summary>
    private void ShowConform(ConformRunResult result)
    {
        var plan = result.Plan;
        var sources = result.Facts.Values.ToList();
        var renderUs = (long)(plan.RenderFrames / result.RenderFps * 1e6);
        var tape = PlotTape.Build(
            sources.Select((s, i) => new PlotFile(i + 1, 0, Path.GetDirectoryName(s.Path)!, Path.GetFileName(s.Path), (long)(s.DurationSeconds * 1e6)))
                .Append(new PlotFile(0, 0, Path.GetDirectoryName(result.RenderPath)!, Path.GetFileName(result.RenderPath), renderUs)),
            PlotOrder.ByFolder, f => (f.Name, f.Name));
        var marks = new List<PlotMark>();
        var regions = new List<InspectRegion>();
        var tips = new Dictionary<long, string>();
        // A placed shot's number is its mark's pair id and its stretch's number.
        foreach (var (shot, n) in plan.Shots.Where(s => s.Options.Count > 0).Select((s, i) => (s, i + 1L)))
        {
            var best = shot.Options[0];
            var source = sources.FindIndex(s => s.Path == best.SourceId);
            long aUs = (long)(best.SourceStartFrame / result.Facts[best.SourceId].Fps * 1e6), bUs = (long)(shot.RenderStart / result.RenderFps * 1e6);
            long lengthUs = (long)(shot.Frames / result.RenderFps * 1e6);
            marks.AddRange(PlotMarks.Segments(tape, new PlotPair(n, source + 1, 0, "trim_recut", PlotEvidence.Signatures),
                [(aUs, aUs + lengthUs, bUs, bUs + lengthUs)]));
            regions.Add(new InspectRegion(aUs == bUs ? "Match" : "Move", aUs, aUs + lengthUs, bUs, bUs + lengthUs));
            tips[n] = $"shot {n}, render frames {shot.RenderStart}-{shot.RenderEnd} from {Path.GetFileName(best.SourceId)} frame {best.SourceStartFrame}";
        }
        _plot.TipFor = id => tips.GetValueOrDefault(id);
        _plot.Total = tape.Total;
        _plot.Blocks = tape.Blocks;
        _plot.Marks = marks;
        _reorder.Points = PairInspect.Stretches(regions);
        (_reorder.DurationA, _reorder.DurationB) = PairInspect.Axes((long)(sources.FirstOrDefault()?.DurationSeconds * 1e6 ?? 0), renderUs);
        var skips = string.Concat(result.Skipped.Select(s => $"; {s.Reason}: skipped {s.Path}"));
        // A skipped file is said under the rails, after the read's last posted Show.
        if (skips != "") Dispatcher.UIThread.Post(() => _stages.Set(_monitor.Rails(), "", skips[2..], false, false));
        _status($"Conform: {plan.Shots.Count} shot(s) of {Path.GetFileName(result.RenderPath)} placed, {plan.Gaps.Count} gap(s)" + skips);
    }

    private static PoolBandStyle Style(PoolFormat f) => f switch
    {
        PoolFormat.ProRes => new(LanePattern.Solid, "Raldenix.AccentBrush", 0.55),
        PoolFormat.H264 => new(LanePattern.Stripes, "Raldenix.AccentBrush", 0.35),
        PoolFormat.Hevc => new(LanePattern.Dots, "Raldenix.AccentBrush", 0.35),
        PoolFormat.OtherVideo => new(LanePattern.Hatch, "Raldenix.TextDimBrush", 0.2),
        PoolFormat.Audio => new(LanePattern.Chevrons, "Raldenix.Diff.MatchBrush", 0.35),
        _ => new(LanePattern.Cross, "Raldenix.TextMutedBrush", 0.1),
    };

    /// <summary>The pool map at a node: a cell per folder below it (and its own files), banded by format, and the
    /// legend of the formats it holds.</summary>
    private void ShowPool(PoolNode view)
    {
        static string Says(PoolTally t) => $"{t.Files} file(s), {t.Bytes / 1e6:0.0} MB";
        var cells = view.Children.Select(c => (c.Key, c.Name, c.Total)).ToList();
        if (view.Own.Files > 0) cells.Add((view.Key + "#own", view.Name, view.Own));
        _pool.TipFor = key => cells.FirstOrDefault(c => c.Key == key) is { Key: not null } c ? $"{c.Name}: {Says(c.Total)}"
            : key == PoolTreemap.RemainderKey ? "small folders: " + string.Join(", ", _pool.RemainderMembers) : key;
        var formats = Enum.GetValues<PoolFormat>().Where(f => view.Total.FormatFiles[(int)f] > 0).ToList();
        _pool.Items = [.. cells.Select(c => new PoolMapItem(c.Key, c.Total.Total(PoolBasis.Size), c.Name, Says(c.Total),
            [.. formats.Select(f => new PoolBand(Style(f), c.Total.OfFormat(PoolBasis.Size, f) / Math.Max(1, c.Total.Total(PoolBasis.Size))))],
            false, false))];
        _legend.Content = PoolLegend.Build(formats.Select(f => (Style(f), FacetBands.Format(f),
            $"{view.Total.FormatFiles[(int)f]} file(s), {view.Total.FormatBytes[(int)f] / 1e6:0.0} MB")));
    }

    /// <summary>The facets counted under the ticked filter; the pool map's cells holding files that pass it pulse.</summary>
    private void ShowFacets()
    {
        _facets.Columns = [.. Enum.GetValues<FacetKind>().Select(k => new FacetColumn(k.ToString(), FacetBands.Title(k),
            [.. FacetCounts.Of(_rows, _filter, k).Select(c => new FacetBand(c.Value, c.Files, _filter.Has(k, c.Value)))]))];
        var allowed = FacetCounts.Allowed(_rows, _filter);
        _pool.ActiveKeys = allowed is null ? new HashSet<string>() : allowed.Select(i => _cellOfRow[(int)i]).ToHashSet();
        _status($"Facets: {_filter.Summary()}, {allowed?.Count ?? _rows.Count} of {_rows.Count} file(s)");
    }
}
