/*
 * Builds the rows of the settings panel and the clickable screen diagram for active corners.
 * SettingsRows appends section headers, notes, toggles and removable list rows to whichever
 * StackPanel is in host. Its setters write to the shared AppSettings and then call Settings.Touch,
 * and some also refresh the tracker or rebuild the panel. CornerScreen builds a CornerPicker whose
 * four toggle buttons share one grid inside a framed border, each bound to one corner flag through
 * a getter/setter pair. The fields of both helper classes are filled by object initializers and
 * must be set before any method is called.
 */
using TallaFen.Core;
using TallaFen.Models;
using TallaFen.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TallaFen.Views;

public partial class MainWindow
{
    /// <summary>Строки панели настроек: заголовки разделов, переключатели, строки списков.</summary>
    private sealed partial class SettingsRows
    {
        /// <summary>
        /// The null! initializers mean these fields are left empty until the caller assigns them;
        /// every method below dereferences them.
        /// </summary>
        public AppSettings s = null!;
        public MainWindow owner = null!;
        /// <summary>Колонка, в которую сейчас кладутся строки.</summary>
        public StackPanel host = null!;

        internal void SetTray(bool v)
        {
            s.Tray = v;
            App.Current.Tray.Apply(v);
            // Turning the tray off while the floating button is hidden forces the button visible.
            // The panel rebuild is queued with BeginInvoke instead of run inline, so it happens
            // after the current click handler returns.
            if (!v && !s.ShowFab)
            {
                App.Current.SetFabVisible(true);
                owner.Dispatcher.BeginInvoke(new Action(owner.BuildSettings));
            }
        }

        internal bool GetHideJunk() => s.HideJunk;

        internal void SetHideJunk(bool v)
        {
            s.HideJunk = v;
            // The tracker is refreshed at once, so the junk filter takes effect without waiting
            // for the next update.
            owner.Tracker.Refresh();
        }

        internal void OpenUpdates()
        {
            // The popup is closed before the modal update window opens.
            owner.SettingsPopup.IsOpen = false;
            owner.ShowUpdateWindow();
        }

        internal void RemoveExclusion(Exclusion exclusion)
        {
            // After the list changes, the change is saved, the tracker is refreshed and the whole
            // panel is rebuilt so the removed row disappears.
            s.Exclusions.Remove(exclusion);
            Settings.Touch();
            owner.Tracker.Refresh();
            owner.BuildSettings();
        }

        /// <summary>Заголовок раздела прописными буквами.</summary>
        internal void AddSection(string title, bool first = false)
        {
            // Only the first section drops its top margin; every later one gets 14 units of space
            // above it. FindResource throws if the brush key is missing.
            host.Children.Add(new TextBlock
            {
                Text = title.ToUpperInvariant(),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)owner.FindResource("TextFillColorTertiaryBrush"),
                Margin = new Thickness(0, first ? 0 : 14, 0, 6),
            });
        }

        internal void AddNote(string text)
        {
            host.Children.Add(Hint(text));
        }

