/*
 * Starts the app from the Data folder next to the launcher. When Update\staged holds a prepared
 * update, it first installs that update in an InstallWindow. ApplyUpdate runs on the window's
 * worker thread: it waits for the old app to exit and release its files, checks the package,
 * renames Data to Data.old, may rename the launcher to .old, moves the new Data in, copies the new
 * launcher, and then deletes the old files and Update. The renamed launcher path returns to Main
 * through an out parameter so that it can be deleted after exit.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Wpf.Ui.Markup;
using WpfApp = System.Windows.Application;

namespace TallaFen.Launcher;

/// <summary>
/// Лаунчер в корне установки. Меняет имя Data на Data.old, кладёт на место папку из
/// подготовленного обновления и запускает Data\TallaFen.App.exe как обычную программу.
/// </summary>
internal static class Program
{
    private const string Product = "TallaFen";
    private const string LauncherName = "TallaFen.exe";
    private const string AppExeName = "TallaFen.App.exe";

    [STAThread]
    private static int Main(string[] args)
    {
        // Одиночный файл: лаунчер рядом с Update и Data, не внутри них.
        string root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string dataDir = Path.Combine(root, "Data");
        Log.Init(root);
        // Log.Init comes first so that even this start-up line is written. Parent names the
        // process that started the launcher.
        Log.Write("Лаунчер запущен, ключи: " + (args.Length == 0 ? "нет" : string.Join(' ', args))
            + "; запустил: " + Log.Parent());

        // Копии .old от прошлой установки больше не нужны.
        CleanLeftovers(root);

        (int pid, List<string> rest) = SplitArgs(args);
        // update.json in Update\staged marks a prepared update; without it the launcher only
        // starts the app.
        string staged = Path.Combine(root, "Update", "staged");
        string? oldLauncher = null;

        if (File.Exists(Path.Combine(staged, "update.json")))
        {
            Log.Write("Найдено подготовленное обновление — устанавливаем.");
            // OnMainWindowClose makes app.Run return as soon as the install window closes, whether
            // it closed by itself on success or through the button after a failure.
            var app = new WpfApp { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
            app.Resources.MergedDictionaries.Add(new ThemesDictionary { Theme = Wpf.Ui.Appearance.ApplicationTheme.Dark });
            app.Resources.MergedDictionaries.Add(new ControlsDictionary());
            ApplyTheme(root);
            Localization.Init(root);
            // The lambda assigns the captured oldLauncher local on the worker thread; Main reads
            // it only after app.Run has returned.
            var form = new InstallWindow(f => ApplyUpdate(f, root, staged, pid, out oldLauncher));
            app.Run(form);
            // Установилось или нет, дальше стартует то, что стоит в Data (при неудаче — прежнее).
        }

        Localization.Init(root);
        string appPath = Path.Combine(dataDir, AppExeName);
        if (!File.Exists(appPath))
        {
            Message(Localization.Translate(
                "Не найден файл программы:\n" + appPath + "\n\n"
                + "Проверьте, что рядом с этим лаунчером есть папка Data с содержимым программы.",
                "Program file not found:\n" + appPath + "\n\n"
                + "Make sure the Data folder sits next to this launcher."));
            // Exit codes are 2 when Data has no app exe, 1 when starting it throws, and 0
            // otherwise.
            return 2;
        }

        try
        {
            // Runs the app from inside Data with the arguments left after SplitArgs has removed
            // --apply-update and its PID.
            var psi = new ProcessStartInfo(appPath) { WorkingDirectory = dataDir, UseShellExecute = false };
            foreach (string arg in rest)
            {
                psi.ArgumentList.Add(arg);
            }
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Message(Localization.Translate("Не удалось запустить программу:\n", "Could not start the program:\n") + ex.Message);
            return 1;
        }

        if (oldLauncher != null)
        {
            // Set only when the launcher itself was replaced. The renamed file is the image of
            // this running process, so it cannot be deleted until this process exits, and cmd
            // removes it afterwards.
            DeleteAfterExit(oldLauncher);
        }
        return 0;
    }

    /// <summary>Тема из настроек программы, чтобы окно лаунчера выглядело как TallaFen.</summary>
    private static void ApplyTheme(string root)
    {
        // Any theme name other than Light or System, or any failure to read settings, gives the
        // dark theme.
        string theme = "Dark";
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "UserData", "settings.json")));
            if (doc.RootElement.TryGetProperty("Theme", out JsonElement element) && element.ValueKind == JsonValueKind.String)
            {
                theme = element.GetString() ?? theme;
            }
        }
        catch
        {
            // Нет настроек — тёмная тема.
        }
        switch (theme)
        {
            case "Light":
                Wpf.Ui.Appearance.ApplicationThemeManager.Apply(Wpf.Ui.Appearance.ApplicationTheme.Light, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
                break;
            case "System":
                Wpf.Ui.Appearance.ApplicationThemeManager.ApplySystemTheme();
                break;
            default:
                Wpf.Ui.Appearance.ApplicationThemeManager.Apply(Wpf.Ui.Appearance.ApplicationTheme.Dark, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
                break;
        }
    }

    /// <summary>Ставит обновление и возвращает знак успеха.</summary>
    private static bool ApplyUpdate(InstallWindow form, string root, string staged, int pid, out string? oldLauncher)
    {
        oldLauncher = null;
        string dataDir = Path.Combine(root, "Data");
        string incoming = Path.Combine(staged, "Data");
        string backup = Path.Combine(root, "Data.old");
        string self = Environment.ProcessPath ?? Path.Combine(root, LauncherName);
        string newLauncher = Path.Combine(staged, LauncherName);

        form.Step(3);
        form.Progress(Localization.Translate("Ждём, пока программа закроется…", "Waiting for the program to close…"));
        // A PID of 0 means no PID followed --apply-update, so only the file-lock wait below
        // applies.
        if (pid > 0)
        {
            WaitForExit(pid);
        }
        // И после процесса Windows может ещё держать файлы открытыми.
        if (!WaitUntilFree(Path.Combine(dataDir, AppExeName), TimeSpan.FromSeconds(30)))
        {
            return Fail(form, Localization.Translate("программа не закрылась за 30 секунд — папка Data занята", "the program did not close in 30 seconds — Data is busy"));
        }

        // Checked before anything is moved, so a package without the app exe leaves Data
        // untouched.
        if (!File.Exists(Path.Combine(incoming, AppExeName)))
        {
            return Fail(form, Localization.Translate("в подготовленной папке Data нет " + AppExeName, "the prepared Data folder has no " + AppExeName));
        }

        form.Step(4, Localization.Translate("Убираем старую папку Data…", "Removing the old Data folder…"));
        DeleteDirectory(backup);

        if (Directory.Exists(dataDir))
        {
            try
            {
                ClearReadOnly(new DirectoryInfo(dataDir));
                // Renaming rather than deleting keeps the old version available for Rollback until
                // the new Data is in place.
                Directory.Move(dataDir, backup);
            }
            catch (Exception ex)
            {
                return Fail(form, Localization.Translate("не удалось убрать прежнюю папку Data: ", "could not move the old Data folder: ") + ex.Message);
            }
        }

        // The launcher is swapped only when the package carries one whose bytes differ from the
        // running exe. A running exe can be renamed but not overwritten, so self is moved to
        // self.old and the new file is then copied to the freed name.
        bool swapLauncher = File.Exists(newLauncher) && !SameFile(newLauncher, self);
        if (swapLauncher)
        {
            form.Progress(Localization.Translate("Убираем старый TallaFen.exe…", "Removing the old TallaFen.exe…"));
            try
            {
                string alias = self + ".old";
                if (File.Exists(alias))
                {
                    File.Delete(alias);
                }
                File.Move(self, alias);
                oldLauncher = alias;
            }
            catch
            {
                // Не получилось — оставляем лаунчер, обновим Data.
                swapLauncher = false;
            }
        }

        form.Step(5, Localization.Translate("Ставим новую папку Data…", "Installing the new Data folder…"));
        try
        {
            Directory.Move(incoming, dataDir);
        }
        catch (Exception ex)
        {
            // Rollback puts Data.old back as Data when Data is missing and moves the .old launcher
            // back. The alias is then cleared so that Main does not delete it.
            Rollback(dataDir, backup, self, oldLauncher);
            oldLauncher = null;
            return Fail(form, Localization.Translate("не удалось поставить новую папку Data: ", "could not install the new Data folder: ") + ex.Message);
        }

        if (swapLauncher)
        {
            form.Progress(Localization.Translate("Ставим новый TallaFen.exe…", "Installing the new TallaFen.exe…"));
            try
            {
                File.Copy(newLauncher, self, true);
            }
            catch
            {
                // Не получилось скопировать — возвращаем прежний лаунчер.
                try { File.Move(oldLauncher!, self); } catch { }
                oldLauncher = null;
            }
        }

        // Старое удаляется сразу, а не оставляется в .old до следующего запуска.
        form.Step(6, Localization.Translate("Удаляем старые файлы…", "Removing old files…"));
        // The new Data is already in place at this point; DeleteWithProgress swallows any errors
        // while removing Data.old.
        DeleteWithProgress(backup, form);

        form.Progress(Localization.Translate("Удаляем временную папку Update…", "Removing the temporary Update folder…"));
        // Removing the whole Update folder also removes update.json, so the next start does not
        // install again.
        DeleteDirectory(Path.Combine(root, "Update"));
        form.Step(7, Localization.Translate("Запускаем TallaFen…", "Starting TallaFen…"));
        Thread.Sleep(600);
        return true;
    }

    /// <summary>
    /// Logs the reason, shows it in the window and returns false for ApplyUpdate to pass on.
    /// Nothing here touches Update, so update.json remains and the install is tried again on the
    /// next start.
    /// </summary>
    private static bool Fail(InstallWindow form, string reason)
    {
        Log.Write("Обновление не установилось: " + reason);
        form.Fail(Localization.Translate(
            "Обновление не установилось: " + reason + ".\n\nПрограмма запустится в прежней версии, "
            + "скачанное обновление осталось в папке Update и установится при следующем запуске.",
            "The update was not installed: " + reason + ".\n\nThe previous version will start; "
            + "the downloaded update stays in the Update folder and installs next time."));
        return false;
    }

    private static void Rollback(string dataDir, string backup, string self, string? oldLauncher)
    {
        try
        {
            // Each restore is guarded and its errors swallowed separately, so a failure restoring
            // Data does not stop the launcher from being restored.
            if (!Directory.Exists(dataDir) && Directory.Exists(backup))
            {
                Directory.Move(backup, dataDir);
            }
        }
        catch { }
        try
        {
            if (oldLauncher != null && !File.Exists(self))
            {
                File.Move(oldLauncher, self);
            }
        }
        catch { }
    }

    /// <summary>Удаляет с учётом прогресса: по файлу, чтобы строчка не висела минут.</summary>
    private static void DeleteWithProgress(string path, InstallWindow form)
    {
        if (!Directory.Exists(path))
        {
            return;
        }
        try
        {
            ClearReadOnly(new DirectoryInfo(path));
            string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                // A file that cannot be deleted is skipped; DeleteDirectory below makes a final
                // attempt on the whole tree.
                try { File.Delete(files[i]); } catch { }
                // Не на каждый файл: десятки тысяч событий перерисовывают строчку впустую.
                if (i % 10 == 0 || i == files.Length - 1)
                {
                    // Updates on every tenth file and on the last one. With 25 files that is i =
                    // 0, 10, 20 and 24, showing 1, 11, 21 and 25 of 25, the last at 100%.
                    form.Progress(Localization.Translate($"Удаляем старые файлы: {i + 1} из {files.Length}", $"Removing old files: {i + 1} of {files.Length}"), (i + 1) * 100.0 / files.Length);
                }
            }
        }
        catch { }
        DeleteDirectory(path);
    }

    /// <summary>Запускает cmd, который подождёт секунду-две и удалит старый exe.</summary>
    private static void DeleteAfterExit(string path)
    {
        try
        {
            // ping -n 3 to the loopback address waits about two seconds, giving this launcher time
            // to exit before del runs.
            var psi = new ProcessStartInfo("cmd.exe")
            {
                Arguments = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"%TALLAFEN_OLD_LAUNCHER%\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // The path reaches cmd through an environment variable that cmd expands inside the
            // quotes, so the path is never written into the argument string.
            psi.Environment["TALLAFEN_OLD_LAUNCHER"] = path;
            Process.Start(psi);
        }
        catch { }
    }

    /// <summary>Пробует открыть файл, пока не стало можно: пока программа закрывается, антивирус ещё держит.</summary>
    private static bool WaitUntilFree(string probe, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        // Returns true at once if the file does not exist, and true when an exclusive read-write
        // open succeeds. Otherwise it retries every 300 ms until the deadline, then returns false.
        while (File.Exists(probe))
        {
            try
            {
                using FileStream stream = File.Open(probe, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch
            {
                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }
                Thread.Sleep(300);
            }
        }
        return true;
    }

    private static void WaitForExit(int pid)
    {
        try
        {
            using Process proc = Process.GetProcessById(pid);
            // Waits at most 30 seconds. A PID that no longer exists makes GetProcessById throw,
            // and the exception is ignored.
            proc.WaitForExit(30000);
        }
        catch { }
    }

    /// <summary>Отделяет служебные --apply-update и PID от аргументов, с которыми старт.</summary>
    private static (int pid, List<string> args) SplitArgs(string[] args)
    {
        int pid = 0;
        var rest = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // For the arguments --apply-update 1234 -x, the result is pid 1234 and rest [-x]. If
            // the next argument is not a number, only the flag is dropped and that argument is
            // kept.
            if (string.Equals(args[i], "--apply-update", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length && int.TryParse(args[i + 1], out int parsed))
                {
                    pid = parsed;
                    i++;
                }
                continue;
            }
            rest.Add(args[i]);
        }
        return (pid, rest);
    }

    private static void CleanLeftovers(string root)
    {
        DeleteDirectory(Path.Combine(root, "Data.old"));
        try
        {
            foreach (string alias in Directory.GetFiles(root, "*.old"))
            {
                try { File.Delete(alias); } catch { }
            }
        }
        catch { }
    }

    private static bool SameFile(string first, string second)
    {
        try
        {
            if (!File.Exists(first) || !File.Exists(second))
            {
                return false;
            }
            // Comparing sizes first avoids reading files of different length into memory. Any
            // error counts as different.
            if (new FileInfo(first).Length != new FileInfo(second).Length)
            {
                return false;
            }
            return File.ReadAllBytes(first).AsSpan().SequenceEqual(File.ReadAllBytes(second));
        }
        catch
        {
            return false;
        }
    }

    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                ClearReadOnly(new DirectoryInfo(path));
                Directory.Delete(path, true);
            }
        }
        catch { }
    }

    private static void ClearReadOnly(DirectoryInfo dir)
    {
        // Setting the attributes outright clears read-only, hidden and similar flags on the folder
        // and on every file below it, so Move and Delete are not refused for a read-only entry.
        dir.Attributes = FileAttributes.Directory;
        foreach (FileInfo file in dir.GetFiles())
        {
            file.Attributes = FileAttributes.Normal;
        }
        foreach (DirectoryInfo sub in dir.GetDirectories())
        {
            ClearReadOnly(sub);
        }
    }

    private static void Message(string text)
    {
        Log.Write("Ошибка: " + text.Replace('\n', ' '));
        MessageBoxW(nint.Zero, text, Product, 0x10 /* MB_ICONERROR */);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);
}
