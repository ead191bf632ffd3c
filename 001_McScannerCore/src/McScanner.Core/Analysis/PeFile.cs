/*
 * Reads a byte array as a Windows PE image and pulls out the architecture flag, the section table
 * and a map of named exports to their RVAs. Parse walks the headers in order: DOS header, PE
 * signature, optional header magic, the first data directory entry, then the section headers.
 * Export names are resolved last, because RvaToOffset needs the section list to turn RVAs into
 * file offsets. TryParse wraps Parse so that malformed input gives null instead of an exception.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace McScanner.Core.Analysis;

/// <summary>
/// Minimal PE (32/64-bit) reader for static analysis: section table, export table, RVA mapping.
/// </summary>
public sealed class PeFile
{
    public bool Is64 { get; private init; }
    public IReadOnlyList<PeSection> Sections { get; private init; } = Array.Empty<PeSection>();
    /// <summary>Export name -&gt; RVA. Case-sensitive ordinal.</summary>
    public IReadOnlyDictionary<string, uint> Exports { get; private init; } = new Dictionary<string, uint>();

    /// <summary>Returns null for anything that isn't a valid PE.</summary>
    public static PeFile? TryParse(byte[] data)
    {
        // Reads that run past the end of data throw range or argument exceptions. These become the
        // same null that Parse returns for a bad signature or magic.
        try { return Parse(data); }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    private static PeFile? Parse(byte[] data)
    {
        // The DOS header is 64 bytes, and its e_lfanew field at 0x3C gives the offset of the PE
        // signature.
        if (data.Length < 64 || data[0] != 'M' || data[1] != 'Z') return null;
        int lfanew = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(0x3C));
        if (lfanew <= 0 || lfanew + 24 > data.Length) return null;
        if (BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(lfanew)) != 0x00004550) return null;          // "PE\0\0"

        int opt = lfanew + 24;
        ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(opt));
        // 0x10B marks PE32 and 0x20B marks PE32+, and any other magic is rejected.
        bool is64 = magic == 0x20B;
        if (magic != 0x10B && magic != 0x20B) return null;

        // The data directory starts 96 bytes (PE32) or 112 bytes (PE32+) into the optional header,
        // and the count of its entries sits 4 bytes before that. Entry 0 is the export directory;
        // if it is absent, exportRva stays 0 and no exports are read.
        int rvaEntry = opt + (is64 ? 112 : 96);
        uint rvaCount = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(opt + (is64 ? 108 : 92)));
        uint exportRva = 0;
        uint exportSize = 0;
        if (rvaCount > 0 && rvaEntry + 8 <= data.Length)
        {
            exportRva = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(rvaEntry));
            exportSize = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(rvaEntry + 4));
        }

        var list = new List<PeSection>();
        // Section headers follow the optional header, whose size is stored at lfanew + 20, and
        // NumberOfSections is at lfanew + 6. The loop stops at the first 40-byte header that would
        // not fit in data.
        int secStart = opt + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(lfanew + 20));
        int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(lfanew + 6));
        for (int i = 0; i < count && secStart + (i + 1) * 40 <= data.Length; i++)
        {
            int p = secStart + i * 40;
            // Section names occupy 8 bytes padded with NUL, which are trimmed off.
            string name = Encoding.ASCII.GetString(data, p, 8).TrimEnd('\0');
            list.Add(new PeSection(
                name,
                BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p + 12)),
                BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p + 8)),
                BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p + 20)),
                BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p + 16))));
        }

        // This instance only carries the sections so RvaToOffset can work; the returned object is
        // built anew once the exports are known.
        var pf = new PeFile { Is64 = is64, Sections = list };
        var exports = new Dictionary<string, uint>(StringComparer.Ordinal);

        // Export directory: NumberOfNames at +24, AddressOfFunctions +28, AddressOfNames +32, AddressOfNameOrdinals +36
        int? expOff = pf.RvaToOffset(exportRva);
        if (exportRva != 0 && expOff is { } eo && eo + 40 <= data.Length)
        {
            uint nameCount = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(eo + 24));
            int? funcs = pf.RvaToOffset(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(eo + 28)));
            int? names = pf.RvaToOffset(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(eo + 32)));
            int? ords = pf.RvaToOffset(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(eo + 36)));
            if (funcs is { } fo && names is { } no && ords is { } oo)
            {
                // At most 20000 names are read, whatever NumberOfNames claims.
                for (uint i = 0; i < Math.Min(nameCount, 20000); i++)
                {
                    if (no + (i + 1) * 4 > data.Length || oo + (i + 1) * 2 > data.Length) break;
                    uint nameRva = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(no + (int)i * 4));
                    ushort ord = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(oo + (int)i * 2));
                    // The ordinal indexes the function address array; an entry outside data is
                    // skipped rather than ending the loop.
                    if (fo + (ord + 1) * 4 > data.Length) continue;
                    uint funcRva = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(fo + ord * 4));
                    // Skip forwarders (RVA inside the export directory itself).
                    if (exportSize > 0 && funcRva >= exportRva && funcRva < exportRva + exportSize) continue;

                    int? nameOff = pf.RvaToOffset(nameRva);
                    if (nameOff is { } nameStart && nameStart < data.Length)
                    {
                        // The NUL terminator is searched for within 256 bytes at most. If none is
                        // found, IndexOf gives -1 and the name is dropped; an empty name is
                        // dropped too, and a repeated name overwrites the earlier one.
                        int end = Array.IndexOf(data, (byte)0, nameStart, Math.Min(256, data.Length - nameStart));
                        if (end > nameStart)
                            exports[Encoding.ASCII.GetString(data, nameStart, end - nameStart)] = funcRva;
                    }
                }
            }
        }
        return new PeFile { Is64 = is64, Sections = list, Exports = exports };
    }

    /// <summary>
    /// Uses the first section whose range covers the RVA, taking the larger of virtual and raw size
    /// as its length. For example, with VirtualAddress 0x1000, RawPointer 0x400, RawSize 0x200 and
    /// VirtualSize 0x500, RVA 0x1100 maps to offset 0x500, but RVA 0x1300 gives null. The offset is
    /// not checked against the data length, so callers check it before reading.
    /// </summary>
    public int? RvaToOffset(uint rva)
    {
        foreach (var s in Sections)
        {
            uint span = Math.Max(s.VirtualSize, s.RawSize);
            if (rva >= s.VirtualAddress && rva < s.VirtualAddress + span)
            {
                uint delta = rva - s.VirtualAddress;
                if (delta >= s.RawSize) return null;     // BSS-style, no file data
                return (int)(s.RawPointer + delta);
            }
        }
        return null;
    }
}
