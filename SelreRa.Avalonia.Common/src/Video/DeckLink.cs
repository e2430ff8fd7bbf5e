/*
 * Wraps the native raldenix_decklink library for device discovery, output-mode selection and error
 * text. Public members catch exceptions and return false, empty strings, empty lists or null, so a
 * missing or partial library degrades quietly. The internal open, present, black and close calls
 * work on a handle from raldenix_decklink_open. Native calls that return text fill a
 * caller-provided byte buffer and report either a byte count or success.
 */
using System.Runtime.InteropServices;

namespace SelreRa.Avalonia.Common.Video;

public sealed record DeckLinkMode(uint Code, int Width, int Height, double Fps, string Name);

public static class DeckLink
{
    private const string Lib = "raldenix_decklink";

    [DllImport(Lib)] private static extern int raldenix_decklink_available();
    [DllImport(Lib)] private static extern int raldenix_decklink_api_version([Out] byte[] buf, int buflen);
    [DllImport(Lib)] private static extern int raldenix_decklink_device_count();
    [DllImport(Lib)] private static extern int raldenix_decklink_device_name(int index, [Out] byte[] buf, int buflen);
    [DllImport(Lib)] private static extern int raldenix_decklink_pick_mode(int index, int fpsMilli,
        out uint mode, out int width, out int height, out int fpsMilliOut,
        [Out] byte[] name, int namelen);

    [DllImport(Lib)] private static extern int raldenix_decklink_pick_mode_ex(int index, int fpsMilli, int preferDci,
        out uint mode, out int width, out int height, out int fpsMilliOut,
        [Out] byte[] name, int namelen);

    [DllImport(Lib)] internal static extern nint raldenix_decklink_open(int index, uint mode);
    [DllImport(Lib)] internal static extern int raldenix_decklink_present(nint h, byte[] bgra, int width, int height, int stride);
    [DllImport(Lib)] internal static extern int raldenix_decklink_black(nint h);
    [DllImport(Lib)] internal static extern void raldenix_decklink_close(nint h);
    [DllImport(Lib)] private static extern nint raldenix_decklink_last_error();

    public static bool Available
    {
        get
        {
            // Only macOS is probed. A missing library or entry point throws, and that reads as
            // unavailable.
            if (!OperatingSystem.IsMacOS()) return false;
            try { return raldenix_decklink_available() == 1; } catch { return false; }
        }
    }

    public static string ApiVersion
    {
        get
        {
            try
            {
                var buf = new byte[64];
                int n = raldenix_decklink_api_version(buf, buf.Length);
                return n > 0 ? System.Text.Encoding.UTF8.GetString(buf, 0, n) : "";
            }
            catch { return ""; }
        }
    }

    public static IReadOnlyList<string> Devices()
    {
        var list = new List<string>();
        if (!Available) return list;
        try
        {
            int count = raldenix_decklink_device_count();
            var buf = new byte[256];
            for (int i = 0; i < count; i++)
            {
                int n = raldenix_decklink_device_name(i, buf, buf.Length);
                // A name with no bytes falls back to a one-based label. If a native call throws,
                // the names gathered so far are still returned.
                list.Add(n > 0 ? System.Text.Encoding.UTF8.GetString(buf, 0, n) : $"DeckLink device {i + 1}");
            }
        }
        catch { }
        return list;
    }

    public static DeckLinkMode? PickMode(int index, double fps, bool preferDci = false)
    {
        try
        {
            var name = new byte[64];
            // The frame rate is passed in thousandths, so 23.976 becomes 23976. Zero or negative
            // rates fall back to 24 fps.
            int fm = (int)Math.Round((fps > 0 ? fps : 24.0) * 1000.0);
            int ok;
            uint m; int w, h, f;
            try
            {
                ok = raldenix_decklink_pick_mode_ex(index, fm, preferDci ? 1 : 0,
                    out m, out w, out h, out f, name, name.Length);
            }
            catch (EntryPointNotFoundException)
            {
                // A library without the extended entry point falls back to the older call, which
                // takes no DCI preference.
                ok = raldenix_decklink_pick_mode(index, fm, out m, out w, out h, out f, name, name.Length);
            }
            if (ok != 1) return null;
            // The name is NUL-terminated. If no NUL is found, all 64 bytes are decoded.
            int nul = Array.IndexOf(name, (byte)0);
            return new DeckLinkMode(m, w, h, f / 1000.0,
                System.Text.Encoding.UTF8.GetString(name, 0, nul < 0 ? name.Length : nul));
        }
        catch { return null; }
    }

    public static string LastError
    {
        get
        {
            try { return Marshal.PtrToStringUTF8(raldenix_decklink_last_error()) ?? ""; }
            catch { return ""; }
        }
    }

    /// <summary>
    /// Uses an exact, case-sensitive match against the names from Devices. Returns -1 when nothing
    /// matches or no device is available.
    /// </summary>
    public static int IndexOf(string deviceName)
    {
        var list = Devices();
        for (int i = 0; i < list.Count; i++)
            if (string.Equals(list[i], deviceName, StringComparison.Ordinal)) return i;
        return -1;
    }
}
