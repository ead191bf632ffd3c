namespace McScanner.Core;

/// <summary>
/// Side-effect-free metadata for a scan module, describing a <see cref="ScanModuleBase"/>
/// derivative without running it.
/// </summary>
public sealed record ModuleDescriptor(string Id, string Name, string Category, int SeverityWeight, bool RequiresAdmin);
