/*
 * For each running java.exe or javaw.exe process, opens a handle and cross-checks three views of
 * its memory: the loader's module list (read before and after the memory-map walk, then merged),
 * the mapped regions grouped into images, and the files on disk. Modules are checked in parallel
 * for signature, hash and placement. The same snapshot then feeds separate passes for executable
 * images missing from the loader list, PE headers in private executable allocations, RWX sections
 * inside images, thread start addresses and an integrity check. A final informational finding
 * summarises the counts and elapsed time. PE bytes are cached per path behind a lock, and driver
 * store folders are cached statically.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;
using Microsoft.Win32.SafeHandles;

namespace McScanner.Core.Modules;

/// <summary>
/// Oyun sürecinin belleğini üç farklı kaynakla çapraz doğrular:
/// Windows loader (PEB) modül listesi, sürecin kendi bellek tablosu ve diskteki PE başlığı.
/// Gizlenmiş modül, başlığı silinmiş DLL, ayırma tabanı ile modül tabanı uyuşmazlığı, RWX bölüm,
/// private belleğe elle eşlenmiş (manual map) PE ve modül dışında başlayan thread bu yolla bulunur.
/// </summary>
public sealed partial class InjectionModule : ScanModuleBase
{
    /// <summary>private bellek taraması: en çok bu kadar ayırma incelenir.</summary>
    private const int MaxAllocationsInspected = 4096;
    /// <summary>Ayırma başına en çok bu kadar bölge incelenir.</summary>
    private const int MaxRegionsPerAllocation = 64;
    /// <summary>
    /// Caps how many evidence lines are joined into a finding's Raw text; the full count still goes
    /// into extras such as "adet" or "thread_sayisi", so Raw can show 20 of 35 hits while the count
    /// says 35.
    /// </summary>
    private const int MaxListed = 20;
    /// <summary>
    /// Upper bound for one header probe and also the size of the single reusable probe buffer, so
    /// every ReadProbe length must stay at or below this value.
    /// </summary>
    private const int HeaderProbeBytes = 8192;
    /// <summary>
    /// Fallback read size in ReadProbe when the full probe read comes back short.
    /// </summary>
    private const int PageSize = 4096;

    /// <summary>
    /// Static and filled lazily by IsInDriverStore, so every instance shares one directory list for
    /// the life of the process; an IO or access failure leaves it as an empty array, and later
    /// calls then return false without scanning again.
    /// </summary>
    private static string[]? _driverStoreDirs;

    /// <summary>
    /// One entry per distinct file path, merging the mapped-image view and the loader view;
    /// InLoader and InMapped record which source saw the path, Base is the first base recorded for
    /// it, and HasExecutable is ORed across every image with that path.
    /// </summary>
    private sealed class ModuleRecord
    {
        public string Path = "";
        public long Base;
        public bool InLoader;
        public bool InMapped;
        public bool HasExecutable;
    }

    public InjectionModule(ScanContext context) : base(context) { }

    public override string Id => "M3";
    public override string Name => "Enjeksiyon & Modül Analizi";
    public override string Category => Categories.Injection;
    public override int SeverityWeight => 100;
    /// <summary>
    /// Runs without elevation; when a target refuses OpenProcess, AnalyzeProcessAsync reports a
    /// diagnostic and moves on to the next process instead of failing the module.
    /// </summary>
    public override bool RequiresAdmin => false;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Zero Java processes is not an error: a diagnostic explains why nothing was analysed and
        // the method returns early.
        var javaProcesses = await Context.GetJavaProcessesAsync(ct).ConfigureAwait(false);
        if (javaProcesses.Count == 0)
        {
            Diagnostic("Java süreci bulunamadı", "java.exe / javaw.exe çalışmıyor; enjeksiyon ve modül analizi atlandı.");
            return;
        }

        // Resolved once and reused for every process, because the roots come from options and not
        // from the process itself.
        var gameRoots = ResolveGameRoots();

        foreach (var process in javaProcesses)
        {
            // Cancellation is checked between processes; processes are analysed one after another,
            // not in parallel.
            ct.ThrowIfCancellationRequested();
            try
            {
                // The filter lets OperationCanceledException and any exception IsBenign rejects
                // escape, while benign failures turn into a per-process diagnostic so the
                // remaining processes are still analysed.
                await AnalyzeProcessAsync(process, gameRoots, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && IsBenign(ex))
            {
                Diagnostic($"Süreç analiz edilemedi: {process.Name} (PID {process.Pid})",
                    Describe(ex), process.Path);
            }
        }
    }

    private IReadOnlyList<string> ResolveGameRoots()
    {
        // Whatever roots were added before a failure are kept; an empty list simply makes every
        // InGameRoot check false.
        var roots = new List<string>();
        try
        {
            roots.AddRange(MinecraftLocator.GameRoots(Options));
            var defaultRoot = MinecraftLocator.DefaultRoot(Options);
            if (!string.IsNullOrEmpty(defaultRoot)) roots.Add(defaultRoot);
        }
        catch (Exception ex) when (IsBenign(ex))
        {
            Log("Oyun dizinleri çözümlenemedi: " + ex.Message, "warn");
        }
        // Case-insensitive dedupe, so "C:\Games\mc" and "c:\games\MC" collapse into one root.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task AnalyzeProcessAsync(ProcessInfo process, IReadOnlyList<string> gameRoots, CancellationToken ct)
    {
        var label = $"{process.Name} (PID {process.Pid})";
        // A null handle means OpenProcess failed; the handle is disposed when the method returns
        // because of the using declaration.
        using var handle = ProcessMemory.Open(process.Pid, true);
        if (handle is null)
        {
            Diagnostic("Süreç açılamadı: " + label,
                "OpenProcess reddedildi (korumalı süreç ya da yetersiz yetki); modül, bellek ve thread analizi yapılamadı.",
                process.Path);
            return;
        }
        Log(label + " analiz ediliyor", "info");

        var stopwatch = Stopwatch.StartNew();

        // Loader listesi bellek haritasından önce ve sonra okunur; iki liste birleştirilir.
        var loaderBefore = ReadLoaderModules(process.Pid);
        // Walking the map between two loader snapshots means an image mapped during the walk can
        // still appear in the later snapshot, so AnalyzeUnlinkedImages does not count it as
        // unlinked.
        var regions = ReadRegions(handle, ct);
        var loaderAfter = ReadLoaderModules(process.Pid);
        // The result is null only when both snapshots failed; if one failed, the other is used
        // alone.
        var loader = MergeLoaderLists(loaderBefore, loaderAfter);
        // An empty map does not stop the analysis: images end up empty, so the image, private
        // memory and thread passes find little, and the summary still records the run.
        if (regions.Count == 0)
        {
            Diagnostic("Bellek haritası okunamadı: " + label,
                "VirtualQueryEx sonuç döndürmedi; bellek ve thread analizi sınırlı kaldı.", process.Path);
        }

        // Images are built from the regions, and each image's file name is resolved through the
        // same open handle by address.
        var images = InjectionAnalyzer.BuildImages(regions, address => ProcessMemory.GetMappedFileName(handle, address));
        var javaHome = ResolveJavaHome(process, loader);
        // Must run after BuildImages and the loader merge, because records are keyed by image path
        // and matched to loader entries by base.
        var modules = CollectModules(loader, images);

        // Module checks are awaited in full before the memory passes start; the cancellation check
        // right after stops the work before the heavier reads begin.
        await AnalyzeModulesAsync(process, modules, javaHome, gameRoots, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // Skipped when the map is empty, which also avoids a second "loader list unreadable"
        // diagnostic when there are no images to compare anyway.
        int unlinkedImages = regions.Count > 0 ? AnalyzeUnlinkedImages(process, loader, images) : 0;
        var privateStats = AnalyzePrivateMemory(process, handle, regions, ct);
        int rwxModules = AnalyzeImageProtections(process, images);
        int threadCount = AnalyzeThreads(process, handle, regions, images);
        var integrity = AnalyzeIntegrity(process, handle, modules, images, regions, javaHome, ct);

        stopwatch.Stop();
        var summary = new StringBuilder()
            .AppendLine($"Süreç: {label}")
            .AppendLine($"Yol: {process.Path}")
            .AppendLine($"JRE dizini: {javaHome ?? "(çözümlenemedi)"}")
            .AppendLine($"Loader modülü: {loader?.Count.ToString() ?? "okunamadı"}")
            .AppendLine($"Eşlenen imaj: {images.Count}")
            .AppendLine($"Loader listesinde olmayan çalıştırılabilir imaj: {unlinkedImages}")
            .AppendLine($"Private çalıştırılabilir bölge: {privateStats.RegionCount} ({FormatBytes(privateStats.Bytes)}, {privateStats.AllocationCount} ayırma)")
            .AppendLine($"Private RWX bölge: {privateStats.RwxRegionCount} ({FormatBytes(privateStats.RwxBytes)})")
            .AppendLine($"RWX bölüm içeren imaj: {rwxModules}")
            .AppendLine($"Thread: {threadCount}")
            .AppendLine($"Hook kontrolü: {integrity.FunctionsChecked} fonksiyon, {integrity.Hooks} hook ({integrity.OverlayHooks} bilinen overlay)")
            .AppendLine($"Çıkarılmış (unload) DLL: {integrity.Unloaded}")
            .AppendLine($"Bellek bölgesi: {regions.Count}")
            .Append($"Süre: {stopwatch.ElapsedMilliseconds} ms")
            .ToString();

        // The summary is an Info diagnostic finding, and the full per-process breakdown goes into
        // Evidence.Raw.
        Add(new Finding
        {
            Severity = Severity.Info,
            IsDiagnostic = true,
            Category = Category,
            Title = "Enjeksiyon analizi özeti: " + label,
            Description = $"{modules.Count} modül, {images.Count} imaj, {privateStats.RegionCount} private çalıştırılabilir bölge " +
                          $"({FormatBytes(privateStats.Bytes)}; JVM JIT kod önbelleği bu bölgeleri meşru olarak oluşturur), {threadCount} thread incelendi.",
            Evidence = new Evidence { Path = process.Path, Pid = process.Pid, Raw = summary }
        });
        Log($"{label}: {modules.Count} modül, {privateStats.RegionCount} private exec bölge, {threadCount} thread ({stopwatch.ElapsedMilliseconds} ms)", "info");
    }

    /// <summary>
    /// The base, size and path of one Process.Modules entry; the merge and the unlinked check in
    /// this class key on Base alone.
    /// </summary>
    private sealed record LoaderModule(long Base, long Size, string Path);

    /// <summary>
    /// Returns the file bytes and the parsed PE, caching both per path (case-insensitively) under a
    /// lock on _peCache, so parallel module checks read each file at most once. Missing files,
    /// files over 64 MiB and IO or access failures cache a null result too, and later calls do not
    /// retry them. The lock is held during the file read, so loads of different paths also wait on
    /// each other.
    /// </summary>
    private (byte[] Bytes, PeFile? Pe) LoadPe(string path)
    {
        lock (_peCache)
        {
            // Both dictionaries are written together below, so a path found in _peCache always has
            // an entry in _fileCache.
            if (_peCache.TryGetValue(path, out var cached)) return (_fileCache[path]!, cached);
            byte[]? bytes = null;
            try
            {
                var info = new FileInfo(path);
                // 64 * 1024 * 1024 = 67,108,864 bytes; anything larger is treated like an
                // unreadable file.
                if (info.Exists && info.Length <= 64 * 1024 * 1024)
                {
                    // Sharing ReadWrite and Delete lets the open succeed while the target process
                    // holds the DLL open.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    bytes = new byte[info.Length];
                    stream.ReadExactly(bytes);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { bytes = null; }
            var pe = bytes is null ? null : PeFile.TryParse(bytes);
            _fileCache[path] = bytes;
            _peCache[path] = pe;
            return (bytes!, pe);
        }
    }

    /// <summary>
    /// Holds the parse results and doubles as the lock object for both caches; both dictionaries
    /// use the same case-insensitive comparer, so their keys always match.
    /// </summary>
    private readonly Dictionary<string, PeFile?> _peCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]?> _fileCache = new(StringComparer.OrdinalIgnoreCase);

    // driver store.
    private static bool IsInDriverStore(string name)
    {
        try
        {
            // Assigned only while null, so the folder list reflects the repository at first use
            // and is never refreshed.
            _driverStoreDirs ??= Directory.GetDirectories(
                Path.Combine(Environment.SystemDirectory, "DriverStore", "FileRepository"));
            return _driverStoreDirs.Any(d => File.Exists(Path.Combine(d, name)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _driverStoreDirs = [];
            return false;
        }
    }

    /// <summary>
    /// Collects the whole map without a cap; the capacity argument only presizes the list.
    /// </summary>
    private static List<MemoryRegion> ReadRegions(SafeProcessHandle handle, CancellationToken ct)
    {
        var regions = new List<MemoryRegion>(MaxAllocationsInspected);
        foreach (var region in ProcessMemory.EnumerateRegions(handle))
        {
            regions.Add(region);
            // Count & 1023 is zero at 1024, 2048 and so on, so cancellation is checked once per
            // 1024 regions rather than on every region.
            if ((regions.Count & 1023) == 0) ct.ThrowIfCancellationRequested();
        }
        return regions;
    }

    /// <summary>
    /// Process.Modules üzerinden loader (PEB) modül listesini okur; liste alınamazsa null döner.
    /// </summary>
    private static List<LoaderModule>? ReadLoaderModules(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            var list = new List<LoaderModule>();
            foreach (System.Diagnostics.ProcessModule module in process.Modules)
            {
                // A module whose properties throw is skipped, but the finally block still disposes
                // it.
                try
                {
                    list.Add(new LoaderModule(
                        module.BaseAddress.ToInt64(),
                        module.ModuleMemorySize,
                        module.FileName ?? module.ModuleName ?? ""));
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
                finally { module.Dispose(); }
            }
            return list;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// İki loader listesini taban adrese göre birleştirir.
    /// </summary>
    private static List<LoaderModule>? MergeLoaderLists(List<LoaderModule>? first, List<LoaderModule>? second)
    {
        // The first list is kept whole, including any internal duplicates, and the second adds
        // only unseen bases; seen.Add also drops repeats inside the second list. Example: bases
        // {A, B} and {B, C, C} merge into {A, B, C}.
        if (first is null) return second;
        if (second is null) return first;
        var seen = new HashSet<long>(first.Select(m => m.Base));
        var merged = new List<LoaderModule>(first);
        merged.AddRange(second.Where(m => seen.Add(m.Base)));
        return merged;
    }

    /// <summary>
    /// Sürecin çalıştırılabilir dosyasından JRE kök dizinini çözümler.
    /// </summary>
    private static string? ResolveJavaHome(ProcessInfo process, List<LoaderModule>? loader)
    {
        // The process path is preferred; when it is empty, the first loader entry's path is used
        // instead.
        string? executable = !string.IsNullOrEmpty(process.Path)
            ? process.Path
            : loader?.FirstOrDefault()?.Path;
        if (string.IsNullOrEmpty(executable)) return null;

        try
        {
            var binDir = Path.GetDirectoryName(executable);
            if (string.IsNullOrEmpty(binDir)) return null;
            // Steps above a "bin" folder: C:\jdk\bin\javaw.exe gives C:\jdk, while
            // C:\jre\javaw.exe gives C:\jre unchanged.
            return string.Equals(Path.GetFileName(binDir), "bin", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(binDir) ?? binDir
                : binDir;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Loader listesi ve eşlenen imajları dosya yoluna göre tek modül kaydında birleştirir.
    /// </summary>
    private static List<ModuleRecord> CollectModules(List<LoaderModule>? loader, List<MappedImage> images)
    {
        // Images are indexed first by path, and byBase maps every image base to its record. Loader
        // entries then match by base first, so an entry is joined to its image even when its path
        // string differs, then by path, and otherwise they create a loader-only record. Images
        // with no path are skipped entirely.
        var byPath = new Dictionary<string, ModuleRecord>(StringComparer.OrdinalIgnoreCase);
        var byBase = new Dictionary<long, ModuleRecord>();

        foreach (var image in images)
        {
            if (string.IsNullOrEmpty(image.Path)) continue;
            if (!byPath.TryGetValue(image.Path, out var record))
                byPath[image.Path] = record = new ModuleRecord { Path = image.Path, Base = image.Base };
            record.InMapped = true;
            record.HasExecutable |= image.HasExecutable;
            byBase[image.Base] = record;
        }

        if (loader is not null)
        {
            foreach (var entry in loader)
            {
                if (byBase.TryGetValue(entry.Base, out var record)) { record.InLoader = true; continue; }
                // An empty-path loader entry whose base matches no image cannot be keyed, so it is
                // dropped.
                if (string.IsNullOrEmpty(entry.Path)) continue;
                if (!byPath.TryGetValue(entry.Path, out record))
                    byPath[entry.Path] = record = new ModuleRecord { Path = entry.Path, Base = entry.Base };
                record.InLoader = true;
            }
        }

        return byPath.Values.ToList();
    }

    /// <summary>
    /// Modülleri en çok dört paralel iş ile inceler.
    /// </summary>
    private async Task AnalyzeModulesAsync(ProcessInfo process, List<ModuleRecord> modules, string? javaHome,
        IReadOnlyList<string> gameRoots, CancellationToken ct)
    {
        // At most four modules run at once; the token stops new iterations on cancellation and is
        // passed into each module check. Because of this, LoadPe and the reporting calls can be
        // reached from several threads at the same time.
        var options = new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct };
        await Parallel.ForEachAsync(modules, options, async (module, token) =>
        {
            try
            {
               // A benign failure in one module becomes a diagnostic naming that file;
               // cancellation and non-benign exceptions propagate out of ForEachAsync.
               await AnalyzeModuleAsync(process, module, javaHome, gameRoots, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && IsBenign(ex))
            {
                Diagnostic("Modül incelenemedi: " + InjectionAnalyzer.FileNameOf(module.Path),
                    Describe(ex), module.Path);
            }
        }).ConfigureAwait(false);
    }

    private async Task AnalyzeModuleAsync(ProcessInfo process, ModuleRecord module, string? javaHome,
        IReadOnlyList<string> gameRoots, CancellationToken ct)
    {
        var path = module.Path;
        var fileName = InjectionAnalyzer.FileNameOf(path);
        var exists = FileExists(path);
        var signature = Context.Authenticode.Verify(path);
        // A signer counts as trusted only when the signature is valid and the signer is on the
        // whitelist; a valid signature from an unlisted signer is not enough.
        bool trustedSigner = signature.IsValid && Context.Whitelist.IsTrustedSigner(signature.Signer);
        var zone = PathUtil.Classify(path);
        var facts = new ModuleFacts(
            Path: path,
            Signature: signature.State,
            SignerTrusted: trustedSigner,
            InJavaHome: javaHome is not null && PathUtil.IsUnder(path, javaHome),
            InGameRoot: gameRoots.Any(root => PathUtil.IsUnder(path, root)),
            InWindows: zone == PathZone.Windows,
            InProgramFiles: zone == PathZone.ProgramFiles,
            InTemp: zone == PathZone.Temp,
            KnownNative: InjectionAnalyzer.IsKnownNativeLibrary(path),
            MissingOnDisk: !exists && IsVerifiablyMissing(path));

        string? sha256 = null;
        // The file is hashed only if it exists and either its signature is invalid, or it is
        // validly signed by an untrusted signer outside the Windows zone. Example: a valid trusted
        // signature gives no hash; a valid untrusted signature under Windows gives no hash; a
        // valid untrusted signature under Program Files gives a hash.
        if (exists && (!signature.IsValid || (!trustedSigner && !facts.InWindows)))
            sha256 = await Context.Hasher.Sha256Async(path, ct).ConfigureAwait(false);

        // Every file-name signature entry that matches produces its own finding, so one module can
        // yield several.
        foreach (var entry in Signatures.Match(SignatureType.FileName, path))
            AddSignature(entry,
                "Bilinen hile/araç modülü yüklü: " + fileName,
                $"{process.Name} (PID {process.Pid}) içinde imza veritabanıyla eşleşen modül yüklü ({entry.Client}).",
                ModuleEvidence(path, sha256, signature, process, module, zone, exists));

        var hashEntry = Signatures.MatchHash(sha256);
        if (hashEntry != null)
            AddSignature(hashEntry,
                "Bilinen dosya hash'i (modül): " + fileName,
                $"{process.Name} (PID {process.Pid}) içine yüklenmiş modülün SHA-256 değeri imza veritabanında ({hashEntry.Client}).",
                ModuleEvidence(path, sha256, signature, process, module, zone, exists));

        // Name and hash matches above apply to every module, but classification is skipped for a
        // module that is absent from the loader list and has no executable mapping.
        if (!module.InLoader && !module.HasExecutable) return;

        var assessment = InjectionAnalyzer.ClassifyModule(facts);
        // A null severity from ClassifyModule means the module is considered unremarkable and
        // nothing is added.
        if (assessment.Severity is { } severity)
            Add(severity, assessment.Title, assessment.Description, ModuleEvidence(path, sha256, signature, process, module, zone, exists));
    }

    /// <summary>Modül bulgusu için kanıt kaydını oluşturur.</summary>
    private static Evidence ModuleEvidence(string path, string? sha256, SignatureInfo signature, ProcessInfo process,
        ModuleRecord module, PathZone zone, bool exists) =>
        new Evidence
        {
            Path = path,
            Sha256 = sha256,
            SignatureStatus = signature.Display,
            Signer = signature.Signer,
            Pid = process.Pid,
            Raw = $"Modül: {path}\nTaban adres: 0x{module.Base:X}\nSüreç: {process.Name} (PID {process.Pid})\n" +
                  $"Süreç yolu: {process.Path}\nLoader (PEB) listesinde: {(module.InLoader ? "evet" : "hayır")}\n" +
                  $"Eşlenen imaj olarak görüldü: {(module.InMapped ? "evet" : "hayır")}\nKonum sınıfı: {zone}\n" +
                  $"Diskte mevcut: {(exists ? "evet" : "hayır")}"
        }.With("surec", process.Name).With("surec_yolu", process.Path);

    // ===================== loader / bellek çapraz doğrulama =====================

    /// <summary>
    /// Bellekte eşlenmiş ama loader (PEB) listesinde bulunmayan çalıştırılabilir imajları raporlar.
    /// </summary>
    private int AnalyzeUnlinkedImages(ProcessInfo process, List<LoaderModule>? loader, List<MappedImage> images)
    {
        // Without a loader list there is nothing to compare against, so 0 is returned after a
        // diagnostic.
        if (loader is null)
        {
            Diagnostic($"Loader modül listesi okunamadı: {process.Name} (PID {process.Pid})",
                "PEB modül listesi alınamadı; gizlenmiş (unlinked) modül karşılaştırması atlandı.", process.Path);
            return 0;
        }

        // Matching is by exact base address: an executable image whose base is not in the merged
        // loader list counts as unlinked, whatever its path.
        var bases = new HashSet<long>(loader.Select(m => m.Base));
        var unlinked = images.Where(i => i.HasExecutable && !bases.Contains(i.Base)).ToList();
        if (unlinked.Count == 0) return 0;

        // Loader listesi boş/eksik ya da imaj sayısı anormal görünüyorsa
        // eksikliğin nedeni okumadaki yanlılıktır, gizleme değil.
        if (loader.Count < 3 || unlinked.Count > 8)
        {
            Diagnostic($"Loader listesi güvenilir değil: {process.Name} (PID {process.Pid})",
                $"Loader listesinde {loader.Count} modül varken {unlinked.Count} çalıştırılabilir imaj listede yok; " +
                "karşılaştırma güvenilir olmadığı için bulgu üretilmedi.", process.Path);
            return unlinked.Count;
        }

        foreach (var image in unlinked)
        {
            var name = image.Path is not null ? InjectionAnalyzer.FileNameOf(image.Path) : "(dosya adı çözümlenemedi)";
            var signature = image.Path is null ? null : Context.Authenticode.Verify(image.Path);
            // Low severity needs all three: a valid signature, a whitelisted signer and a
            // Windows-zone path. An image with no resolvable path has no signature and is always
            // High.
            bool benign = signature is not null && signature.IsValid && Context.Whitelist.IsTrustedSigner(signature.Signer)
                          && PathUtil.Classify(image.Path) == PathZone.Windows;
            var severity = benign ? Severity.Low : Severity.High;

            Add(severity, "Loader listesinde olmayan çalıştırılabilir imaj: " + name,
                benign
                    ? "Windows'a ait imzalı bir imaj, loader (PEB) listesinde görünmeden ikinci kez eşlenmiş. " +
                      "Güvenlik ürünleri de yapabilir; hook atlatma (unhooking) tekniği olarak da kullanılır."
                    : "Çalıştırılabilir bir imaj süreç belleğinde eşlenmiş ancak loader (PEB) modül listesinde yok. " +
                      "Modülü listeden silerek gizleme (PEB unlinking) veya loader'ı atlayarak eşleme göstergesidir.",
                new Evidence
                {
                    Path = image.Path ?? process.Path,
                    SignatureStatus = signature?.Display,
                    Signer = signature?.Signer,
                    Pid = process.Pid,
                    Raw = $"İmaj: {image.Path ?? "(bilinmiyor)"}\nAralık: 0x{image.Base:X} - 0x{image.End:X}\n" +
                          $"Süreç: {process.Name} (PID {process.Pid})\nLoader listesindeki modül sayısı: {loader.Count}"
                }.With("surec_yolu", process.Path).With("key", "unlinked|" + (image.Path ?? "?")));
        }
        return unlinked.Count;
    }

    // ===================== private bellek (reflective / manual map) =====================

    private PrivateExecStats AnalyzePrivateMemory(ProcessInfo process, SafeProcessHandle handle,
        List<MemoryRegion> regions, CancellationToken ct)
    {
        // Stats are computed over every region before grouping and returned unchanged, so the
        // 4096-allocation cap limits probing only, not the summary figures.
        var stats = InjectionAnalyzer.ComputePrivateExecStats(regions);
        // Only private allocations that contain executable memory are returned, each as its
        // allocation base with its regions; if there are none, no probing is done.
        var allocations = InjectionAnalyzer.GroupExecutablePrivateAllocations(regions);
        if (allocations.Count == 0) return stats;

        // One buffer is reused for every probe; each span from ReadProbe points into it and is
        // consumed by DetectPe or LooksLikeErasedPeLayout before the next read overwrites it.
        var probeBuffer = new byte[HeaderProbeBytes];
        var peHits = new List<string>();
        var erasedHits = new List<string>();
        int inspected = 0;
        foreach (var (@base, allocationRegions) in allocations)
        {
            ct.ThrowIfCancellationRequested();
            // The pre-increment makes the 4097th allocation trigger the diagnostic and the break,
            // so exactly 4096 allocations are probed.
            if (++inspected > MaxAllocationsInspected)
            {
                Diagnostic($"Private bellek incelemesi kısaltıldı: {process.Name} (PID {process.Pid})",
                    $"{allocations.Count} ayırmadan ilk {MaxAllocationsInspected} tanesi incelendi.", process.Path);
                break;
            }

            PeHeaderInfo peHeader = default;
            long headerAt = 0;

            // The allocation base is probed only when the first region starts exactly at the base
            // and is readable; ContiguousReadableBytes caps the probe at 8192 bytes of readable
            // memory.
            if (allocationRegions[0].BaseAddress == @base && MemoryFlags.IsReadable(allocationRegions[0].Protect))
            {
                var probe = ReadProbe(handle, @base, InjectionAnalyzer.ContiguousReadableBytes(allocationRegions, 0, HeaderProbeBytes), probeBuffer);
                peHeader = InjectionAnalyzer.DetectPe(probe);
                headerAt = @base;

                // Başlığı silinmiş imaj: PE imzası yok ama bölge düzeni PE bölümlerine uyuyor.
                if (!peHeader.IsPe && InjectionAnalyzer.LooksLikeErasedPeLayout(allocationRegions, probe))
                    erasedHits.Add($"AllocationBase=0x{@base:X} bölgeler=[{DescribeRegions(allocationRegions)}]");
            }

            // Keeps probing further readable and executable regions, up to 64 per allocation,
            // until a PE header is found. The base region is skipped because it was probed above,
            // and headerAt records the last address probed, so a hit reports where its header
            // actually sits.
            for (int i = 0; i < allocationRegions.Count && i < MaxRegionsPerAllocation && !peHeader.IsPe; i++)
            {
                var region = allocationRegions[i];
                if (region.BaseAddress == @base) continue;
                if (!MemoryFlags.IsExecutable(region.Protect) || !MemoryFlags.IsReadable(region.Protect)) continue;
                var probe = ReadProbe(handle, region.BaseAddress, InjectionAnalyzer.ContiguousReadableBytes(allocationRegions, i, HeaderProbeBytes), probeBuffer);
                peHeader = InjectionAnalyzer.DetectPe(probe);
                headerAt = region.BaseAddress;
            }

            // An allocation with no header contributes nothing here; the erased-layout check above
            // ran independently and only looked at the base probe.
            if (!peHeader.IsPe) continue;
            peHits.Add(
                $"PE@0x{headerAt:X} AllocationBase=0x{@base:X} {peHeader.MachineName} {(peHeader.IsDll ? "DLL" : "EXE")} " +
                $"bölüm={peHeader.Sections} SizeOfImage=0x{peHeader.SizeOfImage:X} " +
                $"bölgeler=[{DescribeRegions(allocationRegions)}]");
        }

        // All PE hits in a process are folded into one Critical finding, with at most 20 of them
        // listed in Raw.
        if (peHits.Count > 0)
        {
            Add(Severity.Critical, "Private bellekte PE imajı (manuel eşleme / reflective enjeksiyon)",
                $"{process.Name} (PID {process.Pid}) içinde, dosyaya bağlı olmayan çalıştırılabilir private bellekte " +
                $"{peHits.Count} adet geçerli PE başlığı bulundu. JVM JIT derleyicisi private çalıştırılabilir bellek " +
                "oluşturur ama oraya PE imajı yerleştirmez; bu, Windows loader'ı kullanılmadan belleğe elle eşlenmiş " +
                "bir DLL/EXE göstergesidir.",
                new Evidence { Path = process.Path, Pid = process.Pid, Raw = string.Join("\n", peHits.Take(MaxListed)) }
                    .With("adet", peHits.Count.ToString()).With("surec", process.Name));
        }

        // Erased-header layouts are heuristic, so they get a single Medium finding per process
        // instead of Critical.
        if (erasedHits.Count > 0)
        {
            Add(Severity.Medium, "Başlığı silinmiş PE düzeni (manuel eşleme şüphesi)",
                $"{process.Name} (PID {process.Pid}) içinde private bir ayırma PE bölüm düzenine uyuyor: boş ve " +
                "çalıştırılamaz ilk sayfa, hemen ardından RX kod ve veri bölgeleri. Başlığı izleri gizlemek için " +
                "sıfırlanmış, elle eşlenmiş bir imaj olabilir (sezgisel bulgu).",
                new Evidence { Path = process.Path, Pid = process.Pid, Raw = string.Join("\n", erasedHits.Take(MaxListed)) }
                    .With("adet", erasedHits.Count.ToString()).With("surec", process.Name));
        }

        return stats;
    }

    /// <summary>
    /// Adresten en çok length bayt okur; tamamı okunamazsa ilk 4096 baytı dener.
    /// </summary>
    private static ReadOnlySpan<byte> ReadProbe(SafeProcessHandle handle, long address, int length, byte[] buffer)
    {
        // Example: a length of 8192 with 5000 bytes read retries 4096 bytes; a full 4096 gives a
        // 4096-byte span, and anything less gives an empty span. A short read with a length of
        // 4096 or less returns the partial bytes as they are.
        if (length <= 0) return ReadOnlySpan<byte>.Empty;
        int read = ProcessMemory.Read(handle, address, buffer.AsSpan(0, length));
        if (read < length && length > PageSize)
        {
            read = ProcessMemory.Read(handle, address, buffer.AsSpan(0, PageSize));
            if (read < PageSize) read = 0;
        }
        return buffer.AsSpan(0, Math.Max(0, Math.Min(read, length)));
    }

    // ===================== çalıştırılabilir koruma & paketleme =====================

    private int AnalyzeImageProtections(ProcessInfo process, List<MappedImage> images)
    {
        // Every image with any RWX bytes is reported and counted. A trusted signer downgrades the
        // finding to Info with no check of the Windows zone, unlike the unlinked check, and an
        // image with no path stays Medium.
        int reported = 0;
        foreach (var image in images)
        {
            if (image.WritableExecutableBytes <= 0) continue;
            reported++;
            var name = image.Path is not null ? InjectionAnalyzer.FileNameOf(image.Path) : "(bilinmiyor)";
            var signature = image.Path is null ? null : Context.Authenticode.Verify(image.Path);
            bool benign = signature is not null && signature.IsValid && Context.Whitelist.IsTrustedSigner(signature.Signer);

            // At most 20 RWX regions are listed, each with its base, size and protection text.
            var regionLines = string.Join("\n", image.WritableExecutableRegions.Take(MaxListed)
                .Select(r => $"0x{r.BaseAddress:X} boyut=0x{r.Size:X} {MemoryFlags.DescribeProtection(r.Protect)}"));

            Add(benign ? Severity.Info : Severity.Medium,
                "İmaj içinde yazılabilir+çalıştırılabilir (RWX) bölüm: " + name,
                benign
                    ? "Güvenilir yayıncıya ait modülde RWX korumalı bölüm var (kendi kendini değiştiren / paketlenmiş kod). Bilgi amaçlıdır."
                    : "Modülün imaj bölümlerinden biri aynı anda yazılabilir ve çalıştırılabilir. Paketlenmiş (packer) ya da " +
                      "bellekte yamalanmış modül göstergesidir.",
                new Evidence
                {
                    Path = image.Path ?? process.Path,
                    SignatureStatus = signature?.Display,
                    Signer = signature?.Signer,
                    Pid = process.Pid,
                    Raw = $"İmaj: {image.Path ?? "(bilinmiyor)"}\nAralık: 0x{image.Base:X} - 0x{image.End:X}\n" +
                          $"RWX toplam: {FormatBytes(image.WritableExecutableBytes)}\n{regionLines}"
                }.With("surec_yolu", process.Path).With("key", "rwx|" + (image.Path ?? "?")));
        }
        return reported;
    }

    // ===================== thread başlangıç adresi =====================

    private int AnalyzeThreads(ProcessInfo process, SafeProcessHandle handle,
        List<MemoryRegion> regions, List<MappedImage> images)
    {
        // An empty start list is treated as an enumeration failure; otherwise the total thread
        // count is returned, including threads whose start could not be read.
        var starts = ProcessMemory.GetThreadStartAddresses(process.Pid);
        if (starts.Count == 0)
        {
            Diagnostic($"Thread listesi okunamadı: {process.Name} (PID {process.Pid})",
                "Süreç thread'leri sıralanamadı; thread başlangıç adresi analizi atlandı.", process.Path);
            return 0;
        }

        var ranges = images.Select(i => i.ToRange()).ToList();
        // Known injection entry points are resolved with the ProcessMemory.GetProcAddressLocal
        // lookup over the image ranges, and are then matched against each thread start.
        var entryPoints = InjectionAnalyzer.ResolveEntryPoints(ranges, ProcessMemory.GetProcAddressLocal);

        var unexplained = new List<(int Tid, long Start)>();
        var knownHits = new Dictionary<string, List<string>>(StringComparer.Ordinal); // giriş noktası → thread'ler
        int unreadable = 0;
        foreach (var (tid, start) in starts)
        {
            // A start address of 0 means it could not be read; those threads are counted but not
            // classified.
            if (start == 0) { unreadable++; continue; }
            // Known-entry hits are grouped by location, outside-image verdicts are queued for a
            // second look, and every other verdict is ignored.
            switch (InjectionAnalyzer.ClassifyThreadStart(start, ranges, InjectionAnalyzer.FindRegion(regions, start), entryPoints, out var location))
            {
                case ThreadStartVerdict.KnownInjectionEntry:
                    // Threads that start at the same entry share one list; three threads at one
                    // location produce one finding listing three TIDs.
                    if (!knownHits.TryGetValue(location, out var list)) knownHits[location] = list = [];
                    list.Add($"TID {tid} başlangıç=0x{start:X}");
                    break;
                case ThreadStartVerdict.OutsideImage:
                case ThreadStartVerdict.OutsideImagePrivateExecutable:
                    unexplained.Add((tid, start));
                    break;
                default:
                    break;
            }
        }
        // Fires only when every single thread had an unreadable start, not when just some did.
        if (unreadable == starts.Count)
            Diagnostic($"Thread başlangıç adresleri okunamadı: {process.Name} (PID {process.Pid})",
                "Hiçbir thread için başlangıç adresi alınamadı (erişim reddedildi).", process.Path);

        // One High finding per distinct entry location; the key includes the location and the
        // process path.
        foreach (var (location, threads) in knownHits)
        {
            Add(Severity.High, "Enjeksiyon giriş noktasında başlayan thread: " + location,
                $"{process.Name} (PID {process.Pid}) içinde başlangıç adresi {location} olan thread var. Meşru bir JVM " +
                "thread'i bu adreste başlamaz; CreateRemoteThread + LoadLibrary tarzı DLL enjeksiyonunun (DbgUiRemoteBreakin " +
                "için: debugger bağlanmasının) izidir.",
                new Evidence { Path = process.Path, Pid = process.Pid, Raw = string.Join("\n", threads.Take(MaxListed)) }
                    .With("giris_noktasi", location).With("key", "thread-entry|" + location + "|" + process.Path));
        }

        // Suspects are rechecked against a fresh map in ReportThreadsOutsideImages instead of
        // being reported directly.
        if (unexplained.Count > 0)
            ReportThreadsOutsideImages(process, handle, unexplained);
        return starts.Count;
    }

    /// <summary>
    /// Hiçbir imaja ait olmayan adreste başlayan thread'leri güncel bellek haritasıyla yeniden sınıflandırıp raporlar;
    /// private çalıştırılabilir bellekte başlayanlar yüksek, diğerleri orta önemle raporlanır.
    /// </summary>
    private void ReportThreadsOutsideImages(ProcessInfo process, SafeProcessHandle handle,
        List<(int Tid, long Start)> suspects)
    {
        // The map is walked again with no cap and no cancellation check, and the image ranges are
        // rebuilt, so a module mapped since the first walk can now explain a thread. Entry points
        // are passed as null, and only the two outside-image verdicts are kept, so a start that
        // now falls inside an image is dropped.
        var regions = new List<MemoryRegion>(MaxAllocationsInspected);
        foreach (var region in ProcessMemory.EnumerateRegions(handle)) regions.Add(region);
        var ranges = InjectionAnalyzer.BuildImages(regions,
            address => ProcessMemory.GetMappedFileName(handle, address)).Select(i => i.ToRange()).ToList();

        var privateExec = new List<string>();
        var otherRegion = new List<string>();
        foreach (var (tid, start) in suspects)
        {
            switch (InjectionAnalyzer.ClassifyThreadStart(start, ranges, InjectionAnalyzer.FindRegion(regions, start),
                null, out var location))
            {
                case ThreadStartVerdict.OutsideImagePrivateExecutable:
                    privateExec.Add($"TID {tid} başlangıç=0x{start:X} bölge: {location}");
                    break;
                case ThreadStartVerdict.OutsideImage:
                    otherRegion.Add($"TID {tid} başlangıç=0x{start:X} bölge: {location}");
                    break;
            }
        }

        if (privateExec.Count > 0)
        {
            Add(Severity.High, "Private çalıştırılabilir bellekte başlayan thread (remote thread / shellcode)",
                $"{process.Name} (PID {process.Pid}) içinde {privateExec.Count} thread, hiçbir modüle ait olmayan " +
                "private çalıştırılabilir bellekte başlıyor. JVM thread'leri jvm.dll / CRT içinde başlar; bu, enjekte " +
                "edilmiş kodun (shellcode, elle eşlenmiş DLL) kendi thread'ini oluşturduğunu gösterir.",
                new Evidence { Path = process.Path, Pid = process.Pid, Raw = string.Join("\n", privateExec.Take(MaxListed)) }
                    .With("thread_sayisi", privateExec.Count.ToString()).With("surec", process.Name));
        }

        if (otherRegion.Count > 0)
        {
            Add(Severity.Medium, "Modül dışı başlangıç adresli thread",
                $"{process.Name} (PID {process.Pid}) içinde {otherRegion.Count} thread'in başlangıç adresi yüklü hiçbir modülün " +
                "aralığında değil (bölge serbest bırakılmış ya da çalıştırılabilir olmayan/eşlenmiş bellek). Kendini temizleyen " +
                "enjeksiyon kodu ya da boşaltılmış bir modül olabilir.",
                new Evidence { Path = process.Path, Pid = process.Pid, Raw = string.Join("\n", otherRegion.Take(MaxListed)) }
                    .With("thread_sayisi", otherRegion.Count.ToString()).With("surec", process.Name));
        }
    }

    // ===================== yardımcılar =====================

    private static bool FileExists(string path)
    {
        // Any of the listed exceptions is read as "not present"; MissingOnDisk still requires
        // IsVerifiablyMissing before that counts against the module.
        try { return File.Exists(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>
    /// Dosyanın var olmadığı yalnız üst klasör okunabildiği kanıtıyla doğrulanırsa true döner; üst klasöre de erişilemiyorsa bilinmiyor sayılır
    /// (ağ paylaşımı vb. — erişilemeyen yolu gerçekten silinmiş saymak haksız suçlamadır).
    /// </summary>
    private static bool IsVerifiablyMissing(string path)
    {
        try
        {
            // Only drive-letter paths of the form "X:\..." with at least four characters are
            // judged. Example: "\\server\share\a.dll" has '\' at index 1 and returns false, so
            // network and other prefixed paths are never called missing.
            if (path.Length < 4 || path[1] != ':' || path[2] != '\\' || !char.IsLetter(path[0])) return false;
            var directory = Path.GetDirectoryName(path);
            // True only when the parent folder exists and the file does not; a missing or
            // unreadable parent folder gives false.
            return !string.IsNullOrEmpty(directory) && Directory.Exists(directory) && !File.Exists(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>
    /// Lists the first eight regions and then the remainder count: eleven regions print eight
    /// entries followed by " (+3)".
    /// </summary>
    private static string DescribeRegions(IReadOnlyList<MemoryRegion> regions) =>
        string.Join(" ", regions.Take(8).Select(r => $"0x{r.BaseAddress:X}+0x{r.Size:X}:{MemoryFlags.DescribeProtection(r.Protect)}"))
        + (regions.Count > 8 ? $" (+{regions.Count - 8})" : "");

    /// <summary>
    /// Binary thresholds with up to two decimals in the current culture: 1023 gives "1023 B", 1536
    /// gives "1.5 KB" and 5 * 1024 * 1024 gives "5 MB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):0.##} MB",
        >= 1024 => $"{bytes / 1024.0:0.##} KB",
        _ => $"{bytes} B"
    };

    /// <summary>Süreç içi bütünlük (IAT/inline hook) denetiminin bulguları.</summary>
    private sealed record IntegrityStats(int FunctionsChecked, int Hooks, int OverlayHooks, int Unloaded);
}
