/*
 * Shows, hides and keeps up to date the switcher window. Prepare runs once before any showing: it
 * creates the window handle, hooks messages, starts snapshots and subscribes to the tracker,
 * settings and update events. ShowSwitcher places the window on a monitor, offset by a slide
 * distance, raises it and slides it in with the _anim timer. HideSwitcher slides it out and hides
 * it when the slide ends. While the window is shown, the 40 ms _watch timer decides when the 250
 * ms _hideTimer may auto-hide it. The 700 ms _slow timer refreshes thumbnails and counts and runs
 * preview checks at intervals.
 */
using TallaFen.Core;
using TallaFen.Models;
using TallaFen.Native;
using TallaFen.Services;
using TallaFen.Views.Controls;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using Border = System.Windows.Controls.Border;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using Screen = System.Windows.Forms.Screen;
using ContextMenu = System.Windows.Controls.ContextMenu;
using TextBox = Wpf.Ui.Controls.TextBox;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Orientation = System.Windows.Controls.Orientation;
using UpdateService = TallaFen.Services.UpdateService;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace TallaFen.Views;

public partial class MainWindow : FluentWindow, ITileHost
{
    private readonly TallaFen.Services.StripFit _stripFit = new();
    private readonly List<(FrameworkElement el, Panel parent, int idx, Thickness margin, double width, HorizontalAlignment hAlign)> _inMenu = new();
    private readonly DispatcherTimer _hoverTimer = new();
    private readonly DispatcherTimer _livePeekTimer = new();
    private readonly DispatcherTimer _sizeDemoTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly Dictionary<WindowItem, WindowTile> _tiles = new();
    /// <summary>
    /// Polls the cursor for auto-hide. ShowSwitcher starts it and HideSwitcher stops it.
    /// </summary>
    private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly DispatcherTimer _slow = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private readonly DispatcherTimer _toast = new() { Interval = TimeSpan.FromSeconds(2.6) };
    /// <summary>
    /// Each step works out its position from elapsed wall-clock time, so late ticks make the slide
    /// less smooth but never longer.
    /// </summary>
    private readonly DispatcherTimer _anim = new() { Interval = TimeSpan.FromMilliseconds(8) };
    /// <summary>
    /// Runs from the first tick on which Watch allows hiding. Any later tick with the cursor near
    /// the window stops it, so a hide needs 250 ms of steady absence.
    /// </summary>
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private string _filter = "all";
    private string _query = string.Empty;
    private readonly PreviewWatch _previewWatch = new();
    private List<UIElement> _dragOrder = [];
    /// <summary>
    /// Only 'L' makes the slide go left; any other value slides right.
    /// </summary>
    private char _side = 'R';
    private readonly DispatcherTimer _snapshotAge = new() { Interval = TimeSpan.FromSeconds(30) };
    private bool _toolbarFull = true, _barFull = true;

