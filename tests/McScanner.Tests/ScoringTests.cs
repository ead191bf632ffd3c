using McScanner.Core;
using McScanner.Signatures;

namespace McScanner.Tests;

public class ScoringTests
{
    private const string GameRoot = @"C:\Users\p\AppData\Roaming\.minecraft";

    private static Finding F(string module, Severity severity, EvidenceTier? tier = EvidenceTier.A, string? signature = null,
        string category = "Test", string? path = null) => new()
    {
        ModuleId = module, Severity = severity, Tier = tier, SignatureId = signature, Category = category,
        Title = $"{module} {severity} {signature}", Evidence = new Evidence { Path = path },
    };

    [Fact]
    public void Calculate_WeighsByTierAndModule_SkipsDiagnosticsAndSuppressed()
    {
        var findings = new List<Finding>
        {
            F("M3", Severity.High),                         // 30
            F("M5", Severity.High, EvidenceTier.B),         // 15 (halved)
            F("M11", Severity.Medium),                      // 15 * 50% = 7.5
            F("M2", Severity.Low, EvidenceTier.C),          // 1
            F("M2", Severity.Low, EvidenceTier.C),          // 1
            new() { ModuleId = "M1", Severity = Severity.Critical, IsDiagnostic = true },
            new() { ModuleId = "M1", Severity = Severity.Critical, Suppressed = true },
        };

        var score = ScoreCalculator.Calculate(findings, new Dictionary<string, int> { ["M11"] = 50 });

        Assert.Equal(55, score.Score);                       // 54.5 rounds away from zero
        Assert.Equal(Verdict.Cheating, score.Verdict);       // M3 High tier A is direct evidence
        Assert.Equal("Net Hile", score.VerdictLabel);
        Assert.Equal(new[] { 0, 2, 1, 2, 0 }, new[] { "Critical", "High", "Medium", "Low", "Info" }.Select(k => score.BySeverity[k]));
        Assert.Equal(0, findings[5].Weight);
        Assert.Equal(0, findings[6].Weight);
        Assert.Equal(7.5, findings[2].Weight);
    }

    [Fact]
    public void Calculate_CapsLowInfoAndTierC()
    {
        var findings = Enumerable.Range(0, 5).Select(_ => F("M5", Severity.Low))            // 25 -> 15
            .Concat(Enumerable.Range(0, 10).Select(_ => F("M5", Severity.Info)))           // 10 -> 5
            .Concat(Enumerable.Range(0, 8).Select(_ => F("M2", Severity.High, EvidenceTier.C)))  // 8 -> 6
            .ToList();

        var score = ScoreCalculator.Calculate(findings);

        Assert.Equal(26, score.Score);
        Assert.Equal(Verdict.Suspicious, score.Verdict);
        Assert.True(score.CCapApplied);
        Assert.Equal(6, score.CContribution);
        Assert.Equal(43, score.RawSum);
    }

    [Fact]
    public void Calculate_HoldsBelowCheatingWithoutDirectEvidence_AndCountsASignatureOnce()
    {
        var weak = new List<Finding>
        {
            F("M5", Severity.Critical, EvidenceTier.B, signature: "s1"),
            F("M5", Severity.Critical, EvidenceTier.B, signature: "s1"),   // same signature: counted once
            F("M11", Severity.Critical, EvidenceTier.B),
            F("M12", Severity.High, EvidenceTier.B),
        };
        var held = ScoreCalculator.Calculate(weak);
        Assert.Equal(54, held.Score);
        Assert.Equal(Verdict.Dirty, held.Verdict);
        Assert.Contains(held.Notes, n => n.StartsWith("Net Hile için doğrudan hile kanıtı yok"));

        weak.Add(F("M5", Severity.Low, EvidenceTier.B, signature: "wurst", category: Categories.CheatClient));
        Assert.Equal(Verdict.Cheating, ScoreCalculator.Calculate(weak).Verdict);

        Assert.Equal(new[] { Verdict.Clean, Verdict.Suspicious, Verdict.Dirty, Verdict.Cheating },
            new[] { 11, 12, 30, 55 }.Select(ScoreCalculator.ToVerdict));
    }

