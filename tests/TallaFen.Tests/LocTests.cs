/*
 * Tests the shared Loc.I localizer and its static Resolve and T helpers: choosing a language from
 * a setting or the UI culture, looking up keys, and raising events from Apply. Every test changes
 * the same singleton, and some change the thread's UI culture, so each puts them back in finally,
 * and the assembly attribute turns off parallel runs.
 */
using System.ComponentModel;
using System.Globalization;
using TallaFen.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TallaFen.Tests;

public class LocTests
{
    [Fact]
    public void Resolve_takes_ru_and_en_as_set_and_auto_from_the_windows_language()
    {
        // Saved so the finally block can restore the culture that later tests expect.
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            Assert.Equal("ru", Loc.Resolve("ru"));
            Assert.Equal("en", Loc.Resolve("en"));
            CultureInfo.CurrentUICulture = new CultureInfo("uk-UA");
            Assert.Equal("ru", Loc.Resolve("auto"));
            Assert.Equal("ru", Loc.Resolve(null));
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            // An explicit code that is not supported falls back to English rather than following
            // the German UI culture.
            Assert.Equal("en", Loc.Resolve("de"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void A_missing_key_shows_itself()
    {
        Loc.I.Init("en");
        Assert.Equal("Exit", Loc.T("TrayExit"));
        Assert.Equal("NoSuchKey", Loc.T("NoSuchKey"));
    }

    [Fact]
    public void Apply_raises_its_events_only_when_the_language_changes()
    {
        Loc.I.Init("en");
        var changes = new List<string>();
        PropertyChangedEventHandler property = (_, e) => changes.Add(e.PropertyName!);
        Action language = () => changes.Add("language " + Loc.I.Lang);
        Loc.I.PropertyChanged += property;
        Loc.I.LanguageChanged += language;
        try
        {
            Loc.I.Apply("en");
            Assert.Empty(changes);

            Loc.I.Apply("ru");
            // Both events fire in this order, and the LanguageChanged handler already reads the
            // new Lang.
            Assert.Equal(["Item[]", "language ru"], changes);
            Assert.Equal("Выход", Loc.T("TrayExit"));

            Loc.I.Apply("ru");
            Assert.Equal(2, changes.Count);
        }
        finally
        {
            Loc.I.PropertyChanged -= property;
            Loc.I.LanguageChanged -= language;
            Loc.I.Init("en");
        }
    }
}
