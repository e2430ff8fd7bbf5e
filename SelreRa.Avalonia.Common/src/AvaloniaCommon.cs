/*
 * Builds the shared About window, formats build stamps, reads the build variant from the packaged
 * Info.plist, and runs the desktop UI loop so that refused accessibility actions do not end the
 * app. A caller fills an AboutInfo and passes it to AboutBox.Show, which lays out a vertical sheet
 * and hands it to SheetChrome for the window. BuildInfo.Stamp reads assembly metadata and feeds
 * BuildInfo.Format. BuildVariant computes its values once, in static initializers that probe
 * Info.plist. DesktopRunLoop.Run starts the classic lifetime and, if an accessibility refusal
 * escapes it, keeps pumping the dispatcher until the lifetime's Exit event fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Automation;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Shell;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// Plain data for AboutBox: an empty or null string field hides its line, and each Buttons entry
/// becomes a button placed left of Close.
/// </summary>
public sealed class AboutInfo
{
    public string Product = "";
    public string Tagline = "";
    public string VersionLine = "";
    public List<(string Text, bool NoteStyle)> Lines = new();
    public string Copyright = "© 2026 Raltalio Engineering for DorsaDex. All rights reserved.";
    public string Credit = "Created and designed by Alex Morgan";
    public string Dedication =
        "In loving memory of my grandfather, Sam (1927–2026), who raised me to be always curious,\n"
        + "to keep learning for life, and to live with equanimity.";
    public string CompanyLogoUri = "avares://SelreRa.Avalonia.Common/Assets/Brand/dorsadex-logo-color.png";
    public bool CompanyLogoOnTop;
    public string AvatarUri;
    public List<(string Label, Action OnClick)> Buttons = new();
}

public static class AboutBox
{
    public static void Show(Window? owner, AboutInfo info)
    {
        var win = Build(info);
        if (owner is null) win.Show();
        else win.Show(owner);
    }

    static Window Build(AboutInfo info)
    {
        StackPanel root = new()
        {
            Margin = new Thickness(32, 24, 32, 24),
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // The bitmap is kept outside the try so the window's Closed handler can dispose it; if the
        // asset cannot be opened or decoded, the logo is simply left out.
        Bitmap? companyLogo = null;
        Image? logo = null;
        if (!string.IsNullOrEmpty(info.CompanyLogoUri))
        {
            try
            {
                using var stream = AssetLoader.Open(new Uri(info.CompanyLogoUri));
                companyLogo = new Bitmap(stream);
                logo = new Image
                {
                    Source = companyLogo,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
            }
            catch { }
        }

        // A single Image instance is placed once: at the top at 46 high when CompanyLogoOnTop is
        // set, otherwise below the text lines at 18 high after a "by" caption.
        if (logo is not null && info.CompanyLogoOnTop)
        {
            logo.Height = 46;
            logo.Margin = new Thickness(0, 4, 0, 16);
            root.Children.Add(logo);
        }

        Bitmap? avatar = null;
        // The pattern skips the avatar when AvatarUri is null or empty; the clipped Border crops
        // the UniformToFill image to the radius token's shape.
        if (info.AvatarUri is { Length: > 0 } avatarUri)
        {
            try
            {
                using var stream = AssetLoader.Open(new Uri(avatarUri));
                avatar = new Bitmap(stream);
                var circle = new Border
                {
                    Width = 68,
                    Height = 68,
                    CornerRadius = Tok.Radius("Raldenix.RadiusIcon"),
                    ClipToBounds = true,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 8),
                };
                circle.Child = new Image
                {
                    Source = avatar,
                    Width = 68,
                    Height = 68,
                    Stretch = Stretch.UniformToFill,
                };
                root.Children.Add(circle);
            }
            catch { }
        }

        var productTitle = ProductNameMark.Heading(info.Product);
        productTitle.Margin = new Thickness(0, 4, 0, 4);
        root.Children.Add(productTitle);

        if (!string.IsNullOrEmpty(info.Tagline))
            root.Children.Add(SheetText.Centered(info.Tagline, "Raldenix.FontSizeBody", FontWeight.Normal, TextTone.Dim));
        if (!string.IsNullOrEmpty(info.VersionLine))
            root.Children.Add(SheetText.Centered(info.VersionLine));

        foreach (var (text, noteStyle) in info.Lines)
        {
            if (string.IsNullOrEmpty(text)) continue;
            var tb = SheetText.Centered(text);
            // A note-style line takes the warning brush only if the resource resolves to an
            // IBrush; otherwise it keeps the default foreground.
            if (noteStyle && Application.Current is { } app
                && app.TryGetResource("Raldenix.WarnBrush", null, out var warn)
                && warn is IBrush brush)
                tb.Foreground = brush;
            root.Children.Add(tb);
        }

        if (logo is not null && !info.CompanyLogoOnTop)
        {
            var byCaption = SheetText.Centered("by", "Raldenix.FontSizeCaption", FontWeight.Normal, TextTone.Dim);
            byCaption.Margin = new Thickness(0, 16, 0, 0);
            root.Children.Add(byCaption);
            logo.Height = 18;
            logo.Margin = new Thickness(0, 4, 0, 0);
            root.Children.Add(logo);
        }

        if (!string.IsNullOrEmpty(info.Copyright))
        {
            var copyrightLine = SheetText.Centered(info.Copyright, "Raldenix.FontSizeSmall", FontWeight.Normal, TextTone.Dim);
            copyrightLine.Margin = new Thickness(0, 8, 0, 0);
            root.Children.Add(copyrightLine);
        }
        if (!string.IsNullOrEmpty(info.Credit))
        {
            var creditLine = SheetText.Centered(info.Credit, "Raldenix.FontSizeSmall", FontWeight.Normal, TextTone.Primary);
            creditLine.Margin = new Thickness(0, 24, 0, 0);
            root.Children.Add(creditLine);
        }
        if (!string.IsNullOrEmpty(info.Dedication))
        {
            var dedication = SheetText.Centered(info.Dedication, "Raldenix.FontSizeCaption",
                FontWeight.Normal, TextTone.Dim);
            dedication.FontStyle = FontStyle.Italic;
            dedication.TextWrapping = TextWrapping.NoWrap;
            dedication.Margin = new Thickness(0, 8, 0, 0);
            root.Children.Add(dedication);
        }

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
        };
        foreach (var (label, onClick) in info.Buttons)
            buttons.Children.Add(MakeButton(label, onClick));
        // Close is always added last, after any caller buttons, so it appears at the right end of
        // the row.
        Button close = MakeButton("Close", null, "Close this window.");
        buttons.Children.Add(close);
        root.Children.Add(buttons);

        var win = SheetChrome.NewWindow("About " + info.Product, 460, root);
        // IsDefault and IsCancel let Enter and Escape activate Close.
        close.IsDefault = true;
        close.IsCancel = true;
        close.Click += (_, _) => win.Close();
        // The bitmaps stay owned by the window and are disposed only when it closes, because
        // disposing them earlier would leave the images with nothing to render.
        win.Closed += (_, _) =>
        {
            avatar?.Dispose();
            companyLogo?.Dispose();
        };
        return win;
    }

    static Button MakeButton(string label, Action? onClick, string? tip = null)
    {
        var b = new Button
        {
            Content = label,
            Padding = new Thickness(16, 0),
        };
        if (onClick is not null) b.Click += (_, _) => onClick();
        if (tip is not null) ToolTip.SetTip(b, tip);
        return b;
    }
}

/// <summary>
/// "v{version} ({sha}) · built {date}" from the host assembly's RaldenixVersion / GitSha / BuildTime
/// AssemblyMetadataAttributes.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// Returns an empty string instead of throwing when attributes cannot be read; missing
    /// RaldenixVersion falls back to the assembly version, then "?".
    /// </summary>
    public static string Stamp(Assembly host, bool agentBuild = false)
    {
        try
        {
            string version = "", sha = "", built = "";
            // If a key appears more than once, the last attribute read wins.
            foreach (AssemblyMetadataAttribute attr in host.GetCustomAttributes(typeof(AssemblyMetadataAttribute), inherit: false))
            {
                if (attr.Key == "RaldenixVersion")
                    version = attr.Value ?? "";
                else if (attr.Key == "GitSha")
                    sha = attr.Value ?? "";
                else if (attr.Key == "BuildTime")
                    built = attr.Value ?? "";
            }
            if (string.IsNullOrEmpty(version))
                version = host.GetName().Version?.ToString() ?? "?";
            return Format(version, sha, built, agentBuild);
        }
        catch
        {
            return "";
        }
    }

    public static string Format(string version, string sha, string built, bool agentBuild)
    {
        // For example, Format("1.2", "ab12", "", true) gives "v1.2 (ab12) · agent build", because
        // the empty build time adds nothing.
        StringBuilder line = new StringBuilder().Append('v').Append(version);
        if (!string.IsNullOrEmpty(sha)) line.Append(" (").Append(sha).Append(')');
        if (!string.IsNullOrEmpty(built)) line.Append(" · built ").Append(built);
        if (agentBuild) line.Append(" · agent build");
        return line.ToString();
    }
}

/// <summary>
/// Release/agent variant of the running build, read from the FPAgentControl key of the packaged
/// Info.plist. An unpackaged build allows the agent unless SELRERA_DEV_NO_AGENT is "1".
/// </summary>
public static class BuildVariant
{
    /// <summary>
    /// Stays null unless Read finds the FPAgentControl key in a packaged Info.plist, so
    /// IsMarkedAgentBuild is true only for an explicit true value there.
    /// </summary>
    static bool? _packagedKey;

    public static bool IsMarkedAgentBuild => _packagedKey.GetValueOrDefault();

    public static string Name => AgentControl ? "agent" : "release";

    static bool Read(out bool? packagedKey)
    {
        packagedKey = null;
        try
        {
            // The plist is expected one directory above the application base directory, the same
            // path that IsPackaged tests.
            var plist = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Info.plist"));
            if (!File.Exists(plist))
                return Environment.GetEnvironmentVariable("SELRERA_DEV_NO_AGENT") != "1";
            string xml = File.ReadAllText(plist);
            int p = xml.IndexOf("<key>FPAgentControl</key>", StringComparison.Ordinal);
            if (p < 0) return true; // key absent: agent stays allowed
            int t = xml.IndexOf("<true/>", p, StringComparison.Ordinal);
            int f = xml.IndexOf("<false/>", p, StringComparison.Ordinal);
            // The first boolean after the key decides: with <true/> at offset 120 and <false/> at
            // 80, t < f fails and the result is false.
            bool v = t >= 0 && (f < 0 || t < f);
            packagedKey = v;
            return v;
        }
        catch { }
        // Any read or parse exception falls through to here, so the agent stays allowed.
        return true;
    }

    public static bool AgentControl { get; } = Read(out _packagedKey);
    public static bool IsPackaged { get; } =
        File.Exists(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Info.plist")));
}

/// <summary>
/// Runs the classic desktop lifetime while treating accessibility actions refused by the
/// automation layer as non-fatal.
/// </summary>
public static class DesktopRunLoop
{
    public static int Run(AppBuilder builder, string[] args)
    {
        // The cast assumes the builder was set up with the classic desktop lifetime.
        var lifetime = (ClassicDesktopStyleApplicationLifetime)builder
            .SetupWithClassicDesktopLifetime(args).Instance
            .ApplicationLifetime!;
        using var exited = new CancellationTokenSource();
        int exitCode = 0;
        // Exit records the app's exit code and cancels the token, which is the only way the manual
        // loop below ends.
        lifetime.Exit += (_, e) =>
        {
            exitCode = e.ApplicationExitCode;
            exited.Cancel();
        };

        // In the normal path, Start's own result is returned; only a refused accessibility action
        // falls through to the recovery loop.
        try { return lifetime.Start(args); }
        catch (Exception e) when (IsRefusedAccessibilityAction(e)) { Note(e); }

        // This counts consecutive loop passes that lasted under QuickReturn; any slower pass
        // resets it to zero.
        int quickReturns = 0;
        while (!exited.IsCancellationRequested)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // MainLoop pumps the dispatcher until the token is cancelled by Exit or an
                // exception escapes it.
                Dispatcher.UIThread.MainLoop(exited.Token);
                if (exited.IsCancellationRequested) break;
                // A return without cancellation that took under 50 ms counts as a spin; 20 in a
                // row ends the app rather than burning CPU.
                quickReturns = sw.Elapsed < QuickReturn ? quickReturns + 1 : 0;
                if (quickReturns >= QuickReturnLimit)
                    throw new InvalidOperationException(
                        "The UI loop kept returning without running; ending the app.");
            }
            catch (Exception e) when (IsRefusedAccessibilityAction(e))
            {
                Note(e);
                quickReturns = sw.Elapsed < QuickReturn ? quickReturns + 1 : 0;
                // Refusals that keep firing within 50 ms of each start are rethrown on the
                // twentieth, so a refusal loop cannot hang the app.
                if (quickReturns >= QuickReturnLimit) throw;
            }
        }

        // The process exit code is set explicitly because this path bypasses the value that Start
        // would have returned.
        Environment.ExitCode = exitCode;
        return exitCode;
    }

    // A disabled element, or an InvalidOperationException/NotSupportedException thrown from the
    // Avalonia automation layer, is a refused accessibility action rather than an app fault.
    public static bool IsRefusedAccessibilityAction(Exception e) =>
        e is ElementNotEnabledException
            || ((e is InvalidOperationException || e is NotSupportedException)
                && e.TargetSite?.DeclaringType?.Namespace?.StartsWith(
                    "Avalonia.Automation", StringComparison.Ordinal) == true);

    // The note goes to the session log and to stderr.
    static void Note(Exception e)
    {
        var message = "[a11y] an accessibility action was refused and ignored ("
            + e.GetType().Name + ": " + e.Message + ")";
        // A logging failure is swallowed so the stderr line is still written.
        try { SessionLog.Write(message); }
        catch { }
        Console.Error.WriteLine(message);
    }

    static readonly TimeSpan QuickReturn = TimeSpan.FromMilliseconds(50);
    const int QuickReturnLimit = 20;
}
