using System.Security.Cryptography;
using System.Text;
using McScanner.Client.Shared;
using McScanner.Core;
using McScanner.Core.Reporting;
using McScanner.Signatures;

namespace McScanner.Client.Launcher;

public enum LauncherPhase
{
	/// <summary>Nothing started yet.</summary>
	Idle,
	Scanning,
	Uploading,
	/// <summary>The scan finished: its result is shown, sent, or queued.</summary>
	Done,
	/// <summary>The scan or its upload ended with <see cref="LauncherSession.Error"/>.</summary>
	Failed,
}

/// <summary>One module's line in the page's module list.</summary>
public sealed record LiveModule(string Id, string Name, string Status, int FindingCount);

/// <summary>
/// One launch: its token, the scan it runs (online with upload, or local), the state the page
/// polls, the upload queue, and when the launcher may go.
/// </summary>
public sealed class LauncherSession
{
	/// <summary>A page that asked to exit and then polls again within this time was only reloaded.</summary>
	private static readonly TimeSpan ExitGrace = TimeSpan.FromSeconds(3);

	private readonly UploadClient _upload;
	private readonly UploadQueue _queue;
	private readonly object _gate = new();
	private readonly List<string> _log = new();
	private readonly Lazy<SignatureDatabase> _signatures = new(SignatureDatabase.LoadDefault);
	private readonly HashSet<string> _disabledIds;
	private List<LiveModule> _live;
	private Task _work = Task.CompletedTask;
	private Task _flush = Task.CompletedTask;
	private int _findingCount;
	private DateTimeOffset? _lastSeen;
	private DateTimeOffset? _exitRequestedAt;
	private volatile bool _watchdogTripped;
	private volatile bool _windowClosed;

	public LauncherSession(LauncherOptions options, UploadClient upload, UploadQueue queue)
	{
		Options = options;
		_upload = upload;
		_queue = queue;
		Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

		var catalog = ModuleCatalog.Describe();
		List<ModuleDescriptor> disabled = options.Elevated ? [] : catalog.Where(d => d.RequiresAdmin).ToList();
		_disabledIds = disabled.Select(d => d.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
		DisabledModules = disabled.Select(d => d.Id + " " + d.Name).ToList();
		_live = catalog.Where(d => !_disabledIds.Contains(d.Id))
			.Select(d => new LiveModule(d.Id, d.Name, nameof(ModuleRunStatus.Pending), 0)).ToList();
	}

	public LauncherOptions Options { get; }

	/// <summary>The page is shown in the browser because the app window is not available.</summary>
	public bool BrowserFallback { get; set; }

	/// <summary>The per-launch token every API call must carry.</summary>
	public string Token { get; }

	public LauncherPhase Phase { get; private set; }
	public int Percent { get; private set; }
	public string? CurrentModule { get; private set; }
	public string? Error { get; private set; }

	/// <summary>The id the panel gave the uploaded scan.</summary>
	public string? ScanId { get; private set; }

	/// <summary>This launch's upload could not be sent and waits in the queue.</summary>
	public bool Queued { get; private set; }

	public int QueueCount => _queue.Count;
	public int FindingCount => Volatile.Read(ref _findingCount);

	/// <summary>Modules left out because they need administrator rights.</summary>
	public IReadOnlyList<string> DisabledModules { get; }

	public IReadOnlyList<LiveModule> LiveModules { get { lock (_gate) return _live.ToList(); } }
	public IReadOnlyList<string> Log { get { lock (_gate) return _log.ToList(); } }

	/// <summary>A local scan was started in this launch.</summary>
	public bool LocalRun { get; private set; }
	public ScanResult? LocalResult { get; private set; }
	public ScoreResult? LocalScore { get; private set; }
	public string? ReportText { get; private set; }

	/// <summary>The page has polled at least once.</summary>
	public bool PageSeen { get { lock (_gate) return _lastSeen is not null; } }

	private bool Busy => Phase is LauncherPhase.Scanning or LauncherPhase.Uploading;

	public bool CheckToken(string? token) =>
		token is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(Token));

	public void Heartbeat()
	{
		lock (_gate) _lastSeen = DateTimeOffset.UtcNow;
	}

