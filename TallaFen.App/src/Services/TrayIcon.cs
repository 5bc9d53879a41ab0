/*
 * Puts a WinForms notify icon in the tray for this WPF app. Apply creates it when enabled, and
 * Dispose tears it down and clears the field. The context menu takes its texts from Loc.T when it
 * is built, so a language change swaps in a freshly built menu. Clicks on menu items run their
 * actions on the WPF dispatcher. The dark renderer and colour table restyle the menu.
 */
using TallaFen.Core;
using TallaFen.Models;
using TallaFen.Views;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace TallaFen.Services;

/// <summary>
/// Значок приложения в системном трее. Своего значка в трее у WPF нет — он есть в WinForms,
/// поэтому используется <see cref="NotifyIcon"/>.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private NotifyIcon? _icon;

    /// <summary>
    /// The swap only happens while an icon exists. While the icon is hidden, the next Apply builds
    /// a menu with the current texts anyway.
    /// </summary>
    public TrayIcon() => Loc.I.LanguageChanged += () =>
    {
        if (_icon != null)
        {
            // The old menu is disposed once the new one is in place.
            using var old = _icon.ContextMenuStrip;
            _icon.ContextMenuStrip = BuildMenu();
        }
    };

    /// <summary>Показывает или убирает значок в зависимости от настройки.</summary>
    public void Apply(bool enabled)
    {
        if (enabled && _icon == null)
        {
            // If no stream comes back, the stock application icon is used instead.
            var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"))?.Stream;
            _icon = new NotifyIcon
            {
                Icon = stream != null ? new Icon(stream, SystemInformation.SmallIconSize) : SystemIcons.Application,
                Text = "TallaFen",
                ContextMenuStrip = BuildMenu(),
                Visible = true,
            };
            // Only the left button toggles the switcher; the right button is left to the
            // NotifyIcon's own context menu.
            _icon.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    App.Current.Switcher.ToggleFromTray();
            };
        }
        else if (!enabled && _icon != null)
        {
            // Dispose resets _icon to null, so a later Apply(true) builds a new icon.
            Dispose();
        }
    }

    // One font for every menu, so a rebuilt menu leaves none behind.
    private static readonly Font MenuFont = new("Segoe UI", 9.5f);

    /// <summary>
    /// Each call returns a new menu that the caller owns. The language handler disposes the
    /// previous menu, and Dispose disposes the current one.
    /// </summary>
    private static ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip
        {
            Renderer = new DarkRenderer(),
            ShowImageMargin = false,
            ShowCheckMargin = true,
            Font = MenuFont,
        };
        menu.Items.Add(Item(Loc.T("TrayShow"), () =>
            App.Current.Switcher.ShowSwitcher(App.Current.Fab.Side, ShowReason.Explicit)));
        menu.Items.Add(Item(Loc.T("TraySettings"), () => App.Current.Switcher.OpenSettings()));
        menu.Items.Add(Item(Loc.T("TrayUpdates"), () => App.Current.Switcher.OpenUpdates()));
        menu.Items.Add(new ToolStripSeparator());
        // Flips the setting, applies it to the system, and then calls Settings.Touch, in that
        // order.
        var autostart = Item(Loc.T("SetAutostart"), () =>
        {
            Settings.Current.Autostart = !Settings.Current.Autostart;
            Autostart.Apply(Settings.Current.Autostart);
            Settings.Touch();
        });
        var fab = Item(Loc.T("TrayFab"), () => App.Current.SetFabVisible(!Settings.Current.ShowFab));
        // Check marks are read again each time the menu opens, so changes made elsewhere show up
        // without rebuilding the menu.
        menu.Opening += (_, _) =>
        {
            autostart.Checked = Settings.Current.Autostart;
            fab.Checked = Settings.Current.ShowFab;
        };
        menu.Items.Add(fab);
        menu.Items.Add(autostart);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item(Loc.T("TrayExit"), () => App.Current.Quit("меню трея")));
        // This runs after every item is added, so separators get the same colour and padding too.
        foreach (ToolStripItem item in menu.Items)
        {
            item.ForeColor = Color.FromArgb(235, 235, 235);
            item.Padding = new Padding(4, 3, 12, 3);
        }
        return menu;
    }

    public void Dispose()
    {
        if (_icon == null) return;
        // The icon is hidden before it is disposed. The menu is disposed here explicitly because
        // this class created it.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _icon = null;
    }

    internal static ToolStripMenuItem Item(string text, Action action)
    {
        var item = new ToolStripMenuItem(text);
        // BeginInvoke queues the action on the WPF thread, so the WinForms click handler returns
        // before the action runs.
        item.Click += (_, _) => Application.Current.Dispatcher.BeginInvoke(action);
        return item;
    }

    /// <summary>Тёмная палитра меню — системное белое на чёрном окне выглядело инородно.</summary>
    private sealed class DarkRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Turning off RoundedEdges gives the dropdown square corners.
        /// </summary>
        public DarkRenderer() : base(new DarkColors()) => RoundedEdges = false;

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = Color.FromArgb(235, 235, 235);
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// Draws a blue ✓ instead of the default check glyph, raised 2 px within the image
        /// rectangle. The brush and font are created and disposed on every paint.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            using var brush = new SolidBrush(Color.FromArgb(76, 166, 255));
            using var font = new Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
            e.Graphics.DrawString("✓", font, brush, e.ImageRectangle.Left, e.ImageRectangle.Top - 2);
        }
    }

    /// <summary>
    /// Back fills the background and all three margin gradient stops, so the margin blends in.
    /// Hover is used for selection, item borders and pressed checks. Line is used for the menu
    /// border and the dark separator.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        private static readonly Color Back = Color.FromArgb(44, 44, 44);
        private static readonly Color Hover = Color.FromArgb(61, 61, 61);
        private static readonly Color Line = Color.FromArgb(69, 69, 69);

        public override Color ToolStripDropDownBackground => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color MenuBorder => Line;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color SeparatorDark => Line;
        public override Color SeparatorLight => Back;
        public override Color CheckBackground => Back;
        public override Color CheckSelectedBackground => Hover;
        public override Color CheckPressedBackground => Hover;
    }
}
