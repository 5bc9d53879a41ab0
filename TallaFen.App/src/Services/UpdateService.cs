using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TallaFen.Core;

namespace TallaFen.Services;

/// <summary>
/// Обновления с сайта: manifest.json рядом с архивом, загрузка и распаковка в Update\,
/// раскладка Update\staged для лаунчера. Файлы подменяет лаунчер после выхода программы.
/// </summary>
public static class UpdateService
{
    private const string ManifestName = "manifest.json";
    private static readonly string DefaultPackage = new RemoteRelease { Version = "" }.PackageUrl;
    private static readonly string PackageName = DefaultPackage[(DefaultPackage.LastIndexOf('/') + 1)..];

    /// <summary>Папка обновлений на сайте: в ней manifest.json и архив.</summary>
    public static string SiteUrl { get; set; } = DefaultPackage[..(DefaultPackage.LastIndexOf('/') + 1)];

    private static readonly HttpClient Http = new();

    public static UpdateCheckState State { get; private set; }
    /// <summary>Более новый выпуск на сайте; null, пока он не найден.</summary>
    public static RemoteRelease? Available { get; private set; }
    /// <summary>Сменилось State; приходит в поток того, кто начал проверку.</summary>
    public static event Action? StateChanged;

    /// <summary>Тихая проверка при запуске: ошибка только пишется в журнал.</summary>
    public static async Task CheckOnStartupAsync()
    {
        try { await CheckAsync(null); }
        catch (Exception ex) { AppLog.Warn("Проверка обновлений не удалась: " + ex.Message); }
    }

