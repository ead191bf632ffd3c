/*
 * Stores uploads that could not be sent as one encrypted file per item, named after its Id, in a
 * per-user folder. Save serialises an item to JSON, encrypts it with DPAPI in current-user scope,
 * and writes it through a temporary file. Load decrypts every stored file and skips any that
 * cannot be read or parsed. Remove and Count work directly on the files by name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace McScanner.Client.Shared;

/// <summary>Kuyruktaki bekleyen gönderim (gzip'lenmeden önceki ham JSON saklanır).</summary>
public sealed class QueuedUpload
{
    /// <summary>
    /// The Id becomes the file name, so saving two items with the same Id replaces the earlier
    /// file.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Server { get; set; } = "";
    public string Code { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public string LastError { get; set; } = "";
}

/// <summary>
/// Gönderilemeyen raporlar için yerel kuyruk (dosya başına bir kayıt; DPAPI-şifreli).
/// </summary>
public sealed class UploadQueue
{
    /// <summary>
    /// The same entropy must be used when protecting and unprotecting. Files written with different
    /// entropy, or by another Windows user, fail to decrypt and are skipped by Load.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("renretra-upload-queue-v1");

    public UploadQueue(string? directory = null)
    {
        Directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "renretra", "queue");
    }

    public string Directory { get; }

    public string Save(QueuedUpload item)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var payload = JsonSerializer.SerializeToUtf8Bytes(item);
        var encrypted = ProtectedData.Protect(payload, Entropy, DataProtectionScope.CurrentUser);
        var path = Path.Combine(Directory, item.Id + ".json");
        var temp = path + ".tmp";
        // The data is first written to a ".tmp" name, which the "*.json" search never matches, and
        // then moved into place. A half-written file therefore never appears as a queue entry.
        File.WriteAllBytes(temp, encrypted);
        File.Move(temp, path, overwrite: true);
        return path;
    }

    public IReadOnlyList<QueuedUpload> Load()
    {
        var list = new List<QueuedUpload>();
        if (!System.IO.Directory.Exists(Directory)) return list;
        // Files are read in ordinal file-name order, which follows Id text rather than CreatedAt.
        foreach (var file in System.IO.Directory.GetFiles(Directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
                var item = JsonSerializer.Deserialize<QueuedUpload>(plain);
                if (item != null) list.Add(item);
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
            {
                // Bozuk/okunamayan kayıt: sessizce atla (kuyruk başka raporları tutmaya devam eder).
            }
        }
        return list;
    }

    public void Remove(string id)
    {
        var path = Path.Combine(Directory, id + ".json");
        // Removing an Id with no file does nothing.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Unreadable files are counted too, so Count can be higher than the number of items Load
    /// returns.
    /// </summary>
    public int Count => System.IO.Directory.Exists(Directory)
        ? System.IO.Directory.GetFiles(Directory, "*.json").Length
        : 0;
}
