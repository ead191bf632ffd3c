using System.Buffers.Binary;
using System.Text;
using McScanner.Core;
using McScanner.Core.Modules;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Tests;

public class KernelTelemetryTests
{
    private static readonly DateTimeOffset At = new(2025, 3, 1, 20, 15, 0, TimeSpan.Zero);

    /// <summary>One event record as the driver writes it: 72-byte header, image path and command line in UTF-16, padded to 8.</summary>
    private static byte[] Event(KernelEventType type, int pid, string image, ushort flags = 0, string commandLine = "", int size = 0)
    {
        var imageBytes = Encoding.Unicode.GetBytes(image);
        var commandBytes = Encoding.Unicode.GetBytes(commandLine);
        size = size != 0 ? size : (KernelTelemetryProtocol.EventHeaderSize + imageBytes.Length + commandBytes.Length + 7) & ~7;
        var ev = new byte[Math.Max(size, KernelTelemetryProtocol.EventHeaderSize + imageBytes.Length + commandBytes.Length)];
        var span = ev.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)size);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], (ushort)type);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], flags);
        BinaryPrimitives.WriteUInt64LittleEndian(span[8..], 7);
        BinaryPrimitives.WriteInt64LittleEndian(span[16..], At.ToFileTime());
        BinaryPrimitives.WriteUInt32LittleEndian(span[24..], (uint)pid);
        BinaryPrimitives.WriteUInt64LittleEndian(span[40..], 0x7FF800000000);
        BinaryPrimitives.WriteUInt16LittleEndian(span[64..], (ushort)imageBytes.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(span[66..], (ushort)commandBytes.Length);
        imageBytes.CopyTo(span[72..]);
        commandBytes.CopyTo(span[(72 + imageBytes.Length)..]);
        return ev;
    }

    private static byte[] Reply(uint remaining, params byte[][] events)
    {
        var body = events.SelectMany(e => e).ToArray();
        var reply = new byte[KernelTelemetryProtocol.ReplyHeaderSize + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(reply, (uint)events.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(reply.AsSpan(4), (uint)body.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(reply.AsSpan(8), remaining);
        body.CopyTo(reply, KernelTelemetryProtocol.ReplyHeaderSize);
        return reply;
    }

    private static byte[] Stats(ulong dropped)
    {
        var stats = new byte[KernelTelemetryProtocol.StatsSize];
        BinaryPrimitives.WriteUInt32LittleEndian(stats, KernelTelemetryProtocol.ProtocolVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(stats.AsSpan(4), 3);
        BinaryPrimitives.WriteInt64LittleEndian(stats.AsSpan(8), At.AddHours(-2).ToFileTime());
        BinaryPrimitives.WriteUInt64LittleEndian(stats.AsSpan(24), 1200);
        BinaryPrimitives.WriteUInt64LittleEndian(stats.AsSpan(32), dropped);
        return stats;
    }

    private static List<Finding> Evaluate(List<KernelEvent> events, KernelStats? stats, params ProcessInfo[] processes)
    {
        var module = new KernelTelemetryModule(new ScanContext(SignatureDatabase.LoadDefault()));
        module.Evaluate(events, stats, processes, CancellationToken.None);
        return module.Snapshot().ToList();
    }

    private static ProcessInfo Java(int pid, DateTime? started = null) =>
        new() { Pid = pid, Name = "javaw.exe", Path = @"C:\Java\bin\javaw.exe", StartTime = started };

    [Fact]
    public void Evaluate_UnknownDllLoadedIntoJava_IsTierAFindingWithPidAndTime()
    {
        var events = KernelTelemetryProtocol.ParseEventsReply(Reply(0,
            Event(KernelEventType.ImageLoad, 4242, @"\??\C:\Users\p\AppData\Local\Temp\x7f3.dll"),
            Event(KernelEventType.ImageLoad, 4242, @"\??\C:\Users\p\AppData\Local\Temp\lwjgl_p\lwjgl_opengl.dll"),
            Event(KernelEventType.ImageLoad, 4242, @"\SystemRoot\System32\kernel32.dll")), out var remaining);
        Assert.Equal((0u, 3), (remaining, events.Count));

        var findings = Evaluate(events, KernelTelemetryProtocol.ParseStats(Stats(dropped: 3)), Java(4242, At.LocalDateTime.AddMinutes(-5)));

        var dll = Assert.Single(findings, f => !f.IsDiagnostic && f.Severity > Severity.Info);
        Assert.Equal("Java sürecine yüklenmiş: Temp dizininden yüklenmiş imzası doğrulanamayan modül: x7f3.dll", dll.Title);
        Assert.Equal((Severity.Medium, 4242, At), (dll.Severity, dll.Evidence.Pid, dll.EventTime));
        Assert.Equal(@"C:\Users\p\AppData\Local\Temp\x7f3.dll", dll.Evidence.Path);
        Assert.Equal("dosya yok", dll.Evidence.SignatureStatus);
        Assert.Equal(EvidenceTier.A, new FindingContextResolver().ResolveAsync(dll, new FindingContext { JavaPids = new() { 4242 } }).Result);

        Assert.Contains(findings, f => f.IsDiagnostic && f.Title == "Çekirdek olayları kaybolmuş" && f.Description.Contains(" 3 olay"));
        Assert.Contains(findings, f => f.Title == "Çekirdek telemetrisi özeti"
                                       && f.Description.Contains("Sürücü sürümü 3") && f.Description.Contains("3 modül yükleme (3 tanesi"));
    }

    [Fact]
    public void Evaluate_MatchesEndedToolsAndVulnerableDrivers_AndSkipsNonJavaOrReusedPids()
    {
        var events = KernelTelemetryProtocol.ParseEventsReply(Reply(0,
            Event(KernelEventType.ProcessCreate, 77, @"\??\C:\Users\p\Downloads\cheatengine-x86_64.exe", commandLine: "cheatengine-x86_64.exe -x"),
            Event(KernelEventType.ImageLoad, 4, @"\SystemRoot\System32\drivers\RTCore64.sys", flags: 1),
            Event(KernelEventType.ImageLoad, 55, @"C:\Users\p\Desktop\inject.dll"),
            Event(KernelEventType.ImageLoad, 4242, @"C:\Users\p\Desktop\inject.dll"),
            Event(KernelEventType.ProcessExit, 77, "")), out _);

        var findings = Evaluate(events, null, new ProcessInfo { Pid = 55, Name = "notepad.exe" }, Java(4242, At.LocalDateTime.AddMinutes(1)))
            .Where(f => !f.IsDiagnostic && f.Severity > Severity.Info).ToList();

        Assert.Equal(new[] { "process.cheatengine", "driver.rtcore64.sys" }, findings.Select(f => f.SignatureId));
        Assert.Contains("tarama öncesinde çalışıp kapanmış", findings[0].Description);
        Assert.Equal((77, At), (findings[0].Evidence.Pid, findings[0].EventTime));
        Assert.EndsWith(@"System32\drivers\RTCore64.sys", findings[1].Evidence.Path);
    }

    [Fact]
    public void ParseEventsReply_StopsAtMalformedRecordAndHonoursTotalBytes()
    {
        var good = Event(KernelEventType.ImageLoad, 1, @"C:\a.dll");
        var unaligned = Event(KernelEventType.ImageLoad, 2, @"C:\b.dll", size: KernelTelemetryProtocol.EventHeaderSize + 20);
        var events = KernelTelemetryProtocol.ParseEventsReply(Reply(5, good, unaligned, good), out var remaining);
        Assert.Equal(5u, remaining);
        Assert.Equal(@"C:\a.dll", Assert.Single(events).ImagePath);

        var truncated = Reply(0, good, good);
        BinaryPrimitives.WriteUInt32LittleEndian(truncated.AsSpan(4), (uint)good.Length);
        Assert.Single(KernelTelemetryProtocol.ParseEventsReply(truncated, out _));

        Assert.Null(KernelTelemetryProtocol.ParseStats(new byte[KernelTelemetryProtocol.StatsSize - 1]));
        Assert.Empty(KernelTelemetryProtocol.ParseEventsReply(new byte[8], out _));
    }
}
