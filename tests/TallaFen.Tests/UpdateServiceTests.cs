/*
 * Runs the update service against a real local HTTP site and checks its check, download, staging,
 * refusal and cancel paths. UpdateSite is one shared class fixture; every test clears its Files,
 * points UpdateService.SiteUrl at it and wipes the update folder, because the service keeps state
 * in static members. A test fills Files with a manifest and a zipped package, then calls
 * CheckAsync, which must come first so that Available holds the release that DownloadAndStageAsync
 * takes. Seen gathers progress reports so tests can check their text and the order of stages.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TallaFen.Core;
using TallaFen.Services;
using Xunit;

namespace TallaFen.Tests;

/// <summary>The update site: a small HTTP server on 127.0.0.1 that serves what a test puts in Files.</summary>
public sealed class UpdateSite : IDisposable
{
    private readonly HttpListener _listener = new();

    public UpdateSite()
    {
        // Binding a TcpListener to port 0 lets the OS pick a free loopback port, which is read
        // back and freed so HttpListener can take it under the prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/tallafen/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Requests are served on a background task so that test code awaiting the service never
        // blocks the server.
        _ = Task.Run(Serve);
    }

    public string Url { get; }

    public Dictionary<string, byte[]> Files { get; } = [];

    private async Task Serve()
    {
        // GetContextAsync throws once Dispose closes the listener, and that exception ends the
        // loop.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Only the last path segment names the file, so ".../tallafen/manifest.json" looks up
            // "manifest.json"; any name not in Files gets a 404.
            string name = context.Request.Url!.AbsolutePath[(context.Request.Url.AbsolutePath.LastIndexOf('/') + 1)..];
            if (Files.TryGetValue(name, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public class UpdateServiceTests : IClassFixture<UpdateSite>
{
    private readonly UpdateSite _site;

    /// <summary>
    /// xUnit builds a new instance for each test but passes the same UpdateSite, so the reset here
    /// keeps one test's files and staged output from reaching the next.
    /// </summary>
    public UpdateServiceTests(UpdateSite site)
    {
        _site = site;
        _site.Files.Clear();
        UpdateService.SiteUrl = site.Url;
        Loc.I.Init("en");
        UpdateService.ClearTemp();
    }

    private sealed class Seen : IProgress<UpdateProgress>
    {
        public List<UpdateProgress> All { get; } = [];

        public void Report(UpdateProgress value)
        {
            // The lock keeps Add calls from different threads from interleaving.
            lock (All) All.Add(value);
        }
    }

    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>A package as the site serves it: entry name to text.</summary>
    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen is true and ToArray runs only after the archive is disposed, because disposing
        // writes the zip's closing records and would otherwise close the stream too.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
                writer.Write(text);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Serves a manifest with the given version plus the package, then runs a check; Available is
    /// non-null only when that version is newer than the running one.
    /// </summary>
    private async Task<RemoteRelease> Release(string version, byte[] package)
    {
        _site.Files["manifest.json"] = Json(new { version, built = "2026-12-01" });
        _site.Files["tallafen.zip"] = package;
        await UpdateService.CheckAsync(null);
        return UpdateService.Available!;
    }

    [Fact]
    public async Task Check_tells_up_to_date_from_available()
    {
        // Version 0.0.0 can't be newer than the running version, so the check reports UpToDate and
        // leaves Available null.
        _site.Files["manifest.json"] = Json(new { version = "0.0.0" });
        await UpdateService.CheckAsync(null);
        Assert.Equal(UpdateCheckState.UpToDate, UpdateService.State);
        Assert.Null(UpdateService.Available);

        var seen = new Seen();
        _site.Files["manifest.json"] = Json(new { version = "1.10.0", built = "2026-12-01" });
        await UpdateService.CheckAsync(seen);
        Assert.Equal(UpdateCheckState.Available, UpdateService.State);
        // The caption joins version and built value with " · ", and the package URL is the site
        // URL plus "tallafen.zip".
        Assert.Equal("1.10.0 · 2026-12-01", UpdateService.Available!.Caption);
        Assert.Equal(_site.Url + "tallafen.zip", UpdateService.Available.PackageUrl);
        Assert.Equal(Loc.F("UpdFound", "1.10.0 · 2026-12-01"), seen.All[^1].Text);
    }

    [Fact]
    public async Task Check_fails_without_a_manifest_or_its_version()
    {
        // With Files empty the manifest request gets a 404, which surfaces as
        // InvalidOperationException and leaves State at Failed.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.CheckAsync(null));
        Assert.Equal(Loc.T("UpdNoManifest"), missing.Message);
        Assert.Equal(UpdateCheckState.Failed, UpdateService.State);

        _site.Files["manifest.json"] = Json(new { built = "2026-12-01" });
        // A manifest that parses but has no version is a data error, not a connection error.
        var blank = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.CheckAsync(null));
        Assert.Equal(Loc.T("UpdNoVersion"), blank.Message);

        // The quiet check at start only logs.
        await UpdateService.CheckOnStartupAsync();
        Assert.Equal(UpdateCheckState.Failed, UpdateService.State);
    }

    [Fact]
    public async Task Download_stages_the_update_as_the_launcher_reads_it()
    {
        var release = await Release("2.0.0", Zip(
            ("Data/TallaFen.App.exe", "app"),
            ("Data/manifest.json", """{ "version": "2.0.0" }"""),
            ("TallaFen.exe", "launcher")));
        var seen = new Seen();
        await UpdateService.DownloadAndStageAsync(release, seen, CancellationToken.None);

        // Package entries keep their relative paths under StagedDir, and the marker file records
        // the staged version.
        Assert.Equal("app", File.ReadAllText(Path.Combine(AppPaths.StagedDir, "Data", "TallaFen.App.exe")));
        Assert.True(File.Exists(Path.Combine(AppPaths.StagedDir, "Data", "manifest.json")));
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(AppPaths.StagedDir, "TallaFen.exe")));
        using var marker = JsonDocument.Parse(File.ReadAllText(AppPaths.StagedMarkerFile));
        Assert.Equal("2.0.0", marker.RootElement.GetProperty("version").GetString());
        // Distinct keeps the first time each stage appears, so this also checks that stages arrive
        // in this order.
        Assert.Equal(
            [UpdateStage.Downloading, UpdateStage.Unpacking, UpdateStage.Staging, UpdateStage.Ready],
            seen.All.Select(p => p.Stage).Distinct());

        // Without the launcher beside the program nothing can install it.
        var refused = Assert.Throws<InvalidOperationException>(UpdateService.ApplyAndRestart);
        Assert.Equal(Loc.F("UpdNoLauncher", AppPaths.LauncherFile), refused.Message);
    }

    [Fact]
    public async Task Download_refuses_bad_packages_and_leaves_nothing_staged()
    {
        async Task<string> Refused(string version, byte[] package)
        {
            var release = await Release(version, package);
            var error = await Assert.ThrowsAsync<InvalidDataException>(
                () => UpdateService.DownloadAndStageAsync(release, new Seen(), CancellationToken.None));
            Assert.False(File.Exists(AppPaths.StagedMarkerFile));
            return error.Message;
        }

        // Each case breaks one rule: no Data folder, a package whose own Data/manifest.json names
        // a version not newer than AppVersion.Version even though the site manifest says 2.0.0,
        // and an entry path that climbs out of the folder.
        Assert.Equal(Loc.T("UpdNoData"), await Refused("2.0.0", Zip(("Program/TallaFen.App.exe", "app"))));
        Assert.Equal(Loc.F("UpdNotNewer", "0.0.0", AppVersion.Version), await Refused("2.0.0", Zip(
            ("Data/TallaFen.App.exe", "app"), ("Data/manifest.json", """{ "version": "0.0.0" }"""))));
        Assert.Equal(Loc.F("UpdBadPath", "../evil.txt"), await Refused("2.0.0", Zip(
            ("Data/TallaFen.App.exe", "app"), ("../evil.txt", "evil"))));
        // The escaping entry must be refused before anything is written beside the update folder.
        Assert.False(File.Exists(Path.Combine(AppPaths.UpdateDir, "evil.txt")));

        // No marker survived the refusals, so applying reports that nothing is staged.
        var refused = Assert.Throws<InvalidOperationException>(UpdateService.ApplyAndRestart);
        Assert.Equal(Loc.T("UpdNotStaged"), refused.Message);
    }

    [Fact]
    public async Task Cancel_stops_the_download_and_ClearTemp_removes_the_folder()
    {
        var release = await Release("2.0.0", Zip(("Data/TallaFen.App.exe", "app")));
        using var cancel = new CancellationTokenSource();
        // The token is cancelled before the call; ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => UpdateService.DownloadAndStageAsync(release, new Seen(), cancel.Token));
        // The update folder already exists when the cancel takes effect, and only ClearTemp
        // removes it.
        Assert.True(Directory.Exists(AppPaths.UpdateDir));
        UpdateService.ClearTemp();
        Assert.False(Directory.Exists(AppPaths.UpdateDir));
    }
}
