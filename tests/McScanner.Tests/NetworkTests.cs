using System.Buffers.Binary;
using System.Net;
using McScanner.Core;
using McScanner.Core.Analysis;
using McScanner.Core.Modules;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Tests;

public class NetworkTests
{
    private const string HostsPath = @"C:\Windows\System32\drivers\etc\hosts";
    private const int Listen = NetworkAnalyzer.StateListen, Established = NetworkAnalyzer.StateEstablished;

    private static readonly ProcessInfo[] Processes =
    {
        new() { Pid = 100, Name = "javaw.exe", Path = @"C:\Java\bin\javaw.exe" },
        new() { Pid = 200, Name = "mitm.exe", Path = @"C:\Users\p\Desktop\mitm.exe" },
        new() { Pid = 300, Name = "helper.exe", Path = @"C:\Users\p\Desktop\helper.exe" },
    };

    /// <summary>A GetExtendedTcpTable buffer: count, then MIB_TCPROW_OWNER_PID (v4) or MIB_TCP6ROW_OWNER_PID (v6) rows.</summary>
    private static byte[] TcpTable(bool v6, params (int State, string Local, int LocalPort, string Remote, int RemotePort, int Pid)[] rows)
    {
        int size = v6 ? 56 : 24;
        var table = new byte[4 + rows.Length * size];
        BinaryPrimitives.WriteUInt32LittleEndian(table, (uint)rows.Length);
        for (int i = 0; i < rows.Length; i++)
        {
            var row = table.AsSpan(4 + i * size, size);
            var (state, local, localPort, remote, remotePort, pid) = rows[i];
            IPAddress.Parse(local).GetAddressBytes().CopyTo(row[(v6 ? 0 : 4)..]);
            BinaryPrimitives.WriteUInt16BigEndian(row[(v6 ? 20 : 8)..], (ushort)localPort);
            IPAddress.Parse(remote).GetAddressBytes().CopyTo(row[(v6 ? 24 : 12)..]);
            BinaryPrimitives.WriteUInt16BigEndian(row[(v6 ? 44 : 16)..], (ushort)remotePort);
            BinaryPrimitives.WriteInt32LittleEndian(row[(v6 ? 48 : 0)..], state);
            BinaryPrimitives.WriteInt32LittleEndian(row[(v6 ? 52 : 20)..], pid);
        }
        return table;
    }

    private static List<Finding> Evaluate(IReadOnlyList<TcpConnection> tcp, string hosts = "", string? proxy = null)
    {
        var module = new NetworkModule(new ScanContext(SignatureDatabase.Empty));
        module.Evaluate(tcp, Array.Empty<UdpListener>(), NetworkAnalyzer.ParseHosts(hosts), HostsPath, proxy, Processes, CancellationToken.None);
        return module.Snapshot().Where(f => f.Title != "Ağ özeti").ToList();
    }

    [Fact]
    public void Evaluate_FlagsJdwpListenerAuthHostSinkholeAndLoopbackProxy()
    {
        var tcp = NetworkAnalyzer.ParseTcpTableV4(TcpTable(false,
            (Listen, "0.0.0.0", 5005, "10.0.0.9", 4444, 100),
            (Listen, "127.0.0.1", 8888, "0.0.0.0", 0, 200)));
        Assert.Equal(IPAddress.Any, tcp[0].RemoteAddress);

        var module = new NetworkModule(new ScanContext(SignatureDatabase.Empty));
        module.Evaluate(tcp, new[] { new UdpListener(100, IPAddress.Any, 4445) },
            NetworkAnalyzer.ParseHosts("# hosts\r\n127.0.0.1 localhost\r\n0.0.0.0 sessionserver.mojang.com # engel\r\n"),
            HostsPath, "http=127.0.0.1:8888;https=127.0.0.1:8888", Processes, CancellationToken.None);
        var findings = module.Snapshot();

        var jdwp = Assert.Single(findings, f => f.Title == "Java süreci hata ayıklama portunu dinliyor: 5005");
        Assert.Equal((Severity.High, 100, @"C:\Java\bin\javaw.exe"), (jdwp.Severity, jdwp.Evidence.Pid, jdwp.Evidence.Path));

        var hosts = Assert.Single(findings, f => f.Title == "Kimlik doğrulama sunucusu hosts dosyasında engellenmiş: sessionserver.mojang.com");
        Assert.Equal((Severity.High, HostsPath, "3"), (hosts.Severity, hosts.Evidence.Path, hosts.Evidence.Extra["satir"]));

        var proxy = Assert.Single(findings, f => f.Title == "Sistem proxy'si bu makineyi gösteriyor");
        Assert.Equal((Severity.Medium, 200), (proxy.Severity, proxy.Evidence.Pid));

        var summary = Assert.Single(findings, f => f.Title == "Ağ özeti");
        Assert.StartsWith("2 TCP soketi (2 dinleyen), 1 UDP soketi; Java süreçlerinin 2 soketi; hosts dosyasında 2 girdi", summary.Description);
        Assert.Equal(4, findings.Count);
        Assert.All(findings, f => Assert.Equal(EvidenceTier.B, new FindingContextResolver().ResolveAsync(f, new FindingContext()).Result));
    }

