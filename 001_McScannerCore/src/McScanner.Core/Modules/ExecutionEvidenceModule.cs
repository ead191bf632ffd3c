using System.Buffers.Binary;
using System.Runtime.InteropServices;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;
using Microsoft.Win32;

namespace McScanner.Core.Modules;

/// <summary>
/// Bir programın çalıştığını gösteren tek iz: kaynağı, adı, tam yolu (biliniyorsa), son çalışma
/// zamanı, çalışma sayısı ve (Prefetch'te) çalışırken yüklediği dosyalar.
/// </summary>
public sealed record ExecutionTrace(
    string Source,
    string Name,
    string? Path,
    DateTimeOffset? LastRun,
    int RunCount = 0,
    IReadOnlyList<string>? LoadedFiles = null)
{
    /// <summary>Ayrıştırılmış bir Prefetch kaydı; <c>\VOLUME{…}</c> yolları sürücü köküne çevrilir.</summary>
    public static ExecutionTrace FromPrefetch(PrefetchInfo info, IReadOnlyDictionary<uint, string>? volumes)
    {
        var path = PrefetchParser.ResolveExecutablePath(info);
        return new ExecutionTrace("Prefetch", info.ExecutableName,
            path is null ? null : PrefetchParser.ConvertVolumePath(path, volumes),
            info.LastRun, info.RunCount,
            info.FileNames.Select(f => PrefetchParser.ConvertVolumePath(f, volumes)).ToList());
    }
}

/// <summary>
/// M8 — Yürütme kanıtı. Prefetch, UserAssist, AppCompatCache (ShimCache) ve Amcache'ten çalışmış
/// programları toplar; imzayla eşleşenleri, kullanıcı klasörlerinden çalışıp artık diskte olmayan ya da
/// geçerli imzası olmayanları ve Java'nın Prefetch kaydındaki dış dosyaları raporlar.
/// </summary>
public sealed class ExecutionEvidenceModule : ScanModuleBase
{
    private const string UserAssistPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";
    private const string AppCompatCachePath = @"SYSTEM\CurrentControlSet\Control\Session Manager\AppCompatCache";
    private const ushort CompressionFormatXpressHuff = 4;

    /// <summary>Konumu yüzünden raporlanan programlardan en yeni bu kadarı ayrı bulgu olur.</summary>
    private const int MaxProgramFindings = 50;

    private static readonly SignatureType[] NameTypes = { SignatureType.Process, SignatureType.FileName, SignatureType.ClientFileName };

    public ExecutionEvidenceModule(ScanContext context) : base(context) { }

