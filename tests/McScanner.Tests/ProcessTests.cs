using McScanner.Core;
using McScanner.Core.Analysis;
using McScanner.Core.Modules;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Tests;

public class ProcessTests
{
    [Fact]
    public async Task ProcessModule_ReportsShippedProcessSignatureAndTyposquat_FromTheProvidedList()
    {
        var context = new ScanContext(SignatureDatabase.LoadDefault())
        {
            ProcessProvider = () => new[]
            {
                new ProcessInfo { Pid = 4100, ParentPid = 1, Name = "CheatEngine-x86_64.exe", CommandLine = "CheatEngine-x86_64.exe" },
                new ProcessInfo { Pid = 4200, ParentPid = 1, Name = "svch0st.exe" },
                new ProcessInfo { Pid = 4300, ParentPid = 1, Name = "notepad.exe" },
            },
        };

        var findings = await new ProcessModule(context).RunAsync(CancellationToken.None);

        var hit = Assert.Single(findings, f => f.SignatureId == "process.cheatengine");
        Assert.Equal("Bilinen araç/hile süreci çalışıyor: Cheat Engine (CheatEngine-x86_64.exe)", hit.Title);
        Assert.Equal(4100, hit.Evidence.Pid);
        Assert.Equal("ad", hit.Evidence.Extra["eslesen_alan"]);
        var squat = Assert.Single(findings, f => f.Evidence.Extra.GetValueOrDefault("kod") == ProcessAnalyzer.CodeTyposquat);
        Assert.Equal(Severity.High, squat.Severity);
        Assert.DoesNotContain(findings, f => !f.IsDiagnostic && f.Evidence.Pid == 4300);
        Assert.Contains(findings, f => f.IsDiagnostic && f.Title == "Süreç taraması özeti" && f.Description.StartsWith("3 süreç"));
    }

    [Fact]
    public void Evaluate_SignatureZonePresenceNameAndParentRules()
    {
        static ProcessInfo P(string name, string? path = @"C:\x\a.exe", int parent = 1) => new() { Pid = 10, ParentPid = parent, Name = name, Path = path };
        var unsigned = new SignatureInfo(SignatureState.Unsigned, null, false);
        var valid = new SignatureInfo(SignatureState.Valid, "Microsoft Windows", false);
        IEnumerable<(string Code, Severity Severity)> Eval(ProcessInfo p, SignatureInfo s, PathZone zone, FilePresence presence = FilePresence.Exists,
            bool trusted = false, bool whitelisted = false, ProcessInfo? parent = null, bool isJava = false) =>
            ProcessAnalyzer.Evaluate(p, s, zone, presence, trusted, whitelisted, parent, isJava).Select(v => (v.Code, v.Severity));

        // Unsigned weighs by where it runs from; a whitelisted process skips the signature check.
        Assert.Equal(new[] { (ProcessAnalyzer.CodeUnsigned, Severity.High) }, Eval(P("tool.exe"), unsigned, PathZone.Downloads));
        Assert.Equal(new[] { (ProcessAnalyzer.CodeUnsigned, Severity.Medium) }, Eval(P("tool.exe"), unsigned, PathZone.AppData));
        Assert.Equal(new[] { (ProcessAnalyzer.CodeUnsigned, Severity.Low) }, Eval(P("tool.exe"), unsigned, PathZone.ProgramFiles));
        Assert.Empty(Eval(P("tool.exe"), unsigned, PathZone.Temp, whitelisted: true));
        // A deleted image is reported instead of its signature.
        Assert.Equal(new[] { (ProcessAnalyzer.CodeDeletedImage, Severity.High) }, Eval(P("tool.exe"), unsigned, PathZone.Temp, FilePresence.Missing));
        // A system name outside Windows: softer only when validly signed by a trusted signer.
        Assert.Equal(new[] { (ProcessAnalyzer.CodeMasquerade, Severity.Medium) }, Eval(P("svchost.exe"), valid, PathZone.AppData, trusted: true));
        Assert.Contains((ProcessAnalyzer.CodeMasquerade, Severity.High), Eval(P("lsass.exe"), unsigned, PathZone.Temp));
        Assert.Empty(Eval(P("svchost.exe"), valid, PathZone.Windows, trusted: true));
        Assert.Contains((ProcessAnalyzer.CodeDoubleExtension, Severity.High), Eval(P("odev.pdf .exe", path: null), unsigned, PathZone.Other));
        Assert.False(ProcessAnalyzer.HasDoubleExtension("setup.1.2.exe"));
        // Java: an unknown or vanished parent is noted, a launcher parent is not.
        Assert.Equal(new[] { (ProcessAnalyzer.CodeJavaParent, Severity.Info) }, Eval(P("javaw.exe", path: null), valid, PathZone.Other, parent: P("loader.exe"), isJava: true));
        Assert.Single(Eval(P("javaw.exe", path: null), valid, PathZone.Other, parent: null, isJava: true));
        Assert.Empty(Eval(P("javaw.exe", path: null), valid, PathZone.Other, parent: P("PrismLauncher.exe"), isJava: true));
        Assert.Empty(Eval(P("javaw.exe", path: null, parent: 0), valid, PathZone.Other, parent: null, isJava: true));
    }
}
