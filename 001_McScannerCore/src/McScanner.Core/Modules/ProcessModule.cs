/*
 * Scans running processes for known tools and suspicious executables. It first indexes processes
 * by PID, then gathers presence, signature, SHA-256 and path zone once per distinct executable
 * path in parallel under a time budget. Each process is then checked against name, path and
 * command-line signatures, hash signatures and analyzer verdicts. The file facts dictionary must
 * exist before the per-process loop, because both that loop and the closing summary read it by
 * path. Processes with unreadable paths are counted and reported as a diagnostic only when not
 * elevated, and a summary diagnostic ends the run.
 */
using System.Collections.Concurrent;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Modules;

/// <summary>
/// Çalışan süreçleri süreç imzalarına (ad, yol, komut satırı) ve dosya hash'lerine karşı eşler,
/// çalıştırılabilir dosyaların imza, konum ve disk durumunu değerlendirir. Yolu okunamayan
/// süreçleri ve taramanın özetini tanı bulgusu olarak raporlar.
/// </summary>
public sealed class ProcessModule : ScanModuleBase
{
    public ProcessModule(ScanContext context) : base(context) { }

    public override string Id => "M2";
    public override string Name => "Süreç Taraması";
    public override string Category => "Süreç";
    public override int SeverityWeight => 100;

    /// <summary>
    /// Süreç dosyalarının imza ve hash incelemesi için toplam zaman bütçesi. Bütçe dolunca
    /// kalan dosyalar atlanır ve bu bir tanı bulgusuyla belirtilir.
    /// </summary>
    private static readonly TimeSpan FileWorkBudget = TimeSpan.FromSeconds(50);

    /// <summary>
    /// Shared fallback used when a file was not inspected: missing from disk, a directory, skipped
    /// by the budget, or absent from the facts.
    /// </summary>
    private static readonly SignatureInfo UnknownSignature =
        new(SignatureState.Unknown, null, false);