	/// <summary>Scans and uploads the result with <paramref name="code"/>. Returns why it cannot start, or null.</summary>
	public string? Start(string? code, string? server, PrivacyOptions privacy)
	{
		if (Options.LocalOnly)
			return "Bu oturum yalnızca yerel taramadır (--local): sonuç hiçbir yere gönderilmez.";
		if (!ScanCode.TryParse(code, out var normalized, out var codeError))
			return codeError;
		if (!UploadClient.TryValidateServer(string.IsNullOrWhiteSpace(server) ? Options.Server?.ToString() : server, out var uri, out var serverError))
			return serverError;
		return Begin(() => RunOnlineAsync(normalized, uri!, privacy));
	}

	/// <summary>Scans without sending anything; the result stays on this machine.</summary>
	public string? StartLocal()
	{
		if (!Options.LocalAvailable)
			return "Bu sürümde yerel tarama kapalı.";
		return Begin(RunLocalAsync, local: true);
	}

	private string? Begin(Func<Task> run, bool local = false)
	{
		lock (_gate)
		{
			if (Busy) return "Tarama zaten sürüyor.";
			LocalRun |= local;
			Phase = LauncherPhase.Scanning;
			Percent = 0;
			Error = null;
			ScanId = null;
			Queued = false;
			_findingCount = 0;
			_work = Task.Run(run);
		}
		return null;
	}

	private async Task RunOnlineAsync(string code, Uri server, PrivacyOptions privacy)
	{
		try
		{
			var fingerprint = MachineFingerprint.Compute();
			var result = await ScanAsync(p => _ = _upload.SendProgressAsync(server, code, fingerprint, p, CancellationToken.None)).ConfigureAwait(false);
			var json = ScanJson.Serialize(PrivacyFilter.Apply(result, privacy, DisabledModules, Options.ClientVersion));

			Phase = LauncherPhase.Uploading;
			AddLog("Sonuç gönderiliyor…");
			var outcome = await _upload.UploadAsync(server, code, fingerprint, json, CancellationToken.None).ConfigureAwait(false);
			if (outcome.Success)
			{
				lock (_gate)
				{
					ScanId = outcome.ScanId;
					AddLog(outcome.Message + (outcome.ScanId is null ? "" : " Tarama no: " + outcome.ScanId));
					Phase = LauncherPhase.Done;
				}
			}
			else if (outcome.Transient)
			{
				_queue.Save(new QueuedUpload { Server = server.ToString(), Code = code, Json = json, LastError = outcome.Message });
				lock (_gate)
				{
					Queued = true;
					Error = outcome.Message;
					AddLog(outcome.Message + " Sonuç kuyruğa alındı; program bir sonraki açılışta yeniden gönderecek.");
					Phase = LauncherPhase.Done;
				}
			}
			else
			{
				Fail(outcome.Message);
			}
		}
		catch (Exception ex)
		{
			Fail("Tarama tamamlanamadı: " + ex.Message);
		}
	}

	private async Task RunLocalAsync()
	{
		try
		{
			var result = await ScanAsync(null).ConfigureAwait(false);
			var text = ReportExporter.ToText(result);
			lock (_gate)
			{
				ReportText = text;
				LocalScore = result.Score;
				LocalResult = result;
				Phase = LauncherPhase.Done;
			}
		}
		catch (Exception ex)
		{
			Fail("Tarama tamamlanamadı: " + ex.Message);
		}
	}

	private void Fail(string message)
	{
		lock (_gate)
		{
			Error = message;
			AddLog(message);
			Phase = LauncherPhase.Failed;
		}
	}

	private async Task<ScanResult> ScanAsync(Action<ScanProgress>? progress)
	{
		var context = new ScanContext(_signatures.Value);
		context.LogWritten += e => AddLog($"{e.Time:HH:mm:ss} [{e.ModuleId}] {e.Message}");
		context.FindingReported += f => { if (!f.IsDiagnostic) Interlocked.Increment(ref _findingCount); };
		var engine = new ScanEngine(context, ModuleCatalog.CreateAll(context).Where(m => !_disabledIds.Contains(m.Id)));
		lock (_gate)
			_live = engine.Modules.Select(m => new LiveModule(m.Id, m.Name, nameof(ModuleRunStatus.Pending), 0)).ToList();
		engine.Progress += p =>
		{
			lock (_gate)
			{
				_live = _live.Select(m => m.Id == p.ModuleId ? m with { Status = p.Status.ToString(), FindingCount = p.FindingCount } : m).ToList();
				Percent = Math.Max(Percent, p.Percent);
				CurrentModule = _live.FirstOrDefault(m => m.Status == nameof(ModuleRunStatus.Running))?.Name;
			}
			progress?.Invoke(p);
		};

		var result = await engine.RunAsync(new ScanRequest("", "", Array.Empty<string>())).ConfigureAwait(false);
		Percent = 100;
		CurrentModule = null;
		Volatile.Write(ref _findingCount, result.Findings.Count(f => !f.IsDiagnostic));
		return result;
	}

