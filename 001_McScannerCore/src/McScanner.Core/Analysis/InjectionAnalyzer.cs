using System.Buffers.Binary;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>
/// DLL enjeksiyonu teşhisinin ölçülebilir çekirdeği. Tüm kararlar saf fonksiyonlar olarak
/// yaşar — süreç/bellek erişimi aktarıcılar (callback) üzerinden yapılır, böylece her kriter
/// gerçek bir sürece dokunmadan sentetik girdilerle birim testlerinden geçirilebilir.
/// </summary>
public static class InjectionAnalyzer {
    // Oyunun ve Java kütüphanelerinin paketlediği yerel kütüphanelerin ad ön-ekleri.
    // IndexOf tabanlı DEĞİL, ön-ek kuralı — "psapi.dll" gibi sistem DLL'leri eşleşmez.
    private static readonly string[] KnownNativePrefixes = {
        "lwjgl", "glfw", "jinput", "openal", "jemalloc", "jna", "jnidispatch",
        "sapiwrapper", "netty", "discord", "fmod", "sqlite", "zstd", "oshi",
        "text2speech", "jansi", "lz4", "opus4j", "rnnoise4j", "lame4j", "speex4j",
    };

    /// <summary>Uzak iş parçacığıyla DLL yüklemede başlangıç adresi olarak kullanılan bilinen
    /// giriş noktaları (LoadLibrary ailesi, LdrLoadDll, DbgUiRemoteBreakin).</summary>
    public static readonly (string Module, string Symbol)[] InjectionEntryPoints = {
        ("kernel32.dll", "LoadLibraryA"),
        ("kernel32.dll", "LoadLibraryW"),
        ("kernel32.dll", "LoadLibraryExA"),
        ("kernel32.dll", "LoadLibraryExW"),
        ("kernelbase.dll", "LoadLibraryA"),
        ("kernelbase.dll", "LoadLibraryW"),
        ("kernelbase.dll", "LoadLibraryExA"),
        ("kernelbase.dll", "LoadLibraryExW"),
        ("ntdll.dll", "LdrLoadDll"),
        ("ntdll.dll", "DbgUiRemoteBreakin"),
    };

