using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using TallaFen.Models;
using TallaFen.Native;

namespace TallaFen.Services;

/// <summary>
/// Глобальные жесты мыши: щелчок с модификаторами, двойной щелчок или клик по пустому
/// рабочему столу — а переключатель тут как тут. Ловим через мышиный хук
/// (WH_MOUSE_LL), потому что клик почти всегда отдают другому окну. Хук только считает
/// и отдает событие: всем своим уходим в поток диспетчера.
/// </summary>
public sealed class MouseGestures
{
    /// <summary>
    /// Raised on the dispatcher thread with the screen point of the click that fired the gesture or
    /// desktop click.
    /// </summary>
    public event Action<Point>? Triggered;

    public void Start()
    {
        // A second Start keeps the existing hook instead of installing another one.
        if (_hook != nint.Zero) return;
        using var module = System.Diagnostics.Process.GetCurrentProcess().MainModule;
        // Thread id 0 makes the hook global, which is why it needs a module handle of this
        // process.
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
        if (_hook == nint.Zero)
            AppLog.Warn("Жесты мыши не включились: код " + Marshal.GetLastWin32Error());
    }

    public void Stop()
    {
        // The handle is cleared so a later Start can hook again.
        if (_hook != nint.Zero) { UnhookWindowsHookEx(_hook); _hook = nint.Zero; }
    }

    /// <summary>Режим записи: ближайший щелчок уходит в колбэк и уже не срабатывает.</summary>
    public void BeginCapture(Action<MouseBinding> done)
    {
        // A capture already running ends first, so its callback gets null and its timers stop
        // before the new ones start.
        CancelCapture();
        _capture = done;
        // Не записали жест за 15 секунд — режим выключается сам, не оставляя хук
        // в состоянии «глотаю чужие клики».
        _captureTimeout = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        { Interval = TimeSpan.FromSeconds(15) };
        _captureTimeout.Tick += (_, _) => FinishCapture(null);
        _captureTimeout.Start();
    }

    public void CancelCapture() => FinishCapture(null);

    public bool IsCapturing => _capture != null;

    /// <summary>Захват завершен — жестом, таймаутом или отменой: гасим все таймеры записи.</summary>
    private void FinishCapture(MouseBinding? result)
    {
        _captureTimeout?.Stop();
        _captureTimeout = null;
        _pendingTimer?.Stop();
        _pendingTimer = null;
        _pending = null;
        // The callback is cleared before it runs, so the callback may start a new capture; on
        // timeout or cancel it receives null.
        var done = _capture;
        _capture = null;
        done?.Invoke(result!);
    }