	/// <summary>Sends each queued upload again. One that lands, or that the server refuses for good,
	/// leaves the queue; one that fails again stays for the next start.</summary>
	public Task FlushQueueAsync(CancellationToken ct)
	{
		lock (_gate) return _flush = Task.Run(() => SendQueuedAsync(ct));
	}

	private async Task SendQueuedAsync(CancellationToken ct)
	{
		var items = _queue.Load();
		if (items.Count == 0) return;
		AddLog($"Kuyrukta gönderilmemiş {items.Count} sonuç var; yeniden gönderiliyor…");
		var fingerprint = MachineFingerprint.Compute();
		foreach (var item in items)
		{
			if (!UploadClient.TryValidateServer(item.Server, out var server, out var serverError))
			{
				_queue.Remove(item.Id);
				AddLog("Kuyruktaki sonuç atıldı: " + serverError);
				continue;
			}
			var outcome = await _upload.UploadAsync(server!, item.Code, fingerprint, item.Json, ct).ConfigureAwait(false);
			if (outcome.Success)
			{
				_queue.Remove(item.Id);
				AddLog("Kuyruktaki sonuç gönderildi." + (outcome.ScanId is null ? "" : " Tarama no: " + outcome.ScanId));
			}
			else if (!outcome.Transient)
			{
				_queue.Remove(item.Id);
				AddLog("Kuyruktaki sonuç reddedildi: " + outcome.Message);
			}
			else
			{
				item.LastError = outcome.Message;
				_queue.Save(item);
				AddLog("Kuyruktaki sonuç yine gönderilemedi: " + outcome.Message);
			}
		}
	}

	/// <summary>Writes the finished local scan's JSON artifact, PDF report and evidence package into
	/// the per-user evidence folder; returns the files written.</summary>
	public IReadOnlyList<string> SaveReports()
	{
		var result = LocalResult ?? throw new InvalidOperationException("Kaydedilecek tarama yok.");
		var stem = Path.Combine(AppPaths.EvidenceDirectory, $"renretra-{result.StartedAt:yyyyMMdd-HHmmss}-{result.Id}");
		var written = new List<string>();
		void Write(string path, byte[] data)
		{
			File.WriteAllBytes(path, data);
			written.Add(path);
		}
		Write(stem + ".json", Encoding.UTF8.GetBytes(ReportExporter.ToJson(result)));
		Write(stem + ".pdf", ReportExporter.ToPdf(result));
		Write(stem + "-kanit.zip", ReportExporter.ToEvidenceZip(result));
		return written;
	}

	/// <summary>The page has been seen and has been silent for <paramref name="timeout"/> with no scan
	/// or queue flush running: the launcher may go.</summary>
	public void CheckWatchdog(DateTimeOffset now, TimeSpan timeout)
	{
		lock (_gate)
			if (_lastSeen is { } seen && !Busy && _flush.IsCompleted && now - seen >= timeout)
				_watchdogTripped = true;
	}

	/// <summary>The page asked to exit (its exit button, or it was closed).</summary>
	public void RequestExit()
	{
		lock (_gate) _exitRequestedAt = DateTimeOffset.UtcNow;
	}

	/// <summary>The app window was closed by the user.</summary>
	public void NotifyWindowClosed() => _windowClosed = true;

	public bool ShouldExit(DateTimeOffset now)
	{
		lock (_gate)
			return _windowClosed || _watchdogTripped ||
				(_exitRequestedAt is { } asked && !(_lastSeen > asked) && now - asked >= ExitGrace);
	}

	/// <summary>Waits for the scan or upload under way, and for the queue's flush; a flush that was
	/// cancelled or failed does not fail the wait (WhenAny).</summary>
	public Task WaitAsync()
	{
		lock (_gate) return Task.WhenAll(_work, Task.WhenAny(_flush));
	}

	private void AddLog(string line)
	{
		lock (_gate) _log.Add(line);
	}
}
