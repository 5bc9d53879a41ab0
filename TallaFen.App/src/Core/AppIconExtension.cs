using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;

namespace TallaFen.Core
{
    /// <summary>
    /// Значок приложения из многослойного ico. Здесь слой из ico берётся под итоговый размер
    /// в пикселах, ближайший не меньший, без растяжки; при смене DPI монитора — заново.
    /// </summary>
    [MarkupExtensionReturnType(typeof(ImageIcon))]
    public sealed class AppIconExtension : MarkupExtension
    {
        private static readonly Uri IcoUri = new("pack://application:,,,/Assets/app.ico");

        private static BitmapDecoder? _decoder;

        /// <summary>Кегль значка, DIP.</summary>
        public double Size { get; set; } = 16;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var icon = new ImageIcon { Width = Size, Height = Size, UseLayoutRounding = true };
            Window? window = null;
            // The source is set on Loaded because DPI is known only once the icon is in a tree.
            // Loaded can fire again, so the window is looked up once and DpiChanged is subscribed
            // only once.
            icon.Loaded += (_, _) =>
            {
                Apply();
                if (window is not null) return;
                window = Window.GetWindow(icon);
                if (window is not null) window.DpiChanged += (_, _) => Apply();
            };
            return icon;

            // For example, Size 16 at 150% scale gives 24 pixels, which picks the smallest frame
            // at least 24 wide.
            void Apply() => icon.Source = Frame(Size * VisualTreeHelper.GetDpi(icon).DpiScaleX);
        }

        /// <summary>Слой ico под размер в пикселах: ближайший не меньший, иначе самый крупный.</summary>
        public static BitmapSource Frame(double pixels)
        {
            // One decoder is shared by all icons. OnLoad caches the pixels, so the resource stream
            // is not read again.
            _decoder ??= BitmapDecoder.Create(
                Application.GetResourceStream(IcoUri).Stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            // Frames are sorted ascending, so the first match is the smallest frame that is large
            // enough.
            var frames = _decoder.Frames.OrderBy(f => f.PixelWidth).ToList();
            // Pixels are rounded first, so 16 × 1.25 = 20 looks for a frame at least 20 wide. If
            // none is that large, the largest frame is used.
            return frames.FirstOrDefault(f => f.PixelWidth >= Math.Round(pixels)) ?? frames[^1];
        }
    }
}
