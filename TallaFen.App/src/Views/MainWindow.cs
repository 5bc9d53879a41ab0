/*
 * Partial MainWindow code that ties the title bar, the settings bubbles, tile actions and tile
 * dragging to the shared Settings.Current object and the Tracker. Rename, pin, wide width and name
 * clearing follow one path: they change a rule list, call Settings.Touch, call Tracker.ApplyRules,
 * then call Rebuild; toasts report results. The _suppressUi flag is raised while controls are
 * filled from settings. Rename and FinishRename share _renaming and _renameCancel. A drag runs
 * TileDragStart, then TileDragOver on each move, then TileDragEnd, while FollowFrame keeps
 * thumbnails in step until the tiles settle.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TallaFen.Core;
using TallaFen.Models;
using TallaFen.Native;
using TallaFen.Services;
using TallaFen.Views.Controls;
using TallaFen.Views.Dialogs;

namespace TallaFen.Views;

/// <summary>Главное окно: заголовок, сетка плиток, пузыри меню и всплывающие действия.</summary>
public partial class MainWindow
{
    private void ApplyTitleStyle()
    {
        var s = Settings.Current;
        WindowTile.BigTitles = s.BigTitles;
        WindowTile.AppFirst = s.AppFirst;
        // Any TitlePart other than "window" or "app" becomes "full", so later comparisons only
        // ever see these three values.
        WindowTile.TitlePart = (s.TitlePart is "window" or "app") ? s.TitlePart : "full";
        // Out-of-range scales are pinned to the ends: 3.0 becomes 2.0 and 0.2 becomes 0.5.
        WindowTile.TitleScale = Math.Clamp(s.TitleScale, 0.5, 2.0);
        try
        {
            // An unparseable colour string makes ConvertFromString throw FormatException, and the
            // title then falls back to white.
            WindowTile.TitleBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(s.TitleColor));
        }
        catch (FormatException) { WindowTile.TitleBrush = Brushes.White; }

        // The flag is set back to its previous value rather than to false, so a caller that had
        // already raised it keeps it raised.
        var prev = _suppressUi;
        _suppressUi = true;
        BigTitlesSwitch.IsChecked = s.BigTitles;
        // The slider works in percent: a scale of 1.25 shows as 125.
        TitleSizeSlider.Value = Math.Round(WindowTile.TitleScale * 100);
        BigIconsSwitch.IsChecked = s.BigIcons;
        TrayWindowsSwitch.IsChecked = s.TrayWindows;
        TraySnapshotsSwitch.IsChecked = s.TraySnapshots;
        // The snapshot switch can only be changed while tray windows are on.
        TraySnapshotsSwitch.IsEnabled = s.TrayWindows;
        AppFirstSwitch.IsChecked = s.AppFirst;
        // Putting the app name first only applies to the full title, so the switch is disabled for
        // the other two parts.
        AppFirstSwitch.IsEnabled = WindowTile.TitlePart == "full";
        PartFull.IsChecked = WindowTile.TitlePart == "full";
        PartWindow.IsChecked = WindowTile.TitlePart == "window";
        PartApp.IsChecked = WindowTile.TitlePart == "app";
        DockReserveSwitch.IsChecked = s.DockReserve;
        HoverPreviewSwitch.IsChecked = s.HoverPreview;
        HoverPreviewSizeSlider.Value = Math.Clamp(s.HoverPreviewSize, 30, 90);
        DockWindow.IsChecked = !Docked;
        DockTop.IsChecked = s.Dock == "Top";
        DockBottom.IsChecked = s.Dock == "Bottom";
        // With the rail on, the icon size is limited by the tile panel height. For example, an
        // ActualHeight of 120 gives 120 − 32 − 12 = 76. The result is kept within 40..192.
        IconSizeSlider.Maximum = _railOn
            ? Math.Clamp(Tiles.ActualHeight - 32 - 12, 40, 192)
            : 192;
        // The rail and the grid keep separate icon sizes. The lower bound of 32 always stays below
        // Maximum, because Maximum is at least 40.
        IconSizeSlider.Value = Math.Clamp(
            _railOn ? s.StripIconSize : s.IconSize, 32, IconSizeSlider.Maximum);
        _suppressUi = prev;
        // The labels are written after the flag is restored, and they read the sliders' clamped
        // values rather than the raw settings.
        TitleSizeText.Text = $"{TitleSizeSlider.Value:0}%";
        IconSizeText.Text = $"{IconSizeSlider.Value:0} px";

        // WindowTile's style values are static, so every existing tile is repainted to pick them
        // up.
        SyncIcons();
        foreach (var tile in _tiles.Values) tile.Repaint();
    }

    private void OnDedupToggle(object sender, RoutedEventArgs e)
    {
        Settings.Current.CloseDuplicateFolders = DedupSwitch.IsChecked == true;
        Settings.Touch();
        AppLog.Info("Закрывать дубли папок: " + (Settings.Current.CloseDuplicateFolders ? "вкл" : "выкл") + ".");
        Toast(Loc.T(Settings.Current.CloseDuplicateFolders ? "ToastDedupOn" : "ToastDedupOff"));
        // CloseAll runs whether the switch was turned on or off.
        ExplorerDuplicates.CloseAll();
    }

    private void OnCornersClick(object sender, RoutedEventArgs e)
    {
        // The popup content is rebuilt only when it is about to open, so each opening shows
        // current strings. A click while it is open just closes it.
        if (!CornersPopup.IsOpen)
        {
            CornersHost.Children.Clear();
            CornersHost.Children.Add(new TextBlock
            {
                Text = Loc.T("SetCorners"), FontSize = 13, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10),
            });
            CornersHost.Children.Add(CornerScreen(272, 150));
            CornersHost.Children.Add(new TextBlock
            {
                Text = Loc.T("SetCornersTip"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = (Brush)FindResource("TextFillColorTertiaryBrush"),
            });
            CornersHost.Children.Add(new TextBlock
            {
                Text = Loc.T("SetGestures"), FontSize = 13, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 16, 0, 6),
            });
            var gestures = new StackPanel();
            FillMouseBindings(gestures);
            CornersHost.Children.Add(gestures);
        }
        CornersPopup.IsOpen = !CornersPopup.IsOpen;
    }

    private void OnTopmostToggle(object sender, RoutedEventArgs e)
    {
        Settings.Current.Topmost = TopmostSwitch.IsChecked == true;
        // The window stays topmost while the rail is on, even if the setting is off.
        Topmost = Settings.Current.Topmost || _railOn;
        Settings.Touch();
    }

    /// <summary>Settings.Changed: the title-bar switches and Topmost follow the settings panel.</summary>
    private void OnSettingsChanged()
    {
        // The same save-and-restore pattern as in ApplyTitleStyle keeps an outer suppression
        // intact.
        var prev = _suppressUi;
        _suppressUi = true;
        AutoHideSwitch.IsChecked = Settings.Current.AutoHide;
        DedupSwitch.IsChecked = Settings.Current.CloseDuplicateFolders;
        TopmostSwitch.IsChecked = Settings.Current.Topmost;
        _suppressUi = prev;
        Topmost = Settings.Current.Topmost || _railOn;
    }

    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        Tracker.Refresh();
        Rebuild();
        Toast(Loc.T("ToastRefreshed"));
    }

    // ---------------- пузырь настроек ----------------

    private void OnSettingsClick(object sender, RoutedEventArgs e)
        => SettingsPopup.IsOpen = !SettingsPopup.IsOpen;

    private void OnSettingsClose(object sender, RoutedEventArgs e)
        => SettingsPopup.IsOpen = false;

    // ---------------- группировка ----------------

    /// <summary>Стягивает окна одного приложения в соседние плитки: крупные группы раньше, при равенстве — в прежнем порядке.</summary>
    private void OnGroup(object sender, RoutedEventArgs e)
    {
        // OrderBy runs before GroupBy, so each group's list is already in Order. Groups are sorted
        // by size, largest first, and ties go by their earliest Order. Example: A has 3 windows
        // (first at 10), B has 2 (first at 20), C has 1. The result is A, B, C.
        var groups = Tracker.Windows
            .OrderBy(w => w.Order)
            .GroupBy(w => w.App)
            .Select(g => (windows: g.ToList(), first: g.Min(w => w.Order)))
            .OrderByDescending(g => g.windows.Count)
            .ThenBy(g => g.first)
            .ToList();

        var order = 0;
        // Within a group, named visible windows come first (key 0), then named minimized (1),
        // unnamed (2), and unnamed minimized (3), with Order breaking ties.
        foreach (var (windows, _) in groups)
            foreach (var w in windows.OrderBy(w => (w.HasName ? 0 : 2) + (w.IsMinimized ? 1 : 0)).ThenBy(w => w.Order))
                w.Order = order += 10;
        Rebuild();

        // Only groups with more than one window are listed. If there are none, the "nothing
        // grouped" toast is shown instead.
        var counts = groups.Where(g => g.windows.Count > 1)
            .Select(g => $"{g.windows[0].AppTitle} ×{g.windows.Count}").ToList();
        Toast(counts.Count > 0 ? Loc.F("ToastGrouped", string.Join(", ", counts)) : Loc.T("ToastGroupedNone"));
    }

    // ---------------- обновления ----------------

    /// <summary>Показывает состояние проверки обновлений: статус или кнопку доступного обновления.</summary>
    private void PaintUpdate()
    {
        // FitBars is queued at Loaded priority, so it runs after layout has taken in the
        // visibility changes below.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FitBars));
        // Both elements are hidden first. Any state not handled below, or Available with no
        // release, then shows nothing.
        UpdateButton.Visibility = Visibility.Collapsed;
        UpdateStatus.Visibility = Visibility.Collapsed;
        switch (UpdateService.State)
        {
            case UpdateCheckState.Checking:
                UpdateStatus.Text = Loc.T("UpdChecking");
                UpdateStatus.Visibility = Visibility.Visible;
                break;
            case UpdateCheckState.Available when UpdateService.Available is { } r:
                UpdateButton.Content = Loc.F("UpdAvailable", r.Version);
                UpdateButton.Visibility = Visibility.Visible;
                break;
            case UpdateCheckState.UpToDate:
                UpdateStatus.Text = "✓ " + Loc.T("UpdLatest");
                UpdateStatus.Visibility = Visibility.Visible;
                // The previous timer is stopped so that the status always stays up for a full 5
                // seconds after the most recent UpToDate.
                _latestTimer?.Stop();
                _latestTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _latestTimer.Tick += (_, _) =>
                {
                    // The timer stops on its first tick, so it hides the status only once.
                    _latestTimer.Stop();
                    UpdateStatus.Visibility = Visibility.Collapsed;
                };
                _latestTimer.Start();
                break;
        }
    }

    private void OnUpdateClick(object sender, RoutedEventArgs e) => ShowUpdateWindow();

    /// <summary>Показывает окно обновления.</summary>
    private void ShowUpdateWindow()
    {
        // The flag is held while UpdateWindow.Open runs and is cleared in finally, even if Open
        // throws.
        _dialogOpen = true;
        try { UpdateWindow.Open(this); }
        finally { _dialogOpen = false; }
    }

    // ---------------- действия над окнами (из плиток и меню) ----------------

    /// <summary>Если окно уже активно — сворачивает, иначе поднимает и выводит наружу.</summary>
    public void TileClicked(WindowItem item)
    {
        HideHover();
        // A window that is not in front, or that is in front but fully covered by the switcher,
        // gets raised. Only a visibly frontmost window gets minimized.
        if (!Tracker.IsInFront(item) || IsHiddenBehindMe(item))
        {
            SwitchTo(item);
            return;
        }
        Unpeek();
        if (Tracker.Minimize(item))
        {
            AppLog.Info($"Свёрнуто кликом по плитке: «{item.Title}» ({item.App}).");
            Toast(Loc.F("ToastMinimized", item.Caption));
        }
        else
        {
            AppLog.Warn($"Окно не свернулось: «{item.Title}» ({item.App}).");
            Toast(Loc.F("ToastMinimizeDenied", item.Caption));
        }
    }

    /// <summary>Окно лежит <b>под</b> свитчером и целиком им заслонено: щелчок по плитке должен поднять его,
    /// а не свернуть.</summary>
    private bool IsHiddenBehindMe(WindowItem item)
    {
        // True only when the switcher is above the window in z-order and the window's visible
        // bounds lie entirely inside the switcher's rectangle. For example, a window at
        // (100,100,500,400) inside a switcher at (0,0,800,600) counts; a partial overlap does not.
        Win32.GetWindowRect(_hwnd, out var me);
        var theirs = Win32.GetVisibleBounds(item.Hwnd);
        return WindowTracker.IsAbove(_hwnd, item.Hwnd)
            && theirs.Left >= me.Left && theirs.Top >= me.Top
            && theirs.Right <= me.Right && theirs.Bottom <= me.Bottom;
    }

    public void SwitchTo(WindowItem item)
    {
        Unpeek();
        AppLog.Info($"Переключение на «{item.Title}» ({item.App}).");
        // This is captured before Activate, so it reflects the window's state at the moment of the
        // click.
        var fromTray = item.InTray && Win32.IsHiddenByApp(item.Hwnd);
        Tracker.Activate(item);
        Toast(Loc.F("ToastSwitched", item.Caption));

        // При закреплении свитчер остаётся на своём месте.
        if (Docked) return;
        // With AutoHide the switcher is hidden; otherwise it is tucked under the raised window.
        if (Settings.Current.AutoHide) HideSwitcher();
        else StandBelow(item, fromTray);
    }

    /// <summary>Прячет свитчер сразу под только что поднятое окно. Не при
    /// закреплении: там место занято намеренно.</summary>
    private void StandBelow(WindowItem item, bool fromTray)
    {
        if (Docked) return;
        // Topmost is dropped first, because a topmost window cannot be placed beneath a normal
        // one.
        Win32.SetWindowPos(_hwnd, Win32.HWND_NOTOPMOST, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
        // Passing item.Hwnd as the insert-after handle puts the switcher directly behind that
        // window. For a window coming from the tray, only the topmost drop is applied.
        if (!fromTray)
            Win32.SetWindowPos(_hwnd, item.Hwnd, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }

    public void MoveToNextMonitor(WindowItem item)
    {
        Unpeek();
        var fromTray = item.InTray && Win32.IsHiddenByApp(item.Hwnd);
        // A null screen means the move was refused. Otherwise the screen value appears in the log
        // and the toast.
        var screen = Tracker.MoveToNextMonitor(item);
        if (screen is null)
        {
            AppLog.Warn($"Окно не перенеслось на другой монитор: «{item.Title}» ({item.App}).");
            Toast(Loc.F("ToastMonitorDenied", item.Caption));
        }
        else
        {
            AppLog.Info($"Окно на мониторе {screen}: «{item.Title}» ({item.App}).");
            Toast(Loc.F("ToastMonitorMoved", item.Caption, screen));
            StandBelow(item, fromTray);
        }
    }

    public void Rename(WindowTile tile)
    {
        Unpeek();
        // FinishRename reads these two fields, and _renameCancel starts false so that closing the
        // popup saves by default.
        _renaming = tile;
        _renameCancel = false;
        var item = tile.Item;
        // The box is prefilled with the custom name if there is one, otherwise the title if the
        // tile shows a title banner, otherwise it is left empty.
        NameBox.Text = item.HasName ? item.Name : tile.ShowsTitleBanner ? item.Title : string.Empty;
        // The fragment field shows the existing rule's fragment, or the default fragment when
        // there is no rule.
        FragmentBox.Text = WindowTracker.RuleFor(item)?.Fragment ?? WindowTracker.DefaultFragment(item);
        RuleText.Text = Loc.F("NameRule", item.AppTitle);
        // Окошко растягивается на ширину плитки, но не уже 300.
        var width = Math.Max(300, tile.ActualWidth - 16);
        ((Border)RenamePopup.Child).Width = width;
        RenamePopup.PlacementTarget = tile;
        RenamePopup.HorizontalOffset = 8;
        // The popup sits 128 above the tile's bottom edge, but no closer than 30 to its top. For
        // example, a height of 200 gives 72.
        RenamePopup.VerticalOffset = Math.Max(30, tile.ActualHeight - 128);
        // The window is activated before the popup opens, so the text box can receive keyboard
        // input.
        Activate();
        RenamePopup.IsOpen = true;
        // Фокус в поле с выделенным текстом: чтобы стереть имя, достаточно нажать BackSpace.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        });
    }

    private void OnRenameKey(object sender, KeyEventArgs e)
    {
        // Enter closes the popup, which saves. Escape sets the cancel flag first, so FinishRename
        // discards the input. Marking the key handled stops it from going further.
        if (e.Key == Key.Enter) { RenamePopup.IsOpen = false; e.Handled = true; }
        else if (e.Key == Key.Escape) { _renameCancel = true; RenamePopup.IsOpen = false; e.Handled = true; }
    }

    /// <summary>«Готово» в окошке переименования: окно закрывается, и сохраняется то же самое, что и по Enter.</summary>
    private void OnRenameOk(object sender, RoutedEventArgs e) => RenamePopup.IsOpen = false;

    private void FinishRename()
    {
        var tile = _renaming;
        // _renaming is cleared before anything else, so a second call does nothing.
        _renaming = null;
        if (tile is null || _renameCancel) return;
        var item = tile.Item;
        var name = NameBox.Text.Trim();
        var fragment = FragmentBox.Text.Trim();
        // A blank fragment falls back to the default, so a saved rule never has an empty fragment.
        if (fragment.Length == 0) fragment = WindowTracker.DefaultFragment(item);

        var names = Settings.Current.Names;
        var old = WindowTracker.RuleFor(item);
        // The old rule is always removed. An empty name therefore clears the name, and a non-empty
        // one replaces the rule rather than adding a duplicate.
        if (old is not null) names.Remove(old);
        if (name.Length > 0)
        {
            item.NameRule = new NameRule
            {
                App = item.App, AppTitle = item.AppTitle, Fragment = fragment,
                Name = name, Hwnd = item.Hwnd.ToInt64(),
                ByProject = WindowTracker.ProjectOf(item) is not null,
            };
            names.Add(item.NameRule);
        }
        AppLog.Info(name.Length > 0 ? $"Имя «{name}» для {item.App}, в заголовке «{fragment}»." : $"Имя убрано у {item.App}.");
        Settings.Touch();
        // Rules are reapplied to the tracked windows before the grid is rebuilt from them.
        Tracker.ApplyRules();
        Rebuild();
    }

    public void ClearName(WindowItem item)
    {
        var rule = WindowTracker.RuleFor(item);
        // Without a rule nothing is saved or rebuilt.
        if (rule is null) return;
        Settings.Current.Names.Remove(rule);
        Settings.Touch();
        Tracker.ApplyRules();
        Rebuild();
    }

    public void TogglePin(WindowItem item)
    {
        var pins = Settings.Current.Pins;
        var rule = WindowTracker.PinFor(item);
        // An existing pin rule is removed; otherwise a new one keyed by the app and KeyFragment is
        // added.
        if (rule is not null)
        {
            pins.Remove(rule);
            Toast(Loc.F("ToastUnpinned", item.Caption));
        }
        else
        {
            var fragment = Tracker.KeyFragment(item);
            pins.Add(new PinRule { App = item.App, Fragment = fragment });
            Toast(Loc.F("ToastPinned", item.Caption));
        }
        Settings.Touch();
        Tracker.ApplyRules();
        Rebuild();
    }

    public void ToggleWide(WindowItem item)
    {
        var wides = Settings.Current.Wides;
        var rule = WindowTracker.WideFor(item);
        // Same toggle as TogglePin, but on the Wides list, which reuses the PinRule type.
        if (rule is not null) wides.Remove(rule);
        else
        {
            var fragment = Tracker.KeyFragment(item);
            wides.Add(new PinRule { App = item.App, Fragment = fragment });
        }
        // WideFor is read after the change, so the log reports the new state.
        AppLog.Info($"Двойная ширина {(WindowTracker.WideFor(item) is null ? "выкл" : "вкл")}: «{item.Title}».");
        Settings.Touch();
        Tracker.ApplyRules();
        Rebuild();
    }

    public void Peek(WindowTile tile)
    {
        HideHover();
        // Peeking the same tile again only hides the hover.
        if (_peek == tile) return;
        _peek = tile;
        Tiles.Peek = tile;
    }

    public void Unpeek()
    {
        // Unpeek is a no-op when nothing is peeked, which lets the many actions that call it do so
        // freely.
        if (_peek is null) return;
        _peek = null;
        Tiles.Peek = null;
    }

    public bool IsPeeking(WindowTile tile) => _peek == tile;

    /// <summary>Убирает окно из сетки плиток (или возвращает), но не закрывает и не исключает его приложение.</summary>
    public void HideWindow(WindowItem item)
    {
        Unpeek();
        item.HiddenByUser = !item.HiddenByUser;
        AppLog.Info((item.HiddenByUser ? "Скрыто из сетки" : "Возвращено в сетку") + $": «{item.Title}».");
        // HiddenByUser raises no change, so the tile is repainted here.
        _tiles.GetValueOrDefault(item)?.Repaint();
        Rebuild();
        Toast(Loc.F(item.HiddenByUser ? "ToastHidden" : "ToastShown", item.Caption));
    }

    public void CloseWindow(WindowItem item)
    {
        Unpeek();
        AppLog.Info($"Закрыть окно «{item.Title}» ({item.App}).");
        var ok = Tracker.Close(item);
        // On failure, !ok is passed as the toast's second argument.
        Toast(Loc.F(ok ? "ToastClosed" : "ToastCloseDenied", item.Caption), !ok);
    }

    private void Exclude(WindowItem item)
    {
        // The app is added and saved only once. Refresh and Rebuild still run every time.
        if (!Settings.Current.Exclusions.Any(x => x.App == item.App))
        {
            Settings.Current.Exclusions.Add(new Exclusion { App = item.App, AppTitle = item.AppTitle });
            Settings.Touch();
        }
        Tracker.Refresh();
        Rebuild();
        Toast(Loc.F("ToastExcluded", item.AppTitle));
    }

    public void ShowMenu(WindowTile tile)
    {
        var item = tile.Item;
        var menu = new ContextMenu { PlacementTarget = tile, Placement = PlacementMode.MousePoint };
        // A disabled header shows the name and title.
        menu.Items.Add(new MenuItem { Header = item.HasName ? $"{item.Name} · {item.Title}" : item.Title, IsEnabled = false });
        menu.Items.Add(new Separator());
        Add(menu, "MenuSwitch", () => SwitchTo(item));
        Add(menu, "MenuPeek", () => Peek(tile));
        Add(menu, "MenuRename", () => Rename(tile));
        // Labels are chosen from the current pin and wide state, so each entry reads as the
        // opposite action.
        Add(menu, item.IsPinned ? "MenuUnpin" : "MenuPin", () => TogglePin(item));
        Add(menu, item.IsWide ? "MenuWideOff" : "MenuWide", () => ToggleWide(item));
        menu.Items.Add(new Separator());
        Add(menu, item.HiddenByUser ? "MenuShowAgain" : "MenuHide", () => HideWindow(item));
        // Exclude uses a formatted string that carries the app title, so it goes through Item
        // rather than Add.
        menu.Items.Add(Item(Loc.F("MenuExclude", item.AppTitle), () => Exclude(item)));
        menu.Items.Add(new Separator());
        Add(menu, "MenuClose", () => CloseWindow(item));
        // _menuOpen follows the menu's lifetime through its Opened and Closed events.
        menu.Opened += (_, _) => _menuOpen = true;
        menu.Closed += (_, _) => _menuOpen = false;
        menu.IsOpen = true;
    }

    /// <summary>Пункт меню по ключу строки.</summary>
    private static void Add(ContextMenu menu, string key, Action action) => menu.Items.Add(Item(Loc.T(key), action));

    private static MenuItem Item(string text, Action action)
    {
        var item = new MenuItem { Header = text };
        // The closure holds the action, so each menu entry runs its own action on Click.
        item.Click += (_, _) => action();
        return item;
    }

    // ---------------- перетаскивание плиток ----------------

    public void TileDragStart(WindowTile tile, Point grab)
    {
        HideHover();
        Unpeek();
        // The grab point is kept so that TileDragOver can hold that same point under the cursor.
        _dragGrab = grab;
        // A non-empty _dragOrder is what keeps FollowFrame running while the drag lasts.
        _dragOrder = Tiles.Ordered.ToList();
        Tiles.AnimateMoves = true;
        tile.Detach();
        tile.Attach(_hwnd);
        StartFollowing();
    }

    public void TileDragOver(WindowTile tile, Point screen)
    {
        // The screen point is converted to panel coordinates, then the tile is drawn at the
        // pointer minus its slot's corner and the grab offset.
        var point = Tiles.PointFromScreen(screen);
        if (Tiles.SlotOf(tile) is { } slot)
            Tiles.Drag(tile, point - slot.TopLeft - (Vector)_dragGrab);

        var ordered = Tiles.Ordered.ToList();
        foreach (var other in ordered)
        {
            // The first other tile whose slot contains the pointer takes the dragged tile, so
            // there is at most one reorder per move.
            if (other == tile || Tiles.SlotOf(other) is not { } rect || !rect.Contains(point))
                continue;
            var index = ordered.IndexOf(other);
            // Example: in [A,B,C], dragging A over C finds index 2. Removing A gives [B,C], and
            // inserting at 2 gives [B,C,A].
            ordered.Remove(tile);
            ordered.Insert(index, tile);
            Tiles.Ordered = ordered;
            break;
        }
    }

    public void TileDragEnd(WindowTile tile)
    {
        Tiles.Settle();
        Tiles.AnimateMoves = false;
        // The dropped order takes over the Order values the shown windows already had, so windows
        // that are filtered out keep their places among them.
        var items = Tiles.Ordered.OfType<WindowTile>().Select(t => t.Item).ToList();
        // Example: dropped order C, A, B with Orders A=10, B=30, C=50. Sorting gives 10, 30, 50,
        // so C=10, A=30 and B=50.
        var orders = items.Select(w => w.Order).Order().ToList();
        for (int i = 0; i < items.Count; i++) items[i].Order = orders[i];
        // Emptying _dragOrder lets FollowFrame unsubscribe once the settle animation ends.
        _dragOrder = [];
        Rebuild();
    }

    /// <summary>Пока плитки едут или тащатся, превью DWM каждый кадр догоняют их.</summary>
    private void StartFollowing()
    {
        // The guard prevents a second subscription, which would update the thumbnails twice per
        // frame.
        if (_following) return;
        _following = true;
        CompositionTarget.Rendering += FollowFrame;
    }

    private void FollowFrame(object? sender, EventArgs e)
    {
        // Thumbnails are updated on every rendered frame, including the last one before
        // unsubscribing.
        UpdateThumbnails();
        // Stops once the tiles have settled and no drag is on.
        if (Tiles.IsMoving || _dragOrder.Count > 0) return;
        _following = false;
        CompositionTarget.Rendering -= FollowFrame;
    }
}
