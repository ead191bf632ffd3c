/*
 * Plain data holders: one record per observed file action, and a summary that carries the records
 * shown along with total and shown counts, a truncation flag, the window length in hours and a
 * note.
 */
namespace McScanner.Core;

public sealed class FileActivityRecord
{
    public DateTimeOffset Time { get; set; }
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string Action { get; set; } = "";
    public string Source { get; set; } = "";
    public string Extension { get; set; } = "";
    public string? Detail { get; set; }
    public long? Size { get; set; }
    public bool Suspicious { get; set; }
    public string? SignatureId { get; set; }
}

public sealed class FileActivitySummary
{
    public int Total { get; set; }
    public int Shown { get; set; }
    public bool Truncated { get; set; }
    public double WindowHours { get; set; }
    public string Note { get; set; } = "";
    public List<FileActivityRecord> Items { get; set; } = new();
}
