using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Modules;

/// <summary>
/// M15 — Çekirdek Telemetrisi.
/// Tarayıcının minifilter sürücüsünün iletişim portuna (<see cref="KernelTelemetryProtocol.PortName"/>) bağlanır,
/// sürücü istatistiklerini ister ve olay tamponunu boşaltır: süreç başlatmaları, süreçlere yüklenen görüntüler
/// ve çekirdeğe yüklenen sürücüler. Tarama başlamadan önce çalışıp kapanan araçlar da burada iz bırakır.
/// </summary>
public sealed class KernelTelemetryModule : ScanModuleBase
{
    private const int HResultFileNotFound = unchecked((int)0x80070002);
    private const int HResultPathNotFound = unchecked((int)0x80070003);

    [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
    private static extern int FilterConnectCommunicationPort(string portName, uint options, nint context,
        ushort contextSize, nint securityAttributes, out SafeFileHandle port);

    [DllImport("fltlib.dll")]
    private static extern int FilterSendMessage(SafeFileHandle port, byte[] inBuffer, uint inSize,
        byte[] outBuffer, uint outSize, out uint returned);

    public KernelTelemetryModule(ScanContext context) : base(context)
    {
    }

    public override string Id => "M15";
    public override string Name => "Çekirdek Telemetrisi";
    public override string Category => Categories.Injection;
    public override bool RequiresAdmin => true;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        SafeFileHandle? port = null;
        if (!Try("çekirdek telemetri portu", () => port = Connect()))
        {
            return;
        }
        if (port is null)
        {
            Diagnostic("Çekirdek sürücüsü yüklü değil",
                $"Tarayıcının minifilter sürücüsü yüklü değil ({KernelTelemetryProtocol.PortName} iletişim portu yok); çekirdek telemetrisi okunamadı.");
            return;
        }

        KernelStats? stats = null;
        var events = new List<KernelEvent>();
        using (var handle = port)
        {
            if (!Try("sürücü istatistikleri", () => stats = KernelTelemetryProtocol.ParseStats(
                    Send(handle, KernelTelemetryProtocol.CommandGetStats, KernelTelemetryProtocol.StatsSize))))
            {
                return;
            }
            if (stats is null)
            {
                Diagnostic("Sürücü istatistikleri okunamadı", "Sürücü istatistik isteğine geçerli bir yanıt vermedi; olaylar okunmadı.");
                return;
            }
            if (stats.ProtocolVersion != KernelTelemetryProtocol.ProtocolVersion)
            {
                Diagnostic("Sürücü protokolü uyumsuz",
                    $"Sürücü protokol sürümü {stats.ProtocolVersion}, tarayıcı {KernelTelemetryProtocol.ProtocolVersion} bekliyor; olaylar okunmadı.");
                return;
            }

            // Tampon boşalana kadar olaylar istenir.
            Try("sürücü olayları", () =>
            {
                uint remaining;
                do
                {
                    ct.ThrowIfCancellationRequested();
                    var batch = KernelTelemetryProtocol.ParseEventsReply(
                        Send(handle, KernelTelemetryProtocol.CommandGetEvents, KernelTelemetryProtocol.MaxReplyBytes), out remaining);
                    events.AddRange(batch);
                    if (batch.Count == 0)
                    {
                        break;
                    }
                } while (remaining > 0);
            });
        }

        var processes = await Context.GetProcessesAsync(ct).ConfigureAwait(false);
        Evaluate(events, stats, processes, ct);
    }

