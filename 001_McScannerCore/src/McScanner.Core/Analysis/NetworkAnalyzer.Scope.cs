namespace McScanner.Core.Analysis;

using System.Net;
using System.Net.Sockets;

public static partial class NetworkAnalyzer
{
    /// <summary>
    /// Adresin kapsamı: belirtilmemiş (0.0.0.0 / ::), loopback (127.0.0.0/8, ::1), özel ağ (10/8, 172.16/12,
    /// 192.168/16, fc00::/7, fec0::/10), link-local (169.254/16, fe80::/10), multicast (224/4, ff00::/8) ya da genel ağ.
    /// IPv4-mapped IPv6 adresler IPv4 olarak sınıflanır.
    /// </summary>
    public static EndpointScope ClassifyEndpoint(IPAddress address)
    {
        address = Normalize(address);
        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            return EndpointScope.Unspecified;
        }

        if (IPAddress.IsLoopback(address))
        {
            return EndpointScope.Loopback;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return address.IsIPv6Multicast ? EndpointScope.Multicast
                : address.IsIPv6LinkLocal ? EndpointScope.LinkLocal
                : address.IsIPv6UniqueLocal || address.IsIPv6SiteLocal ? EndpointScope.Private
                : EndpointScope.Public;
        }

        byte[] bytes = address.GetAddressBytes();
        return bytes[0] switch
        {
            >= 224 and <= 239 => EndpointScope.Multicast,
            169 when bytes[1] == 254 => EndpointScope.LinkLocal,
            10 => EndpointScope.Private,
            172 when bytes[1] is >= 16 and <= 31 => EndpointScope.Private,
            192 when bytes[1] == 168 => EndpointScope.Private,
            _ => EndpointScope.Public,
        };
    }
}
