using McScanner.Core.Modules;

namespace McScanner.Core;

/// <summary>
/// The product's capability surface. <see cref="CreateAll"/> instantiates the runnable modules
/// once per call; <see cref="Describe"/> exposes their metadata, memoized.
/// </summary>
public static class ModuleCatalog
{
    /// <summary>Create the full module set for a scan.</summary>
    public static IReadOnlyList<IScanModule> CreateAll(ScanContext context) => new IScanModule[]
    {
        new PrivilegeModule(context),
        new ProcessModule(context),
        new InjectionModule(context),
        new JvmArgumentsModule(context),
        new MinecraftDirectoryModule(context),
        new MemorySignatureModule(context),
        new RegistryModule(context),
        new ExecutionEvidenceModule(context),
        new DeletedFilesModule(context),
        new BrowserDownloadsModule(context),
        new DriverModule(context),
        new ExternalToolsModule(context),
        new WindowModule(context),
        new NetworkModule(context),
        new KernelTelemetryModule(context),
    };

    /// <summary>
    /// Metadata comes from throwaway instances built with an empty signature database and null
    /// context parts. Only constructors and metadata properties run, never ExecuteAsync. Modules
    /// not derived from ScanModuleBase report RequiresAdmin as false. Weights() builds a
    /// case-insensitive dictionary from this list, so two ids differing only in case make it throw.
    /// </summary>
    static readonly Lazy<IReadOnlyList<ModuleDescriptor>> Descriptors = new(() =>
        CreateAll(new ScanContext(McScanner.Signatures.SignatureDatabase.Empty, null, null))
            .Select(m => new ModuleDescriptor(
                m.Id, m.Name, m.Category, m.SeverityWeight,
                m is ScanModuleBase b && b.RequiresAdmin))
            .ToList());

    /// <summary>Catalog metadata, memoized.</summary>
    public static IReadOnlyList<ModuleDescriptor> Describe() => Descriptors.Value;

    /// <summary>id → severity weight lookup used to normalize per-module rough risk.</summary>
    public static IReadOnlyDictionary<string, int> Weights() =>
        Describe().ToDictionary(d => d.Id, d => d.SeverityWeight, StringComparer.OrdinalIgnoreCase);
}
