using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Audio;
using SelreRa.Core.Common;
using SelreRa.Core.Decode;
using SelreRa.Core.Decut;
using SelreRa.Core.Imaging;
using SelreRa.Core.QC;
using SelreRa.Core.Timecode;

namespace SelreRa.Avalonia.Common.Example;

/// <summary>Compare: the scopes of the frame shown and the wipe between A's and B's frames, the two clips' sound with
/// the band where B's matches A's, and the ribbons between their timelines, from the frames and sound Core decodes and
/// Decut's analysis of the pair. Both clips start at the same moment, half the shorter one's length; a scrub in a
/// sound row moves that clip's playhead (the match band pairs the clips' frames as the playheads do), and its frame
/// follows when the scrub ends.</summary>
public sealed class ComparePage : UserControl
{
    private readonly ExampleInput _input;
    private readonly Action<string> _status;
    private readonly ScopesPanel _scopes = new() { SourceNames = ["A", "B"] };
    private readonly WipePanel _wipe = new() { SourceNames = ["A", "B"] };
    private readonly WaveComparePane _waves = new();
    private readonly RegionLane _laneA = new(), _laneB = new();
    private readonly TwinRibbons _ribbons = new() { Height = 64 };
    private readonly RaldenixImage?[] _frames = new RaldenixImage?[2];
    private readonly long[] _at = new long[2];
    private readonly string _ffmpeg = FfmpegLocator.ResolveFfmpeg();
    private DecutClipHashes[] _hashes = [];
    private AudioAnalysis?[] _sound = [];
    private IReadOnlyList<DecutRegion> _regions = [];

