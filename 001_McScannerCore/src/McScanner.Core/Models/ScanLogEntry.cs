/*
 * One module log line; time defaults to creation, level to "info".
 */
namespace McScanner.Core;

public sealed class ScanLogEntry
{
    public DateTimeOffset Time { get; set; } = DateTimeOffset.Now;
    public string ModuleId { get; set; } = "";
    public string Level { get; set; } = "info";
    public string Message { get; set; } = "";
}
