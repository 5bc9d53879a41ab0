using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TallaFen.Native;
using TallaFen.Services;
using TallaFen.Views.Controls;

namespace TallaFen.Views;

/// <summary>
/// Прозрачный слой крупных значков. Заведён стилем окна "только показ"
/// (WS_EX_TRANSPARENT | WS_EX_NOACTIVATE): события мыши его не ловят, значки идут сквозь него.
/// На него не вешают события Clicked/MouseDown — иначе клики по картинке перестали бы доходить до плитки.
/// </summary>
public sealed class IconOverlay : Window
{
    private readonly Window _owner;
    private nint _hwnd;
    private bool _stayOnPeek;
    private readonly Canvas _canvas = new();
    private readonly Dictionary<nint, Image> _images = [];

    public IconOverlay(Window owner)
    {
        _owner = owner;
        // Owner keeps the overlay above its owner and minimizes it together with the owner.
        Owner = owner;   // всегда поверх окна-хозяина
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Focusable = false;
        IsHitTestVisible = false;
        Content = _canvas;

        // The handle exists only from this point on. A StayOnPeek value set earlier is applied
        // here.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            var style = Win32.GetExStyle(_hwnd) | Win32.WS_EX_TRANSPARENT | Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TOOLWINDOW;
            Win32.SetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE, new nint(style));
            Win32.ExcludeFromPeek(_hwnd, _stayOnPeek);
        };
    }

    /// <summary>Не исчезать во время Aero Peek.</summary>
    public void StayOnPeek(bool on)
    {
        _stayOnPeek = on;
        // Before the handle exists, the value is only stored.
        if (_hwnd != nint.Zero) Win32.ExcludeFromPeek(_hwnd, on);
    }

    /// <summary>Перерисовать значки по видимым плиткам.</summary>
    public void Sync(IEnumerable<WindowTile> tiles)
    {
        var settings = Models.Settings.Current;
        if (!settings.BigIcons || !_owner.IsVisible || _owner.WindowState == WindowState.Minimized)
        {
            if (IsVisible) Hide();
            return;
        }
        if (!IsVisible) Show();

        // Точно по прямоугольнику окна переключателя.
        var ownerHwnd = new WindowInteropHelper(_owner).Handle;
        Win32.GetWindowRect(ownerHwnd, out var frame);
        // SWP_NOZORDER leaves stacking to KeepAboveOwner.
        Win32.SetWindowPos(_hwnd, nint.Zero, frame.Left, frame.Top,
            frame.Right - frame.Left, frame.Bottom - frame.Top, Win32.SWP_NOACTIVATE | Win32.SWP_NOZORDER);
        KeepAboveOwner(ownerHwnd);

        // Images whose window is not seen during this pass are removed below.
        var seen = new HashSet<nint>();
        foreach (var tile in tiles)
        {
            if (!tile.IsVisible || (tile.Item.InTray && !tile.ShowsSnapshot)) continue;
            var rect = tile.PreviewRect(_owner);
            // Previews under 40 pixels get no icon.
            if (rect is not { } r || r.Width < 40 || r.Height < 40) continue;
            var hwnd = tile.Item.Hwnd;
            seen.Add(hwnd);
            // One Image is reused per window handle across calls.
            if (!_images.TryGetValue(hwnd, out var image))
            {
                image = new Image { Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                _images[hwnd] = image;
                _canvas.Children.Add(image);
            }
            image.Source = BigIcons.Of(tile.Item);
            if (WindowTile.Compact)
            {
                // Компактная плитка — значок по центру своей зоны по высоте.
                var size = Math.Max(0, WindowTile.IconZoneFor(r.Height) - 12);
                image.Width = image.Height = size;
                Canvas.SetLeft(image, r.Left + 6);
                Canvas.SetTop(image, r.Top + (r.Height - size) / 2);
            }
            else
            {
                // Размер выбирает пользователь; на совсем крохотном окне ужимаем, чтобы значок не вылез за него.
                var size = Math.Min(settings.IconSize, Math.Min(r.Height * 0.6, r.Width * 0.45));
                var pad = Math.Clamp(size * 0.14, 6, 14);
                image.Width = image.Height = size;
                Canvas.SetLeft(image, r.Left + pad);
                Canvas.SetTop(image, r.Bottom - size - pad);
            }
        }

        // ToList is needed because removing from the dictionary while enumerating its keys throws.
        foreach (var gone in _images.Keys.Where(h => !seen.Contains(h)).ToList())
        {
            _canvas.Children.Remove(_images[gone]);
            _images.Remove(gone);
        }
    }

    /// <summary>Поднять слой над окном переключателя, если он оказался под ним.</summary>
    private void KeepAboveOwner(nint owner)
    {
        if (WindowTracker.IsAbove(_hwnd, owner)) return;
        AppLog.Info("Слой крупных значков оказался под окном переключателя — поднимаем.");
        var prev = Win32.GetWindow(owner, 3);     // GW_HWNDPREV
        // Inserting after the window that sits above the owner puts the overlay directly over the
        // owner. With no such window, the overlay goes to the top of the owner's band.
        var anchor = prev != nint.Zero ? prev : _owner.Topmost ? Win32.HWND_TOPMOST : Win32.HWND_TOP;
        Win32.SetWindowPos(_hwnd, anchor, 0, 0, 0, 0,
            Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);
    }
}