    public override string Id => "M8";
    public override string Name => "Yürütme Kanıtı";
    public override string Category => Categories.Execution;
    public override int SeverityWeight => 80;
    public override bool RequiresAdmin => true;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var traces = new List<ExecutionTrace>();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var prefetch = Path.Combine(windows, "Prefetch");
        Try("Prefetch", () => traces.AddRange(ReadPrefetch(prefetch, ct)), prefetch);
        Try("UserAssist", () => traces.AddRange(ReadUserAssist()));
        Try("AppCompatCache", () => traces.AddRange(ReadShimCache()));
        var amcache = Path.Combine(windows, "appcompat", "Programs", "Amcache.hve");
        Try("Amcache", () => traces.AddRange(ReadAmcache(amcache, ct)), amcache);
        await EvaluateAsync(traces, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Yürütme izlerini değerlendirir. Aynı program (yol, yoksa ad) tek kayıtta birleşir: adı ya da yolu
    /// imzayla eşleşirse imza bulgusu, değilse kullanıcı yazılabilir bir konumdan çalışıp dosyası artık
    /// yoksa ya da geçerli imzası yoksa bulgu olur. Java çalışmalarının yüklediği dış dosyalar ayrıca
    /// değerlendirilir; sonunda kaynak başına sayılarla bir özet yazılır.
    /// </summary>
    public async Task EvaluateAsync(IReadOnlyList<ExecutionTrace> traces, CancellationToken ct)
    {
        var flagged = new List<(ExecutionTrace Program, string Sources, FilePresence Presence)>();
        int programs = 0, signatureHits = 0;

        foreach (var group in traces.GroupBy(t => t.Path ?? t.Name, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            programs++;
            var program = group.OrderByDescending(t => t.LastRun).First() with
            {
                LastRun = group.Max(t => t.LastRun),
                RunCount = group.Max(t => t.RunCount),
            };
            var sources = string.Join(", ", group.Select(t => t.Source).Distinct());

            var matches = Signatures.MatchAny(program.Name, NameTypes)
                .Concat(Signatures.MatchAny(program.Path, NameTypes))
                .DistinctBy(s => s.Id)
                .ToList();
            foreach (var entry in matches)
            {
                var evidence = await BuildFileEvidenceAsync(program.Path, ct).ConfigureAwait(false);
                AddSignature(entry,
                    $"Çalıştırılmış bilinen araç/hile: {entry.Client} ({program.Name})",
                    $"{sources} kaydı '{entry.Match}' imzasıyla eşleşen bir programın bu bilgisayarda çalıştığını gösteriyor. {entry.Note}",
                    TraceEvidence(evidence, program, sources), program.LastRun);
                signatureHits++;
            }

            if (matches.Count > 0 || program.Path is null || !IsExecutable(program.Name) || !PathUtil.IsUserWritable(program.Path))
            {
                continue;
            }

            var presence = ProcessModule.ProbePresence(program.Path);
            if (presence == FilePresence.Unknown ||
                (presence == FilePresence.Exists &&
                 Context.Authenticode.Verify(program.Path).State is SignatureState.Valid or SignatureState.Unknown))
            {
                continue;
            }

            flagged.Add((program, sources, presence));
        }

        foreach (var (program, sources, presence) in flagged.OrderByDescending(f => f.Program.LastRun).Take(MaxProgramFindings))
        {
            var evidence = TraceEvidence(
                await BuildFileEvidenceAsync(program.Path, ct, compute: presence == FilePresence.Exists).ConfigureAwait(false),
                program, sources);
            if (presence == FilePresence.Missing)
            {
                Add(Severity.Review, "Çalıştırılmış, artık diskte olmayan program: " + program.Name,
                    $"{sources} kaydına göre kullanıcı klasöründeki bu program çalışmış; dosyası sonradan silinmiş ya da taşınmış.",
                    evidence, null, program.LastRun);
            }
            else
            {
                Add(Severity.Review, "Kullanıcı klasöründen çalışmış imzasız program: " + program.Name,
                    $"{sources} kaydına göre çalışmış; dosyanın geçerli bir imzası yok ({evidence.SignatureStatus}).",
                    evidence, null, program.LastRun);
            }
        }

        var gameRoots = MinecraftLocator.GameRoots(Options);
        var javaHits = 0;
        foreach (var run in traces.Where(t => t.LoadedFiles is { Count: > 0 } && IsJava(t.Name)))
        {
            javaHits += EvaluateJavaRun(run, gameRoots);
        }

        var perSource = traces.GroupBy(t => t.Source).Select(g => $"{g.Key}: {g.Count()}");
        Add(new Finding
        {
            Severity = Severity.Info,
            IsDiagnostic = true,
            Title = "Yürütme kanıtı özeti",
            Description =
                $"{traces.Count} yürütme izi okundu ({(traces.Count == 0 ? "kaynak yok" : string.Join(", ", perSource))}); " +
                $"{programs} farklı program, {signatureHits} imza eşleşmesi, kullanıcı klasöründen çalışıp silinmiş/imzasız {flagged.Count} program" +
                (flagged.Count > MaxProgramFindings ? $" (en yeni {MaxProgramFindings} tanesi bulgu olarak)" : "") +
                $", Java'nın yüklediği {javaHits} dış dosya.",
            Evidence = new Evidence
            {
                Raw = string.Join(Environment.NewLine, flagged.OrderByDescending(f => f.Program.LastRun).Skip(MaxProgramFindings).Take(80)
                    .Select(f => $"{f.Program.LastRun:yyyy-MM-dd HH:mm}  [{f.Sources}]  {f.Program.Path}")),
            },
        });
    }

    /// <summary>
    /// Bir Java çalışmasının Prefetch'teki dosya listesi: JRE'nin, Windows'un ve oyun köklerinin dışında
    /// kalan, bilinen bir yerel kütüphane olmayan çalıştırılabilir dosya bulgu olur.
    /// </summary>
    private int EvaluateJavaRun(ExecutionTrace run, IReadOnlyList<string> gameRoots)
    {
        var java = run.Path ?? run.Name;
        var jreRoot = run.Path is null ? null : Parent(Parent(run.Path));   // …\<jre>\bin\javaw.exe
        var hits = 0;
        foreach (var file in run.LoadedFiles!)
        {
            var name = ExecutionPathText.FileName(file);
            if (!IsExecutable(name) ||
                (jreRoot is { Length: > 0 } && PathUtil.IsUnder(file, jreRoot)) ||
                PathUtil.Classify(file) == PathZone.Windows ||
                gameRoots.Any(root => PathUtil.IsUnder(file, root)) ||
                LegitMods.IsKnownNativeName(name))
            {
                continue;
            }

            Evidence NewEvidence() => new Evidence { Path = file, Raw = java }
                .With("java_yukledi", "evet")
                .With("java", java)
                .With("son_calisma", run.LastRun?.ToString("yyyy-MM-dd HH:mm:ss"));

            hits++;
            var matches = Signatures.MatchAny(name, NameTypes).ToList();
            foreach (var entry in matches)
            {
                AddSignature(entry, $"Java'nın yüklediği bilinen hile dosyası: {entry.Client} ({name})",
                    $"Java'nın Prefetch kaydına göre JVM bu dosyayı yüklemiş. {entry.Note}", NewEvidence(), run.LastRun);
            }

            if (matches.Count == 0)
            {
                Add(Severity.Medium, "Java'nın yüklediği dış dosya: " + name,
                    "Java'nın Prefetch kaydına göre JVM, JRE, Windows ve oyun klasörleri dışındaki bu dosyayı yüklemiş.",
                    NewEvidence(), null, run.LastRun);
            }
        }

        return hits;
    }

    private static Evidence TraceEvidence(Evidence evidence, ExecutionTrace program, string sources)
    {
        evidence.Path ??= program.Name;
        return evidence
            .With("kaynak", sources)
            .With("calisma_sayisi", program.RunCount > 0 ? program.RunCount.ToString() : null)
            .With("son_calisma", program.LastRun?.ToString("yyyy-MM-dd HH:mm:ss"));
    }

    private bool IsJava(string name) =>
        Options.JavaProcessNames.Contains(Path.GetFileNameWithoutExtension(name), StringComparer.OrdinalIgnoreCase);

    private static bool IsExecutable(string name) =>
        StringCarver.DefaultExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    private static string Parent(string path)
    {
        var slash = path.LastIndexOfAny(new[] { '\\', '/' });
        return slash > 0 ? path[..slash] : "";
    }

    // ---------------------------------------------------------------
    // Toplama
    // ---------------------------------------------------------------

    private List<ExecutionTrace> ReadPrefetch(string folder, CancellationToken ct)
    {
        var files = Directory.GetFiles(folder, "*.pf");
        var volumes = VolumeSerials();
        var traces = new List<ExecutionTrace>();
        var failed = new List<string>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var data = File.ReadAllBytes(file);
                if (PrefetchParser.IsCompressed(data))
                {
                    data = Decompress(data);
                }

                if (PrefetchParser.TryParse(data, out var info, out var error))
                {
                    traces.Add(ExecutionTrace.FromPrefetch(info!, volumes));
                }
                else
                {
                    failed.Add(Path.GetFileName(file) + ": " + error);
                }
            }
            catch (Exception ex) when (IsBenign(ex))
            {
                failed.Add(Path.GetFileName(file) + ": " + Describe(ex));
            }
        }

        if (failed.Count > 0)
        {
            Diagnostic("Okunamayan Prefetch dosyaları",
                $"{failed.Count} / {files.Length} dosya okunamadı. " + string.Join("; ", failed.Take(10)), folder);
        }

        return traces;
    }

