using System.Diagnostics;
using SelreRa.Agent;
using SelreRa.Core.DCP;
using SelreRa.Core.Imaging;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>What a playlist row plays: a composition of one of the content kinds, or a timed filler.</summary>
public enum PlaylistItemKind { Feature, Trailer, Short, Advert, Leader, Black, Pattern }

/// <summary>The agent bridge's view of the window's player, the same one the person drives.</summary>
internal interface IViewerOps
{
    AppViewerState ViewerState();
    void ShowViewer();
    void ViewerCommand(ViewerCommand command);
    bool TryGrabViewer(out RaldenixImage image, out long frame);
    RaldenixImage? CaptureWindow();
    AppPlaybackHealth ViewerHealth(double windowSeconds);
    Task<AppPlaybackHealth> ViewerTestAsync(CancellationToken ct);
    Task<FrameSaveOutcome> SaveFrameAsync(FrameSaveRequest request);
    string? ActivateProxyRow(ProxyLibraryRow row);
    void LoadKdmFile(string path);
    int BufferSetting();
    IReadOnlyList<int> BufferChoices();
    void SetBuffer(int frames);
    Task<string> SupportZipAsync(string? path);
}

/// <summary>Which proxy files and generator leftovers the reclaim may remove.</summary>
internal static class ProxyReclaim
{
    /// <summary>Leftovers younger than this may still belong to a generation under way.</summary>
    public static readonly TimeSpan DebrisMinAge = TimeSpan.FromMinutes(10);

    /// <summary>Only a proxy whose source package is gone, and that is not the one playing.</summary>
    public static bool MayDeleteProxy(string path, ProxySourceState state, bool isActive) =>
        !isActive && state == ProxySourceState.Orphaned && !string.IsNullOrEmpty(path);

    /// <summary>The generator writes its decoded audio to "&lt;name&gt;_temp.pcm" beside the proxy.</summary>
    public static bool IsGeneratorTempAudio(string path) =>
        Path.GetFileName(path).EndsWith("_temp.pcm", StringComparison.OrdinalIgnoreCase);

    public static IEnumerable<string> DebrisToDelete(IEnumerable<string> debris, DateTime nowUtc)
    {
        foreach (var path in debris)
        {
            DateTime written;
            try { written = File.GetLastWriteTimeUtc(path); }
            catch { continue; }
            if (IsGeneratorTempAudio(path) && nowUtc - written >= DebrisMinAge)
                yield return path;
        }
    }
}

/// <summary>
/// The desktop's wastebasket: ~/.Trash on macOS, the freedesktop.org trash ($XDG_DATA_HOME/Trash)
/// elsewhere on Unix. Where neither can be had, callers delete instead.
/// </summary>
internal static class Trash
{
    private static string? Dir =>
        OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Trash")
            : OperatingSystem.IsWindows()
                ? null
                : Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x
                    ? x : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"), "Trash");

    public static bool IsAvailable => Dir is not null && Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Length > 0;

    /// <summary>Moves every existing file to the trash; true only when all of them went.</summary>
    public static bool MoveToTrash(IEnumerable<string> paths)
    {
        if (Dir is not { } dir) return false;
        bool all = true;
        foreach (var path in paths)
        {
            if (!File.Exists(path)) continue;
            try
            {
                string files = OperatingSystem.IsMacOS() ? dir : Path.Combine(dir, "files");
                Directory.CreateDirectory(files);
                string name = Path.GetFileName(path);
                string target = Path.Combine(files, name);
                for (int n = 2; File.Exists(target) || Directory.Exists(target); n++)
                    target = Path.Combine(files, Path.GetFileNameWithoutExtension(name) + " " + n + Path.GetExtension(name));
                if (!OperatingSystem.IsMacOS())
                {
                    string info = Path.Combine(dir, "info");
                    Directory.CreateDirectory(info);
                    File.WriteAllText(Path.Combine(info, Path.GetFileName(target) + ".trashinfo"),
                        "[Trash Info]\nPath=" + Uri.EscapeDataString(Path.GetFullPath(path)).Replace("%2F", "/")
                        + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
                }
                File.Move(path, target);
            }
            catch { all = false; }
        }
        return all;
    }
}

/// <summary>The application menu's defaults that the system would otherwise add.</summary>
internal static class MacMenuDefaults
{
    /// <summary>
    /// macOS adds "Enter Full Screen" to the View menu of every app unless the app's defaults say
    /// otherwise; the player has its own full-screen command. Elsewhere there is no such item.
    /// </summary>
    public static void SuppressSystemFullScreenItem()
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("defaults",
                new[] { "write", "-app", Environment.ProcessPath ?? "", "NSFullScreenMenuItemEverywhere", "-bool", "false" })
            { UseShellExecute = false });
            p?.WaitForExit(2000);
        }
        catch { }
    }
}
