using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using McScanner.Client;
using McScanner.Client.Launcher;
using McScanner.Client.Shared;
using McScanner.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace McScanner.Tests;

/// <summary>The launcher's host as Program.cs builds it, driven over HTTP on 127.0.0.1.</summary>
public sealed class LauncherHostTests : IAsyncLifetime
{
    /// <summary>One data folder for the run, set before any test here starts: AppPaths reads MCSCANNER_DATA once per
    /// process, and off Windows the ProtectedData stand-in keeps its key under XDG_DATA_HOME, not in the real profile.</summary>
    private static readonly string Data = Directory.CreateTempSubdirectory("launcher-data-").FullName;

    static LauncherHostTests()
    {
        Environment.SetEnvironmentVariable("MCSCANNER_DATA", Data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Data, recursive: true);
    }

    private readonly string _temp = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
    private readonly List<WebApplication> _apps = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var app in _apps) await app.DisposeAsync();
        Directory.Delete(_temp, recursive: true);
    }

    private static Uri Address(WebApplication app) =>
        new(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());

    private async Task<HttpClient> StartLauncherAsync(LauncherSession session, bool withToken = true)
    {
        var app = Program.BuildApp(session, 0);
        await app.StartAsync();
        _apps.Add(app);
        var http = new HttpClient { BaseAddress = Address(app) };
        if (withToken) http.DefaultRequestHeaders.Add("X-Launcher-Token", session.Token);
        return http;
    }

    /// <summary>The ingest stand-in, started from its own command line.</summary>
    private async Task<(WebApplication App, Uri Url)> StartIngestAsync(string codes, int port = 0)
    {
        var app = IngestServer.IngestApp.Build(["--codes", codes, "--data", Path.Combine(_temp, "ingest"), "--port", port.ToString()]);
        await app.StartAsync();
        _apps.Add(app);
        return (app, Address(app));
    }

    /// <summary>A session that is not elevated. With <paramref name="retry"/> an upload that fails waits for its task,
    /// then tries once more; without it there is one try.</summary>
    private LauncherSession Session(string? server, string[]? args = null, Func<Task>? retry = null) =>
        new(LauncherOptions.Resolve(args ?? [], false, server, "9.9.9", false),
            new UploadClient(delays: retry is null ? [] : [TimeSpan.Zero], delay: (_, _) => retry!()),
            new UploadQueue(Path.Combine(_temp, "queue")));

    private static async Task<JsonElement> StateAsync(HttpClient http) =>
        await http.GetFromJsonAsync<JsonElement>("/api/state");

    private static Task<HttpResponseMessage> StartAsync(HttpClient http, string? code, string? server = null) =>
        http.PostAsJsonAsync("/api/start", new { code, server, includeRaw = false, includeFileList = false });

    private string[] StoredScans() =>
        Directory.GetFiles(Path.Combine(_temp, "ingest"), "MCS-*.json");

    [Fact]
    public async Task Api_NeedsThePerLaunchToken_ThePageDoesNot()
    {
        var session = Session(null);
        var http = await StartLauncherAsync(session, withToken: false);

        using (var wrong = new HttpRequestMessage(HttpMethod.Get, "/api/state"))
        {
            wrong.Headers.Add("X-Launcher-Token", session.Token[..^1] + (session.Token[^1] == '0' ? '1' : '0'));
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(wrong)).StatusCode);
        }
        Assert.Equal(LauncherPhase.Idle, session.Phase);
        Assert.False(session.PageSeen);

        using (var right = new HttpRequestMessage(HttpMethod.Get, "/api/state"))
        {
            right.Headers.Add("X-Launcher-Token", session.Token);
            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(right)).StatusCode);
        }
        Assert.True(session.PageSeen);

        using (var rebound = new HttpRequestMessage(HttpMethod.Get, "/"))
        {
            rebound.Headers.Host = "evil.example";
            Assert.Equal(HttpStatusCode.BadRequest, (await http.SendAsync(rebound)).StatusCode);
        }

        // The embedded page and its one script, with the script's CSP.
        var page = await http.GetAsync("/");
        Assert.Equal("text/html; charset=utf-8", page.Content.Headers.ContentType!.ToString());
        Assert.Contains("<script src=\"app.js\"></script>", await page.Content.ReadAsStringAsync());
        Assert.Contains("X-Launcher-Token", await http.GetStringAsync("/app.js"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/yok.js")).StatusCode);
    }

    [Fact]
    public async Task LocalScan_RunsToDone_ThenResultReportAndSavedFilesComeBack()
    {
        var session = Session(null);
        var http = await StartLauncherAsync(session);

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/result")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsync("/api/save", null)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/api/start-local", null)).StatusCode);
        await session.WaitAsync();

        var state = await StateAsync(http);
        Assert.Equal("Done", state.GetProperty("phase").GetString());
        Assert.Equal(100, state.GetProperty("percent").GetInt32());
        Assert.True(state.GetProperty("localRun").GetBoolean());
        Assert.True(state.GetProperty("localResult").GetBoolean());
        Assert.Equal(session.LocalScore!.Score, state.GetProperty("score").GetInt32());
        Assert.Contains(state.GetProperty("log").EnumerateArray(), l => l.GetString()!.Contains("Tarama tamamlandı"));

        var result = ScanJson.Deserialize(await http.GetStringAsync("/api/result"))!;
        Assert.Equal(session.LocalResult!.Id, result.Id);
        Assert.Equal(session.ReportText, await http.GetStringAsync("/api/report"));
        Assert.Contains(result.Id, session.ReportText);

        var saved = (await http.PostAsync("/api/save", null)).Content;
        var files = (await saved.ReadFromJsonAsync<JsonElement>()).GetProperty("saved").EnumerateArray().Select(f => f.GetString()!).ToList();
        Assert.Equal(3, files.Count);
        Assert.All(files, f => Assert.True(File.Exists(f) && new FileInfo(f).Length > 0 && f.StartsWith(Path.Combine(Data, "evidence"))));
        Assert.Contains("\"generator\"", File.ReadAllText(files.Single(f => f.EndsWith(".json"))));
        Assert.Single(files, f => f.EndsWith(".pdf"));
        Assert.Single(files, f => f.EndsWith(".zip"));
    }

    [Fact]
    public async Task OnlineScan_UploadsMaskedResult_AndRefusedCodesComeBackWithTheirMessage()
    {
        var (_, ingest) = await StartIngestAsync("ABC123,DEF456");
        var session = Session(ingest.ToString());
        var http = await StartLauncherAsync(session);

        // Upload-only: no local scan here.
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsync("/api/start-local", null)).StatusCode);

        var empty = await StartAsync(http, "  ");
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("Tarama kodu girilmedi.", (await empty.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        var badServer = await StartAsync(http, "ABC123", "http://panel.example");
        Assert.Contains("HTTPS", (await badServer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(LauncherPhase.Idle, session.Phase);

        Assert.Equal(HttpStatusCode.OK, (await StartAsync(http, "abc-123")).StatusCode);
        await session.WaitAsync();
        var state = await StateAsync(http);
        Assert.Equal("Done", state.GetProperty("phase").GetString());
        var file = Assert.Single(StoredScans());
        Assert.Equal(state.GetProperty("scanId").GetString() + ".json", Path.GetFileName(file));
        var stored = ScanJson.Deserialize(File.ReadAllText(file))!;
        Assert.Equal("***", stored.MachineName);
        Assert.Equal("9.9.9", stored.Privacy!.ClientVersion);
        Assert.False(stored.Privacy.RawEvidenceIncluded);

        // Not elevated: the modules that need administrator rights are left out, and the page and the panel are told.
        var adminOnly = ModuleCatalog.Describe().Where(d => d.RequiresAdmin).ToList();
        Assert.NotEmpty(adminOnly);
        Assert.Equal(adminOnly.Select(d => d.Id + " " + d.Name), state.GetProperty("disabled").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(adminOnly.Select(d => d.Id + " " + d.Name), stored.Privacy.DisabledModules);
        Assert.DoesNotContain(stored.Modules, m => adminOnly.Any(d => d.Id == m.Id));

        // A code the panel never gave is refused with the panel's reason.
        Assert.Equal(HttpStatusCode.OK, (await StartAsync(http, "ZZZZZZ")).StatusCode);
        await session.WaitAsync();
        Assert.Equal(LauncherPhase.Failed, session.Phase);
        Assert.Equal(UploadMessages.ForReason(403, "invalid"), (await StateAsync(http)).GetProperty("error").GetString());
        Assert.Null(session.ScanId);
        Assert.Single(StoredScans());
        Assert.Equal(0, session.QueueCount);

        // --local sends nothing.
        Assert.NotNull(Session(ingest.ToString(), ["--local"]).Start("DEF456", null, new PrivacyOptions()));
    }

    [Fact]
    public async Task UnreachableServer_QueuesTheUpload_TheNextStartSendsIt()
    {
        var (down, ingest) = await StartIngestAsync("ABC123");
        await down.StopAsync();

        var retry = new TaskCompletionSource();
        var session = Session(ingest.ToString(), retry: () => retry.Task);
        var http = await StartLauncherAsync(session);
        Assert.Equal(HttpStatusCode.OK, (await StartAsync(http, "ABC123")).StatusCode);
        // The upload waits for its retry: a second start meanwhile is refused.
        var second = await StartAsync(http, "ABC123");
        Assert.Equal("Tarama zaten sürüyor.", (await second.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        retry.SetResult();
        await session.WaitAsync();
        var state = await StateAsync(http);
        Assert.Equal("Done", state.GetProperty("phase").GetString());
        Assert.True(state.GetProperty("queued").GetBoolean());
        Assert.Equal(1, state.GetProperty("queueCount").GetInt32());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("scanId").ValueKind);

        // A queued upload the server refuses for good leaves the queue too.
        new UploadQueue(Path.Combine(_temp, "queue")).Save(new QueuedUpload { Server = ingest.ToString(), Code = "ZZZZZZ", Json = "{}" });

        // Next start while the server is still down: both fail again and stay, with the new error.
        var next = Session(ingest.ToString());
        await next.FlushQueueAsync(CancellationToken.None);
        Assert.Equal(2, next.QueueCount);
        Assert.All(new UploadQueue(Path.Combine(_temp, "queue")).Load(), q => Assert.StartsWith("Sunucuya ulaşılamadı", q.LastError));

        // The stand-in is back on the same address.
        await StartIngestAsync("ABC123", ingest.Port);
        await next.FlushQueueAsync(CancellationToken.None);
        Assert.Equal(0, next.QueueCount);
        Assert.Single(StoredScans());
        Assert.Contains(next.Log, l => l.Contains("gönderildi") && l.Contains("MCS-"));
        Assert.Contains(next.Log, l => l.Contains(UploadMessages.ForReason(403, "invalid")));
    }

    [Fact]
    public async Task Exit_WaitsOutTheReloadGrace_AndTheWatchdogWaitsForAFlushOrScan()
    {
        // The page asks to exit: the launcher goes after the grace, unless the page polls again (it was reloaded).
        var page = Session(null);
        page.Heartbeat();
        page.RequestExit();
        Assert.False(page.ShouldExit(DateTimeOffset.UtcNow));
        Assert.True(page.ShouldExit(DateTimeOffset.UtcNow.AddSeconds(4)));
        Thread.Sleep(1);
        page.Heartbeat();
        Assert.False(page.ShouldExit(DateTimeOffset.UtcNow.AddSeconds(4)));

        // A silent page trips the watchdog only once neither a queued upload nor a scan is under way.
        var (down, ingest) = await StartIngestAsync("ABC123");
        await down.StopAsync();
        var retry = new TaskCompletionSource();
        var session = Session(ingest.ToString(), retry: () => retry.Task);
        var later = DateTimeOffset.UtcNow.AddMinutes(1);
        session.Heartbeat();

        new UploadQueue(Path.Combine(_temp, "queue")).Save(new QueuedUpload { Server = ingest.ToString(), Code = "ABC123", Json = "{}" });
        _ = session.FlushQueueAsync(CancellationToken.None);
        session.CheckWatchdog(later, TimeSpan.FromSeconds(15));
        Assert.False(session.ShouldExit(later));
        Assert.False(session.WaitAsync().IsCompleted);
        retry.SetResult();
        await session.WaitAsync();

        retry = new TaskCompletionSource();
        Assert.Null(session.Start("ABC123", null, new PrivacyOptions()));
        session.CheckWatchdog(later, TimeSpan.FromSeconds(15));
        Assert.False(session.ShouldExit(later));
        retry.SetResult();
        await session.WaitAsync();
        session.CheckWatchdog(later, TimeSpan.FromSeconds(15));
        Assert.True(session.ShouldExit(later));
    }
}
