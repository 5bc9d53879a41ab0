using System;
using System.IO;
using System.Text;

namespace TallaFen.Services
{
    public enum LogLevel { Info, Success, Warning, Error, Trace }

    /// <summary>Журнал событий: текстовый файл по дням. Нужен, когда TallaFen живёт в трее,
    /// а при ошибке диалог никто не увидит.</summary>
    public static class AppLog
    {
        public static void Info(string text) => Write(LogLevel.Info, text);
        public static void Success(string text) => Write(LogLevel.Success, text);
        public static void Warn(string text) => Write(LogLevel.Warning, text);
        public static void Error(string text) => Write(LogLevel.Error, text);

        /// <summary>
        /// Serialises appends from the UI thread, the watchdog thread and the exception handlers,
        /// so lines do not interleave.
        /// </summary>
        private static readonly System.Threading.Lock FileSync = new();

        public static void Write(LogLevel level, string text)
        {
            // One timestamp picks both the file and the line prefix, so an entry near midnight
            // lands in the file of its own date.
            var now = DateTime.Now;
            try
            {
                lock (FileSync)
                    File.AppendAllText(Core.AppPaths.LogFileForToday(now),
                        $"{now:yyyy-MM-dd HH:mm:ss} [{level}] {text}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>Файлы журнала старше keepDays дней удаляются — каталог не разрастается годами.</summary>
        public static void Prune(int keepDays = 14)
        {
            try
            {
                // Age is judged by last write time, not by the date in the file name.
                foreach (var file in Directory.GetFiles(Core.AppPaths.LogsDir, "*.log"))
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-keepDays)) File.Delete(file);
            }
            catch { }
        }
    }
}