    /// <summary>
    /// Reduces the file name to a bare lowercase stem before prefix matching; for example
    /// "C:\x\liblwjgl64.dll" becomes "lwjgl64", which matches "lwjgl".
    /// </summary>
    public static bool IsKnownNativeLibrary(string path) {
        if (string.IsNullOrWhiteSpace(path)) return false;

        var name = FileNameOf(path);
        var dot = name.LastIndexOf('.');
        // The check for dot > 0 keeps a name that starts with a dot whole, so ".dll" is not cut to
        // an empty stem.
        if (dot > 0) name = name[..dot];
        name = name.ToLowerInvariant();
        // A bare "lib" is left as is, so the stem never becomes empty and matches no prefix.
        if (name.StartsWith("lib", StringComparison.Ordinal) && name.Length > 3) name = name[3..];

        foreach (var prefix in KnownNativePrefixes)
            if (name.StartsWith(prefix, StringComparison.Ordinal)) return true;

        // Yerel kütüphaneler çoğunlukla "natives" adlı bir klasörün altına açılır
        var parts = path.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
        // The last part is the file name, so a DLL merely named "natives" does not count. A folder
        // such as "lwjgl-natives-windows" matches because the test is a substring test.
        for (var i = 0; i < parts.Length - 1; i++)
            if (parts[i].Contains("natives", StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }

    /// <summary>
    /// Modülü gözlenen gerçeklerine göre sınıflandırır. Sıra: diskte yok > bozuk imza >
    /// geçerli imza (güvenilir konum / güvenilir yayıncı / yabancı) > güvenilir konum >
    /// bilinen yerel kütüphane > Temp > Program Files > yabancı konum.
    /// </summary>
    public static ModuleAssessment ClassifyModule(ModuleFacts facts) {
        var name = FileNameOf(facts.Path);
        var trustedOrigin = facts.InJavaHome || facts.InGameRoot || facts.InWindows;

        // Yüklü ama dosyası yok: yüklendikten sonra taşınmış, yeniden adlandırılmış ya da silinmiş.
        if (facts.MissingOnDisk)
            return new ModuleAssessment(ModuleVerdict.MissingOnDisk, Severity.High,
                $"Yüklü modül diskte yok: {name}",
                "Modül süreçte hâlâ yüklü ancak dosyası diskte bulunamıyor (yüklendikten sonra taşınmış, " +
                "yeniden adlandırılmış ya da silinmiş). Kendini gizleyen enjekte DLL'lerin tipik izi.");

        // Bozuk imza: dosya imzalandıktan sonra değiştirilmiş.
        if (facts.Signature == SignatureState.Invalid)
            return new ModuleAssessment(ModuleVerdict.InvalidSignature, Severity.High,
                $"İmzası bozuk modül: {name}",
                "Modülün Authenticode imzası dosya içeriğiyle uyuşmuyor; dosya imzalandıktan sonra değiştirilmiş.");

        // Program Files counts as a clean origin only with a valid signature. Unsigned files there
        // still fall to UnsignedProgramFiles below.
        if (facts.Signature == SignatureState.Valid) {
            if (trustedOrigin || facts.InProgramFiles) return ModuleAssessment.CleanResult;
            // Geçerli imza + güvenilir yayıncı: overlay, ekran kaydı, sürücü bileşeni vb.
            if (facts.SignerTrusted)
                return new ModuleAssessment(ModuleVerdict.TrustedOverlay, Severity.None,
                    $"Harici imzalı modül (güvenilir yayıncı): {name}",
                    "JRE / oyun dizini / Windows dışından yüklenmiş, geçerli imzalı ve yayıncısı güvenilir listede (overlay, ekran kaydı, sürücü bileşeni vb.). Bilgi amaçlıdır.");
            return new ModuleAssessment(ModuleVerdict.ForeignSigned, Severity.Medium,
                $"Yabancı imzalı modül: {name}",
                "Geçerli imzalı ancak JRE / oyun dizini / Windows / Program Files dışından yüklenmiş ve yayıncısı güvenilir listede değil (yan yükleme / module stomping şüphesi).");
        }

        // Unsigned files in the JRE, game or Windows folders are clean. This is tested before
        // KnownNative, so that verdict applies only to foreign locations.
        if (trustedOrigin) return ModuleAssessment.CleanResult;

        // Any signature state not listed here is described as unsigned.
        var signatureText = facts.Signature switch {
            SignatureState.Untrusted => "güvenilmeyen sertifikayla imzalı",
            SignatureState.Unknown => "imzası doğrulanamayan",
            _ => "imzasız",
        };

        // This must come before the Temp check. Java libraries extract their natives to Temp, and
        // they would otherwise be reported as UnsignedTemp.
        if (facts.KnownNative)
            return new ModuleAssessment(ModuleVerdict.KnownNativeLibrary, Severity.None,
                $"Bilinen yerel kütüphane ({signatureText}): {name}",
                "Dosya adı / konumu oyunun kendi yerel kütüphanelerine (LWJGL, JNA, netty, OpenAL...) uyuyor. " +
                "İmzasız olması beklenen bir durumdur; yine de yol ve hash kanıt olarak kaydedildi.");

        if (facts.InTemp)
            return new ModuleAssessment(ModuleVerdict.UnsignedTemp, Severity.Medium,
                "Temp dizininden yüklenmiş " + signatureText + " modül: " + name,
                "Java kütüphaneleri yerel DLL'lerini Temp'e açabilir, ancak bu dosya bilinen bir kütüphane adına uymuyor. " +
                "Enjekte edilmiş bir DLL olabilir; yol ve hash'i inceleyin.");

        if (facts.InProgramFiles)
            return new ModuleAssessment(ModuleVerdict.UnsignedProgramFiles, Severity.Medium,
                "Program Files altından yüklenmiş " + signatureText + " modül: " + name,
                "Oyun sürecine kurulu bir üçüncü parti yazılımın imzasız DLL'i yüklenmiş (overlay, hook, enjektör).");

        return new ModuleAssessment(ModuleVerdict.UnsignedForeign, Severity.High,
            "Oyun sürecinde " + signatureText + " yabancı modül: " + name,
            "DLL; JRE, oyun dizini ve Windows dışındaki bir konumdan yüklenmiş ve geçerli bir imzası yok. DLL enjeksiyonunun en yaygın göstergesidir.");
    }

    /// <summary>Bellekteki baytlarda PE başlığı arar: DOS "MZ", e_lfanew, PE imzası, makine
    /// (x86/x64/ARM64), bölüm sayısı ve seçenek başlığı magic'i (PE32/PE32+) geçerliyse
    /// SizeOfImage ile birlikte döner; aksi halde varsayılan değer.</summary>
    public static PeHeaderInfo DetectPe(ReadOnlySpan<byte> data) {
        // 64 bytes is the DOS header size, which guarantees that the e_lfanew field at 0x3C can be
        // read.
        if (data.Length < 64 || data[0] != (byte)'M' || data[1] != (byte)'Z') return default;

        var e_lfanew = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(0x3C, 4));
        // The upper bound of 0x1000 rejects garbage offsets and keeps the sums below from
        // overflowing. Adding 4 + 20 covers the PE signature and the COFF header, so reads up to
        // e_lfanew + 24 stay in range.
        if (e_lfanew < 0x40 || e_lfanew > 0x1000 || e_lfanew + 4 + 20 > data.Length) return default;
        if (data[e_lfanew] != (byte)'P' || data[e_lfanew + 1] != (byte)'E'
            || data[e_lfanew + 2] != 0 || data[e_lfanew + 3] != 0) return default;

        var machine = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(e_lfanew + 4, 2));
        var sections = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(e_lfanew + 6, 2));
        var characteristics = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(e_lfanew + 22, 2));
        var machineOk = machine is 0x014C or 0x8664 or 0xAA64;
        // A section count of zero or above 96 is treated as garbage rather than a real header.
        if (!machineOk || sections == 0 || sections > 96) return default;

        // Seçenek başlığı COFF başlığının hemen ardından (e_lfanew + 24) başlar;
        // SizeOfImage seçenek başlığının 0x38 ofsetindedir.
        var optionalHeaderOffset = e_lfanew + 24;
        var sizeOfImage = 0u;
        // 0x3C is the end of SizeOfImage (0x38 plus 4 bytes). If the optional header is cut off or
        // its magic is unknown, the result is still a detected PE, with SizeOfImage of 0.
        if (optionalHeaderOffset + 0x3C <= data.Length) {
            var magic = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(optionalHeaderOffset, 2));
            var magicOk = magic is 0x10B or 0x20B;
            if (magicOk) sizeOfImage = BinaryPrimitives.ReadUInt32LittleEndian(
                data.Slice(optionalHeaderOffset + 0x38, 4));
        }
        return new PeHeaderInfo(true, machine, sections,
            (characteristics & 0x2000) != 0 /* IMAGE_FILE_DLL */, sizeOfImage);
    }

    /// <summary>Ayırmanın, başlığı silinmiş bir PE görüntüsünün bellekteki düzenine benzeyip
    /// benzemediğini denetler: ayırma tabanında yürütülemez 4 KB'lık başlık sayfası, hemen
    /// ardından yazılamaz yürütülebilir bir bölge, sonrasında en az bir yürütülemez bölge ve
    /// tamamen sıfırlanmış ilk sayfa.</summary>
    public static bool LooksLikeErasedPeLayout(
        IReadOnlyList<MemoryRegion> allocation, ReadOnlySpan<byte> firstPage) {
        // The layout needs at least a header page, a code region and one more region.
        if (allocation.Count < 3) return false;

        var head = allocation[0];
        // This assumes the allocation is in address order, with index 0 at the allocation base.
        if (head.BaseAddress != head.AllocationBase) return false;
        if (head.Size != 4096 || MemoryFlags.IsExecutable(head.Protect)) return false;

        var image = allocation[1];
        if (image.BaseAddress != head.BaseAddress + 4096 ||
            !MemoryFlags.IsExecutable(image.Protect) ||
            MemoryFlags.IsWritable(image.Protect)) return false;

        // Kod bölgesinden sonra veri bölümlerine karşılık gelen yürütülemez bir bölge beklenir.
        var hasNonExecutableSection = false;
        for (var i = 2; i < allocation.Count; i++)
            if (!MemoryFlags.IsExecutable(allocation[i].Protect)) { hasNonExecutableSection = true; break; }
        if (!hasNonExecutableSection) return false;

        // The span must hold a full page. IndexOfAnyExcept returns -1 only when every byte is
        // zero.
        return firstPage.Length >= 4096 && firstPage.Slice(0, 4096).IndexOfAnyExcept((byte)0) < 0;
    }

    /// <summary>
    /// Groups MEM_IMAGE regions into one image per allocation base, in first-seen order. End grows
    /// to the furthest region end. Reserved regions extend End but never set the executable flags.
    /// </summary>
    public static List<MappedImage> BuildImages(
        IEnumerable<MemoryRegion> regions, Func<long, string?> resolveName) {
        var byBase = new Dictionary<long, MappedImage>();
        var images = new List<MappedImage>();
        foreach (var region in regions) {
            if (region.Type != MemoryFlags.MemImage || region.State == MemoryFlags.MemFree) continue;
            if (!byBase.TryGetValue(region.AllocationBase, out var image)) {
                image = new MappedImage { Base = region.AllocationBase, End = region.BaseAddress + region.Size };
                byBase[region.AllocationBase] = image;
                images.Add(image);
            }
            if (region.BaseAddress + region.Size > image.End)
                image.End = region.BaseAddress + region.Size;
            if (region.State == MemoryFlags.MemCommit) {
                if (MemoryFlags.IsExecutable(region.Protect)) image.HasExecutable = true;
                if (MemoryFlags.IsWritableExecutable(region.Protect)) {
                    image.WritableExecutableBytes += region.Size;
                    image.WritableExecutableRegions.Add(region);
                }
            }
        }

        foreach (var image in images) {
            // Only the listed exception types are absorbed, leaving Path null. Any other exception
            // from the resolver propagates.
            try { image.Path = resolveName(image.Base); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                || ex is InvalidOperationException || ex is ArgumentException) {
                image.Path = null;
            }
        }

        return images;
    }

    /// <summary>Taahhüt edilmiş, özel (MEM_PRIVATE) ve yürütülebilir bölge mi.</summary>
    public static bool IsPrivateExecutable(MemoryRegion region) =>
        region.State == MemoryFlags.MemCommit &&
        region.Type == MemoryFlags.MemPrivate &&
        MemoryFlags.IsExecutable(region.Protect);

    /// <summary>
    /// Count and bytes include the writable-executable subset. Allocations counts distinct
    /// allocation bases, so it can be lower than the region count.
    /// </summary>
    public static PrivateExecStats ComputePrivateExecStats(IEnumerable<MemoryRegion> regions) {
        var count = 0;
        var writableCount = 0;
        long bytes = 0;
        long writableBytes = 0;
        var allocations = new HashSet<long>();
        foreach (var region in regions) {
            if (!IsPrivateExecutable(region)) continue;
            count++;
            bytes += region.Size;
            allocations.Add(region.AllocationBase);
            if (MemoryFlags.IsWritableExecutable(region.Protect)) {
                writableCount++;
                writableBytes += region.Size;
            }
        }
        return new PrivateExecStats(count, bytes, writableCount, writableBytes, allocations.Count);
    }

    /// <summary>En az bir yürütülebilir özel bölge içeren ayırmaları, ayırma tabanına göre
    /// gruplanmış taahhüt edilmiş özel bölgeleriyle döner.</summary>
    public static Dictionary<long, List<MemoryRegion>> GroupExecutablePrivateAllocations(
        IReadOnlyList<MemoryRegion> regions) {
        // Two passes are needed. The second pass also collects the non-executable committed
        // private regions of each candidate allocation, which the layout checks rely on.
        var candidates = new HashSet<long>();
        foreach (var region in regions)
            if (IsPrivateExecutable(region)) candidates.Add(region.AllocationBase);

        var byAllocation = new Dictionary<long, List<MemoryRegion>>();
        if (candidates.Count == 0) return byAllocation;
        foreach (var region in regions) {
            if (region.State != MemoryFlags.MemCommit || region.Type != MemoryFlags.MemPrivate) continue;
            if (!candidates.Contains(region.AllocationBase)) continue;
            if (!byAllocation.TryGetValue(region.AllocationBase, out var list))
                byAllocation[region.AllocationBase] = list = new List<MemoryRegion>();
            list.Add(region);
        }
        return byAllocation;
    }

    /// <summary>Adrese düşen bölge (sıralanmış, örtüşmeyen bölgeler üzerinde ikili arama).</summary>
    public static MemoryRegion? FindRegion(IReadOnlyList<MemoryRegion> sortedRegions, long address) {
        // Requires regions sorted by BaseAddress and not overlapping. The end address is
        // exclusive, and an empty list returns null.
        var lo = 0;
        var hi = sortedRegions.Count - 1;
        while (lo <= hi) {
            var mid = lo + ((hi - lo) >> 1);
            var region = sortedRegions[mid];
            if (address < region.BaseAddress) hi = mid - 1;
            else if (address >= region.BaseAddress + region.Size) lo = mid + 1;
            else return region;
        }
        return null;
    }

    /// <summary>Ayırmada <paramref name="index"/>'ten başlayan bitişik okunabilir bayt sayısı,
    /// en çok <paramref name="max"/> (adres sırası varsayar).</summary>
    public static int ContiguousReadableBytes(IReadOnlyList<MemoryRegion> allocation, int index, int max) {
        // The index must be valid. Counting stops at the first gap or unreadable region. A long
        // total avoids overflow, and the last region may overshoot max, so the result is clamped.
        // For example, 0x2000 plus 0x1000 contiguous bytes with max 0x2800 returns 0x2800.
        long total = 0;
        var expected = allocation[index].BaseAddress;
        for (var i = index; i < allocation.Count && total < max; i++) {
            var region = allocation[i];
            if (region.BaseAddress != expected || !MemoryFlags.IsReadable(region.Protect)) break;
            total += region.Size;
            expected = region.BaseAddress + region.Size;
        }
        return (int)Math.Min(total, max);
    }

    /// <summary>
    /// İş parçacığının başlangıç adresinin nereye düştüğünü belirler:
    ///  KnownInjectionEntry            — bilinen bir DLL yükleme giriş noktası (LoadLibrary/LdrLoadDll...)
    ///  InsideImage                    — eşlenmiş bir modülün içinde
    ///  OutsideImagePrivateExecutable  — modül dışında, özel yürütülebilir bellekte
    ///  OutsideImage                   — modül dışında; bölge başka türde ya da artık yok
    ///  Unknown                        — başlangıç adresi 0
    /// </summary>
    public static ThreadStartVerdict ClassifyThreadStart(
        long startAddress,
        IReadOnlyList<ImageRange> images,
        MemoryRegion? containingRegion,
        IReadOnlyDictionary<long, string>? injectionEntryPoints,
        out string? detail) {
        detail = null;
        if (startAddress == 0) return ThreadStartVerdict.Unknown;

        // Entry points are checked before image containment. LoadLibrary and similar functions lie
        // inside system images and would otherwise read as InsideImage.
        if (injectionEntryPoints != null && injectionEntryPoints.TryGetValue(startAddress, out var entryName)) {
            detail = entryName;
            return ThreadStartVerdict.KnownInjectionEntry;
        }

        foreach (var image in images) {
            if (image.Contains(startAddress)) {
                detail = image.Path;
                return ThreadStartVerdict.InsideImage;
            }
        }

        // A null region means the memory holding the start address has been freed.
        if (containingRegion is { } region) {
            detail = $"{MemoryFlags.DescribeType(region.Type)} {MemoryFlags.DescribeProtection(region.Protect)} " +
                     $"taban=0x{region.BaseAddress:X} boyut=0x{region.Size:X} ayırma=0x{region.AllocationBase:X}";
            return IsPrivateExecutable(region)
                ? ThreadStartVerdict.OutsideImagePrivateExecutable
                : ThreadStartVerdict.OutsideImage;
        }
        // A freed region is reported as OutsideImage with this detail.
        detail = "bölge artık yok (serbest bırakılmış)";
        return ThreadStartVerdict.OutsideImage;
    }

    /// <summary>Giriş noktalarının bu süreçteki adreslerini hedef süreçteki modüllerle eşler:
    /// adres, aynı adlı modülün aralığına düşmüyorsa kaydedilmez.</summary>
    public static Dictionary<long, string> ResolveEntryPoints(
        IReadOnlyList<ImageRange> targetImages, Func<string, string, long> localAddressOf) {
        // The local address is used unchanged as a target address. It is kept only if it falls
        // inside a target module with the same file name. An unresolved symbol comes back as 0,
        // and a later symbol with the same address overwrites the earlier name.
        var found = new Dictionary<long, string>();
        foreach (var (module, symbol) in InjectionEntryPoints) {
            var local = localAddressOf(module, symbol);
            if (local == 0) continue;
            foreach (var image in targetImages) {
                if (!image.Contains(local)) continue;
                // Only the first image containing the address is considered. A name mismatch drops
                // the entry without checking other images.
                if (image.Path == null || !FileNameOf(image.Path).Equals(module, StringComparison.OrdinalIgnoreCase))
                    break;
                found[local] = $"{module}!{symbol}";
                break;
            }
        }
        return found;
    }

    /// <summary>
    /// A null or empty path gives "". A path ending in a separator also gives "".
    /// </summary>
    public static string FileNameOf(string path) {
        if (string.IsNullOrEmpty(path)) return "";
        var cut = path.LastIndexOfAny(new[] { '\\', '/' });
        return cut < 0 ? path : path[(cut + 1)..];
    }
}
