using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Video;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The deck's telemetry: the rate the picture is really shown at against the rate it should run, with the late
/// frames of the last second and a half, read twice a second while it is shown. It gives up its text when the room
/// it is fitted to is too small.
/// </summary>
public sealed class TelemetryCluster : UserControl
{
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public CadenceTracker? Cadence { get; set; }
    public Func<double>? TargetFps { get; set; }
    public Func<bool>? IsPlaying { get; set; }

    public TelemetryCluster()
    {
        _text.Classes.Add("telemetry");
        Content = _text;
        _timer.Tick += (_, _) => Update();
        AttachedToVisualTree += (_, _) => { Update(); _timer.Start(); };
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    /// <summary>Fit into <paramref name="budget"/> pixels; under a few the text is dropped.</summary>
    public void FitTo(double budget)
    {
        _text.IsVisible = budget >= 24;
        MaxWidth = Math.Max(0, budget);
    }

    private void Update()
    {
        double target = TargetFps?.Invoke() ?? 0;
        if (target <= 0) { _text.Text = "-- fps"; return; }
        var snap = Cadence?.Snapshot(Environment.TickCount64, 1000.0 / target) ?? default;
        if (IsPlaying?.Invoke() == true && snap.Active)
        {
            _text.Text = $"{snap.Fps:0.0} / {target:0.##} fps" + (snap.Late > 0 ? $" · {snap.Late} late" : "");
            _text.Foreground = Tok.Brush(snap.Late > 0 ? "Raldenix.WarnBrush" : "Raldenix.TextMutedBrush");
        }
        else
        {
            _text.Text = $"{target:0.##} fps";
            _text.Foreground = Tok.Brush("Raldenix.TextMutedBrush");
        }
    }
}
