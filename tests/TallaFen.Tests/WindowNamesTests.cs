/*
 * Checks how WindowTracker turns window titles into names and matches the name, pin and wide rules
 * loaded from settings. Clean strips counters and direction marks, DefaultFragment builds a short
 * title fragment on top of it, and ProjectOf picks a project name out of editor titles. Rule
 * lookups match the app name without regard to case and compare against cleaned titles.
 */
using TallaFen.Models;
using TallaFen.Services;
using Xunit;

namespace TallaFen.Tests;

public class WindowNamesTests
{
    /// <summary>
    /// Only the app name and title vary between test windows.
    /// </summary>
    private static WindowItem Window(string app, string title) => new(1, 1, app, app, "") { Title = title };

    [Fact]
    public void Clean_drops_counters_and_direction_marks()
    {
        // Both the "(3)" and "[12]" counters and the invisible left-to-right mark go, while a bare
        // number that is part of the text stays.
        Assert.Equal("Inbox - Mail", WindowTracker.Clean("\u200EInbox (3) - Mail [12]"));
        Assert.Equal("Year 2024", WindowTracker.Clean("Year 2024"));
    }

    [Fact]
    public void DefaultFragment_cuts_at_the_first_separator_and_caps_at_40()
    {
        // The cut happens at the first separator, whether an em dash, a spaced hyphen or a bar,
        // and counters are cleaned off before cutting.
        Assert.Equal("Report", WindowTracker.DefaultFragment(Window("word.exe", "Report — Word - Office")));
        Assert.Equal("Inbox", WindowTracker.DefaultFragment(Window("mail.exe", "Inbox (7) | Mail")));
        Assert.Equal(40, WindowTracker.DefaultFragment(Window("notepad.exe", new string('x', 60))).Length);
    }

    [Fact]
    public void ProjectOf_reads_editor_titles_only()
    {
        // A leading modified-dot mark doesn't disturb the project read, and an editor window's
        // default fragment is its project rather than its file name.
        Assert.Equal("TallaFen", WindowTracker.ProjectOf(Window("Code.exe", "● main.cs - TallaFen - Visual Studio Code")));
        Assert.Equal("TallaFen", WindowTracker.DefaultFragment(Window("code.exe", "main.cs - TallaFen - Visual Studio Code")));
        Assert.Null(WindowTracker.ProjectOf(Window("code.exe", "Welcome")));
        Assert.Null(WindowTracker.ProjectOf(Window("notepad.exe", "a.txt - Project - Notepad")));
    }

    [Fact]
    public void Rules_from_settings_fit_by_app_and_cleaned_title()
    {
        SettingsTests.Load("""
            {
              "Names": [ { "App": "mail.exe", "Fragment": "Inbox", "Name": "Post" } ],
              "Pins": [ { "App": "code.exe", "Fragment": "TallaFen" } ],
              "Wides": [ { "App": "chrome.exe", "Fragment": "Board (2)" } ]
            }
            """);
        // The upper-case process name still fits the lower-case rule, and "(3)" is cleaned away
        // before the fragment is compared.
        var mail = Window("MAIL.EXE", "Inbox (3) - Mail");
        Assert.Equal("Post", WindowTracker.RuleFor(mail)?.Name);
        Assert.Null(WindowTracker.RuleFor(Window("other.exe", "Inbox - Mail")));

        Assert.NotNull(WindowTracker.PinFor(Window("code.exe", "main.cs - TallaFen - Visual Studio Code")));
        Assert.Null(WindowTracker.PinFor(Window("code.exe", "main.cs - Other - Visual Studio Code")));
        // The wide rule's own "(2)" is ignored too, so "Board (2)" fits a title that just starts
        // "Board".
        Assert.NotNull(WindowTracker.WideFor(Window("chrome.exe", "Board - Chrome")));

        // A rule bound to the window that is no longer in settings is looked up again.
        mail.NameRule = new NameRule { App = "mail.exe", Fragment = "Inbox", Name = "Old" };
        // The stale "Old" rule gives way to the one now in settings.
        Assert.Equal("Post", WindowTracker.RuleFor(mail)?.Name);
    }
}
