/*
 * Carries one parsed TCP socket row whose raw state code is tested against the analyzer's LISTEN
 * and ESTABLISHED constants.
 */
namespace McScanner.Core.Analysis;

using System.Net;

/// <summary>TCP tablosundaki tek bir soket satırı.</summary>
public sealed record TcpConnection(int Pid, IPAddress LocalAddress, int LocalPort, IPAddress RemoteAddress, int RemotePort, int State)
{
    /// <summary>
    /// The table parsers give LISTEN rows an any-address remote with port 0.
    /// </summary>
    public bool IsListening => State == NetworkAnalyzer.StateListen;

    /// <summary>
    /// Only state 5 is true here.
    /// </summary>
    public bool IsEstablished => State == NetworkAnalyzer.StateEstablished;
}