    [Fact]
    public void Consolidate_KeepsTheStrongestPerTarget_AndMergesOneSignatureAcrossPlaces()
    {
        var strong = F("M5", Severity.Critical, signature: "wurst", path: @"C:\x\wurst.jar");
        var weak = F("M5", Severity.Medium, signature: "generic", path: @"C:\X\WURST.jar");
        var copies = new[] { @"C:\a\hack.exe", @"C:\b\hack.exe", @"C:\c\hack.exe" }
            .Select((p, i) => { var f = F("M8", Severity.High, signature: "ce", path: p); f.EventTime = DateTimeOffset.Now.AddDays(-i); return f; })
            .ToList();
        var plain = F("M2", Severity.High);
        var diagnostic = new Finding { ModuleId = "M2", IsDiagnostic = true, SignatureId = "x" };

        var output = FindingConsolidator.Consolidate(new[] { strong, weak, plain, diagnostic }.Concat(copies).ToList(), new[] { GameRoot });

        Assert.Equal(4, output.Count);
        Assert.Contains(plain, output);
        Assert.Contains(diagnostic, output);
        Assert.Contains(strong, output);
        Assert.Equal("generic", strong.Evidence.Extra["diger_imzalar"]);
        var merged = Assert.Single(output, f => f.SignatureId == "ce");
        Assert.Equal("3", merged.Evidence.Extra["kayit_sayisi"]);
        Assert.Equal(copies[0].EventTime, merged.EventTime);
        Assert.Contains("3 kayıt birleştirildi", merged.Evidence.Raw);
    }

    private static EvidenceTier Resolve(Finding finding, FindingContext? context = null) =>
        new FindingContextResolver().ResolveAsync(finding, context ?? new FindingContext { GameRoots = new[] { GameRoot } }).Result;

    [Fact]
    public void Resolver_TiersKnownClientsByGameRoot_AndModulesByTheirDefault()
    {
        Assert.Equal(EvidenceTier.A, Resolve(F("M5", Severity.High, null, "wurst", Categories.CheatClient, GameRoot + @"\mods\w.jar")));
        Assert.Equal(EvidenceTier.B, Resolve(F("M10", Severity.High, null, "wurst", Categories.GhostClient, @"C:\Users\p\Downloads\w.jar")));
        Assert.Equal(EvidenceTier.A, Resolve(F("M5", Severity.High, null, path: GameRoot + @"\mods\x.jar")));
        Assert.Equal(EvidenceTier.B, Resolve(F("M5", Severity.High, null, path: @"C:\Games\x.jar")));
        Assert.Equal(EvidenceTier.A, Resolve(F("M6", Severity.High, null)));
        Assert.Equal(EvidenceTier.B, Resolve(F("M14", Severity.High, null)));
        Assert.Equal(EvidenceTier.C, Resolve(new Finding { ModuleId = "M6", IsDiagnostic = true }));

        var m1 = F("M1", Severity.High, null);
        Assert.Equal(EvidenceTier.C, Resolve(m1));
        Assert.Equal(1.0, m1.MaxContribution);
    }

    [Fact]
    public void Resolver_TiersTracesBySessionSignatureStatusAndExtras()
    {
        var context = new FindingContext { SessionStart = DateTimeOffset.Now.AddHours(-6) };
        Finding Trace(string module, DateTimeOffset time, string? status = null, string? key = null)
        {
            var f = F(module, Severity.High, null);
            f.EventTime = time;
            f.Evidence.SignatureStatus = status;
            if (key is not null) f.Evidence.Extra[key] = "evet";
            return f;
        }
        var now = DateTimeOffset.Now;

        Assert.Equal(EvidenceTier.B, Resolve(Trace("M8", now, "İmzasız dosya"), context));
        Assert.Equal(EvidenceTier.B, Resolve(Trace("M9", now, "Güvenilmeyen imza"), context));
        Assert.Equal(EvidenceTier.C, Resolve(Trace("M8", now, "Geçerli imza — Microsoft Corporation"), context));
        Assert.Equal(EvidenceTier.C, Resolve(Trace("M8", now.AddDays(-1), "Geçersiz imza"), context));
        Assert.Equal(EvidenceTier.B, Resolve(Trace("M9", now, key: "cop_bosaltildi"), context));
        Assert.Equal(EvidenceTier.C, Resolve(Trace("M9", now.AddDays(-1), key: "cop_bosaltildi"), context));
        Assert.Equal(EvidenceTier.B, Resolve(Trace("M8", now.AddDays(-20), key: "java_yukledi"), context));
        Assert.Equal(EvidenceTier.C, Resolve(Trace("M8", now.AddDays(-40), key: "java_yukledi"), context));
    }

