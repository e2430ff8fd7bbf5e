using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;

namespace SelreRa.Avalonia.Common.Player;

/// <summary>
/// Turns an open source into <b>labelled channel strips</b> for the <see cref="MixerPanel"/> and a
/// <b>realtime audio feed</b> for the picture player. The strips come from the source's identified
/// channels; when the source has none, the panel shows why.
/// </summary>
public sealed class SourceAudioFeed
{
    /// <summary>The routing store shared by every feed.</summary>
    public static readonly RoutingStore Store = Make();

    private readonly MixerPanel _panel;
    private readonly ISourceAudio _source;

    public SourceAudioFeed(MixerPanel panel, ISourceAudio source)
    {
        _panel = panel;
        _source = source;
    }

    /// <summary>Diagnostics sink.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>The path the mixer is currently reading — written on the UI thread by Open and Clear, read
    /// from worker threads.</summary>
    public string Path => _path;
    /// <summary>
    /// Volatile because Open and Clear write it on the UI thread while the background probe and the
    /// realtime opener read it to detect a newer file.
    /// </summary>
    private volatile string _path = "";

    /// <summary>The path whose strips the panel is showing.</summary>
    private volatile string _fedPath = "";

    /// <summary>Empties the mixer, showing why there is nothing in it.</summary>
    public void Clear(string whyNone = "No file open.")
    {
        _path = "";
        _fedPath = "";
        _panel.SetChannels(null, startViewing: false, whyNone);
        _panel.SetBusLayout(null, null);
    }

    /// <summary>
    /// Reads the strips for a newly opened file off the UI thread. When the file has no usable audio,
    /// the panel is told why instead.
    /// </summary>
    public void Open(string path)
    {
        _path = path;
        // Resets the fed marker so a realtime open for this same path will feed the strips if it
        // gets there before the probe.
        _fedPath = "";
        _panel.SetChannels(null, startViewing: true, "Reading the audio…");
        _panel.SetBusLayout(null, null);
        Task.Run(() =>
        {
            string? why = null;
            try
            {
                var pcm = _source.Open(path);                 // reader AND streams together
                if (pcm is not null)
                {
                    // The probe only needs the streams and labels; its reader is disposed here,
                    // and realtime opens its own.
                    using (pcm.Reader)
                    {
                        // Rechecked after the slow open, because the operator may have opened
                        // another file meanwhile and its strips must not be overwritten.
                        if (_path != path) return;            // superseded — don't paint anything
                        Feed(path, pcm);
                    }
                    return;
                }
                why = MixerChannels.NoChannelsWhy(_source.Facts(path));
            }
            catch (Exception ex) { why = "The audio could not be read (" + ex.GetType().Name + ")."; }

            // Checked again on the failure path so an old file's reason never replaces a newer
            // file's display.
            if (_path != path) return;                        // superseded — don't paint anything
            _panel.SetChannels(null, startViewing: true, why);
            _panel.SetBusLayout(null, null);
            Log?.Invoke("[audio] mixer: no strips -- " + why);
        });
    }

    /// <summary>
    /// Wires the player's realtime audio to this source's PCM. See <see cref="OpenRealtime"/>.
    /// </summary>
    public void Attach(ProxyPlayer player)
    {
        player.RealtimeAudioFactory = OpenRealtime;
        player.RealtimeAudioEnabled = () => true;
    }

    /// <summary>
    /// The realtime sound feed: opens its own reader onto the current source and, if the mixer does not
    /// yet hold this source's strips, feeds them. Null ⇒ no usable stream, and the player falls back to
    /// proxy audio.
    /// </summary>
    public IPcmFrameReader? OpenRealtime()
    {
        try
        {
            // Read once into a local so the empty check, the open and the fed comparison all see
            // the same path even if Open runs concurrently.
            string path = _path;
            if (path.Length == 0) return null;
            var pcm = _source.Open(path);                 // reader AND streams together, one source of truth
            if (pcm is null)
            {
                Log?.Invoke("[audio] no usable audio stream in the source -- proxy audio");
                return null;
            }
            var reader = pcm.Reader;
            Log?.Invoke($"[audio] realtime source PCM: {reader.ChannelCount}ch @ {reader.SampleRate} Hz, " +
                        $"{reader.BitsPerSample}-bit, {reader.TotalSamples} sample(s)" +
                        (reader.EditRateFps > 0 ? $", edit rate {reader.EditRateFps:0.###}" : ", edit rate unknown") +
                        "  labels: " + string.Join(" | ", reader.ChannelLabels));
            // Whichever of this and the probe feeds first wins; _fedPath stops the second from
            // feeding a path that is already fed.
            if (_fedPath != path && _path == path) Feed(path, pcm);     // realtime can win the race with the probe
            // The reader is returned undisposed, so from here the player owns it.
            return reader;
        }
        catch (Exception ex)
        {
            Log?.Invoke("[audio] realtime source PCM failed: " + ex.Message + " -- proxy audio");
            return null;
        }
    }

    /// <summary>
    /// Pushes the labelled strips and the identified bus layout into the mixer, and binds the routing
    /// store to this source. Only identified strips carry a label into the routing.
    /// </summary>
    private void Feed(string path, SourcePcm pcm)
    {
        var identification = _source.Identify(path);
        // The strips follow the file's streams and their channel counts; pcm.Streams holds each stream's bit depth
        // and rate, not these.
        var (strips, map) = MixerChannels.FromIdentity(identification,
            _source.Facts(path).Select(f => (f.StreamIndex, f.Channels)).ToList());
        _panel.SetChannels(strips, startViewing: true, null);
        _panel.SetBusLayout(AudioBusModel.AutoLayoutFromIdentity(identification), map);
        // The list stays index-aligned with the strips; unidentified strips get null, so no
        // routing is keyed on a guessed label.
        var byLabel = strips.Select(c => c.Provenance == ChannelProvenance.Identified ? c.Label : null).ToList();
        _panel.AttachRouting(Store, RoutingStore.KeyOf(path), byLabel);
        // Set only after the panel is filled, so a failure partway leaves the path unfed and open
        // to another attempt.
        _fedPath = path;
        Log?.Invoke("[audio] buses: " + MediaChannelIdentity.Describe(identification));
    }

    /// <summary>SELRERA_DEV_ROUTINGSTORE points the store at a separate file; unset, the suite store is used.</summary>
    private static RoutingStore Make()
    {
        var dev = Environment.GetEnvironmentVariable("SELRERA_DEV_ROUTINGSTORE");
        return dev is { Length: > 0 } ? new RoutingStore(dev) : RoutingStore.Suite();
    }
}
