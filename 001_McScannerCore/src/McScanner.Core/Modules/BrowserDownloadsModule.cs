/*
 * Collects browser download records from Chromium-style History databases and Firefox
 * places.sqlite files under the current user's profile folders, then turns them into findings.
 * BrowserHistoryReader opens each database through WithDatabase, which falls back to a temporary
 * copy when a direct read-only open fails. It also converts the stored timestamps and file URIs.
 * BrowserDownloadsModule walks the known browser folders, gathers every record into one list and
 * passes it to Evaluate. Evaluate matches each record against download signatures, logs deleted
 * files as file activity and reports recent or deleted executable and archive downloads.
 */
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;
using Microsoft.Data.Sqlite;

namespace McScanner.Core.Modules;

/// <summary>Tarayıcı geçmişinden okunan tek bir indirme kaydı.</summary>
public sealed record BrowserDownload(
    string Browser,
    string Profile,
    string TargetPath,
    string Url,
    DateTimeOffset? Time,
    long Bytes,
    string DatabasePath,
    bool Opened = false,
    DateTimeOffset? LastAccess = null);

/// <summary>
/// Chromium <c>History</c> ve Firefox <c>places.sqlite</c> dosyalarından indirme kayıtlarını okur.
/// Veritabanı kilitli olsa bile (tarayıcı açıkken) okunabilmesi için önce salt okunur açılır,
/// olmazsa geçici bir kopya üzerinden sorgulanır.
/// </summary>
public static class BrowserHistoryReader
{
    /// <summary>WebKit mikrosaniyesi (1601-01-01 UTC tabanlı) → yerel zaman.</summary>
    public static DateTimeOffset? FromWebKit(long microseconds) =>
        microseconds > 0 ? PathUtil.FromFileTime(microseconds * 10) : null;

    /// <summary>Unix mikrosaniyesi → yerel zaman.</summary>
    public static DateTimeOffset? FromUnixMicro(long microseconds)
    {
        // Zero or negative values mean the browser stored no time, so they yield null rather than
        // the 1970 epoch.
        if (microseconds <= 0)
        {
            return null;
        }
        try
        {
            // Integer division drops the sub-millisecond part, e.g. 1,700,000,000,123,456 µs
            // becomes 1,700,000,000,123 ms.
            return DateTimeOffset.FromUnixTimeMilliseconds(microseconds / 1000).ToLocalTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            // Values too large for DateTimeOffset throw here and are reported as an unknown time
            // instead.
            return null;
        }
    }

    /// <summary>
    /// places.sqlite'taki <c>downloads/destinationFileURI</c> <c>file:</c> adresini yerel yola çevirir;
    /// URI değilse aynen döndürür.
    /// </summary>
    public static string FileUriToPath(string uri)
    {
        // Plain paths and non-file URIs come back unchanged, so a caller can pass whatever the
        // content column holds.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || !parsed.IsFile)
        {
            return uri;
        }
        return parsed.LocalPath;
    }

