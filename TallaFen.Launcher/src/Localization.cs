using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TallaFen.Launcher;

/// <summary>Язык подписей до того, как стартует программа: берём тот же язык, что выбран в ней.</summary>
internal static class Localization
{
    /// <summary>
    /// Null until Init finds a valid setting or IsRussian is first read.
    /// </summary>
    private static bool? _ru;

    /// <summary>Язык не задан — по языку системы.</summary>
    public static bool IsRussian => _ru ??= LanguageFromSystem();

    private static bool LanguageFromSystem()
    {
        string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Russian for these UI languages, English for any other.
        return code is "ru" or "uk" or "be" or "kk";
    }

    /// <summary>Язык, выбранный в программе; до её первого запуска ещё не существует.</summary>
    public static void Init(string root)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "UserData", "settings.json")));
            // Only "ru" or "en" is accepted; a non-string value throws and is caught, leaving the
            // system choice.
            if (doc.RootElement.TryGetProperty("Language", out JsonElement element)
                && element.GetString() is "ru" or "en")
            {
                _ru = element.GetString() == "ru";
            }
        }
        catch
        {
            // Нет настроек — язык по языку системы.
        }
    }

    public static string Translate(string ru, string en) => IsRussian ? ru : en;
}
