using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace McScanner.Core.Modules;

/// <summary>Bir dizinin adı ve üst dizininin dosya başvurusu; USN kayıtlarından tam yol kurmak için.</summary>
public readonly record struct UsnDirectory(string Name, long ParentReference);

/// <summary>Bir NTFS biriminin USN günlüğünden okunanlar.</summary>
/// <param name="Root">Birimin kökü ("C:\").</param>
/// <param name="Records">Pencere içindeki kayıtlar ve her zamandan çöp kutusu ($I/$R) kayıtları.</param>
/// <param name="Directories">Dizin kayıt numarası → ad ve üst dizin (FSCTL_ENUM_USN_DATA).</param>
/// <param name="Created">Günlüğün oluşturulma zamanı (UsnJournalID bir FILETIME'dır).</param>
/// <param name="OldestRecord">Günlükteki en eski kaydın zamanı.</param>
/// <param name="InstallDate">Windows'un kurulum zamanı.</param>
public sealed record VolumeJournal(
    string Root,
    IReadOnlyList<UsnRecord> Records,
    IReadOnlyDictionary<long, UsnDirectory> Directories,
    DateTimeOffset? Created,
    DateTimeOffset? OldestRecord,
    DateTimeOffset? InstallDate);

/// <summary>Geri dönüşüm kutusunda duran bir öğenin $I meta dosyası ve içeriği.</summary>
public sealed record RecycledFile(string InfoPath, RecycleBinEntry Entry);

/// <summary>
/// M9 — Silinen ve değişen dosyalar. Sabit NTFS birimlerinin USN günlüğünden son penceredeki dosya
/// hareketlerini, geri dönüşüm kutusundaki öğeleri, günlükteki kutu boşaltmalarını ve $MFT'de kalan
/// boşaltılmış $I kayıtlarını toplar.
/// </summary>
public sealed class DeletedFilesModule : ScanModuleBase
{
    // USN_REASON_* bitleri.
    private const uint ReasonDataChange = 0x00000001 | 0x00000002 | 0x00000004;   // OVERWRITE | EXTEND | TRUNCATION
    private const uint ReasonFileCreate = 0x00000100;
    private const uint ReasonFileDelete = 0x00000200;
    private const uint ReasonRenameOldName = 0x00001000;
    private const uint ReasonRenameNewName = 0x00002000;
    private const uint ReasonClose = 0x80000000;

    private const long RootDirectoryRecord = 5;

    private const uint FsctlGetNtfsVolumeData = 0x00090064;
    private const uint FsctlEnumUsnData = 0x000900B3;
    private const uint FsctlReadUsnJournal = 0x000900BB;
    private const uint FsctlQueryUsnJournal = 0x000900F4;
    private const int ErrorHandleEof = 38;

    /// <summary>Aralarında bundan kısa süre olan çöp kutusu silmeleri tek boşaltma sayılır.</summary>
    private static readonly TimeSpan PurgeGap = TimeSpan.FromSeconds(10);

    private static readonly SignatureType[] NameTypes = { SignatureType.Process, SignatureType.FileName, SignatureType.ClientFileName };

    public DeletedFilesModule(ScanContext context) : base(context) { }

    public override string Id => "M9";
    public override string Name => "Silinen & Değişen Dosyalar";
    public override string Category => Categories.Residue;
    public override int SeverityWeight => 70;
    public override bool RequiresAdmin => true;

    protected override Task ExecuteAsync(CancellationToken ct) => Task.Run(() =>
    {
        var drives = new List<DriveInfo>();
        var ntfs = new List<DriveInfo>();
        Try("Birimler", () =>
        {
            drives.AddRange(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady));
            ntfs.AddRange(drives.Where(d => d.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase)));
        });

        var journals = new List<VolumeJournal>();
        var purged = new List<PurgedRecycleItem>();
        var installDate = ntfs.Count > 0 ? ReadInstallDate() : null;
        foreach (var drive in ntfs)
        {
            ct.ThrowIfCancellationRequested();
            var root = drive.RootDirectory.FullName;
            Try(root + " USN günlüğü", () => journals.Add(ReadJournal(root, installDate, ct)), root);
            Try(root + " $MFT", () => purged.AddRange(ReadPurgedFromMft(root, ct)), root);
        }