    /// <summary>
    /// Veritabanını kilitli olsa bile açar. Önce salt okuma + <c>immutable=1</c>, o da olmazsa
    /// geçici bir kopya üzerinden. Bağlantı işlem bitince kapatılır.
    /// </summary>
    public static T WithDatabase<T>(string path, Func<SqliteConnection, T> action)
    {
        // URI'de Windows yol ayırıcısı ve sürücü harfi kaçışlanmadan geçirilir.
        static string ImmutableUri(string source) => "file:" + EscapePath(source) + "?immutable=1";
        // Example: C:\Users\a b\History becomes C:/Users/a b/History, is escaped to
        // C%3A%2FUsers%2Fa%20b%2FHistory, and then has / and : restored, giving
        // file:C:/Users/a%20b/History?immutable=1.
        static string EscapePath(string source) =>
            Uri.EscapeDataString(source.Replace('\\', '/')).Replace("%2F", "/").Replace("%3A", ":");

        // SQLite's immutable=1 URI parameter makes it treat the file as unchanging and skip
        // locking, so a database held open by a running browser can usually still be read.
        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = ImmutableUri(path),
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            // Pooling is off, so disposing the connection releases the file instead of keeping it
            // in a pool.
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            return action(connection);
        }
        catch (SqliteException)
        {
            // Each fallback gets a unique name, so parallel scans cannot collide on the same
            // snapshot file.
            var snapshot = Path.Combine(Path.GetTempPath(), "McScanner", Guid.NewGuid().ToString("N") + ".db");
            Directory.CreateDirectory(Path.GetDirectoryName(snapshot)!);
            try
            {
                // Sharing ReadWrite and Delete lets the copy proceed while another process still
                // has the database open for writing.
                using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var target = File.Create(snapshot))
                {
                    source.CopyTo(target);
                }
                // Any SqliteException reaches this path, including one thrown by action during the
                // first attempt, so action may run a second time against the copy.
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = snapshot,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false,
                };
                using var connection = new SqliteConnection(builder.ToString());
                connection.Open();
                return action(connection);
            }
            finally
            {
                // Deletion happens in finally, after the connection's using scope has ended and
                // the file is no longer held.
                try { File.Delete(snapshot); }
                catch (IOException) { /* geçici dosya temp'te kalır */ }
            }
        }
    }

    /// <summary>
    /// Returns up to 5,000 downloads, newest start_time first, tagged with the given browser and
    /// profile labels.
    /// </summary>
    public static List<BrowserDownload> ReadChromium(string databasePath, string browser, string profile)
    {
        return WithDatabase(databasePath, connection =>
        {
            // Kaynak URL'ler ayrı tabloda zincir olarak tutulur; zincirin son öğesi kullanılır.
            var chains = new Dictionary<long, string>();
            using (var command = connection.CreateCommand())
            {
                // Rows are sorted by chain_index within each id, so later rows overwrite earlier
                // ones and the dictionary keeps the last URL. Example: id 7 with chain_index 0 = a
                // and 1 = b leaves chains[7] = b.
                command.CommandText = "SELECT id, url FROM downloads_url_chains ORDER BY id, chain_index";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // A NULL chain URL is stored as an empty string, which makes the lookup below
                    // fall back to tab_url.
                    chains[reader.GetInt64(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
                }
            }

            var result = new List<BrowserDownload>();
            // `downloads.opened` ve `last_access_time` sütunları yoksa sorguyu daralt.
            foreach (var withAccess in new[] { true, false })
            {
                // The wider query runs first. If it throws, for example because the opened or
                // last_access_time column is absent, the partial rows are cleared and the narrow
                // query is tried.
                try
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = withAccess
                        ? "SELECT id, target_path, tab_url, start_time, total_bytes, opened, last_access_time "
                          + "FROM downloads ORDER BY start_time DESC LIMIT 5000"
                        : "SELECT id, target_path, tab_url, start_time, total_bytes "
                          + "FROM downloads ORDER BY start_time DESC LIMIT 5000";
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        var id = reader.GetInt64(0);
                        // A chain URL is used only if it is non-empty; otherwise tab_url is used,
                        // and a NULL tab_url gives an empty string.
                        var url = chains.TryGetValue(id, out var chainUrl) && chainUrl.Length > 0
                            ? chainUrl
                            : (reader.IsDBNull(2) ? "" : reader.GetString(2));
                        result.Add(new BrowserDownload(
                            browser, profile,
                            reader.IsDBNull(1) ? "" : reader.GetString(1),
                            url,
                            FromWebKit(reader.IsDBNull(3) ? 0 : reader.GetInt64(3)),
                            reader.IsDBNull(4) ? 0 : reader.GetInt64(4),
                            databasePath,
                            Opened: withAccess && !reader.IsDBNull(5) && reader.GetInt64(5) != 0,
                            LastAccess: withAccess ? FromWebKit(reader.IsDBNull(6) ? 0 : reader.GetInt64(6)) : null));
                    }
                    // Stops after the first query that reads fully, so the narrow query never runs
                    // when the wide one worked.
                    break;
                }
                catch (SqliteException) when (withAccess)
                {
                    // An exception from the narrow query does not match this filter, so it escapes
                    // the lambda and reaches WithDatabase's handler.
                    result.Clear();
                }
            }
            return result;
        });
    }

    /// <summary>
    /// The browser label is fixed to Firefox, and size is always 0 because the query reads no byte
    /// count.
    /// </summary>
    public static List<BrowserDownload> ReadFirefox(string databasePath, string profile)
    {
        return WithDatabase(databasePath, connection =>
        {
            var result = new List<BrowserDownload>();
            using var command = connection.CreateCommand();
            // Download targets are stored as annotations. The join keeps only rows whose attribute
            // name is downloads/destinationFileURI and pairs them with the source URL from
            // moz_places.
            command.CommandText =
                "SELECT a.content, p.url, a.dateAdded\n"
                + "FROM moz_annos a\n"
                + "JOIN moz_anno_attributes t ON t.id = a.anno_attribute_id\n"
                + "JOIN moz_places p ON p.id = a.place_id\n"
                + "WHERE t.name = 'downloads/destinationFileURI'\n"
                + "ORDER BY a.dateAdded DESC LIMIT 5000";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new BrowserDownload(
                    "Firefox", profile,
                    FileUriToPath(reader.IsDBNull(0) ? "" : reader.GetString(0)),
                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                    FromUnixMicro(reader.IsDBNull(2) ? 0 : reader.GetInt64(2)),
                    0,
                    databasePath));
            }
            return result;
        });
    }
}