    /// <summary>
    /// Sürücü olaylarını değerlendirir: çalışan bir Java sürecine yüklenen imzalı/bilinen modül ya da bilinen
    /// bir oyun kütüphanesi olmayan yabancı modül, imzayla eşleşen süreç başlatma ve zafiyetli sürücü yüklemesi.
    /// </summary>
    public void Evaluate(IReadOnlyList<KernelEvent> events, KernelStats? stats, IReadOnlyList<ProcessInfo> processes,
        CancellationToken ct)
    {
        var gameRoots = MinecraftLocator.GameRoots(Options);
        var byPid = new Dictionary<int, ProcessInfo>();
        foreach (var process in processes)
        {
            byPid[process.Pid] = process;
        }

        // PID yeniden kullanılmış olabilir: olay, Java süreci başlamadan önceyse o sürece ait değildir.
        ProcessInfo? RunningJava(KernelEvent ev) =>
            byPid.TryGetValue(ev.ProcessId, out var p) && p.IsJava(Options)
            && (p.StartTime is not { } started || ev.Time is not { } at || at >= started)
                ? p
                : null;

        if (stats is { DroppedEvents: > 0 })
        {
            Diagnostic("Çekirdek olayları kaybolmuş",
                $"Sürücü tamponu dolduğu için {stats.DroppedEvents} olay kaydedilemedi; çekirdek telemetrisi eksik.");
        }

        int creates = 0, imageLoads = 0, driverLoads = 0, javaImages = 0;
        foreach (var ev in events)
        {
            ct.ThrowIfCancellationRequested();
            var path = PathUtil.NormalizeNtPath(ev.ImagePath) is { Length: > 0 } normalized ? normalized : ev.ImagePath;
            var name = path[(path.LastIndexOfAny(['\\', '/']) + 1)..];

            Evidence NewEvidence() =>
                new Evidence
                {
                    Path = path,
                    Pid = ev.ProcessId,
                    Raw = $"{ev.Type} #{ev.Sequence} {ev.Time:yyyy-MM-dd HH:mm:ss} PID {ev.ProcessId} (üst süreç {ev.ParentProcessId})"
                          + Environment.NewLine + path
                          + (ev.CommandLine.Length > 0 ? Environment.NewLine + ev.CommandLine : ""),
                }.With("olay", ev.Type.ToString())
                 .With("taban_adres", ev.ImageBase != 0 ? "0x" + ev.ImageBase.ToString("X") : "");

            if (ev.Type == KernelEventType.ProcessCreate)
            {
                creates++;
                if (Signatures.BestMatch(path, SignatureType.ProcessName) is { } tool)
                {
                    var running = byPid.TryGetValue(ev.ProcessId, out var current)
                                  && string.Equals(current.Name, name, StringComparison.OrdinalIgnoreCase);
                    AddSignature(tool, "Çekirdek kaydında bilinen araç başlatılmış: " + name,
                        running
                            ? $"{tool.Client} sürücü kaydına göre başlatıldı ve şu anda da çalışıyor."
                            : $"{tool.Client} tarama öncesinde çalışıp kapanmış; yalnızca sürücünün kaydında iz bıraktı.",
                        NewEvidence(), ev.Time);
                }
                continue;
            }
            if (ev.Type != KernelEventType.ImageLoad)
            {
                continue;
            }

            if (ev.IsSystemModeImage)
            {
                driverLoads++;
                if (Signatures.BestMatch(name, SignatureType.VulnerableDriver) is { } driver)
                {
                    AddSignature(driver, "Zafiyetli sürücü yüklenmiş: " + name,
                        $"Sürücü kaydına göre bilinen zafiyetli sürücü ({driver.Client}) çekirdeğe yüklendi; şu an yüklü olmasa da iz bıraktı.",
                        NewEvidence(), ev.Time);
                }
                continue;
            }

            imageLoads++;
            if (RunningJava(ev) is not { } java)
            {
                continue;
            }
            javaImages++;

            var matched = false;
            foreach (var entry in Signatures.Match(SignatureType.FileName, path))
            {
                matched = true;
                AddSignature(entry, "Java sürecine bilinen modül yüklenmiş: " + name,
                    $"{java.Name} (PID {java.Pid}) içine imza veritabanıyla eşleşen modül yüklendi ({entry.Client}).",
                    NewEvidence(), ev.Time);
            }
            if (matched)
            {
                continue;
            }

            // M3'ün modül kuralları: JRE, oyun dizini, Windows, güvenilir imza ve bilinen yerel kütüphaneler bulgu değildir.
            var signature = Context.Authenticode.Verify(path);
            var zone = PathUtil.Classify(path);
            var javaHome = Path.GetDirectoryName(Path.GetDirectoryName(java.Path));
            var assessment = InjectionAnalyzer.ClassifyModule(new ModuleFacts(
                path, signature.State, signature.IsValid && Context.Whitelist.IsTrustedSigner(signature.Signer),
                InJavaHome: javaHome is not null && PathUtil.IsUnder(path, javaHome),
                InGameRoot: gameRoots.Any(root => PathUtil.IsUnder(path, root)),
                InWindows: zone == PathZone.Windows, InProgramFiles: zone == PathZone.ProgramFiles, InTemp: zone == PathZone.Temp,
                KnownNative: InjectionAnalyzer.IsKnownNativeLibrary(path)));
            if (assessment.Severity is not { } severity || assessment.Verdict is ModuleVerdict.KnownNativeLibrary or ModuleVerdict.TrustedOverlay)
            {
                continue;
            }
            var evidence = NewEvidence();
            evidence.SignatureStatus = File.Exists(path) ? signature.Display : "dosya yok";
            evidence.Signer = signature.Signer;
            Add(severity, "Java sürecine yüklenmiş: " + assessment.Title,
                $"{java.Name} (PID {java.Pid}): {assessment.Description} Sürücü kaydı sonradan çıkarılmış (unload) modülleri de gösterir.",
                evidence, null, ev.Time);
        }

        Add(Severity.Info, "Çekirdek telemetrisi özeti",
            (stats is null
                ? ""
                : $"Sürücü sürümü {stats.DriverVersion}, yüklenme {stats.LoadTime:yyyy-MM-dd HH:mm}; toplam {stats.TotalEvents} olay, "
                  + $"{stats.DroppedEvents} kayıp, tampon {stats.BufferUsed}/{stats.BufferSize} bayt. ")
            + $"Bu taramada {events.Count} olay okundu: {creates} süreç başlatma, {imageLoads} modül yükleme "
            + $"({javaImages} tanesi çalışan Java süreçlerine), {driverLoads} sürücü yükleme.",
            new Evidence().With("key", "kernel-summary"));
    }

    /// <summary>Sürücü portuna bağlanır; port yoksa (sürücü yüklü değil) null.</summary>
    private static SafeFileHandle? Connect()
    {
        int hr = FilterConnectCommunicationPort(KernelTelemetryProtocol.PortName, 0, 0, 0, 0, out var port);
        if (hr is HResultFileNotFound or HResultPathNotFound)
        {
            port.Dispose();
            return null;
        }
        Marshal.ThrowExceptionForHR(hr);
        return port;
    }

    private static byte[] Send(SafeFileHandle port, uint command, int replySize)
    {
        var request = KernelTelemetryProtocol.BuildRequest(command);
        var reply = new byte[replySize];
        Marshal.ThrowExceptionForHR(FilterSendMessage(port, request, (uint)request.Length, reply, (uint)reply.Length, out var returned));
        return reply[..(int)Math.Min(returned, (uint)reply.Length)];
    }
}
