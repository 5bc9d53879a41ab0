using System;
using System.Runtime.InteropServices;
using TallaFen.Native;

namespace TallaFen.Services
{
    /// <summary>
    /// Оболочечная панель приложений (AppBar): Windows резервирует полосу у края экрана,
    /// и окна не заезжают под панель.
    /// </summary>
    public static class AppBar
    {
        public const uint ABM_ACTIVATE = 0x0006;
        /// <summary>Панель сместилась.</summary>
        public const uint ABM_WINDOWPOSCHANGED = 0x0009;
        /// <summary>Состав AppBar-окон на краю изменился.</summary>
        public const int ABN_POSCHANGED = 0x01;
        /// <summary>Появилось или ушло окно на весь экран поверх края.</summary>
        public const int ABN_FULLSCREENAPP = 0x02;

        private const uint ABM_NEW = 0x0000;
        private const uint ABM_REMOVE = 0x0001;
        private const uint ABM_QUERYPOS = 0x0002;
        private const uint ABM_SETPOS = 0x0003;
        private const uint ABE_TOP = 0x0001;
        private const uint ABE_BOTTOM = 0x0003;

        /// <summary>
        /// Field order and sizes must match the native APPBARDATA, because the shell reads the
        /// struct passed by reference exactly as laid out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public uint cbSize;
            public nint hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public Win32.RECT rc;
            public nint lParam;
        }

        [DllImport("shell32.dll")]
        private static extern nint SHAppBarMessage(uint message, ref APPBARDATA data);

        /// <summary>Панель сейчас зарегистрирована — полоса экрана за ней.</summary>
        public static bool Registered { get; private set; }

        /// <summary>Регистрация повторяется при каждом вызове, пока не выйдет: если ABM_NEW не сработал,
        /// место не резервируется.</summary>
        public static void Register(nint hwnd, int callbackMessage)
        {
            // Once registered, this call does nothing. After a failed ABM_NEW the flag stays
            // false, so the next call tries again.
            if (Registered) return;
            var data = Data(hwnd);
            data.uCallbackMessage = (uint)callbackMessage;
            Registered = SHAppBarMessage(ABM_NEW, ref data) != nint.Zero;
            if (!Registered) AppLog.Warn("Windows не зарегистрировала панель приложения: место на экране не зарезервировано.");
        }

        public static void Remove(nint hwnd)
        {
            // ABM_REMOVE is sent only for a panel this class registered. The flag is cleared
            // whatever the shell answers.
            if (!Registered) return;
            var data = Data(hwnd);
            SHAppBarMessage(ABM_REMOVE, ref data);
            Registered = false;
        }

        /// <summary>Запросить и закрепить полосу и вернуть отведённый прямоугольник.
        /// Высота задаётся явно, начиная от выбранного края.</summary>
        public static Win32.RECT Place(nint hwnd, MonitorInfo monitor, bool top, int height)
        {
            var data = Query(hwnd, monitor, top, height);
            // ABM_SETPOS may adjust the rectangle once more, so the caller gets what the shell
            // finally granted rather than the request.
            SHAppBarMessage(ABM_SETPOS, ref data);
            return data.rc;
        }

        /// <summary>Где теперь место, без закрепления.</summary>
        public static Win32.RECT Where(nint hwnd, MonitorInfo monitor, bool top, int height)
            => Query(hwnd, monitor, top, height).rc;

        private static APPBARDATA Query(nint hwnd, MonitorInfo monitor, bool top, int height)
        {
            var data = Data(hwnd);
            data.uEdge = top ? ABE_TOP : ABE_BOTTOM;
            // The proposal starts as the whole monitor. ABM_QUERYPOS narrows it to the part not
            // taken by other panels on that edge.
            data.rc = monitor.Bounds;
            SHAppBarMessage(ABM_QUERYPOS, ref data);
            // Only the edge the shell settled on is kept, and the other side is set from the
            // height. Example: a top edge at 0 with height 48 gives Bottom 48; a bottom edge at
            // 1080 gives Top 1032.
            if (top) data.rc.Bottom = data.rc.Top + height;
            else data.rc.Top = data.rc.Bottom - height;
            return data;
        }

        /// <summary>Передать Windows сообщение о панели (например, ABM_ACTIVATE или ABM_WINDOWPOSCHANGED).</summary>
        public static void Notify(nint hwnd, uint message)
        {
            var data = Data(hwnd);
            SHAppBarMessage(message, ref data);
        }

        /// <summary>
        /// cbSize must be the marshalled size of the struct, because the shell reads it to know
        /// which layout it was given.
        /// </summary>
        private static APPBARDATA Data(nint hwnd) => new()
        {
            cbSize = (uint)Marshal.SizeOf<APPBARDATA>(),
            hWnd = hwnd
        };
    }
}
