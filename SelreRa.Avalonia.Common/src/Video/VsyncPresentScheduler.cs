using Avalonia;
using Avalonia.Controls;
using SelreRa.Core.Decode;
using RaldenixImage = SelreRa.Core.Imaging.RaldenixImage;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// Presents decoded frames on the display's frame tempo: one Avalonia
/// <c>RequestAnimationFrame</c> callback per refresh the display draws. Each
/// callback works out the frame index due at the media clock
/// (<c>round(clock * fps)</c>). When that index is past the last presented frame,
/// the newest ready frame up to it is taken and handed to the sink with its stream
/// time <c>index / fps</c>. Refreshes with nothing new due draw nothing and count
/// nothing.
///
/// <para>This pacer does no sleeping or spinning — it only arms callbacks.
/// <see cref="HeldTicks"/> counts refreshes where a new frame was due but none was
/// ready.</para>
/// </summary>
public sealed class VsyncPresentScheduler
{
    /// <summary>
    /// Every field is touched only from Start, Stop, Resync and the animation-frame callback,
    /// except the held-tick count, which is read and written with Interlocked so it can be polled
    /// from another thread.
    /// </summary>
    private readonly TopLevel _top;
    private readonly IVideoOutput _sink;
    private readonly Func<bool> _isPlaying;
    private readonly Func<double> _mediaClockSeconds;
    private readonly Func<double> _fps;
    private readonly FrameTake _takeUpTo;
    private readonly Action<string> _log;
    private bool _running;
    private bool _warned;
    /// <summary>True while an animation-frame callback has been requested and has not yet run.</summary>
    private bool _pending;
    private long _heldTicks;
    /// <summary>
    /// -1 means nothing presented yet, so frame index 0 is already "past the last presented" and
    /// can be shown first.
    /// </summary>
    private long _lastPresented = -1;

    /// <summary>
    /// Return the newest ready frame whose frame index is <c>want</c> or less, with
    /// that index. False when no frame is ready.
    /// </summary>
    public delegate bool FrameTake(long want, out RaldenixImage img, out long index);

    public VsyncPresentScheduler(
        TopLevel top,
        IVideoOutput sink,
        Func<bool> isPlaying,
        Func<double> mediaClockSeconds,
        Func<double> fps,
        FrameTake takeUpTo,
        Action<string>? log = null)
    {
        _top = top ?? throw new ArgumentNullException(nameof(top));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _isPlaying = isPlaying ?? throw new ArgumentNullException(nameof(isPlaying));
        _mediaClockSeconds = mediaClockSeconds ?? throw new ArgumentNullException(nameof(mediaClockSeconds));
        _fps = fps ?? throw new ArgumentNullException(nameof(fps));
        _takeUpTo = takeUpTo ?? throw new ArgumentNullException(nameof(takeUpTo));
        _log = log ?? (_ => { });
    }

    /// <summary>Refreshes since the last present where a new frame was due but none was ready; reset on every present and on Start.</summary>
    public long HeldTicks => Interlocked.Read(ref _heldTicks);

    public void Start()
    {
        // A second Start while running would arm a second callback chain and present twice per
        // refresh.
        if (_running)
            return;

        _running = true;
        // Clearing the last index lets the first due frame after a restart be presented even if
        // its index is lower than before.
        _lastPresented = -1;
        Interlocked.Exchange(ref _heldTicks, 0);
        // A callback still pending from before a quick Stop carries on the chain itself.
        if (!_pending)
            Arm();
    }

    /// <summary>
    /// Only stops re-arming; a callback already requested still runs once, sees the flag and
    /// returns without arming.
    /// </summary>
    public void Stop() => _running = false;

    /// <summary>The media clock jumped (seek/step): any ready frame may be presented next.</summary>
    public void Resync()
    {
        // After a backward seek the due index is lower than the last presented one, and without
        // this reset nothing would be presented until the clock caught up again.
        _lastPresented = -1;
    }

    private void Arm()
    {
        if (!_running)
            return;

        try
        {
            _pending = true;
            _top.RequestAnimationFrame(OnTick);
        }
        catch (Exception e)
        {
            _pending = false;
            // No presentation root / no vsync source: stop arming and report it once.
            _running = false;
            // The warning flag is shared with tick errors, so at most one line is ever logged for
            // the life of this scheduler.
            if (!_warned)
            {
                _warned = true;
                _log($"[vsync] RequestAnimationFrame unavailable -- {e.GetType().Name}: {e.Message}");
            }
        }
    }

    private void OnTick(TimeSpan _)
    {
        _pending = false;
        if (!_running)
            return;

        try
        {
            if (_isPlaying())
            {
                double fps = _fps();
                double clock = _mediaClockSeconds();
                // A zero or negative rate would make index / fps meaningless, and a negative clock
                // means no position yet; the refresh is skipped and counts nothing.
                if (fps > 0 && clock >= 0)
                {
                    // The frame index due at the media clock's current time.
                    long want = (long)Math.Round(clock * fps, MidpointRounding.AwayFromZero);
                    // With the clock checked non-negative this only guards rounding noise, so the
                    // index never goes below 0.
                    if (want < 0)
                        want = 0;

                    // Example: at 24 fps and clock 1.0 s the due index is 24; if 24 was already
                    // shown, this refresh draws nothing and does not count as held.
                    if (want > _lastPresented)
                    {
                        // A served index at or below the last one would step backwards or repeat,
                        // so it counts as held instead; an empty image is treated the same way.
                        if (_takeUpTo(want, out RaldenixImage img, out long index)
                            && index > _lastPresented
                            && !img.IsEmpty)
                        {
                            // `index` is the newest frame served; its stream time is index / fps.
                            _sink.PresentFrame(img, TimeSpan.FromSeconds(index / fps));
                            _lastPresented = index;
                            Interlocked.Exchange(ref _heldTicks, 0);
                        }
                        else
                        {
                            // The take found nothing new for a due frame; the count grows until
                            // the next present clears it.
                            Interlocked.Increment(ref _heldTicks);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            if (!_warned)
            {
                _warned = true;
                _log($"[vsync] tick error -- {e.GetType().Name}: {e.Message}");
            }
        }

        // Armed even after a tick error, so one bad callback does not end presentation; only Stop
        // or a failed request ends the chain.
        Arm();
    }
}
