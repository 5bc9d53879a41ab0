/*
 * Holds the display state of one row in the update window's step list. Setting State raises
 * PropertyChanged for State and for Glyph, GlyphBrush, Weight and Opacity, which are all computed
 * from it, so one assignment redraws the whole row.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TallaFen.Launcher;

/// <summary>Состояние шага обновления.</summary>
public enum StepState { Waiting, Running, Done, Failed }

/// <summary>Шаг установки обновления.</summary>
public sealed class InstallStep : INotifyPropertyChanged
{
    private StepState _state;

    public InstallStep(string text) => Text = text;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Text { get; }
    public StepState State
    {
        get => _state;
        set
        {
            // Assigning the same state again returns early, so no events fire.
            if (_state == value)
            {
                return;
            }
            _state = value;
            // Without an argument, Raise gets "State" from CallerMemberName. The derived
            // properties have no setters, so these explicit raises are their only change
            // notifications.
            Raise();
            Raise(nameof(Glyph));
            Raise(nameof(GlyphBrush));
            Raise(nameof(Weight));
            Raise(nameof(Opacity));
        }
    }

    public string Glyph => State switch
    {
        StepState.Running => "➜",
        StepState.Done => "✓",
        StepState.Failed => "✗",
        _ => "○",
    };

    public System.Windows.Media.Brush GlyphBrush
    {
        get
        {
            string key = State switch
            {
                StepState.Done => "SystemFillColorSuccessBrush",
                StepState.Failed => "SystemFillColorCriticalBrush",
                StepState.Running => "AccentTextFillColorPrimaryBrush",
                _ => "TextFillColorTertiaryBrush",
            };
            // Looks the brush up by theme key in the running application's resources. If the key
            // is not found, the cast yields null.
            return System.Windows.Application.Current.TryFindResource(key)
                as System.Windows.Media.Brush;
        }
    }

    public System.Windows.FontWeight Weight
        => State == StepState.Running
            ? System.Windows.FontWeights.SemiBold
            : System.Windows.FontWeights.Normal;

    public double Opacity => State == StepState.Waiting ? 0.6 : 1.0;

    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