    [Fact]
    public void ClassifyEndpoint_GivesEachScope()
    {
        var cases = new Dictionary<string, EndpointScope>
        {
            ["0.0.0.0"] = EndpointScope.Unspecified, ["::1"] = EndpointScope.Loopback,
            ["172.16.0.1"] = EndpointScope.Private, ["172.31.255.1"] = EndpointScope.Private, ["::ffff:192.168.0.1"] = EndpointScope.Private,
            ["fe80::1"] = EndpointScope.LinkLocal, ["224.0.0.251"] = EndpointScope.Multicast, ["172.32.0.1"] = EndpointScope.Public,
        };
        foreach (var (address, scope) in cases)
        {
            Assert.True(scope == NetworkAnalyzer.ClassifyEndpoint(IPAddress.Parse(address)), address);
        }
    }

    [Fact]
    public void Evaluate_JavaPeersAndDebugPorts_OnlyLocalSidesCount()
    {
        var tcp = NetworkAnalyzer.ParseTcpTableV6(TcpTable(true,
            (Established, "::1", 50000, "::1", 25566, 300),          // helper.exe → Java over loopback
            (Established, "::1", 25566, "::1", 50000, 100),
            (Established, "::ffff:127.0.0.1", 50001, "::ffff:127.0.0.1", 5005, 100),   // Java attached to a local debugger
            (Established, "2001:db8::5", 50002, "2606:4700::1111", 8000, 100),           // a web server on 8000 is no debugger
            (Established, "::1", 50003, "::1", 7000, 300),          // helper.exe talking to itself
            (Established, "::1", 7000, "::1", 50003, 300)));
        Assert.Equal(IPAddress.Loopback, tcp[2].LocalAddress);

        var findings = Evaluate(tcp);
        Assert.Equal(2, findings.Count);
        var peer = Assert.Single(findings, f => f.Title == "Yerel süreç Java'ya bağlı: helper.exe");
        Assert.Equal((Severity.Medium, 300, "100"), (peer.Severity, peer.Evidence.Pid, peer.Evidence.Extra["java_pid"]));
        Assert.Contains(findings, f => f.Title == "Java süreci hata ayıklama portunda bağlı" && f.Evidence.Pid == 100);
    }

    [Fact]
    public void HostsAndProxy_OnlySinkholedAuthHostsAndLoopbackProxiesCount()
    {
        var hosts = "1.2.3.4 sessionserver.mojang.com\n0.0.0.0 ads.example.com\n:: SessionServer.Mojang.COM.\n"
                    + "not-an-ip api.mojang.com\n127.0.0.2\tauthserver.mojang.com xsts.auth.xboxlive.com";
        var findings = Evaluate(Array.Empty<TcpConnection>(), hosts);
        Assert.Equal(new[] { 3, 5, 5 }, findings.Select(f => int.Parse(f.Evidence.Extra["satir"])));
        Assert.Contains(findings, f => f.Title.EndsWith(": sessionserver.mojang.com"));

        Assert.Empty(Evaluate(Array.Empty<TcpConnection>(), proxy: "proxy.corp:80"));
        Assert.Empty(Evaluate(Array.Empty<TcpConnection>(), proxy: null));
        Assert.Null(Assert.Single(Evaluate(Array.Empty<TcpConnection>(), proxy: "socks=localhost")).Evidence.Pid);
        Assert.Equal(new[] { new ProxyEndpoint("::1", 8080), new ProxyEndpoint("proxy", 0) },
            NetworkAnalyzer.ParseProxyServer("https=[::1]:8080; ftp=proxy"));
    }
}
