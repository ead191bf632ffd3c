/*
 * Runs a set of scan modules in parallel against one shared context and builds a single scan
 * result from their findings. ScanContext holds the signature database, options, whitelist, hasher
 * and a lazily captured process list that all modules share, plus a queue of file-activity records
 * and the log and finding events. ScanEngine.RunAsync picks the requested modules, throttles them
 * with a semaphore and runs each through RunModuleAsync, which applies a per-module timeout with a
 * grace period and keeps partial findings. Once every module has finished, findings are
 * consolidated, sorted, optionally tiered with Java process context, scored and returned with the
 * file-activity summary.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using McScanner.Signatures;

namespace McScanner.Core;

/// <summary>
/// Paylaşılan tarama durumu. Modüller sistemi tekrar tekrar sormak zorunda kalmasın diye
/// (özellikle süreç listesi ve dosya özetleri) önbellekleme burada yapılır.
/// </summary>
public sealed class ScanContext
{
    /// <summary>
    /// Cached capture task, created once under _gate and shared by every caller for the life of the
    /// context. A faulted capture is kept, so later calls see the same fault.
    /// </summary>
    private Task<IReadOnlyList<Native.ProcessInfo>>? _processes;
    /// <summary>
    /// Guards both the one-time creation of _processes and appends to _fileActivityNote.
    /// </summary>
    private readonly object _gate = new();

    private readonly ConcurrentQueue<FileActivityRecord> _fileActivity = new();
    /// <summary>
    /// Accumulates the totalSeen values passed to SetFileActivityStats, separately from how many
    /// records were actually enqueued.
    /// </summary>
    private int _fileActivityTotal;
    private string _fileActivityNote = "";

    public ScanContext(SignatureDatabase signatures, ScanOptions? options = null, Whitelist? whitelist = null)
    {
        Signatures = signatures ?? throw new ArgumentNullException(nameof(signatures));
        Options = options ?? new ScanOptions();
        Whitelist = whitelist ?? Whitelist.CreateDefault();
        // Built from the resolved options, so a null options argument gives the default size
        // limit.
        Hasher = new Native.FileHasher(Options.MaxHashFileSize);
        // Evaluated once at construction and reused for the whole scan.
        IsElevated = Native.PrivilegeInfo.IsElevated();
    }

    public SignatureDatabase Signatures { get; }
    public ScanOptions Options { get; }
    public Whitelist Whitelist { get; }
    public Native.FileHasher Hasher { get; }
    public bool IsElevated { get; }

    /// <summary>Test ve benzetim için süreç listesi sağlayıcısı; yoksa süreç anlık görüntüsü alınır.</summary>
    public Func<IReadOnlyList<Native.ProcessInfo>>? ProcessProvider { get; set; }

    public Native.AuthenticodeVerifier Authenticode { get; } = new();

    // ----- ilerleme --------------------------------------------------------

    public event Action<Finding>? FindingReported;
    public event Action<ScanLogEntry>? LogWritten;

    public void Log(string moduleId, string level, string message)
    {
        // The handler is copied to a local so a concurrent unsubscribe cannot turn it null between
        // the check and the call.
        var handler = LogWritten;
        if (handler is null) return;
        try { handler(new ScanLogEntry { ModuleId = moduleId, Level = level, Message = message }); }
        catch { /* dinleyici hatası taramayı durdurmaz */ }
    }

    public void ReportFinding(Finding finding)
    {
        // Same local-copy pattern as Log; a listener exception is swallowed and the finding is not
        // reported again.
        var handler = FindingReported;
        if (handler is null) return;
        try { handler(finding); }
        catch { }
    }

    // ----- süreçler --------------------------------------------------------

    public Task<IReadOnlyList<Native.ProcessInfo>> GetProcessesAsync(CancellationToken ct)
    {
        // The lock ensures concurrent modules create only one capture task. CancellationToken.None
        // keeps one caller's cancellation from cancelling the shared capture. A provider that
        // returns null falls back to a real snapshot.
        lock (_gate)
            _processes ??= Task.Run(() => ProcessProvider?.Invoke() ?? Native.ProcessSnapshot.Capture(), CancellationToken.None);
        // WaitAsync lets each caller stop waiting on its own token while the shared task keeps
        // running for the others.
        return _processes.WaitAsync(ct);
    }

    public async Task<IReadOnlyList<Native.ProcessInfo>> GetJavaProcessesAsync(CancellationToken ct)
    {
        var processes = await GetProcessesAsync(ct).ConfigureAwait(false);
        // Filters a fresh list on each call using the current options. The underlying snapshot is
        // not captured again.
        return processes.Where(p => p.IsJava(Options)).ToList();
    }

    // ----- dosya etkinliği ---------------------------------------------------

    public void AddFileActivity(FileActivityRecord record) => _fileActivity.Enqueue(record);

    public void SetFileActivityStats(int totalSeen, string note)
    {
        // Totals are added atomically, and a call with an empty note still adds its count.
        Interlocked.Add(ref _fileActivityTotal, totalSeen);
        // Non-empty notes are joined with a space, so notes "a" then "b" give "a b".
        if (!string.IsNullOrEmpty(note))
            lock (_gate) _fileActivityNote = _fileActivityNote.Length == 0 ? note : _fileActivityNote + " " + note;
    }

    public FileActivitySummary? BuildFileActivitySummary()
    {
        // Takes a snapshot array so records enqueued during the build do not change the selection.
        var items = _fileActivity.ToArray();
        // Returns null only when no record, no total and no note were ever supplied.
        if (items.Length == 0 && _fileActivityTotal == 0 && string.IsNullOrEmpty(_fileActivityNote))
            return null;

        // Keeps at least one row even if the option is zero or negative.
        var limit = Math.Max(1, Options.MaxFileActivityRows);
        // Suspicious records are selected first, then the kept rows are re-sorted by time alone.
        // With limit 2 and records A (suspicious, 10:00), B (normal, 12:00) and C (suspicious,
        // 09:00), A and C are kept and shown as A then C.
        var ordered = items
            .OrderByDescending(i => i.Suspicious)     // şüpheli kayıtlar önce gelsin
            .ThenByDescending(i => i.Time)
            .Take(limit)
            .OrderByDescending(i => i.Time)           // gösterimse zamana göre
            .ToList();

        // Total is the larger of the reported total and the queued count. Truncated is set when
        // either exceeds the rows shown. For example, totalSeen 50 with 3 queued records and limit
        // 2 gives Total 50, Shown 2, Truncated true.
        return new FileActivitySummary
        {
            Total = Math.Max(_fileActivityTotal, items.Length),
            Shown = ordered.Count,
            Truncated = items.Length > ordered.Count || _fileActivityTotal > ordered.Count,
            WindowHours = Options.RecentWindow.TotalHours,
            Note = _fileActivityNote,
            Items = ordered,
        };
    }
}

