using System;
using System.Runtime.InteropServices;

/// Bounded taskbar attention via FlashWindowEx. This is only an attention
/// request; active Windows policy may decline it.
internal static class TaskbarFlash {
    const uint Tray = 0x00000002;
    const uint TimerUntilForeground = 0x0000000C;

    [StructLayout(LayoutKind.Sequential)]
    struct FlashInfo {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool FlashWindowEx(ref FlashInfo info);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);

    /// Compares the root owner of the current foreground window.
    internal static bool IsForeground(IntPtr top) {
        var foreground = GetForegroundWindow();
        // Flag 3 asks for the root owner, so an owned dialog in front still counts as this window.
        return foreground != IntPtr.Zero && GetAncestor(foreground, 3) == top;
    }

    internal static bool IsMinimized(IntPtr top) { return IsIconic(top); }

    /// Return the request result and Win32 error so support logs never guess.
    internal static string Flash(IntPtr top) {
        // Timeout 0 uses the default cursor blink rate; the timer flag keeps flashing until the
        // window comes to the foreground.
        var info = new FlashInfo {
            Size = (uint)Marshal.SizeOf(typeof(FlashInfo)), Window = top,
            Flags = Tray | TimerUntilForeground, Count = 3, Timeout = 0,
        };
        // The return value is the caption's prior active state, not success. lastError is read
        // straight after the call so nothing overwrites it.
        var before = FlashWindowEx(ref info);
        return "FlashWindowEx hwnd=0x" + top.ToInt64().ToString("x")
         + " flags=0x" + info.Flags.ToString("x") + " count=" + info.Count + " captionActiveBefore="
         + before + " lastError=" + Marshal.GetLastWin32Error();
    }

    internal static void Stop(IntPtr top) {
        // Flags 0 stops flashing and restores the window.
        var info = new FlashInfo {
            Size = (uint)Marshal.SizeOf(typeof(FlashInfo)),
            Window = top, Flags = 0, Count = 0, Timeout = 0,
        };
        FlashWindowEx(ref info);
    }
}
