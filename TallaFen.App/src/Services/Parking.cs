using System.Runtime.InteropServices;
using System.Text.Json;
using TallaFen.Core;
using TallaFen.Native;

namespace TallaFen.Services;

/// <summary>
/// Парковка свёрнутых окон: окно становится прозрачным (WS_EX_LAYERED, альфа 1) и пропускает щелчки
/// (WS_EX_TRANSPARENT), показывается без активации внизу z-порядка и продолжает работать.
/// Список припаркованных окон сохраняется на диск, чтобы после сбоя вернуть их в обычный вид.
/// </summary>
public static class Parking
{
    /// <summary>
    /// hwnd припаркованного окна -> его исходный расширенный стиль и признак развёрнутости.
    /// </summary>
    private static readonly Dictionary<nint, ParkedWindow> Parked = [];

    /// <summary>
    /// Окна, которые только что переставлял сам Parking, -> момент, до которого их события стоит пропускать.
    /// </summary>
    private static readonly Dictionary<nint, DateTime> Quiet = [];

    private const uint RDW_INVALIDATE = 0x0001, RDW_ERASE = 0x0004, RDW_ALLCHILDREN = 0x0080, RDW_FRAME = 0x0400;

    /// <summary>
    /// Запись о припаркованном окне; сериализуется в файл списка.
    /// </summary>
    public sealed record ParkedWindow(long Hwnd, long ExStyle, bool WasMaximized);

    public static bool IsParked(IntPtr hwnd) => Parked.ContainsKey(hwnd);
    public static int Count => Parked.Count;

    public static bool IsQuiet(IntPtr hwnd) => Quiet.TryGetValue(hwnd, out var until) && until > DateTime.UtcNow;

    /// <summary>
    /// Паркует свёрнутое окно. Уже припаркованное, но снова свёрнутое окно просто показывается внизу без активации.
    /// </summary>
    public static bool TryPark(IntPtr hwnd)
    {
        if (Parked.ContainsKey(hwnd))
        {
            // An already parked window that has been minimized again is shown again with
            // SW_SHOWNOACTIVATE and sent to the bottom.
            if (Win32.IsIconic(hwnd))
            {
                Hush(hwnd);
                Win32.ShowWindow(hwnd, 4);
                // Only the z-order changes.
                Win32.SetWindowPos(hwnd, Win32.HWND_BOTTOM, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);
            }
            return true;
        }

        if (!Win32.IsWindow(hwnd) || !Win32.IsIconic(hwnd)) return false;

        var exStyle = Win32.GetExStyle(hwnd);
        // Уже прозрачные (layered) и поверх всех (WS_EX_TOPMOST) окна не трогаем.
        if ((exStyle & Win32.WS_EX_LAYERED) != 0 || (exStyle & 0x8L) != 0) return false;

        var placement = new Win32.WINDOWPLACEMENT { length = Marshal.SizeOf<Win32.WINDOWPLACEMENT>() };
        Win32.GetWindowPlacement(hwnd, ref placement);
        // Read before the style changes, so that Restore can bring back the maximized state later.
        var wasMaximized = (placement.flags & WPF_RESTORETOMAXIMIZED) != 0;

        // SetWindowLongPtr returns the previous style, which can legitimately be zero. The last
        // error is cleared first so that a zero result only counts as failure when an error was
        // actually set.
        Marshal.SetLastPInvokeError(0);
        // WS_EX_TRANSPARENT lets clicks pass through the window.
        if (Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, new IntPtr(exStyle | Win32.WS_EX_LAYERED | Win32.WS_EX_TRANSPARENT)) == IntPtr.Zero
            && Marshal.GetLastPInvokeError() != 0)
            return false;
        // Re-read the style to confirm that the layered bit was applied before any further
        // changes.
        if ((Win32.GetExStyle(hwnd) & Win32.WS_EX_LAYERED) == 0) return false;

        Win32.SetLayeredWindowAttributes(hwnd, 0, 1, Win32.LWA_ALPHA);
        Hush(hwnd);
        Win32.ShowWindow(hwnd, 4);
        Win32.SetWindowPos(hwnd, Win32.HWND_BOTTOM, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);

