using System.Text;
using System.Text.Json;
using McScanner.Client;
using McScanner.Client.Launcher;
using McScanner.Core.Distribution;

namespace McScanner.Tests;

/// <summary>How a launch resolves what it may do: options, window, stamp, config and file name.</summary>
public class LauncherConfigTests
{
    [Fact]
    public void LauncherOptions_Resolve_ServerLocalAndPrivilegeRules()
    {
        var stamped = LauncherOptions.Resolve([], false, "https://panel.example/", "2.1.0", allowLocal: false);
        Assert.Equal(new Uri("https://panel.example/"), stamped.Server);
        Assert.False(stamped.LocalOnly);
        Assert.False(stamped.LocalAvailable);
        Assert.True(stamped.UploadOnly);

        Assert.True(LauncherOptions.Resolve([], false, "https://panel.example", "1", allowLocal: true).LocalAvailable);

        // A server that would send in plain text leaves a local launcher.
        var plain = LauncherOptions.Resolve([], false, "http://panel.example", "1", false);
        Assert.Null(plain.Server);
        Assert.True(plain.LocalAvailable);
        Assert.False(plain.UploadOnly);
        Assert.NotNull(LauncherOptions.Resolve([], false, "http://127.0.0.1:5080", "1", false).Server);

        var local = LauncherOptions.Resolve(["--no-browser", "--LOCAL"], true, "https://panel.example", "1", false);
        Assert.True(local.LocalOnly);
        Assert.True(local.LocalAvailable);
        Assert.True(local.Elevated);
    }

    [Fact]
    public void UiHostSelector_Choose_NoBrowserWins_ThenForcedBrowser_ThenRuntime()
    {
        Assert.Equal(UiHost.Webview, UiHostSelector.Choose(runtimeAvailable: true, forceBrowser: false, noBrowser: false));
        Assert.Equal(UiHost.Browser, UiHostSelector.Choose(runtimeAvailable: false, forceBrowser: false, noBrowser: false));
        Assert.Equal(UiHost.Browser, UiHostSelector.Choose(runtimeAvailable: true, forceBrowser: true, noBrowser: false));
        Assert.Equal(UiHost.None, UiHostSelector.Choose(runtimeAvailable: true, forceBrowser: false, noBrowser: true));
    }

    [Fact]
    public void LaunchStamp_Read_TakesTheTrailerBehindTheLastMarker()
    {
        var dir = Directory.CreateTempSubdirectory("stamp-").FullName;
        try
        {
            string Exe(string name, string tail)
            {
                var path = Path.Combine(dir, name);
                var body = new byte[20000];
                new Random(7).NextBytes(body);
                Encoding.ASCII.GetBytes(LaunchStamp.Marker + "{\"server\":\"https://eski\"}").CopyTo(body, 100);
                File.WriteAllBytes(path, body.Concat(Encoding.UTF8.GetBytes(tail)).ToArray());
                return path;
            }

            var stamp = LaunchStamp.Read(Exe("a.exe", LaunchStamp.Marker + "{\"server\":\"https://panel.example\",\"allowLocal\":true,\"code\":\"ABC123\"}"));
            Assert.Equal(new LaunchStamp("https://panel.example", true, "ABC123"), stamp);
            Assert.Equal(new LaunchStamp("https://p", false, null),
                LaunchStamp.Read(Exe("b.exe", LaunchStamp.Marker + "{\"server\":\"https://p\",\"allowLocal\":\"evet\"}")));

            Assert.Null(LaunchStamp.Read(Exe("c.exe", "")));                                // stray marker far from the end only
            Assert.Null(LaunchStamp.Read(Exe("d.exe", LaunchStamp.Marker + "{\"server\":")));  // cut trailer
            Assert.Null(LaunchStamp.Read(Exe("e.exe", LaunchStamp.Marker + "[1]")));
            Assert.Null(LaunchStamp.Read(Path.Combine(dir, "yok.exe")));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void ParseConfig_ReadsServerAndAllowLocal_MissingKeysKeepDefaults()
    {
        Assert.Equal(("http://my-server:5000", true), Program.ParseConfig("{\"server\":\"http://my-server:5000\",\"allowLocal\":true}"));
        Assert.Equal(((string?)null, false), Program.ParseConfig("{}"));
        Assert.ThrowsAny<JsonException>(() => Program.ParseConfig("{server:"));
    }

    [Fact]
    public void CodeFromFileName_FindsSixCharacterCodeAfterTheProductName()
    {
        Assert.Equal("ABC123", Program.CodeFromFileName("/indirilenler/renretra_ABC123.exe"));
        Assert.Equal("abc123", Program.CodeFromFileName("RENRETRA-abc123 (1).exe"));
        Assert.Null(Program.CodeFromFileName("renretra_ABC1234.exe"));
        Assert.Null(Program.CodeFromFileName("renretra.exe"));
        Assert.Null(Program.CodeFromFileName("scanner_ABC123.exe"));
        Assert.Null(Program.CodeFromFileName(null));
    }
}
