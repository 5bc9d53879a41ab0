/*
 * Shows an eight-step log and a progress bar for checking, downloading and installing an
 * application update. Each UpdateStep keeps a text and a state, and it derives its glyph, brush,
 * weight and opacity from that state. UpdateWindow sends every UpdateProgress report through Show,
 * which maps the report's stage to a step index through Mark. While a download runs, a non-null
 * _cts lets the Close button and the window's close request cancel the download instead of closing
 * the window. A successful download ends in ApplyAndRestart.
 */
using TallaFen.Core;
using TallaFen.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using static TallaFen.Core.Loc;

namespace TallaFen.Views.Dialogs;

/// <summary>Одна строка журнала шагов.</summary>
public sealed class UpdateStep : ObservableObject
{
    private StepState _state;

    public UpdateStep(string text) => Text = text;

    public string Text { get; }

    public StepState State
    {
        get => _state;
        // The four derived display properties have no setters, so they are raised again here
        // whenever Set reports a change; this lets the bindings refresh all four together.
        set { if (Set(ref _state, value)) RaiseMany(nameof(Glyph), nameof(GlyphBrush), nameof(Weight), nameof(Opacity)); }
    }

    public string Glyph => State switch
    {
        StepState.Running => "➜",
        StepState.Done => "✓",
        StepState.Failed => "✗",
        _ => "○",
    };

    /// <summary>
    /// TryFindResource returns null when the key is missing, so a theme that lacks one of these
    /// brushes yields a null GlyphBrush instead of an exception.
    /// </summary>
    public Brush? GlyphBrush => Application.Current.TryFindResource(State switch
    {
        StepState.Done => "SystemFillColorSuccessBrush",
        StepState.Failed => "SystemFillColorCriticalBrush",
        StepState.Running => "AccentTextFillColorPrimaryBrush",
        _ => "TextFillColorTertiaryBrush",
    }) as Brush;

    /// <summary>Текущий шаг выделен полужирным.</summary>
    public FontWeight Weight => State == StepState.Running ? FontWeights.SemiBold : FontWeights.Normal;

    /// <summary>Ожидающий шаг приглушён (60 % непрозрачности).</summary>
    public double Opacity => State == StepState.Waiting ? 0.6 : 1.0;
}

/// <summary>Окно обновления: проверка, загрузка и установка по шагам.</summary>
public partial class UpdateWindow : FluentWindow
{
    private CancellationTokenSource? _cts;
    /// <summary>Идёт проверка или загрузка обновления.</summary>
    private bool _busy;

    /// <summary>
    /// Mark indexes into this array by position, and the update stages use indices 0 to 3 of the
    /// eight entries.
    /// </summary>
    private readonly UpdateStep[] _steps =
    [
        new(T("UpdStep1")),
        new(T("UpdStep2")),
        new(T("UpdStep3")),
        new(T("UpdStep4")),
        new(T("UpdStep5")),
        new(T("UpdStep6")),
        new(T("UpdStep7")),
        new(T("UpdStep8")),
    ];

    public UpdateWindow()
    {
        InitializeComponent();
        StepList.ItemsSource = _steps;
        Closing += OnClosingWindow;
        CloseButton.Content = T("UpdClose");
        ShowRelease();

        // The window checks for an update only when no release is cached; otherwise the release
        // shown by ShowRelease is used as it is.
        if (UpdateService.Available == null)
            Loaded += async (_, _) => await CheckAsync();
    }

    /// <summary>Открывает окно модально: над владельцем, если он виден, иначе по центру экрана.</summary>
    public static void Open(Window owner)
    {
        var window = new UpdateWindow();
        if (owner != null && owner.IsVisible)
            window.Owner = owner;
        else
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        window.ShowDialog();
    }

    private void ShowRelease()
    {
        var release = UpdateService.Available;
        // With no known release the button stays disabled and the heading shows the checking text.
        if (release == null)
        {
            HeadText.Text = T("UpdHeadChecking");
            SubText.Text = Loc.F("UpdInstalled", AppVersion.Details);
            UpdateButton.Content = T("UpdUpdate");
            UpdateButton.IsEnabled = false;
            return;
        }

        HeadText.Text = Loc.F("UpdHeadAvailable", release.Caption);
        SubText.Text = Loc.F("UpdSub", AppVersion.Details);
        // A known release still leaves the button disabled while a check or download is running.
        UpdateButton.IsEnabled = !_busy;
        UpdateButton.Content = Loc.F("UpdButton", release.Version);
    }

