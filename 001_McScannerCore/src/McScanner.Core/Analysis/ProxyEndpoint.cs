namespace McScanner.Core.Analysis;

using System.Net.Sockets;

/// <param name="Host">Proxy ana makine adı ya da IP'si (küçük harf, IPv6 köşeli parantezsiz).</param>
/// <param name="Port">Port numarası, örn. `http://127.0.0.1:8080' için 8080; belirtilmemişse 0.</param>
public sealed record ProxyEndpoint(string Host, int Port);
