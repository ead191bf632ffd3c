using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace McScanner.Core.Analysis;

/// <summary>
/// Pure parsers for the on-disk NTFS structures MFT records, attribute lists,
/// USN journal buffers and Recycle Bin ($I) records so unit tests can feed synthetic
/// buffers and the live reader can share the logic. Hostile-input safe: every length is
/// validated against the buffer and every loop is bounded.
/// </summary>
public static class NtfsParsers
{
    /// <summary>48-bit file-record number mask (low 48 bits of a packed reference).</summary>
    public const long RecordNumberMask = 0xFFFFFFFFFFFFL;

    /// <summary><c>$STANDARD_INFORMATION</c> attribute type.</summary>
    public const uint AttrStandardInformation = 0x10;

    /// <summary><c>$ATTRIBUTE_LIST</c> attribute type.</summary>
    public const uint AttrAttributeList = 0x20;

    /// <summary><c>$FILE_NAME</c> attribute type.</summary>
    public const uint AttrFileName = 0x30;

    /// <summary><c>$DATA</c> attribute type.</summary>
    public const uint AttrData = 0x80;

    /// <summary>End-of-attributes marker.</summary>
    public const uint AttrEnd = 0xFFFFFFFF;

    /// <summary>Attribute flag: compressed.</summary>
    public const ushort AttrFlagCompressed = 0x0001;

    /// <summary>Attribute flag: encrypted.</summary>
    public const ushort AttrFlagEncrypted = 0x4000;

    /// <summary>Attribute flag: sparse.</summary>
    public const ushort AttrFlagSparse = 0x8000;

    /// <summary>Largest FILETIME a <see cref="DateTimeOffset"/> can represent
    /// (end of year 9999); larger values are treated as garbage.</summary>
    private const long MaxFileTime = 2650467743999999999L;

    /// <summary>The 48-bit record number of a packed NTFS file reference
    /// (MFT index or USN <c>FileReferenceNumber</c>).</summary>
    /// <param name="fileReference">The packed 64-bit reference (48-bit record number
    /// + 16-bit sequence/generation).</param>
    /// <returns>The low 48 bits of <paramref name="fileReference"/>.</returns>
    public static long RecordNumberOf(long fileReference) => fileReference & RecordNumberMask;

    /// <summary>The 16-bit sequence/generation number of a packed NTFS file reference.</summary>
    /// <param name="fileReference">The packed 64-bit reference (48-bit record number
    /// + 16-bit sequence/generation).</param>
    /// <returns>The high 16 bits of <paramref name="fileReference"/>.</returns>
    public static ushort SequenceOf(long fileReference) => (ushort)(fileReference >>> 48);