    /// <summary>Проверяет наличие обновления и показывает результат.</summary>
    private async Task CheckAsync()
    {
        SetBusy(true);
        try
        {
            // A Progress created here on the UI thread posts its callbacks back to that thread, so
            // Show can touch controls directly.
            await UpdateService.CheckAsync(new Progress<UpdateProgress>(Show));
        }
        catch (Exception exception)
        {
            // A failed check goes through the same Show path as a Failed stage, which leaves the
            // step marks unchanged.
            Show(new UpdateProgress(UpdateStage.Failed, Loc.F("UpdCheckFailed", exception.Message)));
        }
        finally
        {
            SetBusy(false);
            // This runs after SetBusy(false), so the button becomes enabled if the check found a
            // release.
            ShowRelease();
        }
    }

    /// <summary>«Обновить»: загрузка и подготовка, затем установка с перезапуском.</summary>
    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        var release = UpdateService.Available;
        if (_busy || release == null) return;

        // This resets every step, so marks left by an earlier failed attempt are cleared.
        foreach (var step in _steps) step.State = StepState.Waiting;
        // The token is created before SetBusy, so the Close button changes to its cancel label.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            await UpdateService.DownloadAndStageAsync(release, new Progress<UpdateProgress>(Show), _cts.Token);
            // Mark(3) marks steps 0 to 2 as done and step 3 as running.
            Mark(3);
            Show(new UpdateProgress(UpdateStage.Ready, T("UpdClosing"), 100));
            await Task.Delay(900);
            // _cts is cleared before the restart, so OnClosingWindow no longer blocks the window
            // from closing.
            _cts.Dispose();
            _cts = null;
            UpdateService.ApplyAndRestart();
        }
        catch (OperationCanceledException)
        {
            Fail(T("UpdCanceled"));
            // Both failure paths delete the temporary files before the finally block re-enables
            // the window.
            UpdateService.ClearTemp();
            AppLog.Info("Обновление отменено.");
        }
        catch (Exception exception)
        {
            Fail(Loc.F("UpdFailed", exception.Message));
            UpdateService.ClearTemp();
            AppLog.Error("Обновление не удалось: " + exception.Message);
        }
        finally
        {
            // On success _cts is already null here, so the null-conditional call only disposes it
            // after a failure.
            _cts?.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>Шаги до указанного — выполнены, указанный — текущий, остальные ждут.</summary>
    private void Mark(int index)
    {
        // For example, Mark(2) gives steps 0 and 1 Done, step 2 Running and steps 3 to 7 Waiting.
        for (int i = 0; i < _steps.Length; i++)
            _steps[i].State = i < index ? StepState.Done : i == index ? StepState.Running : StepState.Waiting;
    }

    private void Fail(string text)
    {
        // Only the step that was running is marked as failed; done and waiting steps keep their
        // state.
        foreach (var step in _steps)
            if (step.State == StepState.Running) step.State = StepState.Failed;
        Show(new UpdateProgress(UpdateStage.Failed, text));
    }

    private void Show(UpdateProgress progress)
    {
        // Only these three stages move the step marks; Checking, Ready and Failed leave them as
        // they are.
        switch (progress.Stage)
        {
            case UpdateStage.Downloading: Mark(0); break;
            case UpdateStage.Unpacking: Mark(1); break;
            case UpdateStage.Staging: Mark(2); break;
        }

        StageText.Text = progress.Text;
        if (progress.Percent is { } percent)
        {
            Bar.IsIndeterminate = false;
            Bar.Value = percent;
        }
        else
        {
            // Without a percent, the bar animates only for Checking and Staging; other stages show
            // an empty bar.
            Bar.IsIndeterminate = progress.Stage is UpdateStage.Checking or UpdateStage.Staging;
            Bar.Value = 0;
        }

        // Unpacking and Ready always get a determinate bar, even when no percent was given.
        if (progress.Stage is UpdateStage.Unpacking or UpdateStage.Ready)
            Bar.IsIndeterminate = false;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateButton.IsEnabled = !busy && UpdateService.Available != null;
        // The cancel label appears only during a download, because a check runs without a token.
        CloseButton.Content = T(busy && _cts != null ? "UpdCancel" : "UpdClose");
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // While a download is running, the button cancels it and leaves the window open.
        if (_cts != null)
            _cts.Cancel();
        else
            Close();
    }

    private void OnClosingWindow(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_cts != null)
        {
            _cts.Cancel();
            // Closing is refused during a download; the cancellation reaches OnUpdate's catch,
            // whose finally clears _cts, so a later close request succeeds.
            e.Cancel = true;
        }
    }
}
