/*
 * Closes Windows Explorer windows that show the same folder as another Explorer window, but only
 * while the CloseDuplicateFolders setting is on. Schedule checks one new window on a dispatcher
 * timer, and a later retry runs only while that window has no readable folder yet. CloseAll sweeps
 * every window at once. Both read a fresh Shell.Application snapshot that maps each window handle
 * to normalized folder paths, and both close a window by posting WM_CLOSE.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using TallaFen.Models;
using TallaFen.Native;

namespace TallaFen.Services;

public static class ExplorerDuplicates
{
    /// <summary>
    /// Each retry waits for the next delay, so checks fall about 600, 2100 and 5100 ms after
    /// Schedule.
    /// </summary>
    private static readonly TimeSpan[] Attempts = [TimeSpan.FromMilliseconds(600), TimeSpan.FromMilliseconds(1500), TimeSpan.FromMilliseconds(3000)];

    public static void Schedule(nint hwnd)
    {
        if (!Settings.Current.CloseDuplicateFolders) return;
        Try(hwnd, 0);
    }

    public static void CloseAll()
    {
        if (!Settings.Current.CloseDuplicateFolders) return;
        var snapshot = Snapshot();
        if (snapshot is null || snapshot.Count < 2) return;
        var zOrder = new List<nint>();
        // EnumWindows lists windows from the top of the z-order down, so the topmost window for
        // each folder is kept and those below it are closed.
        Win32.EnumWindows((hwnd, _) => { zOrder.Add(hwnd); return true; }, IntPtr.Zero);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var closed = 0;
        foreach (var hwnd in zOrder)
        {
            // Handles reporting more than one entry are skipped as ambiguous.
            if (!snapshot.TryGetValue(hwnd, out var folders) || folders.Count != 1) continue;
            var folder = folders[0];
            if (folder.Length == 0) continue;
            if (seen.Add(folder)) continue;
            Close(hwnd);
            closed++;
            AppLog.Info("Закрыто повторное окно Проводника: " + folder);
        }
        if (closed > 0) AppLog.Info($"Закрыто дублей папок при проверке всех окон: {closed}.");
    }

    private static void Close(nint hwnd)
    {
        // A parked window is unparked and minimized first, and only then asked to close.
        if (Parking.IsParked(hwnd)) Parking.Unpark(hwnd, minimize: true);
        Win32.PostMessage(hwnd, Win32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
    }

    private static void Try(nint hwnd, int attempt)
    {
        var timer = new DispatcherTimer { Interval = Attempts[attempt] };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!Settings.Current.CloseDuplicateFolders || !Win32.IsWindow(hwnd)) return;
            // Check returns false while the new window has no single usable path yet, which
            // triggers the next, longer wait.
            if (!Check(hwnd) && attempt + 1 < Attempts.Length) Try(hwnd, attempt + 1);
        };
        timer.Start();
    }

    private static bool Check(nint newHwnd)
    {
        var snapshot = Snapshot();
        if (snapshot is null || !snapshot.TryGetValue(newHwnd, out var newFolders) ||
            newFolders.Count != 1 || newFolders[0].Length == 0) return false;
        var folder = newFolders[0];
        foreach (var (hwnd, folders) in snapshot)
        {
            // The new window is kept and each older window on the same folder is closed. Check
            // returns true even when nothing matched.
            if (hwnd == newHwnd || folders.Count != 1 || !string.Equals(folders[0], folder, StringComparison.OrdinalIgnoreCase)) continue;
            Close(hwnd);
            AppLog.Info("Закрыто повторное окно Проводника: " + folder);
        }
        return true;
    }

    private static Dictionary<nint, List<string>>? Snapshot()
    {
        try
        {
            var type = Type.GetTypeFromProgID("Shell.Application");
            if (type is null) return null;
            dynamic shell = Activator.CreateInstance(type)!;
            var result = new Dictionary<nint, List<string>>();
            foreach (dynamic window in (System.Collections.IEnumerable)shell.Windows())
            {
                try
                {
                    string full = window.FullName ?? string.Empty;
                    if (!full.EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    var hwnd = new IntPtr((long)(window.HWND));
                    // Several shell windows can share one handle, so paths are collected per
                    // handle.
                    if (!result.TryGetValue(hwnd, out var list)) result[hwnd] = list = [];
                    list.Add(PathOf(window));
                }
                catch { }
            }
            return result;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Не узнать папки окон Проводника: " + ex.Message);
            return null;
        }
    }

    private static string PathOf(dynamic window)
    {
        try { return Normalize((string)window.Document.Folder.Self.Path); }
        catch
        {
            try
            {
                string loc = (string)window.LocationURL ?? string.Empty;
                return loc.Length == 0 ? string.Empty : Normalize(new Uri(loc).LocalPath);
            }
            catch { return string.Empty; }
        }
    }

    private static string Normalize(string path)
    {
        path = path.Trim();
        // The length check keeps a drive root such as C:\ whole, while C:\Temp\ becomes C:\Temp.
        if (path.Length > 3 && (path.EndsWith('\\') || path.EndsWith('/'))) path = path.TrimEnd('\\', '/');
        // Paths starting with :: are returned unchanged, because GetFullPath would treat them as
        // relative.
        try { return path.StartsWith("::", StringComparison.Ordinal) ? path : Path.GetFullPath(path); }
        catch { return path; }
    }
}