    /// <summary>
    /// Жесты мыши бывают двойными: два одиночных щелчка, между которыми
    /// не прошло и времени двойного щелчка.
    /// </summary>
    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        try
        {
            if (code >= 0)
            {
                var msg = (int)wParam;
                // The empty-desktop check waits for the button release, so the icon list has
                // already handled the press.
                if (msg == WM_LBUTTONUP && _desktopDown != null)
                {
                    var (list, pt, time) = _desktopDown.Value;
                    _desktopDown = null;
                    _dispatcher.BeginInvoke(() => CheckDesktopClick(list, pt, time));
                }

                // Проглоченное нажатие не должно оставить за собой одинокое отпускание —
                // его тоже глотаем, иначе окно под курсором получит полщелчка.
                if (_swallowUp != 0 && msg == _swallowUp)
                {
                    _swallowUp = 0;
                    // A nonzero result stops the event from reaching the window under the cursor.
                    return (nint)1;
                }
                var button = ButtonOf(msg, lParam, out var data);
                // Synthesized input is ignored, so programmatic clicks never trigger or record a
                // gesture.
                if (button != null && (data.flags & LLMHF_INJECTED) == 0)
                {
                    var press = new MouseBinding
                    {
                        Button = button,
                        Ctrl = Win32.IsKeyDown(VK_CONTROL),
                        Shift = Win32.IsKeyDown(VK_SHIFT),
                        Alt = Win32.IsKeyDown(VK_MENU)
                    };

                    // This runs before the capture check, so click history is tracked in every
                    // mode.
                    var doubled = IsSecondClick(press, data);
                    if (_capture != null)
                    {
                        // Режим записи: любой щелчок уходит в жест, щелчок проглочен.
                        _swallowUp = msg + 1;
                        Capture(press, doubled);
                        return (nint)1;
                    }
                    var settings = Settings.Current;
                    var bindings = settings.MouseBindings ?? [];
                    // Сработавший жест глотаем, чтобы щелчок не дошел до окна под курсором.
                    var single = bindings.Any(b => !b.Double && b.SameAs(press));
                    // Double bindings match on button and modifiers only; the double flag comes
                    // from the click timing.
                    var hitDouble = bindings.Any(b => b.Double && b.Button == press.Button
                        && b.Ctrl == press.Ctrl && b.Shift == press.Shift && b.Alt == press.Alt);
                    // A matching single binding wins even when this press is also the second of a
                    // pair.
                    if (single || (doubled && hitDouble))
                    {
                        // Хвост должен сгореть: третий-четвертый щелчок новой серии
                        // нельзя принять за второй-третий старой.
                        _last = null;
                        _swallowUp = msg + 1;
                        var point = new Point(data.pt.X, data.pt.Y);
                        _dispatcher.BeginInvoke(() => Triggered?.Invoke(point));
                        return (nint)1;
                    }

                    // Клик мимо жестов по пустому рабочему столу: на него сажает «при клике по раб.столу».
                    if (msg == WM_LBUTTONDOWN && press is { Ctrl: false, Shift: false, Alt: false }
                        && Settings.Current.DesktopClick is "Single" or "Double"
                        && DesktopListAt(data.pt) is { } list)
                    {
                        _desktopDown = (list, data.pt, data.time);
                    }
                    else
                    {
                        _desktopDown = null;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Ошибка в жестах мыши: " + ex);
        }
        // Every event, including ones that threw, is passed on unless it was swallowed above.
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>Список значков рабочего стола под курсором, если щелкают по рабочему столу.</summary>
    private static nint? DesktopListAt(Win32.POINT pt)
    {
        var wnd = WindowFromPoint(pt);
        // Null means the point is not on the desktop; zero means desktop but not the icon list,
        // and that still counts as a desktop press.
        if (wnd == nint.Zero
            || Win32.GetClassName(GetAncestor(wnd, GA_ROOT)) is not ("Progman" or "WorkerW")) return null;
        return Win32.GetClassName(wnd) == "SysListView32" ? wnd : nint.Zero;
    }

    /// <summary>
    /// Рабочий стол выделяет значок под щелчком с задержкой, поэтому проверяем чуть позже:
    /// если на рабочем столе ничего не выделено, щелкнули по пустому месту.
    /// </summary>
    private void CheckDesktopClick(nint list, Win32.POINT pt, uint time)
    {
        // A 40 ms pause gives the desktop time to select the icon under the press.
        var wait = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        { Interval = TimeSpan.FromMilliseconds(40) };
        wait.Tick += (_, _) =>
        {
            wait.Stop();
            // A zero handle skips the selection query and counts as empty space; the query waits
            // at most 200 ms.
            if (list != nint.Zero && Win32.IsWindowVisible(list)
                && (Win32.SendMessageTimeout(list, LVM_GETSELECTEDCOUNT, nint.Zero, nint.Zero,
                    SMTO_ABORTIFHUNG, 200, out var n) == nint.Zero
                || n != nint.Zero)) return; // выделено что-то или окно не ответило
            // Хвост двух щелчков не дотягивает до порога: два подряд — двойной, свежая пара — снова первый.
            bool second = _desktopLast is { } prev && time - prev.time <= GetDoubleClickTime();
            bool hit = second == (Settings.Current.DesktopClick == "Double");
            // In double mode a hit clears the history, so a third click starts a new pair; in
            // single mode a quick second click does not fire and becomes the new first.
            _desktopLast = second && hit ? null : (time, pt);
            if (hit)
            {
                AppLog.Info("Клик по пустому месту рабочего стола.");
                Triggered?.Invoke(new Point(pt.X, pt.Y));
            }
        };
        wait.Start();
    }

    /// <summary>Жест записан: двойной — только если этот же щелчок уже мелькнул как одиночный.
    /// Левую одиночную без модификаторов не записываем: иначе каждый клик показал бы переключатель.</summary>
    private void Capture(MouseBinding press, bool second)
    {
        // The second press must match the pending single exactly, modifiers included.
        if (second && _pending != null && _pending.SameAs(press))
        {
            press.Double = true;
            _last = null;
            _dispatcher.BeginInvoke(() => FinishCapture(press));
            return;
        }
        _pending = press;
        // Ждем мимо таймера двойного клика, иначе снимем первый щелчок пары как одиночный жест.
        _dispatcher.BeginInvoke(() =>
        {
            _pendingTimer?.Stop();
            _pendingTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
            { Interval = TimeSpan.FromMilliseconds(GetDoubleClickTime() + 30) };
            _pendingTimer.Tick += (_, _) =>
            {
                var pending = _pending;
                var plainLeft = pending != null && pending.Button == "Left"
                    && pending is { Ctrl: false, Shift: false, Alt: false };
                // A plain left single ends the capture with null.
                FinishCapture(plainLeft ? null : pending);
            };
            _pendingTimer.Start();
        });
    }

    private bool IsSecondClick(MouseBinding press, MSLLHOOKSTRUCT data)
    {
        var prev = _last;
        // History is updated before any check, so a press that fails as a second click becomes the
        // first of the next pair.
        _last = (press.Button, data.time, data.pt);
        if (prev == null || prev.Value.Button != press.Button
            || data.time - prev.Value.time > GetDoubleClickTime()) return false;
        // Двойным щелком считаем только пару, ушедшую не дальше области двойного щелка:
        // пара с дрейфом курсора — это два обычных жеста.
        if (Math.Abs(data.pt.X - prev.Value.pt.X) > GetSystemMetrics(SM_CXDOUBLECLK)
            || Math.Abs(data.pt.Y - prev.Value.pt.Y) > GetSystemMetrics(SM_CYDOUBLECLK)) return false;
        // Ушедший хвост не годится дважды: что за третьим щелчком — еще одна пара.
        _last = null;
        return true;
    }

    /// <summary>Код кнопки WM-щелчка для жеста; прочее пропускает дальше.</summary>
    private static string? ButtonOf(int msg, nint lParam, out MSLLHOOKSTRUCT data)
    {
        data = default;
        if (msg is not (WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN or WM_XBUTTONDOWN)) return null;
        data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
        return msg switch
        {
            WM_LBUTTONDOWN => "Left",
            WM_RBUTTONDOWN => "Right",
            WM_MBUTTONDOWN => "Middle",
            _ => (data.mouseData >> 16) == 2 ? "X2" : "X1"
        };
    }

    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207, WM_XBUTTONDOWN = 0x020B;
    private const int WM_LBUTTONUP = 0x0202;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;
    private const int SM_CXDOUBLECLK = 36, SM_CYDOUBLECLK = 37;
    private const uint LLMHF_INJECTED = 1;
    private const int LVM_GETSELECTEDCOUNT = 0x1032;
    private const uint GA_ROOT = 2, SMTO_ABORTIFHUNG = 2;

    /// <summary>
    /// Field order and sizes must match the native structure read from lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public Win32.POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint extra;
    }

    private delegate nint LowLevelMouseProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, LowLevelMouseProc proc, nint module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(Win32.POINT pt);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// The delegate stays in a field so the collector keeps it alive while the native hook holds
    /// it.
    /// </summary>
    private readonly LowLevelMouseProc _proc;
    private nint _hook;
    private int _swallowUp;
    private readonly Dispatcher _dispatcher;
    private (string Button, uint time, Win32.POINT pt)? _last;
    private (nint list, Win32.POINT pt, uint time)? _desktopDown;
    private (uint time, Win32.POINT pt)? _desktopLast;

    public MouseGestures(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _proc = OnMouse;
    }
    private Action<MouseBinding>? _capture;
    private DispatcherTimer? _captureTimeout;
    private MouseBinding? _pending;
    private DispatcherTimer? _pendingTimer;
}
