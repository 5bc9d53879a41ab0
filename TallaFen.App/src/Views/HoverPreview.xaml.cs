using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TallaFen.Models;
using TallaFen.Native;

namespace TallaFen.Views;

/// <summary>Увеличенный снимок окна у края экрана при наведении на плитку в панели задач.</summary>
public sealed class HoverPreview : Window
{
    private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;
    private const double Gap = 8;
    private const double Frame = 3;
    private readonly Image _snapshot = new() { Stretch = Stretch.Uniform };
    private nint _hwnd;
    private nint _thumb;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public WindowItem? Item { get; private set; }

    public HoverPreview()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        Cursor = Cursors.Hand;
        Background = new SolidColorBrush(Color.FromRgb(32, 32, 32));
        Content = new Grid { Children = { _snapshot } };

        // The handle is created here so that the styles below apply before the first Show, and so
        // that a thumbnail can be registered on this window.
        _hwnd = new WindowInteropHelper(this).EnsureHandle();
        // WS_EX_NOACTIVATE lets a click on the preview leave focus where it is, and
        // WS_EX_TOOLWINDOW keeps the preview out of Alt+Tab.
        Win32.SetWindowLongPtr(_hwnd, Win32.GWL_EXSTYLE,
            new nint(Win32.GetExStyle(_hwnd) | Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TOOLWINDOW));
        var disabled = 1;   // без анимации появления и скрытия
        DwmSetWindowAttribute(_hwnd, DWMWA_TRANSITIONS_FORCEDISABLED, ref disabled, 4);
        Win32.ExcludeFromPeek(_hwnd, true);

        // Item is null until the first ShowFor, and a click before then does nothing.
        MouseLeftButtonUp += (_, _) => { if (Item is { } item) Clicked?.Invoke(item); };
    }

    public event Action<WindowItem>? Clicked;

    /// <summary>Размер превью: не больше доли share рабочей области и не крупнее масштаба largest.</summary>
    public static (int W, int H) Fit(int sourceWidth, int sourceHeight, Win32.RECT work, double share, double largest)
    {
        // The callers pass only positive sizes. For a 1920×1040 work area, share 0.5, a 1600×900
        // source and largest 1: k = min(0.6, 0.578) = 0.578, which gives 924×520.
        var k = Math.Min(Math.Min(work.Width * share / sourceWidth, work.Height * share / sourceHeight), largest);
        return (Math.Max(1, (int)(sourceWidth * k)), Math.Max(1, (int)(sourceHeight * k)));
    }

    /// <summary>Показать окно у верхнего или нижнего края экрана этой панели задач.</summary>
    /// <param name="leftEdge">Если задан — левый край окна встанет там. Иначе — по центру плитки.</param>
    public void ShowFor(WindowItem item, BitmapSource? snapshot, int tileLeft, int tileRight,
        MonitorInfo monitor, bool top, double share, Win32.RECT? strip, int? leftEdge = null)
    {
        Release();
        Item = item;
        // The work area is read again by device, and the passed-in value is used if that device is
        // no longer listed.
        var work = Monitors.All().FirstOrDefault(m => m.Device == monitor.Device)?.Work ?? monitor.Work;
        // The strip is cut out of the work area so the preview never covers it.
        if (strip is { } stripRect)
            if (top) work.Top = Math.Max(work.Top, stripRect.Bottom);
            else work.Bottom = Math.Min(work.Bottom, stripRect.Top);

        // Без снимка, если окно не в трее и не скрыто программой, — живая миниатюра DWM.
        bool live = snapshot is null && !item.InTray && !Win32.IsHiddenByApp(item.Hwnd);
        Win32.SIZE sourceSize = default;
        if (live && Win32.DwmRegisterThumbnail(_hwnd, item.Hwnd, out _thumb) == 0)
            Win32.DwmQueryThumbnailSourceSize(_thumb, out sourceSize);

        var (w, h) = sourceSize.cx > 0 && sourceSize.cy > 0
            ? Fit(sourceSize.cx, sourceSize.cy, work, share, monitor.Scale / Monitors.FromWindow(item.Hwnd).Scale)
            : snapshot is { PixelWidth: > 0, PixelHeight: > 0 } bmp
                ? Fit(bmp.PixelWidth, bmp.PixelHeight, work, share, monitor.Scale)
                : (0, 0);
        // Fit never returns 0, so 0 here only means there is neither a thumbnail nor a usable
        // bitmap.
        if (w == 0)                       // нечего показать — не мигаем рамкой пустого окна
        {
            Hide();
            Release();
            return;
        }
        // With a live thumbnail, DWM draws over the cleared image. Otherwise the bitmap is shown.
        _snapshot.Source = _thumb == nint.Zero ? snapshot : null;
        _snapshot.Margin = new Thickness(Frame);

        // В физических пикселях монитора, чтобы один путь работал и на мониторах с разным масштабом.
        var frame = (int)(Frame * monitor.Scale);
        var gap = (int)(Gap * monitor.Scale);
        var width = w + frame * 2;
        var height = h + frame * 2;
        // The Math.Max keeps min ≤ max, because Math.Clamp throws when the preview is wider than
        // the work area. Tiles 100–300 with width 150 give a left of 125.
        var left = Math.Clamp(leftEdge ?? (tileLeft + tileRight - width) / 2,
            work.Left + gap, Math.Max(work.Left + gap, work.Right - gap - width));
        var windowTop = top ? work.Top + gap : work.Bottom - gap - height;

        if (!IsVisible)   // сразу на своё место — иначе успевает мигнуть в левом верхнем углу
        {
            Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, left, windowTop, width, height, Win32.SWP_NOACTIVATE);
            Show();
        }
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, left, windowTop, width, height, Win32.SWP_NOACTIVATE);

        // This is skipped when registration failed, and the bitmap is shown instead.
        if (_thumb != nint.Zero)
        {
            var props = new Win32.DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = 0x1D,   // RECTDESTINATION | OPACITY | VISIBLE | SOURCECLIENTAREAONLY (со значением false: берём окно целиком)
                rcDestination = new Win32.RECT(frame, frame, frame + w, frame + h),
                opacity = 255,
                fVisible = true,
                fSourceClientAreaOnly = false,
            };
            Win32.DwmUpdateThumbnailProperties(_thumb, ref props);
        }
    }

    public void HideNow()
    {
        if (IsVisible) Hide();
        // The thumbnail is released even if the window was already hidden.
        Release();
    }

    private void Release()
    {
        if (_thumb != nint.Zero) Win32.DwmUnregisterThumbnail(_thumb);
        _thumb = nint.Zero;
    }
}
