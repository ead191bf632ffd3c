using System.Text;
using McScanner.Core.Analysis;
using McScanner.Signatures;

namespace McScanner.Tests;

public class ExternalToolTests
{
    [Fact]
    public void MacroScriptFile_AndMacroToolProcess_AreRecognised()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("m12-").FullName, "clicker.ahk");
        // Notepad saves UTF-16 with a BOM.
        File.WriteAllText(path, "#IfWinActive ahk_exe javaw.exe\r\n~LButton::\r\nLoop {\r\n  Click\r\n  Sleep 60\r\n}\r\n", Encoding.Unicode);
        try
        {
            var name = Path.GetFileName(path);
            Assert.True(ExternalToolAnalyzer.IsScriptFile(name));
            var assessment = ExternalToolAnalyzer.AssessScript(name, ExternalToolAnalyzer.DecodeText(File.ReadAllBytes(path)), vendorApplication: false);

            Assert.Equal((ScriptKind.AutoHotkey, Severity.Medium), (assessment.Kind, assessment.Severity));
            Assert.Equal(new[] { "#IfWinActive ahk_exe javaw.exe", "Click" }, assessment.Indicators);
            Assert.Equal("AutoHotkey betiği", ExternalToolAnalyzer.KindLabel(assessment.Kind));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }

        var tool = ExternalToolAnalyzer.ClassifyProcess("AutoHotkeyU64.exe");
        Assert.Equal(("AutoHotkey", "Makro aracı", Severity.Review), (tool!.Label, tool.Kind, tool.Severity));
        Assert.Null(ExternalToolAnalyzer.ClassifyProcess("notepad.exe"));
    }

    [Fact]
    public void AssessScript_SeverityFollowsIndicators_AndVendorScriptsWithoutThemAreSkipped()
    {
        Assert.Equal(Severity.Medium, ExternalToolAnalyzer.AssessScript("a.lua", "-- jitter\nPressMouseButton(1)", true).Severity);
        Assert.Equal(Severity.Review, ExternalToolAnalyzer.AssessScript("a.lua", "PressAndReleaseMouseButton(1)", false).Severity);
        Assert.Equal(Severity.Review, ExternalToolAnalyzer.AssessScript("a.ahk", "WinActivate, Minecraft", false).Severity);
        var plain = ExternalToolAnalyzer.AssessScript("hotstrings.ahk", "::btw::by the way", false);
        Assert.Equal((Severity.Info, 0), (plain.Severity, plain.Indicators.Count));
        Assert.Null(ExternalToolAnalyzer.AssessScript("profile.lua", "OutputLogMessage(\"hi\")", true).Severity);
        Assert.Equal(ScriptKind.BloodyMacro, ExternalToolAnalyzer.AssessScript("x.AMC", "LeftDown 1", false).Kind);
        Assert.False(ExternalToolAnalyzer.IsScriptFile("notes.txt"));
        Assert.False(ExternalToolAnalyzer.IsScriptFile("ahk"));
    }

    [Fact]
    public void DecodeText_HonoursBomsAndRecognisesBomlessUtf16()
    {
        const string text = "Click ğüşİ";
        Assert.Equal(text, ExternalToolAnalyzer.DecodeText(Encoding.Unicode.GetBytes(text)));
        Assert.Equal(text, ExternalToolAnalyzer.DecodeText(Encoding.BigEndianUnicode.GetPreamble().Concat(Encoding.BigEndianUnicode.GetBytes(text)).ToArray()));
        Assert.Equal(text, ExternalToolAnalyzer.DecodeText(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray()));
        Assert.Equal(text, ExternalToolAnalyzer.DecodeText(Encoding.UTF8.GetBytes(text)));
        Assert.Equal("", ExternalToolAnalyzer.DecodeText(Array.Empty<byte>()));
    }

    [Fact]
    public void InstallPathMonitorsAndVirtualDisplays()
    {
        Assert.Equal(@"C:\Tools\AHK", ExternalToolAnalyzer.ResolveInstallPath("\"C:\\Tools\\AHK\\\"", "C:\\x\\y.exe", null));
        Assert.Equal(@"C:\Program Files\Tiny Task", ExternalToolAnalyzer.ResolveInstallPath(" ", "\"C:\\Program Files\\Tiny Task\\tinytask.exe\",0", null));
        Assert.Equal(@"C:\Program Files\Tool", ExternalToolAnalyzer.ResolveInstallPath(null, null, "\"C:\\Program Files\\Tool\\unins000.exe\" /SILENT"));
        Assert.Null(ExternalToolAnalyzer.ResolveInstallPath(null, null, @"C:\Windows\System32\MsiExec.exe /X{1234}"));

        Assert.Null(ExternalToolAnalyzer.EvaluateMonitorCount(1));
        Assert.Equal(Severity.Review, ExternalToolAnalyzer.EvaluateMonitorCount(2)!.Severity);

        Assert.Equal("Parsec", ExternalToolAnalyzer.ClassifyVirtualDisplay("Parsec Virtual Display Adapter"));
        Assert.Equal("Sanal monitör sürücüsü", ExternalToolAnalyzer.ClassifyVirtualDisplay("USB Mobile Monitor Virtual Display"));
        Assert.Null(ExternalToolAnalyzer.ClassifyVirtualDisplay("NVIDIA GeForce RTX 3060"));
        Assert.Null(ExternalToolAnalyzer.ClassifyVirtualDisplay(null));
    }
}
