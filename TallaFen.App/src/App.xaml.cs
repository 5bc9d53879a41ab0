using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TallaFen.Core;
using TallaFen.Models;
using TallaFen.Native;
using TallaFen.Services;
using TallaFen.Views;
using Wpf.Ui.Appearance;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace TallaFen;

/// <summary>Приложение на машине: иконка у края, окно-вертушка и всё вокруг них.</summary>
public partial class App : Application
{
    public MainWindow Switcher { get; private set; } = null!;
    public FloatingButton Fab { get; private set; } = null!;
    public TrayIcon Tray { get; private set; } = null!;
    public HotCorners Corners { get; private set; } = null!;
    public MouseGestures Gestures { get; private set; } = null!;

    /// <summary>Слежение за окнами: радар по углу и жёлтая полоса «окно ждёт».</summary>
    public WindowTracker Tracker { get; } = new();

    private bool _exiting;

    /// <summary>Программа уже закрывается через свой выход.</summary>
    public bool IsExiting => _exiting;

    public static new App Current => (App)Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Settings and language load before the single-instance check, because the second copy may
        // show a localized message box.
        Settings.Load();
        Loc.I.Init(Settings.Current.Language);

        // --quit: если программа уже работает, зовём её уйти и выходим, сами не стартуя.
        bool wantQuit = e.Args.Contains("--quit", StringComparer.OrdinalIgnoreCase);
        // A second copy never runs the app: it forwards "quit" or "show" to the running copy and
        // shuts down.
        if (!SingleInstance.TryBecomePrimary())
        {
            if (wantQuit)
            {
                SingleInstance.Send("quit", 3);
            }
            else if (!SingleInstance.SignalShow(3))
            {
                // Работающая копия не откликнулась на «покажись»: скажем об этом,
                // иначе это выглядит так, будто ярлык сломан.
                MessageBox.Show(Loc.T("AlreadyRunning"), "TallaFen",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Shutdown();
            return;
        }

        // This copy became the primary, so nothing else was running. "--quit" has nothing to stop
        // and exits without starting.
        if (wantQuit)
        {
            Shutdown();
            return;
        }

        // Перед всем остальным: журнал вести уже можно, и строка «началось» должна быть
        // первой, иначе ничем не отличишь первый вход после установки от перезапуска.
        AppLog.Prune(14);
        Diagnostics.Start(e.Args);

        // Последний рубеж: любое исключение в потоке интерфейса (хоть в анимации, хоть
        // в обработчике мыши) иначе сносит программу целиком с окном ошибки .NET.
        // Записали в журнал, проглотили, работаем дальше: так кнопка и окно переживают мелкие броски.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // The exception handler is attached before base startup, so failures from here on are
        // caught and logged.
        base.OnStartup(e);

        ApplicationThemeManager.Apply(
            ApplicationTheme.Dark,
            Wpf.Ui.Controls.WindowBackdropType.Mica,
            true);
        ApplicationAccentColorManager.Apply(
            System.Windows.Media.Color.FromRgb(76, 166, 255),
            ApplicationTheme.Dark,
            false,
            false);

        // До показа окна: если прошлый запуск погиб, окна других программ могли остаться
        // спрятанными, отдаём их. Затем восстанавливаем иконки папок.
        Parking.RecoverAfterCrash();
        _ = System.Threading.Tasks.Task.Run(FolderIcons.Restore);
        Autostart.Apply(Settings.Current.Autostart);

        // Process-wide setting, applied before the first window is created.
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        // Switcher is created before Fab because Fab's timers and handlers read
        // App.Current.Switcher.
        Switcher = new MainWindow();
        Switcher.Prepare();
        Tracker.Start(Switcher);

        Fab = new FloatingButton();
        Fab.Show();
        Fab.ApplySettings();
        Settings.Changed += Fab.ApplySettings;

        Tray = new TrayIcon();
        // With the edge button off, the tray icon is forced on so some control always stays
        // reachable. SetFabVisible keeps the same rule.
        if (!Settings.Current.ShowFab)
        {
            Settings.Current.Tray = true;
        }
        Tray.Apply(Settings.Current.Tray);

        Corners = new HotCorners();
        Corners.Triggered += OnCorner;
        Corners.Start();

        Gestures = new MouseGestures(Dispatcher);
        Gestures.Triggered += OnGesture;
        Gestures.Start();

        // Marshalled to the UI thread, because Quit and ShowSwitcher touch WPF objects.
        SingleInstance.StartListener(msg => Dispatcher.BeginInvoke(() =>
        {
            AppLog.Info("Команда от другого запуска: " + msg);
            if (msg == "quit")
            {
                Quit("команда --quit от другого запуска");
                return;
            }
            // "show": вторая копия дёрнула значок на рабочем столе.
            Switcher.ShowSwitcher(Fab.Side, ShowReason.Explicit);
        }));

        // Session end goes through Quit so parked windows are given back and settings are saved.
        SessionEnding += (_, args) => Quit($"Windows завершает сеанс: {args.ReasonSessionEnding}");
        Diagnostics.AttachUi(Dispatcher, () => Switcher.StateLine());

        // Background priority lets the startup work queued at higher priority run first.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                               ExplorerDuplicates.CloseAll);

        // A launch by autostart stays hidden unless docked Top or Bottom. Any other launch shows
        // the switcher once the UI is idle.
        if (!e.Args.Contains("--autostart", StringComparer.OrdinalIgnoreCase) ||
            (Settings.Current.Dock is "Top" or "Bottom"))
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                () => Switcher.ShowSwitcher(Fab.Side, ShowReason.Startup));
        }