    /// <summary>Birim seri numarası → sürücü kökü; Prefetch'in <c>\VOLUME{…-seri}</c> yolları için.</summary>
    private static Dictionary<uint, string> VolumeSerials()
    {
        var map = new Dictionary<uint, string>();
        foreach (var root in Environment.GetLogicalDrives())
        {
            if (GetVolumeInformationW(root, 0, 0, out var serial, out _, out _, 0, 0))
            {
                map.TryAdd(serial, root);
            }
        }

        return map;
    }

    /// <summary>
    /// Windows 10+ Prefetch (MAM): "MAM" + biçim baytı (0x04, CRC'li 0x84), açılmış boyut, CRC'liyse
    /// CRC32, ardından Xpress Huffman verisi; ntdll'in <c>RtlDecompressBufferEx</c> işlevi açar.
    /// </summary>
    private static unsafe byte[] Decompress(byte[] data)
    {
        var size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
        var start = (data[3] & 0x80) != 0 ? 12 : 8;
        if (size == 0 || size > 64 * 1024 * 1024 || data.Length <= start)
        {
            throw new InvalidDataException("MAM başlığı bozuk.");
        }

        var status = RtlGetCompressionWorkSpaceSize(CompressionFormatXpressHuff, out _, out var workspaceSize);
        if (status != 0)
        {
            throw new InvalidDataException($"RtlGetCompressionWorkSpaceSize: NTSTATUS 0x{status:X8}");
        }

        var output = new byte[size];
        var workspace = new byte[Math.Max(1, workspaceSize)];
        fixed (byte* o = output)
        fixed (byte* i = &data[start])
        fixed (byte* w = workspace)
        {
            status = RtlDecompressBufferEx(CompressionFormatXpressHuff, o, size, i, (uint)(data.Length - start), out var final, w);
            if (status != 0)
            {
                throw new InvalidDataException($"MAM açılamadı: NTSTATUS 0x{status:X8}");
            }

            return final == size ? output : output[..(int)final];
        }
    }