    /// <summary>Yolu olmadan çalışan Windows çekirdek süreçleri.</summary>
    private static readonly HashSet<string> PathlessSystemNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "System Idle Process", "Registry", "Memory Compression",
        "MemCompression", "Secure System", "vmmem", "vmmemWSL", "vmmemCmZygote"
    };

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var processes = await Context.GetProcessesAsync(ct).ConfigureAwait(false);
        Log($"{processes.Count} süreç inceleniyor.", "info");

        // Indexer assignment instead of Add, so a duplicate PID keeps the last entry rather than
        // throwing.
        var byPid = new Dictionary<int, ProcessInfo>();
        foreach (var process in processes)
        {
            byPid[process.Pid] = process;
        }

        // Collected before the loop so every process with a path can look up its facts by path
        // without re-hashing shared executables.
        var facts = await CollectFileFactsAsync(processes, ct).ConfigureAwait(false);

        // Kendi sürecimiz ve Dashboard süreci taranmaz.
        var selfPid = Environment.ProcessId;
        int considered = 0, pathLess = 0;
        var unresolved = new List<string>();

        foreach (var process in processes)
        {
            ct.ThrowIfCancellationRequested();

            // Excluded processes are skipped before considered is incremented, so they never
            // appear in the summary count.
            if (process.Pid == selfPid
                || process.Name.Equals("McScanner.Dashboard.exe", StringComparison.OrdinalIgnoreCase)
                || process.Name.Equals("mcscanner.exe", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            considered++;
            var parent = ResolveParent(process, byPid);
            var eventTime = ToEventTime(process.StartTime);

            FileFacts? file = null;
            // The facts dictionary is case-insensitive like the path list it came from; if the
            // lookup fails, file stays null and later steps fall back to unknown values.
            if (!string.IsNullOrWhiteSpace(process.Path))
            {
                facts.TryGetValue(process.Path, out file);
            }
            else if (process.Pid > 4 && !PathlessSystemNames.Contains(process.NameWithoutExtension))
            {
                // Only PIDs above 4 whose name is not in PathlessSystemNames are counted; the
                // sample list stops at 10 entries while the count keeps growing.
                pathLess++;
                if (unresolved.Count < 10)
                {
                    unresolved.Add($"{process.Name} ({process.Pid})");
                }
            }

            // Each signature entry yields at most one finding per process, tagged with the first
            // field that matched, in the order name, path, command line.
            foreach (var (entry, matchedField) in MatchProcessSignatures(process))
            {
                AddSignature(
                    entry,
                    $"Bilinen araç/hile süreci çalışıyor: {entry.Client} ({process.Name})",
                    $"Sürecin {matchedField} alanı '{entry.Match}' imzasıyla eşleşti. {entry.Note}",
                    BuildEvidence(process, parent, file).With("eslesen_alan", matchedField),
                    eventTime);
            }

            // Yol/AD imzasıyla eşleşmeyen bir süreç de DOSYA İÇERİĞİ hash'iyle yakalanabilsin
            // (yeniden adlandırma eşleşmeyi bozmasın).
            var hashEntry = Signatures.MatchHash(file?.Sha256);
            // The hash check runs independently of the name checks, so a renamed binary is still
            // caught, and a process can get both kinds of finding.
            if (hashEntry is not null)
            {
                AddSignature(
                    hashEntry,
                    $"Bilinen dosya hash'i çalışıyor: {hashEntry.Client} ({process.Name})",
                    $"Çalışan dosyanın SHA-256 değeri imza veritabanındaki bir kayıtla birebir eşleşti. {hashEntry.Note}",
                    BuildEvidence(process, parent, file),
                    eventTime);
            }

            // Missing facts become Unknown signature, Other zone and Unknown presence, so the
            // analyzer always receives concrete values.
            var info = file?.Signature ?? UnknownSignature;
            var zone = file?.Zone ?? PathZone.Other;
            var presence = file?.Presence ?? FilePresence.Unknown;
            // The whitelist flag is also true for any path containing \WindowsApps\, regardless of
            // process name.
            foreach (var verdict in ProcessAnalyzer.Evaluate(
                process, info, zone, presence,
                Context.Whitelist.IsTrustedSigner(info.Signer),
                Context.Whitelist.IsProcessWhitelisted(process.Name)
                    || (process.Path?.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) ?? false),
                parent, process.IsJava(Options)))
            {
                Add(verdict.Severity, verdict.Title, verdict.Description,
                    BuildEvidence(process, parent, file).With("kod", verdict.Code),
                    category: "Süreç", eventTime: eventTime);
            }
        }

        // With elevation, unreadable paths are not reported here; they still appear in the
        // summary's pathless count.
        if (pathLess > 0 && !Context.IsElevated)
        {
            Diagnostic(
                "Bazı süreçlerin dosya yolu okunamadı",
                $"{pathLess} sürecin çalıştırılabilir yolu alınamadı (yönetici yetkisi olmadan korumalı ve başka kullanıcılara ait süreçler okunamaz). Örnekler: {string.Join(", ", unresolved)}.");
        }

        AddSummary(considered, pathLess, facts);
    }

    /// <summary>
    /// Sürecin adını, yolunu ve komut satırını süreç imzalarına karşı eşler.
    /// Aynı kayıt birden çok alanla eşleşse (örn. hem yol hem ad) tek kez döner.
    /// </summary>
    private IEnumerable<(SignatureEntry Entry, string Field)> MatchProcessSignatures(ProcessInfo process)
    {
        // Deduplication is by entry Id, ignoring case. An entry matching both name and path is
        // returned once, labelled "ad".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fields = new (string Label, string? Value)[]
        {
            ("ad", process.Name),
            ("yol", process.Path),
            ("komut satırı", process.CommandLine),
        };

        foreach (var (label, value) in fields)
        {
            foreach (var entry in Signatures.Match(SignatureType.Process, value))
            {
                if (seen.Add(entry.Id))
                {
                    yield return (entry, label);
                }
            }
        }
    }

    private void AddSummary(int total, int pathless, ConcurrentDictionary<string, FileFacts> facts)
    {
        // Counts are per distinct file, not per process: three processes running the same unsigned
        // executable add one path here.
        var unsigned = facts
            .Where(f => f.Value.Signature.State == SignatureState.Unsigned)
            .Select(f => f.Key)
            .OrderBy(p => p)
            .ToList();
        var invalidSigned = facts.Count(f => f.Value.Signature.State == SignatureState.Invalid);
        var untrustedSigned = facts.Count(f => f.Value.Signature.State == SignatureState.Untrusted);
        var missing = facts.Count(f => f.Value.Presence == FilePresence.Missing);

        // The raw text lists at most 80 sorted paths. With 95 unsigned files, 80 lines are
        // followed by "… (+15)".
        var detail = unsigned.Count == 0
            ? "İmzasız çalışan dosya yok."
            : "İmzasız çalışan dosyalar:" + Environment.NewLine + string.Join(Environment.NewLine, unsigned.Take(80))
              + (unsigned.Count > 80 ? $"{Environment.NewLine}… (+{unsigned.Count - 80})" : "");

        Add(new Finding
        {
            Severity = Severity.Info,
            IsDiagnostic = true,
            Category = "Süreç",
            Title = "Süreç taraması özeti",
            Description =
                $"{total} süreç, {facts.Count} benzersiz çalıştırılabilir dosya incelendi. " +
                $"İmzasız: {unsigned.Count}, geçersiz imzalı: {invalidSigned}, güvenilmeyen sertifikalı: {untrustedSigned}, " +
                $"diskte bulunmayan: {missing}, yolu okunamayan: {pathless}.",
            Evidence = new Evidence { Raw = detail }
                .With("surec_sayisi", total.ToString())
                .With("benzersiz_dosya", facts.Count.ToString())
                .With("imzasiz", unsigned.Count.ToString())
                .With("gecersiz_imza", invalidSigned.ToString())
                .With("yolu_okunamayan", pathless.ToString()),
        });

        Log($"Süreç taraması bitti: {total} süreç, {unsigned.Count} imzasız, {invalidSigned} geçersiz imzalı, {missing} diskte yok.",
            "info");
    }

    /// <summary>
    /// Süreçlerin benzersiz dosyalarını paralel inceler (imza ve SHA-256). Geçen süre
    /// FileWorkBudget'a ulaşınca kalan dosyalar atlanır ve bu bir tanı bulgusuyla raporlanır.
    /// </summary>
    private async Task<ConcurrentDictionary<string, FileFacts>> CollectFileFactsAsync(
        IReadOnlyList<ProcessInfo> processes, CancellationToken ct)
    {
        // Distinct with OrdinalIgnoreCase ensures each file is verified and hashed once, and that
        // every key written below is unique.
        var paths = processes
            .Where(p => !string.IsNullOrWhiteSpace(p.Path))
            .Select(p => p.Path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var facts = new ConcurrentDictionary<string, FileFacts>(StringComparer.OrdinalIgnoreCase);
        var budget = System.Diagnostics.Stopwatch.StartNew();
        int skipped = 0;
        // Parallelism follows the core count within 2..8. One core gives 2 workers, sixteen cores
        // give 8.
        var parallel = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8),
            CancellationToken = ct
        };

        await Parallel.ForEachAsync(paths, parallel, async (path, token) =>
        {
            var presence = ProbePresence(path);
            var signature = UnknownSignature;
            string? sha256 = null;

            if (presence == FilePresence.Exists)
            {
                // The budget is checked only when a file starts, so work already begun still
                // finishes and total time can exceed 50 seconds. Skipped files keep
                // UnknownSignature and a null hash but still record presence and zone.
                if (budget.Elapsed < FileWorkBudget)
                {
                    signature = Context.Authenticode.Verify(path);
                    sha256 = await Context.Hasher.Sha256Async(path, token).ConfigureAwait(false);
                }
                else
                {
                    // Interlocked is needed because the lambda runs on several workers at once.
                    Interlocked.Increment(ref skipped);
                }
            }

            // Every path gets an entry, even when it is missing or skipped, so lookups in the
            // process loop succeed for all non-blank paths.
            facts[path] = new FileFacts(presence, signature, sha256, PathUtil.Classify(path));
        }).ConfigureAwait(false);

        // The counter is read only after ForEachAsync has completed, so no worker is still writing
        // it.
        if (skipped > 0)
        {
            Diagnostic(
                "Süreç dosyası incelemesi kısaltıldı",
                $"Zaman bütçesi ({FileWorkBudget.TotalSeconds:0} sn) dolduğu için {skipped} dosyanın hash ve imza kontrolü atlandı.");
        }

        return facts;
    }

    /// <summary>
    /// Dosyanın diskte var olup olmadığı. Yok ise: sürücü kökü varsa gerçekten silinmiş,
    /// sürücü/share'in kendisi yoksa ulaşılamıyor (çıkarılabilir disk/VM) — bilinmiyor sayılır.
    /// </summary>
    internal static FilePresence ProbePresence(string path)
    {
        try
        {
            // A path that resolves to a directory is not a runnable file, so it is reported as
            // Unknown rather than Exists.
            return (File.GetAttributes(path) & FileAttributes.Directory) != 0
                ? FilePresence.Unknown
                : FilePresence.Exists;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            try
            {
                // For "D:\x.exe", Missing is returned if D:\ exists; if the drive is gone, or the
                // path has no root, the result is Unknown.
                var root = Path.GetPathRoot(path);
                return !string.IsNullOrEmpty(root) && Directory.Exists(root)
                    ? FilePresence.Missing
                    : FilePresence.Unknown;
            }
            catch (ArgumentException)
            {
                return FilePresence.Unknown;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return FilePresence.Unknown;
        }
    }

    private sealed record FileFacts(
        FilePresence Presence,
        SignatureInfo Signature,
        string? Sha256,
        PathZone Zone);

    /// <summary>
    /// Üst süreci PPID ile bulur. Üst süreç çocuktan 2 sn'den daha geç başladıysa
    /// (PID yeniden kullanılmış) bilinmiyor sayılır.
    /// </summary>
    private static ProcessInfo? ResolveParent(ProcessInfo process, Dictionary<int, ProcessInfo> byPid)
    {
        // A non-positive PPID or a process listed as its own parent has no usable parent.
        if (process.ParentPid <= 0 || process.ParentPid == process.Pid)
        {
            return null;
        }

        if (!byPid.TryGetValue(process.ParentPid, out var parent))
        {
            return null;
        }

        // If either start time is unknown, the timing check is skipped and the PID match is
        // accepted.
        if (parent.StartTime is { } parentStart && process.StartTime is { } childStart)
        {
            // There is a 2-second tolerance. With a child started at 10:00:00, a parent started at
            // 10:00:03 is rejected, while one at 10:00:01.5 is accepted.
            if (parentStart > childStart.AddSeconds(2))
            {
                return null;
            }
        }

        return parent;
    }

    /// <summary>
    /// When the parent is unresolved, ust_surec still records the raw PPID. The konum key is filled
    /// only when file facts exist.
    /// </summary>
    private static Evidence BuildEvidence(ProcessInfo process, ProcessInfo? parent, FileFacts? file) =>
        new Evidence
        {
            Path = string.IsNullOrWhiteSpace(process.Path) ? null : process.Path,
            Sha256 = file?.Sha256,
            SignatureStatus = file?.Signature.Display,
            Signer = file?.Signature.Signer,
            Pid = process.Pid,
            Raw = Analysis.ProcessAnalyzer.BuildRaw(process, parent),
        }
        .With("ust_surec", parent is not null ? $"{parent.Name} (PID {parent.Pid})" : $"PID {process.ParentPid} (çalışmıyor/bilinmiyor)")
        .With("ust_surec_yolu", parent?.Path)
        .With("kullanici", process.User)
        .With("oturum", process.SessionId.ToString())
        .With("baslangic", process.StartTime?.ToString("yyyy-MM-dd HH:mm:ss"))
        .With("konum", file is not null ? Analysis.ProcessAnalyzer.ZoneLabel(file.Zone) : null);

    private static DateTimeOffset? ToEventTime(DateTime? start)
    {
        // Missing start times and years before 1980 yield no event time.
        if (start is null || start.Value.Year < 1980)
        {
            return null;
        }

        try
        {
            // Unspecified-kind values are treated as local time. The DateTimeOffset constructor
            // throws an ArgumentException subtype when the resulting UTC value is out of range,
            // which returns null here.
            return new DateTimeOffset(start.Value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(start.Value, DateTimeKind.Local)
                : start.Value);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
