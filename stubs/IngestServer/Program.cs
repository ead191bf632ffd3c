// Stand-in for the panel's upload endpoint (POST /api/ingest, POST /api/ingest/progress), which cannot
// be had here. It listens on 127.0.0.1, knows only the scan codes given on its command line, binds a code
// to the machine fingerprint it is first seen from, stores each uploaded scan's JSON in its storage folder
// and answers as the launcher's UploadMessages expects (401; 403 with reason invalid/used/bound_mismatch;
// else { "scanId": … }).
//
//   dotnet run --project stubs/IngestServer -- --codes ABC123,DEF456 --data ./ingest-data [--port 5080]
using System.IO.Compression;
using System.Net;
using System.Text.Json;

namespace IngestServer;

public static class IngestApp
{
	private sealed class CodeState
	{
		public string? Fingerprint { get; set; }
		public string? ScanId { get; set; }
	}

	/// <summary>Builds the server from its command line: <c>--codes</c> (comma-separated),
	/// <c>--data</c> (storage folder), <c>--port</c> (default 5080, 0 = any free port).</summary>
	public static WebApplication Build(string[] args)
	{
		var codes = (Arg(args, "--codes") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(c => c.ToUpperInvariant()).ToHashSet();
		var dataDir = Path.GetFullPath(Arg(args, "--data") ?? "ingest-data");
		var port = int.Parse(Arg(args, "--port") ?? "5080");
		Directory.CreateDirectory(dataDir);

		// Which code is bound to which fingerprint and already used, kept across restarts.
		var statePath = Path.Combine(dataDir, "codes.json");
		var state = File.Exists(statePath)
			? JsonSerializer.Deserialize<Dictionary<string, CodeState>>(File.ReadAllText(statePath)) ?? new()
			: new Dictionary<string, CodeState>();
		var gate = new object();

		var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
		builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
		builder.Logging.SetMinimumLevel(LogLevel.Warning);
		var app = builder.Build();

		// The checks both endpoints make; null when the caller may go on.
		IResult? Refuse(HttpContext http, out string code, out string fingerprint)
		{
			var auth = http.Request.Headers.Authorization.ToString();
			code = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim().ToUpperInvariant() : "";
			fingerprint = http.Request.Headers["X-Machine-Fingerprint"].ToString();
			if (code.Length == 0)
				return Results.Json(new { error = "Tarama kodu yok." }, statusCode: 401);
			if (!codes.Contains(code))
				return Results.Json(new { reason = "invalid", error = "Kod tanınmıyor." }, statusCode: 403);
			lock (gate)
			{
				if (!state.TryGetValue(code, out var seen))
				{
					state[code] = new CodeState { Fingerprint = fingerprint };
					File.WriteAllText(statePath, JsonSerializer.Serialize(state));
				}
				else if (seen.Fingerprint != fingerprint)
					return Results.Json(new { reason = "bound_mismatch", error = "Kod başka bir makineye bağlı." }, statusCode: 403);
				else if (seen.ScanId is not null)
					return Results.Json(new { reason = "used", error = "Kod kullanılmış." }, statusCode: 403);
			}
			return null;
		}

		app.MapPost("/api/ingest", async (HttpContext http) =>
		{
			if (Refuse(http, out var code, out _) is { } refused) return refused;
			var body = http.Request.Headers.ContentEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase)
				? new GZipStream(http.Request.Body, CompressionMode.Decompress)
				: http.Request.Body;
			string json;
			try
			{
				using var reader = new StreamReader(body);
				json = await reader.ReadToEndAsync();
				using var _ = JsonDocument.Parse(json);
			}
			catch (Exception ex) when (ex is JsonException or InvalidDataException)
			{
				return Results.Json(new { error = "Gövde gzip'li JSON değil." }, statusCode: 400);
			}

			lock (gate)
			{
				var scanId = $"MCS-{DateTime.UtcNow:yyyy}-{state.Values.Count(s => s.ScanId is not null) + 1:D4}";
				File.WriteAllText(Path.Combine(dataDir, scanId + ".json"), json);
				state[code].ScanId = scanId;
				File.WriteAllText(statePath, JsonSerializer.Serialize(state));
				Console.WriteLine($"ingest: {code} → {scanId} ({json.Length} bayt)");
				return Results.Json(new { scanId });
			}
		});

		app.MapPost("/api/ingest/progress", async (HttpContext http) =>
		{
			if (Refuse(http, out var code, out _) is { } refused) return refused;
			using var reader = new StreamReader(http.Request.Body);
			Console.WriteLine($"progress: {code} {await reader.ReadToEndAsync()}");
			return Results.Json(new { ok = true });
		});

		return app;
	}

	private static string? Arg(string[] args, string name)
	{
		var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
		return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
	}

	public static async Task Main(string[] args)
	{
		var app = Build(args);
		await app.StartAsync();
		Console.WriteLine("Ingest stand-in: " + string.Join(", ", app.Urls) + " — kodlar: " + (Arg(args, "--codes") ?? "(yok)"));
		await app.WaitForShutdownAsync();
	}
}
