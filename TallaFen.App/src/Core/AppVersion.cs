/*
 * Reads the product version and build stamp once, in the static constructor, from manifest.json in
 * the Data folder given by AppPaths. A missing file, unreadable JSON or a non-string field leaves
 * the defaults "0.0.0" and an empty stamp, and reading these properties never throws.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TallaFen.Core
{
    /// <summary>
    /// Версия берётся из Data\manifest.json, программа его только читает.
    /// Без файла (запуск из папки сборки) версия — нули.
    /// </summary>
    public static class AppVersion
    {
        public const string ProductName = "TallaFen";

        static AppVersion()
        {
            // Defaults are assigned before the try, so an early return or a caught exception still
            // leaves both properties set.
            Version = "0.0.0";
            BuiltAt = string.Empty;
            try
            {
                if (!File.Exists(AppPaths.ManifestFile)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.ManifestFile));
                var root = doc.RootElement;
                if (root.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.String)
                {
                    var s = version.GetString();
                    // A blank version keeps "0.0.0"; otherwise surrounding spaces are trimmed.
                    if (!string.IsNullOrWhiteSpace(s)) Version = s!.Trim();
                }
                if (root.TryGetProperty("built", out var built) && built.ValueKind == JsonValueKind.String)
                    BuiltAt = built.GetString()?.Trim() ?? string.Empty;
            }
            catch { /* версия не обязана читаться */ }
        }

        public static string Version { get; }
        public static string BuiltAt { get; }
        /// <summary>«2.0.0 · 25.06.2025 12:00», если дата есть.</summary>
        public static string Details => string.IsNullOrWhiteSpace(BuiltAt) ? Version : $"{Version} · {BuiltAt}";
    }
}
