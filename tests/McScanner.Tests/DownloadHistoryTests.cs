using McScanner.Core;
using McScanner.Core.Modules;
using McScanner.Signatures;
using Microsoft.Data.Sqlite;

namespace McScanner.Tests;

public class DownloadHistoryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("m10-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static long WebKit(DateTimeOffset time) => time.UtcDateTime.ToFileTimeUtc() / 10;

    /// <summary>Makes a Chromium History file; <paramref name="withAccess"/> false gives the older schema without opened/last_access_time.</summary>
    private string History(bool withAccess, params string[] inserts)
    {
        var path = Path.Combine(_dir, withAccess ? "History" : "History-old");
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE downloads (id INTEGER PRIMARY KEY, target_path TEXT, tab_url TEXT, start_time INTEGER, total_bytes INTEGER"
            + (withAccess ? ", opened INTEGER, last_access_time INTEGER);" : ");")
            + "CREATE TABLE downloads_url_chains (id INTEGER, chain_index INTEGER, url TEXT);" + string.Join(";", inserts);
        command.ExecuteNonQuery();
        return path;
    }

    private static (BrowserDownloadsModule Module, ScanContext Context) Module()
    {
        var context = new ScanContext(SignatureDatabase.LoadDefault());
        return (new BrowserDownloadsModule(context), context);
    }

    [Fact]
    public void ChromeHistory_CheatByNameAndBySourceUrl_AndRecentDeletedDownload_AreReported()
    {
        var cheat = Path.Combine(_dir, "meteor-client-0.5.8.jar");
        var installer = Path.Combine(_dir, "installer.exe");
        File.WriteAllText(cheat, "jar");
        File.WriteAllText(installer, "exe");
        var deleted = Path.Combine(_dir, "helper.exe");
        var now = DateTimeOffset.Now;
        var history = History(true,
            $"INSERT INTO downloads VALUES (1, '{cheat}', 'https://cdn.example.com/f', {WebKit(now.AddHours(-2))}, 1234, 1, {WebKit(now.AddHours(-1))})",
            $"INSERT INTO downloads VALUES (2, '{installer}', 'https://tab.example.com', {WebKit(now.AddHours(-3))}, 10, 0, 0)",
            $"INSERT INTO downloads VALUES (3, '{deleted}', 'https://files.example.net', {WebKit(now.AddHours(-4))}, 99, 0, 0)",
            // The last link of a redirect chain is the source.
            "INSERT INTO downloads_url_chains VALUES (2, 0, 'https://redirect.example.com/x')",
            "INSERT INTO downloads_url_chains VALUES (2, 1, 'https://www.cheatengine.org/download')");

        var downloads = BrowserHistoryReader.ReadChromium(history, "Chrome", "Default");
        Assert.Equal(3, downloads.Count);
        Assert.True(downloads.Single(d => d.TargetPath == cheat).Opened);
        Assert.Equal("https://www.cheatengine.org/download", downloads.Single(d => d.TargetPath == installer).Url);
        Assert.InRange((now.AddHours(-2) - downloads.Single(d => d.TargetPath == cheat).Time!.Value).Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(1));

        var (module, context) = Module();
        module.Evaluate(downloads, CancellationToken.None);
        var findings = module.Snapshot();

        // The name is matched against Download signatures, the URL against DownloadUrl ones.
        Assert.Equal("download.meteor", findings.Single(f => f.Evidence.Path == cheat).SignatureId);
        Assert.Equal("downloadurl.cheatengine", findings.Single(f => f.Evidence.Path == installer).SignatureId);
        var gone = findings.Single(f => f.Evidence.Path == deleted);
        Assert.Equal((Severity.Review, "İndirilip silinmiş dosya: helper.exe"), (gone.Severity, gone.Title));
        Assert.Contains("3 indirme kaydı okundu, 1 tanesinin dosyası artık yok", findings.Single(f => f.Title == "İndirme geçmişi özeti").Description);

        var activity = Assert.Single(context.BuildFileActivitySummary()!.Items);
        Assert.Equal((deleted, "helper.exe", "Deleted", ".exe", true, 99L), (activity.Path, activity.Name, activity.Action, activity.Extension, activity.Suspicious, activity.Size));
    }

    [Fact]
    public void ChromeHistory_OlderSchema_AndDeletionsOutsideTheWindow()
    {
        var old = DateTimeOffset.Now.AddDays(-10);
        var history = History(false,
            $"INSERT INTO downloads VALUES (1, '{Path.Combine(_dir, "Old.JAR")}', 'https://a.example', {WebKit(old)}, 0)",
            $"INSERT INTO downloads VALUES (2, '{Path.Combine(_dir, "notes.txt")}', 'https://b.example', {WebKit(old)}, 5)",
            $"INSERT INTO downloads VALUES (3, '', 'https://c.example', 0, 0)");

        var downloads = BrowserHistoryReader.ReadChromium(history, "Edge", "Profile 1");
        Assert.Equal(3, downloads.Count);
        Assert.All(downloads, d => Assert.False(d.Opened));
        Assert.All(downloads, d => Assert.Null(d.LastAccess));
        Assert.Null(downloads.Single(d => d.TargetPath.Length == 0).Time);

        var (module, context) = Module();
        module.Evaluate(downloads, CancellationToken.None);
        var findings = module.Snapshot();

        // An old deleted risky download goes only into the grouped Info finding; no per-file finding.
        var older = Assert.Single(findings, f => f.Title.EndsWith("(daha eski)"));
        Assert.Equal(Severity.Info, older.Severity);
        Assert.StartsWith("Tarayıcıdan indirilip sonradan silinmiş 1 ", older.Title);
        Assert.DoesNotContain(findings, f => f.Title.StartsWith("İndirilip silinmiş"));

        // Both deleted files reach the file activity; only the risky one is suspicious. No path, no record.
        var items = context.BuildFileActivitySummary()!.Items.OrderBy(i => i.Name, StringComparer.Ordinal).ToList();
        Assert.Equal(new[] { ("Old.JAR", ".jar", true), ("notes.txt", ".txt", false) },
            items.Select(i => (i.Name, i.Extension, i.Suspicious)));
        Assert.Null(items[0].Size);
    }
}
