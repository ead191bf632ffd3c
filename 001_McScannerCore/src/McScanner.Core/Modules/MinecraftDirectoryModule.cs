/*
 * Scans Minecraft game directories and stray jar files for cheat-client traces and reports what it
 * finds. ExecuteAsync first records, for each game root, the most recently started Java process
 * whose command line mentions that root. It then gathers jar targets from mods, versions and
 * libraries, checks names in each root and scans its logs, and adds jars from capped stray
 * directories. The targets are inspected in parallel by InspectJarAsync under one time budget, and
 * each inspection matches names and hashes, opens the jar and raises findings from its report.
 * _gameStarted is filled before the parallel phase and is only read during it, and a summary
 * diagnostic ends the run.
 */
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Modules;

public sealed class MinecraftDirectoryModule : ScanModuleBase
{
    public MinecraftDirectoryModule(ScanContext context) : base(context)
    {
    }

    public override string Id => "M5";
    public override string Name => ".minecraft & Jar Taraması";
    public override string Category => Categories.CheatClient;

    /// <summary>
    /// Caps the jars taken from each stray directory and also the stray total across all
    /// directories.
    /// </summary>
    private const int MaxStrayJars = 600;
    private const int MaxLibraryJars = 6000;
    /// <summary>
    /// Measured from the start of ExecuteAsync, so enumeration and log scanning use it up too; jars
    /// that start after it runs out are skipped, but a jar already being inspected is not stopped.
    /// </summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Maps a game root to the start time and PID of the newest Java process using it, and is read
    /// by InspectJarAsync to spot files changed while the game ran.
    /// </summary>
    private readonly Dictionary<string, (DateTime Started, int Pid)> _gameStarted =
        new(StringComparer.OrdinalIgnoreCase);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var roots = MinecraftLocator.GameRoots(Options);
        var targets = new List<JarTarget>();
        // Cleared on each run so processes from an earlier run cannot mark files in this one.
        _gameStarted.Clear();
        foreach (var java in await Context.GetJavaProcessesAsync(ct).ConfigureAwait(false))
        {
            // A process with no start time or command line cannot be tied to a root or a time
            // window.
            if (java.StartTime is not { } started || string.IsNullOrEmpty(java.CommandLine)) continue;
            // A root counts as used if its path appears anywhere in the command line, compared
            // case-insensitively.
            foreach (var root in roots.Where(r => java.CommandLine.Contains(r, StringComparison.OrdinalIgnoreCase)))
            {
                // Keeps the latest launch: for processes started at 10:00 and 10:05 on the same
                // root, 10:05 is kept, so the change window starts at the newest start.
                if (!_gameStarted.TryGetValue(root, out var known) || started > known.Started)
                    _gameStarted[root] = (started, java.Pid);
            }
        }

        // Only a diagnostic: the stray-directory pass below still runs with no roots.
        if (roots.Count == 0)
        {
            Diagnostic("Minecraft dizini bulunamadı",
                MinecraftLocator.DefaultRoot(Options) + " yok; yalnızca dağınık jar'lar tarandı.");
        }

        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            CheckNames(root);

