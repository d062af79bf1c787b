/*
 * Shows a tray balloon for an existing NotifyIcon through Shell_NotifyIcon, so the balloon can
 * carry the application's own icon. Show first recovers the window handle and id that the
 * NotifyIcon registered with the shell, then tries a large custom icon, a normal custom icon and
 * finally no custom icon, stopping at the first native call that succeeds. If the identity cannot
 * be found or all native attempts fail, it uses the managed ShowBalloonTip with no glyph. The
 * extracted icon handle is cached in static state until Dispose destroys it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// Tray balloon through Shell_NotifyIcon with the application's own icon,
/// falling back to the managed balloon when the native call fails.
internal static class SupportBalloon {
    /// <summary>
    /// Message and flag values follow the Win32 notification-area API: a modify message, the info
    /// (balloon) flag, and the user-icon, no-sound and large-icon balloon flags.
    /// </summary>
    const uint Modify = 0x00000001;
    const uint InfoFlag = 0x00000010;
    const uint User = 0x00000004;
    const uint NoSound = 0x00000010;
    const uint Large = 0x00000020;
    /// Icon extraction sizes, largest first.
    internal static readonly int[] Sizes = { 64, 48, 32 };
    /// <summary>
    /// Cached icon handle, shared by every balloon until Dispose.
    /// </summary>
    static IntPtr logo;
    static int logoSize;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Data {
        public uint Size; public IntPtr Window; public uint Id; public uint Flags;
        public uint CallbackMessage; public IntPtr Icon; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State; public uint StateMask; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint TimeoutOrVersion; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags; public Guid Item; public IntPtr BalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool Shell_NotifyIcon(uint message, ref Data data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int PrivateExtractIcons(string file, int index, int width, int height,
        IntPtr[] icons, int[] ids, int count, int flags);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool DestroyIcon(IntPtr icon);

    internal static void Show(NotifyIcon notify, string title, string text, int timeout) {
        IntPtr window; uint id;
        if (!Identify(notify, out window, out id)) {
            SupportLog.Write("balloon identity missing, falling back without a system glyph");
            notify.ShowBalloonTip(timeout, title, text, ToolTipIcon.None); return;
        }
        var icon = Logo();

        /* Large user icon, then normal user icon, then the tray's own icon. */
        if (icon != IntPtr.Zero && Post(window, id, title, text, timeout, Large | User | NoSound, icon)) {
            SupportLog.Write("balloon shown with brand logo size=" + logoSize + " large=1"); return;
        }
        if (icon != IntPtr.Zero && Post(window, id, title, text, timeout, User | NoSound, icon)) {
            SupportLog.Write("balloon shown with brand logo size=" + logoSize + " large=0"); return;
        }
        // With a zero balloon icon the user flag falls back to the tray icon, per the comment
        // above.
        if (Post(window, id, title, text, timeout, User | NoSound, IntPtr.Zero)) {
            SupportLog.Write("balloon shown with tray icon (legacy)"); return;
        }
        SupportLog.Write("Shell_NotifyIcon failed, falling back without a system glyph");
        notify.ShowBalloonTip(timeout, title, text, ToolTipIcon.None);
    }

    static bool Post(IntPtr window, uint id, string title, string text, int timeout,
                     uint flags, IntPtr icon) {
        var data = new Data {
            Size = (uint)Marshal.SizeOf(typeof(Data)), Window = window, Id = id,
            Flags = InfoFlag, Info = text ?? "", InfoTitle = title ?? "",
            TimeoutOrVersion = (uint)Math.Max(0, timeout),
            InfoFlags = flags, BalloonIcon = icon,
        };
        var ok = Shell_NotifyIcon(Modify, ref data);
        SupportLog.Write("Shell_NotifyIcon modify ok=" + ok + " infoFlags=0x"
            + flags.ToString("x") + " lastError=" + Marshal.GetLastWin32Error());
        return ok;
    }

    /// <summary>
    /// Reads the private "window" and "id" fields of NotifyIcon by reflection; any missing field,
    /// missing handle or exception returns false so Show can take the managed path.
    /// </summary>
    static bool Identify(NotifyIcon notify, out IntPtr window, out uint id) {
        window = IntPtr.Zero; id = 0;
        try {
            var type = typeof(NotifyIcon);
            var windowField = type.GetField("window", BindingFlags.Instance | BindingFlags.NonPublic);
            var idField = type.GetField("id", BindingFlags.Instance | BindingFlags.NonPublic);
            if (windowField == null || idField == null) {
                SupportLog.Write("NotifyIcon fields missing window=" + (windowField != null)
                    + " id=" + (idField != null)); return false;
            }
            var nativeWindow = windowField.GetValue(notify) as NativeWindow;
            if (nativeWindow == null || nativeWindow.Handle == IntPtr.Zero) {
                SupportLog.Write("NotifyIcon window handle missing"); return false;
            }
            window = nativeWindow.Handle;
            id = Convert.ToUInt32(idField.GetValue(notify));
            return true;
        } catch (Exception error) {
            SupportLog.Write("NotifyIcon identity failed " + error.GetType().Name);
            return false;
        }
    }

    static IntPtr Logo() {
        // After the first success the cached handle is reused and no further extraction happens.
        if (logo != IntPtr.Zero) { return logo; }
        var path = Application.ExecutablePath;
        foreach (var size in Sizes) {
            var icons = new IntPtr[1];
            var iconIds = new int[1];
            var count = 0;
            try {
                // Requests icon index 0 of the running executable at the given size; an exception
                // moves on to the next smaller size.
                count = PrivateExtractIcons(path, 0, size, size, icons, iconIds, 1, 0);
            } catch (Exception error) {
                SupportLog.Write("PrivateExtractIcons " + size + " failed " + error.GetType().Name);
                continue;
            }
            if (count > 0 && icons[0] != IntPtr.Zero) {
                logo = icons[0]; logoSize = size;
                SupportLog.Write("extracted balloon logo " + size + "x" + size); return logo;
            }
        }
        SupportLog.Write("balloon logo extract failed"); return IntPtr.Zero;
    }

    internal static void Dispose() {
        if (logo == IntPtr.Zero) { return; }
        try { DestroyIcon(logo); } catch (Exception) { }
        // Resetting the handle lets a later Logo call extract the icon again.
        logo = IntPtr.Zero; logoSize = 0;
    }
}
