/*
 * Keeps the switcher window's tile list, toolbar, title bar and settings popups in step with the
 * tracked windows and user settings. Rebuild matches the _tiles dictionary to Tracker.Windows,
 * then filters and orders the visible tiles. Most toggles and sliders write Settings.Current, call
 * Settings.Touch, then repaint through Rebuild, ApplyTitleStyle, SyncIcons or RefreshStrip.
 * WndProc passes each message to dock handling first, then tracks the move/resize loop to save
 * placement or finish a dock resize. Closing hides the window unless the app is exiting, and
 * minimizing moves it onto the taskbar. The _suppressUi flag marks changes made by code so the
 * selection and slider handlers skip them.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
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
using TallaFen.Views.Controls;
using Button = Wpf.Ui.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;
using MessageBox = Wpf.Ui.Controls.MessageBox;

namespace TallaFen.Views;

/// <summary>Окно-переключатель.</summary>
public partial class MainWindow : FluentWindow, ITileHost
{
    /// <summary>
    /// Freezes the brush so it can no longer change, then returns the same instance so the call
    /// fits inside a static field initializer.
    /// </summary>
    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// One shared frozen brush, used by Toast for error messages instead of the theme's BrandBrush.
    /// </summary>
    private static readonly Brush ErrorBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0x99, 0xA4)));

    /// <summary>Цвета крупных названий; первый — белый по умолчанию.</summary>
    private static readonly string[] TitlePalette =
        ["#FFFFFF", "#FFE066", "#FFB86B", "#FF8A8A", "#F5A3D7", "#B9A8FF", "#7CC4FF", "#7FE0C8", "#A6E37A"];

    /// <summary>Сколько места нужно панели со всеми подписями. Если подписи сейчас
    /// спрятаны, на время замера они включаются.</summary>
    private static double FullWidth(Panel panel, Action<bool> labels, bool current)
    {
        // The labels callback sets the label visibility. When labels are hidden, they are shown
        // for the measurement and hidden again afterwards, so the result is always the width with
        // labels.
        if (!current)
        {
            labels(true);                                       // дать шире
        }
        double width = 0;
        foreach (UIElement child in panel.Children)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;                                       // спрятанное места не просит
            }

            // Measuring with infinite space gives each child's natural width. The widths are added
            // up, and the caller adds any panel margins itself.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            width += child.DesiredSize.Width;
        }
        if (!current)
        {
            labels(false);
        }
        return width;
    }

    /// <summary>Граница окна работает и без рамки, как на крестике.</summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The Win32 messages for entering the move/size loop, a DPI change, and leaving the
        // move/size loop.
        const int WmEnterSizeMove = 0x0231, WmDpiChanged = 0x02E0, WmExitSizeMove = 0x0232;

        // Dock handling sees every message first. A non-null result is returned at once, and the
        // switch below is skipped.
        if (DockMessage(hwnd, msg, wParam, lParam, ref handled) is { } lResult)
        {
            return lResult;
        }
        switch (msg)
        {
            case WmEnterSizeMove:
                _resizing = true;
                break;
            case WmDpiChanged:
                // For WM_DPICHANGED, lParam points to the suggested RECT. Outside a user drag, and
                // once _target has a width, the suggested Left is kept but Top and size come from
                // _target. Example: Left 100 with target top 50, width 300, height 800 gives (100,
                // 50, 400, 850).
                if (!_resizing && _target.Width > 0)
                {
                    // при смене DPI панель сама встаёт на нужное место и размер
                    var rect = Marshal.PtrToStructure<Win32.RECT>(lParam);
                    Marshal.StructureToPtr(new Win32.RECT(rect.Left, _target.Top, rect.Left + _target.Width, _target.Top + _target.Height), lParam, false);
                }
                break;
            case WmExitSizeMove:
                // At the end of a drag the flag is cleared and _armed is set; OnAutoHideToggle
                // clears _armed again. A docked window finishes its dock resize, and a free window
                // saves its placement.
                _resizing = false;
                _armed = true;
                if (Docked)
                {
                    FinishDockResize();
                }
                else
                {
                    SavePlacement();
                }
                break;
        }
        return IntPtr.Zero;
    }

    /// <summary>Крестик и системное закрытие прячут окно в трей: полный выход — через кнопку «Выход» в заголовке.</summary>
    private void OnClosingWindow(object? sender, CancelEventArgs e)
    {
        // While the app is not exiting, the close is cancelled and the window is only hidden.
        // During Quit the close goes ahead.
        if (!((App)Application.Current).IsExiting)
        {
            AppLog.Info("Крестик окна: спрятано в трей.");
            e.Cancel = true;
            HideSwitcher();
        }
    }

    /// <summary>Свёрнутое окно не уходит в трей: оно остаётся на панели задач, а лишнее убирает кнопка.</summary>
    private void OnStateChangedWindow(object? sender, EventArgs e)
    {
        // Standard Win32 values: SW_HIDE, SW_SHOWMINNOACTIVE, GWL_EXSTYLE, WS_EX_TOOLWINDOW and
        // WS_EX_APPWINDOW.
        const int SwHide = 0, SwShowMinNoActive = 7, GwlExStyle = -20;
        const long WsExToolWindow = 0x80, WsExAppWindow = 0x40000;

        // _inTaskbar makes this branch run once per minimize, even if StateChanged fires again
        // while minimized.
        if (WindowState == WindowState.Minimized && !_inTaskbar)
        {
            AppLog.Info("Свёрнуто на панель задач.");
            _inTaskbar = true;
            _watch.Stop();
            _hideTimer.Stop();
            SettingsPopup.IsOpen = TitlesPopup.IsOpen = false;
            IsShown = false;
            ((App)Application.Current).Fab.SetShown(false);
            // The window is hidden before its extended style changes and shown again after, so the
            // taskbar picks up the new style. Since & binds tighter than |, the tool-window bit is
            // cleared first and then the app-window bit is set.
            Win32.ShowWindow(_hwnd, SwHide);
            Win32.SetWindowLongPtr(_hwnd, GwlExStyle, new IntPtr(Win32.GetExStyle(_hwnd) & ~WsExToolWindow | WsExAppWindow));
            Win32.ShowWindow(_hwnd, SwShowMinNoActive);
        }
        else if (WindowState != WindowState.Minimized && _inTaskbar)
        {
            AppLog.Info("Развёрнуто с панели задач.");
            _inTaskbar = false;
            // The reverse of the minimize branch: hide, restore the tool-window style, then show
            // the switcher on the side the Fab reports.
            Win32.ShowWindow(_hwnd, SwHide);
            Win32.SetWindowLongPtr(_hwnd, GwlExStyle, new IntPtr(Win32.GetExStyle(_hwnd) & ~WsExAppWindow | WsExToolWindow));
            ShowSwitcher(((App)Application.Current).Fab.Side, ShowReason.Explicit);
        }
    }

    /// <summary>Полный выход из программы: кнопка «Выход» в заголовке.</summary>
    private void OnExitClick(object sender, RoutedEventArgs e) => ((App)Application.Current).Quit("кнопка «Выход» в заголовке");

    /// <summary>Короткая сводка состояния для лога по сигналу USR1.</summary>
    public string StateLine() => $"Окон {Tracker.Windows.Count} (скрыто {Tracker.Windows.Count(w => w.HiddenByUser)}), плиток {_tiles.Count}, превью {_tiles.Values.Count(t => t.HasThumbnail)}, «живых» свёрнутых {Parking.Count}, окно {(IsShown ? "показано" : _inTaskbar ? "на панели задач" : "спрятано")}.";

    /// <summary>Строит список: убирает исчезнувшее, добавляет новое, пересчитывает порядок и фильтр.</summary>
    private void Rebuild()
    {
        // A non-empty _dragOrder means a tile is being dragged.
        if (_dragOrder.Count > 0)
        {
            return; // пока плитку тянут, список на месте: пересборка рвёт перетаскивание
        }

        var all = Tracker.Windows;
        // ToList takes a snapshot, because _tiles is changed inside the loop. Each tile whose
        // window is gone is detached, forgotten for hover, removed from the panel and the
        // dictionary, and cleared as peek if it was the peeked tile.
        foreach (var item in _tiles.Keys.Where(w => !all.Contains(w)).ToList())
        {
            var tile = _tiles[item];
            tile.Detach();
            ForgetHover(tile);
            Tiles.Children.Remove(tile);
            _tiles.Remove(item);
            if (ReferenceEquals(_peek, tile))
            {
                _peek = null;
                Tiles.Peek = null;
            }
        }
        foreach (var w in all)
        {
            if (!_tiles.ContainsKey(w))
            {
                var tile = new WindowTile(w, this);
                // Attaching to the host handle waits until the tile is loaded into the visual
                // tree.
                tile.Loaded += (_, _) => tile.Attach(_hwnd);
                _tiles[w] = tile;
                Tiles.Children.Add(tile);
            }
        }

        // The hidden tab shows only windows the user hid, and every other filter shows only the
        // rest. A monitor filter of 0 or an empty query lets everything through. Pinned windows
        // come first, then windows by Order.
        var ordered = all
            .Where(w => w.HiddenByUser == (_filter == "hidden"))
            .Where(w => _filter switch { "open" => !w.IsMinimized, "min" => w.IsMinimized, _ => true })
            .Where(w => _monitorFilter == 0 || w.Monitor == _monitorFilter)
            .Where(w => _query.Length == 0 || w.Matches(_query))
            .OrderByDescending(w => w.IsPinned)
            .ThenBy(w => w.Order)
            .ToList();

        foreach (var (item, tile) in _tiles)
        {
            // Tiles are never removed for filtering; tiles that do not match are only collapsed.
            tile.Visibility = ordered.Contains(item) ? Visibility.Visible : Visibility.Collapsed;
        }

        Tiles.Ordered = ordered.Select<WindowItem, UIElement>(w => _tiles[w]).ToList();
        // The empty-list text is shown only when nothing matches and rail mode is off.
        EmptyText.Visibility = ordered.Count == 0 && !_railOn ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = Loc.T(_filter == "hidden" ? "EmptyHidden" : "Empty");
        PaintCounts();

        // раскладка меняется не раньше следующего круга диспетчера: строку состояния пишем после неё.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            GridText.Text = Tiles.Columns > 0 ? Loc.F("StatusGrid", Tiles.Columns, Tiles.Rows) : "";
            UpdateThumbnails(queryTileSize: true);
        });
    }

    /// <summary>Обновляет превью всех плиток и сверяет значки.</summary>
    private void UpdateThumbnails(bool queryTileSize = false)
    {
        foreach (var tile in _tiles.Values)
        {
            tile.UpdateThumbnail(queryTileSize);
        }
        SyncIcons();
    }

    private void PaintCounts()
    {
        // Windows the user hid are left out of the main count, the minimized count and the
        // attention count, and are counted on their own.
        var ordinary = Tracker.Windows.Where(w => !w.HiddenByUser).ToList();
        int mins = ordinary.Count(w => w.IsMinimized);
        int attention = ordinary.Count(w => w.Attention);
        int hidden = Tracker.Windows.Count(w => w.HiddenByUser);
        CountAll.Text = ordinary.Count.ToString();
        CountHidden.Text = hidden.ToString();
        var visible = hidden > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Showing or hiding the hidden tab changes the toolbar width, so FitBars is queued to run
        // after layout.
        if (FilterHidden.Visibility != visible)
        {
            FilterHidden.Visibility = visible;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FitBars);
        }
        // When the last hidden window is gone while the hidden tab is selected, the selection
        // moves back to the all tab.
        if (hidden == 0 && (FilterHidden.IsChecked ?? false))
        {
            FilterAll.IsChecked = true;
        }
        // The events part is added only when at least one window asks for attention.
        StatusText.Text = Loc.F("StatusCount", ordinary.Count, mins)
            + (attention > 0 ? Loc.F("StatusEvents", attention) : "");
    }

    private static readonly string[] HintKeys = ["HintName", "HintWheel", "HintMiddle", "HintRight", "HintDrag"];

    private void PaintHints() => HintsText.Text = string.Join("   ·   ", HintKeys.Select(Loc.T));

    /// <summary>Заполняет список мониторов; при одном мониторе список прячется.</summary>
    private void FillMonitors()
    {
        // _suppressUi makes OnMonitorChanged ignore the selection events caused by clearing and
        // refilling the list.
        int count = Monitors.All().Count;
        int was = _monitorFilter;
        _suppressUi = true;
        MonitorBox.Items.Clear();
        MonitorBox.Items.Add(new ComboBoxItem { Content = Loc.T("AllMonitors"), Tag = 0 });
        for (int n = 1; n <= count; n++)
        {
            MonitorBox.Items.Add(new ComboBoxItem { Content = Loc.F("MonitorN", n), Tag = n });
        }
        // Item n is monitor n and item 0 is all monitors, so the filter value is also the item
        // index. Example: filter 2 with three monitors selects index 2, but if only one monitor is
        // left, 2 > 1 resets the filter to 0.
        if (was > count)
        {
            was = 0;
            _monitorFilter = 0; // пропал монитор, на котором стоял фильтр
        }
        MonitorBox.SelectedIndex = was;
        MonitorBox.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Tiles are repainted only when a monitor was added or removed, not on every show.
        if (WindowTile.ShowMonitor != count > 1)
        {
            WindowTile.ShowMonitor = count > 1; // метка монитора лишняя, когда он всего один
            foreach (var tile in _tiles.Values) tile.Repaint();
        }
        _suppressUi = false;
    }

    /// <summary>Короткое всплывающее сообщение; ошибка выводится цветом ошибки.</summary>
    private void Toast(string text, bool error = false)
    {
        ToastText.Text = text;
        if (error)
        {
            // The error colour is a fixed brush. Otherwise a resource reference to BrandBrush is
            // set, so the colour follows theme changes.
            ToastText.Foreground = ErrorBrush;
        }
        else
        {
            ToastText.SetResourceReference(TextBlock.ForegroundProperty, "BrandBrush");
        }
        // Stopping first restarts _toast from the beginning, so a new message gets its full time
        // even if the last one is still showing.
        _toast.Stop();
        _toast.Start();
    }

    /// <summary>Панель задач на всю ширину нужна не всегда: когда не хватает места,
    /// подписи к кнопкам прячутся. Чтобы подписи не мигали на границе,
    /// включаются они только при запасе в 24 точки.</summary>
    private void FitBars()
    {
        // In rail mode the label fitting is skipped entirely.
        if (!IsLoaded || _railOn)
        {
            return;
        }
        double toolbarRoom = ((FrameworkElement)Toolbar.Parent).ActualWidth;
        double toolbarWant = FullWidth(Toolbar, ToolbarLabels, _toolbarFull) + Toolbar.Margin.Left + Toolbar.Margin.Right;
        // Labels that are shown stay shown while they fit. Labels that are hidden come back only
        // with 24 points to spare. Example: with 500 of room and labels hidden, 490 needed stays
        // hidden, and 476 or less is needed to show them.
        _toolbarFull = toolbarWant <= toolbarRoom - (_toolbarFull ? 0 : 24);
        ToolbarLabels(_toolbarFull);
        // The title bar's trailing buttons follow the same rule, but their room leaves out a fixed
        // 420 points.
        double barRoom = Bar.ActualWidth - 420d; // логотип и заголовок не считаются
        double barWant = FullWidth(BarTrailing, BarLabels, _barFull);
        _barFull = barWant <= barRoom - (_barFull ? 0 : 24);
        BarLabels(_barFull);
    }

    private void ToolbarLabels(bool on)
    {
        var visible = on ? Visibility.Visible : Visibility.Collapsed;
        CornersLabel.Visibility = TitlesLabel.Visibility = GroupLabel.Visibility = visible;
    }

    private void BarLabels(bool on)
    {
        var visible = on ? Visibility.Visible : Visibility.Collapsed;
        DedupLabel.Visibility = AutoHideLabel.Visibility = TopmostLabel.Visibility = ExitLabel.Visibility = visible;
        // ExitIcon keeps a 6-point right gap only while its label is shown.
        ExitIcon.Margin = new Thickness(0, 0, on ? 6 : 0, 0); // отступ не нужен, когда подписи рядом нет
    }

    private void OnLanguageChanged()
    {
        // Text widths change with the language, so labels are refitted after tile repaints. The
        // monitor list and counts are refilled with new strings, and Rebuild runs last to refresh
        // the empty text and grid status.
        foreach (var tile in _tiles.Values) tile.Repaint();
        FitBars();
        FillMonitors();
        PaintHints();
        PaintCounts();
        PaintUpdate();
        Rebuild();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Spaces at either end of the search text are trimmed, so a query of only spaces matches
        // everything.
        _query = SearchBox.Text.Trim();
        Rebuild();
    }

    /// <summary>Вкладки окон: обычные и спрятанные.</summary>
    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        if (FilterHidden == null) // событие может прийти до загрузки разметки
        {
            return;
        }
        // ?? binds tighter than ?:, so an unset IsChecked counts as false and gives "all". Before
        // load, only the filter is stored, and the next Rebuild applies it.
        _filter = FilterHidden.IsChecked ?? false ? "hidden" : "all";
        if (IsLoaded)
        {
            Rebuild();
        }
    }

    private void OnMonitorChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUi || MonitorBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        // The tag is the int set in FillMonitors: 0 for all monitors, n for monitor n.
        _monitorFilter = (int)item.Tag;
        Rebuild();
    }

    private void OnAspectChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUi || AspectBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        // The tag is parsed with the invariant culture, so a decimal point in the XAML value reads
        // the same in every locale. The tile panel is then measured again with the new aspect.
        Settings.Current.Aspect = double.Parse((string)item.Tag, CultureInfo.InvariantCulture);
        Tiles.Aspect = Settings.Current.Aspect;
        Tiles.InvalidateMeasure();
        Settings.Touch();
    }

    private void OnAutoHideToggle(object sender, RoutedEventArgs e)
    {
        Settings.Current.AutoHide = AutoHideSwitch.IsChecked == true;
        Settings.Touch();
        // Changing auto-hide also clears _armed.
        _armed = false;
        Toast(Loc.T(Settings.Current.AutoHide ? "ToastAutoHideOn" : "ToastAutoHideOff"));
    }

    private void OnTitlesClick(object sender, RoutedEventArgs e) => TitlesPopup.IsOpen = !TitlesPopup.IsOpen;

    /// <summary>Переключатель крупных подписей.</summary>
    private void OnBigTitlesSwitch(object sender, RoutedEventArgs e) => SetBigTitles(BigTitlesSwitch.IsChecked == true);

    /// <summary>Что выводить в подписи: окно, программу или всё вместе.</summary>
    private void OnTitlePartChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressUi || !IsLoaded)
        {
            return;
        }
        // The result is "full" when neither the window part nor the app part is checked.
        Settings.Current.TitlePart = PartWindow.IsChecked == true ? "window"
            : PartApp.IsChecked == true ? "app" : "full";
        Settings.Touch();
        AppLog.Info("Что в названии: " + Settings.Current.TitlePart + ".");
        ApplyTitleStyle();
    }

    private void OnAppFirstSwitch(object sender, RoutedEventArgs e)
    {
        Settings.Current.AppFirst = AppFirstSwitch.IsChecked == true;
        Settings.Touch();
        AppLog.Info("Перевернуть наименование: " + (Settings.Current.AppFirst ? "вкл" : "выкл") + ".");
        ApplyTitleStyle();
    }

    /// <summary>Переключатель снимков окон, спрятанных в трей.</summary>
    private void OnTraySnapshotsSwitch(object sender, RoutedEventArgs e)
    {
        Settings.Current.TraySnapshots = TraySnapshotsSwitch.IsChecked == true;
        Settings.Touch();
        AppLog.Info("Снимки окон в трее: " + (Settings.Current.TraySnapshots ? "вкл" : "выкл") + ".");
        RepaintSnapshots();
    }

    /// <summary>Перерисовывает снимки у плиток окон из трея и сверяет значки.</summary>
    private void RepaintSnapshots()
    {
        foreach (var tile in _tiles.Values.Where(t => t.Item.InTray))
        {
            tile.PaintSnapshot();
        }
        SyncIcons();
    }

    private void OnTrayWindowsSwitch(object sender, RoutedEventArgs e)
    {
        Settings.Current.TrayWindows = TrayWindowsSwitch.IsChecked == true;
        // The snapshot switch is enabled only when tray programs are on. Tracker.Refresh runs
        // before Rebuild so the list gains or loses tray windows at once.
        TraySnapshotsSwitch.IsEnabled = Settings.Current.TrayWindows;
        Settings.Touch();
        AppLog.Info("Программы из трея: " + (Settings.Current.TrayWindows ? "вкл" : "выкл") + ".");
        Tracker.Refresh();
        Rebuild();
    }

    private void OnBigIconsSwitch(object sender, RoutedEventArgs e)
    {
        Settings.Current.BigIcons = BigIconsSwitch.IsChecked == true;
        Settings.Touch();
        AppLog.Info("Крупные значки: " + (Settings.Current.BigIcons ? "вкл" : "выкл") + ".");
        SyncIcons();
        RefreshStrip();
    }

    private void OnIconSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler can run before the markup has set the text field, for example while the
        // slider takes its starting value.
        if (IconSizeText == null)
        {
            return;
        }
        IconSizeText.Text = $"{e.NewValue:0} px";
        if (_suppressUi || !ByHand(IconSizeSlider))
        {
            return; // значение поменяла программа, а не пользователь: настройку не трогаем
        }
        // Rail mode and tile mode keep separate icon sizes, and the slider edits the size for the
        // current mode.
        if (_railOn)
        {
            Settings.Current.StripIconSize = e.NewValue;
        }
        else
        {
            Settings.Current.IconSize = e.NewValue;
        }
        Settings.Touch();
        SyncIcons();
        RefreshStrip();
    }

    /// <summary>Включает крупные подписи и заодно снимает разовые исключения по окнам.</summary>
    private void SetBigTitles(bool value)
    {
        Settings.Current.BigTitles = value;
        Settings.Touch();
        foreach (var tile in _tiles.Values)
        {
            // Turning big titles on or off clears each window's own opt-out, so the new setting
            // covers every tile.
            tile.Item.NoBigTitle = false;   // разовые исключения сброшены
        }
        ApplyTitleStyle();
    }

    /// <summary>Ползунок двигает пользователь, а не программа.</summary>
    private static bool ByHand(Slider slider) => slider.IsMouseCaptureWithin || slider.IsKeyboardFocusWithin;

    private void OnTitleSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TitleSizeText != null)
        {
            TitleSizeText.Text = $"{e.NewValue:0}%";
        }
        if (_suppressUi || !ByHand(TitleSizeSlider))
        {
            return;                                             // фон
        }
        // The slider is in percent and the setting is a factor: 120 becomes 1.2.
        Settings.Current.TitleScale = TitleSizeSlider.Value / 100.0;
        Settings.Touch();
        ApplyTitleStyle();
    }

    /// <summary>Строка кружков палитры заново: выбранный обведён белым.</summary>
    private void BuildTitleColors()
    {
        // All dots are rebuilt each time. A click stores the colour and rebuilds the row, so the
        // white ring moves to the new choice. A corner radius of half the 24-point size makes each
        // dot round.
        TitleColors.Children.Clear();
        foreach (string hex in TitlePalette)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            // Matching ignores case, so a stored "#ffe066" still marks the matching palette entry
            // as selected.
            bool on = string.Equals(hex, Settings.Current.TitleColor, StringComparison.OrdinalIgnoreCase);
            var dot = new Border
            {
                Width = 24, Height = 24, Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(color),
                BorderBrush = on ? Brushes.White : new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                BorderThickness = new Thickness(on ? 2.5 : 1),
                Cursor = Cursors.Hand,
            };
            // Each handler captures its own hex, because foreach makes a new variable for every
            // pass.
            dot.MouseLeftButtonUp += (_, _) =>
            {
                Settings.Current.TitleColor = hex;
                Settings.Touch();
                ApplyTitleStyle();
                BuildTitleColors();
            };
            TitleColors.Children.Add(dot);
        }
    }
}