/// <summary>
/// Modülleri paralel çalıştırır; bir modülün hatası ya da zaman aşımı diğerlerini bozmaz.
/// İptal ve zaman aşımında <see cref="IPartialResultSource.Snapshot"/> ile o ana kadarki
/// bulgular korunur.
/// </summary>
public sealed class ScanEngine
{
    private readonly ScanContext _context;
    private readonly List<IScanModule> _modules;

    public ScanEngine(ScanContext context, IEnumerable<IScanModule> modules)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // Materialized once so the module set stays fixed across runs.
        _modules = modules?.ToList() ?? throw new ArgumentNullException(nameof(modules));
    }

    public IReadOnlyList<IScanModule> Modules => _modules;

    /// <summary>
    /// Raised from worker threads when a module starts and when it finishes, so handlers may run
    /// concurrently.
    /// </summary>
    public event Action<ScanProgress>? Progress;

    /// <summary>
    /// İptal / zaman aşımı sinyalinden sonra modüle bu süre kadar daha çalışma payı verilir.
    /// Kooperatif olmayan bir işlem yine de tarama sonucunu geciktiremez.
    /// </summary>
    public TimeSpan TimeoutGrace { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Informational version with any "+" build suffix removed, for example "2.3.1+abc" becomes
    /// "2.3.1". Otherwise it uses the first three parts of the assembly version, and otherwise
    /// "1.0.0".
    /// </summary>
    public static string Version { get; } =
        typeof(ScanEngine).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
        ?? typeof(ScanEngine).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public async Task<ScanResult> RunAsync(ScanRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var ids = request.ModuleIds;
        // A null or empty id list selects every module. Matching ignores case, and unknown ids
        // match nothing.
        var active = _modules.Where(m => ids is null || ids.Count == 0 || ids.Contains(m.Id, StringComparer.OrdinalIgnoreCase)).ToList();

        var result = new ScanResult
        {
            PlayerName = request.PlayerName ?? "",
            CaseNote = request.CaseNote ?? "",
            StartedAt = DateTimeOffset.Now,
            MachineName = Environment.MachineName,
            UserName = Environment.UserDomainName + "\\" + Environment.UserName,
            IsElevated = _context.IsElevated,
            ScannerVersion = Version,
            SignatureCount = _context.Signatures.Count,
        };
        // The request's id replaces the default result id only when it is not blank.
        if (!string.IsNullOrWhiteSpace(request.ScanId)) result.Id = request.ScanId!;

        // Kept index-aligned with active; RunOne finds its own record through that index.
        var infos = active.Select(m => new ModuleRunInfo { Id = m.Id, Name = m.Name, Category = m.Category, Status = ModuleRunStatus.Pending }).ToList();
        result.Modules = infos;

        var collected = new ConcurrentBag<Finding>();
        // Shared finish counter, incremented with Interlocked and read with Volatile from other
        // threads.
        var completed = 0;
        var total = active.Count;

        _context.Log("ENGINE", "info", $"Tarama başladı: {total} modül, {_context.Signatures.Count} imza, yönetici: {(_context.IsElevated ? "evet" : "hayır")}.");

        // Limits the number of modules running at once, with at least one allowed.
        using var throttle = new SemaphoreSlim(Math.Max(1, _context.Options.MaxParallelModules));

        async Task RunOne(IScanModule module, int index)
        {
            var info = infos[index];
            // Tracks whether the semaphore was actually taken. If ct cancels the wait, finally
            // must not release a slot it never held.
            var acquired = false;
            try
            {
                await throttle.WaitAsync(ct).ConfigureAwait(false);
                acquired = true;
                // The count is passed as a delegate so the start event reports how many modules
                // have finished by then.
                var findings = await RunModuleAsync(result.Id, module, info, total, () => Volatile.Read(ref completed), ct).ConfigureAwait(false);
                foreach (var finding in findings) collected.Add(finding);
            }
            catch (OperationCanceledException) { info.Status = ModuleRunStatus.Cancelled; }
            catch (Exception ex)
            {
                info.Status = ModuleRunStatus.Failed;
                info.Error = ex.Message;
                _context.Log(module.Id, "error", $"Motor hatası: {ex}");
            }
            finally
            {
                if (acquired) throttle.Release();
                // Counted in finally so cancelled and failed modules still advance progress. With
                // 3 modules, the second to finish reports 2 * 100 / 3 = 66.
                var done = Interlocked.Increment(ref completed);
                Raise(new ScanProgress
                {
                    ScanId = result.Id,
                    Completed = done,
                    Total = total,
                    Percent = total == 0 ? 100 : done * 100 / total,
                    ModuleId = module.Id,
                    ModuleName = module.Name,
                    Status = info.Status,
                    DurationMs = info.DurationMs,
                    FindingCount = info.FindingCount,
                });
            }
        }

        // CancellationToken.None makes every RunOne start even after cancellation, so each one
        // marks itself Cancelled at the throttle. WhenAll does not throw because RunOne catches
        // all exceptions.
        await Task.WhenAll(active.Select((m, i) => Task.Run(() => RunOne(m, i), CancellationToken.None)).ToArray()).ConfigureAwait(false);

        // Real findings come before diagnostics, followed by higher severity, then the module's
        // numeric order, then title.
        result.Findings = FindingConsolidator.Consolidate(collected.ToList(), Native.MinecraftLocator.GameRoots(_context.Options))
            .OrderBy(f => f.IsDiagnostic).ThenByDescending(f => f.Severity).ThenBy(f => ModuleOrder(f.ModuleId)).ThenBy(f => f.Title, StringComparer.CurrentCulture)
            .ToList();

        // Evidence tiering runs only when the option is enabled.
        if (_context.Options.EvidenceTiering)
            await ApplyTiersAsync(result.Findings).ConfigureAwait(false);

        // Weights come from all registered modules, not just the active ones. For a duplicated id,
        // the first module's weight is used.
        var weights = _modules.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First().SeverityWeight);
        result.Score = ScoreCalculator.Calculate(result.Findings, weights);
        result.Indications = IndicationBuilder.Build(result);
        result.FileActivity = _context.BuildFileActivitySummary();
        result.FinishedAt = DateTimeOffset.Now;
        // Reflects only the caller's token at finish time; module timeouts do not set it.
        result.Cancelled = ct.IsCancellationRequested;
        _context.Log("ENGINE", "info", $"Tarama {(result.Cancelled ? "iptal edildi" : "tamamlandı")}: skor {result.Score.Score} ({result.Score.VerdictLabelOrEmpty()}), {result.Findings.Count(f => !f.IsDiagnostic)} bulgu, {(result.FinishedAt - result.StartedAt).TotalSeconds:F1} sn.");
        return result;
    }

    /// <summary>Tek bir modülü sınırları uygular: zaman aşımı, kooperatif iptal ve anlık görüntü.</summary>
    private async Task<IReadOnlyList<Finding>> RunModuleAsync(string scanId, IScanModule module, ModuleRunInfo info, int total, Func<int> completed, CancellationToken ct)
    {
        // Marks the module Running and sends a start event before any work begins.
        info.Status = ModuleRunStatus.Running;
        Raise(new ScanProgress { ScanId = scanId, Completed = completed(), Total = total, Percent = total == 0 ? 100 : completed() * 100 / total, ModuleId = module.Id, ModuleName = module.Name, Status = ModuleRunStatus.Running });
        _context.Log(module.Id, "info", $"{module.Name} başladı.");

        var timeout = _context.Options.ModuleTimeout;
        var stopwatch = Stopwatch.StartNew();

        // The linked source fires either on the caller's token or after ModuleTimeout, whichever
        // comes first.
        using var moduleSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        moduleSource.CancelAfter(timeout);

        // RunAsync her zaman görev döndürsün diye Task.Run içine alınır; böylece senkron
        // çalışan bir modül de zaman aşımı kurallarına dahil olur.
        var work = Task.Run(() => module.RunAsync(moduleSource.Token), CancellationToken.None);
        // This delay never completes normally. It ends only when moduleSource cancels, so it
        // serves as the stop signal for WhenAny.
        var stopRequested = Task.Delay(Timeout.InfiniteTimeSpan, moduleSource.Token);
        var first = await Task.WhenAny(work, stopRequested).ConfigureAwait(false);
        // When the stop signal wins, the engine waits at most TimeoutGrace longer. The total wait
        // is therefore bounded by the timeout plus the grace.
        if (!ReferenceEquals(first, work))
        {
            // İptal/zaman aşımı: işin son bir kısa pay daha tamamlanmasına izin ver.
            await Task.WhenAny(work, Task.Delay(TimeoutGrace)).ConfigureAwait(false);
        }

        var produced = new List<Finding>();
        // Output is taken only from a successful run, and a null result counts as empty.
        if (work.IsCompletedSuccessfully)
        {
            produced.AddRange(work.Result ?? Array.Empty<Finding>());
            info.Status = ModuleRunStatus.Completed;
        }
        else
        {
            // Cancellation-based faults, cancelled tasks and tasks still running all fall through
            // to the cancel/timeout branch below.
            if (work.IsFaulted && work.Exception?.GetBaseException() is not OperationCanceledException)
            {
                var ex = work.Exception!.GetBaseException();
                info.Status = ModuleRunStatus.Failed;
                info.Error = ex.GetType().Name + ": " + ex.Message;
                produced.AddRange(Partial(module));
                produced.Add(DiagnosticFinding(module, "Modül hatası", $"{module.Name} beklenmeyen bir hatayla durdu; diğer modüller etkilenmedi. {info.Error}", ex.ToString()));
                _context.Log(module.Id, "error", $"{module.Name} hata verdi: {info.Error}");
            }
            else
            {
                // Görev hâlâ çalışıyor olabilir; sonradan gelen hata gözlenmemiş kalmasın.
                if (!work.IsCompleted)
                    _ = work.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                // Uses whatever the module exposes through Snapshot, if it implements
                // IPartialResultSource.
                produced.AddRange(Partial(module));
                // The caller's token tells a user cancellation apart from the module's own timer.
                if (ct.IsCancellationRequested)
                {
                    info.Status = ModuleRunStatus.Cancelled;
                    _context.Log(module.Id, "warn", $"{module.Name} iptal edildi.");
                }
                else
                {
                    info.Status = ModuleRunStatus.TimedOut;
                    info.Error = $"Zaman aşımı ({timeout.TotalSeconds:F0} sn)";
                    produced.Add(DiagnosticFinding(module, "Modül zaman aşımı", $"{module.Name} {timeout.TotalSeconds:F0} saniyede tamamlanamadı; o ana kadarki bulgular korundu.", null));
                    _context.Log(module.Id, "warn", $"{module.Name} zaman aşımına uğradı.");
                }
            }
        }

        stopwatch.Stop();

        // Normalization runs before deduplication, so missing ids and fingerprints are filled in
        // first.
        foreach (var finding in produced) Normalize(module, finding);
        // Keeps the first finding for each Id, which puts partial results ahead of the diagnostic
        // added after them.
        var distinct = produced.GroupBy(f => f.Id).Select(g => g.First()).ToList();
        info.DurationMs = stopwatch.ElapsedMilliseconds;
        // Diagnostics are excluded from the count; suppressed findings are still counted.
        info.FindingCount = distinct.Count(f => !f.IsDiagnostic);

        if (info.Status == ModuleRunStatus.Completed)
            _context.Log(module.Id, "info", $"{module.Name} tamamlandı: {info.FindingCount} bulgu, {info.DurationMs} ms.");
        return distinct;
    }

    private async Task ApplyTiersAsync(List<Finding> findings)
    {
        var javaPids = new HashSet<int>();
        var javaModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Runs with CancellationToken.None, so tiering still gathers context after the scan
            // was cancelled.
            foreach (var p in await _context.GetJavaProcessesAsync(CancellationToken.None).ConfigureAwait(false))
            {
                javaPids.Add(p.Pid);
                // A process that exited, is denied or cannot be inspected is skipped, but its pid
                // stays in javaPids.
                try
                {
                    using var process = Process.GetProcessById(p.Pid);
                    foreach (ProcessModule module in process.Modules)
                    {
                        if (module.FileName is not null) javaModules.Add(module.FileName);
                        // Each ProcessModule is disposed after its path is read.
                        module.Dispose();
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _context.Log("ENGINE", "warn", "Bağlam çözümü için süreç listesi alınamadı: " + ex.Message); }

        // For example, a six-hour SessionWindow at 14:00 gives a session start of 08:00.
        var sessionStart = DateTimeOffset.Now - _context.Options.SessionWindow;
        var session = new SessionEvidence();
        // Only M8 and M9 findings with an event time inside the window add their evidence paths to
        // the session.
        foreach (var finding in findings)
            if ((finding.ModuleId is "M8" or "M9") && finding.EventTime is { } t && t >= sessionStart)
                session.Add(finding.Evidence.Path);

        var resolver = new FindingContextResolver();
        var context = new FindingContext
        {
            JavaPids = javaPids,
            JavaModulePaths = javaModules,
            GameRoots = Native.MinecraftLocator.GameRoots(_context.Options),
            SessionStart = sessionStart,
            Session = session,
        };
        // Findings are resolved one after another against the same shared context.
        foreach (var finding in findings)
            await resolver.ResolveAsync(finding, context).ConfigureAwait(false);
    }

    private static IReadOnlyList<Finding> Partial(IScanModule module)
    {
        // Modules without IPartialResultSource, or with a null snapshot, contribute nothing.
        try { return (module as IPartialResultSource)?.Snapshot() ?? Array.Empty<Finding>(); }
        catch { return Array.Empty<Finding>(); } // anlık görüntü de hata verirse başka bir kayıp olmasın
    }

    /// <summary>Modülün boş bıraktığı tanımlayıcıları doldurur ve yerleşik beyaz listeyi uygular.</summary>
    private void Normalize(IScanModule module, Finding finding)
    {
        // Only empty identifiers are filled; values the module set itself are kept.
        if (string.IsNullOrEmpty(finding.ModuleId)) finding.ModuleId = module.Id;
        if (string.IsNullOrEmpty(finding.Category)) finding.Category = module.Category;
        if (string.IsNullOrEmpty(finding.Fingerprint)) finding.Fingerprint = Fingerprints.Compute(finding);
        // The whitelist is checked only for findings that are not already suppressed and are not
        // diagnostics. A null reason leaves the finding visible.
        if (!finding.Suppressed && !finding.IsDiagnostic)
        {
            var reason = _context.Whitelist.Check(finding);
            if (reason is not null) { finding.Suppressed = true; finding.SuppressReason = reason; }
        }
    }

    /// <summary>
    /// Engine-made diagnostics use Info severity, and their raw evidence falls back to the
    /// description.
    /// </summary>
    private static Finding DiagnosticFinding(IScanModule module, string title, string description, string? raw) => new()
    {
        ModuleId = module.Id, Title = title, Description = description, Category = Categories.Diagnostic,
        Severity = Signatures.Severity.Info, IsDiagnostic = true, Evidence = new Evidence { Raw = raw ?? description },
    };

    /// <summary>
    /// Parses the digits after the first character, so "M12" gives 12. Ids like "ENGINE" or "M"
    /// give int.MaxValue and sort last.
    /// </summary>
    private static int ModuleOrder(string moduleId) => moduleId.Length > 1 && int.TryParse(moduleId.AsSpan(1), out var n) ? n : int.MaxValue;

    private void Raise(ScanProgress progress)
    {
        // Same local-copy and exception-swallowing pattern as the context's Log.
        var handler = Progress;
        if (handler is null) return;
        try { handler(progress); } catch { }
    }
}

internal static class ScoreResultExtensions
{
    /// <summary>
    /// Returns an empty label when the score or its label is null, which keeps the final log line
    /// null-safe.
    /// </summary>
    public static string VerdictLabelOrEmpty(this ScoreResult? score) => score?.VerdictLabel ?? "";
}
