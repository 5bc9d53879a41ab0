using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TallaFen.Core;

/// <summary>Основа моделей с уведомлением об изменении свойств.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Записывает значение и сообщает о нём; false, если оно не изменилось.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void RaiseMany(params string[] names)
    {
        foreach (string name in names) Raise(name);
    }
}
