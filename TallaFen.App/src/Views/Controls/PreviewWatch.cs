using System.Windows;
using System.Windows.Interop;
using TallaFen.Native;
using TallaFen.Services;

namespace TallaFen.Views.Controls;

/// <summary>
/// Сторож живых превью: миниатюра, которая перестала показывать своё окно (нет её или окно-источник
/// без размера), подключается заново. Почему проверка пропущена — в журнал, когда причина меняется.
/// </summary>
public sealed class PreviewWatch
{
    // Ticks a re-attached preview is given to show its window before it is judged again.
    private const int Rest = 4;

    private string? _skip;
    private int _rest;
    private (int X, int Y)? _origin;
    // Windows already re-attached in vain: tried again only after they showed once.
    private readonly HashSet<nint> _tried = [];

    /// <summary>Ещё один тик без перемен: отсчитывает передышку после переподключения.</summary>
    public void Calm()
    {
        if (_rest > 0) _rest--;
    }

    /// <summary>Почему проверка пропущена (null — не пропущена); в журнал только смена причины.</summary>
    public void NoteSkip(string? reason)
    {
        if (reason == _skip) return;
        AppLog.Info(reason is null ? "Проверка превью снова идёт." : "Проверка превью пропущена: " + reason + ".");
        _skip = reason;
    }

    /// <summary>
    /// Проверить живые превью плиток. x, y — угол переключателя на экране: сдвинутое окно ждёт
    /// следующей проверки. time — плановая проверка, idle — лента без дела: плитку под мышью
    /// трогают только тогда.
    /// </summary>
    public void Check(List<WindowTile> tiles, int x, int y, bool time, bool idle)
    {
        var moved = _origin is { } was && was != (x, y);
        _origin = (x, y);
        if (moved || _rest > 0) return;
        _tried.RemoveWhere(h => !tiles.Any(t => t.Item.Hwnd == h));
        foreach (var tile in tiles)
        {
            var hwnd = tile.Item.Hwnd;
            // A tray, minimized or app-hidden window has nothing live to show.
            if (!tile.IsVisible || tile.Item.InTray || Win32.IsIconic(hwnd) || Win32.IsHiddenByApp(hwnd)) continue;
            string? why = !tile.HasThumbnail ? "миниатюры нет"
                : tile.SourceSize.cx <= 0 || tile.SourceSize.cy <= 0 ? "окно-источник без размера"
                : null;
            if (why is null)
            {
                _tried.Remove(hwnd);
                continue;
            }
            if (_tried.Contains(hwnd) || (!idle && tile.IsMouseOver) || Window.GetWindow(tile) is not { } owner) continue;
            AppLog.Info($"Превью «{tile.Item.Title}» ({tile.Item.App}) не показывает окно: {why}; подключаем заново"
                + (time ? " (плановая проверка)." : " (лента без дела)."));
            tile.Detach();
            tile.Attach(new WindowInteropHelper(owner).Handle);
            _tried.Add(hwnd);
            _rest = Rest;
        }
    }
}
