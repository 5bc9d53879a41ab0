using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace TallaFen.Launcher;

/// <summary>
/// Журнал лаунчера в папку UserData\logs, по файлу на день.
/// </summary>
internal static class Log
{
    private static string? _dir;

    /// <summary>
    /// Mirrors the native PROCESS_BASIC_INFORMATION; nint fields keep the size right on both 32-
    /// and 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_BASIC_INFORMATION
    {
        public nint Reserved1;
        public nint PebBaseAddress;
        public nint Reserved2a;
        public nint Reserved2b;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        nint process, int infoClass, ref PROCESS_BASIC_INFORMATION info, int size, out int returned);

    /// <summary>Родитель этого лаунчера: имя процесса и PID.</summary>
    public static string Parent()
    {
        try
        {
            var info = new PROCESS_BASIC_INFORMATION();
            // 0 — ProcessBasicInformation.
            if (NtQueryInformationProcess(
                    Process.GetCurrentProcess().Handle, 0, ref info,
                    Marshal.SizeOf(info), out _) == 0)
            {
                // This field holds the parent PID. A nonzero status from the query skips this and
                // falls through to the fallback text.
                int pid = (int)info.InheritedFromUniqueProcessId;
                using Process parent = Process.GetProcessById(pid);
                return $"{parent.ProcessName} (PID {pid})";
            }
        }
        catch { }
        return "неизвестно";
    }

    /// <summary>Задаётся, когда известна папка программы — до этого лаунчер ничего не пишет.</summary>
    public static void Init(string root) => _dir = Path.Combine(root, "UserData", "logs");

    public static void Write(string text)
    {
        // Before Init nothing is written, not even the start line.
        if (_dir == null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(_dir);
            // Local time; one file per local day, named in yyyy-MM-dd.log form.
            DateTime now = DateTime.Now;
            File.AppendAllText(
                Path.Combine(_dir, now.ToString("yyyy-MM-dd") + ".log"),
                $"{now:yyyy-MM-dd HH:mm:ss} [Launcher] {text}{Environment.NewLine}");
        }
        catch
        {
            // Журнал нужен для разбора, но не для обновления: запись не удалась — ставим дальше.
        }
    }
}
