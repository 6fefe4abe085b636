/*
 * Wraps a few user32 calls and the per-user Run registry key for the desktop app. It checks
 * whether the normal input desktop is active, reads the client-area animation setting, switches
 * click-through on a notifier window, opens a limited set of URI schemes and manages login
 * autostart. A single function builds the autostart command, so the value written and the value
 * compared always agree. Off Windows, the desktop and animation checks return false and the
 * autostart members return early or false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Microsoft.Win32;

namespace Torterix.Desktop;

/// <summary>Narrow Win32/Registry extensions that Avalonia does not expose.</summary>
internal static class WindowsDesktop
{
    /// <summary>
    /// This reads SPI_GETCLIENTAREAANIMATION, which is true while animations are on, so
    /// ReducedMotion negates it.
    /// </summary>
    private const uint SpiGetReducedMotion = 0x1042;
    private const int GwlExStyle = -20;
    /// <summary>
    /// WS_EX_TRANSPARENT makes the window skip mouse hit testing, so clicks fall through to what
    /// lies beneath.
    /// </summary>
    private const nint WsExTransparent = 0x20;
    private const uint DesktopReadObjects = 0x1;

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(uint action, uint parameter, out bool value, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out PixelPoint point);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLong(nint hwnd, int index, nint value);
    // UOI_NAME=2: the name of the input desktop.
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(nint handle, int index, StringBuilder value, int length, out int needed);
    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint handle);

    /// <summary>False on the secure desktop or when the input desktop cannot be read.</summary>
    public static bool CanShowPrivateNotification
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
            if (desktop == 0) return false; // unreadable counts as protected
            try
            {
                var name = new StringBuilder(128);
                // The 128-character capacity is passed as 256 because this length argument counts
                // bytes. Only a desktop named Default passes; any other name returns false.
                return GetUserObjectInformation(desktop, 2, name, name.Capacity * 2, out _)
                    && name.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                CloseDesktop(desktop);
            }
        }
    }

    /// <summary>True when Windows has client-area animations turned off.</summary>
    public static bool ReducedMotion =>
        OperatingSystem.IsWindows() && SystemParametersInfo(SpiGetReducedMotion, 0, out var value, 0) && !value;

    /// <summary>Lets clicks pass except over the genuinely visible character/balloon.</summary>
    public static void SetNotifierHitTest(Avalonia.Controls.Window window, Rect character, Rect balloon)
    {
        var handle = window.TryGetPlatformHandle()?.Handle ?? 0;
        if (handle == 0 || !GetCursorPos(out var cursor)) return;
        var scale = window.RenderScaling;
        // Converts screen pixels to window-local device-independent units; at 150% scaling, a
        // cursor 300 px right of the window's left edge maps to x = 200.
        var local = new Point((cursor.X - window.Position.X) / scale, (cursor.Y - window.Position.Y) / scale);
        // An open tray menu must receive clicks even outside the character and balloon.
        var keepInteractive = character.Contains(local) || balloon.Contains(local) || window.ContextMenu?.IsOpen == true;
        var style = GetWindowLong(handle, GwlExStyle).ToInt64();
        // SetWindowLong is called only when the transparent bit actually changes.
        var target = keepInteractive ? style & ~WsExTransparent : style | WsExTransparent;
        if (target != style) SetWindowLong(handle, GwlExStyle, new nint(target));
    }

    /// <summary>Opens only web, mail and Windows settings links.</summary>
    public static void Open(string url)
    {
        // Relative URLs and any other scheme are ignored without error.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" or "mailto" or "ms-settings")
            System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    internal static string StartupCommand(string executable, bool inTray)
    {
        // Only an installed executable may own the login autorun; avoid quoting pitfalls.
        if (!Path.IsPathFullyQualified(executable) || executable.Contains('"') || !Path.GetFileName(executable).Equals("TORTERIX.Native.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Startup requires the installed TORTERIX application.");
        // The path is quoted so spaces survive, and inTray appends --background.
        return $"\"{executable}\"{(inTray ? " --background" : "")}";
    }

    public static bool StartupEnabled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        var value = run?.GetValue("TORTERIX Native") as string;
        // An entry pointing anywhere else counts as disabled. StartupCommand throws, and so does
        // this check, when the running executable is not the expected installed file.
        return value is not null && (value == StartupCommand(Environment.ProcessPath!, true) || value == StartupCommand(Environment.ProcessPath!, false));
    }

    /// <summary>Enables or removes only this user's TORTERIX login entry.</summary>
    public static void Startup(bool enabled, bool inTray = true)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // Passing false makes DeleteValue not throw when the entry is already absent.
        if (enabled) run.SetValue("TORTERIX Native", StartupCommand(Environment.ProcessPath!, inTray));
        else run.DeleteValue("TORTERIX Native", false);
    }
}
