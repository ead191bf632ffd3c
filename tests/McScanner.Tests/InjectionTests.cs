using System.Buffers.Binary;
using System.Text;
using McScanner.Core.Analysis;
using McScanner.Core.Modules;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Tests;

public class InjectionTests
{
    private const long At = 0x7FF8_1000_0000;

    [Fact]
    public void DetectInlineHook_FlagsDetoursNotOnDisk_AndFollowJumpDecodesEachForm()
    {
        byte[] disk = { 0x48, 0x89, 0x5C, 0x24, 0x08, 0x57, 0x48, 0x83, 0xEC, 0x20, 0x90, 0x90 };
        byte[] relJmp = (byte[])disk.Clone();
        relJmp[0] = 0xE9;
        BinaryPrimitives.WriteInt32LittleEndian(relJmp.AsSpan(1), 0x1000);

        var hook = GameIntegrityAnalyzer.DetectInlineHook(relJmp, disk, At, _ => null);
        Assert.Equal(new InlineHook(HookKind.JmpRel32, At + 5 + 0x1000), hook);
        Assert.Null(GameIntegrityAnalyzer.DetectInlineHook(disk, disk, At, _ => null));       // clean prologue
        Assert.Null(GameIntegrityAnalyzer.DetectInlineHook(relJmp, relJmp, At, _ => null));   // thunk already on disk

        byte[] indirect = { 0xFF, 0x25, 0x00, 0x00, 0x00, 0x00, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC };
        long? Pointer(long a) => a == At + 6 ? 0x1_2345_6789 : null;
        Assert.Equal(new InlineHook(HookKind.JmpIndirect, 0x1_2345_6789), GameIntegrityAnalyzer.DetectInlineHook(indirect, disk, At, Pointer));

        byte[] movRax = { 0x48, 0xB8, 0, 0, 0, 0, 0, 0, 0, 0, 0xFF, 0xE0 };
        BinaryPrimitives.WriteInt64LittleEndian(movRax.AsSpan(2), 0x7FF7_AAAA_0000);
        Assert.Equal(0x7FF7_AAAA_0000, GameIntegrityAnalyzer.FollowJump(movRax, At, _ => null));
        Assert.Equal(0x11223344, GameIntegrityAnalyzer.FollowJump(new byte[] { 0x68, 0x44, 0x33, 0x22, 0x11, 0xC3 }, At, _ => null));
        Assert.Null(GameIntegrityAnalyzer.FollowJump(indirect, At, _ => null));              // pointer unreadable
        Assert.Null(GameIntegrityAnalyzer.FollowJump(disk, At, _ => null));
    }

    [Fact]
    public void ParseUnloadTrace_ReadsNameBaseSizeAndStamp_SkippingEmptySlots()
    {
        const int size = 104;   // RTL_UNLOAD_EVENT_TRACE on x64
        var buffer = new byte[size * 3];
        void Entry(int i, long @base, long length, uint stamp, string name)
        {
            var e = buffer.AsSpan(i * size, size);
            BinaryPrimitives.WriteInt64LittleEndian(e, @base);
            BinaryPrimitives.WriteInt64LittleEndian(e[8..], length);
            BinaryPrimitives.WriteUInt32LittleEndian(e[16..], 7);      // sequence
            BinaryPrimitives.WriteUInt32LittleEndian(e[20..], stamp);
            Encoding.Unicode.GetBytes(name).CopyTo(e[28..]);
        }
        Entry(0, 0x7FF8_2000_0000, 0x5000, 0x5F00_1234, "vape.dll");
        Entry(2, 0x7FF8_3000_0000, 0x1000, 1, "nvoglv64.dll");     // slot 1 stays empty

        Assert.Equal(new[]
        {
            new UnloadedModule("vape.dll", 0x7FF8_2000_0000, 0x5000, 0x5F00_1234),
            new UnloadedModule("nvoglv64.dll", 0x7FF8_3000_0000, 0x1000, 1),
        }, GameIntegrityAnalyzer.ParseUnloadTrace(buffer, size, 3));
        Assert.Single(GameIntegrityAnalyzer.ParseUnloadTrace(buffer, size, 1));
        Assert.Empty(GameIntegrityAnalyzer.ParseUnloadTrace(buffer, 64, 3));   // too small for a name
        Assert.True(GameIntegrityAnalyzer.IsKnownDriverModule("nvoglv64.dll"));
        Assert.False(GameIntegrityAnalyzer.IsKnownDriverModule("vape.dll"));
    }

    [Fact]
    public void JudgeHook_OverlayDetoursAreNoFinding_OthersBySeverity()
    {
        InjectionModule.HookedFunction Hook(string module, string export, string? target, bool trusted = false) =>
            new(module, export, At, new InlineHook(HookKind.JmpRel32, 0x1000), 0x1000, target, trusted);

        Assert.Null(InjectionModule.JudgeHook(Hook("opengl32.dll", "wglSwapBuffers", @"C:\Discord\DiscordHook64.dll")));
        Assert.Equal(Severity.High, InjectionModule.JudgeHook(Hook("user32.dll", "GetAsyncKeyState", null)));
        Assert.Equal(Severity.High, InjectionModule.JudgeHook(Hook("opengl32.dll", "glBegin", @"C:\Users\p\AppData\Local\Temp\x.dll")));
        Assert.Equal(Severity.Medium, InjectionModule.JudgeHook(Hook("user32.dll", "SendInput", @"C:\Users\p\x.dll")));
        Assert.Equal(Severity.Low, InjectionModule.JudgeHook(Hook("ws2_32.dll", "send", @"C:\Program Files\AV\hook.dll", trusted: true)));
    }

    [Fact]
    public void ClassifyModule_UnsignedDllInTemp_IsFinding_UnlessKnownNativeOrMissing()
    {
        ModuleFacts Facts(string path, bool missing = false) => new(path, SignatureState.Unsigned, false, false, false,
            false, false, PathUtil.Classify(path) == PathZone.Temp, InjectionAnalyzer.IsKnownNativeLibrary(path), missing);
        var temp = @"C:\Users\p\AppData\Local\Temp\inject.dll";

        var foreign = InjectionAnalyzer.ClassifyModule(Facts(temp));
        Assert.Equal((ModuleVerdict.UnsignedTemp, Severity.Medium), (foreign.Verdict, foreign.Severity));
        var native = InjectionAnalyzer.ClassifyModule(Facts(@"C:\Users\p\AppData\Local\Temp\lwjgl_p\lwjgl_opengl.dll"));
        Assert.Equal(ModuleVerdict.KnownNativeLibrary, native.Verdict);
        Assert.True(native.IsFinding);
        Assert.Equal(ModuleVerdict.MissingOnDisk, InjectionAnalyzer.ClassifyModule(Facts(temp, missing: true)).Verdict);
    }
}
