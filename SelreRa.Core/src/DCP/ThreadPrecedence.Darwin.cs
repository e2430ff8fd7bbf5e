using System.Runtime.InteropServices;

namespace SelreRa.Core.DCP;

/// <summary>
/// macOS thread importance control: a registry of worker threads whose
/// <c>THREAD_PRECEDENCE_POLICY</c> importance is lowered while playback is active and
/// restored when it stops.
///
/// Where the importance cannot be read, <see cref="Current"/> returns null, and the restore
/// path always goes through mach.
///
/// Dispose deregisters and restores under the one process-wide gate, then releases the
/// thread's port.
/// </summary>
public static class ThreadPrecedence
{
    /// <summary>Importance drop applied to each registered thread while playback is active.</summary>
    public const int LoweredBy = 40;

    /// <summary>Disables lowering (set by <c>SELRERA_DEV_NOLOWER=1</c>).</summary>
    public static bool Disabled { get; set; } = Environment.GetEnvironmentVariable("SELRERA_DEV_NOLOWER") == "1";

    /// <summary>
    /// Policy flavor passed to thread_policy_set and thread_policy_get; one int of data.
    /// </summary>
    private const int ThreadPrecedencePolicy = 3; // THREAD_PRECEDENCE_POLICY

    private static readonly Lazy<uint> TaskSelf = new(() =>
    {
        try
        {
            var slot = NativeLibrary.GetExport(NativeLibrary.Load("libSystem.dylib"), "mach_task_self_");
            // mach_task_self_ is a variable export, so its value is read from the symbol's
            // address; 0 means unavailable and disables port release.
            return unchecked((uint)Marshal.ReadInt32(slot));
        }
        catch { return 0u; }
    });

    private static readonly object Gate = new();
    private static readonly List<Registration> Registered = new();
    private static bool _playbackActive;

    [DllImport("libSystem.dylib", EntryPoint = "mach_thread_self")]
    private static extern uint mach_thread_self();

    [DllImport("libSystem.dylib", EntryPoint = "mach_port_deallocate")]
    private static extern int mach_port_deallocate(uint task, uint name);

    [DllImport("libSystem.dylib", EntryPoint = "thread_policy_set")]
    private static extern int thread_policy_set(uint thread, int flavor, ref int info, uint count);

    [DllImport("libSystem.dylib", EntryPoint = "thread_policy_get")]
    private static extern int thread_policy_get(uint thread, int flavor, ref int info, ref uint count, ref int getDefault);

    private static bool SetImportance(uint thread, int importance)
    {
        try
        {
            var info = importance;
            return thread_policy_set(thread, ThreadPrecedencePolicy, ref info, 1) == 0;
        }
        catch { return false; }
    }

    private static void Release(uint thread)
    {
        // Thread 0 marks a registration that never got a port; without the task port nothing can
        // be deallocated.
        if (thread == 0 || TaskSelf.Value == 0) { return; }
        try { _ = mach_port_deallocate(TaskSelf.Value, thread); } catch { }
    }

    /// <summary>The calling thread's importance; null where it is unreadable.</summary>
    public static int? Current()
    {
        if (!OperatingSystem.IsMacOS()) { return null; }
        uint self = 0;
        try
        {
            // mach_thread_self returns a new port reference, released in finally even when the
            // read fails.
            self = mach_thread_self();
            int info = 0;
            uint count = 1;
            int getDefault = 0;
            // A failed read returns null, which Register treats as importance 0.
            return thread_policy_get(self, ThreadPrecedencePolicy, ref info, ref count, ref getDefault) != 0
                ? null
                : info;
        }
        catch { return null; }
        finally { Release(self); }
    }

    /// <summary>A registered thread and its normal importance, restored on dispose.</summary>
    private sealed class Registration : IDisposable
    {
        /// <summary>A non-Darwin stand-in: dispose is a no-op.</summary>
        public static readonly Registration None = new(0, 0);

        private readonly uint _thread;
        private readonly int _normal;
        private bool _lowered;
        private bool _done;

        public Registration(uint thread, int normal)
        {
            _thread = thread;
            _normal = normal;
        }

        public void Lower()
        {
            if (_thread == 0 || _done || _lowered) { return; }
            // _lowered is set only on success, so Raise never restores a thread that was never
            // lowered.
            _lowered = SetImportance(_thread, _normal - LoweredBy);
        }

        public void Raise()
        {
            if (_thread == 0 || _done || !_lowered) { return; }
            // The flag is cleared even if the restore fails, so a thread is raised only once per
            // lowering.
            _ = SetImportance(_thread, _normal);
            _lowered = false;
        }

        public void Dispose()
        {
            // The shared no-op instance never takes the gate or touches a port.
            if (_thread == 0) { return; }
            lock (Gate)
            {
                // A second Dispose does nothing, so the port is released only once.
                if (_done) { return; }
                Registered.Remove(this); // a toggle after this cannot reach it
                if (_lowered) { _ = SetImportance(_thread, _normal); }
                _done = true;
                _lowered = false;
            }
            // The port is released outside the gate; after _done, Lower and Raise no longer use
            // it.
            Release(_thread);
        }
    }

    /// <summary>Registers the calling thread; a no-op off macOS or when <see cref="Disabled"/>.</summary>
    public static IDisposable Register()
    {
        if (!OperatingSystem.IsMacOS() || Disabled) { return Registration.None; }
        uint self;
        try { self = mach_thread_self(); }
        catch { return Registration.None; }
        if (self == 0) { return Registration.None; }
        // Normal importance is read before any lowering, so a restore returns to this value.
        var reg = new Registration(self, Current() ?? 0);
        lock (Gate)
        {
            Registered.Add(reg);
            if (_playbackActive) { reg.Lower(); } // registered during playback: lowered at once
        }
        return reg;
    }

    /// <summary>Lowers or restores every registered worker according to <see cref="DecodeBudget.PlaybackActive"/>, read under the gate.</summary>
    public static void SetPlaybackActive()
    {
        if (!OperatingSystem.IsMacOS()) { return; }
        lock (Gate)
        {
            // Read under the gate so a concurrent Register sees the same state the loop applies.
            var active = DecodeBudget.PlaybackActive;
            _playbackActive = active;
            foreach (var reg in Registered)
            {
                if (active) { reg.Lower(); }
                else { reg.Raise(); }
            }
        }
    }
}
