using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace McScanner.Core.Native;

/// <summary>
/// Computes SHA-256 hashes of files on disk, with a shared cache.
/// </summary>
public sealed class FileHasher
{
    private readonly long _maxFileSize;
    private readonly ConcurrentDictionary<string, string?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public FileHasher(long maxFileSize)
    {
        _maxFileSize = maxFileSize;
    }

    public async Task<string?> Sha256Async(string? path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (_cache.TryGetValue(path, out string? cached))
        {
            return cached;
        }

        string? result = null;
        try
        {
            FileInfo info = new(path);
            if (info.Exists && info.Length <= _maxFileSize)
            {
                await using FileStream stream = new(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 65536,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);

                byte[] hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
                result = Convert.ToHexString(hash).ToLowerInvariant();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            // File locked or inaccessible; report no hash.
            result = null;
        }

        _cache[path] = result;
        return result;
    }
}
