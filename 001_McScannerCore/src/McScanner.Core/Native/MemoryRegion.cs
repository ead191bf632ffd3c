namespace McScanner.Core.Native;

/// <summary>
/// A memory region of a process.
/// </summary>
public readonly record struct MemoryRegion(
    long BaseAddress,
    long Size,
    long AllocationBase,
    uint State,
    uint Protect,
    uint Type,
    uint AllocationProtect)
{
    private const uint MemCommit = 0x00001000;
    private const uint MemPrivate = 0x00020000;
    private const uint MemImage = 0x01000000;
    private const uint MemMapped = 0x00040000;
    private const uint PageGuard = 0x100;
    private const uint PageNoAccess = 0x01;
    private const uint PageExecuteAny = 0xF0;
    private const uint PageWritableAny = 0xCC;

    public bool IsCommitted => State == MemCommit;

    public bool IsPrivate => Type == MemPrivate;

    public bool IsImage => Type == MemImage;

    public bool IsMapped => Type == MemMapped;

    public bool IsGuardOrNoAccess => (Protect & (PageGuard | PageNoAccess)) != 0 || Protect == 0;

    public bool IsExecutable => (Protect & PageExecuteAny) != 0;

    public bool IsWritable => (Protect & PageWritableAny) != 0;

    public bool IsReadable => IsCommitted && !IsGuardOrNoAccess;

    public long End => BaseAddress + Size;
}
