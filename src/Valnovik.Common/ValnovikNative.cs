using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valnovik.Common;

public enum TextFlow
{
    Neutral = 0,
    LeftToRight = 1,
    RightToLeft = 2
}

/// <summary>
/// The user32 calls the windows make. Where user32 is absent (Mono on Linux) each one does nothing and answers
/// false, or null, so the callers need no guard of their own.
/// </summary>
public static class ValnovikNative
{
    public static bool AllowSetForegroundWindow(int processId) => Try(() => User32.AllowSetForegroundWindow(processId));

    public static bool IsIconic(IntPtr hWnd) => Try(() => User32.IsIconic(hWnd));

    public static bool ShowWindow(IntPtr hWnd, int command) => Try(() => User32.ShowWindow(hWnd, command));

    public static bool SetForegroundWindow(IntPtr hWnd) => Try(() => User32.SetForegroundWindow(hWnd));

    /// <summary>WDA_NONE (0), WDA_MONITOR (1) or WDA_EXCLUDEFROMCAPTURE (0x11, Windows 10 2004+).</summary>
    public static bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity) => Try(() => User32.SetWindowDisplayAffinity(hWnd, affinity));

    /// <summary>A system-wide hot key that posts WM_HOTKEY with <paramref name="id"/> to the window.</summary>
    public static bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk) => Try(() => User32.RegisterHotKey(hWnd, id, modifiers, vk));

    public static bool UnregisterHotKey(IntPtr hWnd, int id) => Try(() => User32.UnregisterHotKey(hWnd, id));

    public static bool DestroyIcon(IntPtr hIcon) => Try(() => User32.DestroyIcon(hIcon));

    /// <summary>How long the user has not touched the keyboard or mouse, or null where Windows can't say.</summary>
    public static uint? IdleMilliseconds()
    {
        // Size has to carry the struct's byte size before the call, or Windows rejects the
        // request.
        User32.LastInputInfo info = new() { Size = (uint)Marshal.SizeOf(typeof(User32.LastInputInfo)) };
        // GetLastInputInfo's Time and Environment.TickCount share one 32-bit millisecond clock
        // that wraps about every 49.7 days. The unchecked uint subtraction stays right across the
        // wrap: now 5 and last input 4294967291 give 10.
        return Try(() => User32.GetLastInputInfo(ref info)) ? unchecked((uint)Environment.TickCount - info.Time) : null;
    }

    /// <summary>
    /// Only a missing library or entry point is absorbed. Any other exception still reaches the
    /// caller.
    /// </summary>
    private static bool Try(Func<bool> call)
    {
        try { return call(); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    private static class User32
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }

        [DllImport("user32.dll")] internal static extern bool AllowSetForegroundWindow(int processId);
        [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr hWnd, int command);
        [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read why one of these calls answered false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] internal static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
        [DllImport("user32.dll", SetLastError = true)] internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll", SetLastError = true)] internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")] internal static extern bool GetLastInputInfo(ref LastInputInfo info);
        [DllImport("user32.dll")] internal static extern bool DestroyIcon(IntPtr hIcon);
    }
}
