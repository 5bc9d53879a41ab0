using System.Text.Json;
using TallaFen.Launcher;
using TallaFen.Models;
using Xunit;

namespace TallaFen.Tests;

public class LauncherTests
{
    [Fact]
    public void The_launcher_speaks_the_language_the_program_saved()
    {
        var root = Path.Combine(TestRoot.Root, "launcher");
        Directory.CreateDirectory(Path.Combine(root, "UserData"));
        string file = Path.Combine(root, "UserData", "settings.json");

        File.WriteAllText(file, JsonSerializer.Serialize(new AppSettings { Language = "ru" }));
        Localization.Init(root);
        Assert.Equal("да", Localization.Translate("да", "yes"));

        File.WriteAllText(file, JsonSerializer.Serialize(new AppSettings { Language = "en" }));
        Localization.Init(root);
        Assert.Equal("yes", Localization.Translate("да", "yes"));
    }
}
