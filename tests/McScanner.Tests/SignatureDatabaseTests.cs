using System.Text;
using System.Text.Json;
using McScanner.Core;
using McScanner.Core.Analysis;
using McScanner.Signatures;

namespace McScanner.Tests;

public class SignatureDatabaseTests
{
    private static SignatureEntry Entry(string id, SignatureType type, string match, Severity severity = Severity.High) =>
        new() { Id = id, Type = type, Match = match, Client = id, Severity = severity };

    private static readonly SignatureDatabase Db = new(new[]
    {
        Entry("ce", SignatureType.ProcessName, "cheatengine", Severity.High),
        Entry("engine", SignatureType.Process, "engine", Severity.Low),
        Entry("wurst-file", SignatureType.File, "wurst"),
        Entry("wurst-dl", SignatureType.Download, "wurst-client", Severity.Medium),
        Entry("hash", SignatureType.FileName, new string('A', 63) + "F"),
        Entry("wurst-cp", SignatureType.ClassPath, "net/wurstclient/", Severity.Critical),
    });

    [Fact]
    public void Match_IsCaseInsensitiveContainment_WithinTheTypeAndItsAlias()
    {
        Assert.Equal(new[] { "ce", "engine" }, Db.Match(SignatureType.Process, @"C:\Tools\CheatEngine-x86_64.exe").Select(e => e.Id));
        Assert.Equal(new[] { "wurst-file" }, Db.Match(SignatureType.FileName, "Wurst-Client-v7.jar").Select(e => e.Id));
        Assert.Empty(Db.Match(SignatureType.ClientFileName, "wurst"));
        Assert.Empty(Db.Match(SignatureType.Process, null));
        // hash and class-path entries never match by text
        Assert.Empty(Db.Match(SignatureType.FileName, new string('a', 63) + "f.exe"));
        Assert.Empty(Db.MatchAny("net/wurstclient/Foo", SignatureType.ClassPath));
    }

    [Fact]
    public void MatchAny_AndBestMatch_SpanTheGivenTypes_StrongestFirst()
    {
        Assert.Equal(new[] { "wurst-file", "wurst-dl" },
            Db.MatchAny("wurst-client.jar", SignatureType.FileName, SignatureType.Download).Select(e => e.Id));
        Assert.Equal("wurst-file", Db.BestMatch("wurst-client.jar", SignatureType.Download, SignatureType.File)!.Id);
        // same severity: the longer (more specific) pattern wins
        var tie = new SignatureDatabase(new[] { Entry("short", SignatureType.Download, "cheat"), Entry("long", SignatureType.Download, "cheatengine") });
        Assert.Equal("long", tie.BestMatch("cheatengine75.exe", SignatureType.Download)!.Id);
        Assert.Null(Db.BestMatch(null, SignatureType.Download));
        Assert.Null(Db.BestMatch("notepad.exe", SignatureType.Process));
    }

    [Fact]
    public void MatchHash_IsCaseInsensitiveEquality()
    {
        Assert.Equal("hash", Db.MatchHash(new string('a', 63) + "f")!.Id);
        Assert.Null(Db.MatchHash(new string('a', 64)));
        Assert.Null(Db.MatchHash(null));
    }

    [Fact]
    public void MatchClassPaths_CountsLinesAtPathBoundaries_AndSkipsBenignPaths()
    {
        var hits = Db.MatchClassPaths(new[]
        {
            "net/wurstclient/hacks/KillauraHack.class",
            "net/wurstclient/zoom/ZoomKey.class",            // benign (LegitMods)
            "\tat net/wurstclient/WurstClient.initialize(X.java:1)",
            "org/notnet/wurstclient/Foo.class",               // not at a segment boundary
            "META-INF/versions/9/net/wurstclient/Shaded.class",   // at a segment boundary deeper in the path
            "",
        }).ToList();

        var hit = Assert.Single(hits);
        Assert.Equal("wurst-cp", hit.Signature.Id);
        Assert.Equal(3, hit.Count);
        Assert.Equal("net/wurstclient/hacks/KillauraHack.class", hit.SampleEntry);
        Assert.Empty(Db.MatchClassPaths(new[] { "net/wurstclient/glass/Pane.class" }));
    }

    [Fact]
    public void OfType_CompilesMemoryEntriesToAsciiUtf16OrAob()
    {
        var db = new SignatureDatabase(new[]
        {
            Entry("text", SignatureType.Memory, "Wurst"),
            Entry("aob", SignatureType.Memory, "48 8B ?? 05"),
            Entry("other", SignatureType.Process, "x"),
        });
        var compiled = db.OfType(SignatureType.Memory).ToList();
        Assert.Equal(new[] { "text", "aob" }, compiled.Select(c => c.Entry.Id));
        Assert.Equal(Encoding.ASCII.GetBytes("Wurst"), compiled[0].MemoryAscii);
        Assert.Equal(Encoding.Unicode.GetBytes("Wurst"), compiled[0].MemoryUtf16);
        Assert.Null(compiled[0].Aob);
        Assert.Equal(4, compiled[1].Aob!.Length);
        Assert.Null(compiled[1].MemoryAscii);

        var set = MemoryPatternSet.FromDatabase(db);
        Assert.Equal(2, set.LiteralCount);   // ASCII + UTF-16 twin
        Assert.Equal(1, set.AobCount);
        Assert.Equal(10, set.MaxPatternLength);
    }

    [Fact]
    public void Severity_AliasesAreTheFiveLevels_InOrder_ByNameInJson()
    {
        Assert.True(Severity.Info < Severity.Low && Severity.Low < Severity.Medium && Severity.Medium < Severity.High && Severity.High < Severity.Critical);

        var result = new ScanResult
        {
            Findings = new[] { Severity.Clean, Severity.Review, Severity.Suspicious, Severity.Warning, Severity.Critical }
                .Select(s => new Finding { Severity = s }).ToList(),
        };
        using var json = JsonDocument.Parse(ScanJson.Serialize(result));
        var names = json.RootElement.GetProperty("findings").EnumerateArray().Select(f => f.GetProperty("severity").GetString());
        Assert.Equal(new[] { "Info", "Low", "Low", "Medium", "Critical" }, names);
        Assert.Equal("Medium", Severity.Warning.ToString());
        Assert.Equal(Severity.Warning, ScanJson.Deserialize(ScanJson.Serialize(new ScanResult { Findings = { new Finding { Severity = Severity.Warning } } }))!.Findings[0].Severity);
    }

    [Fact]
    public void LoadDefault_ReadsTheShippedEntriesOfEachKind()
    {
        var db = SignatureDatabase.LoadDefault();

        Assert.Equal("Wurst", Assert.Single(db.MatchClassPaths(new[] { "net/wurstclient/WurstClient.class" })).Signature.Client);
        Assert.NotNull(db.BestMatch("gdrv.sys", SignatureType.VulnerableDriver));
        Assert.NotNull(db.BestMatch("cheatengine-x86_64.exe", SignatureType.ProcessName));
        Assert.False(MemoryPatternSet.FromDatabase(db).IsEmpty);
    }
}