    [Fact]
    public void Resolver_UsesPidsJavaModulesAndResidentDriverLocations()
    {
        var javaDll = @"C:\Users\p\AppData\Local\Temp\inject.dll";
        var context = new FindingContext { JavaPids = new() { 42 }, JavaModulePaths = new(StringComparer.OrdinalIgnoreCase) { javaDll } };

        var injector = F("M12", Severity.High, null, path: javaDll);
        injector.ContextClass = "injector";
        Assert.Equal(EvidenceTier.A, Resolve(injector, context));
        Assert.Equal(FindingContextResolver.DevToolInJavaCap, injector.MaxContribution);

        var devTool = F("M12", Severity.High, null, category: FindingContextResolver.DevToolCategory, path: @"C:\Tools\x64dbg.exe");
        Assert.Equal(EvidenceTier.C, Resolve(devTool, context));
        devTool.Evidence.Pid = 7;
        Assert.Equal(EvidenceTier.B, Resolve(devTool, context));

        Finding Window(int pid) { var f = F("M13", Severity.High, null); f.Evidence.Pid = pid; f.Evidence.Extra["topmost"] = "evet"; return f; }
        Assert.Equal(EvidenceTier.B, Resolve(Window(7), context));
        Assert.Equal(EvidenceTier.C, Resolve(Window(42), context));
        Finding Kernel(int pid) { var f = F("M15", Severity.High, null); f.Evidence.Pid = pid; return f; }
        Assert.Equal(EvidenceTier.A, Resolve(Kernel(42), context));
        Assert.Equal(EvidenceTier.C, Resolve(Kernel(7), context));

        Finding Driver(string path) { var f = F("M11", Severity.High, null, category: Categories.Driver, path: path); f.ContextClass = "resident"; f.Evidence.Extra["yuklu"] = "evet"; return f; }
        Assert.Equal(EvidenceTier.B, Resolve(Driver(@"C:\Users\p\Downloads\gdrv.sys"), context));
        var programData = Driver(@"C:\ProgramData\Vendor\RTCore64.sys");
        Assert.Equal(EvidenceTier.C, Resolve(programData, context));
        Assert.Equal(1.0, programData.MaxContribution);
    }

    [Fact]
    public void Indications_ClassifyCheatingAndWarnings_AndCountCleanModules()
    {
        Assert.Equal("cheating", IndicationBuilder.Classify(F("M5", Severity.Low, EvidenceTier.C, "wurst", Categories.CheatClient)));
        Assert.Equal("cheating", IndicationBuilder.Classify(F("M3", Severity.Critical)));
        Assert.Equal("warning", IndicationBuilder.Classify(F("M3", Severity.Critical, EvidenceTier.C)));
        Assert.Equal("warning", IndicationBuilder.Classify(F("M7", Severity.High, EvidenceTier.B)));
        Assert.Null(IndicationBuilder.Classify(F("M7", Severity.Critical, EvidenceTier.C)));
        Assert.Null(IndicationBuilder.Classify(F("M12", Severity.High, EvidenceTier.C, category: FindingContextResolver.DevToolCategory)));
        Assert.Null(IndicationBuilder.Classify(F("M2", Severity.Medium)));

        var result = new ScanResult
        {
            Findings =
            {
                F("M2", Severity.High), F("M2", Severity.High),                       // same title: listed once
                F("M5", Severity.Low, EvidenceTier.A, "wurst", Categories.CheatClient),
                F("M4", Severity.Medium),
                new Finding { ModuleId = "M4", Severity = Severity.Critical, IsDiagnostic = true },
            },
            Modules = new[] { "M2", "M4", "M5", "M6" }.Select(id => new ModuleRunInfo { Id = id, Status = ModuleRunStatus.Completed })
                .Append(new ModuleRunInfo { Id = "M7", Status = ModuleRunStatus.Failed }).ToList(),
        };

        var log = IndicationBuilder.Build(result);

        Assert.Equal(1, log.Cheating);
        Assert.Equal(2, log.Warning);
        Assert.Equal(new[] { "cheating", "warning" }, log.Items.Select(i => i.Level));
        Assert.Equal(2, log.Clean);   // M4 and M6
    }
}