        if (ntfs.Count == 0)
        {
            Diagnostic("USN günlüğü okunamadı",
                "Sabit NTFS birimi bulunamadı; dosya hareketleri, kutu boşaltmaları ve $MFT incelemesi yapılamadı.");
        }

        var recycled = new List<RecycledFile>();
        foreach (var drive in drives)
        {
            var bin = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
            if (Directory.Exists(bin))
            {
                Try(bin, () => recycled.AddRange(ReadRecycleBin(bin, ct)), bin);
            }
        }

        Evaluate(journals, recycled, purged, ct);
    }, ct);

    /// <summary>
    /// Toplananları değerlendirir: günlüğün yaşı, penceredeki dosya hareketleri (dosya etkinliği
    /// listesine), imzayla eşleşen dosya adları, kutu boşaltmaları (<c>cop_bosaltildi</c>), kutudaki ve
    /// kutudan boşaltılmış öğeler; sonunda toplamlar ve bir özet.
    /// </summary>
    public void Evaluate(IReadOnlyList<VolumeJournal> journals, IReadOnlyList<RecycledFile> recycled,
        IReadOnlyList<PurgedRecycleItem> purged, CancellationToken ct)
    {
        var now = DateTimeOffset.Now;
        var windowStart = now - Options.RecentWindow;
        var binDeletions = new List<(DateTimeOffset Time, string Name)>();
        var notes = new List<string>();
        int total = 0, listed = 0, suspicious = 0;

        void Activity(DateTimeOffset time, string path, string name, string action, string source, string? detail,
            long? size, string? oldName, Func<Evidence> evidence)
        {
            var matches = Signatures.MatchAny(name, NameTypes).Concat(Signatures.MatchAny(oldName, NameTypes))
                .DistinctBy(s => s.Id).ToList();
            foreach (var entry in matches)
            {
                AddSignature(entry, $"Dosya hareketinde {entry.Client}: {PathUtil.Truncate(oldName ?? name, 60)}",
                    $"{source}: '{entry.Match}' imzasıyla eşleşen dosya {time:dd.MM.yyyy HH:mm} — {Reporting.ReportData.ActionText(action)}.",
                    evidence(), time);
            }

            if (time < windowStart)
            {
                return;   // listeye yalnız penceredeki hareketler girer
            }

            total++;
            var zone = PathUtil.Classify(path);
            var risky = StringCarver.DefaultExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)
                        && zone is not (PathZone.Windows or PathZone.ProgramFiles);
            var isSuspicious = risky || matches.Count > 0;
            if (!isSuspicious && !Options.FileActivityIncludeNoise &&
                zone is PathZone.Windows or PathZone.ProgramFiles or PathZone.ProgramData or PathZone.AppData or PathZone.Temp)
            {
                return;   // sistem ve uygulama klasörlerindeki olağan değişiklik
            }

            listed++;
            if (isSuspicious) suspicious++;
            Context.AddFileActivity(new FileActivityRecord
            {
                Time = time,
                Path = path,
                Name = name,
                Action = action,
                Source = source,
                Extension = FileActivityClassifier.ExtensionOf(name),
                Detail = detail,
                Size = size,
                Suspicious = isSuspicious,
                SignatureId = matches.FirstOrDefault()?.Id,
            });
        }

        foreach (var journal in journals)
        {
            ct.ThrowIfCancellationRequested();
            var root = journal.Root;
            switch (AssessJournal(journal.Created, journal.OldestRecord, journal.InstallDate, now, Options.RecentWindow))
            {
                case JournalAssessment.RecentlyRecreated:
                    Add(Severity.Medium, $"USN günlüğü yakın zamanda yeniden oluşturulmuş ({root})",
                        $"{root} biriminin değişiklik günlüğü {journal.Created:dd.MM.yyyy HH:mm} tarihinde oluşturulmuş; Windows çok daha önce kurulmuş. " +
                        "Günlüğü silmek (fsutil usn deletejournal) dosya izlerini yok etmenin bilinen yoludur.",
                        new Evidence { Path = root }.With("gunluk_olusturma", journal.Created?.ToString("yyyy-MM-dd HH:mm:ss"))
                            .With("kurulum", journal.InstallDate?.ToString("yyyy-MM-dd HH:mm:ss")),
                        null, journal.Created);
                    break;
                case JournalAssessment.FreshInstall:
                    Add(Severity.Info, $"Windows yeni kurulmuş ({root})",
                        $"Windows {journal.InstallDate:dd.MM.yyyy HH:mm} tarihinde kurulmuş ve günlük o zamandan beri tutuluyor; eski dosya izleri yok.",
                        new Evidence { Path = root }.With("kurulum", journal.InstallDate?.ToString("yyyy-MM-dd HH:mm:ss")),
                        null, journal.InstallDate);
                    break;
                case JournalAssessment.ShortCoverage:
                    notes.Add($"{root} USN günlüğü yalnızca {journal.OldestRecord:dd.MM.yyyy HH:mm} sonrasını kapsıyor; pencerenin öncesi yok.");
                    break;
            }

            var directories = new Dictionary<long, UsnDirectory>(journal.Directories);
            foreach (var record in journal.Records.Where(r => r.IsDirectory))
            {
                directories.TryAdd(NtfsParsers.RecordNumberOf(record.FileReference), new UsnDirectory(record.FileName, record.ParentFileReference));
            }

            // Dosya başına işlem türü başına son kapanış kaydı; yeniden adlandırmada eski ad.
            var oldNames = new Dictionary<long, string>();
            var changes = new Dictionary<(long File, string Action), (UsnRecord Record, string? OldName)>();
            foreach (var record in journal.Records)
            {
                if ((record.Reason & ReasonFileDelete) != 0 && RecycleBinForensics.IsBinItemName(record.FileName))
                {
                    binDeletions.Add((record.Time, record.FileName));
                }

                if ((record.Reason & ReasonRenameOldName) != 0)
                {
                    oldNames[record.FileReference] = record.FileName;
                    continue;
                }

                if (record.IsDirectory || record.Time < windowStart || (record.Reason & ReasonClose) == 0 ||
                    ActionOf(record.Reason) is not { } action)
                {
                    continue;
                }

                changes[(record.FileReference, action)] =
                    (record, action == "Renamed" ? oldNames.GetValueOrDefault(record.FileReference) : null);
            }

            foreach (var ((_, action), (record, oldName)) in changes.OrderBy(c => c.Value.Record.Usn))
            {
                var path = ResolvePath(root, record.ParentFileReference, record.FileName, directories) ?? record.FileName;
                Activity(record.Time, path, record.FileName, action, "USN", oldName is null ? null : "eski ad: " + oldName, null, oldName,
                    () => new Evidence { Path = path, Raw = oldName is null ? null : "eski ad: " + oldName }.With("islem", action).With("birim", root));
            }

            notes.Add($"{root} USN günlüğü: {journal.Records.Count} kayıt incelendi" +
                      (journal.OldestRecord is { } oldest ? $" (en eski {oldest:dd.MM.yyyy HH:mm})." : "."));
        }

        // Çöp kutusu boşaltmaları: günlükteki $I/$R silmeleri kümelenir.
        var purges = RecycleBinForensics.GroupPurges(binDeletions, PurgeGap);
        var purgedAt = binDeletions.GroupBy(d => RecycleBinForensics.PairKey(d.Name))
            .ToDictionary(g => g.Key, g => g.Max(d => d.Time));
        var items = purged
            .Select(p => p.PurgedAt is null && p.BinName is { } bin && purgedAt.TryGetValue(RecycleBinForensics.PairKey(bin), out var at)
                ? p with { PurgedAt = at }
                : p)
            .ToList();

        foreach (var purge in purges)
        {
            var keys = purge.BinNames.Select(RecycleBinForensics.PairKey).ToHashSet();
            var originals = items.Where(i => i.BinName is { } b && keys.Contains(RecycleBinForensics.PairKey(b)))
                .Select(i => i.OriginalPath).ToList();
            Add(Severity.Review, $"Geri dönüşüm kutusu boşaltılmış ({purge.End:dd.MM.yyyy HH:mm}, {purge.Items} öğe)",
                $"USN günlüğüne göre {purge.Start:dd.MM.yyyy HH:mm:ss} – {purge.End:HH:mm:ss} arasında çöp kutusundaki {purge.Items} öğe kalıcı olarak silinmiş." +
                (originals.Count > 0 ? $" $MFT'de kalan kayıtlardan {originals.Count} öğenin özgün yolu çıkarıldı." : ""),
                new Evidence { Raw = string.Join(Environment.NewLine, originals.Concat(purge.BinNames).Take(80)) }
                    .With("cop_bosaltildi", "evet")
                    .With("oge_sayisi", purge.Items.ToString()),
                null, purge.End);
        }

        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            var name = ExecutionPathText.FileName(item.OriginalPath);
            if ((item.PurgedAt ?? item.DeletedToBinAt) is not { } when)
            {
                continue;
            }

            Activity(when, item.OriginalPath, name, "Deleted", "$MFT",
                $"çöp kutusuna {item.DeletedToBinAt:dd.MM.yyyy HH:mm} tarihinde atıldı, kutu boşaltıldı ({item.BinName})", item.OriginalSize, null,
                () => new Evidence { Path = item.OriginalPath }.With("cop_bosaltildi", "evet").With("cop_adi", item.BinName));
        }

        foreach (var file in recycled)
        {
            ct.ThrowIfCancellationRequested();
            var name = ExecutionPathText.FileName(file.Entry.OriginalPath);
            if (file.Entry.DeletedAt is not { } when)
            {
                continue;
            }

            Activity(when, file.Entry.OriginalPath, name, "Deleted", "Çöp kutusu", "çöp kutusunda: " + file.InfoPath, file.Entry.OriginalSize, null,
                () => new Evidence { Path = file.Entry.OriginalPath }.With("cop_dosyasi", file.InfoPath));
        }

        Context.SetFileActivityStats(total, string.Join(" ", notes));
        Add(new Finding
        {
            Severity = Severity.Info,
            IsDiagnostic = true,
            Title = "Silinen ve değişen dosyalar özeti",
            Description =
                $"{journals.Count} birimin USN günlüğü okundu; son {Options.RecentWindow.TotalHours:F0} saatte {total} dosya hareketi, " +
                $"{listed} tanesi listede, {suspicious} şüpheli. Çöp kutusunda {recycled.Count} öğe, {purges.Count} kutu boşaltması, " +
                $"$MFT'den {items.Count} boşaltılmış öğe.",
            Evidence = new Evidence { Raw = string.Join(Environment.NewLine, notes) },
        });
    }

    /// <summary>
    /// Günlüğün yaşı: pencere içinde oluşturulmuşsa Windows da o sıralarda (bir gün içinde) kurulduysa
    /// yeni kurulum, değilse yeniden oluşturulmuş; en eski kaydı pencere içindeyse kısa kapsam.
    /// </summary>
    public static JournalAssessment AssessJournal(DateTimeOffset? created, DateTimeOffset? oldestRecord,
        DateTimeOffset? installDate, DateTimeOffset now, TimeSpan window)
    {
        if (created is { } c && now - c < window)
        {
            return installDate is { } i && (c - i).Duration() < TimeSpan.FromDays(1)
                ? JournalAssessment.FreshInstall
                : JournalAssessment.RecentlyRecreated;
        }

        return oldestRecord is { } o && now - o < window ? JournalAssessment.ShortCoverage : JournalAssessment.Normal;
    }

    private static string? ActionOf(uint reason) =>
        (reason & ReasonFileDelete) != 0 ? "Deleted"
        : (reason & ReasonFileCreate) != 0 ? "Created"
        : (reason & ReasonRenameNewName) != 0 ? "Renamed"
        : (reason & ReasonDataChange) != 0 ? "Modified"
        : null;

    /// <summary>Üst dizin zincirini kök dizine (kayıt 5) kadar izler; zincir kopuksa null.</summary>
    private static string? ResolvePath(string root, long parentReference, string name, IReadOnlyDictionary<long, UsnDirectory> directories)
    {
        var parts = new List<string> { name };
        var current = NtfsParsers.RecordNumberOf(parentReference);
        for (var depth = 0; depth < 64; depth++)
        {
            if (current == RootDirectoryRecord)
            {
                parts.Reverse();
                return root.TrimEnd('\\') + "\\" + string.Join('\\', parts);
            }

            if (!directories.TryGetValue(current, out var directory))
            {
                return null;
            }

            parts.Add(directory.Name);
            current = NtfsParsers.RecordNumberOf(directory.ParentReference);
        }

        return null;
    }

    /// <summary>
    /// Kullanımda olmayan bir $MFT kaydı hâlâ bir $I meta dosyası taşıyorsa, kutudan boşaltılmış öğe.
    /// Yerleşik olmayan veri, <paramref name="readRun"/> ile ilk run'ından okunur.
    /// </summary>
    internal static PurgedRecycleItem? PurgedFromMftRecord(Span<byte> record, Func<DataRun, byte[]>? readRun = null)
    {
        if (!NtfsParsers.HasFileSignature(record) || record.Length < 48 || (record[22] & 0x01) != 0 ||
            !NtfsParsers.ApplyFixups(record, 512, strict: false) ||
            NtfsParsers.ParseMftRecord(record, includeResidentData: true) is not { } mft ||
            !RecycleBinForensics.IsMetadataName(mft.Name))
        {
            return null;
        }

        var data = mft.ResidentData ??
                   (mft.DataRuns is [{ IsSparse: false } first, ..] && readRun is not null ? readRun(first) : null);
        return data is not null && NtfsParsers.ParseRecycleInfo(data) is { } entry
            ? new PurgedRecycleItem(mft.Name, entry.OriginalPath, entry.OriginalSize, entry.DeletedAt, null)
            : null;
    }

    // ---------------------------------------------------------------
    // Toplama
    // ---------------------------------------------------------------

    private VolumeJournal ReadJournal(string root, DateTimeOffset? installDate, CancellationToken ct)
    {
        using var volume = OpenVolume(root);
        var query = new byte[56];   // USN_JOURNAL_DATA_V0
        Control(volume, FsctlQueryUsnJournal, null, query);
        var journalId = BinaryPrimitives.ReadInt64LittleEndian(query);
        var firstUsn = BinaryPrimitives.ReadInt64LittleEndian(query.AsSpan(8));
        var nextUsn = BinaryPrimitives.ReadInt64LittleEndian(query.AsSpan(16));
        var windowStart = DateTimeOffset.Now - Options.RecentWindow;

        var records = new List<UsnRecord>();
        DateTimeOffset? oldest = null;
        var input = new byte[40];   // READ_USN_JOURNAL_DATA_V0
        BinaryPrimitives.WriteUInt32LittleEndian(input.AsSpan(8), 0xFFFFFFFF);
        BinaryPrimitives.WriteInt64LittleEndian(input.AsSpan(32), journalId);
        var buffer = new byte[1 << 20];
        for (var start = firstUsn; start < nextUsn;)
        {
            ct.ThrowIfCancellationRequested();
            BinaryPrimitives.WriteInt64LittleEndian(input, start);
            var read = Control(volume, FsctlReadUsnJournal, input, buffer);
            if (read <= 8)
            {
                break;
            }

            foreach (var record in NtfsParsers.ParseUsnBuffer(buffer.AsSpan(8, read - 8)))
            {
                oldest ??= record.Time;
                if (record.Time >= windowStart || RecycleBinForensics.IsBinItemName(record.FileName))
                {
                    records.Add(record);
                }
            }

            var next = BinaryPrimitives.ReadInt64LittleEndian(buffer);
            if (next <= start)
            {
                break;
            }

            start = next;
        }

        return new VolumeJournal(root, records, EnumerateDirectories(volume, nextUsn, ct),
            NtfsParsers.FileTimeToDateTimeOffset(journalId), oldest, installDate);
    }

    private static Dictionary<long, UsnDirectory> EnumerateDirectories(SafeFileHandle volume, long highUsn, CancellationToken ct)
    {
        var directories = new Dictionary<long, UsnDirectory>();
        var input = new byte[24];   // MFT_ENUM_DATA_V0: başlangıç başvurusu, LowUsn, HighUsn
        BinaryPrimitives.WriteInt64LittleEndian(input.AsSpan(16), highUsn);
        var buffer = new byte[1 << 20];
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int read;
            try
            {
                read = Control(volume, FsctlEnumUsnData, input, buffer);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorHandleEof)
            {
                break;
            }

            if (read <= 8)
            {
                break;
            }

            foreach (var record in NtfsParsers.ParseUsnBuffer(buffer.AsSpan(8, read - 8)))
            {
                if (record.IsDirectory)
                {
                    directories[NtfsParsers.RecordNumberOf(record.FileReference)] = new UsnDirectory(record.FileName, record.ParentFileReference);
                }
            }

            Buffer.BlockCopy(buffer, 0, input, 0, 8);   // sıradaki başlangıç başvurusu
        }

        return directories;
    }

    /// <summary>$MFT'yi kendi run listesiyle baştan sona okur ve boşaltılmış $I kayıtlarını çıkarır.</summary>
    private static List<PurgedRecycleItem> ReadPurgedFromMft(string root, CancellationToken ct)
    {
        using var volume = OpenVolume(root);
        var data = new byte[96];   // NTFS_VOLUME_DATA_BUFFER
        Control(volume, FsctlGetNtfsVolumeData, null, data);
        var sector = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(40));
        var cluster = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(44));
        var recordSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(48));
        var validLength = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(56));
        var mftStart = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(64));

        var self = new byte[Math.Max(recordSize, sector)];
        RandomAccess.Read(volume, self, mftStart * cluster);
        if (!NtfsParsers.ApplyFixups(self.AsSpan(0, recordSize)) ||
            NtfsParsers.ParseMftRecord(self.AsSpan(0, recordSize)) is not { DataRuns: { } runs })
        {
            throw new InvalidDataException("$MFT'nin kendi kaydı okunamadı.");
        }

        byte[] ReadRun(DataRun run)
        {
            var bytes = new byte[cluster];
            RandomAccess.Read(volume, bytes, run.StartCluster * cluster);
            return bytes;
        }

        var items = new List<PurgedRecycleItem>();
        var chunk = new byte[Math.Max(1, (1 << 20) / recordSize) * recordSize];
        var remaining = validLength;
        foreach (var run in runs)
        {
            var length = Math.Min(run.ClusterCount * cluster, remaining);
            remaining -= length;
            for (long done = 0; !run.IsSparse && done < length; done += chunk.Length)
            {
                ct.ThrowIfCancellationRequested();
                var read = RandomAccess.Read(volume, chunk.AsSpan(0, (int)Math.Min(chunk.Length, length - done)), run.StartCluster * cluster + done);
                for (var at = 0; at + recordSize <= read; at += recordSize)
                {
                    if (PurgedFromMftRecord(chunk.AsSpan(at, recordSize), ReadRun) is { } item)
                    {
                        items.Add(item);
                    }
                }
            }

            if (remaining <= 0)
            {
                break;
            }
        }

        return items;
    }

    private List<RecycledFile> ReadRecycleBin(string bin, CancellationToken ct)
    {
        var items = new List<RecycledFile>();
        foreach (var user in Directory.GetDirectories(bin))
        {
            Try(user, () =>
            {
                foreach (var info in Directory.GetFiles(user, "$I*"))
                {
                    ct.ThrowIfCancellationRequested();
                    if (NtfsParsers.ParseRecycleInfo(File.ReadAllBytes(info)) is { } entry)
                    {
                        items.Add(new RecycledFile(info, entry));
                    }
                }
            }, user);
        }

        return items;
    }

    private static DateTimeOffset? ReadInstallDate()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return key?.GetValue("InstallDate") is int seconds && seconds != 0
                ? DateTimeOffset.FromUnixTimeSeconds((uint)seconds).ToLocalTime()
                : null;
        }
        catch (Exception ex) when (IsBenign(ex))
        {
            return null;
        }
    }

    private static SafeFileHandle OpenVolume(string root)
    {
        var handle = CreateFileW(@"\\.\" + root.TrimEnd('\\'), GenericRead, FileShareRead | FileShareWrite, 0, OpenExisting, 0, 0);
        if (handle.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return handle;
    }

    private static int Control(SafeFileHandle volume, uint code, byte[]? input, byte[] output)
    {
        if (!DeviceIoControl(volume, code, input, input?.Length ?? 0, output, output.Length, out var read, 0))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return read;
    }

    private const uint GenericRead = 0x80000000;
    private const uint FileShareRead = 0x1;
    private const uint FileShareWrite = 0x2;
    private const uint OpenExisting = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? input, int inputSize,
        byte[] output, int outputSize, out int returned, nint overlapped);
}
