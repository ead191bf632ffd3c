using System;
using System.Collections.Generic;

namespace McScanner.Core.Analysis;

/// <summary>
/// One NTFS attribute-list entry (flattened). references MFT record
/// <c>RecordReference &amp; 0xFFFFFFFFFFFF</c>.
/// </summary>
public sealed class AttributeListEntry
{
    /// <summary>
    /// Raw attribute type code. The list parser never yields 0 or 0xFFFFFFFF here, because both end
    /// its walk.
    /// </summary>
    public uint Type { get; init; }
    /// <summary>
    /// Byte at entry offset 6, kept as stored. The name characters themselves are not captured.
    /// </summary>
    public byte NameLength { get; init; }
    public long StartVcn { get; init; }
    /// <summary>
    /// Packed 64-bit reference: the low 48 bits select the record and the high 16 bits hold its
    /// sequence.
    /// </summary>
    public long RecordReference { get; init; }
    public ushort AttributeId { get; init; }

    /// <summary>48-bit record number of the extension record.</summary>
    public long RecordNumber => RecordReference & NtfsParsers.RecordNumberMask;
}

/// <summary>
/// A parsed MFT file record (FILE entry). Built from the fixed-up
/// record image by <see cref="NtfsParsers.ParseMftRecord"/>.
/// </summary>
public sealed class MftRecord
{
    /// <summary>This record's number (32-bit, from the record header field at offset 44, or the
    /// caller-supplied value).</summary>
    public long RecordNumber { get; set; }

    /// <summary>Sequence number at header offset 16 (increments on reuse).</summary>
    public ushort SequenceNumber { get; set; }

    /// <summary>Header flag 0x0001 - record is allocated.</summary>
    public bool InUse { get; set; }

    /// <summary>Header flag 0x0002 - record is a directory.</summary>
    public bool IsDirectory { get; set; }

    /// <summary>0 for a base record; otherwise the packed 64-bit
    /// reference of the base record this record extends.</summary>
    public long BaseRecordReference { get; set; }

    /// <summary>True iff this is a base record (the record number of BaseRecordReference is zero).</summary>
    public bool IsBaseRecord => (BaseRecordReference & NtfsParsers.RecordNumberMask) == 0;

    // ---- chosen $FILE_NAME (highest-rank namespace) -----------------------

    /// <summary>File name from the chosen $FILE_NAME attribute, verbatim.</summary>
    public string? Name { get; set; }

    /// <summary>Namespace byte of the chosen attribute (0x01 Win32 / 0x03 Win32+DOS
    /// / 0x02 DOS / 0x00 POSIX).</summary>
    public byte NameNamespace { get; set; }

    /// <summary>Parent directory packed file reference (low 48 bits = record number,
    /// high 16 bits = sequence).</summary>
    public long ParentReference { get; set; }

    /// <summary>Parent directory record number (low 48 bits of
    /// <see cref="ParentReference"/>).</summary>
    public long ParentRecordNumber => ParentReference & NtfsParsers.RecordNumberMask;

    /// <summary>Parent directory sequence (high 16 bits of
    /// <see cref="ParentReference"/>).</summary>
    public ushort ParentSequence => (ushort)(ParentReference >>> 48);

    /// <summary>
    /// This FILETIME and the ones below are null when the stored value is zero, negative or past
    /// year 9999.
    /// </summary>
    public DateTimeOffset? FileNameCreated { get; set; }

    /// <summary>$FILE_NAME modified time.</summary>
    public DateTimeOffset? FileNameModified { get; set; }

    /// <summary>$FILE_NAME attribute's recorded size.</summary>
    public long FileNameRealSize { get; set; }

    // ---- $STANDARD_INFORMATION --------------------------------------------

    public DateTimeOffset? Created { get; set; }

    /// <summary>
    /// Read from $STANDARD_INFORMATION offset 8. Created, MftModified and Accessed come from
    /// offsets 0, 16 and 24.
    /// </summary>
    public DateTimeOffset? Modified { get; set; }

    public DateTimeOffset? MftModified { get; set; }

    public DateTimeOffset? Accessed { get; set; }

    // ---- unnamed $DATA attribute ------------------------------------------

    /// <summary>True iff an unnamed (primary) $DATA attribute was found.</summary>
    public bool HasData { get; set; }

    /// <summary>The $DATA attribute is non-resident (data lives in clusters off-record).</summary>
    public bool DataNonResident { get; set; }

    /// <summary>$DATA attribute flags: 0x0001 compressed, 0x4000 encrypted,
    /// 0x8000 sparse.</summary>
    public ushort DataFlags { get; set; }

    /// <summary>
    /// Always 0 when the $DATA value is resident.
    /// </summary>
    public long DataStartVcn { get; set; }

    /// <summary>Logical (real) file size.</summary>
    public long DataRealSize { get; set; }

    /// <summary>Allocated size on disk (cluster-rounded).</summary>
    public long DataAllocatedSize { get; set; }

    /// <summary>
    /// For resident data this equals the value length, as do the real and allocated sizes.
    /// </summary>
    public long DataInitializedSize { get; set; }

    /// <summary>Resident $DATA value bytes (only when requested and the data is resident).</summary>
    public byte[]? ResidentData { get; set; }

    /// <summary>Non-resident $DATA run list; null when the data is resident.</summary>
    public List<DataRun>? DataRuns { get; set; }

    // ---- $ATTRIBUTE_LIST --------------------------------------------------

    public bool HasAttributeList { get; set; }

    /// <summary>The $ATTRIBUTE_LIST value is non-resident (described by
    /// <see cref="AttributeListRuns"/>).</summary>
    public bool AttributeListNonResident { get; set; }

    /// <summary>Resident attribute-list value bytes (if requested).</summary>
    public byte[]? AttributeListData { get; set; }

    /// <summary>Non-resident attribute-list value runs; null when resident.</summary>
    public List<DataRun>? AttributeListRuns { get; set; }

    /// <summary>Logical size of the (possibly non-resident) attribute-list value.</summary>
    public long AttributeListRealSize { get; set; }

    // ---- derived ----------------------------------------------------------

    /// <summary>Logical size: the $DATA real size when present, otherwise the
    /// $FILE_NAME real size.</summary>
    public long Size => HasData ? DataRealSize : FileNameRealSize;

    /// <summary>Most recent notable activity across the filetime fields.</summary>
    public DateTimeOffset? LastKnownActivity
    {
        get
        {
            DateTimeOffset? best = null;
            // Accessed is not among the candidates, so the access time never affects the result.
            foreach (var candidate in new[]
                     {
                         Modified, MftModified, Created, FileNameModified, FileNameCreated,
                     })
            {
                // Null candidates are skipped. The strict comparison keeps the earlier candidate
                // on ties, and the result stays null when every field is null.
                if (candidate is { } d && (best is null || d > best.Value))
                    best = candidate;
            }

            return best;
        }
    }
}
