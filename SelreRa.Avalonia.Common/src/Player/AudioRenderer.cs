using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SelreRa.Avalonia.Common.Player;

/// <summary>Low-latency device output through the native raldenix_audio library. Falls back to the system default device
/// when the chosen device cannot be opened.</summary>
public sealed class AudioRenderer : IDisposable
{
    private IntPtr _h;
    private readonly int _channels;
    private readonly int _sampleRate;
    public bool Ok => _h != IntPtr.Zero;
    public int Channels => _channels;
    public int SampleRate => _sampleRate;

    /// <summary>
    /// The resolver is registered before the first native call, so the library is found in the
    /// preferred directories.
    /// </summary>
    public AudioRenderer(int channels, int sampleRate)
    {
        RaldenixAudioNative.EnsureRegistered();
        _channels = channels;
        _sampleRate = sampleRate;
        int want = AudioMix.OutputDeviceIndex;
        // Prefer the named-device binding when the library publishes it; an older library without it keeps
        // playback running on the system default.
        if (want >= 0 && RaldenixAudioNative.DeviceApiAvailable())
        {
            try { _h = RaldenixAudioNative.raldenix_audio_create_on_device(channels, sampleRate, want); }
            catch (EntryPointNotFoundException) { _h = IntPtr.Zero; }
            catch (DllNotFoundException) { _h = IntPtr.Zero; }
        }
        // Also catches a device-specific create that returned null without throwing, and retries
        // on the default device.
        // Without the library there is no device, and the renderer reads as not Ok.
        if (_h == IntPtr.Zero)
        {
            try { _h = RaldenixAudioNative.raldenix_audio_create(channels, sampleRate); }
            catch (EntryPointNotFoundException) { _h = IntPtr.Zero; }
            catch (DllNotFoundException) { _h = IntPtr.Zero; }
        }
    }
    public bool Start() => _h != IntPtr.Zero && RaldenixAudioNative.raldenix_audio_start(_h) == 0;

    /// <summary>Push interleaved float frames; returns frames accepted (0 = not consumed — the
    /// caller should retry this same block).</summary>
    public int Push(float[] buf, int frameOffset, int frameCount)
    {
        // A null buffer or an empty count returns 0, which the caller treats as "retry", not as an
        // error.
        if (_h == IntPtr.Zero || buf is null || frameCount <= 0) return 0;
        // Pinned only for the length of the call.
        var gc = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            // The offset is in frames. For example, with 2 channels frame 10 starts 10 × 2 × 4 =
            // 80 bytes in.
            var p = IntPtr.Add(gc.AddrOfPinnedObject(), frameOffset * _channels * sizeof(float));
            return RaldenixAudioNative.raldenix_audio_push(_h, p, frameCount);
        }
        finally { gc.Free(); }
    }

    /// <summary>Frames pulled by the hardware so far.</summary>
    public ulong FramesPlayed => _h != IntPtr.Zero ? RaldenixAudioNative.raldenix_audio_frames_played(_h) : 0;
    public void Stop() { if (_h != IntPtr.Zero) RaldenixAudioNative.raldenix_audio_stop(_h); }

    /// <summary>Real-time output gain, applied by the native renderer.</summary>
    public void SetGain(float gain)
    {
        if (_h != IntPtr.Zero) RaldenixAudioNative.raldenix_audio_set_volume(_h, gain);
    }

    public void Dispose()
    {
        // Exchange, not a bare clear-then-destroy, so the handle is destroyed at most once.
        var h = Interlocked.Exchange(ref _h, IntPtr.Zero);
        if (h != IntPtr.Zero) RaldenixAudioNative.raldenix_audio_destroy(h);
    }
}

internal static class RaldenixAudioNative
{
    internal const string Lib = "raldenix_audio";

