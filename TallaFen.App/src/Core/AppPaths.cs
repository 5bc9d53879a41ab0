using System;
using System.IO;

namespace TallaFen.Core
{
    /// <summary>
    /// Раскладка поставки: TallaFen.exe (ярлык), Data\ — всё для запуска,
    /// UserData\ — настройки и журнал, Update\ — обновления.
    /// Запуск прямо из папки сборки тоже поддерживается — тогда всё лежит рядом с программой.
    /// </summary>
    public static class AppPaths
    {
        public const string LauncherName = "TallaFen.exe";
        public const string AppExeName = "TallaFen.App.exe";

        static AppPaths()
        {
            // BaseDirectory ends with a separator. Trimming it lets DirectoryInfo.Name and
            // GetParent see the folder itself.
            DataDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var parent = Directory.GetParent(DataDir)?.FullName;
            // Only a base folder named "Data" (any case) counts as the published layout. Otherwise
            // RootDir equals DataDir and UserData sits beside the exe.
            IsPublishedLayout = string.Equals(new DirectoryInfo(DataDir).Name, "Data", StringComparison.OrdinalIgnoreCase);
            RootDir = IsPublishedLayout && parent is not null ? parent : DataDir;
            UserDataDir = Path.Combine(RootDir, "UserData");
            LogsDir = Path.Combine(UserDataDir, "logs");
            // Both folders exist before any member is used. If creation throws, every later use of
            // AppPaths fails with TypeInitializationException.
            Directory.CreateDirectory(UserDataDir);
            Directory.CreateDirectory(LogsDir);
        }

        public static bool IsPublishedLayout { get; }
        /// <summary>Корень установки: рядом лежат TallaFen.exe, UserData\, Update\.</summary>
        public static string RootDir { get; }
        /// <summary>Папка запуска Data\: код, иконки, manifest.json.</summary>
        public static string DataDir { get; }
        public static string UserDataDir { get; }
        public static string LogsDir { get; }

        public static string LauncherFile => Path.Combine(RootDir, LauncherName);
        /// <summary>
        /// The update paths are only computed here, and those folders are never created by this
        /// class.
        /// </summary>
        public static string UpdateDir => Path.Combine(RootDir, "Update");
        public static string StagedDir => Path.Combine(UpdateDir, "staged");
        public static string StagedMarkerFile => Path.Combine(StagedDir, "update.json");
        public static string SettingsFile => Path.Combine(UserDataDir, "settings.json");
        public static string ParkedFile => Path.Combine(UserDataDir, "parked.json");
        public static string ManifestFile => Path.Combine(DataDir, "manifest.json");
        public static string IconFile(string name) => Path.Combine(DataDir, name);

        /// <summary>
        /// There is one log file per day, named from the passed time rather than the clock.
        /// </summary>
        public static string LogFileForToday(DateTime now) => Path.Combine(LogsDir, $"{now:yyyy-MM-dd}.log");
    }
}