        /// <summary>Переключатель с заголовком и подсказкой; изменение сразу сохраняется.</summary>
        internal void AddToggle(string titleKey, string tipKey, Func<bool> get, Action<bool> set)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = Loc.T(titleKey), TextWrapping = TextWrapping.Wrap, FontSize = 13 });
            content.Children.Add(Hint(Loc.T(tipKey)));
            var toggle = new Wpf.Ui.Controls.ToggleSwitch
            {
                IsChecked = get(),
                Content = content,
                Margin = new Thickness(0, 4, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // The handler uses Click rather than Checked, so setting IsChecked from get() above
            // never calls set; only a user click does.
            toggle.Click += (_, _) =>
            {
                AppLog.Info($"Настройка {titleKey}: {(toggle.IsChecked == true ? "вкл" : "выкл")}.");
                set(toggle.IsChecked == true);
                // Every click saves immediately; there is no separate apply step.
                Settings.Touch();
            };
            host.Children.Add(toggle);
        }

        /// <summary>Строка списка с кнопкой удаления справа.</summary>
        internal void AddRemovableRow(string title, string subtitle, string removeTip, Action remove)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // The star column takes all the remaining width for the text, and the auto column fits
            // the remove button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            // Long titles are cut off with an ellipsis, while the subtitle built by Hint wraps.
            text.Children.Add(new TextBlock { Text = title, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(Hint(subtitle));
            grid.Children.Add(text);

            var removeButton = new Button
            {
                Content = "✕",
                ToolTip = removeTip,
                Style = (Style)owner.FindResource("DangerIconButton"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            removeButton.Click += (_, _) => remove();
            Grid.SetColumn(removeButton, 1);
            grid.Children.Add(removeButton);

            host.Children.Add(new Border
            {
                Child = grid,
                Padding = new Thickness(8, 5, 6, 5),
                Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(5),
                Background = (Brush)owner.FindResource("RowBrush"),
                BorderBrush = (Brush)owner.FindResource("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
            });
        }

        /// <summary>Мелкий приглушённый текст подсказки.</summary>
        internal TextBlock Hint(string text) => new()
        {
            Text = text,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)owner.FindResource("TextFillColorTertiaryBrush"),
        };
    }

    /// <summary>Схема экрана с четырьмя кнопками активных углов.</summary>
    private FrameworkElement CornerScreen(double width, double height)
    {
        // All four AddCorner calls add their buttons to this one screen grid, which then becomes
        // the border's child.
        var picker = new CornerPicker { s = Settings.Current, width = width, owner = this, screen = new Grid() };
        // Each button rounds its outer corner like the frame, and its inner one more.
        picker.AddCorner(HorizontalAlignment.Left, VerticalAlignment.Top, new CornerRadius(5, 0, 12, 0), picker.GetTopLeft, picker.SetTopLeft);
        picker.AddCorner(HorizontalAlignment.Right, VerticalAlignment.Top, new CornerRadius(0, 5, 0, 12), picker.GetTopRight, picker.SetTopRight);
        picker.AddCorner(HorizontalAlignment.Left, VerticalAlignment.Bottom, new CornerRadius(0, 12, 0, 5), picker.GetBottomLeft, picker.SetBottomLeft);
        picker.AddCorner(HorizontalAlignment.Right, VerticalAlignment.Bottom, new CornerRadius(12, 0, 5, 0), picker.GetBottomRight, picker.SetBottomRight);
        // The border is fixed to the requested size; its 2-unit stroke and 2-unit padding keep the
        // corner buttons inside the 7-unit rounded frame.
        return new Border
        {
            Width = width,
            Height = height,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(2),
            Padding = new Thickness(2),
            BorderBrush = (Brush)FindResource("CardStrokeColorDefaultBrush"),
            Background = (Brush)FindResource("RowBrush"),
            Child = picker.screen,
        };
    }

    /// <summary>Схема экрана с переключателями активных углов.</summary>
    private sealed class CornerPicker
    {
        public AppSettings s = null!;
        public double width;
        public MainWindow owner = null!;
        public Grid screen = null!;

        /// <summary>
        /// These pairs are passed as delegates, so AddCorner can read and write one corner flag
        /// without knowing which one it is.
        /// </summary>
        internal bool GetTopLeft() => s.CornerTopLeft;
        internal void SetTopLeft(bool v) => s.CornerTopLeft = v;
        internal bool GetTopRight() => s.CornerTopRight;
        internal void SetTopRight(bool v) => s.CornerTopRight = v;
        internal bool GetBottomLeft() => s.CornerBottomLeft;
        internal void SetBottomLeft(bool v) => s.CornerBottomLeft = v;
        internal bool GetBottomRight() => s.CornerBottomRight;
        internal void SetBottomRight(bool v) => s.CornerBottomRight = v;

        /// <summary>Кнопка угла; на широкой схеме крупнее.</summary>
        internal void AddCorner(HorizontalAlignment h, VerticalAlignment v, CornerRadius radius, Func<bool> get, Action<bool> set)
        {
            // The button size depends only on width: for example, 200 or more gives 30 units, and
            // 180 gives 22.
            int size = width >= 200 ? 30 : 22;
            // The corner radius is carried in Tag instead of a property of the button, and
            // IsChecked is read from the settings once, when the button is built.
            var button = new ToggleButton
            {
                Style = (Style)owner.FindResource("CornerToggle"),
                Width = size,
                Height = size,
                Tag = radius,
                IsChecked = get(),
                HorizontalAlignment = h,
                VerticalAlignment = v,
            };
            // The setting is written before the log line and saved last, on every click.
            button.Click += (_, _) =>
            {
                set(button.IsChecked == true);
                AppLog.Info($"Активный угол {h}/{v}: {(button.IsChecked == true ? "вкл" : "выкл")}.");
                Settings.Touch();
            };
            // All four buttons sit in the grid's single cell, and their alignments place each one
            // in its own corner.
            screen.Children.Add(button);
        }
    }
}
