/*
 * Holds the single AppSettings instance, which Load fills from settings.json and which is written
 * back through a debounced DispatcherTimer. Callers change Current and then call Touch. Touch
 * raises Changed at once and restarts a 600 ms countdown, so a burst of edits ends in one write
 * after the last of them. Read and write failures are logged, not thrown.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using TallaFen.Core;
using TallaFen.Services;

namespace TallaFen.Models
{
    /// <summary>
    /// Настройки: чтение из settings.json, миграция старых флагов и отложенная запись на диск.
    /// </summary>
    public static class Settings
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        public static AppSettings Current { get; private set; } = new();

        public static event Action? Changed;

        /// <summary>Запуск вместе с Windows: флаг в настройках и сразу в реестре, как в меню трея.</summary>
        public static bool Autostart
        {
            get => Current.Autostart;
            set
            {
                Current.Autostart = value;
                // The setter does not call Touch, so the flag reaches settings.json only on a
                // later Touch or SaveNow.
                Services.Autostart.Apply(value);
            }
        }

        public static void Load()
        {
            try
            {
                if (File.Exists(AppPaths.SettingsFile))
                    Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Options) ?? new();
            }
            catch (Exception e) { AppLog.Warn("settings.json не читается, взяты настройки по умолчанию: " + e.Message); Current = new(); }
            // Migration also runs when the file is absent or unreadable. A fresh Current has both
            // old flags null, so it gets one "Middle" binding: middle-click defaults to on and the
            // side buttons to off.
            MigrateMouse(Current);
        }

        /// <summary>
        /// Старую пару жестов превращает в список привязок — один раз, пока список не создан.
        /// Старые флаги после этого всегда сбрасываются.
        /// </summary>
        private static void MigrateMouse(AppSettings settings)
        {
            if (settings.MouseBindings == null)
            {
                settings.MouseBindings = new();
                if (settings.MiddleClickGesture ?? true)
                    settings.MouseBindings.Add(new MouseBinding { Button = "Middle" });
                if (settings.SideButtonsGesture ?? false)
                {
                    settings.MouseBindings.Add(new MouseBinding { Button = "X1" });
                    settings.MouseBindings.Add(new MouseBinding { Button = "X2" });
                }
            }
            settings.MiddleClickGesture = null;
            settings.SideButtonsGesture = null;
        }

        /// <summary>Изменение настроек: сразу сообщить окнам, записать на диск — с отсрочкой.</summary>
        public static void Touch()
        {
            Changed?.Invoke();
            // The timer is created lazily and ticks on the dispatcher of the thread that first
            // calls Touch.
            _saveTimer ??= CreateTimer();
            // Stop followed by Start restarts the countdown. Each change therefore pushes the save
            // back another 600 ms.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        public static void SaveNow()
        {
            _saveTimer?.Stop();
            try
            {
                var tmp = AppPaths.SettingsFile + ".tmp";
                // Writing to .tmp first and then moving it over the real file means a failed write
                // leaves the previous settings.json intact.
                File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Options));
                File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
            }
            catch (Exception e) { AppLog.Warn("Не удалось записать settings.json: " + e.Message); }
        }

        private static DispatcherTimer? _saveTimer;

        private static DispatcherTimer CreateTimer()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            timer.Tick += (_, _) => SaveNow();
            return timer;
        }
    }
}
