using System.Diagnostics;

namespace SelreRa.Core.Common;

/// <summary>
/// Keeps the machine from idling to sleep while a long job runs: caffeinate on macOS,
/// systemd-inhibit on Linux. Where neither can be started the scope holds nothing.
/// </summary>
public sealed class KeepAwakeScope : IDisposable
{
    private Process? _holder;

    private KeepAwakeScope(Process? holder) => _holder = holder;

    public static KeepAwakeScope Acquire()
    {
        try
        {
            var psi = OperatingSystem.IsMacOS()
                ? new ProcessStartInfo("caffeinate", ["-i", "-w", Environment.ProcessId.ToString()])
                : OperatingSystem.IsLinux()
                    ? new ProcessStartInfo("systemd-inhibit", ["--what=idle:sleep", "--who=SelreRa", "--why=A long job is running", "sleep", "infinity"])
                    : null;
            if (psi is null) return new KeepAwakeScope(null);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            return new KeepAwakeScope(Process.Start(psi));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new KeepAwakeScope(null);
        }
    }

    public void Dispose()
    {
        var p = Interlocked.Exchange(ref _holder, null);
        if (p is null) return;
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        p.Dispose();
    }
}
