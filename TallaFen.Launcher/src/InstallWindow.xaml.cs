/*
 * Shows the eight update steps and runs the supplied work delegate on a thread-pool thread once
 * the window has first rendered. The work reports back through Step, Progress and Fail, which can
 * be called from any thread because each goes through Ui. On success the window closes itself with
 * Succeeded true. On failure it stays open showing the reason and a button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TallaFen.Launcher;

/// <summary>Окно лаунчера для обновлений (Fluent).</summary>
public partial class InstallWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly Func<InstallWindow, bool> _work;
    private readonly InstallStep[] _steps = new[]
    {
        new InstallStep(Localization.Translate("Скачать архив с downloads.example", "Download the archive from downloads.example")),
        new InstallStep(Localization.Translate("Распаковать во временную папку Update", "Unpack into a temporary Update folder")),
        new InstallStep(Localization.Translate("Проверить содержимое архива", "Check the archive contents")),
        new InstallStep(Localization.Translate("Закрыть программу", "Close the app")),
        new InstallStep(Localization.Translate("Заменить Data и TallaFen.exe (UserData не трогается)", "Replace Data and TallaFen.exe (UserData untouched)")),
        new InstallStep(Localization.Translate("Поставить новую версию", "Install the new version")),
        new InstallStep(Localization.Translate("Удалить временную папку Update", "Remove the temporary Update folder")),
        new InstallStep(Localization.Translate("Запустить программу заново", "Start the app again")),
    };
    /// <summary>
    /// Written on the worker thread in Run and read on the UI thread by the Closing handler and
    /// OnRun. It starts true, so the window cannot be closed before the work has even begun.
    /// </summary>
    private volatile bool _working = true;

    public InstallWindow(Func<InstallWindow, bool> work)
    {
        InitializeComponent();
        _work = work;
        StepList.ItemsSource = _steps;
        Title = Localization.Translate("Обновление TallaFen", "TallaFen update");
        HeadText.Text = Localization.Translate("Установка обновления", "Installing the update");
        SubText.Text = Localization.Translate("Имена окон и настройки в UserData остаются как были.", "Window names and settings in UserData stay as they are.");
        RunButton.Content = Localization.Translate("Запустить программу", "Start the program");
        // Index 3 marks steps 0 to 2 Done and step 3 Running, and sets the bar to 3 × 100 / 8 =
        // 37.5.
        Step(3);
        ContentRendered += (_, _) => Task.Run(Run);
        // Пока работаем, окно не закрывается: иначе будет пустой Data.
        Closing += (_, e) => e.Cancel = _working;
    }

    /// <summary>Установка удалась.</summary>
    public bool Succeeded { get; private set; }

    private void Run()
    {
        bool ok;
        try { ok = _work(this); }
        catch (Exception ex) { Fail(Localization.Translate("Обновление не установилось: ", "The update was not installed: ") + ex.Message); ok = false; }
        // Cleared before Close is queued; otherwise the Closing handler would cancel the window's
        // own close.
        _working = false;
        if (ok)
        {
            Succeeded = true;
            Ui(Close);
        }
    }

    public void Step(int index, string? status = null) => Ui(() =>
    {
        for (int i = 0; i < _steps.Length; i++)
        {
            // Every step before index becomes Done, the one at index Running, and later ones
            // Waiting. An index of 8 or more therefore marks all steps Done.
            _steps[i].State = i < index ? StepState.Done : i == index ? StepState.Running : StepState.Waiting;
        }
        if (status != null)
        {
            StageText.Text = status;
        }
        Bar.IsIndeterminate = false;
        Bar.Value = index * 100.0 / _steps.Length;
    });

    public void Progress(string status, double? percent = null) => Ui(() =>
    {
        StageText.Text = status;
        if (percent != null)
        {
            Bar.IsIndeterminate = false;
            Bar.Value = (double)percent;
        }
        else
        {
            Bar.IsIndeterminate = true;
        }
    });

    public void Fail(string reason) => Ui(() =>
    {
        foreach (InstallStep step in _steps)
        {
            if (step.State == StepState.Running)
            {
                step.State = StepState.Failed;
            }
        }
        StageText.Text = reason;
        // Falls back to the current foreground when the theme has no critical brush.
        StageText.Foreground = Application.Current.TryFindResource("SystemFillColorCriticalBrush")
            as Brush ?? StageText.Foreground;
        Bar.IsIndeterminate = false;
        Bar.Value = 0;
        RunButton.Visibility = Visibility.Visible;
        RunButton.Focus();
    });

    private void OnRun(object sender, RoutedEventArgs e)
    {
        if (!_working)
        {
            Close();
        }
    }

    private void Ui(Action action)
    {
        if (Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // BeginInvoke queues without waiting, so worker calls return at once and their UI
            // updates run in the order they were queued.
            Dispatcher.BeginInvoke(action);
        }
    }
}
