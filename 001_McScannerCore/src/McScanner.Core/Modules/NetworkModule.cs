using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Modules;

/// <summary>
/// M14 — Ağ.
/// iphlpapi <c>GetExtendedTcpTable</c>/<c>GetExtendedUdpTable</c> ile soketler ve sahip süreçleri, sistem
/// dizinindeki hosts dosyası ve kullanıcının proxy ayarı (<c>Internet Settings</c>) okunur; ham tablolar
/// <see cref="NetworkAnalyzer"/> ile çözülür ve değerlendirilir.
/// </summary>
public sealed class NetworkModule : ScanModuleBase
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const int UdpTableOwnerPid = 1;
    private const uint ErrorInsufficientBuffer = 122;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(byte[]? table, ref int size, bool order, int family, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedUdpTable(byte[]? table, ref int size, bool order, int family, int tableClass, uint reserved);

    public NetworkModule(ScanContext context) : base(context)
    {
    }

    public override string Id => "M14";
    public override string Name => "Ağ Bağlantıları";
    public override string Category => Categories.Network;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var connections = new List<TcpConnection>();
        var udp = new List<UdpListener>();
        Try("TCP tablosu (IPv4)", () => connections.AddRange(NetworkAnalyzer.ParseTcpTableV4(ReadTable(AfInet, udp: false))));
        Try("TCP tablosu (IPv6)", () => connections.AddRange(NetworkAnalyzer.ParseTcpTableV6(ReadTable(AfInet6, udp: false))));
        Try("UDP tablosu", () => udp.AddRange(NetworkAnalyzer.ParseUdpTableV4(ReadTable(AfInet, udp: true))));

        var hostsPath = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
        IReadOnlyList<HostsEntry> hosts = [];
        Try("hosts dosyası", () => hosts = NetworkAnalyzer.ParseHosts(File.ReadAllText(hostsPath)), hostsPath);

        string? proxyServer = null;
        Try("proxy ayarı", () => proxyServer = ReadProxyServer());

        var processes = await Context.GetProcessesAsync(ct).ConfigureAwait(false);
        Evaluate(connections, udp, hosts, hostsPath, proxyServer, processes, ct);
    }

    /// <summary>
    /// Ağ kayıtlarını değerlendirir: hata ayıklama (JDWP) portundaki Java süreci, Java'ya loopback üzerinden
    /// bağlanan yerel süreç, hosts dosyasında sinkhole'a yönlendirilen kimlik doğrulama sunucusu ve bu makineyi
    /// gösteren proxy. <paramref name="proxyServer"/> proxy kapalıysa null'dır.
    /// </summary>
    public void Evaluate(IReadOnlyList<TcpConnection> connections, IReadOnlyList<UdpListener> udp,
        IReadOnlyList<HostsEntry> hosts, string hostsPath, string? proxyServer, IReadOnlyList<ProcessInfo> processes,
        CancellationToken ct)
    {
        var byPid = new Dictionary<int, ProcessInfo>();
        foreach (var process in processes)
        {
            byPid[process.Pid] = process;
        }
        bool IsJava(int pid) => byPid.TryGetValue(pid, out var p) && p.IsJava(Options);
        string NameOf(int pid) => byPid.TryGetValue(pid, out var p) ? p.Name : "PID " + pid;

        string DescribeConnection(TcpConnection c) =>
            $"{NetworkAnalyzer.FormatEndpoint(c.LocalAddress, c.LocalPort)} → {NetworkAnalyzer.FormatEndpoint(c.RemoteAddress, c.RemotePort)} "
            + $"{NetworkAnalyzer.StateName(c.State)} ({NetworkAnalyzer.ScopeLabel(NetworkAnalyzer.ClassifyEndpoint(c.RemoteAddress))})";

        Evidence ProcessEvidence(int pid, string raw) =>
            new Evidence { Pid = pid, Path = byPid.TryGetValue(pid, out var p) ? p.Path : null, Raw = raw }
                .With("surec", NameOf(pid));

        var javaLines = new List<string>();
        foreach (var connection in connections)
        {
            ct.ThrowIfCancellationRequested();
            if (IsJava(connection.Pid))
            {
                javaLines.Add($"{NameOf(connection.Pid)} (PID {connection.Pid})  TCP  {DescribeConnection(connection)}");

                // JDWP: Java bir hata ayıklama portunu dinliyor ya da o portta bir hata ayıklayıcıyla konuşuyor.
                if (connection.IsListening && NetworkAnalyzer.IsDebugPort(connection.LocalPort))
                {
                    Add(Severity.High, $"Java süreci hata ayıklama portunu dinliyor: {connection.LocalPort}",
                        $"{NameOf(connection.Pid)} (PID {connection.Pid}) {NetworkAnalyzer.FormatEndpoint(connection.LocalAddress, connection.LocalPort)} "
                        + "adresinde dinliyor. Bu port JDWP hata ayıklayıcısının "
                        + "yaygın portudur; bağlanan bir araç oyunun sınıflarını ve belleğini çalışma anında değiştirebilir.",
                        ProcessEvidence(connection.Pid, DescribeConnection(connection)).With("port", connection.LocalPort.ToString()));
                }
                else if (connection.IsEstablished
                         && (NetworkAnalyzer.IsDebugPort(connection.LocalPort) || NetworkAnalyzer.IsDebugPort(connection.RemotePort))
                         && NetworkAnalyzer.ClassifyEndpoint(connection.RemoteAddress) != EndpointScope.Public)
                {
                    Add(Severity.High, "Java süreci hata ayıklama portunda bağlı",
                        $"{NameOf(connection.Pid)} (PID {connection.Pid}) bir JDWP hata ayıklama portu üzerinden bağlı: {DescribeConnection(connection)}.",
                        ProcessEvidence(connection.Pid, DescribeConnection(connection)));
                }
                continue;
            }

            // Java dışı bir yerel süreç Java'ya loopback üzerinden bağlı.
            if (connection.IsEstablished
                && NetworkAnalyzer.FindLoopbackPeerPid(connections, connection) is { } peer
                && peer != connection.Pid && IsJava(peer))
            {
                Add(Severity.Medium, $"Yerel süreç Java'ya bağlı: {NameOf(connection.Pid)}",
                    $"{NameOf(connection.Pid)} (PID {connection.Pid}), {NameOf(peer)} (PID {peer}) Java sürecine loopback üzerinden bağlı: "
                    + $"{DescribeConnection(connection)}. Harici hile istemcileri oyuna enjekte ettikleri parçayla bu yolla haberleşir.",
                    ProcessEvidence(connection.Pid, DescribeConnection(connection)).With("java_pid", peer.ToString()));
            }
        }

        foreach (var listener in udp.Where(u => IsJava(u.Pid)))
        {
            javaLines.Add($"{NameOf(listener.Pid)} (PID {listener.Pid})  UDP  {NetworkAnalyzer.FormatEndpoint(listener.LocalAddress, listener.LocalPort)}");
        }

        // Oyunun kimlik doğrulama sunucuları hosts dosyasında bir sinkhole'a gönderilmiş.
        foreach (var entry in hosts.Where(e => NetworkAnalyzer.IsProtectedAuthHost(e.Host) && NetworkAnalyzer.IsSinkholeAddress(e.Address)))
        {
            Add(Severity.High, "Kimlik doğrulama sunucusu hosts dosyasında engellenmiş: " + entry.Host,
                $"hosts dosyasının {entry.Line}. satırı {entry.Host} adını {entry.Address} adresine yönlendiriyor. "
                + "Oturum doğrulamasını kapatmak, oyunu çevrimdışı/cracked moda düşürmek için kullanılır.",
                new Evidence { Path = hostsPath, Raw = $"{entry.Line}: {entry.Address} {entry.Host}" }.With("satir", entry.Line.ToString()));
        }

        // Sistem proxy'si bu makineyi gösteriyor: trafiği yerelde dinleyen süreç varsa o bilinir.
        if (proxyServer is not null && NetworkAnalyzer.IsLoopbackProxy(proxyServer))
        {
            var ports = NetworkAnalyzer.ParseProxyServer(proxyServer)
                .Where(e => NetworkAnalyzer.IsLoopbackHost(e.Host) && e.Port > 0)
                .Select(e => e.Port)
                .ToHashSet();
            var owner = connections.FirstOrDefault(c => c.IsListening && ports.Contains(c.LocalPort));
            var evidence = (owner is null ? new Evidence { Raw = proxyServer } : ProcessEvidence(owner.Pid, proxyServer))
                .With("proxy", proxyServer);
            Add(Severity.Medium, "Sistem proxy'si bu makineyi gösteriyor",
                $"Kullanıcının proxy ayarı ({PathUtil.Truncate(proxyServer, 120)}) yerel makineye yönlendiriyor"
                + (owner is null ? "." : $"; portu {NameOf(owner.Pid)} (PID {owner.Pid}) dinliyor.")
                + " Ağ trafiğini yerelde araya giren bir araçtan geçirmek için kullanılır.",
                evidence);
        }

        Add(Severity.Info, "Ağ özeti",
            $"{connections.Count} TCP soketi ({connections.Count(c => c.IsListening)} dinleyen), {udp.Count} UDP soketi; "
            + $"Java süreçlerinin {javaLines.Count} soketi; hosts dosyasında {hosts.Count} girdi; proxy: {proxyServer ?? "kapalı"}.",
            new Evidence { Raw = string.Join(Environment.NewLine, javaLines.Take(120)) }.With("key", "network-summary"));
    }

    /// <summary>Bağlantı tablosunu ham baytlar olarak okur (tampon yetmezse büyütüp yeniden sorar).</summary>
    private static byte[] ReadTable(int family, bool udp)
    {
        int size = 0;
        byte[]? table = null;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            uint result = udp
                ? GetExtendedUdpTable(table, ref size, false, family, UdpTableOwnerPid, 0)
                : GetExtendedTcpTable(table, ref size, false, family, TcpTableOwnerPidAll, 0);
            if (result == 0 && table is not null)
            {
                return table;
            }
            if (result != 0 && result != ErrorInsufficientBuffer)
            {
                throw new Win32Exception((int)result);
            }
            table = new byte[size + 4096]; // tablo iki çağrı arasında büyüyebilir
            size = table.Length;
        }
        throw new IOException("Bağlantı tablosu sürekli büyüdüğü için okunamadı.");
    }

    /// <summary>Kullanıcının proxy sunucusu; <c>ProxyEnable</c> kapalıysa null.</summary>
    private static string? ReadProxyServer()
    {
        using var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        using var key = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false);
        return key?.GetValue("ProxyEnable") is int enabled && enabled != 0 ? key.GetValue("ProxyServer") as string : null;
    }
}
