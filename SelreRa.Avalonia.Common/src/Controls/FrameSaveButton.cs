using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SelreRa.Core.Common;
using SelreRa.Core.Imaging;

namespace SelreRa.Avalonia.Common.Controls;

/// <summary>
/// The frame grab on a viewer's transport row: one click saves the frame the picture shows (as shown, or decoded again at
/// full resolution), as the chosen format, with the frame's information burnt in when the button's settings say so, into a
/// chosen folder. It never names or overwrites a file (<see cref="FrameStill"/>). Beside it, a path opens the settings: what
/// to save, the format, the burn-in, and the folder - stored in the platform's own preferences (<see cref="UserPrefs"/>), so
/// every viewer remembers them; this one implementation serves every app that creates frames.
/// </summary>
public sealed partial class FrameSaveButton : UserControl
{
    private const string FormatKey = "frame.format";
    private const string BurnInKey = "frame.burnin";
    private const string FolderKey = "frame.folder";
    private const string WhatKey = "frame.what";

    private readonly Button _camera;
    private readonly Button _more;
    private readonly ToggleButton _png, _jpeg, _tiff, _dpx, _shown, _full;
    private readonly CheckBox _burnIn;
    private readonly TextBlock _folderText, _lastText, _sizeText;
    private readonly Button _reveal;
    private readonly Border _whatRow;
    private string? _lastPath;
    private bool _onTransport;

    /// <summary>The viewer's current frame (or a clip to frame through; the owner decides which to set). Null disables.</summary>
    public IFrameSource? Source
    {
        get => _source;
        // A null source disables the whole control (both buttons and the settings path), so the
        // owner only has to set or clear this.
        set { _source = value; IsEnabled = value is not null; }
    }

    private IFrameSource? _source;

    /// <summary>
    /// True while the button lives on a transport row, in the stadium: the same two circles as the transport buttons
    /// beside it, with the picture button a circle of the same size and the chevron a small one beside it. False in a
    /// tiled header, where the circle is the viewer's player button.
    /// </summary>
    public bool OnTransport
    {
        get => _onTransport;
        set
        {
            _onTransport = value;
            foreach (var b in new[] { _camera, _more })
            {
                // Clearing first means switching between transport row and header never leaves
                // both style sets applied to the same button.
                b.Classes.Clear();
                if (value) { b.Classes.Add("tibtn"); b.Classes.Add("tbox"); }
                else b.Classes.Add("iconbtn");
            }
            var s = Tok.Size(value ? "Raldenix.Icon.Size" : "Raldenix.Icon.SizeHeader");
            if (_camera.Content is PathIcon cam) { cam.Width = s; cam.Height = s; }
            if (_more.Content is PathIcon more)
            {
                // On the transport row the chevron icon is 0.6 of the circle's icon size; in the
                // header both icons are the same size.
                var ms = value ? s * 0.6 : s;
                more.Width = ms; more.Height = ms;
            }
            if (value) _more.MinWidth = 0;   // the 28 is the tiled header's floor; in the stadium it would be a second circle
            // The settings panel opens upward on the transport row and downward in the header.
            if (_more.Flyout is Flyout f) f.Placement = value ? PlacementMode.TopEdgeAlignedRight : PlacementMode.BottomEdgeAlignedRight;
        }
    }

    /// <summary>The product's name, used for the default folder under Pictures (default 'SelreRa').</summary>
    public string AppName { get; set; } = "SelreRa";

    /// <summary>Raised after a save (path, status text); the control also shows the status itself.</summary>
    public event System.Action<string?, string>? Saved;

