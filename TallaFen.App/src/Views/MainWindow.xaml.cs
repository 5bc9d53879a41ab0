/*
 * Runs the main window either as a strip docked to the top or bottom edge of a monitor or as a
 * normal floating window, and shows a large hover preview for tiles while docked. A change of dock
 * setting goes through OnDockChanged, which calls ShowDocked or Undock. Both swap the window
 * chrome in ApplyDockChrome and then set the window rect, which is kept in _target. OnAppBarsMoved
 * and UpdateStripWidth compare against _target to decide whether to move or resize the strip.
 * Hovering a tile starts a timer that shows a HoverPreview. Resting on that preview for the system
 * hover time starts a DWM live peek of the real window, and EndLivePeek undoes it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TallaFen.Models;
using TallaFen.Native;
using TallaFen.Services;
using TallaFen.ViewModels;
using TallaFen.Views.Controls;

namespace TallaFen.Views;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow, ITileHost
{
    /// <summary>
    /// Standard Win32 window-message ids and WM_NCHITTEST result codes, used by the window's
    /// message handling.
    /// </summary>
    private const int WM_ACTIVATE = 6;
    private const int WM_WINDOWPOSCHANGED = 0x47;
    private const int WM_NCHITTEST = 0x84;
    private const int WM_DISPLAYCHANGE = 0x007E;
    private const int HTCLIENT = 1;
    private const int HTTOP = 12;
    private const int HTBOTTOM = 15;

    /// <summary>
    /// DWM corner attribute and its values. ApplyDockChrome asks for rounded corners while docked
    /// and for the system default while floating.
    /// </summary>
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_DEFAULT = 0;
    private const int DWMWCP_ROUND = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Both values are in DIPs. DockMinHeight is the floor for the strip height and for MinHeight
    /// while docked. DockGrip is extra room kept past the last tile when the packed strip width is
    /// computed.
    /// </summary>
    private const double DockMinHeight = 110;
    private const double DockGrip = 6;

    /// <summary>
    /// Records whether the docked chrome is currently applied. ApplyDockChrome returns early when
    /// this already matches, so controls are never moved into the menu twice.
    /// </summary>
    private bool _railOn;
    /// <summary>
    /// Narrowed strip width in physical pixels when the tiles don't fill the monitor; 0 means use
    /// the full width of _target.
    /// </summary>
    private int _stripWidth;
    private HoverPreview? _hoverPreview;
    private WindowTile? _hoverTile;
    /// <summary>
    /// Delay in ms before a hover preview reacts to the pointer leaving a tile.
    /// </summary>
    private const int LeaveDelay = 400;
    private nint _livePeek;
    private const int Zone = 32;
    private const int GraceRadius = 260;
    private const int SlideDistance = 70;
    private nint _hwnd;
    private int _monitorFilter;
    private WindowTile? _peek;
    private int _slowTicks;
    private WindowTile? _renaming;
    private Point _dragGrab;
    private bool _following;
    private bool _renameCancel;
    private bool _menuOpen;
    private bool _dialogOpen;
    private bool _resizing;
    private bool _armed;
    private Win32.POINT? _grace;
    private bool _hiding;
    private DateTime _animStart;
    private int _animFrom;
    private int _animTo;
    private int _animY;
    private Action? _animDone;
    private bool _suppressUi;
    /// <summary>
    /// Last rect set by PlaceDock or Undock, in physical pixels. It is compared to skip needless
    /// re-placement and caps the strip width.
    /// </summary>
    private Win32.RECT _target;
    private IconOverlay? _icons;
    private Snapshots? _snapshots;
    private bool _inTaskbar;
    private bool _noSlide;
    private System.Windows.Threading.DispatcherTimer? _latestTimer;

    /// <summary>
    /// Reads the saved setting, so it changes as soon as the setting is written. _railOn, by
    /// contrast, tracks whether the docked chrome is applied.
    /// </summary>
    private static bool Docked
    {
        get
        {
            return Settings.Current.Dock is "Top" or "Bottom";
        }
    }

    /// <summary>
    /// The chrome is applied before placement so that margins and minimum sizes are already in
    /// docked form. The strip is placed again at Loaded priority, once layout has run with the new
    /// chrome. That callback checks Docked and IsShown again because the window may have been
    /// undocked or hidden in the meantime.
    /// </summary>
    private void ShowDocked(ShowReason reason)
    {
        ApplyDockChrome(true);
        Parking.RaiseAll();
        if (!IsVisible) Show();
        PlaceDock();
        Raise(reason);
        IsShown = true;
        _armed = true;
        _grace = null;
        FillMonitors();
        Rebuild();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (Docked && IsShown)
            {
                PlaceDock();
                UpdateThumbnails(true);
            }
        });
        App.Current.Fab.SetShown(true);
        _watch.Start();
    }

    /// <summary>
    /// The watcher and any hover preview are stopped before hiding. ReleaseDock then gives up the
    /// app-bar registration and the window fit.
    /// </summary>
    private void HideDocked()
    {
        HideHover();
        _watch.Stop();
        DockMenu.IsOpen = false;
        EdgeFrame.BorderBrush = System.Windows.Media.Brushes.Transparent;
        AppLog.Info("Лента спрятана: место на экране освобождено.");
        Hide();
        ReleaseDock();
        IsShown = false;
        App.Current.Fab.SetShown(false);
    }

    /// <summary>
    /// Public so that the screen area is given back both on hide and on undock.
    /// </summary>
    public void ReleaseDock()
    {
        AppBar.Remove(_hwnd);
        _stripFit.Release();
    }

    /// <summary>
    /// When called off the UI thread, this re-posts itself to the dispatcher. The fade rises to
    /// full opacity by 250 ms, holds until 400 ms, then fades out by 1100 ms.
    /// </summary>
    private void FlashFit()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(FlashFit); return; }
        var animation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
        animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250)),
            new System.Windows.Media.Animation.SineEase()));
        animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400))));
        animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1100)),
            new System.Windows.Media.Animation.SineEase()));
        FitFlash.BeginAnimation(OpacityProperty, animation);
    }

    private void FitWindowsToStrip()
    {
        // Windows are fitted only while the strip is both docked and visible.
        if (!_railOn || !IsShown) return;
        _stripFit.FitAll(Tracker.Windows);
    }

    /// <summary>
    /// If no monitor id has been saved yet and the found monitor has one, that id is stored, so
    /// later lookups resolve to the same monitor.
    /// </summary>
    private MonitorInfo DockMonitor()
    {
        AppSettings settings = Settings.Current;
        var monitor = Monitors.Find(settings.DockMonitor, settings.DockDevice);
        if (settings.DockMonitor.Length == 0 && monitor.Id.Length > 0)
            SetDockMonitor(monitor);
        return monitor;
    }

    private static void SetDockMonitor(MonitorInfo monitor)
    {
        Settings.Current.DockMonitor = monitor.Id;
        Settings.Current.DockDevice = monitor.Device;
        Settings.Touch();
    }

    /// <summary>
    /// Strip height in physical pixels is the larger of the setting and DockMinHeight, times the
    /// monitor scale, capped at half the monitor height. For example, a setting of 90 at scale 1.5
    /// gives 110 × 1.5 = 165. A setting of 800 at scale 1.5 gives 1200, which is capped to 540 on a
    /// monitor 1080 pixels high.
    /// </summary>
    private static int DockPixels(MonitorInfo monitor) => Math.Min(
        (int)(Math.Max(Settings.Current.DockHeight, DockMinHeight) * monitor.Scale),
        monitor.Bounds.Height / 2);

    private void PlaceDock()
    {
        AppSettings settings = Settings.Current;
        MonitorInfo monitor = DockMonitor();
        ApplyDockMargins();
        AppBar.Register(_hwnd, AppBarMessage);
        // With DockReserve on, the rect comes from AppBar.Place; otherwise it comes from
        // AppBar.Where. OnAppBarsMoved also uses AppBar.Where to compute the space without placing
        // the window.
        Win32.RECT rect = settings.DockReserve
            ? AppBar.Place(_hwnd, monitor, settings.Dock == "Top", DockPixels(monitor))
            : AppBar.Where(_hwnd, monitor, settings.Dock == "Top", DockPixels(monitor));
        // The log line is written only when the rect actually changes, so repeated placements stay
        // quiet.
        if (!SameRect(rect, _target))
            AppLog.Info($"Лента: {settings.Dock}, монитор {monitor.Number}, " +
                     $"{rect.Width}×{rect.Height} в ({rect.Left}, {rect.Top}).");
        _target = rect;

        // A narrowed strip keeps its width but is never wider than the new rect. For example,
        // _stripWidth 1059 with a rect 1920 wide gives 1059, while _stripWidth 0 gives 1920.
        int width = _stripWidth > 0 ? Math.Min(_stripWidth, rect.Width) : rect.Width;
        // The window stays topmost but is not activated, so keyboard focus remains where it was.
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST,
            rect.Left, rect.Top, width, rect.Height, Win32.SWP_NOACTIVATE);
        _stripFit.Apply(rect, settings.Dock == "Top", Tracker.Windows);
    }

    private static bool SameRect(Win32.RECT a, Win32.RECT b) =>
        a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;

    private void OnAppBarsMoved()
    {
        // Ignored during a user resize, so a resize isn't fought by re-placement.
        if (!Docked || !IsShown || _resizing) return;
        MonitorInfo monitor = DockMonitor();
        var space = AppBar.Where(_hwnd, monitor, Settings.Current.Dock == "Top", DockPixels(monitor));
        if (!SameRect(space, _target)) PlaceDock();
    }

    private void OnDockChanged(object sender, RoutedEventArgs e)
    {
        // _suppressUi blocks events raised while the buttons are being set from code. Picking the
        // current value again does nothing.
        if (_suppressUi || !IsLoaded) return;
        AppSettings settings = Settings.Current;
        string picked = DockTop.IsChecked == true ? "Top" : DockBottom.IsChecked == true ? "Bottom" : "None";
        if (picked == settings.Dock) return;
        // When going from floating to docked, the dock follows the monitor the window is on now.
        if (!Docked) SetDockMonitor(Monitors.FromWindow(_hwnd));
        settings.Dock = picked;
        Settings.Touch();
        AppLog.Info("Расположение: " + picked + ".");
        TitlesPopup.IsOpen = false;
        if (Docked) ShowDocked(ShowReason.Explicit); else Undock();
    }

    private void Undock()
    {
        HideHover();
        DockMenu.IsOpen = false;
        ReleaseDock();
        ApplyDockChrome(false);
        Win32.RECT rect = TargetRect(Monitors.FromWindow(_hwnd));
        _target = rect;
        Win32.SetWindowPos(_hwnd, Topmost ? Win32.HWND_TOPMOST : Win32.HWND_NOTOPMOST,
            rect.Left, rect.Top, rect.Width, rect.Height, Win32.SWP_NOACTIVATE);
        Rebuild();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => UpdateThumbnails(true));
    }

    /// <summary>
    /// The element's parent, index, margin, width and alignment are saved in _inMenu so FromMenu
    /// can put it back. Elements whose parent isn't a Panel are left alone. With stretch, the width
    /// is reset to NaN so the element fills the menu.
    /// </summary>
    private void ToMenu(FrameworkElement element, System.Windows.Controls.Panel target, Thickness margin, bool stretch)
    {
        if (element.Parent is not System.Windows.Controls.Panel parent) return;
        _inMenu.Add((element, parent, parent.Children.IndexOf(element),
            element.Margin, element.Width, element.HorizontalAlignment));
        parent.Children.Remove(element);
        element.Margin = margin;
        if (stretch) { element.Width = double.NaN; element.HorizontalAlignment = HorizontalAlignment.Stretch; }
        target.Children.Add(element);
    }

    private void FromMenu()
    {
        // Elements are restored in reverse order of removal so that the saved indices match again.
        // Math.Min clamps an index that has grown past the parent's current child count.
        for (int i = _inMenu.Count - 1; i >= 0; i--)
        {
            (FrameworkElement element, System.Windows.Controls.Panel parent, int index, Thickness margin,
                double width, HorizontalAlignment alignment) = _inMenu[i];
            (element.Parent as System.Windows.Controls.Panel)?.Children.Remove(element);
            element.Margin = margin;
            element.Width = width;
            element.HorizontalAlignment = alignment;
            parent.Children.Insert(Math.Min(index, parent.Children.Count), element);
        }
        _inMenu.Clear();
    }

    private void OnDockMenuClose(object sender, RoutedEventArgs e)
    {
        DockMenu.IsOpen = false;
    }

    private void OnDockMenuItem(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not System.Windows.FrameworkElement item) return;
        // Only menu items tagged "close" shut the menu; other clicks leave it open.
        if (item.Tag is string tag && tag == "close")
            DockMenu.IsOpen = false;
    }

    /// <summary>
    /// Switches all chrome between docked and floating form. The toolbar controls move into the
    /// dock menu while docked, and the popups are anchored to the rail on its right side.
    /// </summary>
    private void ApplyDockChrome(bool on)
    {
        if (on == _railOn) return;
        _railOn = on;
        var shown = on ? Visibility.Collapsed : Visibility.Visible;
        Bar.Visibility = shown;
        StatusBar.Visibility = shown;
        DockRail.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        RailMonitorButton.Visibility =
            WindowTile.ShowMonitor ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        {
            ToolbarLabels(true);
            BarLabels(true);
            _toolbarFull = _barFull = true;
            Toolbar.Visibility = Visibility.Collapsed;
            System.Windows.Controls.DockPanel.SetDock(FilterBox, System.Windows.Controls.Dock.Right);
            ToMenu(FilterBox, DockMenuSearch, new Thickness(6, 0, 0, 0), false);
            ToMenu(SearchBox, DockMenuSearch, new Thickness(0), true);
            ToMenu(MonitorBox, DockMenuFind, new Thickness(0, 0, 0, 6), true);
            ToMenu(UpdateStatus, DockMenuFind, new Thickness(2, 0, 0, 6), false);
            ToMenu(UpdateButton, DockMenuFind, new Thickness(0, 0, 0, 6), true);
            ToMenu(DedupSwitch, DockMenuSwitches, new Thickness(0, 0, 0, 10), false);
            ToMenu(AutoHideSwitch, DockMenuSwitches, new Thickness(0, 0, 0, 10), false);
            ToMenu(TopmostSwitch, DockMenuSwitches, new Thickness(0, 0, 0, 6), false);
            foreach (var popup in new[] { SettingsPopup, TitlesPopup, CornersPopup })
            {
                popup.PlacementTarget = DockRail;
                popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
            }
        }
        else
        {
            SettingsPopup.PlacementTarget = SettingsButton;
            TitlesPopup.PlacementTarget = BigTitlesButton;
            CornersPopup.PlacementTarget = CornersButton;
            foreach (var popup in new[] { SettingsPopup, TitlesPopup, CornersPopup })
                popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            FromMenu();
            Toolbar.Visibility = Visibility.Visible;
            // FitBars runs at Loaded priority so the toolbar has been measured after becoming
            // visible again.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded, FitBars);
            // Resetting the narrowed width makes the next dock start at the full monitor width.
            _stripWidth = 0;
        }
        EdgeFrame.CornerRadius = new CornerRadius(on ? 0 : 8);
        EdgeFrame.BorderThickness = new Thickness(on ? 0 : 1);
        int corners = on ? DWMWCP_ROUND : DWMWCP_DEFAULT;
        DwmSetWindowAttribute(_hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));
        Win32.ExcludeFromPeek(_hwnd, on);
        _icons?.StayOnPeek(on);
        ApplyDockMargins();
        MinWidth = on ? 0 : 440;
        MinHeight = on ? DockMinHeight : 320;
        Topmost = on || Settings.Current.Topmost;
        Tiles.HeaderHeight = on ? 30 : 61;
        // Compact tiles get a width function only while docked; in floating mode it is null.
        Tiles.StripWidth = on ? (element, height) => ((WindowTile)element).CompactWidth(height) : null;
        WindowTile.Compact = on;
        foreach (var tile in _tiles.Values) tile.ApplyCompact();
        Tiles.InvalidateMeasure();
    }

    /// <summary>
    /// The 8-pixel margin goes on the side away from the screen edge: at the bottom of the tiles
    /// when docked at the top, and at the top when docked at the bottom. The rail's top margin
    /// follows the tiles' top margin so the two line up.
    /// </summary>
    private void ApplyDockMargins()
    {
        int bar = 8;
        TilesHost.Margin = !_railOn
            ? new Thickness(12, 0, 12, 0)
            : Settings.Current.Dock == "Top"
                ? new Thickness(2, 6, 6, bar)
                : new Thickness(2, bar, 6, 6);
        DockRail.Margin = new Thickness(6, TilesHost.Margin.Top, 4, 0);
    }

    private void OnRailHide(object sender, RoutedEventArgs e)
    {
        AppLog.Info("Кнопка на ленте: спрятать.");
        HideSwitcher();
    }

    private void UpdateStripWidth()
    {
        // Nothing happens until PlaceDock has set a target, or while the user resizes.
        if (!_railOn || _resizing || _target.Width <= 0) return;
        Win32.GetWindowRect(_hwnd, out Win32.RECT rect);
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;

        // StripRoom is the current tile width plus the room left to reach the target, in DIPs. For
        // example, a target 1920 wide, a window 1200 wide and a DPI scale of 1.5 add 480 DIPs.
        Tiles.StripRoom = Tiles.ActualWidth
            + (_target.Width - rect.Width) / dpi;

        int wanted = _target.Width;
        // While a drag reorder is in progress, the width stays at the full target.
        if (_dragOrder.Count == 0)
        {
            // Packed width is the right edge of the used tiles in window DIPs, plus DockGrip,
            // scaled and rounded up. For example, (700 + 6) × 1.5 gives 1059.
            int packed = (int)Math.Ceiling((Tiles.TranslatePoint(new Point(Tiles.UsedWidth, 0), this).X + DockGrip) * dpi);
            wanted = Tiles.StripPacked && packed < _target.Width ? packed : _target.Width;
            _stripFit.SetUsed(Math.Min(packed, _target.Width), Tracker.Windows);
        }
        _stripWidth = wanted < _target.Width ? wanted : 0;
        // Only the width changes; position and z-order are kept.
        if (wanted != rect.Width)
            Win32.SetWindowPos(_hwnd, nint.Zero, 0, 0, wanted, rect.Height, Win32.SWP_NOACTIVATE | Win32.SWP_NOZORDER | Win32.SWP_NOMOVE);
    }

    private void RefreshStrip()
    {
        if (!_railOn) return;
        foreach (WindowTile tile in _tiles.Values) tile.ApplyCompact();
        Tiles.InvalidateMeasure();
        UpdateThumbnails();
    }

    private void OnDockToWindow(object sender, RoutedEventArgs e)
    {
        Settings.Current.Dock = "None";
        Settings.Touch();
        AppLog.Info("Расположение: None.");
        Undock();
    }

    private void OnDockMenu(object sender, RoutedEventArgs e)
    {
        HideHover();
        DockMenu.IsOpen = !DockMenu.IsOpen;
    }

    public void TileHover(WindowTile tile, bool over)
    {
        if (!_railOn || !Settings.Current.HoverPreview) return;
        // A leave event from a tile other than the current one is ignored, so a late leave can't
        // clear a newer hover.
        if (!over && _hoverTile != tile) return;
        _hoverTile = over ? tile : null;
        // Leaving waits LeaveDelay ms. Moving between tiles while the preview is already up
        // switches after 70 ms. A first hover waits 300 ms.
        int delay = !over ? LeaveDelay
            : _hoverPreview is { IsVisible: true } ? 70
            : 300;
        StartHoverTimer(delay);
    }

    private void StartHoverTimer(int delay)
    {
        _hoverTimer.Stop();
        _hoverTimer.Interval = TimeSpan.FromMilliseconds(delay);
        _hoverTimer.Tick -= OnHoverTimer;
        _hoverTimer.Tick += OnHoverTimer;
        _hoverTimer.Start();
    }

    private void OnHoverTimer(object? sender, EventArgs e)
    {
        _hoverTimer.Stop();

        // After a leave, a visible preview stays up while the pointer is over it.
        if (_hoverTile is null && _hoverPreview is { IsVisible: true } preview)
        {
            if (preview.IsMouseOver) return;
        }

        WindowTile? tile = _hoverTile;
        // Any busy state, an open menu, an active peek or a hidden strip closes the preview
        // instead of showing it.
        if (tile is null || !tile.IsMouseOver || !_railOn || IsBusy || DockMenu.IsOpen || _peek is not null || !IsShown)
        {
            _hoverPreview?.HideNow();
            return;
        }

        // PointToScreen already gives physical pixels, so only the tile's DIP width is scaled to
        // find its right edge.
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        double left = tile.PointToScreen(new Point(0, 0)).X;
        double right = left + tile.ActualWidth * scale;

        System.Windows.Media.Imaging.BitmapSource? shot =
            tile.ShowsSnapshot ? WindowTile.SnapshotOf?.Invoke(tile.Item)?.Item1 : null;

        // A live peek of the previous window ends before the preview switches to another item.
        if (_hoverPreview?.Item != tile.Item) EndLivePeek();

        // The size setting is clamped to 30–90 percent and passed as a fraction, for example 120
        // becomes 0.9.
        EnsureHoverPreview().ShowFor(tile.Item, shot, (int)left, (int)right, DockMonitor(),
            Settings.Current.Dock == "Top",
            Math.Clamp(Settings.Current.HoverPreviewSize, 30, 90) / 100.0,
            _target);
    }

    private void HideHover()
    {
        _sizeDemoTimer.Stop();
        _hoverTimer.Stop();
        _livePeekTimer.Stop();
        _hoverTile = null;
        EndLivePeek();
        _hoverPreview?.HideNow();
    }

    /// <summary>
    /// The preview is created lazily, so its handlers and the peek timer's Tick handler are
    /// attached only once.
    /// </summary>
    private HoverPreview EnsureHoverPreview()
    {
        if (_hoverPreview is not null) return _hoverPreview;
        var preview = _hoverPreview = new HoverPreview();
        preview.MouseEnter += (_, _) => {
            _hoverTimer.Stop();
            _livePeekTimer.Stop();
            _livePeekTimer.Interval = SystemParameters.MouseHoverTime;
            _livePeekTimer.Start();
        };
        // Курсор ушёл с карточки — подглядывание гаснет вместе со своим кадром.
        preview.MouseLeave += (_, _) => {
            _livePeekTimer.Stop();
            EndLivePeek();
            if (_hoverTile is null) StartHoverTimer(70);
        };
        preview.Clicked += item => {
            AppLog.Info($"Клик по большому превью: «{item.Title}» ({item.App}).");
            HideHover();
            SwitchTo(item);
        };
        _livePeekTimer.Tick += (_, _) => {
            _livePeekTimer.Stop();
            if (preview is { IsVisible: true, IsMouseOver: true })
                if (preview.Item is { } hit) StartLivePeek(hit);
        };
        return preview;
    }

    /// <summary>
    /// Windows in the tray, hidden by their app, or minimized but not parked are not peeked. The
    /// window is revealed before the DWM call. On a non-S_OK result or an exception it is hidden
    /// again. Only on success is it kept in _livePeek.
    /// </summary>
    private void StartLivePeek(WindowItem item)
    {
        nint hwnd = item.Hwnd;
        if (item.InTray || Win32.IsHiddenByApp(hwnd)
            || (Win32.IsIconic(hwnd) && !Parking.IsParked(hwnd))) return;
        EndLivePeek();
        try
        {
            Parking.Reveal(hwnd, true);
            int result = Win32.DwmpActivateLivePreview(
                1, hwnd, nint.Zero, 1, nint.Zero);
            if (result == Win32.S_OK) { _livePeek = hwnd; return; }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Подглядывание за окном не работает: " + ex.Message);
        }
        Parking.Reveal(hwnd, false);
    }

    private void EndLivePeek()
    {
        // _livePeek is cleared before the DWM call, so a nested call returns early. The window is
        // hidden again even if the call throws.
        if (_livePeek == nint.Zero) return;
        nint hwnd = _livePeek;
        _livePeek = nint.Zero;
        try
        {
            Win32.DwmpActivateLivePreview(0, hwnd, nint.Zero, 1, nint.Zero);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Подглядывание не снялось: " + ex.Message);
        }
        Parking.Reveal(hwnd, false);
    }

    private void ForgetHover(WindowTile tile)
    {
        // Called for a tile that is going away. Hover state is cleared only when it belongs to
        // that tile.
        if (_hoverTile == tile) HideHover();
    }
}