/// <summary>
/// Chromium + Firefox indirme geçmişi.
/// </summary>
public sealed class BrowserDownloadsModule : ScanModuleBase
{
    /// <summary>
    /// These entries are matched against Path.GetExtension, which includes the dot and returns only
    /// the last extension, so archive.tar.gz gives .gz and is not counted.
    /// </summary>
    private static readonly string[] RiskyExtensions = [".jar", ".exe", ".dll", ".zip", ".rar", ".7z", ".bat", ".ahk"];

    public BrowserDownloadsModule(ScanContext context) : base(context)
    {
    }

    public override string Id => "M10";
    public override string Name => "Tarayıcı & İndirme İzleri";
    public override string Category => Categories.Residue;
    /// <summary>
    /// Assumption: rests only on the value shown; how the base class uses this weight is not
    /// visible here.
    /// </summary>
    public override int SeverityWeight => 70;

    /// <summary>
    /// The scan runs on the thread pool via Task.Run with the same token, and cancellation is
    /// checked once per browser root and once per download in Evaluate.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken ct) => Task.Run(() =>
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Chromium-family browsers share the History format. The last two roots sit under roaming
        // AppData rather than local AppData.
        var stores = new (string Browser, string Root)[]
        {
            ("Chrome", Path.Combine(localAppData, "Google", "Chrome", "User Data")),
            ("Edge", Path.Combine(localAppData, "Microsoft", "Edge", "User Data")),
            ("Brave", Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data")),
            ("Vivaldi", Path.Combine(localAppData, "Vivaldi", "User Data")),
            ("Opera", Path.Combine(appData, "Opera Software", "Opera Stable")),
            ("Opera GX", Path.Combine(appData, "Opera Software", "Opera GX Stable")),
        };

        var downloads = new List<BrowserDownload>();
        foreach (var (browser, root) in stores)
        {
            ct.ThrowIfCancellationRequested();
            if (!Directory.Exists(root))
            {
                continue;
            }
            // The root itself is kept as a profile, so a History file directly under it is read as
            // well as those in Default and Profile N folders.
            var profiles = new List<string> { root };
            Try(browser + " profilleri", () =>
                profiles.AddRange(Directory.GetDirectories(root)
                    .Where(d => Path.GetFileName(d) == "Default" || Path.GetFileName(d).StartsWith("Profile ", StringComparison.Ordinal))));
            foreach (var profile in profiles)
            {
                var history = Path.Combine(profile, "History");
                if (!File.Exists(history))
                {
                    continue;
                }
                // The profile label is the folder's own name, e.g. Default, or the root folder's
                // name for the root entry.
                Try(browser + " geçmişi", () => downloads.AddRange(
                    BrowserHistoryReader.ReadChromium(history, browser, Path.GetFileName(profile))), history);
            }
        }

        var mozilla = Path.Combine(appData, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(mozilla))
        {
            // Every profile folder is checked, and only those that contain places.sqlite are read.
            foreach (var profile in Directory.GetDirectories(mozilla))
            {
                var places = Path.Combine(profile, "places.sqlite");
                if (File.Exists(places))
                {
                    Try("Firefox geçmişi", () => downloads.AddRange(
                        BrowserHistoryReader.ReadFirefox(places, Path.GetFileName(profile))), places);
                }
            }
        }

        Evaluate(downloads, ct);
    }, ct);

    /// <summary>
    /// Public and independent of the folder walk, so a prepared list can be evaluated directly.
    /// Records are handled in list order, which also decides which entries survive the Take limits
    /// below.
    /// </summary>
    public void Evaluate(IReadOnlyList<BrowserDownload> downloads, CancellationToken ct)
    {
        // A download timed exactly at windowStart counts as recent because of the >= check further
        // down.
        var windowStart = DateTimeOffset.Now - Options.RecentWindow;
        var recentRisky = new List<BrowserDownload>();
        var deletedRecent = new List<BrowserDownload>();
        var deletedRisky = new List<BrowserDownload>();

        foreach (var download in downloads)
        {
            ct.ThrowIfCancellationRequested();
            var fileName = Path.GetFileName(download.TargetPath);
            // An empty TargetPath counts as not existing, but such a record is later skipped as a
            // deleted file because its fileName is empty.
            var exists = download.TargetPath.Length > 0 && File.Exists(download.TargetPath);

            // Built only when a signature matches, so unmatched downloads do no evidence work.
            Evidence NewEvidence()
            {
                return new Evidence { Path = download.TargetPath, Raw = download.Url }
                    .With("tarayici", download.Browser)
                    .With("profil", download.Profile)
                    .With("boyut", download.Bytes <= 0 ? null : download.Bytes.ToString())
                    .With("dosya_hala_var", exists ? "evet" : "hayır")
                    .With("tarayicidan_acildi", download.Opened ? "evet" : null)
                    .With("son_erisim", download.LastAccess?.ToString("yyyy-MM-dd HH:mm:ss"))
                    .With("gecmis_db", download.DatabasePath);
            }

            // Hem dosya adı hem indirme adresi imzalarla eşleştirilir.
            var risky = RiskyExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);
            // The file name is matched against download signatures and the URL against URL
            // signatures. DistinctBy keeps the first entry per Id, so a signature hit by both
            // yields one finding.
            var matches = Signatures.MatchAny(fileName, SignatureType.Download)
                .Concat(Signatures.Match(SignatureType.DownloadUrl, download.Url))
                .DistinctBy(s => s.Id)
                .ToList();
            foreach (var entry in matches)
            {
                var title = $"İndirme geçmişinde {entry.Client}: {PathUtil.Truncate(fileName, 60)}";
                var detail = $"{download.Browser} ile indirilmiş"
                    + (exists ? "" : " — dosya sonradan SİLİNMİŞ")
                    + (download.Opened ? "; tarayıcıdan açılmış" : "") + ".";
                AddSignature(entry, title, detail, NewEvidence(), download.Time);
            }

            // Motor kayıtlarıyla ortak dosya etkinliği modeli.
            if (!exists && fileName.Length > 0 && download.Time is { } deletedAt)
            {
                // The download time stands in as the activity time, because the actual deletion
                // moment is unknown.
                Context.AddFileActivity(new FileActivityRecord
                {
                    Time = deletedAt,
                    Path = download.TargetPath,
                    Name = fileName,
                    Action = "Deleted",
                    Source = download.Browser + " indirme",
                    Detail = $"{download.Browser} ile {download.Time:dd.MM.yyyy HH:mm} tarihinde indirildi, dosya artık diskte yok"
                             + (download.Opened ? "; tarayıcıdan açılmıştı" : "")
                             + (download.Url.Length > 0 ? " · kaynak: " + PathUtil.Truncate(download.Url, 140) : ""),
                    Extension = FileActivityClassifier.ExtensionOf(fileName),
                    Size = download.Bytes <= 0 ? null : download.Bytes,
                    Suspicious = risky || matches.Count > 0,
                    SignatureId = matches.FirstOrDefault()?.Id,
                });
                // Only unmatched risky files are collected here, whatever their age. Matched ones
                // are already reported through AddSignature.
                if (risky && matches.Count == 0)
                {
                    deletedRisky.Add(download);
                }
            }

            // Signature hits are excluded from the generic risky-download lists, so a file is not
            // reported twice.
            if (matches.Count > 0)
            {
                continue;
            }
            // Non-risky downloads and those without a timestamp stop here and appear only in the
            // summary counts.
            if (!risky || download.Time is not { } when)
            {
                continue;
            }
            if (when >= windowStart)
            {
                recentRisky.Add(download);
                if (!exists)
                {
                    deletedRecent.Add(download);
                }
            }
        }

        // At most 15 individual Review findings are raised; any further recent deleted files show
        // up only in the summary count.
        foreach (var download in deletedRecent.Take(15))
        {
            Add(Severity.Review,
                "İndirilip silinmiş dosya: " + Path.GetFileName(download.TargetPath),
                "Son tarama penceresinde indirilen çalıştırılabilir/arşiv dosyası artık diskte değil."
                    + (download.Opened ? " Tarayıcıdan açılmıştı." : ""),
                new Evidence { Path = download.TargetPath, Raw = download.Url }
                    .With("tarayici", download.Browser)
                    .With("tarayicidan_acildi", download.Opened ? "evet" : null),
                null,
                download.Time);
        }

        // Filtering with < windowStart keeps this set disjoint from deletedRecent, which holds
        // only in-window items.
        var deletedOlder = deletedRisky.Where(d => d.Time is { } when && when < windowStart).ToList();
        if (deletedOlder.Count > 0)
        {
            Add(Severity.Info,
                $"Tarayıcıdan indirilip sonradan silinmiş {deletedOlder.Count} çalıştırılabilir/arşiv dosyası (daha eski)",
                "Tarayıcı geçmişinde kaydı duran ama dosyası artık diskte olmayan .jar/.exe/.zip/.rar indirmeleri. Silinme zamanı bilinmez; liste 'Dosya hareketleri'nde 'Silindi' olarak da görünür.",
                new Evidence
                {
                    Raw = string.Join(Environment.NewLine, deletedOlder.Take(80)
                        .Select(d => $"{d.Time:yyyy-MM-dd HH:mm}  [{d.Browser}]"
                                     + (d.Opened ? " [açıldı]" : "")
                                     + $"  {d.TargetPath}  <-  {d.Url}")),
                },
                null,
                null);
        }

        // recentRisky can only be filled from downloads, so this amounts to running whenever any
        // record was read.
        if (recentRisky.Count > 0 || downloads.Count > 0)
        {
            // Counts every record with a missing file, including matched and non-risky ones, so it
            // can exceed the deleted counts below. Example: a 48-hour window prints its hours as
            // 48 via F0.
            var missing = downloads.Count(d => d.TargetPath.Length > 0 && !File.Exists(d.TargetPath));
            Add(Severity.Info, "İndirme geçmişi özeti",
                $"{downloads.Count} indirme kaydı okundu, {missing} tanesinin dosyası artık yok (silinmiş/taşınmış); "
                + $"son {Options.RecentWindow.TotalHours:F0} saatte {recentRisky.Count} çalıştırılabilir/arşiv indirmesi, "
                + $"{deletedRecent.Count} tanesi silinmiş.",
                new Evidence
                {
                    Raw = string.Join(Environment.NewLine, recentRisky.Take(60)
                        .Select(d => $"{d.Time:yyyy-MM-dd HH:mm}  {d.TargetPath}  <-  {d.Url}")),
                },
                null,
                null);
        }
    }
}
