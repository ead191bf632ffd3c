/*
 * Encodes requests for the minifilter port and decodes its replies, reading every field
 * little-endian at fixed byte offsets. A request is eight bytes carrying the command in its first
 * four. A stats reply is read from a fixed 56-byte block. An events reply is a 16-byte header
 * followed by variable-sized records, each turned into a KernelEvent. Short input yields null or a
 * shorter list instead of partly filled data.
 */
using System.Buffers.Binary;
using System.Text;
using McScanner.Core.Native;

namespace McScanner.Core.Modules;

/// <summary>
/// On-wire format of the minifilter communication port. The protocol fields are u32/u64 and
/// independent of the kernel's pointer size.
/// </summary>
public static class KernelTelemetryProtocol
{
    public const string PortName = @"\McScannerFltPort";
    public const uint ProtocolVersion = 1;

    public const uint CommandGetStats = 1;
    public const uint CommandGetEvents = 2;

    public const int StatsSize = 56;
    public const int ReplyHeaderSize = 16;
    /// <summary>
    /// Each event record begins with this 72-byte fixed header, followed by the UTF-16 bytes of the
    /// image path and then the command line.
    /// </summary>
    public const int EventHeaderSize = 72;

    /// <summary>Hard cap on event-buffer transfers.</summary>
    public const int MaxReplyBytes = 256 * 1024;

    public static byte[] BuildRequest(uint command)
    {
        // For example, BuildRequest(CommandGetEvents) yields 02 00 00 00 00 00 00 00.
        var bytes = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, command);
        return bytes; // trailing 4 bytes stay zero
    }

    public static KernelStats? ParseStats(ReadOnlySpan<byte> data)
    {
        // Bytes beyond StatsSize are ignored.
        if (data.Length < StatsSize)
            return null;
        return new KernelStats(
            ProtocolVersion: BinaryPrimitives.ReadUInt32LittleEndian(data),
            DriverVersion: BinaryPrimitives.ReadUInt32LittleEndian(data[4..]),
            LoadTime: PathUtil.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(data[8..])),
            CurrentTime: PathUtil.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(data[16..])),
            TotalEvents: BinaryPrimitives.ReadUInt64LittleEndian(data[24..]),
            DroppedEvents: BinaryPrimitives.ReadUInt64LittleEndian(data[32..]),
            BufferSize: BinaryPrimitives.ReadUInt32LittleEndian(data[40..]),
            BufferUsed: BinaryPrimitives.ReadUInt32LittleEndian(data[44..]),
            PendingEvents: BinaryPrimitives.ReadUInt32LittleEndian(data[48..]));
    }

    public static List<KernelEvent> ParseEventsReply(ReadOnlySpan<byte> data, out uint remaining)
    {
        var events = new List<KernelEvent>();
        // Set before any early return, so callers see 0 when the header is incomplete.
        remaining = 0;
        if (data.Length < ReplyHeaderSize)
            return events;

        uint eventCount = BinaryPrimitives.ReadUInt32LittleEndian(data);
        uint totalBytes = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        remaining = BinaryPrimitives.ReadUInt32LittleEndian(data[8..]);

        var body = data[ReplyHeaderSize..];
        // Trimming to the header's byte count keeps trailing reply bytes from being parsed as
        // records; a larger count leaves the body as received.
        if (totalBytes < body.Length)
            body = body[..(int)totalBytes];

        int offset = 0;
        // Stops after eventCount records or once fewer than 72 bytes are left, whichever comes
        // first.
        for (uint i = 0; i < eventCount && offset + EventHeaderSize <= body.Length; i++)
        {
            var ev = body[offset..];
            uint recordSize = BinaryPrimitives.ReadUInt32LittleEndian(ev);
            // Records must be padded to a multiple of 8: a header plus 20 path bytes (92) would
            // fail, while 96 passes.
            if (recordSize < EventHeaderSize || recordSize > ev.Length || recordSize % 8 != 0)
                break; // malformed record; stop rather than mis-parse downstream data

            ushort imageLen = BinaryPrimitives.ReadUInt16LittleEndian(ev[64..]);
            ushort cmdLen = BinaryPrimitives.ReadUInt16LittleEndian(ev[66..]);
            // Both strings must fit inside the record, which also keeps the slices below in
            // bounds.
            if (EventHeaderSize + imageLen + cmdLen > recordSize)
                break;

            // Masking with ~1 drops an odd trailing byte so only whole UTF-16 units decode: an
            // imageLen of 21 decodes 20 bytes.
            events.Add(new KernelEvent(
                Type: (KernelEventType)BinaryPrimitives.ReadUInt16LittleEndian(ev[4..]),
                Flags: BinaryPrimitives.ReadUInt16LittleEndian(ev[6..]),
                Sequence: BinaryPrimitives.ReadUInt64LittleEndian(ev[8..]),
                Time: PathUtil.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(ev[16..])),
                ProcessId: (int)BinaryPrimitives.ReadUInt32LittleEndian(ev[24..]),
                ParentProcessId: (int)BinaryPrimitives.ReadUInt32LittleEndian(ev[28..]),
                CreatorProcessId: (int)BinaryPrimitives.ReadUInt32LittleEndian(ev[32..]),
                CreatorThreadId: (int)BinaryPrimitives.ReadUInt32LittleEndian(ev[36..]),
                ImageBase: BinaryPrimitives.ReadUInt64LittleEndian(ev[40..]),
                ImageSize: BinaryPrimitives.ReadUInt64LittleEndian(ev[48..]),
                ImagePath: Encoding.Unicode.GetString(ev.Slice(EventHeaderSize, imageLen & ~1)),
                CommandLine: Encoding.Unicode.GetString(ev.Slice(EventHeaderSize + imageLen, cmdLen & ~1))));

            // Advancing by recordSize rather than by the string lengths skips any padding.
            offset += (int)recordSize;
        }

        return events;
    }
}
