using System.Runtime.CompilerServices;

namespace TallaFen.Tests;

/// <summary>
/// Puts the program's folders (UserData, Update, the launcher's place) into a fresh temporary
/// installation: AppPaths takes them from AppContext.BaseDirectory, here a folder named Data.
/// </summary>
internal static class TestRoot
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "tallafen-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "Data"));
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(Root, "Data") + Path.DirectorySeparatorChar);
    }
}
