/*
 * Restores the custom folder icons for the app's root, Data and UserData folders. Restore first
 * writes each embedded icon asset to disk when it is missing or its size differs. Next it writes a
 * desktop.ini in each folder, hides it and marks the folder read-only. It asks the shell to
 * refresh only when some folder setting actually changed. Any exception stops the remaining steps
 * and is logged as a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Resources;
using TallaFen.Core;

namespace TallaFen.Services;

public static class FolderIcons
{
    public const string AppIconName = "app.ico";
    public const string DataIconName = "data.ico";
    public const string UserDataIconName = "user_data.ico";

    private const int SHCNE_UPDATEDIR = 0x00001000;
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0000;
    private const uint SHCNF_PATHW = 0x0005;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public static void Restore()
    {
        try
        {
            var changedFiles = new List<string>();
            foreach (var name in new[] { AppIconName, DataIconName, UserDataIconName })
            {
                if (EnsureIconFile(name)) changedFiles.Add(name);
            }

            var changedFolders = new List<string>();
            // Icon paths in desktop.ini are relative to the folder that holds it, so the root and
            // UserData entries reach into Data.
            if (ApplyFolderIcon(AppPaths.RootDir, "Data\\app.ico")) changedFolders.Add(Path.GetFileName(AppPaths.RootDir));
            if (ApplyFolderIcon(AppPaths.DataDir, DataIconName)) changedFolders.Add("Data");
            if (ApplyFolderIcon(AppPaths.UserDataDir, "..\\Data\\user_data.ico")) changedFolders.Add("UserData");

            if (changedFiles.Count > 0)
                AppLog.Info("Восстановлены файлы иконок: " + string.Join(", ", changedFiles) + ".");
            if (changedFolders.Count > 0)
            {
                AppLog.Info("Восстановлены иконки папок: " + string.Join(", ", changedFolders) + ".");
                RefreshShell();
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Не удалось восстановить иконки папок: " + ex.Message);
        }
    }

    private static bool EnsureIconFile(string name)
    {
        var dst = AppPaths.IconFile(name);
        // A missing resource yields false, and nothing is written.
        var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/" + name, UriKind.Absolute));
        if (stream?.Stream is null) return false;
        using var resource = stream.Stream;
        using var ms = new MemoryStream();
        resource.CopyTo(ms);
        var bytes = ms.ToArray();
        // Only the length is compared, so an icon file of equal size is left as it is.
        if (File.Exists(dst) && new FileInfo(dst).Length == bytes.Length) return false;
        // Clearing read-only or hidden attributes lets WriteAllBytes overwrite the file.
        if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
        File.WriteAllBytes(dst, bytes);
        return true;
    }

    private static bool ApplyFolderIcon(string folder, string iconRelativePath)
    {
        if (!Directory.Exists(folder)) return false;
        var ini = Path.Combine(folder, "desktop.ini");
        var content =
            "[.ShellClassInfo]\r\n" +
            "ConfirmFileOp=0\r\n" +
            "IconResource=" + iconRelativePath + ",0\r\n" +
            "IconFile=" + iconRelativePath + "\r\n" +
            "IconIndex=0\r\n";

        // Because the comparison is ordinal and exact, any edit, or an unreadable file, causes a
        // rewrite.
        bool iniChanged = !File.Exists(ini) || !string.Equals(SafeRead(ini), content, StringComparison.Ordinal);
        if (iniChanged)
        {
            if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
            // The file is written as UTF-8 without a byte order mark.
            File.WriteAllText(ini, content, new UTF8Encoding(false));
        }

        var hiddenSystem = FileAttributes.Hidden | FileAttributes.System;
        // The file is reported as changed unless both Hidden and System are already set.
        bool iniFlagsChanged = (File.GetAttributes(ini) & hiddenSystem) != hiddenSystem;
        if (iniFlagsChanged) File.SetAttributes(ini, hiddenSystem | FileAttributes.Archive);

        var folderInfo = new DirectoryInfo(folder);
        // Explorer reads desktop.ini only in a folder marked read-only or system.
        bool folderFlagChanged = !folderInfo.Attributes.HasFlag(FileAttributes.ReadOnly);
        if (folderFlagChanged) folderInfo.Attributes |= FileAttributes.ReadOnly;
        return iniChanged || iniFlagsChanged || folderFlagChanged;
    }

    private static string SafeRead(string path)
    {
        try { return File.ReadAllText(path); }
        catch { return string.Empty; }
    }

    private static void RefreshShell()
    {
        foreach (var path in new[] { AppPaths.RootDir, AppPaths.DataDir, AppPaths.UserDataDir })
        {
            // SHCNF_PATHW takes a pointer to a null-terminated UTF-16 path, which is freed even if
            // the call throws.
            nint item = Marshal.StringToHGlobalUni(path);
            try { SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW, item, IntPtr.Zero); }
            finally { Marshal.FreeHGlobal(item); }
        }
        // A global association-change notice is sent as well, which prompts the shell to refresh
        // its icons.
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
    }
}