    private static List<ExecutionTrace> ReadUserAssist()
    {
        var traces = new List<ExecutionTrace>();
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        using var root = hive.OpenSubKey(UserAssistPath);
        if (root is null)
        {
            return traces;
        }

        foreach (var guid in root.GetSubKeyNames())
        {
            using var countKey = root.OpenSubKey(guid + @"\Count");
            if (countKey is null)
            {
                continue;
            }

            foreach (var valueName in countKey.GetValueNames())
            {
                if (UserAssistDecoder.Decode(valueName, countKey.GetValue(valueName) as byte[]) is not { } entry)
                {
                    continue;
                }

                var path = entry.ResolvedPath;
                traces.Add(new ExecutionTrace("UserAssist", ExecutionPathText.FileName(path),
                    ExecutionPathText.IsDosPath(path) ? path : null, entry.LastRun, entry.RunCount));
            }
        }

        return traces;
    }

    private static List<ExecutionTrace> ReadShimCache()
    {
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(AppCompatCachePath);
        if (key?.GetValue("AppCompatCache") is not byte[] data)
        {
            return new List<ExecutionTrace>();
        }

        // ShimCache'in zamanı dosyanın değişme zamanıdır, çalışma zamanı değil.
        return ShimCacheParser.Parse(data)
            .Where(e => !e.IsPackage)
            .Select(e => PathUtil.NormalizeNtPath(e.Path))
            .Where(p => p.Length > 0)
            .Select(p => new ExecutionTrace("ShimCache", ExecutionPathText.FileName(p), p, null))
            .ToList();
    }

    private List<ExecutionTrace> ReadAmcache(string path, CancellationToken ct)
    {
        byte[] hive;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            hive = new byte[stream.Length];
            stream.ReadExactly(hive);
        }
        catch (IOException ex) when (ex is not (FileNotFoundException or DirectoryNotFoundException))
        {
            Diagnostic("Amcache kilitli",
                "Amcache.hve sistem tarafından açık tutulduğu için okunamadı; Amcache izleri bu taramada yok. " + Describe(ex), path);
            return new List<ExecutionTrace>();
        }

        var paths = StringCarver.CarveUtf16Paths(hive, ct: ct);
        var named = paths.Select(ExecutionPathText.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return paths
            .Select(p => new ExecutionTrace("Amcache", ExecutionPathText.FileName(p), ExecutionPathText.IsDosPath(p) ? p : null, null))
            .Concat(StringCarver.CarveAmcacheKeyNames(hive).Where(n => !named.Contains(n))
                .Select(n => new ExecutionTrace("Amcache", n, null, null)))
            .ToList();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string rootPath, nint volumeName, int volumeNameSize,
        out uint serialNumber, out uint maxComponentLength, out uint flags, nint fileSystemName, int fileSystemNameSize);

    [DllImport("ntdll.dll")]
    private static extern uint RtlGetCompressionWorkSpaceSize(ushort format, out uint bufferWorkSpaceSize, out uint fragmentWorkSpaceSize);

    [DllImport("ntdll.dll")]
    private static extern unsafe uint RtlDecompressBufferEx(ushort format, byte* uncompressed, uint uncompressedSize,
        byte* compressed, uint compressedSize, out uint finalUncompressedSize, byte* workspace);
}
