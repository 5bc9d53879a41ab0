using TallaFen.Models;
using TallaFen.Native;

namespace TallaFen.Services;

/// <summary>
/// Окна, зашедшие на ленту, встают рядом с ней: под верхней, над нижней. Снятая лента
/// возвращает их на прежние места.
/// </summary>
public sealed class StripFit
{
    /// <summary>Прежнее место окна (его прямоугольник и видимая рамка) и то, куда его поставили.</summary>
    private readonly Dictionary<nint, (Win32.RECT Before, Win32.RECT Seen, Win32.RECT Fitted)> _fitted = [];
    private Win32.RECT _strip;
    private Win32.RECT _work;
    private Win32.RECT _screen;
    private bool _top;
    private bool _active;
    private int _used;

    /// <summary>Окна подвинуты к ленте.</summary>
    public event Action? Fitted;

    /// <summary>Лента встала на место: окна, зашедшие на неё, отодвигаются.</summary>
    public void Apply(Win32.RECT strip, bool top, IEnumerable<WindowItem> windows)
    {
        // A strip that moved, changed height or edge gives the windows back before fitting anew.
        if (_active && (top != _top || strip.Left != _strip.Left || strip.Top != _strip.Top
            || strip.Right != _strip.Right || strip.Bottom != _strip.Bottom))
            Release();
        _strip = strip;
        _top = top;
        var monitor = Monitors.FromPoint(strip.Left + strip.Width / 2, strip.Top + strip.Height / 2);
        _work = monitor.Work;
        _screen = monitor.Bounds;
        _active = true;
        FitAll(windows);
    }

    /// <summary>Ленты больше нет: окна, которых с тех пор не трогали, возвращаются на свои места.</summary>
    public void Release()
    {
        _active = false;
        var back = 0;
        foreach (var (hwnd, fit) in _fitted)
        {
            // A window moved, resized, minimised or maximised since then stays where it is now.
            if (!Win32.IsWindow(hwnd) || !Win32.GetWindowRect(hwnd, out var now) || !Same(now, fit.Fitted)) continue;
            Win32.SetWindowPos(hwnd, 0, fit.Before.Left, fit.Before.Top, fit.Before.Width, fit.Before.Height,
                Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
            back++;
        }
        if (back > 0) AppLog.Info($"Лента снята: окон на прежних местах — {back}.");
        _fitted.Clear();
    }

    public void FitAll(IEnumerable<WindowItem> windows)
    {
        if (!_active) return;
        // Minimised windows, parked ones included, wait until they are shown again.
        var moved = false;
        foreach (var w in windows.Where(w => !w.IsMinimized && !w.InTray))
            moved |= Fit(w.Hwnd);
        if (moved) Fitted?.Invoke();
    }

    /// <summary>Пользователь сам переставил окно: его новое место становится прежним, и на ленте оно снова отодвигается.</summary>
    public void Moved(nint hwnd)
    {
        _fitted.Remove(hwnd);
        if (_active && Fit(hwnd)) Fitted?.Invoke();
    }

    /// <summary>Плитки занимают ширину width от левого края ленты: окна отодвигаются только от этой части.</summary>
    public void SetUsed(int width, IEnumerable<WindowItem> windows)
    {
        if (width == _used) return;
        _used = width;
        FitAll(windows);
    }

    /// <summary>Соотношение сторон окна до того, как его подвинули к ленте; null — окно не двигали.</summary>
    public double? AspectBefore(nint hwnd) =>
        _fitted.TryGetValue(hwnd, out var fit) && fit.Seen.Height > 0 ? (double)fit.Seen.Width / fit.Seen.Height : null;

    private bool Fit(nint hwnd)
    {
        if (!Win32.IsWindowVisible(hwnd) || Win32.IsIconic(hwnd) || Win32.IsZoomed(hwnd)) return false;
        var seen = Win32.GetVisibleBounds(hwnd);
        // A full-screen window covers the strip on purpose.
        if (seen.Left <= _screen.Left && seen.Top <= _screen.Top && seen.Right >= _screen.Right && seen.Bottom >= _screen.Bottom)
            return false;
        int right = _used > 0 ? Math.Min(_strip.Right, _strip.Left + _used) : _strip.Right;
        if (seen.Bottom <= _strip.Top || seen.Top >= _strip.Bottom || seen.Right <= _strip.Left || seen.Left >= right)
            return false;
        Win32.GetWindowRect(hwnd, out var win);
        // A window put here that stays in the strip (its minimum size does not fit) is left alone.
        var known = _fitted.TryGetValue(hwnd, out var was);
        if (known && Same(win, was.Fitted)) return false;

        // The visible frame goes right next to the strip and is cut to the room on that side;
        // the invisible borders of the window rect move along with it.
        int top = _top ? _strip.Bottom : Math.Max(_work.Top, _strip.Top - seen.Height);
        int bottom = _top ? Math.Min(_work.Bottom, _strip.Bottom + seen.Height) : _strip.Top;
        Win32.SetWindowPos(hwnd, 0, win.Left, win.Top + top - seen.Top, win.Width,
            win.Height - seen.Height + bottom - top, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        Win32.GetWindowRect(hwnd, out var now);
        // The first place is kept when the window is fitted again, so Release returns it there.
        _fitted[hwnd] = known ? (was.Before, was.Seen, now) : (win, seen, now);
        AppLog.Info($"Окно отодвинуто от ленты: «{Win32.GetTitle(hwnd)}».");
        return true;
    }

    private static bool Same(Win32.RECT a, Win32.RECT b) =>
        a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
}
