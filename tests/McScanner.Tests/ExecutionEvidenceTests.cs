using System.Buffers.Binary;
using System.Text;
using McScanner.Core;
using McScanner.Core.Analysis;
using McScanner.Core.Modules;
using McScanner.Signatures;

namespace McScanner.Tests;

public class ExecutionEvidenceTests
{
    private const string Volume = @"\VOLUME{01d2f4c6a1b2c3d4-1234abcd}\";
    private static readonly Dictionary<uint, string> Volumes = new() { [0x1234ABCD] = @"C:\" };

    /// <summary>An uncompressed version-30 Prefetch file (header size 296, names after it).</summary>
    private static byte[] Prefetch(string exe, DateTimeOffset lastRun, int runs, params string[] files)
    {
        var names = Encoding.Unicode.GetBytes(string.Join("\0", files) + "\0");
        var data = new byte[304 + names.Length];
        BinaryPrimitives.WriteInt32LittleEndian(data, 30);
        "SCCA"u8.CopyTo(data.AsSpan(4));
        Encoding.Unicode.GetBytes(exe).CopyTo(data, 16);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(84), 296);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(100), 304);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(104), (uint)names.Length);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(128), lastRun.ToFileTime());
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(200), runs);
        names.CopyTo(data, 304);
        return data;
    }

    private static ExecutionTrace Trace(byte[] prefetch) => ExecutionTrace.FromPrefetch(PrefetchParser.Parse(prefetch), Volumes);

    [Fact]
    public async Task Prefetch_SignatureNamedProgramAndJarLoadedByJava_BecomeFindings()
    {
        var ran = DateTimeOffset.Now.AddHours(-1);
        var cheat = Trace(Prefetch("CHEATENGINE-X86_64.EXE", ran, 4,
            Volume + @"WINDOWS\SYSTEM32\NTDLL.DLL", Volume + @"USERS\P\DOWNLOADS\CHEATENGINE-X86_64.EXE"));
        var java = Trace(Prefetch("JAVAW.EXE", ran.AddMinutes(5), 2,
            Volume + @"PROGRAM FILES\JAVA\JRE\BIN\JAVAW.EXE",
            Volume + @"PROGRAM FILES\JAVA\JRE\LIB\EXT\NASHORN.JAR",      // the JRE's own
            Volume + @"WINDOWS\SYSTEM32\KERNEL32.DLL",                    // Windows
            Volume + @"USERS\P\APPDATA\LOCAL\TEMP\LWJGL.DLL",             // known native library
            Volume + @"USERS\P\DOWNLOADS\README.TXT",                     // not code
            Volume + @"USERS\P\DOWNLOADS\CLIENT.JAR"));
        var module = new ExecutionEvidenceModule(new ScanContext(SignatureDatabase.LoadDefault()));

        await module.EvaluateAsync(new[] { cheat, java }, CancellationToken.None);

        var findings = module.Snapshot().Where(f => !f.IsDiagnostic).ToList();
        Assert.Equal(2, findings.Count);
        var signature = Assert.Single(findings, f => f.SignatureId == "process.cheatengine");
        Assert.Equal(@"C:\USERS\P\DOWNLOADS\CHEATENGINE-X86_64.EXE", signature.Evidence.Path);
        Assert.Equal(ran.ToFileTime(), signature.EventTime!.Value.ToFileTime());
        Assert.Equal("4", signature.Evidence.Extra["calisma_sayisi"]);
        Assert.Equal("M8", signature.ModuleId);

        var loaded = Assert.Single(findings, f => f.SignatureId is null);
        Assert.Equal(@"C:\USERS\P\DOWNLOADS\CLIENT.JAR", loaded.Evidence.Path);
        Assert.Equal("evet", loaded.Evidence.Extra["java_yukledi"]);
        Assert.Equal(ran.AddMinutes(5).ToFileTime(), loaded.EventTime!.Value.ToFileTime());
        Assert.Equal(Categories.Execution, loaded.Category);

        var summary = Assert.Single(module.Snapshot(), f => f.IsDiagnostic);
        Assert.Contains("Prefetch: 2", summary.Description);
    }

    [Fact]
    public async Task Programs_MergeAcrossSources_AndOnlyMissingOnesFromUserFoldersAreReported()
    {
        var gone = Path.Combine(Path.GetTempPath(), "mc-m8-" + Guid.NewGuid().ToString("N"), "gone.exe");
        var ran = DateTimeOffset.Now.AddMinutes(-20);
        var traces = new[]
        {
            new ExecutionTrace("Amcache", "gone.exe", gone, null),
            new ExecutionTrace("UserAssist", "gone.exe", gone, ran, 3),
            new ExecutionTrace("ShimCache", "tool.exe", @"C:\Program Files\Tool\tool.exe", null),   // not user-writable
            new ExecutionTrace("UserAssist", "notes.txt", Path.Combine(Path.GetTempPath(), "notes.txt"), ran),   // not a program
            new ExecutionTrace("Amcache", "unknown.exe", null, null),                                // no path to judge
        };
        var module = new ExecutionEvidenceModule(new ScanContext(SignatureDatabase.LoadDefault()));

        await module.EvaluateAsync(traces, CancellationToken.None);

        var finding = Assert.Single(module.Snapshot(), f => !f.IsDiagnostic);
        Assert.StartsWith("Çalıştırılmış, artık diskte olmayan program", finding.Title);
        Assert.Equal(gone, finding.Evidence.Path);
        Assert.Equal(ran, finding.EventTime);
        Assert.Equal("Amcache, UserAssist", finding.Evidence.Extra["kaynak"]);
        Assert.Equal("3", finding.Evidence.Extra["calisma_sayisi"]);
    }

    [Fact]
    public async Task MoreProgramsThanFindings_TheNewestAreFindings_AndTheSummaryListsTheRest()
    {
        var folder = Path.Combine(Path.GetTempPath(), "mc-m8-" + Guid.NewGuid().ToString("N"));
        var now = DateTimeOffset.Now;
        var traces = Enumerable.Range(0, 52)   // listed oldest first
            .Select(i => new ExecutionTrace("UserAssist", $"p{i}.exe", Path.Combine(folder, $"p{i}.exe"), now.AddMinutes(i - 60)))
            .ToArray();
        var module = new ExecutionEvidenceModule(new ScanContext(SignatureDatabase.LoadDefault()));

        await module.EvaluateAsync(traces, CancellationToken.None);

        Assert.Equal(50, module.Snapshot().Count(f => !f.IsDiagnostic));
        var rest = Assert.Single(module.Snapshot(), f => f.IsDiagnostic).Evidence.Raw!.Split(Environment.NewLine);
        Assert.Equal(new[] { "p1.exe", "p0.exe" }, rest.Select(Path.GetFileName));
    }
}
