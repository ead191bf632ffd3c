using McScanner.Core;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Tests;

public class EngineTests
{
    private sealed class StubModule(ScanContext context, string id, Func<CancellationToken, Task> rest) : ScanModuleBase(context)
    {
        public override string Id => id;
        public override string Name => "Deneme " + id;
        public override string Category => "Test";

        protected override Task ExecuteAsync(CancellationToken ct)
        {
            Add(Severity.High, "Bulgu " + id, "önce bulunan", new Evidence { Path = @"C:\Users\p\AppData\Local\Temp\" + id + ".exe" });
            return rest(ct);
        }
    }

    [Fact]
    public async Task RunAsync_KeepsPartialFindingsOfFailedAndTimedOutModules_WithDiagnostics()
    {
        var context = new ScanContext(SignatureDatabase.Empty, new ScanOptions { ModuleTimeout = TimeSpan.FromMilliseconds(300) })
        {
            ProcessProvider = () => Array.Empty<ProcessInfo>(),
        };
        var engine = new ScanEngine(context, new IScanModule[]
        {
            new StubModule(context, "M2", _ => Task.CompletedTask),
            new StubModule(context, "M3", _ => throw new InvalidOperationException("bozuk")),
            new StubModule(context, "M4", ct => Task.Delay(Timeout.Infinite, ct)),
            new StubModule(context, "M5", _ => Task.Delay(Timeout.Infinite)),   // ignores cancellation
        }) { TimeoutGrace = TimeSpan.FromMilliseconds(50) };

        var result = await engine.RunAsync(new ScanRequest("oyuncu", "", Array.Empty<string>()));

        Assert.Equal(new[] { ModuleRunStatus.Completed, ModuleRunStatus.Failed, ModuleRunStatus.TimedOut, ModuleRunStatus.TimedOut },
            result.Modules.Select(m => m.Status));
        Assert.Equal(new[] { "M2", "M3", "M4", "M5" }, result.Findings.Where(f => !f.IsDiagnostic).Select(f => f.ModuleId).Order());
        Assert.Contains(result.Findings, f => f.IsDiagnostic && f.ModuleId == "M3" && f.Title == "Modül hatası" && f.Description.Contains("bozuk"));
        Assert.Equal(2, result.Findings.Count(f => f.IsDiagnostic && f.Title == "Modül zaman aşımı"));
        Assert.All(result.Findings, f => Assert.NotNull(f.Tier));
        Assert.True(result.Score.Score > 0);
        Assert.NotNull(result.Indications);
        Assert.Contains("InvalidOperationException", result.Modules[1].Error);
    }

    [Fact]
    public async Task Whitelist_SuppressesKnownBenignFilesButNeverSignatureHits()
    {
        var context = new ScanContext(SignatureDatabase.Empty) { ProcessProvider = () => Array.Empty<ProcessInfo>() };
        var engine = new ScanEngine(context, new IScanModule[] { new StubModule(context, "renretra-launcher", _ => Task.CompletedTask) });
        var finding = Assert.Single((await engine.RunAsync(new ScanRequest("oyuncu", "", Array.Empty<string>()))).Findings);
        Assert.True(finding.Suppressed);
        Assert.Equal(0, finding.Weight);

        var whitelist = Whitelist.CreateDefault();
        var signed = new Finding { SignatureId = "x", Evidence = new Evidence { Path = @"C:\obs\graphics-hook64.dll" } };
        Assert.Null(whitelist.Check(signed));
        Assert.True(whitelist.IsTrustedSigner("microsoft corporation"));
        Assert.False(whitelist.IsTrustedSigner(null));
    }
}
