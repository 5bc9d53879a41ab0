using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TallaFen.Native;

public sealed record MonitorInfo(int Number, string Device, Win32.RECT Bounds, Win32.RECT Work,
                                 bool IsPrimary, double Scale, string Id);

/// <summary>
/// There is no "Windows display N" notion in user32. Number is the one the
/// Settings dialog shows: primary first, then left to right like its layout.
/// </summary>
public static class Monitors
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]  // CCHDEVICENAME
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] // CCHDEVICESTRING
        public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string device, uint index,
                                                  ref DISPLAY_DEVICE display, uint flags);

    /// <summary>All monitors: primary first, then left to right, like the Settings dialog.</summary>
    public static IReadOnlyList<MonitorInfo> All()
    {
        var raw = new List<(nint Handle, Win32.MONITORINFOEX Info)>();
        Win32.EnumDisplayMonitors(0, 0, (nint handle, nint _, ref Win32.RECT _, nint _) =>
        {
            // cbSize must be set first so the extended fields, including szDevice, are filled.
            var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>() };
            if (Win32.GetMonitorInfo(handle, ref info))
                raw.Add((handle, info));
            // Returning true keeps enumeration going. A monitor whose info cannot be read is left
            // out.
            return true;
        }, 0);

        // Sorting on the primary flag descending puts the primary monitor first. Ties are broken
        // by left edge, then top edge, so monitors stacked in one column are ordered top to
        // bottom.
        var sorted = raw.OrderByDescending(m => (m.Info.dwFlags & Win32.MONITORINFOF_PRIMARY) != 0)
                        .ThenBy(m => m.Info.rcMonitor.Left)
                        .ThenBy(m => m.Info.rcMonitor.Top)
                        .ToList();

        var all = new List<MonitorInfo>();
        for (var i = 0; i < sorted.Count; i++)
        {
            var (handle, info) = sorted[i];
            // The DPI is scaled against the 96 baseline, so 144 gives 1.5. When the query fails,
            // the scale is 1.0.
            var scale = Win32.GetDpiForMonitor(handle, 0, out var x, out _) == Win32.S_OK
                        ? x / 96.0 : 1.0;
            all.Add(new MonitorInfo(
                i + 1, info.szDevice, info.rcMonitor, info.rcWork,
                (info.dwFlags & Win32.MONITORINFOF_PRIMARY) != 0, scale, IdOf(info.szDevice)));
        }
        return all;
    }

    public static MonitorInfo Primary() => All().First();

    /// <summary>Resolve a saved monitor: by its id when there is one, otherwise by its
    /// \\.\DISPLAYn device name; the primary monitor when nothing matches.</summary>
    public static MonitorInfo Find(string id, string device)
    {
        var all = All();
        // A non-empty id is matched by id alone, and the device name is then ignored even if no id
        // matches. Any miss falls back to the first entry, which is the primary.
        return (id.Length > 0 ? all.FirstOrDefault(m => m.Id == id)
                              : all.FirstOrDefault(m => m.Device == device)) ?? all.First();
    }

    // The device interface name of the monitor.
    private static string IdOf(string device)
    {
        var display = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        // This returns an empty id when the call fails, so Find can fall back to matching by
        // device name.
        return EnumDisplayDevices(device, 0, ref display, EDD_GET_DEVICE_INTERFACE_NAME)
                 ? display.DeviceID : string.Empty;
    }

    public static MonitorInfo FromPoint(int x, int y)
    {
        var all = All();
        return all.FirstOrDefault(m => m.Bounds.Contains(x, y)) is { } hit ? hit
            : all.OrderBy(m => Distance(m.Bounds, x, y)).First();
    }

    public static MonitorInfo FromWindow(nint hWnd)
    {
        var all = All();
        var handle = Win32.MonitorFromWindow(hWnd, Win32.MONITOR_DEFAULTTONEAREST);
        var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>() };
        if (handle != 0 && Win32.GetMonitorInfo(handle, ref info))
            return all.FirstOrDefault(m => m.Device == info.szDevice) ?? all.First();
        return all.First();
    }

    /// <summary>Which monitor number a window belongs to: the one holding the centre of its
    /// visible rectangle, else the nearest one.</summary>
    public static int NumberOf(nint hWnd, IReadOnlyList<MonitorInfo> all)
    {
        Win32.RECT rect;
        if (Win32.IsIconic(hWnd))
        {
            // a minimized window: use its restored bounds
            var placement = new Win32.WINDOWPLACEMENT { length = Marshal.SizeOf<Win32.WINDOWPLACEMENT>() };
            Win32.GetWindowPlacement(hWnd, ref placement);
            rect = placement.rcNormalPosition;
        }
        else
        {
            rect = Win32.GetVisibleBounds(hWnd);
        }
        // Integer division rounds the half down: Left 100 with Width 801 gives a centre at 500.
        var cx = rect.Left + rect.Width / 2;
        var cy = rect.Top + rect.Height / 2;
        return (all.FirstOrDefault(m => m.Bounds.Contains(cx, cy))
                ?? all.OrderBy(m => Distance(m.Bounds, cx, cy)).First()).Number;
    }

    /// <summary>Move a window to another monitor keeping its relative position in the
    /// work area, then shrink and clamp it so it fits there. Returns false when Windows
    /// refuses the move.</summary>
    public static bool MoveWindow(nint hWnd, MonitorInfo from, MonitorInfo to)
    {
        // A maximized window is restored for the move and maximized again afterwards.
        var maximized = !Win32.IsHiddenByApp(hWnd) && Win32.IsZoomed(hWnd);
        if (maximized)
            Win32.ShowWindow(hWnd, Win32.SW_RESTORE);

        Win32.RECT rect;
        Win32.GetWindowRect(hWnd, out rect);

        // This keeps the offset's share of the work area. For example, a left edge of 960 on a
        // work area from 0 with width 1920 gives 0.5. On a target work area starting at 1920 with
        // width 2560, that maps to 1920 + 1280 = 3200.
        var x = to.Work.Left + (int)((rect.Left - from.Work.Left) / (double)from.Work.Width * to.Work.Width);
        var y = to.Work.Top + (int)((rect.Top - from.Work.Top) / (double)from.Work.Height * to.Work.Height);
        if (!Win32.SetWindowPos(hWnd, 0, x, y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE))
        {
            if (maximized)
                Win32.ShowWindow(hWnd, Win32.SW_SHOWMAXIMIZED);
            return false;
        }

        Win32.GetWindowRect(hWnd, out rect); // where Windows actually put it
        // The size is capped before clamping so that Right - w never drops below Left. Math.Clamp
        // throws when its minimum exceeds its maximum.
        var w = Math.Min(rect.Width, to.Work.Width);
        var h = Math.Min(rect.Height, to.Work.Height);
        x = Math.Clamp(rect.Left, to.Work.Left, to.Work.Right - w);
        y = Math.Clamp(rect.Top, to.Work.Top, to.Work.Bottom - h);
        Win32.SetWindowPos(hWnd, 0, x, y, w, h, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);

        if (maximized)
            Win32.ShowWindow(hWnd, Win32.SW_SHOWMAXIMIZED);
        return true;
    }

    // MONITOR_DEFAULTTONULL, so "no monitor at that point" is not confused with "primary"
    public static bool HasMonitorAt(int x, int y) =>
        Win32.MonitorFromPoint(new Win32.POINT { X = x, Y = y }, 0) != 0;

    private static double Distance(Win32.RECT r, int x, int y)
    {
        // The gap is zero on an axis the point lies within; otherwise it is the distance past the
        // nearer edge. Right 1920 with x 2000 gives dx 80.
        var dx = Math.Max(Math.Max(r.Left - x, 0), x - r.Right);
        var dy = Math.Max(Math.Max(r.Top - y, 0), y - r.Bottom);
        return Math.Sqrt(dx * (double)dx + dy * (double)dy);
    }
}
