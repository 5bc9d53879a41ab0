/*
 * Shows a small topmost tool window on a monitor edge that opens or hides the switcher on click or
 * hover, can be dragged anywhere, and slides mostly out of sight when left alone. Its position
 * lives in Settings.Current.Fab as a side, X and Y fractions and a monitor; Place turns these into
 * a screen rectangle through HomePosition. Tuck and Untuck move the window out and back, either by
 * a timer-driven slide or, when another monitor lies beyond the edge, by shrinking the window to
 * half width. OnDown, OnMove and OnUp share the press state: a press with no real movement toggles
 * the switcher, while a drag ends in DropHere, which rewrites the saved position and calls Place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TallaFen.Core;
using TallaFen.Models;
using TallaFen.Native;
using TallaFen.Services;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace TallaFen.Views;

/// <summary>
/// Плавающая кнопка: та самая «иконка у левого края». Прилипает к любому краю,
/// прячется за край, если её не трогать, и умеет переехать на другой монитор.
/// </summary>
public partial class FloatingButton : Window
{
    /// <summary>
    /// Idle time before the button hides behind its edge; ScheduleTuck restarts this countdown
    /// whenever the pointer leaves.
    /// </summary>
    private static readonly TimeSpan TuckDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The switcher opens on hover only if the pointer is still over the button when this delay
    /// runs out.
    /// </summary>
    private static readonly TimeSpan HoverDelay = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// Scaled by the monitor in DropHere: at Scale 1.5 the button snaps to an edge when dropped
    /// within 135 pixels of it.
    /// </summary>
    private const int SnapDistance = 90;

    private readonly DispatcherTimer _tuckTimer = new() { Interval = TuckDelay };
    private readonly DispatcherTimer _hoverTimer = new() { Interval = HoverDelay };
    /// <summary>
    /// Each tick recomputes the position from elapsed time, so late or skipped ticks do not stretch
    /// the slide.
    /// </summary>
    private readonly DispatcherTimer _anim = new() { Interval = TimeSpan.FromMilliseconds(8) };

    private IntPtr _hwnd;
    /// <summary>
    /// _tucked is set while the button is hidden at the edge, whether slid or narrowed; _narrow
    /// means the window is half width with Root kept at full width, which Widen undoes.
    /// </summary>
    private bool _tucked, _narrow;

    // Перетаскивание: где были курсор и окно в момент нажатия.
    private bool _pressed, _moved;
    /// <summary>
    /// Screen coordinates taken at the press; OnMove offsets _downRect by the cursor delta, so the
    /// window follows the cursor without accumulating error.
    /// </summary>
    private Win32.POINT _downCursor;
    private Win32.RECT _downRect;

    /// <summary>
    /// Non-null exactly while the attention pulse runs; SetAttention uses it as its on/off flag.
    /// </summary>
    private Storyboard? _pulse;

    // Анимация выезда по таймеру.
    private DateTime _animStart;
    /// <summary>
    /// Slide start and end X and the fixed Y, in screen pixels.
    /// </summary>
    private int _animFrom, _animTo, _animY;

    public FloatingButton()
    {
        InitializeComponent();

        // One-shot: the timer stops itself before tucking.
        _tuckTimer.Tick += (_, _) => { _tuckTimer.Stop(); Tuck(); };
        _hoverTimer.Tick += (_, _) =>
        {
            _hoverTimer.Stop();
            // Checks again after the delay, so a pointer that only passed over the button opens
            // nothing.
            if (IsMouseOver && !App.Current.Switcher.IsShown)
            {
                App.Current.Switcher.ShowSwitcher(Side, ShowReason.Hover);
            }
        };
        _anim.Tick += (_, _) => AnimateStep();

        SourceInitialized += OnSourceInitialized;
        // SourceInitialized has set the handle by now, so Place does not return early here.
        Loaded += (_, _) => Place(false);

        Root.MouseLeftButtonDown += OnDown;
        Root.MouseMove += OnMove;
        Root.MouseLeftButtonUp += OnUp;
        Root.MouseRightButtonUp += (_, e) => { ShowMenu(); e.Handled = true; };

        // BeginInvoke moves the re-placement onto this window's dispatcher after a display change.
        SystemEvents.DisplaySettingsChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => Place(false));

        // Re-applies the tooltip text in the new language without changing the shown state.
        Loc.I.LanguageChanged += () => SetShown(App.Current.Switcher.IsShown);
        SetShown(false);
    }

    /// <summary>К какому краю текущего монитора прижата кнопка: "L" слева, "R" справа.</summary>
    public char Side
    {
        get
        {
            var fab = Settings.Current.Fab;
            // A freely placed button counts as left or right by its X fraction: X 0.3 gives 'L'.
            return fab.Side switch
            {
                "L" => 'L',
                "R" => 'R',
                _ => fab.X < 0.5 ? 'L' : 'R',
            };
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        long ex = Win32.GetExStyle(_hwnd);
        // The tool-window style keeps the button off the taskbar and Alt+Tab; no-activate keeps it
        // from becoming the active window.
        Win32.SetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE, new IntPtr(ex | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE));

        // Щелчок по кнопке не должен забирать фокус у активного окна.
        var host = System.Windows.Interop.HwndSource.FromHwnd(_hwnd);
        host?.AddHook(static (IntPtr _, int msg, IntPtr _, IntPtr _, ref bool handled) =>
        {
            const int WM_MOUSEACTIVATE = 0x0021;
            const int MA_NOACTIVATE = 3;
            // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE and marking it handled stops the click
            // from activating this window.
            if (msg == WM_MOUSEACTIVATE)
            {
                handled = true;
                return new IntPtr(MA_NOACTIVATE);
            }
            return IntPtr.Zero;
        });
    }

    /// <summary>Текущий монитор по id/имени, при сбоях откатывается на ближайший.</summary>
    private Native.MonitorInfo CurrentMonitor()
    {
        var fab = Settings.Current.Fab;
        return Monitors.Find(fab.Monitor, fab.Device);
    }

    private void Place(bool tucked)
    {
        // No handle exists before SourceInitialized, so early calls do nothing.
        if (_hwnd == IntPtr.Zero) return;
        // Stops a running slide so its next tick cannot overwrite the new position.
        _anim.Stop();

        var monitor = CurrentMonitor();
        // 72 scaled by the monitor: Scale 1.25 gives a 90-pixel square.
        int size = (int)Math.Round(72 * monitor.Scale);
        var (x, y) = HomePosition(monitor, size);

        // Widen runs before resizing so Root is back to auto width when the window becomes square
        // again.
        Widen();
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, x, y, size, size, Win32.SWP_NOACTIVATE);
        // Cleared first so the Tuck call below does not return early.
        _tucked = false;
        if (tucked) Tuck(); else ScheduleTuck();
    }

    /// <summary>Куда встать: ровно на край, либо на выбранное место возле него.</summary>
    private static (int X, int Y) HomePosition(Native.MonitorInfo monitor, int size)
    {
        var fab = Settings.Current.Fab;
        var work = monitor.Work;
        // Y is a fraction of the free height: a work area 1040 high, size 72 and Y 0.5 give
        // work.Top + 484.
        int y = work.Top + (int)(Math.Clamp(fab.Y, 0, 1) * Math.Max(0, work.Height - size));
        int x = fab.Side switch
        {
            "L" => work.Left,
            "R" => work.Right - size,
            _ => work.Left + (int)(Math.Clamp(fab.X, 0, 1) * Math.Max(0, work.Width - size)),
        };
        return (x, y);
    }

    private void ScheduleTuck()
    {
        _tuckTimer.Stop();
        // Only edge-docked buttons tuck, and never while the pointer is over them.
        if (Settings.Current.Tuck && Settings.Current.Fab.Side is "L" or "R" && !IsMouseOver)
        {
            _tuckTimer.Start();
        }
    }

    private void Tuck()
    {
        var fab = Settings.Current.Fab;
        // Nothing to do if already tucked, being dragged, tucking is off, or the button is freely
        // placed.
        if (_tucked || _pressed || !Settings.Current.Tuck || fab.Side is not ("L" or "R"))
        {
            return;
        }

        Win32.GetWindowRect(_hwnd, out var r);
        var monitor = CurrentMonitor();
        // The vertical center is used to probe beyond the edge; shown is the half width that stays
        // visible.
        int cy = r.Top + r.Height / 2;
        int shown = r.Width / 2;

        // За краем соседний монитор: вместо выезда на него сужаем окно
        // до половины, прижатой к краю.
        bool hasMonitor = fab.Side == "L"
            ? Monitors.HasMonitorAt(monitor.Bounds.Left - 2, cy)
            : Monitors.HasMonitorAt(monitor.Bounds.Right + 1, cy);

        // The window shrinks to half width at once, with no slide; Root keeps full width and
        // aligns to the outer side, so the inner half of the icon stays visible and the outer half
        // is clipped.
        if (hasMonitor)
        {
            _tucked = true;
            _narrow = true;
            _anim.Stop();
            Root.Width = Width;
            Root.HorizontalAlignment = fab.Side == "R" ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            int x = fab.Side == "R" ? monitor.Work.Right - shown : monitor.Work.Left;
            Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, x, r.Top, shown, r.Height, Win32.SWP_NOACTIVATE);
            return;
        }

        _tucked = true;
        // Half the window goes past the work area: with width 72 on the left and work.Left 0, the
        // target is -36.
        int to = fab.Side == "L" ? monitor.Work.Left - shown : monitor.Work.Right - r.Width + shown;
        SlideTo(r.Left, to, r.Top);
    }

    private void Untuck()
    {
        _tuckTimer.Stop();
        // Called from hover and settings even when not tucked; then it only stops the timer.
        if (!_tucked) return;
        _tucked = false;

        // A narrowed window becomes square again at once: its height is the full side, and X comes
        // from HomePosition.
        if (_narrow)
        {
            Win32.GetWindowRect(_hwnd, out var r);
            int size = r.Height;
            var (x, _) = HomePosition(CurrentMonitor(), size);
            Widen();
            Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, x, r.Top, size, size, Win32.SWP_NOACTIVATE);
            return;
        }

        Win32.GetWindowRect(_hwnd, out var now);
        // Slides back to the home X at the current height and Y.
        int to = HomePosition(CurrentMonitor(), now.Width).X;
        SlideTo(now.Left, to, now.Top);
    }

    private void Widen()
    {
        if (!_narrow) return;
        _narrow = false;
        // NaN returns Root to automatic width.
        Root.Width = double.NaN;
        Root.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    private void SlideTo(int from, int to, int y)
    {
        _animFrom = from; _animTo = to; _animY = y;
        _animStart = DateTime.UtcNow;
        _anim.Start();
    }

    private void AnimateStep()
    {
        // t runs from 0 to 1 over 180 ms with a cubic ease-out: at t 0.5 eased is 0.875, so a
        // slide from -36 to 0 is near -4 at 90 ms.
        double t = Math.Min(1.0, (DateTime.UtcNow - _animStart).TotalMilliseconds / 180.0);
        double eased = 1 - Math.Pow(1 - t, 3);
        int x = (int)Math.Round(_animFrom + (_animTo - _animFrom) * eased);
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, x, _animY, 0, 0,
            Win32.SWP_NOACTIVATE | Win32.SWP_NOSIZE);
        // t is capped at 1, so the last frame lands exactly on _animTo before the timer stops.
        if (t >= 1) _anim.Stop();
    }

    public void ApplySettings()
    {
        if (!Settings.Current.ShowFab)
        {
            Hide();
            return;
        }
        if (!IsVisible)
        {
            // Show comes first because Place needs the window handle that the first Show creates.
            Show();
            Place(false);
        }
        // Turning tucking off brings a hidden button back out straight away.
        if (!Settings.Current.Tuck)
        {
            Untuck();
        }
        else
        {
            ScheduleTuck();
        }
    }

    public bool ContainsScreenPoint(int x, int y)
    {
        // A window that has no handle yet, or is hidden, never contains a point.
        if (_hwnd == IntPtr.Zero || !IsVisible) return false;
        Win32.GetWindowRect(_hwnd, out var r);
        return r.Contains(x, y);
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        _tuckTimer.Stop();
        // When the switcher is already open or hover-open is off, the button comes out at once
        // instead of waiting for the hover timer.
        if (Settings.Current.HoverOpen && !App.Current.Switcher.IsShown)
        {
            _hoverTimer.Start();
        }
        else
        {
            Untuck();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverTimer.Stop();
        // During a drag, leaving the window must not start a tuck countdown.
        if (!_pressed) ScheduleTuck();
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        // Every timer and the slide stop, so nothing moves the window under the cursor.
        _pressed = true;
        _moved = false;
        _hoverTimer.Stop();
        _tuckTimer.Stop();
        _anim.Stop();
        _downCursor = Win32.CursorPos();
        Win32.GetWindowRect(_hwnd, out _downRect);
        // Capture keeps move and up events coming when the cursor leaves this small window.
        Root.CaptureMouse();
        e.Handled = true;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!_pressed) return;
        var cur = Win32.CursorPos();
        int dx = cur.X - _downCursor.X, dy = cur.Y - _downCursor.Y;
        // A drag starts once dx plus dy in absolute value exceeds 4 pixels: dx 3 and dy 2 give 5,
        // so it is a drag.
        if (!_moved && Math.Abs(dx) + Math.Abs(dy) > 4)
        {
            _moved = true;
            _tucked = false;
            if (_narrow)
            {
                Widen();
                int size = _downRect.Height;
                // Суженное окно снова делаем квадратным со стороны видимой половины,
                // чтобы иконка не прыгнула вбок.
                int left = Settings.Current.Fab.Side == "R" ? _downRect.Right - size : _downRect.Left;
                _downRect = new Win32.RECT(left, _downRect.Top, left + size, _downRect.Top + size);
                // _downRect becomes the square too, so later deltas are applied to the full-size
                // window.
                Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, left, _downRect.Top, size, size, Win32.SWP_NOACTIVATE);
            }
        }
        if (_moved)
        {
            Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, _downRect.Left + dx, _downRect.Top + dy,
                0, 0, Win32.SWP_NOACTIVATE | Win32.SWP_NOSIZE);
        }
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (!_pressed) return;
        _pressed = false;
        Root.ReleaseMouseCapture();
        e.Handled = true;

        // A press with no drag toggles the switcher.
        if (!_moved)
        {
            var switcher = App.Current.Switcher;
            if (switcher.IsShown) switcher.HideSwitcher(Side);
            else switcher.ShowSwitcher(Side, ShowReason.Explicit);
            return;
        }
        DropHere();
    }

    /// <summary>Куда бросил: любой край любого монитора, или просто вдоль текущего.</summary>
    private void DropHere()
    {
        Win32.GetWindowRect(_hwnd, out var r);
        // The window center decides which monitor the drop lands on.
        int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
        var monitor = Monitors.FromPoint(cx, cy);
        var work = monitor.Work;
        int magnet = (int)(SnapDistance * monitor.Scale);

        var fab = Settings.Current.Fab;
        fab.Monitor = monitor.Id;
        fab.Device = monitor.Device;
        // Max(1, …) avoids a zero divisor: Top 500, work.Top 0, height 1040 and window 72 give Y
        // about 0.52.
        fab.Y = Math.Clamp((double)(r.Top - work.Top) / Math.Max(1, work.Height - r.Height), 0, 1);

        // Left is checked first, so on a monitor narrow enough for both edges to be in range, the
        // left edge wins.
        if (Settings.Current.Snap && r.Left - work.Left < magnet)
        {
            fab.Side = "L";
            fab.X = 0;
        }
        else if (Settings.Current.Snap && work.Right - r.Right < magnet)
        {
            fab.Side = "R";
            fab.X = 1;
        }
        else
        {
            // An empty side marks free placement; Side and HomePosition then use the X fraction.
            fab.Side = "";
            fab.X = Math.Clamp((double)(r.Left - work.Left) / Math.Max(1, work.Width - r.Width), 0, 1);
        }
        Settings.Touch();
        // Re-placing from the saved values moves the window to its exact home position and
        // restarts the tuck countdown.
        Place(false);
    }

    private void ShowMenu()
    {
        var switcher = App.Current.Switcher;
        var menu = new ContextMenu();

        void Add(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        Add(Loc.T(switcher.IsShown ? "FabHide" : "FabShow"), () =>
        {
            if (switcher.IsShown) switcher.HideSwitcher(Side);
            else switcher.ShowSwitcher(Side, ShowReason.Explicit);
        });
        Add(Loc.T("TraySettings"), switcher.OpenSettings);
        Add(Loc.T("TrayUpdates"), switcher.OpenUpdates);
        Add(Loc.T("FabHideIcon"), () => App.Current.SetFabVisible(false));
        menu.Items.Add(new Separator());
        Add(Loc.T("TrayExit"), () => App.Current.Quit("меню иконки у края"));

        // The menu opens at the button itself.
        menu.PlacementTarget = Root;
        menu.IsOpen = true;
    }

    public void SetShown(bool shown)
    {
        // Состояние показывает точка: зелёная — вертушка открыта, серая — спрятана.
        StateDot.Fill = new SolidColorBrush(shown ? Color.FromRgb(108, 203, 95) : Color.FromRgb(107, 114, 128));
        ToolTip = Loc.T(shown ? "FabHide" : "FabShow");
        // Пока вертушка спрятана, значок чуть приглушён.
        Face.Opacity = shown ? 1.0 : 0.92;
    }

    /// <summary>Число окон на бейдже.</summary>
    public void SetCount(int count) => BadgeText.Text = count.ToString();

    /// <summary>
    /// Пульсация кольца: окно ждёт внимания. Кольцо мигает прозрачностью,
    /// пока сигнал не снят.
    /// </summary>
    public void SetAttention(bool on)
    {
        if (on && _pulse is null)
        {
            // Opacity fades between 0.15 and 1 over 650 ms each way, back and forth until stopped.
            var fade = new DoubleAnimation(0.15, 1.0, TimeSpan.FromMilliseconds(650))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTarget(fade, AttentionRing);
            Storyboard.SetTargetProperty(fade, new PropertyPath(UIElement.OpacityProperty));
            _pulse = new Storyboard();
            _pulse.Children.Add(fade);
            // Starting it as controllable lets Stop(this) end it later.
            _pulse.Begin(this, true);
        }
        else if (!on && _pulse is not null)
        {
            _pulse.Stop(this);
            _pulse = null;
            // Stopping drops the animated value; setting the base opacity to 0 keeps the ring
            // hidden afterwards.
            AttentionRing.Opacity = 0;
        }
    }
}