            foreach (var file in SafeEnumerateFiles(Path.Combine(root, "mods"), "*", maxDepth: 3, maxFiles: 4000))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // Disabled, zip, litemod and tmp files are collected with real jars, so renamed
                // mods are still inspected.
                if (ext is ".jar" or ".disabled" or ".zip" or ".litemod" or ".tmp")
                    targets.Add(new JarTarget(file, "mods", null));
            }

            foreach (var jar in SafeEnumerateFiles(Path.Combine(root, "versions"), "*.jar", maxDepth: 2, maxFiles: 2000))
                targets.Add(new JarTarget(jar, "versions", null));

            var libraries = Path.Combine(root, "libraries");
            foreach (var jar in SafeEnumerateFiles(libraries, "*.jar", maxDepth: 14, maxFiles: MaxLibraryJars))
            {
                // The relative path always uses forward slashes, so the known-library lookup gets
                // the same form whatever separator the file system returns.
                targets.Add(new JarTarget(jar, "libraries", Path.GetRelativePath(libraries, jar).Replace('\\', '/')));
            }

            foreach (var log in new[]
                     {
                         Path.Combine(root, "logs", "latest.log"),
                         Path.Combine(root, "launcher_log.txt")
                     })
            {
                await TryAsync("log dosyası", () => ScanLogAsync(log, ct), log).ConfigureAwait(false);
            }
        }

        // Oyun dizinleri dışındaki dağınık jar'lar da taranır.
        var extraDirectories = new List<string>(Options.ExtraJarDirectories);
        // The default user folders are added only when no Minecraft directory was set explicitly.
        if (string.IsNullOrWhiteSpace(Options.MinecraftDirectory))
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            extraDirectories.Add(Path.Combine(profile, "Downloads"));
            extraDirectories.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            extraDirectories.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            extraDirectories.Add(Path.GetTempPath());
        }

        // Seeded with every root target, so a jar that was already collected is not added again as
        // stray.
        var seen = new HashSet<string>(targets.Select(t => t.Path), StringComparer.OrdinalIgnoreCase);
        var strayCount = 0;
        // TakeWhile stops moving on to further directories once the stray total has passed the
        // cap.
        foreach (var directory in extraDirectories.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase).TakeWhile(_ => strayCount <= MaxStrayJars))
        {
            foreach (var file in SafeEnumerateFiles(directory, "*.jar", maxDepth: 3, maxFiles: MaxStrayJars))
            {
                // Files under a game root are left out here, since the root pass above covers
                // them.
                if (roots.Any(r => PathUtil.IsUnder(file, r))) continue;
                if (!seen.Add(file)) continue;
                // The count is raised before the check: the 601st new jar makes it 601 and breaks
                // without being added, so at most 600 stray targets exist and the overflow value
                // triggers the diagnostic below.
                if (++strayCount > MaxStrayJars) break;
                targets.Add(new JarTarget(file, "stray", null));
            }
        }

        if (strayCount > MaxStrayJars)
            Diagnostic("Dağınık jar sınırı", $"İlk {MaxStrayJars} dağınık jar incelendi; kalanlar atlandı.");

        long bytes = 0;
        var inspected = 0;
        var skipped = 0;
        // Uses half the processors but never fewer than two; for example 8 cores give 4 workers.
        await Parallel.ForEachAsync(targets, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2),
            CancellationToken = ct
        }, async (target, token) =>
        {
            // Each item checks the shared stopwatch itself; the counters use Interlocked because
            // the bodies run at the same time.
            if (watch.Elapsed > Budget)
            {
                Interlocked.Increment(ref skipped);
                return;
            }
            try
            {
                var size = await InspectJarAsync(target, token).ConfigureAwait(false);
                Interlocked.Add(ref bytes, size);
                Interlocked.Increment(ref inspected);
            }
            catch (Exception ex) when (IsBenign(ex))
            {
                Diagnostic("Jar okunamadı", Describe(ex), target.Path);
            }
        }).ConfigureAwait(false);

        if (skipped > 0)
            Diagnostic("Jar taraması süre bütçesi", $"{skipped} jar {Budget.TotalSeconds:F0} sn bütçesi dolduğu için incelenemedi.");

        // Bytes are divided down to whole MB, so 5,000,000 bytes show as 4; Math.Min hides the
        // overflow value 601 that strayCount can reach.
        Add(new Finding
        {
            Severity = Severity.Info,
            Title = "Jar taraması özeti",
            Description =
                $"{roots.Count} oyun dizini, {inspected} jar incelendi ({bytes / 1024 / 1024} MB), {Math.Min(strayCount, MaxStrayJars)} tanesi oyun dizini dışında.",
            Category = Categories.Diagnostic,
            IsDiagnostic = true,
            Evidence = new Evidence { Raw = string.Join(Environment.NewLine, roots) }
        });
    }

    /// <summary>
    /// Lists the direct files and folders of the root, versions and config, and matches each name
    /// against client file-name signatures.
    /// </summary>
    private void CheckNames(string root)
    {
        var entries = new List<string>();
        foreach (var dir in new[] { root, Path.Combine(root, "versions"), Path.Combine(root, "config") })
        {
            Try("dizin listesi", () =>
            {
                if (Directory.Exists(dir))
                    entries.AddRange(Directory.GetFileSystemEntries(dir));
            }, dir);
        }

        foreach (var path in entries)
        {
            var name = Path.GetFileName(path);
            foreach (var match in Signatures.Match(SignatureType.ClientFileName, name))
            {
                DateTimeOffset? modified = null;
                // If reading the time fails, modified stays null and the match is still reported.
                try { modified = Directory.GetLastWriteTime(path); } catch (Exception ex) when (IsBenign(ex)) { }
                AddSignature(match,
                    "Hile istemcisi kalıntısı: " + name,
                    $"Oyun dizininde {match.Client} ile ilişkili dosya/klasör var.",
                    new Evidence { Path = path, Raw = path }.With("konum", Path.GetFileName(Path.GetDirectoryName(path) ?? "")),
                    modified);
            }
        }
    }

    /// <summary>
    /// Returns the byte count added to the summary: 0 for a missing file or a known library,
    /// otherwise the file length.
    /// </summary>
    private async Task<long> InspectJarAsync(JarTarget target, CancellationToken ct)
    {
        var info = new FileInfo(target.Path);
        if (!info.Exists) return 0;

        var fileName = info.Name;
        // The conversion to DateTimeOffset uses the local offset, since LastWriteTime is local
        // time.
        DateTimeOffset modified = info.LastWriteTime;

        // Oyun çalışırken mods/versions altında bir jar değiştirilmiş ya da yeni
        // eklenmiş. Normal güncelleme oyun kapalıyken yapılır.
        if (target.Location is "mods" or "versions")
        {
            // When no recorded root contains the jar, FirstOrDefault gives a default pair whose
            // Key is null.
            var gameRoot = _gameStarted.FirstOrDefault(kv => PathUtil.IsUnder(target.Path, kv.Key));
            // For a game started at 10:00, a jar written at 10:00:30 is ignored, one written at
            // 10:05 is reported, and a time more than a minute ahead of now is also ignored.
            if (gameRoot.Key is not null && info.LastWriteTime > gameRoot.Value.Started.AddMinutes(1)
                && info.LastWriteTime <= DateTime.Now.AddMinutes(1))
            {
                Add(new Finding
                {
                    Severity = Severity.High,
                    Category = Categories.Injection,
                    Title = "Oyun açıkken oyun dosyası değiştirildi: " + fileName,
                    Description =
                        $"Bu {target.Location} dosyası, aynı oyun klasörünü kullanan Java süreci (PID {gameRoot.Value.Pid}) " +
                        $"{gameRoot.Value.Started:HH:mm:ss}'de başladıktan sonra, {info.LastWriteTime:HH:mm:ss}'de değiştirilmiş. " +
                        "Çalışan oyunun dosyalarına müdahale (yükleme sonrası değiştirme/gizleme) göstergesi.",
                    EventTime = info.LastWriteTime,
                    Evidence = new Evidence
                    {
                        Path = target.Path,
                        Pid = gameRoot.Value.Pid,
                        Raw = $"oyun başlangıcı {gameRoot.Value.Started:yyyy-MM-dd HH:mm:ss}, dosya değişikliği {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}"
                    }.With("konum", target.Location)
                });
            }
        }

        // Bilinen kütüphane yolundaki jar hash'lenmez ve içeriği incelenmez.
        var knownLibrary = target.Location == "libraries"
                           && LegitMods.IsKnownLibraryPath(target.RelativeLibraryPath);
        // Known libraries are not hashed, so MatchHash below gets null for them.
        string? sha256 = knownLibrary
            ? null
            : await Context.Hasher.Sha256Async(target.Path, ct).ConfigureAwait(false);

        // Shared evidence builder that captures the path, hash, location and size of this jar.
        Evidence FileEvidence(string? raw = null)
        {
            return new Evidence { Path = target.Path, Sha256 = sha256, Raw = raw }.With("konum", target.Location)
                .With("boyut", info.Length.ToString());
        }

        foreach (var match in Signatures.Match(SignatureType.ClientFileName, fileName))
        {
            AddSignature(match,
                "Hile jar adı: " + fileName,
                $"Dosya adı {match.Client} imzasıyla eşleşiyor ({target.Location}).",
                FileEvidence(),
                modified);
        }

        var hashMatch = Signatures.MatchHash(sha256);
        if (hashMatch is not null)
        {
            AddSignature(hashMatch, "Bilinen dosya hash'i: " + fileName,
                "SHA-256 imza veritabanında.", FileEvidence(), modified);
        }

        // Known libraries still go through the name and hash checks above but are not opened, and
        // return 0 so they add nothing to the byte total.
        if (knownLibrary) return 0;

        var report = await JarInspector.InspectFileAsync(target.Path, Signatures, ct).ConfigureAwait(false);
        // A file that is not a zip counts toward the bytes but gives no content findings.
        if (!report.IsZip) return info.Length;

        var modIds = string.Join(", ", report.ModIds);
        var allHits = report.AllHits().ToList();
        var genericHits = allHits.Where(h => IsGenericSignature(h.Hit.Signature)).ToList();

        // Farklı generic imza sayısı 3'ten azsa generic isabetler zayıf işaret sayılır
        // ve tek tek raporlanmaz.
        var weakGenericOnly = genericHits.Select(g => g.Hit.Signature.Id).Distinct().Count() < 3;

        // For example, two distinct generic IDs are skipped here and summed up in one Info finding
        // below, while three or more are each reported as signatures.
        foreach (var (hit, jarName) in allHits)
        {
            if (weakGenericOnly && IsGenericSignature(hit.Signature)) continue;

            // The sample entry notes the nested jar name when the hit came from an embedded jar
            // rather than the file itself.
            var evidence = FileEvidence(hit.SampleEntry + (jarName == report.Name ? "" : "  (gömülü jar: " + jarName + ")"))
                .With("isabet_sayisi", hit.Count.ToString())
                .With("mod_id", modIds)
                .With("main_class", report.MainClass);
            AddSignature(hit.Signature,
                "Jar içinde " + hit.Signature.Client + " sınıfları: " + fileName,
                $"Jar {hit.Count} girdide '{hit.Signature.Match}' yolunu içeriyor ({target.Location}).",
                evidence, modified);
        }

        if (weakGenericOnly && genericHits.Count > 0)
        {
            Add(new Finding
            {
                Severity = Severity.Info,
                Title = "Jar'da tekil genel modül adı (zayıf işaret): " + fileName,
                Description = string.Join(", ", genericHits.Select(h => h.Hit.Signature.Match.Trim('/')).Distinct())
                              + " adlı sınıf(lar) bulundu. Bu adlar meşru modlarda da geçer; hile istemcileri genelde çok sayıda böyle modül taşır. Tek başına kanıt değil.",
                Category = "Genel İşaret",
                EventTime = modified,
                Evidence = FileEvidence(string.Join("\n", genericHits.Select(h => h.Hit.SampleEntry).Distinct().Take(10)))
                    .With("mod_id", modIds)
            });
        }

        // Adding "/" to both sides makes "com/foo" match "com/foo/bar" but not "com/foobar".
        var legit = LegitMods.Classify(report.ModIds, fileName,
            package => report.Packages.Any(p => (p + "/").StartsWith(package + "/", StringComparison.Ordinal)));
        var inModsFolder = target.Location is "mods" or "stray";

        // JNIC benzeri kendi native kütüphanesini içeren tanınmayan jar'lar.
        if (legit != ModLegitimacy.Legit && report.NativeCensus is { } census
            && GameIntegrityAnalyzer.LooksNativeObfuscated(census, report.NativeEntries.Count > 0, report.JnicMarker))
        {
            // High only when the JNIC marker is present; a native-heavy jar without it is a
            // Warning.
            Add(new Finding
            {
                Severity = report.JnicMarker ? Severity.High : Severity.Warning,
                Category = "Genel İşaret",
                Title = report.JnicMarker
                    ? "JNIC ile korunan jar (kod okunamıyor): " + fileName
                    : "Kodu native'e taşınmış jar (JNIC benzeri): " + fileName,
                Description =
                    $"{census.Classes} sınıfta {census.Methods} metodun {census.NativeMethods} tanesi native (%{census.Ratio * 100:0}); " +
                    "jar kendi native kütüphanesini taşıyor. Bu yöntem kodu okunamaz hale getirir ve hile istemcilerinde kullanılır; " +
                    "meşru modlarda nadirdir. Tek başına kanıt değil — elle kontrol edin.",
                EventTime = modified,
                Evidence = FileEvidence("native kütüphaneler: " + string.Join(", ", report.NativeEntries.Take(10))
                    + "\njnic işareti: " + (report.JnicMarker ? "evet" : "hayır"))
                    .With("mod_id", modIds)
                    .With("native_oran", $"{census.Ratio:P0}")
            });
        }

        if (target.Location != "libraries" && report.AgentClass is { } agent && !LegitMods.IsKnownAgentClass(agent))
        {
            var severity = report.ClassCount >= 20 && report.ObfuscationRatio >= 0.60 ? Severity.High : Severity.Warning;
            Add(
                severity,
                "Java ajanı içeren jar: " + fileName,
                "Manifest'te Premain-Class/Agent-Class var: bu jar JVM'e ajan olarak yüklenip sınıfları değiştirebilir.",
                FileEvidence("Agent-Class: " + agent).With("mod_id", modIds),
                null,
                modified);
        }

        // Only jars in mods or stray folders with unknown legitimacy and at least 30 classes are
        // checked.
        if (inModsFolder && legit == ModLegitimacy.Unknown && report.ClassCount >= 30 && report.ObfuscationRatio >= 0.60)
        {
            Add(Severity.Low, "Yoğun obfuscation: " + fileName,
                $"{report.ClassCount} sınıfın %{report.ObfuscationRatio * 100:F0}'i 1-2 harfli; tanınan bir mod değil.",
                FileEvidence(string.Join(", ", report.TopPackages)).With("mod_id", modIds), null, modified);
        }

        if (target.Location == "mods" && legit == ModLegitimacy.Unknown)
        {
            // Only jars in the mods folder are checked, and at most ten unknown native entries are
            // listed.
            var nativeAnomalies = report.NativeEntries.Where(n => !LegitMods.IsKnownNativeName(n)).Take(10).ToList();
            if (nativeAnomalies.Count > 0)
            {
                Add(Severity.Warning, "Mod jar'ı içinde yerel ikili dosya: " + fileName,
                    "Tanınmayan bir mod .dll/.exe taşıyor; yerel kod enjeksiyonu için kullanılabilir.",
                    FileEvidence(string.Join(Environment.NewLine, nativeAnomalies)).With("mod_id", modIds), null, modified);
            }
        }

        // Meşru bile olsa PvP sunucularında sık olan modlar bilgi olarak.
        if (legit == ModLegitimacy.LegitNotable)
        {
            Add(Severity.Info, "Kısıtlı olabilecek meşru mod: " + fileName,
                "Meşru bir mod, ancak birçok PvP sunucusunda yasak/kısıtlı; sunucu kurallarına göre değerlendirin.",
                FileEvidence().With("mod_id", modIds), null, modified);
        }

        return info.Length;
    }

    /// <summary>
    /// A signature counts as generic when its Client is "generic", ignoring case.
    /// </summary>
    internal static bool IsGenericSignature(SignatureEntry signature) =>
        string.Equals(signature.Client, "generic", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads at most the last 3 MiB; the ReadWrite and Delete sharing lets a log still open in the
    /// running game be read.
    /// </summary>
    private async Task ScanLogAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path)) return;
        const int MaxRead = 3 * 1024 * 1024;
        string text;
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, true))
        {
            // For a 5 MiB log, reading starts 2 MiB in, so the first decoded character may be cut
            // off.
            if (stream.Length > MaxRead) stream.Seek(-MaxRead, SeekOrigin.End);
            var buffer = new byte[Math.Min(stream.Length, MaxRead)];
            int read, total = 0;
            // Loops because ReadAsync can return fewer bytes than asked for; it stops at end of
            // stream or when the buffer is full.
            while (total < buffer.Length && (read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false)) > 0)
                total += read;
            text = System.Text.Encoding.UTF8.GetString(buffer, 0, total);
        }

        // Splitting on '\n' leaves '\r' at the end of CRLF lines; only the sample is trimmed.
        var lines = text.Split('\n');
        // Noktalı sınıf adları (net.minecraft...) yol biçimine çevrilerek de denetlenir; her satır bir kez sayılır.
        foreach (var hit in Signatures.MatchClassPaths(lines, l => l.Replace('.', '/')))
        {
            // Log izleri en fazla High önemiyle raporlanır.
            var severity = hit.Signature.Severity > Severity.High ? Severity.High : hit.Signature.Severity;
            // The capped severity is passed in place of the signature's own severity.
            AddSignature(hit.Signature,
                "Oyun logunda " + hit.Signature.Client + " izi",
                $"Log dosyasında '{hit.Signature.Match}' geçiyor ({hit.Count} satır).",
                new Evidence { Path = path, Raw = PathUtil.Truncate(hit.SampleEntry.Trim(), 600) },
                File.GetLastWriteTime(path),
                severity);
        }
    }

    /// <summary>
    /// Location is one of mods, versions, libraries or stray; RelativeLibraryPath is set only for
    /// libraries.
    /// </summary>
    private sealed record JarTarget(string Path, string Location, string? RelativeLibraryPath);
}