    /// <summary>Converts a raw FILETIME (100-nanosecond ticks) value to a local-offset
    /// <see cref="DateTimeOffset"/>.</summary>
    /// <param name="fileTime">The raw 64-bit FILETIME count.</param>
    /// <returns>The decoded <see cref="DateTimeOffset"/>, or <see langword="null"/>
    /// for zero, negative or out-of-range values.</returns>
    public static DateTimeOffset? FileTimeToDateTimeOffset(long fileTime)
    {
        // Zero marks an unset time. The upper bound rejects values DateTimeOffset cannot hold
        // before calling into it.
        if (fileTime <= 0 || fileTime > MaxFileTime)
            return null;

        // FromFileTime converts to local time, so a value just inside the bound can still overflow
        // once the local offset is applied.
        try
        {
            return DateTimeOffset.FromFileTime(fileTime);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Whether a record carries the on-disk <c>FILE</c> signature.</summary>
    /// <param name="record">A raw MFT record image (at least 4 bytes).</param>
    /// <returns><see langword="true"/> if the first four bytes are the ASCII signature
    /// <c>FILE</c>; otherwise <see langword="false"/>.</returns>
    public static bool HasFileSignature(ReadOnlySpan<byte> record) =>
        record.Length >= 4 && record[0] == (byte)'F' && record[1] == (byte)'I'
        && record[2] == (byte)'L' && record[3] == (byte)'E';

    /// <summary>
    /// Applies the multi-sector <c>Fixup</c> protection in place: the USA array at
    /// the record's fixup offset holds the expected update-sequence number (USN)
    /// followed by the original bytes that belong at each sector end (offsets
    /// <c>sector * sectorSize - 2</c>).
    /// </summary>
    /// <param name="record">The raw record image, fixed up in place.</param>
    /// <param name="sectorSize">The bytes-per-sector value.</param>
    /// <returns><c>false</c> when the record is truncated or a sector end does not
    /// match the USN (torn record write); the caller must skip such records.</returns>
    public static bool ApplyFixups(Span<byte> record, int sectorSize = 512) => ApplyFixups(record, sectorSize, strict: true);

    /// <summary>
    /// <see cref="ApplyFixups"/> with strictness control. Strict mode (interactive tools)
    /// rejects a torn record by returning false when a sector-end USN mismatches.
    /// Forensic mode (<c>strict: false</c>) instead leaves a mismatched sector end as
    /// it is and still returns true, so a partially overwritten record is still parsed.
    /// </summary>
    public static bool ApplyFixups(Span<byte> record, int sectorSize, bool strict)
    {
        // 48 bytes cover every header field read here and by the record parser. A sector size
        // below 2 would put sector ends before the record start.
        if (record.Length < 48 || sectorSize < 2)
            return false;

        int usaOffset = U16(record, 4);
        int usaCount = U16(record, 6);
        // The count includes the USN itself, so 0 or 1 leaves no sector end to repair.
        if (usaCount <= 1)
            return true; // nothing protected

        // sanity: the array must fit inside the record
        if (usaOffset < 40 || usaOffset + usaCount * 2 > record.Length)
            return false;

        // Slot 0 holds the USN, and slot i holds the two original bytes for the end of sector i.
        ushort usn = U16(record, usaOffset);
        for (int i = 1; i < usaCount; i++)
        {
            // These are the last two bytes of sector i, e.g. offsets 510 and 1022 for 512-byte
            // sectors with i = 1 and 2.
            int sectorEnd = i * sectorSize - 2;
            if (sectorEnd + 2 > record.Length)
                return false;

            ushort found = U16(record, sectorEnd);
            ushort original = U16(record, usaOffset + i * 2);

            // A sector end that already holds its original value passes even in strict mode, so
            // fixing up the same buffer twice still returns true.
            if (found == usn)
            {
                // repair in place with the original bytes
                BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(sectorEnd, 2), original);
            }
            else if (found != original && strict)
            {
                return false; // torn record - reject (strict / interactive)
            }
            // forensic mode: leave the stored bytes and still parse
        }

        return true;
    }

    /// <summary>
    /// Parses a single MFT FILE record after <see cref="ApplyFixups"/> has been
    /// applied. Walks the attribute sequence at <c>AttrOffset</c> bounded by
    /// the record's used size, capturing <c>$STANDARD_INFORMATION</c>,
    /// best-namespace <c>$FILE_NAME</c> and the unnamed primary <c>$DATA</c>.
    /// </summary>
    /// <param name="data">The fixed-up record.</param>
    /// <param name="recordNumber">Optional record number override; pass <c>-1</c>
    /// to take the in-record value.</param>
    /// <param name="includeResidentData">When <c>true</c>, populated resident
    /// <c>$DATA</c> bytes are retained on the returned record.</param>
    /// <returns>The parsed record, or <c>null</c> when the buffer is too small
    /// or carries no FILE signature.</returns>
    public static MftRecord? ParseMftRecord(ReadOnlySpan<byte> data, long recordNumber = -1, bool includeResidentData = false)
    {
        // 48 bytes cover the header reads below, the last being the 32-bit record number at offset
        // 44.
        if (data.Length < 48 || !HasFileSignature(data))
            return null;

        ushort attrOffset = U16(data, 20);
        ushort flags = U16(data, 22);
        uint usedSize = U32(data, 24);

        // The in-record number is only 32 bits, so larger record numbers can only come from the
        // caller.
        var record = new MftRecord
        {
            RecordNumber = recordNumber >= 0 ? recordNumber : U32(data, 44),
            SequenceNumber = U16(data, 16),
            InUse = (flags & 0x0001) != 0,
            IsDirectory = (flags & 0x0002) != 0,
            BaseRecordReference = I64(data, 32),
        };

        // A used size below the header size or past the buffer is ignored, and the whole buffer is
        // walked.
        int limit = usedSize >= 48 && usedSize <= data.Length ? (int)usedSize : data.Length;

        int cursor = attrOffset;
        int bestRank = -1;
        int steps = 0;
        // The 128-step cap ends the walk even on a corrupt chain. cursor >= 40 keeps it out of the
        // fixed header, and 16 bytes cover the type, length, residency byte and flags read next.
        while (steps++ < 128 && cursor >= 40 && cursor + 16 <= limit)
        {
            uint attrType = U32(data, cursor);
            if (attrType == AttrEnd)
                break;

            uint attrLength = U32(data, cursor + 4);
            // Lengths below 24 cannot hold the resident header and would stall the cursor. Any
            // accepted length moves the cursor forward.
            if (attrLength < 24 || attrLength > data.Length - cursor)
                break;

            var attr = data.Slice(cursor, (int)attrLength);
            // Byte 8 is the non-resident flag, and offset 12 holds the attribute flags
            // (compressed/encrypted/sparse).
            bool nonResident = attr[8] != 0;
            ushort flagsAttr = U16(attr, 12);

            if (!nonResident)
            {
                uint valueLength = U32(attr, 16);
                int valueOffset = U16(attr, 20);
                // int + uint widens to long, so a huge value length cannot wrap past this check. A
                // bad value skips only this attribute.
                if (valueOffset < 24 || valueOffset + valueLength > attr.Length)
                {
                    cursor = (int)(cursor + attrLength);
                    continue;
                }

                var value = attr.Slice(valueOffset, (int)valueLength);
                switch (attrType)
                {
                    case AttrStandardInformation:
                        ParseStandardInformation(value, record);
                        break;

                    case AttrFileName:
                        ParseFileName(value, record, ref bestRank);
                        break;

                    case AttrAttributeList:
                        record.HasAttributeList = true;
                        record.AttributeListNonResident = false;
                        record.AttributeListRealSize = valueLength;
                        if (includeResidentData)
                            record.AttributeListData = value.ToArray();
                        break;

                    case AttrData:
                        // Byte 9 is the attribute name length, and zero means the unnamed stream.
                        // Only the first such $DATA is kept.
                        if (attr[9] == 0 && !record.HasData) // unnamed primary stream
                        {
                            record.HasData = true;
                            record.DataNonResident = false;
                            record.DataFlags = flagsAttr;
                            record.DataStartVcn = 0;
                            record.DataRealSize = valueLength;
                            // A resident value occupies no clusters, so all three sizes equal its
                            // length.
                            record.DataAllocatedSize = valueLength;
                            record.DataInitializedSize = valueLength;
                            if (includeResidentData)
                                record.ResidentData = value.ToArray();
                        }

                        break;
                }
            }
            else if (attr.Length >= 64)
            {
                // The non-resident fields run to offset 63, hence the 64-byte minimum checked
                // above.
                long startVcn = I64(attr, 16);
                int runListOffset = U16(attr, 32);
                long allocatedSize = I64(attr, 40);
                long realSize = I64(attr, 48);
                long initializedSize = I64(attr, 56);

                // A run-list offset inside the 64-byte header would decode the size fields as
                // mapping pairs.
                if (runListOffset >= 64 && runListOffset < attr.Length)
                {
                    if (attrType == AttrData && attr[9] == 0 && !record.HasData)
                    {
                        record.HasData = true;
                        record.DataNonResident = true;
                        record.DataFlags = flagsAttr;
                        record.DataStartVcn = startVcn;
                        record.DataAllocatedSize = allocatedSize;
                        record.DataRealSize = realSize;
                        record.DataInitializedSize = initializedSize;
                        // The slice runs to the attribute end, and the decoder stops at the zero
                        // terminator or at the slice end.
                        record.DataRuns = DecodeRunList(attr[runListOffset..]);
                    }
                    else if (attrType == AttrAttributeList)
                    {
                        record.HasAttributeList = true;
                        record.AttributeListNonResident = true;
                        record.AttributeListRealSize = realSize;
                        record.AttributeListRuns = DecodeRunList(attr[runListOffset..]);
                    }
                }
            }

            // attrLength was bounded by data.Length - cursor, so the cast cannot overflow.
            cursor = (int)(cursor + attrLength);
        }

        return record;
    }

    /// <summary>
    /// Decodes a <c>$STANDARD_INFORMATION</c> resident value
    /// (at least 32 bytes of FILETIMEs) into the record's four timestamps.
    /// </summary>
    /// <param name="content">The attribute value bytes.</param>
    /// <param name="record">The record to populate.</param>
    private static void ParseStandardInformation(ReadOnlySpan<byte> content, MftRecord record)
    {
        // The value holds four 8-byte FILETIMEs. A shorter value leaves all four timestamps null.
        if (content.Length < 32)
            return;

        record.Created = FileTimeToDateTimeOffset(I64(content, 0));
        record.Modified = FileTimeToDateTimeOffset(I64(content, 8));
        record.MftModified = FileTimeToDateTimeOffset(I64(content, 16));
        record.Accessed = FileTimeToDateTimeOffset(I64(content, 24));
    }

    /// <summary>
    /// Decodes a <c>$FILE_NAME</c> resident value, keeping the highest-rank
    /// namespace seen across multiple <c>$FILE_NAME</c> attributes on one record
    /// (Win32 / Win32+DOS, then POSIX, then DOS).
    /// </summary>
    /// <param name="content">The attribute value bytes.</param>
    /// <param name="record">The record to update when this attribute is the
    /// best namespace seen so far.</param>
    /// <param name="bestRank">Rank of the best namespace seen so far, updated in
    /// place when this attribute beats it.</param>
    private static void ParseFileName(ReadOnlySpan<byte> content, MftRecord record, ref int bestRank)
    {
        // 66 bytes reach the name-length byte (64) and the namespace byte (65). The name follows
        // as UTF-16 at offset 66.
        if (content.Length < 66)
            return;

        int nameLength = content[64];
        byte ns = content[65];
        // nameLength counts UTF-16 characters, e.g. 8 characters need 66 + 16 = 82 bytes.
        if (66 + nameLength * 2 > content.Length)
            return;

        int rank = ns switch
        {
            0x01 or 0x03 => 3, // Win32 / Win32+DOS
            0x00 => 2,         // POSIX
            0x02 => 1,         // DOS
            _ => 0,
        };
        // Ties keep the first attribute seen. An unknown namespace ranks 0 yet still beats the
        // initial -1, so it is used when nothing better appears.
        if (rank <= bestRank)
            return;

        bestRank = rank;
        record.Name = Encoding.Unicode.GetString(content.Slice(66, nameLength * 2));
        record.NameNamespace = ns;
        // Parent reference is at offset 0, the creation and modification FILETIMEs at 8 and 16,
        // and the real size at 48.
        record.ParentReference = I64(content, 0);
        record.FileNameCreated = FileTimeToDateTimeOffset(I64(content, 8));
        record.FileNameModified = FileTimeToDateTimeOffset(I64(content, 16));
        record.FileNameRealSize = I64(content, 48);
    }

    /// <summary>
    /// Decodes an NTFS mapping-pair (run-list) stream into ordered
    /// <see cref="DataRun"/> records (a run without an offset field is sparse and
    /// gets LCN -1). Bounded against truncation and runaway cluster sizes.
    /// </summary>
    /// <param name="data">The raw mapping-pair bytes.</param>
    /// <returns>The decoded run list, in file order; stops at the terminator,
    /// truncation, or an implausible run.</returns>
    public static List<DataRun> DecodeRunList(ReadOnlySpan<byte> data)
    {
        var runs = new List<DataRun>();
        // Run offsets are deltas from the previous run's LCN, so lcn accumulates the absolute
        // cluster.
        long lcn = 0;
        int cursor = 0;

        while (cursor < data.Length)
        {
            byte header = data[cursor++];
            if (header == 0)
                break; // terminator

            // The low nibble is the byte count of the length field and the high nibble that of the
            // offset field. Header 0x21 means a 1-byte length and a 2-byte offset.
            int lenSize = header & 0x0F;
            int offSize = header >> 4;
            // A field wider than 8 bytes would shift past 64 bits.
            if (lenSize == 0 || lenSize > 8 || offSize > 8 || cursor + lenSize + offSize > data.Length)
                break; // malformed / truncated

            long length = 0;
            for (int i = 0; i < lenSize; i++)
                length |= (long)data[cursor + i] << (8 * i);
            cursor += lenSize;

            // A zero count, or a negative one from 8 length bytes, ends decoding. Runs already
            // collected are still returned.
            if (length <= 0)
                break; // implausible

            // Sparse runs leave lcn unchanged, so the next delta is taken from the last located
            // run.
            if (offSize == 0)
            {
                runs.Add(new DataRun(-1, length)); // sparse run: no disk location
            }
            else
            {
                long delta = 0;
                for (int i = 0; i < offSize; i++)
                    delta |= (long)data[cursor + i] << (8 * i);

                // The offset is signed: with offSize 1 and byte 0xFF, delta becomes -1. An 8-byte
                // field is already full width.
                if (offSize < 8 && (data[cursor + offSize - 1] & 0x80) != 0)
                    delta |= -1L << (8 * offSize); // sign-extend
                cursor += offSize;

                lcn += delta;
                // Runs decoded before the underflow are kept.
                if (lcn < 0)
                    break; // underflow => corrupt run list

                runs.Add(new DataRun(lcn, length));
            }
        }

        return runs;
    }

    /// <summary>
    /// Walks a resident <c>$ATTRIBUTE_LIST</c> value entry by entry, stepping by each
    /// entry's record length. Bounded by the content length.
    /// </summary>
    /// <param name="content">The resident attribute-list value bytes.</param>
    /// <returns>The entries in file order.</returns>
    public static List<AttributeListEntry> ParseAttributeList(ReadOnlySpan<byte> content)
    {
        var entries = new List<AttributeListEntry>();
        int cursor = 0;

        // 26 bytes reach AttributeId at offsets 24-25, the last field read.
        while (cursor + 26 <= content.Length)
        {
            uint type = U32(content, cursor);
            int recordLength = U16(content, cursor + 4);
            // Type 0 or the end marker stops the walk. recordLength >= 26 guarantees the cursor
            // advances.
            if (type == 0 || type == AttrEnd || recordLength < 26 || cursor + recordLength > content.Length)
                break;

            entries.Add(new AttributeListEntry
            {
                Type = type,
                NameLength = content[cursor + 6],
                StartVcn = I64(content, cursor + 8),
                RecordReference = I64(content, cursor + 16),
                AttributeId = U16(content, cursor + 24),
            });

            cursor += recordLength;
        }

        return entries;
    }

    /// <summary>
    /// Attempts to decode one USN change-journal record starting at the
    /// beginning of <paramref name="buffer"/> (the remainder is ignored).
    /// </summary>
    /// <param name="buffer">The buffer whose leading bytes hold a single
    /// USN_RECORD_V2/V3 image; bytes past <c>RecordLength</c> are ignored.</param>
    /// <param name="record">The decoded record on success, or <c>null</c>; an
    /// unknown major version returns <c>true</c> with a <c>null</c> record so callers
    /// can keep walking by advancing past the advertised length.</param>
    /// <param name="recordLength">The record's advertised <c>RecordLength</c>
    /// field, so callers can step to the next record even when the record itself
    /// was not decoded.</param>
    /// <returns><c>false</c> when the buffer or the advertised length is too short,
    /// the length exceeds the buffer, or the name lies outside the record; a zero/short
    /// length marks the end of the populated region.</returns>
    public static bool TryParseUsnRecord(ReadOnlySpan<byte> buffer, out UsnRecord? record, out int recordLength)
    {
        record = null;
        recordLength = 0;

        // The first 8 bytes hold the 32-bit length and the version fields.
        if (buffer.Length < 8)
            return false;

        uint length = U32(buffer, 0);
        // A length of at least 8 guarantees that callers stepping by it advance.
        if (length < 8 || length > buffer.Length)
            return false;

        // recordLength is reported from here on, including the unknown-version case and the short
        // V2/V3 rejections.
        recordLength = (int)length;
        ushort version = U16(buffer, 4);

        int refOff, parentOff, usnOff, timeOff, reasonOff, attrOff, nameLenOff, nameOffOff;
        if (version == 2)
        {
            // 60 bytes reach the V2 FileNameOffset field at offsets 58-59.
            if (length < 60)
                return false;
            refOff = 8; parentOff = 16; usnOff = 24; timeOff = 32; reasonOff = 40;
            attrOff = 52; nameLenOff = 56; nameOffOff = 58;
        }
        else if (version == 3)
        {
            // V3 uses 128-bit file references at offsets 8 and 24, which pushes the fixed part to
            // 76 bytes. Only the low 64 bits of each reference are read.
            if (length < 76)
                return false;
            refOff = 8; parentOff = 24; usnOff = 40; timeOff = 48; reasonOff = 56;
            attrOff = 68; nameLenOff = 72; nameOffOff = 74;
        }
        else
        {
            return true; // unknown version: step past, no record
        }

        // The name offset is relative to the record start, and the length is in bytes.
        int nameLength = U16(buffer, nameLenOff);
        int nameOffset = U16(buffer, nameOffOff);
        // Both values are 16-bit, so their int sum cannot overflow.
        if (nameOffset + nameLength > recordLength)
            return false;

        // An invalid timestamp becomes DateTimeOffset.MinValue because Time is not nullable. An
        // odd name byte count drops the trailing byte, e.g. 7 decodes as 6 bytes (3 characters).
        record = new UsnRecord
        {
            MajorVersion = version,
            FileReference = I64(buffer, refOff),
            ParentFileReference = I64(buffer, parentOff),
            Usn = I64(buffer, usnOff),
            Time = FileTimeToDateTimeOffset(I64(buffer, timeOff)) ?? DateTimeOffset.MinValue,
            Reason = U32(buffer, reasonOff),
            FileAttributes = U32(buffer, attrOff),
            FileName = Encoding.Unicode.GetString(buffer.Slice(nameOffset, nameLength & ~1)),
        };

        return true;
    }

    /// <summary>
    /// Convenience overload that decodes a record from a <c>byte[]</c> slice
    /// rather than a <see cref="ReadOnlySpan{T}"/>.
    /// </summary>
    /// <param name="buffer">The backing byte array holding the record.</param>
    /// <param name="offset">Offset into <paramref name="buffer"/> where the
    /// record begins.</param>
    /// <param name="available">Number of bytes available to read starting at
    /// <paramref name="offset"/>.</param>
    /// <param name="record">The decoded record on success, or <c>null</c>.</param>
    /// <param name="recordLength">The record's advertised <c>RecordLength</c>
    /// field, so callers can step to the next record even when the record itself
    /// was not decoded.</param>
    /// <returns><c>false</c> when the range described by
    /// <paramref name="offset"/> and <paramref name="available"/> is invalid;
    /// otherwise the result of the span overload.</returns>
    public static bool TryParseUsnRecord(byte[] buffer, int offset, int available, out UsnRecord? record, out int recordLength)
    {
        // bounds-check before slicing
        if (offset < 0 || available < 0 || offset + available > buffer.Length)
        {
            record = null;
            recordLength = 0;
            return false;
        }

        // Slicing to available keeps the parse inside the caller's range.
        return TryParseUsnRecord(buffer.AsSpan(offset, available), out record, out recordLength);
    }

    /// <summary>
    /// Decodes every USN record packed back-to-back at the start of
    /// <paramref name="buffer"/>, stopping at a zero/short length or a malformed
    /// record.
    /// </summary>
    /// <param name="buffer">The buffer holding zero or more contiguous USN
    /// records.</param>
    /// <returns>The successfully decoded records in file order.</returns>
    public static List<UsnRecord> ParseUsnBuffer(ReadOnlySpan<byte> buffer)
    {
        var records = new List<UsnRecord>();
        int cursor = 0;

        while (cursor < buffer.Length)
        {
            // A false result or a non-positive length stops the walk. Records decoded before it
            // are kept.
            if (!TryParseUsnRecord(buffer[cursor..], out var record, out int length) || length <= 0)
                break;

            // Unknown versions return true with no record, so they are skipped by their advertised
            // length.
            if (record is not null)
                records.Add(record);

            cursor += length;
        }

        return records;
    }

    /// <summary>
    /// Decodes a $Recycle.Bin ($I) metadata record.
    /// Both versions start with a 64-bit version, size (8) and FILETIME (8).
    /// Version 1 (Vista-Win7) then holds a fixed 520-byte UTF-16 path (260 chars).
    /// Version 2 (Win8+) then holds a 32-bit character count followed by that many UTF-16 chars.
    /// </summary>
    /// <param name="data">The raw $Recycle.Bin record image.</param>
    /// <returns>The decoded entry, or <c>null</c> when the buffer is too small,
    /// the version is unknown, or the embedded path is empty.</returns>
    public static RecycleBinEntry? ParseRecycleInfo(ReadOnlySpan<byte> data)
    {
        // The minimum is 24 header bytes plus at least one UTF-16 character.
        if (data.Length < 26)
            return null;

        long version = I64(data, 0);
        long size = I64(data, 8);
        var deleted = FileTimeToDateTimeOffset(I64(data, 16));

        ReadOnlySpan<byte> pathBytes;
        if (version == 2)
        {
            if (data.Length < 28)
                return null;

            // The version 2 character count is at offset 24, and the path starts at 28.
            int charCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(24, 4));
            // Capping at 32768 keeps charCount * 2 far from int overflow and rejects implausible
            // counts.
            if (charCount <= 0 || charCount > 32768)
                return null;

            // A truncated buffer yields a shorter path, e.g. a 45-byte buffer leaves 17 & ~1 = 16
            // bytes, which is 8 characters.
            int available = Math.Min(charCount * 2, (data.Length - 28) & ~1);
            pathBytes = data.Slice(28, available);
        }
        else if (version == 1)
        {
            // fixed MAX_PATH UTF-16
            int available = Math.Min(520, (data.Length - 24) & ~1);
            // The version 1 path starts right after the 24-byte header. A full record holds 520
            // bytes of it.
            pathBytes = data.Slice(24, available);
        }
        else
        {
            return null;
        }

        string path = Encoding.Unicode.GetString(pathBytes);
        // The stored path may carry a NUL terminator and padding, so everything from the first NUL
        // is dropped.
        int nul = path.IndexOf('\0');
        if (nul >= 0)
            path = path[..nul];

        // A path that is empty after trimming, including one with a leading NUL, yields no entry.
        if (path.Length == 0)
            return null;

        // version is 1 or 2 here, so the int cast cannot truncate.
        return new RecycleBinEntry((int)version, size, deleted, path);
    }

    /// <summary>Reads a little-endian unsigned 16-bit integer at
    /// <paramref name="offset"/>.</summary>
    /// <param name="data">The source bytes.</param>
    /// <param name="offset">Byte offset of the value.</param>
    /// <returns>The decoded 16-bit value.</returns>
    private static ushort U16(ReadOnlySpan<byte> data, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, 2));

    /// <summary>Reads a little-endian unsigned 32-bit integer at
    /// <paramref name="offset"/>.</summary>
    /// <param name="data">The source bytes.</param>
    /// <param name="offset">Byte offset of the value.</param>
    /// <returns>The decoded 32-bit value.</returns>
    private static uint U32(ReadOnlySpan<byte> data, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));

    /// <summary>Reads a little-endian signed 64-bit integer at
    /// <paramref name="offset"/>.</summary>
    /// <param name="data">The source bytes.</param>
    /// <param name="offset">Byte offset of the value.</param>
    /// <returns>The decoded 64-bit value.</returns>
    private static long I64(ReadOnlySpan<byte> data, int offset) =>
        BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
}
