using System.IO.Compression;
using McScanner.Core;
using McScanner.Core.Analysis;
using McScanner.Core.Modules;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Tests;

public sealed class MinecraftDirectoryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mc-dir-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private static readonly SignatureDatabase Db = new(new[]
    {
        new SignatureEntry { Id = "evil.cp", Type = SignatureType.ClassPath, Match = "org/evil/", Client = "Evil", Severity = Severity.Critical },
        new SignatureEntry { Id = "deep.cp", Type = SignatureType.ClassPath, Match = "com/deep/hack/", Client = "Deep", Severity = Severity.High },
    });

    private static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (name, data) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(data);
            }
        return buffer.ToArray();
    }

    private static byte[] Text(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    /// <summary>A class file with an empty constant pool and the given method access flags.</summary>
    private static byte[] ClassFile(params ushort[] methodFlags)
    {
        var bytes = new List<byte> { 0xCA, 0xFE, 0xBA, 0xBE, 0, 0, 0, 52, 0, 1, 0, 0x21, 0, 0, 0, 0, 0, 0, 0, 0, 0, (byte)methodFlags.Length };
        foreach (var flags in methodFlags) bytes.AddRange(new byte[] { (byte)(flags >> 8), (byte)flags, 0, 0, 0, 0, 0, 0 });
        return bytes.ToArray();
    }

    [Fact]
    public async Task MinecraftDirectoryModule_ReportsACheatClassPathInAModsJar()
    {
        var mods = Directory.CreateDirectory(Path.Combine(_root, "mods")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(mods, "coolmod.jar"),
            Zip(("fabric.mod.json", Text("""{ "id": "coolmod" }""")), ("org/evil/module/Aura.class", ClassFile(1))));
        await File.WriteAllBytesAsync(Path.Combine(mods, "clean.jar"), Zip(("net/fine/Mod.class", ClassFile(1))));
        // wi-zoom counts as a known mod only beside its own package: the jar that just declares it is judged as unknown
        await File.WriteAllBytesAsync(Path.Combine(mods, "wi-zoom-forged.jar"),
            Zip(("fabric.mod.json", Text("""{ "id": "wi-zoom" }""")), ("net/other/Z.class", ClassFile(1)), ("inject.dll", Text("MZ"))));
        await File.WriteAllBytesAsync(Path.Combine(mods, "wi-zoom.jar"),
            Zip(("fabric.mod.json", Text("""{ "id": "wi-zoom" }""")), ("net/wurstclient/zoom/WiZoom.class", ClassFile(1)), ("inject.dll", Text("MZ"))));
        var context = new ScanContext(Db, new ScanOptions { MinecraftDirectory = _root }) { ProcessProvider = () => Array.Empty<ProcessInfo>() };

        var findings = await new MinecraftDirectoryModule(context).RunAsync(CancellationToken.None);

        var hit = Assert.Single(findings, f => f.SignatureId is not null);
        Assert.Equal("evil.cp", hit.SignatureId);
        Assert.Equal(Severity.Critical, hit.Severity);
        Assert.Equal("Jar içinde Evil sınıfları: coolmod.jar", hit.Title);
        Assert.Equal("org/evil/module/Aura.class", hit.Evidence.Raw);
        Assert.Equal("coolmod", hit.Evidence.Extra["mod_id"]);
        Assert.Equal("Mod jar'ı içinde yerel ikili dosya: wi-zoom-forged.jar", Assert.Single(findings, f => f.Title.StartsWith("Mod jar'ı")).Title);
        Assert.Contains(findings, f => f.Title == "Jar taraması özeti" && f.Description.Contains("4 jar incelendi"));
    }

    [Fact]
    public async Task InspectFileAsync_ReadsIdsManifestNativesCensusAndNestedHits()
    {
        var inner = Zip(("com/deep/hack/X.class", ClassFile(1)));
        var natives = Enumerable.Range(0, 6).Select(i => ($"a/{(char)('a' + i)}.class", ClassFile(0x0101, 0x0101, 1))).ToArray();
        var path = Path.Combine(_root, "x.jar");
        await File.WriteAllBytesAsync(path, Zip(natives.Concat(new[]
        {
            ("META-INF/MANIFEST.MF", Text("Manifest-Version: 1.0\r\nPremain-Class: org.evil.Age\r\n nt\r\nMain-Class: org.evil.Main\r\n")),
            ("META-INF/mods.toml", Text("[[mods]]\nmodId=\"forgeid\"\n")),
            ("mcmod.info", Text("""[{ "modid": "oldid", }]""")),
            ("org/evil/LongClassName.class", Text("not a class")),
            ("org/evil/Cut.class", ClassFile(1)[..8].Concat(new byte[] { 0, 3 }).ToArray()),   // ends where its constant pool starts
            ("dev/jnic/lib/x64.dll", Text("MZ")),
            ("META-INF/jars/inner.jar", inner),
            ("META-INF/jars/broken.jar", Text("not a zip")),
        }).ToArray()));

        var report = await JarInspector.InspectFileAsync(path, Db, CancellationToken.None);

        Assert.True(report.IsZip);
        Assert.Equal(new[] { "forgeid", "oldid" }, report.ModIds.Order());
        Assert.Equal("org.evil.Agent", report.AgentClass);
        Assert.Equal("org.evil.Main", report.MainClass);
        Assert.Equal(8, report.ClassCount);
        Assert.Equal(6 / 8.0, report.ObfuscationRatio, 6);
        Assert.Equal("a (6)", report.TopPackages.First());
        Assert.Equal(new[] { "dev/jnic/lib/x64.dll" }, report.NativeEntries);
        Assert.True(report.JnicMarker);
        Assert.Equal(new NativeMethodCensus(6, 18, 12, 12 / 18.0), report.NativeCensus);   // the malformed classes are left out
        Assert.True(GameIntegrityAnalyzer.LooksNativeObfuscated(report.NativeCensus!, true, report.JnicMarker));
        Assert.Equal(new[] { ("deep.cp", "META-INF/jars/inner.jar"), ("evil.cp", "x.jar") },
            report.AllHits().Select(h => (h.Hit.Signature.Id, h.JarName)).Order());

        var notZip = Path.Combine(_root, "y.jar");
        await File.WriteAllTextAsync(notZip, "plain text");
        Assert.False((await JarInspector.InspectFileAsync(notZip, Db, CancellationToken.None)).IsZip);
    }
}
