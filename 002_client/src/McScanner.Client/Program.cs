using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using McScanner.Client.Launcher;
using McScanner.Client.Shared;
using McScanner.Core;
using McScanner.Core.Native;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using McScanner.Core.Distribution;

namespace McScanner.Client;

/// <summary>
/// Launcher. It serves the embedded UI page on 127.0.0.1 and shows it in the app
/// window or, when that is not available, in the browser.
/// </summary>
public static class Program
{
	/// <summary>Serialization options for the JS API payloads.</summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
	};

	public static async Task<int> Main(string[] args)
	{
		var version = typeof(Program).Assembly
			.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
			?.Split('+')[0] ?? "1.0.0";
		var (stampServer, stampAllowLocal, stampCode) = ReadConfig();
		var options = LauncherOptions.Resolve(
			args,
			McScanner.Core.Native.PrivilegeInfo.IsElevated(),
			ArgValue(args, "--server") ?? stampServer,
			version,
			stampAllowLocal);

		// The launch code may also be carried in the single-file executable's name.
		if (options.Server is not null &&
			McScanner.Client.Shared.ScanCode.TryParse(stampCode, out var code, out _))
			options.PresetCode = code;

		var noBrowser = args.Contains("--no-browser", StringComparer.OrdinalIgnoreCase);
		var host = UiHostSelector.Choose(
			UiHostSelector.RuntimeAvailable(out _),
			args.Contains("--browser", StringComparer.OrdinalIgnoreCase),
			noBrowser);

		// The startup overlay: shown the moment the window does, closed once there is something
		// to look at.
		var splash = noBrowser ? null : SplashWindow.Show(options.ClientVersion);
		var splashShownAt = DateTimeOffset.UtcNow;

		var session = new LauncherSession(options, new UploadClient(), new UploadQueue()) { BrowserFallback = host == UiHost.Browser };
		var app = BuildApp(session, 0);
		await app.StartAsync().ConfigureAwait(false);

		var port = new Uri(app.Services.GetRequiredService<IServer>().Features
			.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
		var url = $"http://127.0.0.1:{port}/?t={session.Token}";

		Action? closeWindow = null;
		if (host == UiHost.Webview)
		{
			splash?.Status("Hazırlanıyor…");
			closeWindow = MainWindow.Show(url, session.NotifyWindowClosed, () => session.BrowserFallback = true);
		}
		else if (host == UiHost.Browser)
		{
			splash?.Status("Uygulama penceresi (WebView2) bulunamadı — tarayıcıda açılıyor…");
			try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
			catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
		}
		WriteLaunchInfo(url);

		// ---- queued uploads: sent in the background, deliberately NOT awaited before the
		// scan starts, bounded by a timeout, so a slow or unreachable server can never
		// block the launcher from showing the UI and scanning. --------------------------
		var flushTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
		try
		{
		if (!options.LocalOnly)
			_ = Task.Run(async () => { try { await session.FlushQueueAsync(flushTimeout.Token).ConfigureAwait(false); } catch (OperationCanceledException) { } });

		while (true)
		{
			// While the overlay is up the loop polls every 250 ms so it can go away right
			// after a short minimum display time; afterwards it polls every second.
			await Task.Delay(splash is null ? 1000 : 250).ConfigureAwait(false);
			var now = DateTimeOffset.UtcNow;
			if (splash is not null && now - splashShownAt > TimeSpan.FromSeconds(1.2))
			{
				// 4 s cap covers a machine where the first page load is slow.
				if (session.PageSeen || now - splashShownAt > TimeSpan.FromSeconds(4))
				{
					splash.Close();
					splash = null;
				}
			}

			// Runs before the exit check below.
			session.CheckWatchdog(now, TimeSpan.FromSeconds(15));

			if (session.ShouldExit(now)) break;
		}

		closeWindow?.Invoke();
		splash?.Close();
		await session.WaitAsync().ConfigureAwait(false);
		await app.StopAsync().ConfigureAwait(false);
		return session.Phase == LauncherPhase.Done ? 0 : 1;
		}
		finally { flushTimeout?.Dispose(); }
	}

	/// <summary>Builds the minimal HTTP host. Kestrel serves the embedded static site
	/// and the launcher API.</summary>
	/// <remarks>Public so the integration tests can drive the exact launcher host.</remarks>
	public static WebApplication BuildApp(LauncherSession session, int port = 0)
	{
		var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
		builder.Logging.ClearProviders();
		builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));

		var app = builder.Build();

		// Every response carries baseline hardening headers (nosniff, clickjacking,
		// referrer) plus the panel's own CSP.
		app.Use(async (http, next) =>
		{
			http.Response.Headers["X-Content-Type-Options"] = "nosniff";
			http.Response.Headers["X-Frame-Options"] = "DENY";
			http.Response.Headers["Referrer-Policy"] = "no-referrer";
			http.Response.Headers["Content-Security-Policy"] =
				"default-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:";
			// Kestrel binds loopback only, but a foreign Host header (DNS rebinding) must never
			// reach the API: only a request that names the loopback host itself is answered.
			if (http.Request.Host.Host is not ("127.0.0.1" or "localhost"))
			{
				http.Response.StatusCode = StatusCodes.Status400BadRequest;
				return;
			}

			// Every API call carries the per-launch token from the UI URL: a local process
			// that is not the UI can neither drive the scan nor read its results.
			if (http.Request.Path.StartsWithSegments("/api"))
			{
				if (!session.CheckToken(http.Request.Headers["X-Launcher-Token"].ToString()))
				{
					http.Response.StatusCode = StatusCodes.Status401Unauthorized;
					await http.Response.WriteAsJsonAsync(new { error = "Geçersiz oturum anahtarı." });
					return;
				}
			}
			await next();
		});

		app.MapGet("/api/state", () =>
		{
			session.Heartbeat();
			return Results.Json(new
			{
				generator = "renretra scanner — built by lorbezo",
				phase = session.Phase.ToString(),
				percent = session.Percent,
				currentModule = session.CurrentModule,
				error = session.Error,
				scanId = session.ScanId,
				online = session.Options.Server is not null,
				localOnly = session.Options.LocalOnly,
				uploadOnly = session.Options.UploadOnly,
				localAvailable = session.Options.LocalAvailable,
				browserFallback = session.BrowserFallback,
				localRun = session.LocalRun,
				localResult = session.LocalResult is not null,
				server = session.Options.Server?.ToString(),
				limited = session.Options.Limited,
				elevated = session.Options.Elevated,
				disabled = session.DisabledModules,
				code = session.Options.PresetCode,
				queued = session.Queued,
				queueCount = session.QueueCount,
				findingCount = session.FindingCount,
				score = session.LocalScore?.Score,
				riskLevel = session.LocalScore?.VerdictLabel,
				badges = session.LocalScore?.Badges,
				// Only the tail of the log is sent.
				log = session.Log.TakeLast(40),
				modules = session.LiveModules,
				clientVersion = session.Options.ClientVersion,
			});
		});

		app.MapPost("/api/start", async (HttpContext http) =>
		{
			StartRequest? req;
			try { req = await http.Request.ReadFromJsonAsync<StartRequest>(JsonOptions); }
			catch (JsonException) { req = null; }
			if (req is null)
				return Results.Json(new { error = "Geçersiz istek." }, statusCode: 400);
			var error = session.Start(req.Code, req.Server, new PrivacyOptions(req.IncludeRaw, req.IncludeFileList));
			return error is null ? Results.Json(new { ok = true }) : Results.Json(new { error }, statusCode: 400);
		});

		app.MapPost("/api/start-local", () =>
		{
			if (!session.Options.LocalAvailable) return Results.NotFound();
			var error = session.StartLocal();
			return error is null
				? Results.Json(new { ok = true })
				: Results.Json(new { error }, statusCode: 400);
		});

		app.MapGet("/api/result", () =>
		{
			if (!session.Options.LocalAvailable) return Results.NotFound();
			var local = session.LocalResult;
			if (local is null)
				return Results.Json(new { error = "Henüz sonuç yok." }, statusCode: 404);
			return Results.Text(ScanJson.Serialize(local), "application/json; charset=utf-8");
		});

		// Writes the finished scan — the JSON artifact and the human report — into the
		// per-user folder.
		app.MapPost("/api/save", () =>
		{
			if (!session.Options.LocalAvailable || session.LocalResult is null)
				return Results.NotFound();
			try
			{
				return Results.Json(new { saved = session.SaveReports() });
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
			{
				return Results.Json(new { error = "Rapor kaydedilemedi: " + ex.Message }, statusCode: 500);
			}
		});

		app.MapGet("/api/report", () =>
		{
			if (!session.Options.LocalAvailable || !session.LocalRun) return Results.NotFound();
			var report = session.ReportText;
			if (report is null)
				return Results.Json(new { error = "Henüz rapor yok." }, statusCode: 404);
			return Results.Text(report, "text/plain; charset=utf-8");
		});

		// The UI calls this on window close so the launcher releases instead of
		// waiting for its idle watchdog.
		app.MapPost("/api/exit", () =>
		{
			session.RequestExit();
			return Results.Json(new { ok = true });
		});

		// ---- static: the launcher UI page lives embedded in the single executable ----
		app.MapGet("/{**path}", (string? path) =>
		{
			var name = string.IsNullOrEmpty(path) ? "index.html" : path;
			if (name.EndsWith('/')) name += "index.html";
			var stream = typeof(Program).Assembly.GetManifestResourceStream("ui/" + name);
			return stream is not null
				? Results.Stream(stream, contentType: ContentType(name))
				: Results.NotFound();
		});

		return app;
	}

	private static string ContentType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
	{
		".html" => "text/html; charset=utf-8",
		".css" => "text/css; charset=utf-8",
		".js" => "text/javascript; charset=utf-8",
		".svg" => "image/svg+xml",
		".ico" => "image/x-icon",
		_ => "application/octet-stream",
	};

	private static string? ArgValue(string[] args, string name)
	{
		var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
		return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
	}


	/// <summary>Reads the launch stamp — or falls back to the legacy
	/// <c>renretra.json</c>/<c>agent.json</c> — next to the executable, including the
	/// optional launch code carried in the single-file executable's name.</summary>
	private static (string? Server, bool AllowLocal, string? Code) ReadConfig()
	{
		var exePath = Environment.ProcessPath;
		var stamp = McScanner.Core.Distribution.LaunchStamp.Read(exePath);
		if (stamp is not null && stamp.Server is { Length: > 0 })
			return (stamp.Server, stamp.AllowLocal, stamp.Code ?? CodeFromFileName(exePath));

		foreach (var name in new[] { "renretra.json", "agent.json" })
		{
			var path = Path.Combine(AppContext.BaseDirectory, name);
			if (!File.Exists(path)) continue;
			try
			{
				var (server, allowLocal) = ParseConfig(File.ReadAllText(path));
				return (server, allowLocal, CodeFromFileName(exePath));
			}
			catch (Exception ex) when (ex is JsonException or IOException) { }
		}
		return (null, false, null);
	}

	/// <summary>Public for the distribution test — pure parsing.</summary>
	public static string? CodeFromFileName(string? path)
	{
		if (string.IsNullOrEmpty(path)) return null;
		var match = System.Text.RegularExpressions.Regex.Match(
			Path.GetFileNameWithoutExtension(path), @"renretra[_\- ]([0-9A-Za-z]{6})(?![0-9A-Za-z])",
			System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		return match.Success ? match.Groups[1].Value : null;
	}

	/// <summary>
	/// Parses the launcher config: <c>{"server":"http://my-server:5000","allowLocal":true}</c>.
	/// Missing keys keep their defaults. Invalid JSON throws.
	/// </summary>
	public static (string? Server, bool AllowLocal) ParseConfig(string json)
	{
		using var doc = JsonDocument.Parse(json);
		var root = doc.RootElement;
		var server = root.TryGetProperty("server", out var s) && s.ValueKind == JsonValueKind.String
			? s.GetString() : null;
		var allowLocal = root.TryGetProperty("allowLocal", out var l) && l.ValueKind == JsonValueKind.True;
		return (server, allowLocal);
	}

	private static void WriteLaunchInfo(string url)
	{
		try
		{
			var dir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "renretra");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "son-oturum.txt"),
				"renretra scanner — built by lorbezo" + "\r\n" +
				"Tarayıcı açılmadıysa bu adresi açın:" + "\r\n" + url + "\r\n");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	private sealed record StartRequest(string? Code, string? Server, bool IncludeRaw, bool IncludeFileList);
}
