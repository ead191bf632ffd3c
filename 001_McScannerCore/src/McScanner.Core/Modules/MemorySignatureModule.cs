/*
 * Scans the readable memory of every running Java process for the memory-type signatures in the
 * signature database and reports each signature found as evidence. Each process gets its own scan
 * on the thread pool. That scan reads regions in 1 MiB chunks into one pooled buffer and feeds
 * each chunk to the literal automaton and the AOB patterns. Hits are grouped per signature,
 * keeping a total count, the first few addresses and the encodings seen. One deadline covers all
 * processes together, while the byte budget applies to each process separately.
 */
using System.Buffers;
using System.Diagnostics;
using System.Text;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;
using Microsoft.Win32.SafeHandles;

namespace McScanner.Core.Modules;

/// <summary>
/// Java süreç belleğindeki imza taraması (M6).
///
/// Çalışan java/javaw süreçlerinin okunabilir bellek bölgeleri okunur ve Aho-Corasick/AOB ile
/// taranır.
///
/// Sınırlar:
///  - Süre veya bayt bütçesi aşıldığı anda tarama durur (büyük süreç uzun taranmaz);
///     RAM kullanımı sınırlıdır (okuma tamponu havuzdan gelir, 1 MB).
///  - Okunamayan bölge parçaları atlanır.
/// </summary>
public sealed class MemorySignatureModule : ScanModuleBase
{
    /// <summary>
    /// 1,048,576 bytes per chunk; this includes any bytes carried over from the previous chunk.
    /// </summary>
    private const int ChunkSize = 1 << 20;
    /// <summary>
    /// Caps how many matches of one AOB pattern are recorded per buffer; automaton literal hits
    /// have no such cap.
    /// </summary>
    private const int MaxAobHitsPerBuffer = 64;
    /// <summary>
    /// Only the first five addresses are kept, but the hit count keeps rising past that.
    /// </summary>
    private const int MaxStoredAddresses = 5;

    public MemorySignatureModule(ScanContext context) : base(context) { }

    public override string Id => "M6";
    public override string Name => "Bellek İmzası";
    public override string Category => Categories.CheatClient;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        IReadOnlyList<ProcessInfo> javas =
            await this.Context.GetJavaProcessesAsync(ct).ConfigureAwait(false);
        if (javas.Count == 0)
        {
            this.Diagnostic("Çalışan Java süreci yok", "Bellek taraması için java/javaw bulunamadı.", null);
            return;
        }

        MemoryPatternSet patterns = MemoryPatternSet.FromDatabase(this.Signatures);
        if (patterns.IsEmpty)
        {
            this.Diagnostic("Bellek imzası yok", "İmza veritabanında memory tipinde girdi bulunmuyor.", null);
            return;
        }

        // Started once before the loop, so a slow first process can leave later processes with
        // their scan marked truncated right away.
        Stopwatch deadline = Stopwatch.StartNew();
        bool OutOfTime() => deadline.Elapsed > this.Options.MemoryScanBudget;