    /// <summary>Читает манифест на сайте и сравнивает версию с установленной.</summary>
    public static async Task CheckAsync(IProgress<UpdateProgress>? progress)
    {
        var context = SynchronizationContext.Current;
        SetState(UpdateCheckState.Checking, context);
        progress?.Report(new(UpdateStage.Checking, Loc.T("UpdManifest")));
        try
        {
            using var response = await Http.GetAsync(At(ManifestName)).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException(Loc.T("UpdNoManifest"));
            response.EnsureSuccessStatusCode();
            var (version, built) = ReadManifest(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (version is null) throw new InvalidDataException(Loc.T("UpdNoVersion"));

            var release = new RemoteRelease { Version = version, Built = built, PackageUrl = At(PackageName) };
            bool newer = CompareVersions(version, AppVersion.Version) > 0;
            Available = newer ? release : null;
            // Percent 100 stops the window's bar from spinning once the answer is in.
            progress?.Report(new(UpdateStage.Checking,
                newer ? Loc.F("UpdFound", release.Caption) : Loc.F("UpdUpToDate", AppVersion.Version), 100));
            SetState(newer ? UpdateCheckState.Available : UpdateCheckState.UpToDate, context);
        }
        catch
        {
            SetState(UpdateCheckState.Failed, context);
            throw;
        }
    }

    /// <summary>Скачивает, распаковывает и проверяет архив, затем готовит Update\staged для лаунчера.</summary>
    public static async Task DownloadAndStageAsync(RemoteRelease release, IProgress<UpdateProgress> progress, CancellationToken token)
    {
        ClearTemp();
        Directory.CreateDirectory(AppPaths.UpdateDir);
        string zip = Path.Combine(AppPaths.UpdateDir, PackageName);
        string unpacked = Path.Combine(AppPaths.UpdateDir, "unpacked");

        progress.Report(new(UpdateStage.Downloading, Loc.T("UpdConnecting")));
        using (var response = await Http.GetAsync(release.PackageUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await using var file = File.Create(zip);
            var buffer = new byte[81920];
            long done = 0, shown = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                done += read;
                // A report per chunk would flood the window, so at most ten a second.
                if (Environment.TickCount64 - shown < 100) continue;
                shown = Environment.TickCount64;
                progress.Report(total > 0
                    ? new(UpdateStage.Downloading, Loc.F("UpdDownloading", Size(done), Size(total.Value)), done * 100.0 / total.Value)
                    : new(UpdateStage.Downloading, Loc.F("UpdDownloadingNoTotal", Size(done))));
            }
            progress.Report(new(UpdateStage.Downloading, Loc.F("UpdDownloaded", Size(done)), 100));
        }

        await Task.Run(() => Unpack(zip, unpacked, progress, token), token).ConfigureAwait(false);

        progress.Report(new(UpdateStage.Staging, Loc.T("UpdChecking2")));
        // The Data folder may sit at the archive's root or under one top folder; the shallowest wins.
        string data = Directory.EnumerateFiles(unpacked, AppPaths.AppExeName, SearchOption.AllDirectories)
            .Select(f => Path.GetDirectoryName(f)!)
            .Where(d => string.Equals(Path.GetFileName(d), "Data", StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Length)
            .FirstOrDefault() ?? throw new InvalidDataException(Loc.T("UpdNoData"));
        string manifest = Path.Combine(data, ManifestName);
        // Like AppVersion, a missing manifest means version zero.
        var (version, built) = File.Exists(manifest) ? ReadManifest(File.ReadAllText(manifest)) : (null, "");
        version ??= "0.0.0";
        if (CompareVersions(version, AppVersion.Version) <= 0)
            throw new InvalidDataException(Loc.F("UpdNotNewer", version, AppVersion.Version));
        token.ThrowIfCancellationRequested();

        // The launcher takes staged\Data and, if present, staged\TallaFen.exe once update.json exists.
        progress.Report(new(UpdateStage.Staging, Loc.T("UpdPreparing")));
        Directory.CreateDirectory(AppPaths.StagedDir);
        Directory.Move(data, Path.Combine(AppPaths.StagedDir, "Data"));
        string launcher = Path.Combine(Path.GetDirectoryName(data)!, AppPaths.LauncherName);
        if (File.Exists(launcher)) File.Move(launcher, Path.Combine(AppPaths.StagedDir, AppPaths.LauncherName));
        Directory.Delete(unpacked, true);
        File.Delete(zip);
        // Written last: a half-laid staged folder without it is never installed.
        File.WriteAllText(AppPaths.StagedMarkerFile, JsonSerializer.Serialize(new { version, built }));
        AppLog.Info($"Обновление {version} скачано и подготовлено.");
        progress.Report(new(UpdateStage.Ready, Loc.F("UpdReady", version), 100));
    }

    /// <summary>Запускает лаунчер с --apply-update и закрывает программу: установку ведёт лаунчер.</summary>
    public static void ApplyAndRestart()
    {
        if (!File.Exists(AppPaths.StagedMarkerFile)) throw new InvalidOperationException(Loc.T("UpdNotStaged"));
        if (!File.Exists(AppPaths.LauncherFile)) throw new InvalidOperationException(Loc.F("UpdNoLauncher", AppPaths.LauncherFile));
        var start = new ProcessStartInfo(AppPaths.LauncherFile) { WorkingDirectory = AppPaths.RootDir, UseShellExecute = false };
        start.ArgumentList.Add("--apply-update");
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        Process.Start(start);
        AppLog.Info("Запущен лаунчер для установки обновления.");
        QuitApp();
    }

    /// <summary>Удаляет папку Update со всем содержимым.</summary>
    public static void ClearTemp()
    {
        try
        {
            if (Directory.Exists(AppPaths.UpdateDir)) Directory.Delete(AppPaths.UpdateDir, true);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Не удалось удалить папку Update: " + ex.Message);
        }
    }

    /// <summary>
    /// The only member that names WPF. Kept apart and never inlined, so the rest of the class runs
    /// without WPF loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void QuitApp() => App.Current.Quit("установка обновления");

    private static void Unpack(string zip, string target, IProgress<UpdateProgress> progress, CancellationToken token)
    {
        Directory.CreateDirectory(target);
        string root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zip);
        var files = archive.Entries.Where(e => e.Name.Length > 0)
            .Select(e => (entry: e, path: Path.GetFullPath(Path.Combine(root, e.FullName))))
            .ToList();
        // Every entry is checked before the first one is written.
        foreach (var (entry, path) in files)
            if (!path.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidDataException(Loc.F("UpdBadPath", entry.FullName));
        for (int i = 0; i < files.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(files[i].path)!);
            files[i].entry.ExtractToFile(files[i].path, true);
            progress.Report(new(UpdateStage.Unpacking, Loc.F("UpdUnpacking", i + 1, files.Count), (i + 1) * 100.0 / files.Count));
        }
    }

    private static void SetState(UpdateCheckState state, SynchronizationContext? context)
    {
        State = state;
        if (context is null) StateChanged?.Invoke();
        else context.Post(_ => StateChanged?.Invoke(), null);
    }

    private static string At(string name) => SiteUrl.TrimEnd('/') + "/" + name;

    /// <summary>Те же поля, что в Data\manifest.json: version (пустая — null) и built.</summary>
    private static (string? version, string built) ReadManifest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string? version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                          && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;
        string built = root.TryGetProperty("built", out var b) && b.ValueKind == JsonValueKind.String
                       ? b.GetString()?.Trim() ?? "" : "";
        return (version, built);
    }

    /// <summary>Сравнивает версии по числам через точку: 2.10.0 новее 2.9.1, недостающие части — нули.</summary>
    private static int CompareVersions(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = Part(x, i).CompareTo(Part(y, i));
            if (c != 0) return c;
        }
        return 0;
    }

    private static long Part(string[] parts, int i) => i < parts.Length && long.TryParse(parts[i], out var n) ? n : 0;

    private static string Size(long bytes) => (bytes / 1048576.0).ToString("0.0") + (Loc.I.IsRu ? " МБ" : " MB");
}