    public ComparePage(ExampleInput input, Action<string> status)
    {
        (_input, _status) = (input, status);
        _scopes.ImageProvider = i => _frames[i];
        _wipe.ImageProvider = i => _frames[i];
        _wipe.LabelProvider = i => _hashes.Length == 0 ? "" : (i == 0 ? "A " : "B ") + Tc(i, _at[i]);
        _wipe.ParamsChanged += p => status($"Wipe: {p.Mode}, at {p.X:0.00} across and {p.Y:0.00} down, gain {p.Gain:0.0}"
                                           + (p.Swap ? ", B first" : ""));
        _waves.Scrub += OnScrub;
        _waves.SpanChanged += s => status($"Sound: each row shows {s:0.#} s around its playhead");
        _waves.BandHint = "Working out where B's sound matches A's…";
        _laneA.BlockClicked += (id, _) => Pick(id);
        _laneB.BlockClicked += (id, _) => Pick(id);

        var pictures = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Children = { _scopes, _wipe } };
        Grid.SetColumn(_wipe, 1);
        var timelines = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                                   Margin = new Thickness(12, 0, 12, 8) };
        foreach (var (c, row, col) in new (Control, int, int)[] { (Label("A"), 0, 0), (_laneA, 0, 1), (_ribbons, 1, 1), (Label("B"), 2, 0), (_laneB, 2, 1) })
        {
            Grid.SetRow(c, row);
            Grid.SetColumn(c, col);
            timelines.Children.Add(c);
        }
        var page = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto"), Children = { pictures, _waves, timelines } };
        Grid.SetRow(_waves, 1);
        Grid.SetRow(timelines, 2);
        Content = page;
        Ready = LoadAsync();
    }

    /// <summary>Done when the page has computed its input and fed its controls.</summary>
    public Task Ready { get; }

    private static TextBlock Label(string text) => new() { Text = text, Width = 40, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };

    private async Task LoadAsync()
    {
        DecutAnalysis analysis;
        try
        {
            _status("Compare: hashing A and B, reading their sound and decoding their frames…");
            var (a, b) = (_input.ClipA, _input.ClipB);
            _hashes = await Task.WhenAll(DecutClipHasher.HashAsync(a, AccuracyLevel.Medium, true, null),
                                         DecutClipHasher.HashAsync(b, AccuracyLevel.Medium, true, null));
            var probes = await Task.WhenAll(DecutFrameExtractor.ProbeAsync(a), DecutFrameExtractor.ProbeAsync(b));
            _sound = await Task.WhenAll(ClipScanner.AudioAsync(a, probes[0].Duration, probes[0].AudioChannels),
                                        ClipScanner.AudioAsync(b, probes[1].Duration, probes[1].AudioChannels));
            double mid = Math.Min(_hashes[0].Clip.Duration, _hashes[1].Clip.Duration) / 2;
            for (int i = 0; i < 2; i++) _at[i] = (long)(mid * _hashes[i].Clip.Fps);
            if (!await DecodeAsync(0) || !await DecodeAsync(1)) return;
            analysis = await Task.Run(() => DecutPairAnalyzer.Analyze(_hashes[0], _hashes[1], DecutOptions.Default));
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or Win32Exception)
        {
            _status(_waves.BandHint = $"Compare: {_input.ClipA} and {_input.ClipB}: {e.Message}");
            return;
        }

        // The timelines, in frames: each clip's regions on its lane, in the pair colours Decut gives them, and a ribbon
        // for each region both clips hold.
        _regions = analysis.Report.Regions;
        var colours = DecutPalette.PairColors(_regions);
        var blocksA = new List<LaneBlock>();
        var blocksB = new List<LaneBlock>();
        var ribbons = new List<RibbonItem>();
        for (int i = 0; i < _regions.Count; i++)
        {
            var r = _regions[i];
            bool paired = colours.TryGetValue(r.Id, out var argb);
            LaneBlock Block(long from, long to) => new(i, from, to, null, paired ? argb : 0xFF55565C, r.Operation.ToString(),
                                                        Describe(r), paired ? LanePattern.Solid : LanePattern.Hatch);
            if (r is { AFrameIn: { } a0, AFrameOut: { } a1 }) blocksA.Add(Block(a0, a1));
            if (r is { BFrameIn: { } b0, BFrameOut: { } b1 }) blocksB.Add(Block(b0, b1));
            if (r is { AFrameIn: { } ra0, AFrameOut: { } ra1, BFrameIn: { } rb0, BFrameOut: { } rb1 })
                ribbons.Add(new RibbonItem(i, ra0, ra1, rb0, rb1, r.Operation == DecutOperation.Move));
        }
        _laneA.Duration = _ribbons.DurationA = _hashes[0].Frames;
        _laneB.Duration = _ribbons.DurationB = _hashes[1].Frames;
        (_laneA.Blocks, _laneB.Blocks, _ribbons.Items) = (blocksA, blocksB, ribbons);

        // The match band pairs A's frames with B's as the playheads pair them.
        _waves.BandHint = _hashes[0].AudioAvailable && _hashes[1].AudioAvailable ? "" : "A clip has no sound to match.";
        _waves.BandProvider = (from, to) => DecutAudioBand.Spans(_hashes[0].Audio, _hashes[1].Audio, from, to, _at[0], _at[1],
                                                                  _hashes[0].Clip.Fps, _hashes[1].Clip.Fps)
            .Select((s, i) => new LaneBlock(i, s.Start, s.End, null, s.Kind switch
                {
                    AudioBandKind.Match => 0xFF30A46C, AudioBandKind.Differ => 0xFFF5A524, _ => 0xFF55565C,
                }, "", DecutAudioBand.Describe(s.Kind),
                s.Kind switch { AudioBandKind.Differ => LanePattern.Hatch, AudioBandKind.Silent => LanePattern.Dashes, _ => LanePattern.Solid }))
            .ToList();
        ShowSound();
        _status($"Compare: {_regions.Count} region(s) between A and B. {analysis.Verdict.Headline ?? DecutVerdictWords.Generic(analysis.Verdict.Relation)}");
    }

    /// <summary>Decodes the frame at the side's playhead; false, with the reason said, when there is none.</summary>
    private async Task<bool> DecodeAsync(int side)
    {
        var clip = _hashes[side].Clip;
        var frame = await SingleFrameProbe.DecodeFrameAtAsync(clip.Path, (_at[side] - 0.5) * 1000 / clip.Fps, _ffmpeg);
        if (frame is null) _status($"Compare: no frame of {clip.Filename} could be decoded at {Tc(side, _at[side])}");
        else _frames[side] = frame;
        return frame is not null;
    }

    private string Tc(int side, long frame) => TimecodeFrames.Format(frame, _hashes[side].Clip.Fps, false);

    private string Describe(DecutRegion r) => r.Operation
        + (r is { AFrameIn: { } a0, AFrameOut: { } a1 } ? $", A {Tc(0, a0)} to {Tc(0, a1)}" : "")
        + (r is { BFrameIn: { } b0, BFrameOut: { } b1 } ? $", B {Tc(1, b0)} to {Tc(1, b1)}" : "")
        + $", confidence {r.Confidence:0.00}";

    /// <summary>Each clip's sound around its playhead, and the playheads on the timelines.</summary>
    private void ShowSound()
    {
        WaveSide Side(int i)
        {
            var fps = _hashes[i].Clip.Fps;
            var silence = SilenceRegions.Find(_sound[i], SilenceRegions.DefaultLevelDb, SilenceRegions.MinMinSeconds) ?? [];
            return new WaveSide(i == 0 ? "A" : "B", _at[i], _hashes[i].Frames, fps, _sound[i] is { } s ? WaveformSeries.For(s) : null,
                silence.Select(z => (z.StartSeconds * fps, z.EndSeconds * fps,
                    SilenceRegions.Describe(z, SilenceRegions.DefaultLevelDb, t => SmpteTimecode.FromSeconds(t, fps)))).ToList(),
                f => Tc(i, f), "No sound in this clip");
        }
        _waves.Show(Side(0), Side(1));
        (_laneA.Playhead, _laneB.Playhead) = (_at[0], _at[1]);
    }

    private async void OnScrub(int side, long frame, bool ended)
    {
        _at[side] = frame;
        ShowSound();
        _status($"Sound: {(side == 0 ? "A" : "B")} {(ended ? "at" : "scrubbing,")} {Tc(side, frame)}");
        if (ended && await DecodeAsync(side)) _status($"{(side == 0 ? "A" : "B")} shows its frame at {Tc(side, frame)}");
    }

    /// <summary>A region picked on either timeline: its ribbon and blocks stand out, and the status line says it.</summary>
    private void Pick(int id)
    {
        _ribbons.Highlight = _laneA.Highlight = _laneB.Highlight = new HashSet<int> { id };
        _status("Timelines: " + Describe(_regions[id]));
    }
}