        foreach (ProcessInfo java in javas)
        {
            ct.ThrowIfCancellationRequested();
            using SafeProcessHandle? handle = ProcessMemory.Open(java.Pid, true);
            // A null handle means the process could not be opened for reading, so it gets a
            // diagnostic and is skipped.
            if (handle is null)
            {
                this.Diagnostic("Süreç belleği açılamadı", $"{java.Name} ({java.Pid}) için okuma izni alınamadı.", java.Path);
                continue;
            }

            Stopwatch watch = Stopwatch.StartNew();
            // The synchronous scan runs off the caller's thread. The handle is disposed at the end
            // of this iteration, after the snippets below have used it.
            MemoryScanResult result = await Task.Run(
                () => ScanProcess(handle, patterns, this.Options.MemoryScanMaxBytesPerProcess, OutOfTime, ct),
                ct).ConfigureAwait(false);
            watch.Stop();

            foreach ((int pattern, MemoryHit hit) in result.Hits)
            {
                // The hit key is the owner index that Record received, which indexes
                // patterns.Signatures.
                SignatureEntry sig = patterns.Signatures[pattern];
                // Every stored hit has at least one address, because Record adds one while the
                // list holds fewer than five.
                long firstAddress = hit.Addresses[0];
                Evidence evidence = new Evidence
                {
                    Path = java.Path,
                    Pid = java.Pid,
                    Raw = $"Adresler: {string.Join(", ", hit.Addresses.Select(a => $"0x{a:X}"))}"
                        + Environment.NewLine + $"Bağlam: {Snippet(handle, firstAddress)}",
                }.With("isabet_sayisi", hit.Count.ToString())
                 .With("kodlama", string.Join("+", hit.Encodings.OrderBy(e => e)));
                AddSignature(
                    sig,
                    $"Bellekte {sig.Client} imzası ({java.Name})",
                    $"Java süreç belleğinde '{PathUtil.Truncate(sig.Match, 80)}' {hit.Count} kez bulundu.",
                    evidence,
                    java.StartTime is { } started ? new DateTimeOffset(started) : null);
            }

            // Converts bytes to MiB; for example, 268,435,456 bytes is 256 MB.
            double mb = result.BytesScanned / 1048576d;
            this.Log($"{java.Name} ({java.Pid}): {mb:F0} MB, {result.Regions} bölge, {watch.Elapsed.TotalSeconds:F1} sn, {result.Hits.Count} imza.", "info");
            if (result.Truncated)
            {
                this.Diagnostic("Bellek taraması kısmi", $"{java.Name} ({java.Pid}): süre/boyut bütçesi doldu, {mb:F0} MB tarandı.", java.Path);
            }
        }
    }

    /// <summary>Tek sürecin okunabilir bölgelerini tarar: Aho-Corasick + AOB desenleri,
    /// okunamayan parçada otomat durumu sıfırlanır.</summary>
    public static MemoryScanResult ScanProcess(
        SafeProcessHandle handle,
        MemoryPatternSet patterns,
        long maxBytes,
        Func<bool> outOfTime,
        CancellationToken ct) =>
        ScanRegions(ProcessMemory.EnumerateRegions(handle), (address, span) => ProcessMemory.Read(handle, address, span),
            patterns, maxBytes, outOfTime, ct);

    /// <summary>Bölgeleri <paramref name="reader"/> ile parça parça okuyup tarar.</summary>
    internal static MemoryScanResult ScanRegions(
        IEnumerable<MemoryRegion> regions,
        Func<long, Span<byte>, int> reader,
        MemoryPatternSet patterns,
        long maxBytes,
        Func<bool> outOfTime,
        CancellationToken ct)
    {
        MemoryScanResult result = new();
        // Rent may return a larger array, but toRead never lets more than ChunkSize bytes be used.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
        try
        {
            foreach (MemoryRegion region in regions)
            {
                if (!region.IsReadable)
                {
                    continue;
                }

                // Counts every readable region entered, including one cut short by the budget.
                result.Regions++;

                // Automaton state and carried bytes reset at each region start, so no match can
                // span two regions.
                int state = 0;
                int carried = 0;
                long position = region.BaseAddress;
                while (position < region.End)
                {
                    ct.ThrowIfCancellationRequested();
                    // Checked before each chunk, so one chunk can overshoot maxBytes by up to
                    // ChunkSize.
                    if (result.BytesScanned >= maxBytes || outOfTime())
                    {
                        result.Truncated = true;
                        return result;
                    }

                    // With 15 bytes carried, toRead is 1,048,561, unless the region ends sooner.
                    int toRead = (int)Math.Min(ChunkSize - carried, region.End - position);
                    // New bytes land after the carried prefix.
                    int read = reader(position, buffer.AsSpan(carried, toRead));
                    if (read <= 0)
                    {
                        // Bölgenin ortasındaki okunamaz parça: otomat durumu kopar.
                        state = 0;
                        carried = 0;
                        position += toRead;
                        continue;
                    }

                    // The base address is shifted back by carried, so buffer index 0 maps to the
                    // first carried byte.
                    ScanBuffer(buffer.AsSpan(0, carried + read), position - carried, patterns, ref state, result, carried);
                    // Carried bytes were counted in the previous chunk and are not counted again.
                    result.BytesScanned += read;
                    // After a short read, position still jumps by toRead, which leaves a gap;
                    // state resets and nothing is carried.
                    if (read < toRead)
                    {
                        state = 0;
                    }

                    // Parçanın son (en uzun desen - 1) baytı sonrakinin önüne taşınır: sınıra düşen AOB de bulunur.
                    int keep = read < toRead ? 0 : Math.Min(carried + read, patterns.MaxPatternLength - 1);
                    // For example, with 15 carried bytes, 1,048,561 bytes read and keep 15, bytes
                    // 1,048,561 to 1,048,575 move to the front.
                    buffer.AsSpan(carried + read - keep, keep).CopyTo(buffer);
                    carried = keep;

                    position += toRead;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return result;
    }

    // ---------------- eşleştirme ----------------

    /// <summary>Tek bellek tamponunu tarar (otomat + her AOB). İlk <paramref name="carried"/> bayt önceki
    /// parçada taranmıştır: otomat onları atlar, AOB yalnız onlardan taşan eşleşmeleri bildirir.</summary>
    public static void ScanBuffer(
        ReadOnlySpan<byte> data,
        long baseAddress,
        MemoryPatternSet patterns,
        ref int state,
        MemoryScanResult result,
        int carried = 0)
    {
        // The automaton skips the carried bytes because its state already reflects them. Each hit
        // is recorded at the end offset minus the literal's length.
        patterns.Automaton.Scan(
            data[carried..],
            ref state,
            baseAddress + carried,
            (pattern, end) => Record(result, patterns.LiteralOwner[pattern], end - patterns.LiteralLength[pattern], patterns.LiteralEncoding[pattern]));

        foreach ((int owner, AobPattern aob) in patterns.Aobs)
        {
            // Starts a search so that only matches ending past the carried prefix count. For
            // example, with carried 15 and length 4, from is 12: a match at 12 includes new byte
            // 15, while one at 11 was already found in the previous buffer.
            int from = Math.Max(0, carried - aob.Length + 1);
            int count = 0;
            int at;
            while (count < MaxAobHitsPerBuffer && (at = aob.IndexIn(data, from)) >= 0)
            {
                Record(result, owner, baseAddress + at, PatternEncoding.Aob);
                // Advancing by one lets overlapping matches be found.
                from = at + 1;
                count++;
            }
        }
    }

    private static void Record(MemoryScanResult result, int owner, long address, PatternEncoding encoding)
    {
        if (!result.Hits.TryGetValue(owner, out MemoryHit? hit))
        {
            // The entry is created on a signature's first hit.
            result.Hits[owner] = hit = new MemoryHit();
        }

        hit.Count++;
        if (hit.Addresses.Count < MaxStoredAddresses)
        {
            hit.Addresses.Add(address);
        }

        hit.Encodings.Add(encoding);
    }

    /// <summary>İlk isabet etrafındaki yazdırılabilir bayt penceresi (kanıt alanlarını okunur
    /// tutmak için kırpılır).</summary>
    private static string Snippet(SafeProcessHandle handle, long address)
    {
        const int windowBefore = 24;
        const int windowAfter = 104;

        Span<byte> window = stackalloc byte[windowBefore + windowAfter];
        // The 128-byte window starts 24 bytes before the hit, clamped at address 0; the read may
        // return fewer bytes.
        long from = Math.Max(0, address - windowBefore);
        // Memory is read again here after the scan, so the context may differ from the bytes that
        // matched.
        int read = ProcessMemory.Read(handle, from, window);
        if (read <= 0)
        {
            return "(okunamadı)";
        }

        StringBuilder builder = new(read);
        Span<byte> real = window[..read];
        for (int i = 0; i < real.Length; i++)
        {
            byte value = real[i];
            // Kodlamadan bağımsız güvenli izdüşüm: 0x00 baytları atlanır, yazdırılamayan
            // baytlar '.' olarak basılır.
            if (value != 0)
            {
                // Only ASCII 32–126 is printed as-is.
                builder.Append(value is < 32 or >= 127 ? '.' : (char)value);
            }
        }

        return builder.ToString();
    }
}
