using System.Text;
using McScanner.Core.Analysis;
using McScanner.Core.Modules;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Tests;

public class MemoryScanTests
{
    private const int Chunk = 1 << 20;   // MemorySignatureModule reads 1 MiB at a time
    private const long Base = 0x2000_0000;

    private static MemoryPatternSet Patterns() => MemoryPatternSet.FromSignatures(new[]
    {
        new CompiledSignature(new SignatureEntry { Id = "wurst", Type = SignatureType.Memory, Match = "net/wurstclient/" }),
        new CompiledSignature(new SignatureEntry { Id = "aob", Type = SignatureType.Memory, Match = "DE AD ?? EF 42" }),
    });

    [Fact]
    public void ScanBuffer_FindsLiteralAsAsciiAndUtf16_AndAob()
    {
        var data = new byte[200];
        Encoding.ASCII.GetBytes("net/wurstclient/").CopyTo(data, 10);
        Encoding.Unicode.GetBytes("net/wurstclient/").CopyTo(data, 60);
        new byte[] { 0xDE, 0xAD, 0x00, 0xEF, 0x42 }.CopyTo(data, 150);
        var result = new MemoryScanResult();
        int state = 0;

        MemorySignatureModule.ScanBuffer(data, Base, Patterns(), ref state, result);

        Assert.Equal(2, result.Hits[0].Count);
        Assert.Equal(new[] { Base + 10, Base + 60 }, result.Hits[0].Addresses);
        Assert.Equal(new[] { PatternEncoding.Ascii, PatternEncoding.Utf16 }, result.Hits[0].Encodings.Order());
        Assert.Equal(new[] { Base + 150 }, result.Hits[1].Addresses);
    }

    [Fact]
    public void ScanRegions_FindsAobAcrossChunkEdge_AndReportsCarriedBytesOnce()
    {
        var memory = new byte[Chunk + 4096];
        var aob = new byte[] { 0xDE, 0xAD, 0x77, 0xEF, 0x42 };
        aob.CopyTo(memory, Chunk - 30);                                     // inside the bytes carried over
        Encoding.ASCII.GetBytes("net/wurstclient/").CopyTo(memory, Chunk - 22);
        aob.CopyTo(memory, Chunk - 2);                                      // spans the chunk edge
        Encoding.ASCII.GetBytes("net/wurstclient/").CopyTo(memory, Chunk + 100);
        var region = new MemoryRegion(Base, memory.Length, Base, 0x1000, 0x04, 0x20000, 0x04);

        var result = MemorySignatureModule.ScanRegions(new[] { region },
            (address, span) => { memory.AsSpan((int)(address - Base), span.Length).CopyTo(span); return span.Length; },
            Patterns(), long.MaxValue, () => false, CancellationToken.None);

        Assert.Equal(new[] { Base + Chunk - 22, Base + Chunk + 100 }, result.Hits[0].Addresses);
        Assert.Equal(new[] { Base + Chunk - 30, Base + Chunk - 2 }, result.Hits[1].Addresses);
        Assert.Equal(memory.Length, result.BytesScanned);
        Assert.False(result.Truncated);
    }
}
