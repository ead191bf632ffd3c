using McScanner.Core.Modules;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Tests;

public class DriverTests
{
    private static readonly SignatureInfo Unsigned = new(SignatureState.Unsigned, null, false);

    private static DriverAnalyzer.Verdict? Judge(string path, bool loaded, SignatureInfo signature, bool exists, PathZone zone) =>
        DriverAnalyzer.Evaluate(new DriverRecord(path, loaded ? null : "svc", loaded, loaded ? 0x1000 : 0), signature, exists, zone);

    [Fact]
    public void Evaluate_UnsignedLoadedDriverInTemp_IsCritical_AndLoadedDriverWithoutFile_IsMedium()
    {
        var dir = Directory.CreateTempSubdirectory("m11-").FullName;
        try
        {
            var path = Path.Combine(dir, "evil.sys");
            File.WriteAllBytes(path, new byte[] { 0x4D, 0x5A });
            var zone = PathUtil.Classify(path);
            Assert.Equal(PathZone.Temp, zone);

            var unsigned = Judge(path, true, Unsigned, File.Exists(path), zone);
            Assert.Equal((Severity.Critical, "İmzasız çekirdek sürücüsü yüklü: evil.sys"), (unsigned!.Severity, unsigned.Title));

            File.Delete(path);
            var gone = Judge(path, true, new SignatureInfo(SignatureState.Unknown, null, false), File.Exists(path), zone);
            Assert.Equal((Severity.Medium, "Yüklü sürücünün dosyası diskte yok: evil.sys"), (gone!.Severity, gone.Title));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Evaluate_SignatureLocationAndLoadedRules()
    {
        const string system = @"C:\Windows\System32\drivers\x.sys";
        var testRoot = new SignatureInfo(SignatureState.UntrustedTestRoot, "Test", false);
        var valid = new SignatureInfo(SignatureState.Valid, "Vendor Ltd", false);

        Assert.Equal(Severity.High, Judge(system, true, testRoot, true, PathZone.Windows)!.Severity);
        Assert.Null(Judge(system, false, testRoot, true, PathZone.Windows));                       // not loaded, system folder
        Assert.Equal(Severity.High, Judge(system, true, new SignatureInfo(SignatureState.Untrusted, "Self", false), true, PathZone.Windows)!.Severity);
        Assert.Null(Judge(system, true, valid, true, PathZone.Windows));
        Assert.Null(Judge(@"C:\ProgramData\V\v.sys", true, valid, true, PathZone.ProgramData)); // signed in ProgramData is normal

        // A user-writable location: loaded High, registered only Medium; a missing file under a service is a leftover.
        Assert.Equal(Severity.High, Judge(@"C:\Users\p\Downloads\v.sys", true, valid, true, PathZone.Downloads)!.Severity);
        var service = Judge(@"C:\Users\p\Downloads\v.sys", false, Unsigned, true, PathZone.Downloads)!;
        Assert.Equal(Severity.Medium, service.Severity);
        Assert.StartsWith("Kullanıcı alanından sürücü", service.Title);
        Assert.StartsWith("Kullanıcı alanını gösteren", Judge(@"C:\Users\p\AppData\Local\Temp\old.sys", false, Unsigned, false, PathZone.Temp)!.Title);
        Assert.Null(Judge(system, false, Unsigned, false, PathZone.Windows));
        Assert.Equal(Severity.Critical, Judge(@"C:\x\v.sys", true, Unsigned, true, PathZone.UserWritable)!.Severity);
    }

    [Fact]
    public void IsCrashDumpAlias_NeedsTheSourceDriver()
    {
        Assert.True(DriverAnalyzer.IsCrashDumpAlias("/x/hiber_stornvme.sys", p => p == Path.Combine("/x", "stornvme.sys")));
        Assert.False(DriverAnalyzer.IsCrashDumpAlias("/x/dump_evil.sys", _ => false));
        Assert.False(DriverAnalyzer.IsCrashDumpAlias("/x/evil.sys", _ => true));
    }
}
