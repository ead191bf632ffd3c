namespace McScanner.Core.Analysis;

using System.Buffers.Binary;
using System.Net;

/// <summary>
/// GetExtendedTcpTable / GetExtendedUdpTable ham tamponlarını bağlantı kayıtlarına çözümler; hosts
/// girdilerini ve proxy ayarlarını sınıflandırır.
/// <para>
/// Windows'a özel P/Invoke çağrıları bu sınıfta değil; bu sınıf yalnız gelen ham bayt tablosunu çözümler.
/// </para>
/// </summary>
public static partial class NetworkAnalyzer
{
    /// <summary>MIB_TCP_STATE_LISTEN — yerel dinleme soketi.</summary>
    public const int StateListen = 2;

    /// <summary>MIB_TCP_STATE_ESTAB — iki uçta da SYN+ACK tamamlanmış (gerçek eşleşme).</summary>
    public const int StateEstablished = 5;

    private const int TcpRowV4Size = 24; // struct MIB_TCPROW_OWNER_PID (v4, 6×DWORD)
    /// <summary>
    /// 56 = 16 (local address) + 4 (scope id) + 4 (port) + 16 (remote address) + 4 (scope id) + 4
    /// (port) + 4 (state) + 4 (pid).
    /// </summary>
    private const int TcpRowV6Size = 56; // struct MIB_TCP6ROW_OWNER_PID (v6, 14×DWORD)
    private const int UdpRowV4Size = 12; // struct MIB_UDPROW_OWNER_PID (v4, 3×DWORD)

    /// <summary>
    /// GetExtendedTcpTable tampon düzeni (AF_INET, TCP_TABLE_OWNER_PID_ALL):
    ///   off 0, u32: dwNumEntries
    ///   line i: off 4+24i → dwState(u32), dwLocalAddr(u32), dwLocalPort(u32 — NBO ilk 2 bayt),
    ///           dwRemoteAddr(u32), dwRemotePort(u32 — NBO), dwOwningPid(u32). Toplam 24 bayt.
    /// Adresler ağ bayt sırasındaki 4 bayttan doğrudan okunur.
    /// </summary>
    public static IReadOnlyList<TcpConnection> ParseTcpTableV4(ReadOnlySpan<byte> table)
    {
        List<TcpConnection> connections = [];
        // A buffer shorter than the 4-byte count yields an empty list rather than an error.
        if (table.Length < 4)
        {
            return connections;
        }

        // The row count in the header is clamped to the rows the buffer can hold, so Slice never
        // runs past the end. For example, a header of 10 with a 52-byte buffer gives (52-4)/24 = 2
        // rows.
        int count = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(table), (uint)((table.Length - 4) / TcpRowV4Size));
        for (int index = 0; index < count; index++)
        {
            ReadOnlySpan<byte> row = table.Slice(4 + index * TcpRowV4Size, TcpRowV4Size);
            int state = BinaryPrimitives.ReadInt32LittleEndian(row);
            // The four bytes are already in network order, so they go to IPAddress without any
            // byte swap.
            IPAddress localAddress = new(row.Slice(4, 4));
            // ReadPort takes only the first two bytes, high byte first, and ignores the other two.
            // Bytes 0x1F 0x90 give port 8080.
            int localPort = ReadPort(row.Slice(8, 4));
            IPAddress remoteAddress = new(row.Slice(12, 4));
            int remotePort = ReadPort(row.Slice(16, 4));
            int pid = BinaryPrimitives.ReadInt32LittleEndian(row.Slice(20, 4));

            // LISTEN soketlerinde uzak uç anlamsızdır; ADDR_ANY:0 olarak sabitlenir.
            if (state == StateListen)
            {
                remoteAddress = IPAddress.Any;
                remotePort = 0;
            }

            connections.Add(new TcpConnection(pid, localAddress, localPort, remoteAddress, remotePort, state));
        }