    public FrameSaveButton()
    {
        static PathIcon Icon(string key) => new()
        {
            Width = Tok.Size("Raldenix.Icon.SizeHeader"), Height = Tok.Size("Raldenix.Icon.SizeHeader"),
            Data = global::Avalonia.Application.Current?.FindResource(key) as Geometry
        };

        _camera = new Button { Classes = { "iconbtn" }, Content = Icon("Raldenix.Icon.Camera") };
        ToolTip.SetTip(_camera, "Save the frame shown, as set in the panel beside (format, burn-in, folder). The file is named from the source, the timecode and the frame, and never replaces a file.");
        AutomationProperties_SetName(_camera, "Save the frame");
        _camera.Click += async (_, _) => await SaveAsync();

        _shown = new ToggleButton { Content = "As shown", Classes = { "viewseg" } };
        ToolTip.SetTip(_shown, "The picture the viewer decodes for the screen, at that size. Subtitles and the viewer's guides are not included; turn on burn-in to add the source, timecode and frame.");
        _full = new ToggleButton { Content = "Full resolution", Classes = { "viewseg" } };
        ToolTip.SetTip(_full, "The frame decoded again at its own size and 16 bits per channel. Needed for TIFF and DPX.");
        _shown.Click += (_, _) => SetWhat(false);
        _full.Click += (_, _) => SetWhat(true);
        _whatRow = new Border { Classes = { "segtrack" }, Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _shown, _full } } };
        _sizeText = new TextBlock { FontSize = Tok.Size("Raldenix.FontSizeSmall"), Foreground = Tok.Brush("Raldenix.TextDimBrush"), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_sizeText, "The size in pixels the save will write.");

        _png = new ToggleButton { Content = "PNG", Classes = { "viewseg" } };
        ToolTip.SetTip(_png, "PNG: lossless, 8 bits per channel.");
        _jpeg = new ToggleButton { Content = "JPEG", Classes = { "viewseg" } };
        ToolTip.SetTip(_jpeg, "JPEG: smaller, lossy (quality 92). For sharing, not for checking the picture.");
        _tiff = new ToggleButton { Content = "TIFF", Classes = { "viewseg" } };
        ToolTip.SetTip(_tiff, "TIFF: lossless, 16 bits per channel. Full resolution only.");
        _dpx = new ToggleButton { Content = "DPX", Classes = { "viewseg" } };
        ToolTip.SetTip(_dpx, "DPX: 10 bits per channel, the film and finishing still. Full resolution only.");
        _png.Click += (_, _) => SetFormat(FrameStillFormat.Png);
        _jpeg.Click += (_, _) => SetFormat(FrameStillFormat.Jpeg);
        _tiff.Click += (_, _) => SetFormat(FrameStillFormat.Tiff);
        _dpx.Click += (_, _) => SetFormat(FrameStillFormat.Dpx);

        _burnIn = new CheckBox
        {
            Content = "Burn in the source, timecode and frame",
            IsChecked = UserPrefs.Get(BurnInKey, false)
        };
        ToolTip.SetTip(_burnIn, "Draw the source's name, the timecode and frame, and the app and time of saving on the saved frame " +
                                "(in the letterbox bars when there are any, else on plates at the edges). Off: the picture alone.");
        _burnIn.IsCheckedChanged += (_, _) => UserPrefs.Set(BurnInKey, _burnIn.IsChecked == true);

        _folderText = new TextBlock
        {
            TextTrimming = TextTrimming.PrefixCharacterEllipsis,
            MaxWidth = 300,
            Foreground = Tok.Brush("Raldenix.TextDimBrush"),
            FontSize = Tok.Size("Raldenix.FontSizeSmall"),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(_folderText, "Where frames are saved.");
        var choose = new Button { Content = "Choose…" };
        ToolTip.SetTip(choose, "Choose the folder frames are saved in (remembered).");
        choose.Click += async (_, _) => await ChooseFolderAsync();

        var go = new Button { Content = "Save frame", Classes = { "go" } };
        ToolTip.SetTip(go, "Save the frame shown now with these settings.");
        go.Click += async (_, _) => await SaveAsync();
        _lastText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 340, FontSize = Tok.Size("Raldenix.FontSizeSmall"), Foreground = Tok.Brush("Raldenix.TextDimBrush") };
        ToolTip.SetTip(_lastText, "The last frame saved from this viewer.");
        _reveal = new Button { Content = "Reveal", IsVisible = false };
        ToolTip.SetTip(_reveal, "Show the last saved frame in the Finder.");
        _reveal.Click += (_, _) => { if (_lastPath is not null) RevealInStorage.Reveal(_lastPath); };

        var panel = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(4),
            MinWidth = 320,
            Children =
            {
                new TextBlock { Text = "SAVE THE FRAME", Classes = { "eyebrow" } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _whatRow, _sizeText } },
                new Border { Classes = { "segtrack" }, Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _png, _jpeg, _tiff, _dpx } } },
                _burnIn,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _folderText, choose } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { go, _reveal } },
                _lastText
            }
        };
        ShowFolder();
        SyncChoices();

        _more = new Button
        {
            Classes = { "iconbtn" },
            Content = Icon("Raldenix.Icon.TriangleDown"),
            Flyout = new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedRight }
        };
        ToolTip.SetTip(_more, "Frame saving: as shown or full resolution, the format (PNG, JPEG, TIFF, DPX), burn-in of the source's information, and the folder.");
        // The settings are shared preferences, so another viewer may have changed them since this
        // panel last showed; re-read them on every open.
        _more.Flyout.Opened += (_, _) => SyncChoices();
        AutomationProperties_SetName(_more, "Frame saving settings");
        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, Children = { _camera, _more } };
        // Stays disabled until an owner sets a source.
        IsEnabled = false;

        // Packaged builds carry no dev automation: a stray environment variable must not make a packaged viewer save a
        // frame on a timer.
        if (!BuildVariant.IsPackaged && int.TryParse(System.Environment.GetEnvironmentVariable("SELRERA_DEV_FRAMESAVE"), out var devSec))
            AttachedToVisualTree += (_, _) => global::Avalonia.Threading.DispatcherTimer.RunOnce(async () =>
            {
                // Not even a dev variable may write outside the app's own folders - a typo or plist entry
                // must not make a viewer save into the user's Movies. The fixed scratch directory is the only sink.
                var path = Source is null ? null : await SaveAsync();
                // One tab-separated line per run: app name, then the saved path or a placeholder
                // when nothing was saved.
                System.IO.File.AppendAllText("/tmp/selrera-framesave.log", $"{AppName}\t{path ?? "(nothing saved)"}\n");
            }, System.TimeSpan.FromSeconds(System.Math.Max(1, devSec)));
    }

    private static void AutomationProperties_SetName(Control c, string name) => AutomationProperties.SetName(c, name);

    /// <summary>Whether the source has a full-resolution frame to give: it knows its full size.</summary>
    private bool CanFull => _source?.FullSize is not null;

    /// <summary>
    /// Reads as false whenever this view cannot save at full resolution, even if the stored choice
    /// is "full". The stored choice is left as it is, so it applies again in a view that can.
    /// </summary>
    private bool Full => CanFull && UserPrefs.Get(WhatKey, "shown") == "full";

    /// <summary>
    /// Any stored value other than these three reads as PNG.
    /// </summary>
    private FrameStillFormat Format => UserPrefs.Get(FormatKey, "png") switch
    {
        "jpeg" => FrameStillFormat.Jpeg,
        "tiff" => FrameStillFormat.Tiff,
        "dpx" => FrameStillFormat.Dpx,
        _ => FrameStillFormat.Png
    };

    /// <summary>
    /// The format a save will write. PNG is the fallback: a format that is written only at full resolution falls back to
    /// PNG while the save is as shown.
    /// </summary>
    private FrameStillFormat EffectiveFormat =>
        FrameStill.NeedsFull(Format) && !Full ? FrameStillFormat.Png : Format;

    private void SetFormat(FrameStillFormat f)
    {
        UserPrefs.Set(FormatKey, f switch
        {
            FrameStillFormat.Jpeg => "jpeg",
            FrameStillFormat.Tiff => "tiff",
            FrameStillFormat.Dpx => "dpx",
            _ => "png"
        });
        // Picking TIFF or DPX switches to full resolution only where this view can deliver it.
        // Otherwise the stored format stays, and the effective format falls back to PNG.
        if (FrameStill.NeedsFull(f) && CanFull) UserPrefs.Set(WhatKey, "full");   // a 16-bit format saves the decode again
        SyncChoices();
    }

    private void SetWhat(bool full)
    {
        UserPrefs.Set(WhatKey, full ? "full" : "shown");
        // Going back to "as shown" also rewrites the stored format to PNG, so returning to full
        // resolution does not bring TIFF or DPX back.
        if (!full && FrameStill.NeedsFull(Format)) UserPrefs.Set(FormatKey, "png");   // a full-resolution-only bit depth falls back
        SyncChoices();
    }

    private void SyncChoices()
    {
        var canFull = CanFull;
        var full = Full;
        var fmt = EffectiveFormat;
        // The as-shown/full choice is hidden in a view with only the shown picture.
        _whatRow.IsVisible = canFull;
        _shown.IsChecked = !full;
        _full.IsChecked = full;
        _burnIn.IsChecked = UserPrefs.Get(BurnInKey, false);
        ShowFolder();
        // Shows the full size, for example "3840×2160", when full resolution is chosen and known.
        // It shows "the size shown" when the choice exists but full is not picked or the size is
        // unknown, and nothing when there is no choice.
        _sizeText.Text = canFull && full && _source!.FullSize is { } fs ? $"{fs.Item1}×{fs.Item2}" : canFull ? "the size shown" : "";
        // TIFF and DPX can only be picked while full resolution is in effect.
        _tiff.IsEnabled = _dpx.IsEnabled = full;
        // The highlighted format is the effective one, so a stored TIFF or DPX shows PNG while the
        // save is as shown.
        _png.IsChecked = fmt == FrameStillFormat.Png;
        _jpeg.IsChecked = fmt == FrameStillFormat.Jpeg;
        _tiff.IsChecked = fmt == FrameStillFormat.Tiff;
        _dpx.IsChecked = fmt == FrameStillFormat.Dpx;
    }

    private string Folder
    {
        get
        {
            // An empty stored folder means the default.
            var chosen = UserPrefs.Get(FolderKey, "");
            if (!string.IsNullOrEmpty(chosen)) return chosen;
            // For example, "Pictures/SelreRa/Frames" under the user's pictures folder, with the
            // app name as set; the pictures folder is named even where it does not exist yet (the save makes it).
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures,
                System.Environment.SpecialFolderOption.DoNotVerify), AppName, "Frames");
        }
    }

    private void ShowFolder() => _folderText.Text = Folder;

    private async System.Threading.Tasks.Task ChooseFolderAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top?.StorageProvider is not { } storage) return;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the folder for saved frames",
            AllowMultiple = false
        });
        // A cancelled picker returns no folders, and a folder with no local path is ignored; in
        // both cases the stored folder is unchanged.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } path) return;
        UserPrefs.Set(FolderKey, path);
        ShowFolder();
    }

    /// <summary>
    /// Save the frame the picture shows, as set; returns the path, or null if nothing could be saved (and explains why).
    /// </summary>
    public async System.Threading.Tasks.Task<string?> SaveAsync()
    {
        var format = EffectiveFormat;
        try
        {
            // Only when the stored format was replaced by PNG does the status explain why. The
            // wording depends on whether this view could have saved at full resolution.
            var notice = format != Format
                ? FrameStill.FormatName(Format) + " is written at full resolution, and " + (CanFull ? "this save is as shown" : "this view saves what it shows")
                : null;
            // Callers of this method only get the path; the rest of the outcome is dropped.
            return (await SaveWithAsync(Full, format, UserPrefs.Get(BurnInKey, false), Folder, notice)).Path;
        }
        catch (FrameSaveRefusedException e)
        {
            Report(null, e.Message);
            return null;
        }
        catch (System.Exception e) when (e is not System.OperationCanceledException)
        {
            Report(null, "The frame could not be saved: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Save the frame with the given settings: as shown, or decoded again at full resolution; a view that cannot deliver
    /// what is asked refuses with the reason.
    /// </summary>
    public async System.Threading.Tasks.Task<FrameSaveOutcome> SaveWithAsync(bool full, FrameStillFormat format, bool burn,
        string folder, string? note = null)
    {
        // The checks run in this order, so the first reason that applies is the one reported: no
        // source, then no full resolution, then a format that needs it.
        if (_source is not { } source) throw new FrameSaveRefusedException("There is no frame to save.");
        if (full && !CanFull) throw new FrameSaveRefusedException("This view saves the picture as it shows it; it has no full-resolution frame.");
        if (FrameStill.NeedsFull(format) && !full) throw new FrameSaveRefusedException(FrameStill.FormatName(format) + " is written from a full-resolution frame.");
        // The frame's information is taken once, before any decoding. The same information then
        // serves the file name, the burn-in and the returned outcome.
        var info = source.Info();
        try
        {
            string path;
            int w, h;
            if (full)
            {
                // A null full decode is refused with advice to save as shown instead of falling
                // back silently.
                var ff = await source.FullAsync();
                if (ff is null) throw new FrameSaveRefusedException("The full-resolution frame could not be decoded; nothing was saved. Save as shown instead.");
                path = await FrameStill.SaveFullAsync(ff, info, format, folder, burn);
                (w, h) = (ff.Width, ff.Height);
            }
            else
            {
                // Reads the shown picture now. A missing picture refuses rather than writing an
                // empty file.
                if (source.FrameAsShown() is not { } img) throw new FrameSaveRefusedException("There is no frame to save (no clip, or the picture is not drawn yet).");
                // The source's kind is read here, before the work moves off this thread.
                var kind = source.Kind;
                // Encoding and writing run on a worker thread so the viewer keeps drawing.
                path = await System.Threading.Tasks.Task.Run(() => FrameStill.Save(img, info, kind, format, folder, burn));
                (w, h) = (img.Width, img.Height);
            }
            // The reveal target and button change only after a file was written. A failed save
            // keeps the previous one.
            _lastPath = path;
            _reveal.IsVisible = true;
            Report(path, $"Saved {System.IO.Path.GetFileName(path)} ({w}×{h}, {FrameStill.FormatName(format)}" +
                         (full ? ", full resolution" : "") + (burn ? ", with burn-in" : "") + (note is null ? "" : "; " + note) + ")");
            return new FrameSaveOutcome(path, w, h, format, full, burn, info);
        }
        catch (System.IO.IOException e)
        {
            throw new FrameSaveRefusedException("The frame could not be saved: " + e.Message);
        }
        catch (System.UnauthorizedAccessException e)
        {
            throw new FrameSaveRefusedException("The frame could not be saved: " + e.Message);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new FrameSaveRefusedException("The frame could not be saved: " + e.Message);
        }
    }

    private void Report(string? path, string text)
    {
        _lastText.Text = text;
        // Fires on failures too, with a null path, so listeners see every status the control
        // shows.
        Saved?.Invoke(path, text);
    }
}
