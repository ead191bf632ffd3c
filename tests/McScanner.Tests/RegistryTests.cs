using McScanner.Core;
using McScanner.Core.Analysis;
using McScanner.Core.Modules;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Tests;

public class RegistryTests
{
    private const string Profiles = """
        {
          "profiles": {
            "a1": { "name": "Hile", "lastVersionId": "1.8.9", "lastUsed": "2024-05-01T10:00:00.000Z",
                    "javaArgs": "-Xmx2G \"-javaagent:C:\\x\\hook.jar\" -noverify -javaagent:C:\\x\\hook.jar" },
            "b2": { "type": "latest-release", "javaArgs": "-Xmx2G -XX:+UseG1GC" },
          },
        }
        """;

    [Fact]
    public void LauncherProfileParser_ReadsProfiles_AndPicksTheSuspectJvmArguments()
    {
        var profiles = LauncherProfileParser.ParseVanilla(Profiles);

        Assert.Equal(new[] { "Hile", "b2 (latest-release)" }, profiles.Select(p => p.Name));
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero), profiles[0].LastUsed);
        Assert.Equal(new[] { @"-javaagent:C:\x\hook.jar", "-noverify" }, LauncherProfileParser.FindSuspiciousJvmArgs(profiles[0].JavaArgs));
        Assert.Empty(LauncherProfileParser.FindSuspiciousJvmArgs(profiles[1].JavaArgs));
        Assert.Equal(new[] { @"C:\x\hook.jar" }, LauncherProfileParser.ExtractAgentPaths(profiles[0].JavaArgs));
        Assert.Empty(LauncherProfileParser.ParseVanilla("{ not json"));
    }

    [Fact]
    public async Task RegistryModule_ReportsLauncherProfileArgumentsAndCommands_FromTheGameFolder()
    {
        var root = Directory.CreateTempSubdirectory("mc-reg-").FullName;
        try
        {
            var game = Directory.CreateDirectory(Path.Combine(root, "inst", ".minecraft")).FullName;
            await File.WriteAllTextAsync(Path.Combine(game, "launcher_profiles.json"), Profiles);
            await File.WriteAllTextAsync(Path.Combine(root, "inst", "instance.cfg"),
                "[General]\nname=Sunucu\nWrapperCommand=\"C:\\\\x\\\\wrap.exe\"\nJvmArgs=-Xmx3G\n");
            var context = new ScanContext(SignatureDatabase.Empty, new ScanOptions { MinecraftDirectory = game });

            var findings = await new RegistryModule(context).RunAsync(CancellationToken.None);

            var risky = Assert.Single(findings, f => f.Title == "Launcher profilinde riskli JVM argümanı: Hile");
            Assert.Equal(Severity.High, risky.Severity);
            Assert.Contains(@"-javaagent:C:\x\hook.jar, -noverify", risky.Description);
            Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero), risky.EventTime);
            Assert.Equal(@"C:\x\wrap.exe", Assert.Single(findings, f => f.Title == "Launcher profilinde özel komut: Sunucu").Evidence.Raw);
            Assert.DoesNotContain(findings, f => f.Title.Contains("b2"));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void RegistryAnalyzer_CommandLinesValuesAndJarAssociations()
    {
        Assert.Equal(@"C:\Program Files\Tool Dir\tool.exe", RegistryAnalyzer.ExtractExecutablePath(@"C:\Program Files\Tool Dir\tool.exe --min", false));
        Assert.Equal(@"C:\a b\x.exe", RegistryAnalyzer.ExtractExecutablePath("\"C:\\a b\\x.exe\" -y", false));
        Assert.Equal(new[] { @"C:\x\run.exe", @"C:\x\hook.jar" }, RegistryAnalyzer.ExtractPathTokens(@"C:\x\run.exe -javaagent:C:\x\hook.jar", false));
        Assert.Equal(JarAssociationKind.JavaWithAgent, RegistryAnalyzer.ClassifyJarAssociation("\"C:\\Java\\bin\\javaw.exe\" -noverify -jar \"%1\" %*"));
        Assert.Equal(JarAssociationKind.Java, RegistryAnalyzer.ClassifyJarAssociation("\"C:\\Java\\bin\\javaw.exe\" -jar \"%1\" %*"));
        Assert.Equal(JarAssociationKind.Archiver, RegistryAnalyzer.ClassifyJarAssociation("\"C:\\Program Files\\7-Zip\\7zFM.exe\" \"%1\""));
        Assert.Equal(JarAssociationKind.Other, RegistryAnalyzer.ClassifyJarAssociation(@"C:\Users\p\loader.exe ""%1"""));

        var recent = System.Text.Encoding.Unicode.GetBytes("wurst.jar\0junk");
        Assert.Equal("wurst.jar", RegistryAnalyzer.DecodeRecentDocsName(recent));
        Assert.Equal(new[] { @"C:\x\evil.exe" }, RegistryAnalyzer.ExtractUtf16Strings(new byte[] { 1, 0, 0xFF }.Concat(System.Text.Encoding.Unicode.GetBytes(@"C:\x\evil.exe")).ToArray()));
        Assert.Equal("cmd", RegistryAnalyzer.CleanRunMruValue(@"cmd\1"));
        Assert.True(RegistryAnalyzer.HasInterestingExtension(@"C:\x\A.JAR"));
        Assert.False(RegistryAnalyzer.HasInterestingExtension(@"C:\Java\jre1.8.0_261"));
        Assert.Equal(new DateTimeOffset(new DateTime(2024, 3, 9)), RegistryAnalyzer.ParseInstallDate("20240309"));
        Assert.Null(RegistryAnalyzer.ParseInstallDate("2024-03-09"));
    }
}
