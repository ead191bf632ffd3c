using System.Buffers.Binary;
using System.Text;
using McScanner.Core;
using McScanner.Core.Analysis;
using McScanner.Core.Modules;
using McScanner.Signatures;

namespace McScanner.Tests;

public class DeletedFilesTests
{
    private const uint Delete = 0x200, Create = 0x100, Extend = 0x2, RenameOld = 0x1000, RenameNew = 0x2000, Close = 0x80000000;

    // Users(100) > p(101) > Downloads(102); $Recycle.Bin(200) > S-1-5-21(201); Windows(300); all under the root (5).
    private static readonly Dictionary<long, UsnDirectory> Directories = new()
    {
        [100] = new("Users", 5), [101] = new("p", 100), [102] = new("Downloads", 101),
        [200] = new("$Recycle.Bin", 5), [201] = new("S-1-5-21", 200), [300] = new("Windows", 5),
    };

    /// <summary>USN_RECORD_V2 records back to back, as FSCTL_READ_USN_JOURNAL returns them after its 8-byte header.</summary>
    private static byte[] Journal(params (long File, long Parent, DateTimeOffset Time, uint Reason, string Name)[] records)
    {
        var buffer = new List<byte>();
        foreach (var (file, parent, time, reason, name) in records)
        {
            var text = Encoding.Unicode.GetBytes(name);
            var record = new byte[(60 + text.Length + 7) & ~7];
            BinaryPrimitives.WriteInt32LittleEndian(record, record.Length);
            BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(4), 2);
            BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(8), file);
            BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(16), parent);
            BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(24), buffer.Count);
            BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(32), time.ToFileTime());
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(40), reason);
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(52), 0x20);
            BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(56), (short)text.Length);
            BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(58), 60);
            text.CopyTo(record, 60);
            buffer.AddRange(record);
        }
        return buffer.ToArray();
    }

    /// <summary>A version-2 $I record.</summary>
    private static byte[] RecycleInfo(string path, DateTimeOffset deleted)
    {
        var text = Encoding.Unicode.GetBytes(path + "\0");
        var data = new byte[28 + text.Length];
        BinaryPrimitives.WriteInt64LittleEndian(data, 2);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(8), 4096);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(16), deleted.ToFileTime());
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(24), path.Length + 1);
        text.CopyTo(data, 28);
        return data;
    }

    private static VolumeJournal Volume(byte[] usn, DateTimeOffset? created = null) =>
        new(@"C:\", NtfsParsers.ParseUsnBuffer(usn), Directories, created ?? DateTimeOffset.Now.AddYears(-1),
            DateTimeOffset.Now.AddDays(-20), DateTimeOffset.Now.AddYears(-2));

    private static (DeletedFilesModule Module, ScanContext Context) NewModule(bool noise = false)
    {
        var context = new ScanContext(SignatureDatabase.LoadDefault(), new ScanOptions { FileActivityIncludeNoise = noise });
        return (new DeletedFilesModule(context), context);
    }

    [Fact]
    public void Journal_BinEmptyingDeletedCheatJarAndRecycledFile_GiveRowsAndFindings()
    {
        var now = DateTimeOffset.Now;
        var usn = Journal(
            (1000, 102, now.AddHours(-2), Create | Extend | Close, "wurst-client.jar"),
            (1000, 102, now.AddHours(-1), Delete | Close, "wurst-client.jar"),
            (1001, 201, now.AddMinutes(-30), Delete | Close, "$IAB12CD.jar"),
            (1002, 201, now.AddMinutes(-30).AddSeconds(1), Delete | Close, "$RAB12CD.jar"),
            (1003, 201, now.AddMinutes(-30).AddSeconds(2), Delete | Close, "$IXY34ZW.txt"),
            (1004, 201, now.AddMinutes(-30).AddSeconds(2), Delete | Close, "$RXY34ZW.txt"));
        var recycled = new RecycledFile(@"C:\$Recycle.Bin\S-1-5-21\$IQQ11RR.jar",
            NtfsParsers.ParseRecycleInfo(RecycleInfo(@"C:\Users\p\Desktop\meteor-client.jar", now.AddMinutes(-10)))!);
        var purged = new PurgedRecycleItem("$IAB12CD.jar", @"C:\Users\p\Desktop\old.jar", 4096, now.AddDays(-1), null);
        var (module, context) = NewModule();

        module.Evaluate(new[] { Volume(usn) }, new[] { recycled }, new[] { purged }, CancellationToken.None);

        var rows = context.BuildFileActivitySummary()!.Items;
        var jar = Assert.Single(rows, r => r.Name == "wurst-client.jar" && r.Action == "Deleted");
        Assert.Equal(@"C:\Users\p\Downloads\wurst-client.jar", jar.Path);
        Assert.True(jar.Suspicious);
        Assert.Equal("wurst.file", jar.SignatureId);
        Assert.Contains(rows, r => r.Name == "wurst-client.jar" && r.Action == "Created");
        Assert.Contains(rows, r => r.Path == @"C:\$Recycle.Bin\S-1-5-21\$RAB12CD.jar" && r.Action == "Deleted");
        var binned = Assert.Single(rows, r => r.Source == "Çöp kutusu");
        Assert.Equal(@"C:\Users\p\Desktop\meteor-client.jar", binned.Path);
        var emptied = Assert.Single(rows, r => r.Source == "$MFT");
        Assert.Equal(now.AddMinutes(-30).AddSeconds(1).ToFileTime(), emptied.Time.ToFileTime());   // purge time joined from the journal

        var findings = module.Snapshot().Where(f => !f.IsDiagnostic).ToList();
        var purge = Assert.Single(findings, f => f.Evidence.Extra.GetValueOrDefault("cop_bosaltildi") == "evet" && f.SignatureId is null);
        Assert.Equal("2", purge.Evidence.Extra["oge_sayisi"]);
        Assert.Equal(now.AddMinutes(-30).AddSeconds(2).ToFileTime(), purge.EventTime!.Value.ToFileTime());
        Assert.Contains(@"C:\Users\p\Desktop\old.jar", purge.Evidence.Raw);
        var deleted = Assert.Single(findings, f => f.SignatureId == "wurst.file");
        Assert.Equal(jar.Path, deleted.Evidence.Path);
        var bin = Assert.Single(findings, f => f.SignatureId == "meteor.file");
        Assert.Equal(now.AddMinutes(-10).ToFileTime(), bin.EventTime!.Value.ToFileTime());
        Assert.Equal(recycled.InfoPath, bin.Evidence.Extra["cop_dosyasi"]);
        Assert.Equal(3, findings.Count);
    }

    [Fact]
    public void Journal_RenamesNoiseWindowAndUnresolvedParents()
    {
        var now = DateTimeOffset.Now;
        var usn = Journal(
            (2000, 102, now.AddMinutes(-9), RenameOld, "aristois.jar"),
            (2000, 102, now.AddMinutes(-9), RenameNew | Close, "mod.jar"),
            (2001, 300, now.AddMinutes(-8), Extend | Close, "setup.log"),        // system folder: noise
            (2002, 102, now.AddMinutes(-7), Extend, "notes.txt"),                // not closed yet
            (2003, 102, now.AddDays(-3), Create | Close, "old.txt"),             // outside the window
            (2004, 999, now.AddMinutes(-6), Create | Close, "lost.txt"));        // parent unknown
        var (module, context) = NewModule();

        module.Evaluate(new[] { Volume(usn) }, Array.Empty<RecycledFile>(), Array.Empty<PurgedRecycleItem>(), CancellationToken.None);

        var rows = context.BuildFileActivitySummary()!.Items;
        Assert.Equal(new[] { @"C:\Users\p\Downloads\mod.jar", "lost.txt" }, rows.Select(r => r.Path).Order());
        var renamed = Assert.Single(rows, r => r.Action == "Renamed");
        Assert.Equal("eski ad: aristois.jar", renamed.Detail);
        Assert.Equal("aristois.file", renamed.SignatureId);
        Assert.Equal("lost.txt", Assert.Single(rows, r => r.Action == "Created").Path);
        Assert.Equal(3, context.BuildFileActivitySummary()!.Total);

        var (all, allContext) = NewModule(noise: true);
        all.Evaluate(new[] { Volume(usn) }, Array.Empty<RecycledFile>(), Array.Empty<PurgedRecycleItem>(), CancellationToken.None);
        Assert.Contains(allContext.BuildFileActivitySummary()!.Items, r => r.Path == @"C:\Windows\setup.log" && r.Action == "Modified");
    }

    [Fact]
    public void JournalAge_IsAssessedAgainstInstallDateAndWindow()
    {
        var now = DateTimeOffset.Now;
        var window = TimeSpan.FromHours(24);
        Assert.Equal(JournalAssessment.RecentlyRecreated, DeletedFilesModule.AssessJournal(now.AddHours(-2), now.AddHours(-2), now.AddYears(-1), now, window));
        Assert.Equal(JournalAssessment.RecentlyRecreated, DeletedFilesModule.AssessJournal(now.AddHours(-2), null, null, now, window));
        Assert.Equal(JournalAssessment.FreshInstall, DeletedFilesModule.AssessJournal(now.AddHours(-2), now.AddHours(-2), now.AddHours(-3), now, window));
        Assert.Equal(JournalAssessment.ShortCoverage, DeletedFilesModule.AssessJournal(now.AddYears(-1), now.AddHours(-3), now.AddYears(-1), now, window));
        Assert.Equal(JournalAssessment.Normal, DeletedFilesModule.AssessJournal(now.AddYears(-1), now.AddDays(-5), now.AddYears(-1), now, window));

        var (module, _) = NewModule();
        module.Evaluate(new[] { Volume(Array.Empty<byte>(), now.AddHours(-1)) }, Array.Empty<RecycledFile>(), Array.Empty<PurgedRecycleItem>(), CancellationToken.None);
        var recreated = Assert.Single(module.Snapshot(), f => !f.IsDiagnostic);
        Assert.Equal(Severity.Medium, recreated.Severity);
        Assert.Equal(now.AddHours(-1).ToFileTime(), recreated.EventTime!.Value.ToFileTime());
    }

    [Fact]
    public void MftRecord_FreedRecordStillHoldingAnIRecord_IsAPurgedItem()
    {
        var deleted = DateTimeOffset.Now.AddDays(-2);
        var name = Encoding.Unicode.GetBytes("$IAB12CD.jar");
        var fileName = new byte[66 + name.Length];
        BinaryPrimitives.WriteInt64LittleEndian(fileName, 201);
        fileName[64] = (byte)(name.Length / 2);
        fileName[65] = 1;                                   // Win32 namespace
        name.CopyTo(fileName, 66);
        var path = @"C:\Users\p\Desktop\" + new string('a', 150) + @"\old.jar";   // crosses the 512-byte stride at 510
        var record = MftRecord(Attribute(0x30, fileName), Attribute(0x80, RecycleInfo(path, deleted)));

        var item = DeletedFilesModule.PurgedFromMftRecord(record);

        Assert.NotNull(item);
        Assert.Equal("$IAB12CD.jar", item.BinName);
        Assert.Equal(path, item.OriginalPath);
        Assert.Equal(deleted.ToFileTime(), item.DeletedToBinAt!.Value.ToFileTime());
        Assert.Null(item.PurgedAt);

        record = MftRecord(Attribute(0x30, fileName), Attribute(0x80, RecycleInfo(@"C:\x.jar", deleted)));
        record[22] = 1;                                     // still in use: not purged
        Assert.Null(DeletedFilesModule.PurgedFromMftRecord(record));
    }

    /// <summary>A resident attribute: 24-byte header, then the value, padded to 8 bytes.</summary>
    private static byte[] Attribute(uint type, byte[] value)
    {
        var attribute = new byte[(24 + value.Length + 7) & ~7];
        BinaryPrimitives.WriteUInt32LittleEndian(attribute, type);
        BinaryPrimitives.WriteInt32LittleEndian(attribute.AsSpan(4), attribute.Length);
        BinaryPrimitives.WriteInt32LittleEndian(attribute.AsSpan(16), value.Length);
        BinaryPrimitives.WriteInt16LittleEndian(attribute.AsSpan(20), 24);
        value.CopyTo(attribute, 24);
        return attribute;
    }

    /// <summary>A 4096-byte FILE record (4K-sector volume), not in use, whose 512-byte stride ends carry the update sequence number.</summary>
    private static byte[] MftRecord(params byte[][] attributes)
    {
        var record = new byte[4096];
        "FILE"u8.CopyTo(record);
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(4), 48);    // update sequence array offset
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(6), 9);     // USN + eight 512-byte strides
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(20), 72);   // first attribute
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(48), 7);
        var at = 72;
        foreach (var attribute in attributes)
        {
            attribute.CopyTo(record, at);
            at += attribute.Length;
        }
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(at), 0xFFFFFFFF);
        BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(24), at + 8);
        for (var i = 1; i <= 8; i++)
        {
            record.AsSpan(i * 512 - 2, 2).CopyTo(record.AsSpan(48 + i * 2));
            BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(i * 512 - 2), 7);
        }
        return record;
    }
}
