/*
 * Tests Settings.Load through its real entry point: each test writes JSON to
 * AppPaths.SettingsFile, which TestRoot's module initializer places under a fresh temporary
 * folder, and then reads Settings.Current. The tests cover field mapping, a save-and-reload round
 * trip, moving the old mouse flags into MouseBindings once, and falling back to defaults when the
 * JSON cannot be parsed.
 */
using System.Text.Json;
using TallaFen.Core;
using TallaFen.Models;
using Xunit;

namespace TallaFen.Tests;

public class SettingsTests
{
    /// <summary>Writes settings.json where the program keeps it and loads it as at start.</summary>
    internal static void Load(string json)
    {
        // Overwrites the one shared settings file, so tests that call this must not run in
        // parallel.
        File.WriteAllText(AppPaths.SettingsFile, json);
        Settings.Load();
    }

    [Fact]
    public void Load_reads_settings_json()
    {
        Load("""
            {
              "Language": "ru", "Dock": "Top", "ShowFab": false, "DesktopClick": "Double",
              "MouseBindings": [ { "Button": "X1", "Ctrl": true } ],
              "Exclusions": [ { "App": "game.exe", "AppTitle": "Game" } ]
            }
            """);
        var s = Settings.Current;
        Assert.Equal(("ru", "Top", false, "Double"), (s.Language, s.Dock, s.ShowFab, s.DesktopClick));
        var binding = Assert.Single(s.MouseBindings!);
        Assert.Equal(("X1", true, false), (binding.Button, binding.Ctrl, binding.Double));
        Assert.Equal("game.exe", Assert.Single(s.Exclusions).App);

        // What SaveNow writes (the same serializer options) loads back to the same settings.
        var options = new JsonSerializerOptions { WriteIndented = true };
        s.Window = new Placement { Device = @"\\.\DISPLAY1", X = 0.1, Y = 0.2, W = 0.5, H = 0.6 };
        s.Names.Add(new NameRule { App = "code.exe", Fragment = "TallaFen", Name = "Work", Hwnd = 42, ByProject = true });
        string saved = JsonSerializer.Serialize(s, options);
        Load(saved);
        // Comparing serialized text rather than objects checks that every written property,
        // including Window and the added name rule, comes through a load unchanged.
        Assert.Equal(saved, JsonSerializer.Serialize(Settings.Current, options));
    }

    [Fact]
    public void Old_mouse_flags_become_bindings_once()
    {
        Load("""{ "MiddleClickGesture": false, "SideButtonsGesture": true }""");
        Assert.Equal(["X1", "X2"], Settings.Current.MouseBindings!.Select(b => b.Button));
        // The migration clears both old flags, so the next load finds none and does not rebuild
        // the bindings.
        Assert.Null(Settings.Current.MiddleClickGesture);
        Assert.Null(Settings.Current.SideButtonsGesture);

        // Without the old flags the middle button is bound.
        Load("{}");
        Assert.Equal("Middle", Assert.Single(Settings.Current.MouseBindings!).Button);

        // A list that exists already is kept, even an empty one.
        Load("""{ "MouseBindings": [], "MiddleClickGesture": true }""");
        Assert.Empty(Settings.Current.MouseBindings!);
        // The old flag is still cleared even though it left the existing list alone.
        Assert.Null(Settings.Current.MiddleClickGesture);
    }

    [Fact]
    public void A_broken_file_gives_the_defaults()
    {
        // Truncated JSON gives a fresh AppSettings, with the middle-button default binding added
        // as for an empty file.
        Load("""{ "Dock": "Top", """);
        var s = Settings.Current;
        var fresh = new AppSettings();
        Assert.Equal((fresh.Dock, fresh.ShowFab, fresh.Language), (s.Dock, s.ShowFab, s.Language));
        Assert.Empty(s.Names);
        Assert.Equal("Middle", Assert.Single(s.MouseBindings!).Button);
    }
}
