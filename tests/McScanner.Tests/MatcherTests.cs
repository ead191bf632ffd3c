using System.Text;
using McScanner.Signatures;

namespace McScanner.Tests;

public class MatcherTests
{
    [Fact]
    public void AobPattern_WildcardsMatchAnyByte_FromTheGivenOffset()
    {
        var aob = AobPattern.TryParse("48 8B ?? 05")!;
        byte[] data = { 0x00, 0x48, 0x8B, 0x11, 0x05, 0x48, 0x8B, 0xFF, 0x05, 0x48, 0x8B };

        Assert.Equal(1, aob.IndexIn(data, 0));
        Assert.Equal(5, aob.IndexIn(data, 2));
        Assert.Equal(-1, aob.IndexIn(data, 6));           // trailing partial match
        Assert.Null(AobPattern.TryParse("Wurst client"));
        Assert.Null(AobPattern.TryParse("?? ??"));
        Assert.Null(AobPattern.TryParse("4"));
    }

    [Fact]
    public void AhoCorasick_CarriesStateAcrossBuffers_AndReportsExclusiveEnds()
    {
        var automaton = new AhoCorasick(new[] { Encoding.ASCII.GetBytes("wurst"), Encoding.ASCII.GetBytes("urs"), Encoding.ASCII.GetBytes("client") });
        var hits = new List<(int Pattern, long End)>();
        int state = 0;

        automaton.Scan(Encoding.ASCII.GetBytes("xxwur"), ref state, 1000, (p, end) => hits.Add((p, end)));
        automaton.Scan(Encoding.ASCII.GetBytes("stclient"), ref state, 1005, (p, end) => hits.Add((p, end)));

        Assert.Equal(new[] { (1, 1006L), (0, 1007L), (2, 1013L) }, hits);

        hits.Clear();
        state = 0;
        automaton.Scan(Encoding.ASCII.GetBytes("wu"), ref state, 0, (p, end) => hits.Add((p, end)));
        state = 0;   // a gap between regions breaks the match
        automaton.Scan(Encoding.ASCII.GetBytes("rst"), ref state, 10, (p, end) => hits.Add((p, end)));
        Assert.Empty(hits);
    }
}
