namespace McScanner.Core.Analysis;

using System.Net;

/// <summary>UDP tablosundaki tek bir yerel soket.</summary>
public sealed record UdpListener(int Pid, IPAddress LocalAddress, int LocalPort);
