using System.Windows;
using System.Windows.Threading;
using TallaFen.Models;
using TallaFen.Native;

namespace TallaFen.Services;

/// <summary>
/// Активные углы экрана: вызов переключателя мышью без хоткея.
/// Опрашиваем позицию курсора дешевым таймером, без хука: задержался в углу — сработало.
/// </summary>
public sealed class HotCorners
{
    /// <summary>
    /// The char is 'L' or 'R' for the side of the corner; the point is the cursor position.
    /// </summary>
    public event Action<char, Point>? Triggered;

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    /// <summary>Сколько курсор должен пробыть в углу, чтобы угол сработал.</summary>
    private static readonly TimeSpan Dwell = TimeSpan.FromMilliseconds(120);
    /// <summary>Порог попадания в отступе от углового пикселя.</summary>
    private const int Hot = 3;

    public HotCorners()
    {
        // The timer is created without a dispatcher, so it ticks on the thread that built this
        // object.
        _timer.Tick += (_, _) => Poll();
    }

    private void Poll()
    {
        var settings = Settings.Current;
        // With every corner off, the monitor cache and corner state are left untouched.
        if (!settings.CornerTopLeft && !settings.CornerTopRight
            && !settings.CornerBottomLeft && !settings.CornerBottomRight) return;

        // Раскладка экранов меняется редко, держим кэш и обновляем раз в 3 секунды.
        if (DateTime.UtcNow - _monitorsAt > TimeSpan.FromSeconds(3))
        {
            _monitors = Monitors.All();
            _monitorsAt = DateTime.UtcNow;
        }

        var cursor = Win32.CursorPos();
        var corner = CornerAt(cursor.X, cursor.Y);
        // Entering or leaving a corner restarts the dwell and re-arms it.
        if (corner != _corner)
        {
            _corner = corner;
            _enteredAt = DateTime.UtcNow;
            _fired = false;
            return;
        }
        // Fires once per stay; the cursor must leave the corner before it can fire again.
        if (corner == null || _fired || DateTime.UtcNow - _enteredAt < Dwell) return;
        // Пока левая кнопка зажата (например, тащим окно) — не дергаем, угол легко задеть.
        if (Win32.IsKeyDown(Win32.VK_LBUTTON)) return;

        bool enabled = corner switch
        {
            "tl" => settings.CornerTopLeft,
            "tr" => settings.CornerTopRight,
            "bl" => settings.CornerBottomLeft,
            _ => settings.CornerBottomRight
        };
        if (!enabled) return;

        _fired = true;
        // The second letter of the code gives the side.
        Triggered?.Invoke(corner[1] == 'l' ? 'L' : 'R', new Point(cursor.X, cursor.Y));
    }

    /// <summary>Угол монитора, у которого стоит курсор, если за этим углом нет соседнего экрана.</summary>
    private string? CornerAt(int x, int y)
    {
        foreach (var monitor in _monitors)
        {
            var bounds = monitor.Bounds;
            if (!bounds.Contains(x, y)) continue;
            // Right and Bottom are exclusive: on a 1920-wide monitor at 0 the hot zones are x 0..3
            // and 1916..1919.
            bool left = x <= bounds.Left + Hot, right = x >= bounds.Right - 1 - Hot;
            bool top = y <= bounds.Top + Hot, bottom = y >= bounds.Bottom - 1 - Hot;
            // Угол настоящий, только если по обе его стороны снаружи нет другого монитора.
            if (top && left && !Monitors.HasMonitorAt(x - 2, y) && !Monitors.HasMonitorAt(x, y - 2)) return "tl";
            if (top && right && !Monitors.HasMonitorAt(x + 2, y) && !Monitors.HasMonitorAt(x, y - 2)) return "tr";
            if (bottom && left && !Monitors.HasMonitorAt(x - 2, y) && !Monitors.HasMonitorAt(x, y + 2)) return "bl";
            if (bottom && right && !Monitors.HasMonitorAt(x + 2, y) && !Monitors.HasMonitorAt(x, y + 2)) return "br";
        }
        return null;
    }

    private IReadOnlyList<MonitorInfo> _monitors = [];
    private DateTime _monitorsAt = DateTime.MinValue;

    /// <summary>
    /// Polling every 30 ms puts the 120 ms dwell at roughly four to five ticks.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private string? _corner;
    private DateTime _enteredAt;
    private bool _fired;
}