        // Not awaited; startup does not wait for the update check.
        UpdateService.CheckOnStartupAsync();
    }

    private void OnCorner(char side, System.Windows.Point point)
    {
        // A switcher that is shown but covered counts as hidden and is brought forward. While
        // busy, the corner does nothing at all.
        if (Switcher.IsShown && !Switcher.IsCovered())
        {
            if (!Switcher.IsBusy) Switcher.HideSwitcher(side);
            return;
        }
        Switcher.ShowSwitcher(side, ShowReason.Corner, point);
    }

    private void OnGesture(System.Windows.Point point)
    {
        AppLog.Info("Жест мышью: " + (Switcher.IsShown ? "спрятать" : "показать") + ".");
        if (Switcher.IsShown && !Switcher.IsCovered())
        {
            Switcher.HideSwitcher();
            return;
        }
        Switcher.ShowSwitcher(Fab.Side, ShowReason.Corner, point);
    }

    /// <summary>Переключатели «иконка у края» и «иконка в трее» не спорят: спрятать нельзя обе.</summary>
    public void SetFabVisible(bool visible)
    {
        var settings = Settings.Current;
        settings.ShowFab = visible;
        if (!visible && !settings.Tray)
        {
            settings.Tray = true;
            Tray.Apply(true);
        }
        Settings.Touch();
        Fab.ApplySettings();
    }

    public void Quit(string reason)
    {
        // Quit can be reached from the menu, tray, session end and a second launch. Shutdown also
        // leads into OnExit, so it must run only once.
        if (_exiting) return;
        _exiting = true;
        // Input sources stop first so a corner or gesture cannot reopen the switcher mid-teardown.
        // A throw skips the remaining steps, but logging and Shutdown still happen.
        try
        {
            Corners.Stop();
            Gestures.Stop();
            Switcher.ReleaseDock();
            Tracker.Stop(Switcher);
            Parking.UnparkAll();
            Switcher.SavePlacement();
            Switcher.SaveSnapshots();
            Settings.SaveNow();
            Tray.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Выход с ошибкой: " + ex);
        }
        Diagnostics.Stop(reason);
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs on every exit, including the second time after Quit, so windows come back even when
        // Quit was bypassed.
        Parking.UnparkAll();
        // Вышли не через Quit, а системой, сносом через диспетчер или смертью во время
        // запуска: это закрытие мимо своего выхода, и в журнале его теперь видно.
        // Обычный выход оставляет строку раньше, в Quit.
        if (!_exiting && Switcher is not null)
        {
            Diagnostics.Stop($"закрытие мимо выхода программы, код {e.ApplicationExitCode}");
        }
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(
        object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Ошибка интерфейса (перехвачена, программа работает дальше): " + e.Exception);
        // Marking it handled keeps the process alive; only the failing operation is abandoned.
        e.Handled = true;
    }
}

/// <summary>Почему показан переключатель.</summary>
public enum ShowReason { Explicit, Corner, Hover, Startup }
