using System;
using TallaFen.Core;
using Microsoft.Win32;

namespace TallaFen.Services
{
    /// <summary>Автозапуск входом в Windows через HKCU\...\Run — без прав администратора.
    ///
    /// Значение указывает на лаунчер программы (AppPaths.LauncherFile).
    /// Работает только из установленной программы: в папке разработки автозапуск прописывать незачем.</summary>
    public static class Autostart
    {
        public const string Flag = "--autostart";

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "TallaFen";

        public static void Apply(bool enabled)
        {
            if (!AppPaths.IsPublishedLayout) return;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey, true)!;
                // The path is quoted so a folder name with spaces stays one argument.
                var command = $"\"{AppPaths.LauncherFile}\" {Flag}";
                if (enabled)
                {
                    // The value is written only when it differs, ignoring case. A moved install
                    // gets its new path, and an unchanged one is not rewritten.
                    if (!string.Equals(key.GetValue(ValueName) as string, command, StringComparison.OrdinalIgnoreCase))
                        key.SetValue(ValueName, command);
                }
                else if (key.GetValue(ValueName) is not null)
                    key.DeleteValue(ValueName, false);
            }
            catch (Exception ex) { AppLog.Warn("Автозапуск не настроился: " + ex.Message); }
        }
    }
}
