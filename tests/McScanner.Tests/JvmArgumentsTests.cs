using McScanner.Core.Analysis;
using McScanner.Signatures;

namespace McScanner.Tests;

public class JvmArgumentsTests
{
    [Fact]
    public void Analyze_UnknownJavaAgent_IsAHighFlagWithItsJar_AndTheCommandLineParts()
    {
        var analysis = JvmArgAnalyzer.Analyze(
            "\"C:\\Program Files\\Java\\bin\\javaw.exe\" -Xmx4G \"-javaagent:C:\\Users\\p\\AppData\\Roaming\\x\\hook.jar=debug\" " +
            "-Dfoo=bar -cp \"C:\\mc\\a.jar;C:\\mc\\b.jar\" net.minecraft.client.main.Main --username P --accessToken s3cret");

        Assert.True(analysis.HasJavaAgent);
        var flag = Assert.Single(analysis.Flags);
        Assert.Equal(JvmFlagKind.JavaAgent, flag.Kind);
        Assert.Equal(Severity.High, flag.Severity);
        Assert.Equal(@"C:\Users\p\AppData\Roaming\x\hook.jar", flag.Path);
        Assert.Equal("Java agent yüklü: hook.jar", flag.Title);
        Assert.Equal(@"C:\Program Files\Java\bin\javaw.exe", analysis.Executable);
        Assert.Equal("net.minecraft.client.main.Main", analysis.MainClass);
        Assert.Equal(new[] { @"C:\mc\a.jar", @"C:\mc\b.jar" }, analysis.ClassPath);
        Assert.Equal("bar", analysis.SystemProperties["foo"]);
        Assert.Equal(new[] { "--username", "P", "--accessToken", "s3cret" }, analysis.ProgramArguments);
        Assert.Null(analysis.LauncherContext);
    }

    [Fact]
    public void Flags_RateByKindLauncherAndKnownNames()
    {
        static IEnumerable<(JvmFlagKind, Severity)> Flags(string line, bool exe = true) =>
            JvmArgAnalyzer.Analyze(line, exe).Flags.Select(f => (f.Kind, f.Severity));

        // An agent in a known launcher folder or named like authlib-injector is rated lower.
        Assert.Equal(new[] { (JvmFlagKind.JavaAgent, Severity.Medium) }, Flags(@"java -javaagent:C:\Users\p\.lunarclient\agents\a.jar -jar x.jar"));
        Assert.Equal(new[] { (JvmFlagKind.JavaAgent, Severity.Medium) }, Flags(@"-javaagent:authlib-injector-1.2.jar", exe: false));
        // jdwp, boot class path, verification off and an unknown tweaker.
        Assert.Equal(new[]
            {
                (JvmFlagKind.Jdwp, Severity.High), (JvmFlagKind.BootClassPath, Severity.High), (JvmFlagKind.NoVerify, Severity.Medium),
                (JvmFlagKind.FabricAddMods, Severity.Medium), (JvmFlagKind.UnknownTweakClass, Severity.Medium),
            },
            Flags("java -agentlib:jdwp=transport=dt_socket -Xbootclasspath/a:C:\\x\\boot.jar -noverify -Dfabric.addMods=C:\\x\\m.jar " +
                  "net.minecraft.launchwrapper.Launch --tweakClass me.evil.Tweaker --tweakClass optifine.OptiFineTweaker"));
        // The attach mechanism switched off is Medium, but Low inside a known launcher's command line.
        Assert.Equal(new[] { (JvmFlagKind.DisableAttachMechanism, Severity.Medium) }, Flags("java -XX:+DisableAttachMechanism Main"));
        var lunar = JvmArgAnalyzer.Analyze(@"C:\Users\p\.lunarclient\jre\bin\javaw.exe -XX:+DisableAttachMechanism Main");
        Assert.Equal("Lunar Client", lunar.LauncherContext);
        Assert.Equal(Severity.Low, Assert.Single(lunar.Flags).Severity);
        // -jar ends the options: what follows belongs to the program.
        var jar = JvmArgAnalyzer.Analyze("java -jar client.jar -noverify");
        Assert.Equal("client.jar", jar.JarPath);
        Assert.Empty(jar.Flags);
        Assert.Equal(new[] { "-noverify" }, jar.ProgramArguments);
    }
}
