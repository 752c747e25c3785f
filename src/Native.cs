/*
 * Wraps user32 and dwmapi calls for window listing, bounds, focus, hotkeys and capture exclusion.
 * Windows walks the top-level windows with EnumWindows, filters them, and measures each one
 * through WindowBounds. WindowBounds prefers the DWM rectangle and falls back to GetWindowRect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace JetSS;

/// <summary>
/// List controls show it by its title through ToString.
/// </summary>
public sealed record WindowTarget(IntPtr Handle, string Title)
{
    public override string ToString() => Title;
}

internal static class Native
{
    internal const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, WDA_EXCLUDEFROMCAPTURE = 0x0011;
    internal delegate bool EnumProc(IntPtr hwnd, IntPtr value);
    /// <summary>
    /// Sequential layout matches the native RECT; for example, left 10 and right 110 give a width
    /// of 100.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct RECT { public int Left, Top, Right, Bottom; public readonly Rectangle Rectangle => Rectangle.FromLTRB(Left, Top, Right, Bottom); }

    [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumProc callback, IntPtr value);
    [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] internal static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr hwnd, out RECT rectangle);
    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);
    /// <summary>
    /// Same entry point, declared again with an int output for the cloaked query.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] private static extern int GetCloaked(IntPtr hwnd, int attribute, out int value, int size);
    [DllImport("user32.dll")] internal static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")] internal static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    public static Rectangle WindowBounds(IntPtr handle)
    {
        // A zero HRESULT means the DWM query succeeded; otherwise GetWindowRect is used, and it
        // throws if both fail.
        if (DwmGetWindowAttribute(handle, 9, out RECT value, Marshal.SizeOf<RECT>()) == 0) return value.Rectangle;
        return GetWindowRect(handle, out value) ? value.Rectangle : throw new InvalidOperationException("Pencere konumu alınamadı.");
    }

    public static List<WindowTarget> Windows()
    {
        List<WindowTarget> windows = [];
        EnumWindows((handle, _) =>
        {
            GetWindowThreadProcessId(handle, out uint pid);
            // Skips hidden or minimized windows and this process's own windows; returning true
            // keeps the enumeration going.
            if (!IsWindowVisible(handle) || IsIconic(handle) || pid == Environment.ProcessId) return true;
            // Cloaked windows pass the visibility check but are not on screen.
            if (GetCloaked(handle, 14, out int cloaked, 4) == 0 && cloaked != 0) return true;
            StringBuilder title = new(512);
            // Titles are cut to fit the 512-character buffer.
            GetWindowText(handle, title, title.Capacity);
            if (title.Length == 0) return true;
            // Leaves out windows whose bounds can't be read or that are 32 pixels or less on a
            // side.
            try { Rectangle r = WindowBounds(handle); if (r.Width > 32 && r.Height > 32) windows.Add(new(handle, title.ToString())); }
            catch { }
            return true;
        }, IntPtr.Zero);
        return [.. windows.OrderBy(w => w.Title)];
    }
}
