/*
 * Looks up large shell icons for windows by their executable path. Of checks a case-insensitive
 * cache and calls Load on a miss. Load asks the shell for the file's index in the system image
 * list, takes that icon from the SHIL_JUMBO list through IImageList, copies it into a frozen
 * bitmap and destroys the handle. CropToContent then trims the transparent margin into a centred
 * square. When anything fails, the window's own Icon is shown instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TallaFen.Models;
using TallaFen.Native;

namespace TallaFen.Services
{
    /// <summary>Крупные значки окон, по исполняемому файлу, для плиток на весь пресет.
    /// SHGetFileInfo даёт индекс значка в системном наборе, а сам значок берётся из набора SHIL_JUMBO.
    /// Значки кэшируются по пути к файлу.</summary>
    public static class BigIcons
    {
        private const uint SHGFI_SYSICONINDEX = 0x000004000;
        private const int SHIL_JUMBO = 0x4;
        private const int ILD_TRANSPARENT = 0x1;

        /// <summary>
        /// Null results are stored too, so a path whose icon failed is not loaded again. Keys
        /// ignore case, the way Windows paths do.
        /// </summary>
        private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

        public static ImageSource? Of(WindowItem item)
        {
            // With no executable path the window's own icon is returned and the cache is not
            // touched.
            if (string.IsNullOrEmpty(item.ExePath)) return item.Icon;
            if (!Cache.TryGetValue(item.ExePath, out var icon))
                Cache[item.ExePath] = icon = Load(item.ExePath);
            // A cached null, meaning the load failed, also falls back to the window's own icon.
            return icon ?? item.Icon;
        }

        private static ImageSource? Load(string path)
        {
            try
            {
                var info = new SHFILEINFO();
                // With SHGFI_SYSICONINDEX the call fills only iIcon, the index in the system image
                // list. A zero return means no index was found.
                if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_SYSICONINDEX) == nint.Zero)
                    return null;
                // This IID has to equal the Guid on the IImageList declaration below, or the
                // interface query fails.
                var iid = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");     // IID_IImageList
                if (SHGetImageList(SHIL_JUMBO, ref iid, out var list) != 0 || list is null) return null;

                nint hIcon = nint.Zero;
                // GetIcon hands back a new HICON that belongs to the caller. The finally block
                // destroys it once the pixels are copied.
                if (list.GetIcon(info.iIcon, ILD_TRANSPARENT, ref hIcon) != 0 || hIcon == nint.Zero) return null;
                try
                {
                    var source = CropToContent(Imaging.CreateBitmapSourceFromHIcon(
                        hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));
                    // Freezing makes the bitmap read-only. That lets the one cached instance be
                    // shared between every tile that shows it.
                    source.Freeze();
                    return source;
                }
                finally { Win32.DestroyIcon(hIcon); }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Крупный значок не получен: " + path + " — " + ex.Message);
                return null;
            }
        }

        /// <summary>Выкусывает из значка прозрачные поля вокруг рисунка и вписывает содержимое в квадрат.</summary>
        private static BitmapSource CropToContent(BitmapSource source)
        {
            // After conversion to Bgra32 each pixel is 4 bytes with alpha at offset 3, which is
            // the byte the scan below reads.
            var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int width = bgra.PixelWidth, height = bgra.PixelHeight;
            int stride = width * 4;
            var pixels = new byte[stride * height];
            bgra.CopyPixels(pixels, stride, 0);

            // The bounds start inverted, so the first pixel with alpha above 8 sets all four of
            // them. Nearly transparent pixels do not count as content.
            int left = width, top = height, right = -1, bottom = -1;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (pixels[y * stride + x * 4 + 3] > 8)
                    {
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
            // If no pixel counts as content, the icon is returned uncropped.
            if (right < 0) return bgra;

            // Example: a 256×256 icon with content at x 64..191 (128 wide) and y 96..159 (64 tall)
            // gives side 128, left 64 and top 96−(128−64)/2 = 64. The crop is therefore
            // 64,64,128,128.
            int side = Math.Max(right - left + 1, bottom - top + 1);
            left = Math.Clamp(left - (side - (right - left + 1)) / 2, 0, Math.Max(0, width - side));
            top = Math.Clamp(top - (side - (bottom - top + 1)) / 2, 0, Math.Max(0, height - side));
            // Clamping can push the square against an edge, so side is cut to whatever still fits
            // inside the bitmap.
            side = Math.Min(side, Math.Min(width - left, height - top));
            return side < width ? new CroppedBitmap(bgra, new System.Windows.Int32Rect(left, top, side, side)) : bgra;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

        [DllImport("shell32.dll")]
        private static extern int SHGetImageList(int list, ref Guid iid, out IImageList result);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public nint hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        /// <summary>
        /// The methods must follow the native vtable order. Only GetIcon is called, but the entries
        /// before it have to be declared so that it lands in the right slot.
        /// </summary>
        [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IImageList
        {
            [PreserveSig] int Add(nint image, nint mask, ref int index);
            [PreserveSig] int ReplaceIcon(int i, nint icon, ref int index);
            [PreserveSig] int SetOverlayImage(int image, int overlay);
            [PreserveSig] int Replace(int i, nint image, nint mask);
            [PreserveSig] int AddMasked(nint image, int mask, ref int index);
            [PreserveSig] int Draw(nint parameters);
            [PreserveSig] int Remove(int i);
            [PreserveSig] int GetIcon(int i, int flags, ref nint icon);
        }
    }
}
