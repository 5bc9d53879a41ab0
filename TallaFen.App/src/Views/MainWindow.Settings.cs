/*
 * Handlers behind the settings controls, the rail's dock menu and the window's docking messages,
 * all of which write to Settings.Current and call Settings.Touch after each change. Switches and
 * sliders change a setting and then re-dock or hide the hover preview so the change shows at once.
 * BuildSettings rebuilds the whole settings panel in code, splitting sections across one to three
 * columns by window width, and FillMouseBindings rebuilds the mouse-binding list after each edit.
 * DockMessage hooks the window procedure and keeps the app-bar protocol with the shell while the
 * rail is docked.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TallaFen.Core;
using TallaFen.Models;
using TallaFen.Native;
using static TallaFen.Native.Win32;
using TallaFen.Services;
using TallaFen.Views.Controls;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using MouseBinding = TallaFen.Models.MouseBinding;

namespace TallaFen.Views;

public partial class MainWindow : FluentWindow, ITileHost
{
    private void OnDockReserveSwitch(object sender, RoutedEventArgs e)
    {
        Settings.Current.DockReserve = DockReserveSwitch.IsChecked == true;
        Settings.Touch();
        AppLog.Info($"Резервировать место под ленту: {(Settings.Current.DockReserve ? "вкл" : "выкл")}.");

        // A changed reservation only matters while the rail is docked and visible; releasing and
        // placing again re-registers the dock with the new setting.
        if (_railOn && IsShown)
        {
            ReleaseDock();
            PlaceDock();
        }
    }

    private void OnHoverPreviewSwitch(object sender, RoutedEventArgs e)
    {
        Settings.Current.HoverPreview = HoverPreviewSwitch.IsChecked == true;
        Settings.Touch();
        AppLog.Info($"Большое превью при наведении: {(Settings.Current.HoverPreview ? "вкл" : "выкл")}.");

        // Any preview already open was shown under the old setting, so it is closed.
        HideHover();
    }

    /// <summary>Ползунок размера превью: подпись с процентом; сохранение и демо — только при движении рукой.</summary>
    private void OnHoverPreviewSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The event can arrive before HoverPreviewSizeText is set, so the label and everything
        // after it are skipped then.
        if (HoverPreviewSizeText == null)
        {
            return;
        }
        HoverPreviewSizeText.Text = $"{e.NewValue:0}%";
        // The label follows every change, but the saved value and the demo are updated only when
        // the user moves the slider by hand, not when code sets it.
        if (_suppressUi || !ByHand(HoverPreviewSizeSlider))
        {
            return;
        }

        Settings.Current.HoverPreviewSize = e.NewValue;
        Settings.Touch();

        ShowSizeDemo();
    }

    /// <summary>Показать окно-пример для ползунка размера на самом крупном видимом тайле с превью.</summary>
    private void ShowSizeDemo()
    {
        // Picks the visible tile with a thumbnail whose source is largest by area, computed in
        // long so wide sources cannot overflow int; a 1920×1080 source (2,073,600) beats 1280×1024
        // (1,310,720).
        WindowTile demo = _tiles.Values.Where(t => t.IsVisible && t.HasThumbnail)
            .OrderByDescending(t => (long)t.SourceSize.cx * t.SourceSize.cy).FirstOrDefault();
        // Does nothing if no tile qualifies or if the slider's popup has no HwndSource yet,
        // because the demo is anchored to that popup on screen.
        if (demo == null || TitlesPopup.Child is not FrameworkElement anchor
            || PresentationSource.FromVisual(anchor) is not HwndSource source)
        {
            return;
        }

        // Правый край всплывающего окна с ползунком.
        int edge = (int)anchor.PointToScreen(new Point(anchor.ActualWidth, 0)).X;

        // Тот монитор, на котором показывается само всплывающее окно с ползунком.
        MonitorInfo screen = _railOn ? DockMonitor() : Monitors.FromWindow(_hwnd);
        HoverPreview preview = EnsureHoverPreview();
        WindowItem item = demo.Item;
        bool top = Settings.Current.Dock != "Bottom";
        // The stored percent is held to 30–90 and turned into a fraction, so 55 gives 0.55 and 120
        // gives 0.9.
        double factor = Math.Clamp(Settings.Current.HoverPreviewSize, 30, 90) / 100.0;
        // The docked rail's rectangle is passed only in rail mode; otherwise the preview gets
        // null.
        RECT? target = _railOn ? _target : null;
        preview.ShowFor(item, null, 0, 0, screen, top, factor, target, edge);
        // Puts the slider's popup window back on top so the demo preview does not cover the slider
        // being dragged.
        Win32.SetWindowPos(source.Handle, Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);

        // Демо живёт недолго: по таймеру окно уходит само.
        _sizeDemoTimer.Stop();
        // Stop then Start restarts the countdown, so each slider move keeps the demo up for a full
        // interval from that move.
        _sizeDemoTimer.Start();
    }

    #region Док-меню рельсы

    /// <summary>Подключить обработчики всплывающих окон док-меню.</summary>
    private void WireDockMenu()
    {
        // При каждом раскрытии всплывающих окон...
        SettingsPopup.Opened += OnDockPopupOpened;
        // All three popups share one handler, so each opening runs the same rail offset and strip
        // width adjustment.
        TitlesPopup.Opened += OnDockPopupOpened;
        CornersPopup.Opened += OnDockPopupOpened;

        // ...и при каждой перекладке ленты подгоняется ширина полосы.
        Tiles.LayoutUpdated += (_, _) => UpdateStripWidth();

        // Закрыли всплывающее окно с подписями — убираем и большое превью.
        TitlesPopup.Closed += (_, _) => HideHover();

        // Демо размера дошло до своего предела — убираем и его окно.
        _sizeDemoTimer.Tick += (_, _) => HideHover();
    }

    /// <summary>Всплывающее окно открылось: в ленте оно встаёт вплотную справа от рельсы, ширина полосы подгоняется.</summary>
    private void OnDockPopupOpened(object? sender, EventArgs e)
    {
        // BuildSettings offsets the settings popup from its toolbar button, which the strip hides.
        if (_railOn && sender is System.Windows.Controls.Primitives.Popup popup) popup.HorizontalOffset = 0;
        // The strip width is recalculated on every opening, whichever popup opened.
        UpdateStripWidth();
    }

    /// <summary>Док-меню закрывается щелчком мыши вне его и вне рельсы.</summary>
    private void WatchDockMenu()
    {
        // While the monitor box's drop-down is open the menu stays open, since a click in that
        // drop-down lands outside the menu frame.
        if (!DockMenu.IsOpen || MonitorBox.IsDropDownOpen)
        {
            return;
        }
        // Does nothing unless the left or right mouse button is down at the moment of the check.
        if (!Win32.IsKeyDown(Win32.VK_LBUTTON) && !Win32.IsKeyDown(Win32.VK_RBUTTON))  // левая и правая кнопки мыши
        {
            return;
        }

        // The cursor is read in screen pixels and compared with both the menu frame and the rail,
        // so a click on the rail itself does not close the menu.
        POINT cursor = Win32.CursorPos();
        if (!IsOver(DockMenuFrame, cursor) && !IsOver(DockRail, cursor))
        {
            DockMenu.IsOpen = false;
        }
    }

    /// <summary>
    /// Tests a screen point against an element's on-screen bounds, including the left and top edges
    /// and excluding the right and bottom ones.
    /// </summary>
    private static bool IsOver(FrameworkElement element, POINT point)
    {
        if (PresentationSource.FromVisual(element) == null)
        {
            // PointToScreen throws for a visual with no PresentationSource, so this check must
            // come first.
            return false;                         // элемент не в дереве — и проверять нечего
        }
        Point origin = element.PointToScreen(new Point(0, 0));
        Point end = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        return point.X >= origin.X && point.X < end.X && point.Y >= origin.Y && point.Y < end.Y;
    }

    /// <summary>Переключить док на следующий монитор.</summary>
    private void OnRailMonitor(object sender, RoutedEventArgs e)
    {
        // Takes the monitor list fresh each time, so the order reflects monitors added or removed
        // since the last switch.
        IReadOnlyList<MonitorInfo> all = Monitors.All();
        MonitorInfo current = DockMonitor();
        // The index is the current monitor's Number modulo the count, so it wraps to 0 past the
        // end; with 3 monitors and Number 3, entry 0 is chosen.
        SetDockMonitor(all[current.Number % all.Count]);
        PlaceDock();

        // Пусть Windows докрутит новое место рельсы до конца, — и пере-снимаем превью.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => UpdateThumbnails(true));
    }

    /// <summary>Пользователь довёл перетаскивание края рельсы.</summary>
    private void FinishDockResize()
    {
        // The window rectangle is in physical pixels after the user's drag.
        Win32.GetWindowRect(_hwnd, out RECT r);
        // Dividing by the monitor scale stores the height in DIP; 120 px at scale 1.5 saves 80.
        Settings.Current.DockHeight = Math.Round(r.Height / DockMonitor().Scale);  // пиксели → DIP
        Settings.Touch();
        // Placing again makes the dock take the rounded height and reserve it with the shell.
        PlaceDock();
    }

    #endregion

    /// <summary>Сообщение, которым оболочка извещает док-панель (ABN_*).</summary>
    private static readonly int AppBarMessage = Win32.RegisterWindowMessage("TallaFenAppBar");

    /// <summary>Explorer перезапустился и заново создал панель задач.</summary>
    private static readonly int TaskbarCreated = Win32.RegisterWindowMessage("TaskbarCreated");

    /// <summary>Обработчик сообщений окна: уведомления панели задач и сообщения док-панели.</summary>
    private nint? DockMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Shell notifications are handled only after registration with the app bar; before that
        // the message falls through to the checks below.
        if (msg == AppBarMessage && AppBar.Registered)
        {
            switch ((int)wParam)
            {
                case AppBar.ABN_POSCHANGED:       // с другими панелями что-то сдвинули
                    // Deferred through the dispatcher so repositioning runs after this window
                    // message returns.
                    Dispatcher.BeginInvoke(OnAppBarsMoved);
                    break;
                case AppBar.ABN_FULLSCREENAPP:    // полноэкранное окно заняло монитор
                    // A nonzero lParam means a full-screen window now covers the monitor, so the
                    // rail sinks to the bottom of the z-order; zero means it has left, and the
                    // rail goes back to topmost.
                    Win32.SetWindowPos(_hwnd, lParam != 0 ? Win32.HWND_BOTTOM : Win32.HWND_TOPMOST, 0, 0, 0, 0,
                        Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);
                    break;
            }
            return 0;
        }
        // Every message below is relevant only while the rail is on and docked; otherwise the
        // message passes through unhandled.
        if (!_railOn || !Docked)
        {
            return null;
        }
        if (msg == TaskbarCreated)                // Explorer перезапустился — панель задач не помнит панели
        {
            // After the shell restarts it has no record of this app bar, so the dock is released
            // and placed again to register it anew.
            ReleaseDock();
            PlaceDock();
            return null;
        }

        switch (msg)
        {
            case WM_NCHITTEST:                    // тонкий край рельсы реагирует на перетаскивание
                Win32.GetWindowRect(hwnd, out RECT w);
                // The high word of lParam is the cursor's screen Y; casting to short keeps it
                // signed for monitors above or left of the primary one.
                short cursorY = (short)((long)lParam >> 16);
                // The grip width is scaled to physical pixels to match the window rectangle; a 4
                // DIP grip at 150% becomes 6 pixels.
                int grip = (int)(DockGrip * VisualTreeHelper.GetDpi(this).DpiScaleY);
                bool topEdge = Settings.Current.Dock == "Top";
                // A rail docked at the top is resized from its bottom edge, and one docked at the
                // bottom from its top edge.
                bool onGrip = topEdge ? w.Bottom - cursorY <= grip : cursorY - w.Top <= grip;
                handled = true;
                // Returning HTBOTTOM or HTTOP lets Windows drive the resize drag on that edge;
                // anywhere else is client area, and handled stops WPF's own hit test.
                return new nint(onGrip ? topEdge ? HTBOTTOM : HTTOP : HTCLIENT);
            case WM_ACTIVATE:
                // The app-bar protocol requires the shell to be told when the bar is activated or
                // moved, so these two messages are forwarded and left unhandled.
                AppBar.Notify(hwnd, AppBar.ABM_ACTIVATE);
                break;
            case WM_WINDOWPOSCHANGED:
                AppBar.Notify(hwnd, AppBar.ABM_WINDOWPOSCHANGED);
                break;
            case WM_DISPLAYCHANGE:
                // A display change moves or resizes monitors; the dock is placed again after this
                // message returns, but only while the window is shown.
                if (IsShown)
                {
                    Dispatcher.BeginInvoke(PlaceDock);
                }
                break;
        }

        return null;
    }

    #region Окно настроек

    /// <summary>
    /// Rebuilds the settings panel from scratch each time, so every row reflects the current
    /// settings and language.
    /// </summary>
    private void BuildSettings()
    {
        AppSettings s = Settings.Current;
        SettingsHost.Children.Clear();
        SettingsHost.ColumnDefinitions.Clear();

        // The panel takes the window width less 24, held to 340–1040; a 700-wide window gives 676,
        // which is two columns, and 924 or more gives three.
        double want = Math.Clamp(ActualWidth - 24, 340, 1040);
        // 900 and up gives three columns, 620 up to 900 gives two, and anything narrower gives
        // one.
        int columnCount = want >= 900 ? 3 : want >= 620 ? 2 : 1;
        ((Border)SettingsPopup.Child).Width = want;
        // Окно прижимается к правому краю кнопки с шестерёнкой; в ленте — вплотную к рельсе.
        SettingsPopup.HorizontalOffset = _railOn ? 0 : SettingsButton.ActualWidth - want - 2;

        var columns = new List<StackPanel>();
        for (int i = 0; i < columnCount; i++)
        {
            SettingsHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Only the inner sides get a 6-unit margin, so neighbouring columns are 12 apart and
            // the outer edges stay flush.
            var column = new StackPanel { Margin = new Thickness(i == 0 ? 0 : 6, 0, i == columnCount - 1 ? 0 : 6, 0) };
            Grid.SetColumn(column, i);
            SettingsHost.Children.Add(column);
            columns.Add(column);
        }

        // host always points at the column currently being filled; rows added directly below use
        // it alongside rows.host.
        StackPanel host = null;     // в какую колонку кладутся строки
        var rows = new SettingsRows { s = s, owner = this };
        // The column index wraps by the column count, so with one column every section lands in
        // column 0, and with two, column 2 maps to 0.
        void Column(int n, int span = 1)
        {
            // Keeps the local host and the row builder's host pointing at the same column.
            host = rows.host = columns[n % columnCount];
        }
        Column(0, 0);
        rows.AddSection(Loc.T("SetSwitcher"));
        rows.AddToggle("SetLive", "SetLiveTip", () => s.LiveMinimized, v => s.LiveMinimized = v);
        rows.AddToggle("AutoHide", "SetAutoHideTip", () => s.AutoHide, v => s.AutoHide = v);
        rows.AddToggle("Topmost", "TopmostTip", () => s.Topmost, v => s.Topmost = v);
        rows.AddToggle("BigTitlesAll", "BigTitlesTip", () => s.BigTitles, SetBigTitles);
        rows.AddToggle("Dedup", "DedupTip", () => s.CloseDuplicateFolders, v => s.CloseDuplicateFolders = v);

        Column(0, 0);
        rows.AddSection(Loc.T("SetOrder"));
        rows.AddToggle("SetKeepGrouped", "SetKeepGroupedTip", () => s.KeepGrouped, v => s.KeepGrouped = v);

        rows.AddSection(Loc.T("SetMonitors"), first: false);
        rows.AddToggle("SetFollowMouse", "SetFollowMouseTip", () => s.FollowMouse, v => s.FollowMouse = v);

        Column(1, 1);
        rows.AddSection(Loc.T("SetFab"));
        // The floating button's visibility setter is handed directly to the toggle, so switching
        // also shows or hides the button at once.
        rows.AddToggle("SetShowFab", "SetShowFabTip", () => s.ShowFab, App.Current.SetFabVisible);
        rows.AddToggle("SetSnap", "SetSnapTip", () => s.Snap, v => s.Snap = v);
        rows.AddToggle("SetTuck", "SetTuckTip", () => s.Tuck, v => s.Tuck = v);
        rows.AddToggle("SetHover", "SetHoverTip", () => s.HoverOpen, v => s.HoverOpen = v);

        Column(1, 1);
        rows.AddSection(Loc.T("SetCorners"));
        // Картинкой — проще увидеть, что куда относится, чем по двум одинаковым числам.
        var cornerRow = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        // The fixed 132-wide left column holds the 120×72 corner picture with some space to its
        // right; the tip fills the rest.
        cornerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
        cornerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cornerRow.Children.Add(CornerScreen(120, 72));
        TextBlock cornerTip = rows.Hint(Loc.T("SetCornersTip"));
        Grid.SetColumn(cornerTip, 1);
        cornerRow.Children.Add(cornerTip);
        host.Children.Add(cornerRow);

        rows.AddSection(Loc.T("SetGestures"), first: false);
        var gestures = new StackPanel();
        FillMouseBindings(gestures);
        host.Children.Add(gestures);

        Column(2, 1);
        rows.AddSection(Loc.T("SetLanguage"));
        var language = new ComboBox { Margin = new Thickness(0, 0, 0, 4), HorizontalAlignment = HorizontalAlignment.Stretch };
        language.Items.Add(new ComboBoxItem { Content = Loc.T("LangAuto"), Tag = "auto" });
        language.Items.Add(new ComboBoxItem { Content = "Русский", Tag = "ru" });
        language.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
        // A stored language with no matching item falls back to the first item, the automatic
        // choice.
        language.SelectedItem = language.Items.Cast<ComboBoxItem>()
                                    .FirstOrDefault(i => (string)i.Tag == s.Language) ??
                                (object)language.Items[0];
        // The handler is attached after the initial selection, so filling the box does not count
        // as a user change.
        language.SelectionChanged += LanguageChanged;
        host.Children.Add(language);

        rows.AddSection(Loc.T("SetStartup"), first: false);
        rows.AddToggle("SetAutostart", "SetAutostartTip", () => Settings.Autostart, v => Settings.Autostart = v);
        rows.AddToggle("SetTray", "SetTrayTip", () => s.Tray, rows.SetTray);

        Column(2, 1);
        rows.AddSection(Loc.T("SetExclusions"));
        rows.AddToggle("SetJunk", "SetJunkTip", rows.GetHideJunk, rows.SetHideJunk);
        // An empty exclusion list shows a note instead of rows.
        if (s.Exclusions.Count == 0)
        {
            rows.AddNote(Loc.T("SetExclNone"));
        }

        // Iterates over a copy, so removing an exclusion from s.Exclusions does not disturb this
        // loop.
        foreach (Exclusion exclusion in s.Exclusions.ToList())
        {
            rows.AddRemovableRow(exclusion.AppTitle, $"{exclusion.App} · {Loc.T("SetExclRow")}", Loc.T("SetBringBack"),
                () => rows.RemoveExclusion(exclusion));
        }

        Column(2, 1);
        rows.AddSection(Loc.T("SetAbout"));
        rows.AddNote(Loc.F("SetVersion", AppVersion.Details));
        var links = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        links.Children.Add(LinkButton(Loc.T("SetCheckUpdates"), SymbolRegular.ArrowSync24, rows.OpenUpdates));
        links.Children.Add(LinkButton(Loc.T("SetOpenUserData"), SymbolRegular.FolderOpen24,
            () => OpenInExplorer(AppPaths.UserDataDir)));
        links.Children.Add(LinkButton(Loc.T("SetSite"), SymbolRegular.Globe24,
            () => OpenInExplorer("https://app.example/")));

        // Local helper that makes a full-width, left-aligned link button running the given action
        // on click.
        Button LinkButton(string text, SymbolRegular icon, Action action)
        {
            var button = new Button { Content = text, Icon = new SymbolIcon { Symbol = icon }, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(12, 6, 12, 6), FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            button.Click += (_, _) => action();
            return button;
        }

        host.Children.Add(links);
    }

    /// <summary>Открывает папку в Проводнике или адрес в браузере.</summary>
    private void OpenInExplorer(string target)
    {
        // The settings popup is closed first so the opened folder or page is not hidden behind it.
        SettingsPopup.IsOpen = false;
        AppLog.Info("Открыть: " + target);
        // UseShellExecute lets the shell choose the handler, so the same call opens a folder in
        // Explorer or an address in the default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
    }

    /// <summary>Выбран язык: тексты сразу переводятся, выбор сохраняется.</summary>
    private void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a selection that is not a ComboBoxItem with a string Tag.
        if (((ComboBox)sender).SelectedItem is not ComboBoxItem { Tag: string language }) return;
        Settings.Current.Language = language;
        Settings.Touch();
        AppLog.Info("Язык: " + language + ".");
        // Applies the new language before the panel is rebuilt, so the rebuilt rows take the new
        // texts.
        Loc.I.Apply(language);
        // Deferred: the panel's texts are built in code, and the box raising this is one of them.
        Dispatcher.BeginInvoke(new Action(BuildSettings));
    }

    /// <summary>Список предустановленных нажатий мыши с добавлением нового.</summary>
    private void FillMouseBindings(StackPanel panel)
    {
        // Rebuilds the panel's contents from scratch on each call; removal and recording both call
        // back into this method to refresh the list.
        AppSettings s = Settings.Current;
        // An absent list is replaced by an empty one, so the adds and removes below always have a
        // list to work on.
        s.MouseBindings ??= [];
        panel.Children.Clear();
        Brush hintBrush = (Brush)FindResource("TextFillColorTertiaryBrush");
        // With no bindings a hint line is shown in place of rows.
        if (s.MouseBindings.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = Loc.T("MouseNone"), FontSize = 11.5, Foreground = hintBrush, Margin = new Thickness(0, 0, 0, 4) });
        }

        // Iterates over a copy, so a removal click that changes s.MouseBindings does not disturb
        // the loop.
        foreach (MouseBinding binding in s.MouseBindings.ToList())
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = binding.Describe(), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            var remove = new System.Windows.Controls.Button { Content = "✕", ToolTip = Loc.T("MouseRemove"), Style = (Style)FindResource("DangerIconButton"), VerticalAlignment = VerticalAlignment.Center };
            remove.Click += (_, _) =>
            {
                // The binding is removed by reference, then the panel is refilled so the list and
                // its empty hint stay current.
                s.MouseBindings.Remove(binding);
                AppLog.Info("Убрано нажатие мыши: " + binding.Describe());
                Settings.Touch();
                FillMouseBindings(panel);
            };
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);

            panel.Children.Add(new Border
            {
                Child = row, Padding = new Thickness(10, 4, 6, 4), Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(5), Background = (Brush)FindResource("RowBrush"),
                BorderBrush = (Brush)FindResource("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1)
            });
        }

        var record = new Button
        {
            Content = Loc.T("MouseRecord"),
            Icon = new SymbolIcon { Symbol = SymbolRegular.Cursor24 },
            Margin = new Thickness(0, 2, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            FontSize = 12.5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        // The button shows its recording text and caution look until the capture ends; the refill
        // then replaces it with a fresh button in the normal state.
        record.Click += (_, _) =>
        {
            record.Content = Loc.T("MouseRecording");
            record.Appearance = ControlAppearance.Caution;
            AppLog.Info("Запись нажатия мыши…");
            App.Current.Gestures.BeginCapture(result =>
            {
                // A null result means the capture was cancelled, and nothing is saved.
                if (result == null)
                {
                    AppLog.Info("Запись нажатия отменена.");
                }
                else if (s.MouseBindings.Any(c => c.SameAs(result)))
                {
                    // A binding that SameAs treats as equal to an existing one is not added again;
                    // the user only gets a toast.
                    Toast(Loc.F("ToastMouseExists", result.Describe()), false);
                }
                else
                {
                    s.MouseBindings.Add(result);
                    AppLog.Info("Записано нажатие мыши: " + result.Describe());
                    Settings.Touch();
                    Toast(Loc.F("ToastMouseAdded", result.Describe()), false);
                }
                // Refilled in every outcome, including cancel, to reset the record button.
                FillMouseBindings(panel);
            });
        };
        panel.Children.Add(record);

        panel.Children.Add(new TextBlock { Text = Loc.T("MouseTip"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = hintBrush, Margin = new Thickness(0, 6, 0, 0) });

        // Клик по пустому рабочему столу — отдельной настройкой.
        var desktop = new Grid
        {
            Margin = new Thickness(0, 12, 0, 0),
            ToolTip = Loc.T("DesktopClickTip")
        };
        desktop.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        desktop.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        desktop.Children.Add(new TextBlock
        {
            Text = Loc.T("DesktopClick"), FontSize = 13, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        });
        var mode = new ComboBox { MinWidth = 130, VerticalAlignment = VerticalAlignment.Center };
        // Each item's Tag holds the stored value, and the localized text is only the label.
        foreach ((string value, string key) in
            new[] { ("Off", "DesktopClickOff"), ("Single", "DesktopClickSingle"), ("Double", "DesktopClickDouble") })
        {
            mode.Items.Add(new ComboBoxItem { Content = Loc.T(key), Tag = value });
        }

        // An unrecognised stored value selects the first item, Off, without saving it.
        mode.SelectedItem = mode.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == s.DesktopClick)
            ?? mode.Items[0];
        // Attached after the initial selection, so only a change by the user writes the setting.
        mode.SelectionChanged += (_, _) =>
        {
            // Saves the selected item's Tag, one of Off, Single or Double.
            s.DesktopClick = (string)((ComboBoxItem)mode.SelectedItem).Tag;
            AppLog.Info("Клик по пустому рабочему столу: " + s.DesktopClick);
            Settings.Touch();
        };
        Grid.SetColumn(mode, 1);
        desktop.Children.Add(mode);
        panel.Children.Add(desktop);
    }

    #endregion
}
