using System;

namespace McScanner.Core.Analysis;

/// <summary>
/// A parsed change-journal record (USN_RECORD_V2 / V3). Flag values
/// (Reason/FileAttributes) remain raw bits.
/// </summary>
public sealed class UsnRecord
{
    public int MajorVersion { get; init; }

    /// <summary>
    /// For V3 records, whose references are 128-bit, only the low 64 bits are kept.
    /// </summary>
    public long FileReference { get; init; }

    public string FileName { get; init; } = "";

    public long ParentFileReference { get; init; }

    public long Usn { get; init; }

    /// <summary>
    /// DateTimeOffset.MinValue when the stored FILETIME is zero or out of range.
    /// </summary>
    public DateTimeOffset Time { get; init; }

    public uint Reason { get; init; }

    public uint FileAttributes { get; init; }

    /// <summary>True when the directory attribute bit (0x10) is set.</summary>
    public bool IsDirectory => (FileAttributes & 0x00000010) != 0;
}