        // Store the style from before parking, without the added bits, so that Restore can write
        // it back unchanged.
        Parked[hwnd] = new ParkedWindow(hwnd.ToInt64(), exStyle, wasMaximized);
        SaveList();
        return true;
    }

    public static void Unpark(IntPtr hwnd, bool minimize)
    {
        if (!Parked.Remove(hwnd, out var parked)) return;
        Restore(hwnd, parked, minimize);
        SaveList();
    }

    /// <summary>
    /// Поднимает все припаркованные окна наверх z-порядка без активации.
    /// </summary>
    public static void RaiseAll()
    {
        Enforce();
        foreach (var hwnd in Parked.Keys.ToList())
            if (Win32.IsWindow(hwnd)) { Hush(hwnd); Win32.SetWindowPos(hwnd, Win32.HWND_TOP, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE); }
    }

    /// <summary>
    /// Возвращает невидимость припаркованным окнам, у которых кто-то сбросил стиль или прозрачность.
    /// </summary>
    public static void Enforce()
    {
        foreach (var hwnd in Parked.Keys.ToList())
            if (Win32.IsWindow(hwnd) && !Win32.IsIconic(hwnd) && hwnd != _revealed)
            {
                var exStyle = Win32.GetExStyle(hwnd);
                // Hide the window again if either style bit is gone, or if the alpha is not 1.
                if ((exStyle & Win32.WS_EX_LAYERED) == 0 || (exStyle & Win32.WS_EX_TRANSPARENT) == 0
                    || !Win32.GetLayeredWindowAttributes(hwnd, out _, out var alpha, out var flags) || (flags & Win32.LWA_ALPHA) == 0 || alpha != 1)
                {
                    AppLog.Info($"Припаркованное окно стало видимым — снова прячем: {hwnd.ToInt64():X}.");
                    Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, new IntPtr(exStyle | Win32.WS_EX_LAYERED | Win32.WS_EX_TRANSPARENT));
                    Win32.SetLayeredWindowAttributes(hwnd, 0, 1, Win32.LWA_ALPHA);
                }
            }
    }

    /// <summary>
    /// Временно делает припаркованное окно полностью видимым или снова прячет его.
    /// </summary>
    public static void Reveal(IntPtr hwnd, bool on)
    {
        if (!Parked.ContainsKey(hwnd)) return;
        _revealed = on ? hwnd : IntPtr.Zero;
        Win32.SetLayeredWindowAttributes(hwnd, 0, (byte)(on ? 255 : 1), Win32.LWA_ALPHA);
    }

    /// <summary>
    /// Возвращает все припаркованные окна в обычный вид, свёрнутыми.
    /// </summary>
    public static void UnparkAll()
    {
        // Iterate over a snapshot, because the dictionary is cleared afterwards.
        foreach (var (hwnd, parked) in Parked.ToList()) Restore(hwnd, parked, minimize: true);
        Parked.Clear();
        SaveList();
    }

    public static void Forget(IntPtr hwnd)
    {
        if (Parked.Remove(hwnd)) SaveList();
    }

    /// <summary>
    /// Возвращает в обычный вид окна, оставшиеся припаркованными после прошлого запуска.
    /// </summary>
    public static void RecoverAfterCrash()
    {
        try
        {
            if (!File.Exists(AppPaths.ParkedFile)) return;
            var list = JsonSerializer.Deserialize<List<ParkedWindow>>(File.ReadAllText(AppPaths.ParkedFile)) ?? [];
            var restored = 0;
            foreach (var parked in list)
            {
                var hwnd = new IntPtr(parked.Hwnd);
                // Windows whose handles no longer carry both bits are left untouched.
                if (Win32.IsWindow(hwnd) && (Win32.GetExStyle(hwnd) & (Win32.WS_EX_LAYERED | Win32.WS_EX_TRANSPARENT)) == (Win32.WS_EX_LAYERED | Win32.WS_EX_TRANSPARENT))
                {
                    Restore(hwnd, parked, minimize: true);
                    restored++;
                }
            }
            // The file is deleted even when nothing was restored. If parsing throws, the file
            // stays.
            File.Delete(AppPaths.ParkedFile);
            if (restored > 0) AppLog.Warn($"После прошлого сбоя возвращено в обычный вид окон: {restored}.");
        }
        catch (Exception ex)
        {
            AppLog.Warn("parked.json не разобрать: " + ex.Message);
        }
    }

    private static void Restore(IntPtr hwnd, ParkedWindow parked, bool minimize)
    {
        if (!Win32.IsWindow(hwnd)) return;
        Hush(hwnd);
        Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, new IntPtr(parked.ExStyle));
        // Redraw the frame and children so that the restored style is painted right away.
        Win32.RedrawWindow(hwnd, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_FRAME);
        if (minimize)
        {
            var placement = new Win32.WINDOWPLACEMENT { length = Marshal.SizeOf<Win32.WINDOWPLACEMENT>() };
            Win32.GetWindowPlacement(hwnd, ref placement);
            // 7 is SW_SHOWMINNOACTIVE. The restore-to-maximized flag makes a later restore open
            // the window maximized.
            placement.showCmd = 7;
            if (parked.WasMaximized) placement.flags |= WPF_RESTORETOMAXIMIZED;
            SetWindowPlacement(hwnd, ref placement);
            return;
        }
        // When not minimizing, only a maximized window needs another ShowWindow call.
        if (parked.WasMaximized) Win32.ShowWindow(hwnd, Win32.SW_SHOWMAXIMIZED);
    }

    /// <summary>
    /// For 700 ms after this call, IsQuiet returns true. Expired entries stay in the dictionary but
    /// no longer count.
    /// </summary>
    private static void Hush(IntPtr hwnd) => Quiet[hwnd] = DateTime.UtcNow.AddMilliseconds(700);

    private static void SaveList()
    {
        try
        {
            // An empty list removes the file, so that RecoverAfterCrash finds nothing to restore.
            if (Parked.Count == 0)
            {
                if (File.Exists(AppPaths.ParkedFile)) File.Delete(AppPaths.ParkedFile);
                return;
            }
            File.WriteAllText(AppPaths.ParkedFile, JsonSerializer.Serialize(Parked.Values.ToList()));
        }
        catch (Exception ex)
        {
            AppLog.Warn("parked.json не записать: " + ex.Message);
        }
    }

    /// <summary>
    /// Окно, показанное через Reveal; Enforce его не прячет.
    /// </summary>
    private static IntPtr _revealed;

    private const int WPF_RESTORETOMAXIMIZED = 2;

    [DllImport("user32.dll", EntryPoint = "SetWindowPlacement")]
    private static extern bool SetWindowPlacement(IntPtr hWnd, ref Win32.WINDOWPLACEMENT placement);
}
