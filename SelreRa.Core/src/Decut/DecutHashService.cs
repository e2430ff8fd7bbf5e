using System.Collections.Concurrent;
using SelreRa.Core.Audio;
using SelreRa.Core.QC;

namespace SelreRa.Core.Decut;

/// <summary>The shared de-cut fingerprint provider, consumed by QC, the detector and the UI alike
/// so a clip is decoded at most once no matter who asks.
/// <para><b>Tiered by cost</b>: peaks need only PCM, video fingerprints only frames —
/// <see cref="GetAsync"/> can skip the audio hash entirely, whilst
/// <see cref="PeaksAsync"/> produces the dense <c>ClipPeaks</c> on its own.</para>
/// <para><b>Concurrency</b>: per-key gates make the first caller compute and every concurrent or
/// later caller await that one result. Checking the cache again <i>inside the gate</i> matters —
/// many callers racing each other must not collapse into many identical decodes.</para></summary>
public sealed class DecutHashService
{
    /// <summary>
    /// Only the store's stamp check decides freshness; this class keeps no results of its own.
    /// </summary>
    private readonly IDecutHashStore _store;
    private readonly VideoHasher _video;
    private readonly AudioHasher _audio;
    private readonly PeaksMeasurer _peaks;
    /// <summary>
    /// Counted only by Once, so a hit means no compute ran, whether found before or after the gate.
    /// </summary>
    private long _hits, _misses;

    public delegate Task<DecutVideoHashes> VideoHasher(string path, AccuracyLevel level,
        IProgress<int>? progress, CancellationToken ct);
    public delegate Task<DecutAudioHashes> AudioHasher(string path, ClipInfo clip, CancellationToken ct);
    public delegate Task<ClipPeaks> PeaksMeasurer(string path, double duration, int channels,
        IProgress<double>? progress, CancellationToken ct);

    /// <summary>Production wiring: real decode via ffmpeg/ffprobe.</summary>
    public DecutHashService(IDecutHashStore store, string? ffmpegPath = null, string? ffprobePath = null)
        : this(store,
            (p, l, pr, ct) => DecutClipHasher.HashVideoAsync(p, l, pr, ffmpegPath, ffprobePath, ct),
            (p, c, ct) => DecutClipHasher.HashAudioAsync(p, c, ffmpegPath, ct),
            async (p, d, ch, pr, ct) =>
            {
                AudioAnalysis? peaks = await ClipScanner
                    .AudioAsync(p, d, ch, ffmpegPath, pr, ct).ConfigureAwait(false);
                // Normalises whatever the scanner returned, null included, into peaks for the
                // given duration.
                return ClipPeaks.From(peaks, d);
            })
    { }

    public DecutHashService(IDecutHashStore store, VideoHasher video, AudioHasher audio,
        PeaksMeasurer? peaks = null)
    {
        _store = store;
        _video = video;
        _audio = audio;
        // No measurer: every clip yields empty peaks — never a crash.
        _peaks = peaks ?? ((_, d, _, _, _) => Task.FromResult(ClipPeaks.None(d)));
    }

    public long Hits => Interlocked.Read(ref _hits);
    public long Misses => Interlocked.Read(ref _misses);

    /// <summary>
    /// Gates are never removed, so one semaphore stays per distinct key for the service's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    /// <summary>Lookup miss ⇒ gate ⇒ RE-CHECK ⇒ compute ⇒ store. The re-check happens under
    /// the gate so queued callers take the first caller's result instead of each decoding.</summary>
    private async Task<T?> Once<T>(string key, Func<T?> lookup, Func<Task<T>> compute, Action<T> save)
        where T : class
    {
        T? r = lookup();
        if (r is not null) { Interlocked.Increment(ref _hits); return r; }
        // Key prefixes v, a and p keep video, audio and peaks gates apart, so a peaks decode never
        // waits behind a video decode of the same file.
        var gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        // Waits without the caller's token, so a cancelled caller still queues until the gate
        // frees.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            r = lookup();
            if (r is not null) { Interlocked.Increment(ref _hits); return r; }
            Interlocked.Increment(ref _misses);
            // If compute throws, nothing is saved and the gate is released, so the next caller
            // retries.
            T computed = await compute().ConfigureAwait(false);
            save(computed);
            return computed;
        }
        finally { gate.Release(); }
    }

    /// <summary>Peak levels for one clip. Cached as its own value next to
    /// <see cref="DecutAudioHashes"/> under the same <i>path+size+mtime</i> stamp: PCM only,
    /// with no picture-decode and no audio hash.</summary>
    public Task<ClipPeaks> PeaksAsync(string path, double duration, int channels,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var stamp = DecutFileStamp.Of(path);
        // The gate key uses the full path only, while the store also checks size and mtime, so a
        // rewritten file misses and recomputes under the same gate.
        return Once($"p|{stamp.Path}",
            () => _store.GetPeaks(stamp), () => _peaks(stamp.Path, duration, channels, progress, ct),
            x => _store.PutPeaks(stamp, x))!;
    }

    public Task<DecutAudioHashes> AudioAsync(string path, ClipInfo clip, CancellationToken ct = default)
    {
        var stamp = DecutFileStamp.Of(path);
        return Once($"a|{stamp.Path}",
            () => _store.GetAudio(stamp), () => _audio(stamp.Path, clip, ct),
            x => _store.PutAudio(stamp, x))!;
    }

    /// <summary>Fingerprint for a clip at a level. <see cref="DecutClipHashes.Audio"/> stays
    /// null unless asked; callers that will need it later can take it separately via
    /// <see cref="AudioAsync"/>.</summary>
    public async Task<DecutClipHashes> GetAsync(string path, AccuracyLevel level,
        bool includeAudio, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var stamp = DecutFileStamp.Of(path);
        // Video is keyed per level, so each accuracy level is decoded and cached on its own.
        DecutVideoHashes video = (await Once(
            $"v|{stamp.Path}|{level}",
            () => _store.GetVideo(stamp, level),
            () => _video(stamp.Path, level, progress, ct),
            x => _store.PutVideo(stamp, x)).ConfigureAwait(false))!;
        DecutAudioHashes? audio = null;
        // Audio shares the a| gate and store entry with AudioAsync, so either path fills the cache
        // for the other.
        if (includeAudio)
            audio = await Once(
                $"a|{stamp.Path}",
                () => _store.GetAudio(stamp),
                () => _audio(stamp.Path, video.Clip, ct),
                x => _store.PutAudio(stamp, x)).ConfigureAwait(false);
        return DecutClipHashes.Compose(video, audio);
    }
}