        return connections;
    }

    /// <summary>
    /// GetExtendedTcpTable tampon düzeni (AF_INET6, TCP_TABLE_OWNER_PID_ALL).
    /// MIB_TCP6ROW_OWNER_PID = 56 bayt: yerel adres (16), yerel scope id, yerel port, uzak adres (16),
    /// uzak scope id, uzak port, durum, pid.
    /// </summary>
    public static IReadOnlyList<TcpConnection> ParseTcpTableV6(ReadOnlySpan<byte> table)
    {
        List<TcpConnection> connections = [];
        if (table.Length < 4)
        {
            return connections;
        }

        // Same clamp as for IPv4, with 56-byte rows. A 116-byte buffer holds (116-4)/56 = 2 rows,
        // whatever the header claims.
        int count = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(table), (uint)((table.Length - 4) / TcpRowV6Size));
        for (int index = 0; index < count; index++)
        {
            ReadOnlySpan<byte> row = table.Slice(4 + index * TcpRowV6Size, TcpRowV6Size);

            // IPv4-mapped adresler IPv4'e indirgenir.
            IPAddress localAddress = Normalize(new(row.Slice(0, 16)));
            // The offsets skip the 4-byte scope ids at 16 and 40. Scope ids are never read, so
            // link-local peers lose their zone.
            int localPort = ReadPort(row.Slice(20, 4));
            IPAddress remoteAddress = Normalize(new(row.Slice(24, 16)));
            int remotePort = ReadPort(row.Slice(44, 4));
            int state = BinaryPrimitives.ReadInt32LittleEndian(row.Slice(48, 4));
            int pid = BinaryPrimitives.ReadInt32LittleEndian(row.Slice(52, 4));

            if (state == StateListen)
            {
                // The IPv6 table always uses IPv6Any here, even when the local address was
                // normalized to IPv4.
                remoteAddress = IPAddress.IPv6Any;
                remotePort = 0;
            }

            connections.Add(new TcpConnection(pid, localAddress, localPort, remoteAddress, remotePort, state));
        }

        return connections;
    }

    /// <summary>
    /// GetExtendedUdpTable tampon düzeni (AF_INET, UDP_TABLE_OWNER_PID):
    /// dwLocalAddr(u32), dwLocalPort(u32 — NBO ilk 2 bayt), dwOwningPid(u32). Toplam 12 bayt.
    /// </summary>
    public static IReadOnlyList<UdpListener> ParseUdpTableV4(ReadOnlySpan<byte> table)
    {
        List<UdpListener> listeners = [];
        if (table.Length < 4)
        {
            return listeners;
        }

        // Same clamp with 12-byte rows, so a 40-byte buffer holds at most 3 rows.
        int count = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(table), (uint)((table.Length - 4) / UdpRowV4Size));
        for (int index = 0; index < count; index++)
        {
            ReadOnlySpan<byte> row = table.Slice(4 + index * UdpRowV4Size, UdpRowV4Size);
            IPAddress localAddress = new(row.Slice(0, 4));
            int localPort = ReadPort(row.Slice(4, 4));
            int pid = BinaryPrimitives.ReadInt32LittleEndian(row.Slice(8, 4));
            listeners.Add(new UdpListener(pid, localAddress, localPort));
        }

        return listeners;
    }

    /// <summary>
    /// Port alanı 32 bit gelir; ilk iki bayt ağ bayt sırasında (big-endian) port değeridir.
    /// </summary>
    private static int ReadPort(ReadOnlySpan<byte> field) => (field[0] << 8) | field[1];

    /// <summary>
    /// IPv4-mapped IPv6 adresleri (::ffff:127.0.0.1) karşılaştırmalar doğru çalışsın diye IPv4'e
    /// (127.0.0.1) indirger.
    /// </summary>
    public static IPAddress Normalize(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>
    /// Unspecified and any other value have no case and fall through to "belirsiz".
    /// </summary>
    public static string ScopeLabel(EndpointScope scope) => scope switch
    {
        EndpointScope.Loopback => "yerel (loopback)",
        EndpointScope.Private => "özel ağ",
        EndpointScope.LinkLocal => "link-local",
        EndpointScope.Multicast => "multicast",
        EndpointScope.Public => "genel ağ",
        _ => "belirsiz",
    };

    /// <summary>
    /// JDWP debug agent'ı (java -agentlib:jdwp) ve benzeri hata ayıklama arayüzlerinin yaygın
    /// dinleme portları.
    /// </summary>
    private static readonly HashSet<int> DebugPorts = [5005, 5006, 8000, 8787, 1044, 9009];

    public static bool IsDebugPort(int port) => DebugPorts.Contains(port);

    /// <summary>
    /// These values follow the MIB_TCP_STATE numbering. An unknown value is shown raw, for example
    /// 13 becomes "STATE_13".
    /// </summary>
    public static string StateName(int state) => state switch
    {
        1 => "CLOSED",
        2 => "LISTEN",
        3 => "SYN_SENT",
        4 => "SYN_RCVD",
        5 => "ESTABLISHED",
        6 => "FIN_WAIT1",
        7 => "FIN_WAIT2",
        8 => "CLOSE_WAIT",
        9 => "CLOSING",
        10 => "LAST_ACK",
        11 => "TIME_WAIT",
        12 => "DELETE_TCB",
        _ => "STATE_" + state,
    };

    /// <summary>Uç noktayı adres:port biçiminde yazar; IPv6 adresi köşeli parantez içindedir.</summary>
    public static string FormatEndpoint(IPAddress address, int port) =>
        address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? "[" + address + "]:" + port
            : address + ":" + port;

    /// <summary>
    /// Loopback'e giden bir bağlantının karşı ucundaki işlemi bulur: önce ters yöndeki loopback
    /// soketi aranır, bulunamazsa o portu loopback ya da tüm arabirimlerde dinleyen soketin sahibi döner.
    /// </summary>
    public static int? FindLoopbackPeerPid(IReadOnlyList<TcpConnection> all, TcpConnection connection)
    {
        // Only loopback destinations are resolved; any other remote scope returns null.
        if (ClassifyEndpoint(connection.RemoteAddress) != EndpointScope.Loopback)
        {
            return null;
        }

        foreach (TcpConnection other in all)
        {
            // The connection itself is skipped by reference, so an equal record elsewhere in the
            // list can still match.
            if (ReferenceEquals(other, connection) || other.IsListening)
            {
                continue;
            }

            if (other.LocalPort == connection.RemotePort
                && other.RemotePort == connection.LocalPort
                && ClassifyEndpoint(other.LocalAddress) == EndpointScope.Loopback)
            {
                return other.Pid;
            }
        }

        // The fallback runs only after no reverse socket is found. A listener bound to a specific
        // non-loopback address is skipped, and the first match in list order wins.
        foreach (TcpConnection other in all)
        {
            if (other.IsListening && other.LocalPort == connection.RemotePort)
            {
                EndpointScope scope = ClassifyEndpoint(other.LocalAddress);
                if (scope is EndpointScope.Loopback or EndpointScope.Unspecified)
                {
                    return other.Pid;
                }
            }
        }

        return null;
    }

    /// <summary>Hosts içeriğini satır/adres/ad girdilerine ayırır; yorumlar atlanır.</summary>
    public static IReadOnlyList<HostsEntry> ParseHosts(string content)
    {
        List<HostsEntry> entries = [];
        // Null or empty content yields an empty list.
        if (string.IsNullOrEmpty(content))
        {
            return entries;
        }

        int lineNumber = 0;
        // Only '\n' splits lines; a trailing '\r' is dropped by the separators below. Blank and
        // comment lines still count, so line numbers stay 1-based physical lines.
        foreach (string rawLine in content.Split('\n'))
        {
            lineNumber++;
            string line = rawLine;
            // Everything from the first '#' is dropped, including inline comments after a mapping.
            int hash = line.IndexOf('#');
            if (hash >= 0)
            {
                line = line[..hash];
            }

            // The BOM is a separator, so a first line that starts with it still parses.
            string[] parts = line.Split([' ', '\t', '\r', '\uFEFF'], StringSplitOptions.RemoveEmptyEntries);
            // A usable line needs an address plus at least one name.
            if (parts.Length < 2)
            {
                continue;
            }

            if (!IPAddress.TryParse(parts[0], out _))
            {
                continue; // ilk alan IP değilse bu bir hosts satırı değil.
            }

            // Each alias on the line becomes its own entry with the same line number and the
            // address as written.
            for (int index = 1; index < parts.Length; index++)
            {
                string host = NormalizeHost(parts[index]);
                // A name such as "." normalizes to empty and is skipped.
                if (host.Length > 0)
                {
                    entries.Add(new HostsEntry(lineNumber, parts[0], host));
                }
            }
        }

        return entries;
    }

    /// <summary>
    /// Kimlik doğrulama ve oturum sunucuları — hosts dosyasında bir sinkhole'a yönlendirilmeleri
    /// oyunun çevrimdışı/cracked moda düşürülmesine işaret eder.
    /// </summary>
    private static readonly string[] ProtectedAuthHosts =
    [
        "sessionserver.mojang.com", "authserver.mojang.com", "api.mojang.com",
        "api.minecraftservices.com", "session.minecraft.net", "login.minecraft.net",
        "user.auth.xboxlive.com", "xsts.auth.xboxlive.com",
    ];

    public static IReadOnlyList<string> ProtectedHosts => ProtectedAuthHosts;

    /// <summary>Hosts girdisi için normalize: küçük harf, baş/son boşluk ve sondaki noktadan arındırılmış.</summary>
    public static string NormalizeHost(string host) =>
        (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>
    /// Ad, korunan kimlik doğrulama sunucularından biriyle tam olarak eşleşiyor mu?
    /// </summary>
    public static bool IsProtectedAuthHost(string host)
    {
        // Null input normalizes to empty and yields false.
        string normalized = NormalizeHost(host);
        if (normalized.Length == 0)
        {
            return false;
        }

        // Only exact names match; subdomains of a protected host do not count.
        foreach (string protectedHost in ProtectedAuthHosts)
        {
            if (normalized == protectedHost)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Bir hosts girdisinin IP'si bir sinkhole mu — loopback (127.x / ::1) ya da belirtilmemiş adres
    /// (0.0.0.0 / ::).
    /// </summary>
    public static bool IsSinkholeAddress(string address) =>
        IPAddress.TryParse(address, out IPAddress? parsed)
        && ClassifyEndpoint(parsed) is EndpointScope.Loopback or EndpointScope.Unspecified;

    /// <summary>
    /// ProxyServer değerini uç noktalara ayırır ("http=host:port;https=host:port", "scheme://host:port",
    /// "[v6]:port" ya da yalın "host").
    /// </summary>
    public static IReadOnlyList<ProxyEndpoint> ParseProxyServer(string proxyServer)
    {
        List<ProxyEndpoint> endpoints = [];
        if (string.IsNullOrWhiteSpace(proxyServer))
        {
            return endpoints;
        }

        // Entries are split on ';' and spaces, so "http=a:1;https=b:2" gives two entries.
        foreach (string rawEntry in proxyServer.Split([';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            string entry = rawEntry;
            int equals = entry.IndexOf('=');
            if (equals >= 0)
            {
                // This drops a per-protocol label such as "https=".
                entry = entry[(equals + 1)..];
            }

            int scheme = entry.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                entry = entry[(scheme + 3)..];
            }

            entry = entry.Trim().TrimEnd('/');
            if (entry.Length == 0)
            {
                continue;
            }

            string host;
            int port = 0;
            if (entry.StartsWith('['))
            {
                int close = entry.IndexOf(']');
                if (close < 0)
                {
                    continue;
                }

                host = entry[1..close];
                // A port is read only when at least one character follows "]:". "[::1]:8080" gives
                // 8080, while "[::1]:" keeps port 0.
                if (close + 2 <= entry.Length - 1 && entry[close + 1] == ':')
                {
                    int.TryParse(entry[(close + 2)..], out port);
                }
            }
            else
            {
                int colon = entry.LastIndexOf(':');
                // host:port is split only when there is exactly one colon, not at the start. A
                // bare IPv6 address such as "::1" stays whole with port 0.
                if (colon > 0 && entry.IndexOf(':') == colon)
                {
                    host = entry[..colon];
                    // A non-numeric port leaves port at 0, the same as no port.
                    int.TryParse(entry[(colon + 1)..], out port);
                }
                else
                {
                    host = entry;
                }
            }

            if (host.Length > 0)
            {
                // The host is lower-cased so later comparisons can be ordinal.
                endpoints.Add(new ProxyEndpoint(host.ToLowerInvariant(), port));
            }
        }

        return endpoints;
    }

    /// <summary>Ad "localhost" mu ya da loopback/belirtilmemiş bir IP mi?</summary>
    public static bool IsLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Brackets are trimmed so "[::1]" parses as an address.
        string normalized = host.Trim().Trim('[', ']').ToLowerInvariant();
        if (normalized is "localhost" or "localhost.")
        {
            return true;
        }

        return IPAddress.TryParse(normalized, out IPAddress? address)
            && ClassifyEndpoint(address) is EndpointScope.Loopback or EndpointScope.Unspecified;
    }

    /// <summary>Proxy ayarındaki uç noktalardan herhangi biri yerel makineyi mi gösteriyor?</summary>
    public static bool IsLoopbackProxy(string proxyServer) =>
        ParseProxyServer(proxyServer).Any(endpoint => IsLoopbackHost(endpoint.Host));
}
