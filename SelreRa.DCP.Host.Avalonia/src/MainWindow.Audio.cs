using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Audio;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The preview's sound as the window drives it: the Audio Settings plane (the mixer drawer and its meters, placed
/// through the audio drawer host), fed from the view model's channels, bus layout and analysis; the output device
/// kept from the last run; the composition's sound handed to the player; and mute from the transport bar or its key.
/// </summary>
public partial class MainWindow
{
    private const string AudioAppKey = "dcp";

    private AudioDrawerHost? _audioDrawer;
    private MainWindowViewModel? _audioVm;
    private bool _muted;
    private string? _busesFed;

    /// <summary>Places the mixer drawer as the "Audio" pane, opened from the transport bar's audio slot.</summary>
    private void WireAudio()
    {
        AudioOutput.Restore();
        DataContextChanged += (_, _) => AttachAudio(DataContext as MainWindowViewModel);
        var toggle = new ToggleButton { Content = "Audio" };
        toggle.Classes.Add("mini");
        ToolTip.SetTip(toggle, "Show or hide the Audio Settings plane: a strip for each channel with its meter, solo, mute and fader, and the loudness and phase meters.");
        Transport.AudioSlot = toggle;
        var panes = new PaneManager(AudioAppKey, this);
        _audioDrawer = new AudioDrawerHost(panes, AudioDrawer, AudioAppKey, new PaneOptions(FloatWidth: 760, FloatHeight: 560), true, toggle);
        toggle.Click += (_, _) => _audioDrawer.Toggle();
        panes.Restore();
        _audioDrawer.ApplyDevHooks();
        AudioDrawer.Meters.Mixer = AudioMixer.Default;
        AudioDrawer.Meters.AnalyzeRequested += () =>
        {
            if (_vm?.AnalyzeAudioCommand is { } analyze && analyze.CanExecute(null)) analyze.Execute(null);
        };
        Bar<Button>("MuteBtn").Click += (_, _) => ToggleMute();
        Bar<Slider>("VolumeSlider").ValueChanged += (_, _) => ApplyVolume();
    }

    /// <summary>The transport bar's volume, which the bar leaves to its host, on the player and the proxy.</summary>
    private void ApplyVolume()
    {
        var pct = (int)Math.Round(Bar<Slider>("VolumeSlider").Value);
        _player?.SetVolume(pct);
        _proxy?.SetVolume(pct);
    }

    private void AttachAudio(MainWindowViewModel? vm)
    {
        if (_audioVm != null) _audioVm.PropertyChanged -= OnAudioPropertyChanged;
        _audioVm = vm;
        if (vm == null) return;
        vm.PropertyChanged += OnAudioPropertyChanged;
        AudioDrawer.Panel.Log = vm.Log;
        AudioDrawer.Meters.UseHostStandard(() => vm.LoudnessStandardId, () => vm.CurrentContentKind);
        FeedMixer();
        FeedMeters();
    }

    private void OnAudioPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.ResolvedChannels):
                FeedMixer();
                if (_vm?.ResolvedChannels == null && _busesFed != null) { _busesFed = null; AudioDrawer.Panel.SetBusLayout(null); }
                break;
            case nameof(MainWindowViewModel.MixerWhyNone) or nameof(MainWindowViewModel.SourcePath):
                if (_vm?.ResolvedChannels == null) FeedMixer();
                break;
            case nameof(MainWindowViewModel.MixerBusLayout):
                FeedBuses();
                break;
            case nameof(MainWindowViewModel.AudioAnalysis) or nameof(MainWindowViewModel.HasSound)
                or nameof(MainWindowViewModel.IsAnalyzingAudio) or nameof(MainWindowViewModel.AudioAnalysisProgress)
                or nameof(MainWindowViewModel.AudioAnalysisWaiting):
                FeedMeters();
                break;
            case nameof(MainWindowViewModel.LoudnessStandardIndex):
                AudioDrawer.Meters.Refresh();
                break;
        }
    }

    /// <summary>The strips for the channels the view model resolved, or its reason for having none.</summary>
    private void FeedMixer()
    {
        if (_vm is { } vm) AudioDrawer.Panel.SetChannels(vm.ResolvedChannels, _playing, vm.MixerWhyNone);
    }

    /// <summary>The layout the view model built for those channels, and the routing kept for their sound file.</summary>
    private void FeedBuses()
    {
        if (_vm is not { MixerBusLayout: { } layout, ResolvedChannels: { } channels } vm) return;
        string fed = AudioBusModel.Describe(layout) + "\n" + vm.MixerRoutingKey;
        if (fed == _busesFed) return;
        _busesFed = fed;
        var panel = AudioDrawer.Panel;
        panel.SetBusLayout(layout);
        if (vm.MixerRoutingKey is { } key)
            panel.AttachRouting(SourceAudioFeed.Store, key,
                channels.Select(c => c.Provenance == ChannelProvenance.Labelled ? c.Label : null).ToList());
    }

    private void FeedMeters()
    {
        if (_vm is not { } vm) return;
        var meters = AudioDrawer.Meters;
        meters.Reference = vm.AudioAnalysis;
        meters.SetAnalyze(vm.HasSound, vm.IsAnalyzingAudio, vm.AudioAnalysisProgress, vm.AudioAnalysisWaiting);
    }

    /// <summary>Before a play: the player reads the composition's sound, muted or not, and the strips follow it.</summary>
    private void FeedAudio()
    {
        if (_vm is not { } vm) return;
        var player = Decoder();
        player.AudioFactory ??= vm.OpenRealtimePcmReader;
        player.SetMute(_muted);
        _proxy?.SetMute(_muted);
        ApplyVolume();
        AudioDrawer.Panel.SetChannels(vm.ResolvedChannels, true, vm.MixerWhyNone);
    }

    private void ToggleMute()
    {
        _muted = !_muted;
        _player?.SetMute(_muted);
        _proxy?.SetMute(_muted);
        Bar<PathIcon>("MuteIcon").Data = Tok.Icon(_muted ? "Raldenix.Icon.Muted" : "Raldenix.Icon.Volume");
        Transport.ShowMuted(_muted);
        _vm?.Log("[audio] " + (_muted ? "muted" : "sound on"));
    }
}