    public MainWindow()
    {
        InitializeComponent();
        _watch.Tick += (_, _) => Watch();
        _slow.Tick += (_, _) => SlowTick();
        _toast.Tick += (_, _) => { _toast.Stop(); ToastText.Text = string.Empty; };
        _anim.Tick += (_, _) => AnimateStep();
        // Fires once: it stops itself first, then hides toward the remembered side.
        _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); HideSwitcher(_side); };
        Closing += OnClosingWindow;
        StateChanged += OnStateChangedWindow;
        // LayoutUpdated fires often, so thumbnails are recomputed after every layout pass of the
        // tile panel.
        Tiles.LayoutUpdated += (_, _) => UpdateThumbnails();
        RenamePopup.Closed += (_, _) => FinishRename();
        SizeChanged += (_, _) => FitBars();
        TitlesPopup.Opened += (_, _) => ApplyTitleStyle();
        Loaded += (_, _) => FitBars();
        // Closing either popup cancels any gesture capture still in progress.
        CornersPopup.Closed += (_, _) => App.Current.Gestures?.CancelCapture();
        SettingsPopup.Closed += (_, _) => App.Current.Gestures?.CancelCapture();
        SettingsPopup.Opened += (_, _) => BuildSettings();
        WireDockMenu();
    }

    private WindowTracker Tracker => App.Current.Tracker;

    public void SaveSnapshots() => _snapshots?.Stop();

    private void SyncIcons() => _icons?.Sync(_tiles.Values);

    public bool IsShown { get; private set; }

    /// <summary>
    /// True while any popup, menu, dialog, resize, search focus or tile mouse capture is active.
    /// Watch will not start the hide timer then, and WatchSkipReason lists each flag that is set.
    /// </summary>
    public bool IsBusy => SettingsPopup.IsOpen || TitlesPopup.IsOpen || CornersPopup.IsOpen || RenamePopup.IsOpen
        || _menuOpen || _dialogOpen || _resizing || SearchBox.IsKeyboardFocusWithin
        || _tiles.Values.Any(t => t.IsMouseCaptured);

    /// <summary>
    /// Must run once before ShowSwitcher, because every later SetWindowPos uses the _hwnd created
    /// here. WS_EX_TOOLWINDOW keeps the window off the taskbar and out of Alt+Tab.
    /// </summary>
    public void Prepare()
    {
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        System.Windows.Interop.HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
        Win32.SetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE, new IntPtr(Win32.GetExStyle(_hwnd) | Win32.WS_EX_TOOLWINDOW));
        _snapshots = new(() => Tracker.Windows);
        WindowTile.AspectBeforeFit = _stripFit.AspectBefore;
        // A snapshot is given only for tray items or apps with at most one tracked window. Two
        // windows of the same app both get null.
        WindowTile.SnapshotOf = item => item.InTray || Tracker.Windows.Count(w => w.App == item.App) <= 1
            ? _snapshots.Of(item)
            : null;
        _snapshots.Updated += RepaintSnapshots;
        _snapshots.Start();
        _snapshotAge.Tick += (_, _) => RepaintSnapshots();
        _snapshotAge.Start();
        _icons = new(this);
        LocationChanged += (_, _) => SyncIcons();
        IsVisibleChanged += (_, _) => SyncIcons();
        StateChanged += (_, _) => SyncIcons();

        // Set around the first apply of settings and the AspectBox selection, so code that checks
        // the flag can tell these programmatic changes apart from the user's.
        _suppressUi = true;
        OnSettingsChanged();
        // «Вид» до первого показа: иначе впервый показ рисует прежний вид и в нём же стоит окно
        ApplyTitleStyle();
        BuildTitleColors();
        Tiles.Aspect = Settings.Current.Aspect;
        Tiles.IsWide = element => element is WindowTile tile && tile.Item.IsWide;
        // Each item Tag is parsed with the invariant culture and matched within 0.01. A Tag of
        // "1.5" matches an Aspect of 1.505; if nothing matches, the first item is chosen.
        AspectBox.SelectedItem = AspectBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => Math.Abs(double.Parse((string)i.Tag, System.Globalization.CultureInfo.InvariantCulture) - Settings.Current.Aspect) < 0.01)
            ?? AspectBox.Items[0];
        _suppressUi = false;

        Title = "TallaFen " + AppVersion.Version;
        Bar.Title = Title;
        DockMenuTitle.Text = Title;

        // Both handlers run on every tracker change, in this order: the tiles are rebuilt before
        // the windows are fitted.
        Tracker.Changed += Rebuild;
        Tracker.Changed += FitWindowsToStrip;
        Settings.Changed += OnSettingsChanged;
        _stripFit.Fitted += FlashFit;
        // After the user ends a move or resize, the strip fitter is told which window moved, then
        // everything is refitted.
        Tracker.MoveSizeEnded += hwnd =>
            {
                _stripFit.Moved(hwnd);
                FitWindowsToStrip();
            };
        Tracker.Flashed += _ => App.Current.Fab.SetAttention(true);
        Tracker.TrayOpening += item => Toast(
            Loc.F("ToastTrayOpening", item.AppTitle), false);
        UpdateService.StateChanged += PaintUpdate;
        Loc.I.LanguageChanged += OnLanguageChanged;
        FillMonitors();
        PaintHints();
        _slow.Start();
    }

    /// <summary>Прислать на экран. reason объясняет, на чём основано решение.</summary>
    public void ShowSwitcher(char side, ShowReason reason, Point? from = null)
    {
        // Cancels a pending auto-hide so it cannot fire in the middle of a show.
        _hideTimer.Stop();
        if (_inTaskbar)
        {
            WindowState = WindowState.Normal;
            return;
        }
        // Shown and not sliding out: only raise. While a hide is sliding, the code falls through
        // and restarts the show. Slide then replaces the hide's completion callback, so its Hide()
        // never runs.
        if (IsShown && !_hiding)
        {
            Raise(reason);
            return;
        }
        _anim.Stop();
        _hiding = false;
        _side = side;
        if (Docked)
        {
            ShowDocked(reason);
            return;
        }

        // Где значок: от него и строят. from — место, с которого значок только что сняли и несут (на
        // экране всё ещё старое), иначе — курсор.
        var anchor = from != null
            ? new Win32.POINT { X = (int)from.Value.X, Y = (int)from.Value.Y }
            : Win32.CursorPos();
        // The monitor under the anchor is used when following the mouse or for corner shows;
        // otherwise the primary monitor.
        var monitor = Settings.Current.FollowMouse || reason == ShowReason.Corner
            ? Monitors.FromPoint(anchor.X, anchor.Y)
            : Monitors.Primary();
        var target = TargetRect(monitor);
        AppLog.Info($"Показ: {reason}, край {side}, монитор {monitor.Number}, {target.Width}×{target.Height} в ({target.Left}, {target.Top}).");
        _noSlide = reason == ShowReason.Corner;
        // Corner shows appear in place. Otherwise, at Scale 1.5 the offset is SlideDistance×1.5
        // truncated, negated for 'L', so the window starts beside its target and slides toward it.
        int offset = _noSlide ? 0 : (int)(SlideDistance * monitor.Scale) * (side == 'L' ? -1 : 1);
        _target = target;

        // The start position is set before Show, again after it, and once more at Loaded priority,
        // so it holds whatever Show and the first layout do in between.
        Win32.SetWindowPos(_hwnd, IntPtr.Zero,
            target.Left + offset, target.Top, target.Width, target.Height, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        Parking.RaiseAll();
        if (!IsVisible) Show();
        Win32.SetWindowPos(_hwnd, IntPtr.Zero,
            target.Left + offset, target.Top, target.Width, target.Height, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        Raise(reason);
        IsShown = true;
        // A hover show arms auto-hide at once. Other shows stay unarmed until the cursor comes
        // near, except corner shows, which use the grace radius around the anchor.
        _armed = reason == ShowReason.Hover;
        _grace = reason == ShowReason.Corner ? anchor : null;

        FillMonitors();
        Rebuild();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            Win32.SetWindowPos(_hwnd, IntPtr.Zero, target.Left + offset, target.Top, target.Width, target.Height,
                Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
            // Slides from the offset position to target.Left, then forces a thumbnail refresh.
            Slide(target.Left + offset, target.Left, target.Top, () => UpdateThumbnails(true));
        }));
        App.Current.Fab.SetShown(true);
        _watch.Start();
    }

    public void HideSwitcher(char? side = null)
    {
        _hideTimer.Stop();
        // Ignores repeat calls while hidden or already sliding out.
        if (!IsShown || _hiding) return;
        SettingsPopup.IsOpen = false;
        TitlesPopup.IsOpen = false;
        CornersPopup.IsOpen = false;
        RenamePopup.IsOpen = false;
        Unpeek();
        // The docked path returns before _hiding is set and never slides.
        if (Docked) { HideDocked(); return; }
        _hiding = true;
        _watch.Stop();
        AppLog.Info($"Скрытие{(side.HasValue ? $" к краю {side}." : ".")}");
        EdgeFrame.BorderBrush = Brushes.Transparent;
        char hideSide = side ?? _side;
        Win32.GetWindowRect(_hwnd, out var rect);
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Uses the window's current WPF DPI scale, because the monitor found at show time may no
        // longer hold the window.
        int offset = _noSlide ? 0 : (int)(SlideDistance * scale) * (hideSide == 'L' ? -1 : 1);
        // IsShown stays true until the slide ends; a ShowSwitcher call during the slide restarts
        // the show instead.
        Slide(rect.Left, rect.Left + offset, rect.Top, () =>
        {
            Hide();
            _hiding = false;
            IsShown = false;
            App.Current.Fab.SetShown(false);
        });
    }

    public void ToggleFromTray()
    {
        // A switcher that is shown but covered is raised rather than hidden, so one click on the
        // tray icon always brings it into view.
        if (IsShown && !_hiding && !IsCovered())
        {
            AppLog.Info("Значок в трее: спрятать.");
            HideSwitcher();
        }
        else
        {
            AppLog.Info("Значок в трее: показать.");
            ShowSwitcher(App.Current.Fab.Side, ShowReason.Explicit);
        }
    }

    /// <summary>Показываем или просим показать. Перекрытый переключатель просят вытянуть
    /// и уронить — иначе за открывшейся палитрой по-прежнему окно крупным планом.</summary>
    private void Raise(ShowReason reason)
    {
        // Hover shows are raised without taking activation. Every other reason forces the window
        // to the foreground.
        if (reason == ShowReason.Hover) BringToFront();
        else ForceToFront();
    }

    public bool IsCovered() => WindowTracker.HasWindowAbove(_hwnd);

    private void ForceToFront()
    {
        // Вытягиваем поверх на время, затем опускаем до обычного z-положения.
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_SHOWWINDOW);
        if (!Topmost)
            Win32.SetWindowPos(_hwnd, Win32.HWND_NOTOPMOST, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);

        // Если окно не стало передним — обходим блокировку смены переднего плана пустым вводом.
        if (!Win32.SetForegroundWindow(_hwnd) || Win32.GetForegroundWindow() != _hwnd)
        {
            // The retry happens once; its result is not checked.
            Win32.SendEmptyInput();
            Win32.SetForegroundWindow(_hwnd);
        }
    }

    public void OpenSettings()
    {
        ShowSwitcher(App.Current.Fab.Side, ShowReason.Explicit);
        // Background priority runs after the Loaded-priority work queued by ShowSwitcher, so the
        // popup opens once the window is placed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => SettingsPopup.IsOpen = true));
    }

    public void OpenUpdates()
    {
        ShowSwitcher(App.Current.Fab.Side, ShowReason.Explicit);
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(ShowUpdateWindow));
    }

    private void BringToFront()
    {
        // Keeps the topmost band when Topmost is set, otherwise goes to the top of the normal
        // band, with no activation.
        var pos = Topmost ? Win32.HWND_TOPMOST : Win32.HWND_TOP;
        Win32.SetWindowPos(_hwnd, pos, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_SHOWWINDOW | Win32.SWP_NOACTIVATE);
    }

    private static Win32.RECT TargetRect(MonitorInfo monitor)
    {
        // Placement is stored as fractions of the work area. With a 1920×1040 work area at (0,0),
        // scale 1 and no placement, the result is 1536×852 at (192, 93).
        var work = monitor.Work;
        var placement = Settings.Current.Window;
        double x, y, width, height;
        // A saved size must exceed 0.1 of the work area in both directions, and each side is
        // capped at the full work area.
        if (placement != null && placement.W > 0.1 && placement.H > 0.1)
        {
            x = placement.X;
            y = placement.Y;
            width = Math.Min(placement.W, 1);
            height = Math.Min(placement.H, 1);
        }
        else
        {
            width = 0.80;
            height = 0.82;
            x = (1 - width) / 2;
            y = (1 - height) / 2;
        }
        int left = work.Left + (int)(x * work.Width);
        int top = work.Top + (int)(y * work.Height);
        // Minimum size is 440×320 scaled by the monitor, even when the fractions give less.
        int wPx = Math.Max((int)(440 * monitor.Scale), (int)(width * work.Width));
        int hPx = Math.Max((int)(320 * monitor.Scale), (int)(height * work.Height));
        // The clamps keep the window inside the work area. The Max guards keep the range valid
        // when the window is wider or taller than the work area; the final Min then cuts it to
        // fit.
        left = Math.Clamp(left, work.Left, Math.Max(work.Left, work.Right - wPx));
        top = Math.Clamp(top, work.Top, Math.Max(work.Top, work.Bottom - hPx));
        return new Win32.RECT(left, top, left + Math.Min(wPx, work.Width), top + Math.Min(hPx, work.Height));
    }

    /// <summary>Запоминает, где лежит переключатель — положение самого окна.</summary>
    public void SavePlacement()
    {
        // Saves nothing while hidden, sliding out, docked or without a handle, so a window caught
        // mid-slide is never recorded.
        if (_hwnd == IntPtr.Zero || !IsShown || _hiding || Docked) return;
        Win32.GetWindowRect(_hwnd, out var r);
        var monitor = Monitors.FromWindow(_hwnd);
        var work = monitor.Work;
        // Stored as fractions of the work area of the monitor now holding the window. A left edge
        // 192 px into a 1920 px work area gives X = 0.1.
        Settings.Current.Window = new Placement
        {
            Device = monitor.Device,
            X = (double)(r.Left - work.Left) / work.Width,
            Y = (double)(r.Top - work.Top) / work.Height,
            W = (double)r.Width / work.Width,
            H = (double)r.Height / work.Height
        };
        Settings.Touch();
    }

    #region Анимация

    private static readonly TimeSpan SlideTime = TimeSpan.FromMilliseconds(180);

    /// <summary>
    /// Starting a new slide replaces the previous target and callback, so an interrupted slide's
    /// callback never runs. The first step runs at once, without waiting for a tick.
    /// </summary>
    private void Slide(int from, int to, int y, Action done)
    {
        _animFrom = from;
        _animTo = to;
        _animY = y;
        _animDone = done;
        _animStart = DateTime.UtcNow;
        _anim.Start();
        AnimateStep();
    }

    private void AnimateStep()
    {
        double t = Math.Min(1, (DateTime.UtcNow - _animStart).TotalMilliseconds / SlideTime.TotalMilliseconds);
        // Cubic ease-out. At t = 0.5, eased = 0.875, so a slide from 0 to 100 sits at 88.
        double eased = 1 - Math.Pow(1 - t, 3);
        int x = (int)Math.Round(_animFrom + (_animTo - _animFrom) * eased);
        Win32.SetWindowPos(_hwnd, IntPtr.Zero, x, _animY, 0, 0,
            Win32.SWP_NOZORDER | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
        if (t >= 1)
        {
            _anim.Stop();
            // The callback is cleared before it is invoked, so a Slide started inside the callback
            // keeps its own callback.
            var done = _animDone;
            _animDone = null;
            done?.Invoke();
        }
    }

    #endregion

    #region Скрытие

    private void Watch()
    {
        if (Docked) { WatchDockMenu(); return; }
        // Does nothing while a slide is running, so the moving window is never judged against the
        // cursor.
        if (!IsShown || _hiding || _anim.IsEnabled) return;

        var cursor = Win32.CursorPos();
        Win32.GetWindowRect(_hwnd, out var win);
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        int margin = (int)(Zone * scale);

        // "near" covers the window plus a margin of Zone scaled by DPI, so it includes "inside".
        // The brand frame shows only in that margin band when auto-hide is on and the window is
        // armed.
        bool inside = win.Contains(cursor.X, cursor.Y);
        bool near = new Win32.RECT(win.Left - margin, win.Top - margin, win.Right + margin, win.Bottom + margin)
            .Contains(cursor.X, cursor.Y);
        bool onButton = App.Current.Fab.ContainsScreenPoint(cursor.X, cursor.Y);
        bool autoHide = Settings.Current.AutoHide;
        EdgeFrame.BorderBrush = autoHide && !inside && near && _armed
            ? (Brush)FindResource("BrandBrush") : Brushes.Transparent;

        // Убирать только по явной уверенности: и указатель далеко, и курсор ни над чем.
        if (near || onButton)
        {
            _armed = true;
            _grace = null;
            _hideTimer.Stop();
            return;
        }
        // Holding a mouse button also blocks hiding, so a drag that leaves the window cannot close
        // it.
        if (!autoHide || IsBusy || Win32.IsKeyDown(Win32.VK_LBUTTON) || Win32.IsKeyDown(Win32.VK_RBUTTON))
        {
            _hideTimer.Stop();
            return;
        }
        // An unarmed window with no grace point never hides. With a grace point it hides only
        // after the cursor moves GraceRadius (scaled) away from the anchor.
        if (!_armed)
        {
            if (_grace != null)
            {
                var grace = _grace.Value;
                if (Math.Sqrt(Math.Pow(cursor.X - grace.X, 2) + Math.Pow(cursor.Y - grace.Y, 2)) < GraceRadius * scale) return;
                _grace = null;
            }
            else return;
        }
        // Started only if idle, so the 250 ms counts from the first qualifying tick.
        if (!_hideTimer.IsEnabled) _hideTimer.Start();
    }

    #endregion

    #region Обновление плиток

    private void SlowTick()
    {
        UpdateThumbnails(true);
        // Counts on the floating button exclude windows the user hid.
        var inStrip = Tracker.Windows.Where(w => !w.HiddenByUser).ToList();
        App.Current.Fab.SetCount(inStrip.Count);
        App.Current.Fab.SetAttention(inStrip.Any(w => w.Attention));
        PaintCounts();
        FitWindowsToStrip();

        // Превью проверяем не каждый тик, а раз в ~1.5 с.
        _previewWatch.Calm();
        // At 700 ms per tick, previews are considered on even ticks (every 1.4 s). "time" holds on
        // every fourth tick (every 2.8 s).
        if (++_slowTicks % 2 != 0) return;
        string? skip = WatchSkipReason();
        bool time = _slowTicks % 4 == 0;
        bool idle = _railOn && !DockMenu.IsOpen && !IsMouseOver;
        // With the rail on, a reason is recorded each time; null means the rail is idle.
        if (_railOn) _previewWatch.NoteSkip(skip ?? (idle ? null : DockMenu.IsOpen ? "открыто меню ленты" : "мышь над лентой"));
        // The window's top-left screen point is passed so the preview check can relate tiles to
        // screen coordinates.
        if (skip == null && (time || idle))
            _previewWatch.Check(_tiles.Values.ToList(), (int)PointToScreen(new Point(0, 0)).X,
                (int)PointToScreen(new Point(0, 0)).Y, time, idle);
    }

    private string? WatchSkipReason()
    {
        // Reasons are checked in a fixed order, and the first that applies is returned.
        if (!IsShown || !IsVisible) return "переключатель спрятан";
        if (IsBusy)
        {
            // Every busy flag from IsBusy is listed; the ones not set are nulls and are dropped by
            // the join.
            string[] busy = [SettingsPopup.IsOpen ? "настройки" : null, TitlesPopup.IsOpen ? "«Вид»" : null,
                CornersPopup.IsOpen ? "углы" : null, RenamePopup.IsOpen ? "переименование" : null,
                _menuOpen ? "меню" : null, _dialogOpen ? "диалог" : null, _resizing ? "размер/перенос" : null,
                SearchBox.IsKeyboardFocusWithin ? "фокус в поиске" : null,
                _tiles.Values.Any(t => t.IsMouseCaptured) ? "мышь захвачена плиткой" : null];
            return "переключатель занят: " + string.Join(", ", busy.Where(s => s != null));
        }
        if (_dragOrder.Count > 0 || Tiles.IsMoving) return "плитки двигаются";
        var above = WindowTracker.WindowAbove(_hwnd);
        if (above != IntPtr.Zero)
        {
            Win32.GetWindowRect(above, out var r);
            Win32.GetWindowRect(_hwnd, out var mine);
            Win32.GetWindowThreadProcessId(above, out var pid);
            string proc = "?";
            // The process may have exited since the handle was read; the name then stays "?".
            try { proc = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName; } catch { /* ушёл */ }
            return $"закрыто окном «{Win32.GetTitle(above)}» ({proc}, класс {Win32.GetClassName(above)}, {r.Right - r.Left}×{r.Bottom - r.Top} в ({r.Left}, {r.Top})); " +
                $"переключатель {mine.Right - mine.Left}×{mine.Bottom - mine.Top} в ({mine.Left}, {mine.Top})";
        }
        return null;
    }

    #endregion
}
