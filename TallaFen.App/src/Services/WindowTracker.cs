/*
 * Keeps a live list of top-level application windows, each a WindowItem, and acts on single
 * windows when asked. Win event hooks and the shell hook, installed in Start, call RefreshSoon,
 * which folds a burst of events into one Refresh 120 ms later, while a one-second timer refreshes
 * anyway. Each refresh enumerates windows, filters them, adds new items, updates changed ones,
 * drops vanished ones and can add windows a program hid in the tray; ApplyRules then binds name,
 * pin and wide rules from Settings. Windows and _map are always changed together. Activate,
 * Minimize, Close and MoveToNextMonitor act on one item and then ask for a refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using TallaFen.Models;
using TallaFen.Native;

using Bitmap  = System.Windows.Media.Imaging.BitmapSource;
using Imaging = System.Windows.Interop.Imaging;

namespace TallaFen.Services;

/// <summary>Кого показывать в списке: обычные программы с экрана, без всякого мусора.</summary>
public sealed class WindowTracker
{
    /// <summary>
    /// Items are appended as they are found and removed when their window disappears; position in
    /// this list is not the Order that NextOrder maintains.
    /// </summary>
    public List<WindowItem> Windows { get; } = [];
    /// <summary>
    /// Set only by SetActive, which is reached from a foreground event, from a refresh that finds a
    /// tracked foreground window, or from Activate; IsInFront compares against it.
    /// </summary>
    public nint ActiveHwnd { get; private set; }

    /// <summary>В списке что-то изменилось, перерисуй.</summary>
    public event Action? Changed;
    /// <summary>Программа просит внимания (мигает на панели задач).</summary>
    public event Action<WindowItem>? Flashed;
    /// <summary>Значок в трее уже нажат, программа ещё открывает окно.</summary>
    public event Action<WindowItem>? TrayOpening;

    /// <summary>
    /// Handle-to-item index holding the same objects as Windows, tray-hidden windows included; a
    /// handle missing from a refresh pass is removed from both.
    /// </summary>
    private readonly Dictionary<nint, WindowItem> _map = [];
    /// <summary>
    /// Per-process cache for AppOf, keyed by process id and checked against the process start
    /// value, so a reused id with a different start is looked up again.
    /// </summary>
    private readonly Dictionary<uint, (long Start, string App, string Title, string Path)> _apps = [];
    /// <summary>
    /// Keyed by exe path without regard to case; null is stored too, so a file without an
    /// extractable icon is not tried again.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _exeIcons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Windows of this process are skipped during enumeration, so the tracker never lists itself.
    /// </summary>
    private readonly uint _ownPid = (uint)Environment.ProcessId;
    /// <summary>
    /// Polling refresh every second, started in Start and stopped in Stop.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Debounce timer: RefreshSoon restarts it, so events less than 120 ms apart produce a single
    /// Refresh after the last one.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _soon;
    /// <summary>
    /// The delegate is held in a field because a delegate handed only to native code could be
    /// collected while the hook still calls it.
    /// </summary>
    private Win32.WinEventProc? _hookProc;
    /// <summary>
    /// Counter behind NextOrder; it grows by 10 for each new item.
    /// </summary>
    private int _order;

    /// <summary>
    /// Start hooks FOREGROUND and MOVESIZEEND singly and the other two pairs as ranges, so ids
    /// between a range's bounds, such as 0x8002, also arrive and reach the default case of
    /// HandleWinEvent.
    /// </summary>
    private const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    private const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    private const uint EVENT_OBJECT_DESTROY = 0x8001;
    private const uint EVENT_OBJECT_HIDE = 0x8003;
    private const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
    private const int OBJID_WINDOW = 0;

    /// <summary>
    /// wParam codes of the registered SHELLHOOK message; HSHELL_FLASH is HSHELL_REDRAW with the
    /// 0x8000 bit added.
    /// </summary>
    private const int HSHELL_WINDOWCREATED = 1;
    private const int HSHELL_WINDOWDESTROYED = 2;
    private const int HSHELL_REDRAW = 6;
    private const int HSHELL_FLASH = 0x8006;

    private const uint GW_HWNDPREV = 3;
    private const uint GW_OWNER = 4;
    private const long WS_MINIMIZEBOX = 0x00020000L;
    private const long WS_EX_APPWINDOW = 0x00040000L;

    private const int SW_MINIMIZE = 6;
    private const int WM_GETICON = 0x007F;
    private const int ICON_SMALL = 0;
    private const int ICON_BIG = 1;
    private const int ICON_SMALL2 = 2;
    /// <summary>
    /// With this flag SendMessageTimeout gives up at once on a hung window, so a frozen program
    /// cannot stall icon lookup.
    /// </summary>
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const int GCLP_HICON = -14;

    /// <summary>
    /// Only builds the two timers; nothing is hooked or polled until Start.
    /// </summary>
    public WindowTracker()
    {
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Refresh();
        _soon = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _soon.Tick += (_, _) => { _soon.Stop(); Refresh(); };
    }

    /// <summary>
    /// Needs host to have a window handle already, since the shell hook registration and the
    /// message hook both use it. The immediate Refresh fills Windows before the polling timer runs
    /// and before ParkAllMinimized, which only walks items already listed.
    /// </summary>
    public void Start(Window host)
    {
        var handle = new WindowInteropHelper(host).Handle;
        var source = HwndSource.FromHwnd(handle);

        // The handler posts through the host dispatcher, so RefreshSoon and its DispatcherTimer
        // run on the UI thread whichever thread raises Updated.
        TrayIcons.Updated += () => host.Dispatcher.BeginInvoke((Action)RefreshSoon);

        // ShellHook compares incoming messages against this id; if it is zero, ShellHook ignores
        // every message.
        _shellMessage = Win32.RegisterWindowMessage("SHELLHOOK");
        Win32.RegisterShellHookWindow(handle);
        source?.AddHook(ShellHook);

        // With no process or thread filter and WINEVENT_SKIPOWNPROCESS, these out-of-context hooks
        // cover every other process, and their callbacks arrive on this thread through its message
        // loop.
        _hookProc = OnWinEvent;
        Hook(EVENT_SYSTEM_FOREGROUND,    EVENT_SYSTEM_FOREGROUND);
        Hook(EVENT_SYSTEM_MOVESIZEEND,   EVENT_SYSTEM_MOVESIZEEND);
        Hook(EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZEEND);
        Hook(EVENT_OBJECT_DESTROY,       EVENT_OBJECT_HIDE);

        Refresh();
        _timer.Start();

        if (Settings.Current.LiveMinimized)
            ParkAllMinimized();

        // Each returned hook handle goes into _hooks so that Stop can remove it.
        void Hook(uint min, uint max) =>
            _hooks.Add(Win32.SetWinEventHook(min, max, nint.Zero, _hookProc, 0, 0, WINEVENT_SKIPOWNPROCESS));
    }

    /// <summary>
    /// Must get the same host as Start, because the shell hook deregistration uses its handle.
    /// </summary>
    public void Stop(Window host)
    {
        _timer.Stop();
        foreach (var hook in _hooks)
            Win32.UnhookWinEvent(hook);
        _hooks.Clear();
        Win32.DeregisterShellHookWindow(new WindowInteropHelper(host).Handle);
    }

    /// <summary>
    /// Exceptions are logged here instead of escaping into the native callback that called this
    /// method.
    /// </summary>
    private void OnWinEvent(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try { HandleWinEvent(evt, hwnd, idObject, idChild); }
        catch (Exception ex) { AppLog.Error($"Ошибка в событии Windows 0x{evt:X4}: {ex}"); }
    }

    /// <summary>Окно отпустили после перетаскивания или изменения размера.</summary>
    public event Action<nint>? MoveSizeEnded;

    /// <summary>
    /// Only events about a window object itself pass; events for child elements carry another
    /// object or child id, and a zero handle has nothing to look up.
    /// </summary>
    private void HandleWinEvent(uint evt, nint hwnd, int idObject, int idChild)
    {
        if (idObject != OBJID_WINDOW || idChild != 0 || hwnd == nint.Zero)
            return;

        switch (evt)
        {
            case EVENT_SYSTEM_FOREGROUND:
                OnForeground(hwnd);
                break;

            case EVENT_SYSTEM_MOVESIZEEND:
                MoveSizeEnded?.Invoke(hwnd);
                RefreshSoon();
                break;

            case EVENT_SYSTEM_MINIMIZESTART:
                // With LiveMinimized on, each minimize gets its own one-shot 350 ms timer; when it
                // fires, the window is parked only if it is still minimized and still tracked, so
                // a window restored within the delay is left alone.
                if (Settings.Current.LiveMinimized && !Parking.IsQuiet(hwnd))
                {
                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        if (Win32.IsIconic(hwnd) && _map.ContainsKey(hwnd))
                            Parking.TryPark(hwnd);
                        RefreshSoon();
                    };
                    timer.Start();
                }
                // Also refreshes right away, so the minimized state shows without waiting for the
                // delayed park.
                RefreshSoon();
                break;

            case EVENT_OBJECT_DESTROY:
                // Destroy events fire for many objects; only a tracked handle causes work, and
                // Parking forgets it before the refresh removes the item.
                if (_map.ContainsKey(hwnd))
                {
                    Parking.Forget(hwnd);
                    RefreshSoon();
                }
                break;

            // Reached by MINIMIZEEND, OBJECT_HIDE and any other id inside the hooked ranges.
            default:
                RefreshSoon();
                break;
        }
    }

    /// <summary>
    /// A parked window coming to the foreground is unparked unless Parking.IsQuiet reports it; a
    /// tracked window also loses its attention flag and becomes active.
    /// </summary>
    private void OnForeground(nint hwnd)
    {
        if (Parking.IsParked(hwnd) && !Parking.IsQuiet(hwnd))
            Parking.Unpark(hwnd, false);

        if (_map.TryGetValue(hwnd, out var item))
        {
            item.Attention = false;
            SetActive(hwnd);
        }

        RefreshSoon();
    }

    /// <summary>
    /// Message hook on the host window; it returns zero and never sets handled, so the host still
    /// processes every message.
    /// </summary>
    private nint ShellHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != _shellMessage || _shellMessage == 0)
            return nint.Zero;

        switch (wParam.ToInt32())
        {
            case HSHELL_FLASH:
                // lParam is the flashing window. A flash from the window already in front is
                // ignored; otherwise Attention stays set until OnForeground or Activate clears it.
                if (_map.TryGetValue(lParam, out var flashed) && lParam != Win32.GetForegroundWindow())
                {
                    flashed.Attention = true;
                    Flashed?.Invoke(flashed);
                    Changed?.Invoke();
                }
                break;

            case HSHELL_WINDOWCREATED:
            case HSHELL_WINDOWDESTROYED:
            case HSHELL_REDRAW:
                RefreshSoon();
                break;
        }

        return nint.Zero;
    }

    /// <summary>
    /// Only the item whose handle matches ends up active, none if the handle is untracked; becoming
    /// active also clears Busy.
    /// </summary>
    private void SetActive(nint hwnd)
    {
        ActiveHwnd = hwnd;
        foreach (var w in Windows)
        {
            w.IsActive = w.Hwnd == hwnd;
            if (w.IsActive)
                w.Busy = false;
        }
    }

    /// <summary>Обновить список чуть погодя, собрав несколько событий подряд в одно обновление.</summary>
    public void RefreshSoon()
    {
        _soon.Stop();
        _soon.Start();
    }

    public void Refresh()
    {
        // _primed is set after the first pass even if it throws, so explorer.exe windows already
        // open at startup are not scheduled but later ones are.
        try { RefreshCore(); }
        finally
        {
            _primed = true;
        }
    }

    private bool _primed;

    /// <summary>
    /// Every handle accepted in this pass, tray windows included, goes into seen; afterwards
    /// anything in _map but not in seen is removed, and Changed fires at most once per pass.
    /// </summary>
    private void RefreshCore()
    {
        Parking.Enforce();

        var settings = Settings.Current;
        var monitors = Monitors.All();
        var seen = new HashSet<nint>();
        var changed = false;

        // The callback returns true on every branch, so enumeration always covers all top-level
        // windows.
        Win32.EnumWindows((hwnd, _) =>
        {
            if (!IsCandidate(hwnd, settings.HideJunk))
                return true;

            Win32.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == _ownPid)
                return true;

            var (app, appTitle, path) = AppOf(hwnd, pid);
            // Exclusions match the lowercase exe file name without regard to case; an exclusion
            // with App "notepad.exe" hides every window of that program.
            if (settings.Exclusions.Any(e => string.Equals(e.App, app, StringComparison.OrdinalIgnoreCase)))
                return true;

            seen.Add(hwnd);

            if (!_map.TryGetValue(hwnd, out var item))
            {
                // NextOrder runs before the item is appended, so grouping looks only at windows
                // already listed.
                item = new WindowItem(hwnd, pid, app, appTitle, path)
                {
                    Order = NextOrder(app),
                };
                item.Icon = IconOf(hwnd, path);
                _map[hwnd] = item;
                Windows.Add(item);
                changed = true;

                if (_primed && app == "explorer.exe")
                    ExplorerDuplicates.Schedule(hwnd);
            }

            var title = Win32.GetTitle(hwnd);
            // A parked window counts as minimized even when IsIconic is false.
            var minimized = Win32.IsIconic(hwnd) || Parking.IsParked(hwnd);
            var monitor = Monitors.NumberOf(hwnd, monitors);

            // An item that was in the tray and is now a normal visible window always takes this
            // branch, so InTray is cleared.
            if (item.Title != title || item.IsMinimized != minimized || item.Monitor != monitor || item.InTray)
            {
                item.Title = title;
                item.IsMinimized = minimized;
                item.Monitor = monitor;
                item.InTray = false;
                changed = true;
            }
            return true;
        }, nint.Zero);

        // Runs after the main pass so seen already holds the visible windows whose processes
        // AddTrayWindows must skip.
        if (settings.TrayWindows)
            changed |= AddTrayWindows(settings, monitors, seen);

        // ToList copies the keys first because the loop removes entries from _map.
        foreach (var hwnd in _map.Keys.Where(h => !seen.Contains(h)).ToList())
        {
            var gone = _map[hwnd];
            _map.Remove(hwnd);
            Windows.Remove(gone);
            Parking.Forget(hwnd);
            changed = true;
        }

        // ApplyRules also binds name rules and may write to settings through Settings.Touch.
        if (ApplyRules())
            changed = true;

        // When the real foreground window is tracked, ActiveHwnd follows it; an untracked
        // foreground window leaves the previous active item as it is.
        var foreground = Win32.GetForegroundWindow();
        if (_map.ContainsKey(foreground) && foreground != ActiveHwnd)
            SetActive(foreground);

        if (changed)
            Changed?.Invoke();
    }

    // Окна, которые программа спрятала в трей: по одному, самому большому, на процесс без видимых окон.
    private bool AddTrayWindows(AppSettings settings, IReadOnlyList<MonitorInfo> monitors, HashSet<nint> seen)
    {
        // A process with any window listed in this pass is skipped, so a program showing even one
        // window gets no tray entry.
        var visiblePids = new HashSet<uint>(_map.Where(p => seen.Contains(p.Key)).Select(p => p.Value.Pid));
        // For each process id, the largest qualifying hidden window found so far and its area.
        var best = new Dictionary<uint, (nint Hwnd, int Area)>();

        Win32.EnumWindows((hwnd, _) =>
        {
            if (!Win32.IsHiddenByApp(hwnd) || Win32.GetWindow(hwnd, GW_OWNER) != nint.Zero)
                return true;

            var style = Win32.GetStyle(hwnd);
            var exStyle = Win32.GetExStyle(hwnd);
            // The same style filters as IsCandidate, plus a required minimize box.
            if ((style & WS_MINIMIZEBOX) == 0
                || (exStyle & Win32.WS_EX_TOOLWINDOW) != 0 && (exStyle & WS_EX_APPWINDOW) == 0
                || (exStyle & Win32.WS_EX_NOACTIVATE) != 0)
                return true;

            var cls = Win32.GetClassName(hwnd);
            var title = Win32.GetTitle(hwnd);
            if (string.IsNullOrWhiteSpace(title) || title == "Hidden Window" || JunkClasses.Contains(cls) || TrayJunkClasses.Contains(cls)
                || cls.StartsWith("HwndWrapper[PowerToys", StringComparison.OrdinalIgnoreCase))
                return true;

            // length has to be set before the call. rcNormalPosition is the restored rectangle;
            // windows narrower than 300 or shorter than 200 are skipped. For example, 800 by 600
            // gives area 480000 and qualifies, while 1200 by 150 is rejected despite its width.
            var placement = new Win32.WINDOWPLACEMENT { length = Marshal.SizeOf<Win32.WINDOWPLACEMENT>() };
            Win32.GetWindowPlacement(hwnd, ref placement);
            var rect = placement.rcNormalPosition;
            var area = (rect.Right - rect.Left) * (rect.Bottom - rect.Top);
            if (rect.Right - rect.Left < 300 || rect.Bottom - rect.Top < 200)
                return true;

            Win32.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == _ownPid || visiblePids.Contains(pid))
                return true;

            // The comparison is strict, so on equal areas the window found first is kept.
            if (!best.TryGetValue(pid, out var found) || area > found.Area)
                best[pid] = (hwnd, area);
            return true;
        }, nint.Zero);

        var changed = false;
        // A process's chosen window is listed only if TrayIcons.Find returns a name; that name is
        // stored on the item so Activate can click the icon later.
        foreach (var (pid, pick) in best)
        {
            var hwnd = pick.Hwnd;
            var (app, appTitle, path) = AppOf(hwnd, pid);
            if (TrayJunkApps.Contains(app) || settings.Exclusions.Any(e => string.Equals(e.App, app, StringComparison.OrdinalIgnoreCase)))
                continue;

            var trayName = TrayIcons.Find(appTitle, app, Win32.GetTitle(hwnd));
            if (trayName == null)
                continue;

            seen.Add(hwnd);
            if (!_map.TryGetValue(hwnd, out var item))
            {
                item = new WindowItem(hwnd, pid, app, appTitle, path) { Order = NextOrder(app) };
                item.Icon = IconOf(hwnd, path);
                _map[hwnd] = item;
                Windows.Add(item);
                changed = true;
            }

            var title = Win32.GetTitle(hwnd);
            item.TrayName = trayName;
            // Tray items are always shown as not minimized.
            if (!item.InTray || item.Title != title || item.IsMinimized)
            {
                item.Title = title;
                item.IsMinimized = false;
                item.InTray = true;
                item.Monitor = Monitors.NumberOf(hwnd, monitors);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Checks stop at the first rejection. WS_EX_APPWINDOW overrides the tool-window, owned and
    /// no-activate rejections but not the class list. With hideJunk off, any visible, uncloaked
    /// window passing those checks is accepted, even one without a title.
    /// </summary>
    private static bool IsCandidate(nint hwnd, bool hideJunk)
    {
        if (!Win32.IsWindowVisible(hwnd) || Win32.IsCloaked(hwnd))
            return false;

        var exStyle = Win32.GetExStyle(hwnd);
        var appWindow = (exStyle & WS_EX_APPWINDOW) != 0;
        if ((exStyle & Win32.WS_EX_TOOLWINDOW) != 0 && !appWindow)
            return false;
        if (Win32.GetWindow(hwnd, GW_OWNER) != nint.Zero && !appWindow)
            return false;
        if ((exStyle & Win32.WS_EX_NOACTIVATE) != 0 && !appWindow)
            return false;
        if (JunkClasses.Contains(Win32.GetClassName(hwnd)))
            return false;

        if (!hideJunk)
            return true;

        if (string.IsNullOrWhiteSpace(Win32.GetTitle(hwnd)))
            return false;

        // A minimized window skips the size check, so a titled minimized window is accepted at any
        // size.
        if (!Win32.IsIconic(hwnd))
        {
            var bounds = Win32.GetVisibleBounds(hwnd);
            // A 40 by 600 strip is rejected for its width; 48 by 32 passes.
            if (bounds.Width < 48 || bounds.Height < 32)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the lowercase exe file name, a display title and the full path.
    /// applicationframehost.exe is never cached, because the app it hosts depends on the window:
    /// the first child window owned by another process names the real app, and if none is found or
    /// its path is empty, the host's file name and the window title are returned.
    /// </summary>
    private (string App, string Title, string Path) AppOf(nint hwnd, uint pid)
    {
        var start = Win32.GetProcessStart(pid);
        if (_apps.TryGetValue(pid, out var cached) && cached.Start == start && cached.App != "applicationframehost.exe")
            return (cached.App, cached.Title, cached.Path);

        // An unreadable path becomes empty, giving the app name "unknown" and the description "?".
        var path = Win32.GetProcessPath(pid) ?? string.Empty;
        var file = Path.GetFileName(path).ToLowerInvariant();

        if (file == "applicationframehost.exe")
        {
            uint inner = 0;
            Win32.EnumChildWindows(hwnd, (child, _) =>
            {
                Win32.GetWindowThreadProcessId(child, out var childPid);
                if (childPid != pid)
                {
                    inner = childPid;
                    return false;
                }
                return true;
            }, nint.Zero);

            if (inner != 0)
            {
                var innerPath = Win32.GetProcessPath(inner);
                if (!string.IsNullOrEmpty(innerPath))
                    return (Path.GetFileName(innerPath).ToLowerInvariant(), Describe(innerPath), innerPath);
            }
            return (file, Win32.GetTitle(hwnd), path);
        }

        (string App, string Title, string Path) result = (file.Length > 0 ? file : "unknown", Describe(path), path);
        _apps[pid] = (start, result.App, result.Title, result.Path);
        return result;
    }

    /// <summary>
    /// Prefers FileDescription, then ProductName, then the file name without extension, so a path
    /// ending in app.exe with neither field set gives "app"; an exception while reading version
    /// info also falls back to the file name.
    /// </summary>
    private static string Describe(string path)
    {
        if (string.IsNullOrEmpty(path))
            return "?";
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            var text = !string.IsNullOrWhiteSpace(info.FileDescription) ? info.FileDescription
                     : !string.IsNullOrWhiteSpace(info.ProductName) ? info.ProductName
                     : null;
            if (!string.IsNullOrWhiteSpace(text))
                return text.Trim();
        }
        catch
        {
        }
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Without KeepGrouped, orders rise by 10 per new item. With it, the new item goes just after
    /// the last window of the same app: every higher order moves up 10 and the new item gets that
    /// order plus 5. With A=10, B=20, A=30, C=40, a new A gets 35 and C becomes 50.
    /// </summary>
    private int NextOrder(string app)
    {
        _order += 10;
        if (!Settings.Current.KeepGrouped)
            return _order;

        var same = Windows.Where(w => w.App == app).OrderBy(w => w.Order).LastOrDefault();
        if (same == null)
            return _order;

        foreach (var later in Windows.Where(w => w.Order > same.Order))
            later.Order += 10;
        return same.Order + 5;
    }

    /// <summary>
    /// After binding name rules, sets each item's Name, IsPinned and IsWide; a window matching any
    /// pin or wide rule is pinned or wide. Returns true if any item changed.
    /// </summary>
    public bool ApplyRules()
    {
        var settings = Settings.Current;
        var changed = false;
        BindNames();

        foreach (var w in Windows)
        {
            var name = w.NameRule?.Name ?? string.Empty;
            var pinned = settings.Pins.Any(p => Fits(w, p.App, p.Fragment));
            var wide = settings.Wides.Any(p => Fits(w, p.App, p.Fragment));
            if (w.Name != name || w.IsPinned != pinned || w.IsWide != wide)
            {
                w.Name = name;
                w.IsPinned = pinned;
                w.IsWide = wide;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Gives each window at most one NameRule and, through taken, each rule to at most one window,
    /// in passes of falling priority: a still-valid binding or a rule recorded for this handle and
    /// app; for a window with a project, a rule whose cleaned fragment equals it; then any rule
    /// that Fits. Within a pass, windows earlier in Windows win a contested rule.
    /// </summary>
    private void BindNames()
    {
        var names = Settings.Current.Names;
        var taken = new HashSet<NameRule>();

        foreach (var item in Windows)
        {
            // A binding is dropped when its rule has left settings or no longer Holds for the
            // window.
            if (item.NameRule is { } rule && (!names.Contains(rule) || !Holds(item, rule)))
                item.NameRule = null;

            item.NameRule ??= names.FirstOrDefault(r =>
                r.Hwnd == item.Hwnd.ToInt64() && string.Equals(r.App, item.App, StringComparison.OrdinalIgnoreCase)
                && !taken.Contains(r) && Holds(item, r));

            if (item.NameRule is { } bound)
                taken.Add(bound);
        }

        foreach (var item in Windows.Where(w => w.NameRule == null && ProjectOf(w) != null))
        {
            var project = DefaultFragment(item);
            item.NameRule = names.FirstOrDefault(r =>
                !taken.Contains(r) && string.Equals(r.App, item.App, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Clean(r.Fragment), project, StringComparison.OrdinalIgnoreCase));
            if (item.NameRule is { } bound)
                taken.Add(bound);
        }

        foreach (var item in Windows.Where(w => w.NameRule == null))
        {
            item.NameRule = names.FirstOrDefault(r => !taken.Contains(r) && Fits(item, r.App, r.Fragment));
            if (item.NameRule is { } bound)
                taken.Add(bound);
        }

        // Bound rules are updated in place: the current handle is recorded so this window is
        // matched first next time, and a rule on a window with a project becomes a project rule.
        // Settings.Touch marks each change.
        foreach (var item in Windows)
        {
            var rule = item.NameRule;
            if (rule == null)
                continue;

            if (rule.Hwnd != item.Hwnd.ToInt64())
            {
                rule.Hwnd = item.Hwnd.ToInt64();
                Settings.Touch();
            }
            // A rule with fragment "main.cs" bound to a code.exe window titled "main.cs - TallaFen
            // - Editor" becomes fragment "TallaFen" with ByProject set.
            if (!rule.ByProject && ProjectOf(item) != null)
            {
                rule.Fragment = DefaultFragment(item);
                rule.ByProject = true;
                Settings.Touch();
            }
        }
    }

    /// <summary>
    /// A project rule holds only while it still Fits; a non-project rule, or any rule on a window
    /// without a project, always holds.
    /// </summary>
    private static bool Holds(WindowItem w, NameRule rule) =>
        !rule.ByProject || ProjectOf(w) == null || Fits(w, rule.App, rule.Fragment);

    /// <summary>
    /// The project is the second-to-last " - " part of the title, with a leading ● and spaces
    /// trimmed. Example: "main.cs - TallaFen - Editor" gives "TallaFen". A title with fewer than
    /// two parts gives null.
    /// </summary>
    public static string? ProjectOf(WindowItem w)
    {
        // Only executables in CodeEditors have a project; any other app gives null at once.
        if (!CodeEditors.Contains(w.App))
            return null;
        // Empty pieces are dropped and the rest trimmed, so stray separators do not count as
        // parts.
        var parts = w.Title.Split(" - ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
            return null;
        return parts[^2].TrimStart('●', ' ');
    }

    /// <summary>
    /// Uses the bound rule while settings still contain it; otherwise the first rule that Fits,
    /// without the one-window-per-rule limit of BindNames.
    /// </summary>
    public static NameRule? RuleFor(WindowItem w)
    {
        var rule = w.NameRule;
        if (rule == null || !Settings.Current.Names.Contains(rule))
            return Settings.Current.Names.FirstOrDefault(r => Fits(w, r.App, r.Fragment));
        return rule;
    }

    public static PinRule? PinFor(WindowItem w) =>
        Settings.Current.Pins.FirstOrDefault(p => Fits(w, p.App, p.Fragment));

    public static PinRule? WideFor(WindowItem w) =>
        Settings.Current.Wides.FirstOrDefault(p => Fits(w, p.App, p.Fragment));

    /// <summary>
    /// The app must match without regard to case, and the fragment must be a case-insensitive
    /// substring of the title after both pass through Clean; an empty fragment matches every window
    /// of that app.
    /// </summary>
    private static bool Fits(WindowItem w, string app, string fragment) =>
        string.Equals(w.App, app, StringComparison.OrdinalIgnoreCase)
        && Clean(w.Title).Contains(Clean(fragment), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes left-to-right and right-to-left marks, then each bracketed or parenthesised number
    /// with the whitespace before it, then trims; "Inbox (3) - Mail" gives "Inbox - Mail" and "Chat
    /// [12]" gives "Chat".
    /// </summary>
    public static string Clean(string title) =>
        Regex.Replace(title.Replace("\u200E", "").Replace("\u200F", ""), @"\s*[(\[]\d+[)\]]", "").Trim();

    /// <summary>
    /// A fragment is returned only when the app has more than one tracked window; with one window
    /// the empty fragment, which Fits every window of the app, is enough.
    /// </summary>
    public string KeyFragment(WindowItem w)
    {
        if (Windows.Count(o => string.Equals(o.App, w.App, StringComparison.OrdinalIgnoreCase)) > 1)
            return DefaultFragment(w);
        return string.Empty;
    }

    /// <summary>
    /// Starts from the project or the trimmed title and cuts at the first separator, tried as em
    /// dash, hyphen, then bar; a separator whose first occurrence is at the start is passed over.
    /// The text is then cleaned and capped at 40 characters, so "Report.docx - Word" gives
    /// "Report.docx".
    /// </summary>
    public static string DefaultFragment(WindowItem w)
    {
        var text = ProjectOf(w) ?? w.Title.Trim();
        foreach (var separator in new[] { " — ", " - ", " | " })
        {
            var at = text.IndexOf(separator, StringComparison.Ordinal);
            if (at > 0)
            {
                text = text.Substring(0, at);
                break;
            }
        }
        text = Clean(text);
        return text.Length <= 40 ? text : text.Substring(0, 40);
    }

    /// <summary>
    /// Parks each tracked window that is minimized right now; Start calls it when LiveMinimized is
    /// on.
    /// </summary>
    public void ParkAllMinimized()
    {
        foreach (var item in Windows.Where(w => Win32.IsIconic(w.Hwnd)))
            Parking.TryPark(item.Hwnd);
    }

    /// <summary>
    /// A tray item whose window is still hidden is opened by clicking its tray icon; any other
    /// window is restored if minimized and then brought to the foreground.
    /// </summary>
    public void Activate(WindowItem item)
    {
        var hwnd = item.Hwnd;
        item.Attention = false;
        if (Parking.IsParked(hwnd))
            Parking.Unpark(hwnd, false);

        if (item.InTray && Win32.IsHiddenByApp(hwnd))
        {
            // A fresh lookup is tried first, with the name saved during refresh as the fallback.
            var name = TrayIcons.Find(item.AppTitle, item.App, item.Title) ?? item.TrayName;
            if (name == null)
            {
                AppLog.Warn("Значок в трее не найден: " + item.App + ".");
                return;
            }
            // An icon clicked a moment ago is not clicked again; TrayOpening listeners learn that
            // the program is still opening.
            if (TrayIcons.ClickedRecently(name))
            {
                AppLog.Info("Окно из трея: «" + item.Title + "» — значок уже нажат, ждём, пока программа откроет окно.");
                TrayOpening?.Invoke(item);
                return;
            }

            AppLog.Info($"Окно из трея: «{item.Title}» ({item.App}) — нажимаем значок «{name}».");
            // On success the callback polls up to 80 times at 25 ms, about two seconds, for the
            // window to show, blocking whichever thread runs it, then returns to the UI thread; if
            // the window is visible by then, Activate runs again and takes the normal foreground
            // path.
            TrayIcons.Click(name, hwnd, ok =>
            {
                if (!ok)
                {
                    AppLog.Warn("Значок «" + name + "» в трее не нажался.");
                    return;
                }
                for (var i = 0; i < 80 && Win32.IsHiddenByApp(hwnd); i++)
                    Thread.Sleep(25);
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    RefreshSoon();
                    if (!Win32.IsHiddenByApp(hwnd))
                        Activate(item);
                }));
            });
            return;
        }

        if (Win32.IsIconic(hwnd))
            Win32.ShowWindow(hwnd, Win32.SW_RESTORE);

        // Windows restricts which process may take the foreground, so this thread's input is
        // attached to the foreground thread, and SetForegroundWindow is retried after empty input
        // if the first try fails; the attachment is undone in finally, and only if it succeeded.
        var foregroundThread = Win32.GetWindowThreadProcessId(Win32.GetForegroundWindow(), out _);
        var ownThread = Win32.GetCurrentThreadId();
        var attached = foregroundThread != ownThread && Win32.AttachThreadInput(ownThread, foregroundThread, true);
        try
        {
            Win32.SetWindowPos(hwnd, Win32.HWND_TOP, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_SHOWWINDOW);
            Win32.BringWindowToTop(hwnd);
            if (!Win32.SetForegroundWindow(hwnd) || Win32.GetForegroundWindow() != hwnd)
            {
                Win32.SendEmptyInput();
                Win32.SetForegroundWindow(hwnd);
            }
            if (Win32.GetForegroundWindow() != hwnd)
                AppLog.Warn($"Windows не дала вывести на передний план «{item.Title}» ({item.App}).");
        }
        finally
        {
            if (attached)
                Win32.AttachThreadInput(ownThread, foregroundThread, false);
        }

        // The item is marked active even if the foreground change failed.
        SetActive(hwnd);
        Changed?.Invoke();
    }

    /// <summary>
    /// True only for the active item when it is not in the tray, minimized, parked or hidden by its
    /// app, and no other window above it overlaps it.
    /// </summary>
    public bool IsInFront(WindowItem item)
    {
        var hwnd = item.Hwnd;
        return hwnd == ActiveHwnd && !item.InTray && !Win32.IsIconic(hwnd) && !Parking.IsParked(hwnd)
               && !Win32.IsHiddenByApp(hwnd) && !HasWindowAbove(hwnd);
    }

    /// <summary>
    /// Returns whether the window is minimized right after the request, which a program may refuse
    /// or delay.
    /// </summary>
    public bool Minimize(WindowItem item)
    {
        Win32.ShowWindow(item.Hwnd, SW_MINIMIZE);
        RefreshSoon();
        return Win32.IsIconic(item.Hwnd);
    }

    public static bool HasWindowAbove(nint hwnd) => WindowAbove(hwnd) != nint.Zero;

    /// <summary>
    /// Walks z-order upward and returns the first window that is visible, not cloaked, minimized or
    /// parked, not from this process or a taskbar, larger than 50 by 50 and overlapping hwnd's
    /// rectangle, or zero if none; a 40-pixel-wide overlapping popup is ignored.
    /// </summary>
    public static nint WindowAbove(nint hwnd)
    {
        Win32.GetWindowRect(hwnd, out var rect);
        var ownPid = (uint)Environment.ProcessId;
        for (var above = Win32.GetWindow(hwnd, GW_HWNDPREV); above != nint.Zero; above = Win32.GetWindow(above, GW_HWNDPREV))
        {
            if (!Win32.IsWindowVisible(above) || Win32.IsCloaked(above) || Win32.IsIconic(above) || Parking.IsParked(above))
                continue;

            Win32.GetWindowThreadProcessId(above, out var pid);
            if (pid == ownPid || Win32.GetClassName(above) is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
                continue;

            Win32.GetWindowRect(above, out var other);
            if (other.Left < rect.Right && other.Right > rect.Left && other.Top < rect.Bottom && other.Bottom > rect.Top
                && other.Right - other.Left > 50 && other.Bottom - other.Top > 50)
                return above;
        }
        return nint.Zero;
    }

    /// <summary>
    /// Walks z-order upward from lower and reports whether upper is met; visibility and overlap are
    /// not considered, and equal handles give false.
    /// </summary>
    public static bool IsAbove(nint upper, nint lower)
    {
        for (var w = Win32.GetWindow(lower, GW_HWNDPREV); w != nint.Zero; w = Win32.GetWindow(w, GW_HWNDPREV))
        {
            if (w == upper)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The monitor number is used as 1-based: current - 1 indexes the source and current % Count
    /// the next monitor, wrapping round. With three monitors, a window on 3 moves from monitors[2]
    /// to monitors[0]. Returns the target's Number, or null with fewer than two monitors or when
    /// the move fails.
    /// </summary>
    public int? MoveToNextMonitor(WindowItem item)
    {
        var hwnd = item.Hwnd;
        var monitors = Monitors.All();
        if (monitors.Count < 2)
            return null;

        // Unparking and restoring come first so the window has a normal position to move; a window
        // hidden by its app is not restored.
        if (Parking.IsParked(hwnd))
            Parking.Unpark(hwnd, false);
        if (Win32.IsIconic(hwnd) && !Win32.IsHiddenByApp(hwnd))
            Win32.ShowWindow(hwnd, Win32.SW_RESTORE);

        var current = Monitors.NumberOf(hwnd, monitors);
        var target = monitors[current % monitors.Count];
        if (!Monitors.MoveWindow(hwnd, monitors[current - 1], target))
            return null;

        Activate(item);
        RefreshSoon();
        return target.Number;
    }

    public bool Close(WindowItem item)
    {
        // Unlike the other callers, Close passes true to Unpark.
        if (Parking.IsParked(item.Hwnd))
            Parking.Unpark(item.Hwnd, true);

        // WM_CLOSE is posted, not sent, so a hung program cannot block this thread; success only
        // means the message was queued, not that the window closed.
        var posted = Win32.PostMessage(item.Hwnd, Win32.WM_CLOSE, nint.Zero, nint.Zero);
        if (!posted)
            AppLog.Info($"Окно «{item.Title}» ({item.App}) не приняло просьбу закрыться, код {Marshal.GetLastWin32Error()} (5 — запущено от администратора).");
        RefreshSoon();
        return posted;
    }

    /// <summary>
    /// Asks the window for its big, small2 and small icons, 100 ms each, then the class icon, then
    /// the exe icon. Window and class icon handles are converted without being destroyed; only
    /// handles from ExtractIconEx are destroyed.
    /// </summary>
    private ImageSource? IconOf(nint hwnd, string path)
    {
        var icon = nint.Zero;
        foreach (var size in new[] { ICON_BIG, ICON_SMALL2, ICON_SMALL })
        {
            if (Win32.SendMessageTimeout(hwnd, WM_GETICON, size, nint.Zero, SMTO_ABORTIFHUNG, 100, out icon) != nint.Zero && icon != nint.Zero)
                break;
            // Reset so that a value left in icon by a failed call is not used.
            icon = nint.Zero;
        }

        if (icon == nint.Zero)
            icon = Win32.GetClassLongPtr(hwnd, GCLP_HICON);

        if (icon != nint.Zero && FromHandle(icon, false) is { } image)
            return image;

        return ExeIcon(path);
    }

    /// <summary>
    /// Extracts the file's first large icon, converts it and destroys the native handle; the
    /// result, null included, is cached by path.
    /// </summary>
    public ImageSource? ExeIcon(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        if (_exeIcons.TryGetValue(path, out var cached))
            return cached;

        ImageSource? image = null;
        var large = new nint[1];
        if (Win32.ExtractIconEx(path, 0, large, null, 1) > 0 && large[0] != nint.Zero)
            image = FromHandle(large[0], true);

        _exeIcons[path] = image;
        return image;
    }

    /// <summary>
    /// Freezing makes the bitmap immutable and usable from any thread; a conversion error gives
    /// null, and destroy releases the handle either way.
    /// </summary>
    private static ImageSource? FromHandle(nint handle, bool destroy)
    {
        try
        {
            Bitmap bitmap = Imaging.CreateBitmapSourceFromHIcon(handle, Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (destroy)
                Win32.DestroyIcon(handle);
        }
    }

    /// <summary>
    /// Zero until Start registers SHELLHOOK.
    /// </summary>
    private int _shellMessage;

    /// <summary>
    /// Win event hook handles added in Start and removed in Stop.
    /// </summary>
    private readonly List<nint> _hooks = [];

    /// <summary>
    /// Window classes never listed, checked without regard to case by IsCandidate and
    /// AddTrayWindows; they include the desktop and taskbar windows.
    /// </summary>
    private static readonly HashSet<string> JunkClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "Windows.UI.Core.CoreWindow", "XamlExplorerHostIslandWindow",
        "TopLevelWindowForOverflowXamlIsland", "NotifyIconOverflowWindow",
        "ForegroundStaging", "MultitaskingViewFrame",
        "Windows.Internal.Shell.TabProxyWindow",
    };

    /// <summary>
    /// Classes skipped only when looking for windows hidden in the tray.
    /// </summary>
    private static readonly HashSet<string> TrayJunkClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "ConsoleWindowClass", "OperationStatusWindow",
        "MS_WebcheckMonitor", "TtkMonitorClass", "CrossDeviceResumeWindowClass"
    };

    /// <summary>
    /// Checked after a process's largest hidden window has been picked, so a process on this list
    /// gets no tray entry at all.
    /// </summary>
    private static readonly HashSet<string> TrayJunkApps =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "explorer.exe", "applicationframehost.exe", "textinputhost.exe", "shellexperiencehost.exe",
            "searchhost.exe", "startmenuexperiencehost.exe", "systemsettings.exe", "lockapp.exe",
            "widgets.exe", "crossdeviceresume.exe", "msedgewebview2.exe",
            "conhost.exe", "cmd.exe"
        };

    // Редакторы кода: проект берём из заголовка окна.
    private static readonly HashSet<string> CodeEditors =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "code.exe", "code - insiders.exe", "cursor.exe", "windsurf.exe", "vscodium.exe"
        };
}