    private static int _registered;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr raldenix_audio_create(int channels, int sampleRate);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int raldenix_audio_start(IntPtr a);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int raldenix_audio_push(IntPtr a, IntPtr frames, int frameCount);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern ulong raldenix_audio_frames_played(IntPtr a);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern void raldenix_audio_stop(IntPtr a);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern void raldenix_audio_set_volume(IntPtr a, float gain);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern void raldenix_audio_destroy(IntPtr a);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int raldenix_audio_device_count();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int raldenix_audio_device_name(int index, byte[] buf, int buflen);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr raldenix_audio_create_on_device(int channels, int sampleRate, int deviceIndex);

    // Registers a resolver so the library is looked up in the override directory, the app directory and, on macOS,
    // the usual install locations before default probing.
    internal static void EnsureRegistered()
    {
        // Only the first caller proceeds, and later calls return at once.
        if (Interlocked.Exchange(ref _registered, 1) == 1) return;
        try
        {
            NativeLibrary.SetDllImportResolver(typeof(RaldenixAudioNative).Assembly, Resolve);
        }
        catch (InvalidOperationException) { /* already registered: implicit loading decides */ }
    }

    private static IntPtr Resolve(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Only this library is redirected. Returning zero lets every other import probe normally.
        if (!string.Equals(libraryName, Lib, StringComparison.Ordinal)) return IntPtr.Zero;
        foreach (var dir in CandidateDirs())
        {
            if (!Directory.Exists(dir)) continue;
            var file = OperatingSystem.IsWindows() ? "raldenix_audio.dll"
                     : OperatingSystem.IsMacOS() ? "libraldenix_audio.dylib" : "libraldenix_audio.so";
            var path = Path.Combine(dir, file);
            if (File.Exists(path) && NativeLibrary.TryLoad(path, out var h)) return h;
        }
        return IntPtr.Zero;   // fall back to default probing
    }

    private static IEnumerable<string> CandidateDirs()
    {
        var env = Environment.GetEnvironmentVariable("RALDENIX_AUDIO_DIR");
        if (!string.IsNullOrWhiteSpace(env)) yield return env;
        yield return AppContext.BaseDirectory;
        if (OperatingSystem.IsMacOS())
        {
            yield return "/opt/homebrew/lib";
            yield return "/usr/local/lib";
        }
    }

    // Probe the device API once and cache the answer.
    internal static bool DeviceApiAvailable()
    {
        var state = _deviceApi;
        if (state != 0) return state == 1;
        EnsureRegistered();
        try
        {
            // The result is discarded. The call only proves that the entry point resolves.
            raldenix_audio_device_count();
            _deviceApi = 1;
            return true;
        }
        catch (EntryPointNotFoundException) { _deviceApi = -1; return false; }
        catch (DllNotFoundException) { _deviceApi = -1; return false; }
        catch { _deviceApi = 1; return true; }
    }

    private static int _deviceApi;   // 0 = untested, 1 = available, -1 = absent
}

/// <summary>Output device enumeration through the native library; any failure yields an empty list.</summary>
public static class AudioDevices
{
    /// <summary>
    /// Returns names in device-index order, so a position in the result is the index passed to
    /// create_on_device.
    /// </summary>
    public static string[] List()
    {
        RaldenixAudioNative.EnsureRegistered();
        if (!RaldenixAudioNative.DeviceApiAvailable()) return Array.Empty<string>();
        try
        {
            int n = RaldenixAudioNative.raldenix_audio_device_count();
            if (n <= 0) return Array.Empty<string>();
            var result = new List<string>(n);
            var buf = new byte[512];
            for (int i = 0; i < n; i++)
            {
                int len = RaldenixAudioNative.raldenix_audio_device_name(i, buf, buf.Length);
                if (len <= 0) { result.Add("Device " + (i + 1)); continue; }
                // Caps the reported length at the buffer size, so a long name is cut to 512 bytes
                // rather than read past the end.
                if (len > buf.Length) len = buf.Length;
                result.Add(System.Text.Encoding.UTF8.GetString(buf, 0, len).TrimEnd('\0'));
            }
            return result.ToArray();
        }
        catch { return Array.Empty<string>(); }
    }
}
