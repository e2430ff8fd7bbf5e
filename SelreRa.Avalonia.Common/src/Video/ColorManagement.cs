/*
 * On macOS, puts each Avalonia window and the Metal layers beneath it into the sRGB color space by
 * sending Objective-C messages through the runtime. Install hooks the window-opened event once,
 * and that handler calls TagSrgb. TagSrgb resolves the native window and sets its color space. It
 * then walks the view tree and each view's layer tree, giving every CAMetalLayer it finds a
 * CoreGraphics sRGB space. Log lines written before a sink is assigned are buffered and replayed
 * once Log is set.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SelreRa.Avalonia.Common.Video;

public static class ColorManagement
{
    private static bool _installed;
    private static Action<string>? _log;
    private static nint _srgb;
    private static readonly List<string> _held = new();

    public static Action<string>? Log
    {
        // With no sink set, the getter hands out Hold, so Log?.Invoke calls still land in the
        // buffer. Assigning a sink flushes and clears the buffer, while assigning null leaves it
        // in place.
        get => _log ?? Hold;
        set { _log = value; if (value == null) return; foreach (var l in _held) value(l); _held.Clear(); }
    }

    private static void Hold(string line) { if (_held.Count < 50) _held.Add(line); }

    [DllImport("/usr/lib/libobjc.dylib", CharSet = CharSet.Ansi, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);
    [DllImport("/usr/lib/libobjc.dylib", CharSet = CharSet.Ansi, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);
    /// <summary>
    /// The same objc_msgSend entry point is declared several times with different signatures, so
    /// each call marshals the argument and return types its message needs.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint r, nint s);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte Msg_bool(nint r, nint s, nint a);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nuint Msg_nuint(nint r, nint s);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint Msg_idx(nint r, nint s, nuint i);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void Msg_set(nint r, nint s, nint a);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics",
        EntryPoint = "CGColorSpaceCreateWithName")]
    private static extern nint CGColorSpaceCreateWithName(nint name);

    public static void Install()
    {
        if (_installed || !OperatingSystem.IsMacOS()) return;
        _installed = true;
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => TagSrgb(w), RoutingStrategies.Direct);
    }

    public static int TagSrgb(Window w)
    {
        if (!OperatingSystem.IsMacOS()) return 0;
        try
        {
            var handle = ((TopLevel)w).TryGetPlatformHandle()?.Handle ?? 0;
            if (handle == 0) { Log?.Invoke($"[color] {w.Title}: no native handle"); return 0; }
            nint accept = Sel("respondsToSelector:");
            nint win = handle;
            // A handle that does not respond to contentView is treated as a view, and its window
            // is fetched from it.
            if (Msg_bool(handle, accept, Sel("contentView")) == 0) win = Msg(handle, Sel("window"));
            if (win == 0) return 0;
            nint srgb = Msg(objc_getClass("NSColorSpace"), Sel("sRGBColorSpace"));
            Msg_set(win, Sel("setColorSpace:"), srgb);
            bool winOk = Msg(win, Sel("colorSpace")) == srgb;
            nint cs = SrgbSpace();
            // The window takes an NSColorSpace object, while Metal layers take a CGColorSpace, so
            // the layers get the separate value from SrgbSpace.
            int layers = cs == 0 ? 0 : TagView(Msg(win, Sel("contentView")), cs, 0);
            Log?.Invoke($"[color] {(string.IsNullOrEmpty(w.Title) ? w.GetType().Name : w.Title)}: window color space {(winOk ? "sRGB" : "NOT set")}{(layers > 0 ? $", {layers} Metal layer(s) sRGB" : "")}");
            // Counts one for a confirmed window plus one per tagged layer, so a window with two
            // Metal layers gives 3.
            return winOk ? 1 + layers : layers;
        }
        catch (Exception ex) { Log?.Invoke($"[color] tagging failed: {ex.Message}"); return 0; }
    }

    private static int TagView(nint view, nint cs, int depth)
    {
        // Recursion stops twelve levels down, and each view's layer tree starts its own depth
        // count at zero.
        if (view == 0 || depth > 12) return 0;
        int n = TagLayer(Msg(view, Sel("layer")), cs, 0);
        nint subs = Msg(view, Sel("subviews"));
        nuint count = subs == 0 ? 0 : Msg_nuint(subs, Sel("count"));
        for (nuint i = 0; i < count; i++) n += TagView(Msg_idx(subs, Sel("objectAtIndex:"), i), cs, depth + 1);
        return n;
    }

    private static int TagLayer(nint layer, nint cs, int depth)
    {
        if (layer == 0 || depth > 12) return 0;
        int n = 0;
        if (Msg_bool(layer, Sel("isKindOfClass:"), objc_getClass("CAMetalLayer")) != 0)
        {
            Msg_set(layer, Sel("setColorspace:"), cs);
            n++;
        }
        nint subs = Msg(layer, Sel("sublayers"));
        nuint count = subs == 0 ? 0 : Msg_nuint(subs, Sel("count"));
        for (nuint i = 0; i < count; i++) n += TagLayer(Msg_idx(subs, Sel("objectAtIndex:"), i), cs, depth + 1);
        return n;
    }

    private static nint SrgbSpace()
    {
        if (_srgb != 0) return _srgb;
        nint lib = NativeLibrary.Load("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics");
        // The export address points at the name pointer, so it is read once more before the space
        // is created. The result is cached in _srgb.
        _srgb = CGColorSpaceCreateWithName(Marshal.ReadIntPtr(NativeLibrary.GetExport(lib, "kCGColorSpaceSRGB")));
        return _srgb;
    }
    private static nint Sel(string s) => sel_registerName(s);
}
