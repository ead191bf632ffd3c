namespace McScanner.Core.Modules;

/// <summary>One event record decoded from the driver's event buffer.</summary>
public sealed record KernelEvent(
    KernelEventType Type,
    ushort Flags,
    ulong Sequence,
    DateTimeOffset? Time,
    int ProcessId,
    int ParentProcessId,
    int CreatorProcessId,
    int CreatorThreadId,
    ulong ImageBase,
    ulong ImageSize,
    string ImagePath,
    string CommandLine)
{
    /// <summary>
    /// Only bit 0 of Flags is read here; when set, the image was mapped in system mode.
    /// </summary>
    public bool IsSystemModeImage => (Flags & 1) != 0;
}

/// <summary>Driver health counters, as returned by the stats reply.</summary>
public sealed record KernelStats(
    uint ProtocolVersion,
    uint DriverVersion,
    DateTimeOffset? LoadTime,
    DateTimeOffset? CurrentTime,
    ulong TotalEvents,
    ulong DroppedEvents,
    uint BufferSize,
    uint BufferUsed,
    uint PendingEvents);
