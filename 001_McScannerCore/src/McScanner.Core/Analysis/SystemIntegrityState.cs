using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>
/// PrivilegeModule'ün topladığı sistem bütünlüğü değerleri; <see cref="BootOptionsAnalyzer"/> yorumlar.
/// null = okunamadı (bulgu üretmez).
/// </summary>
public sealed class SystemIntegrityState
{
    public bool IsElevated { get; set; }
    public string IntegrityLevel { get; set; } = "Unknown";

    public int? EnableLua { get; set; }
    public int? ConsentPromptBehaviorAdmin { get; set; }
    public int? PromptOnSecureDesktop { get; set; }

    /// <summary>UEFISecureBootEnabled: 1 / 0 / null.</summary>
    public int? SecureBootEnabled { get; set; }
    public string? SystemStartOptions { get; set; }
    public uint? CodeIntegrityOptions { get; set; }
    public bool? KernelDebuggerEnabled { get; set; }
    public bool? KernelDebuggerNotPresent { get; set; }

    public List<string> VmRegistryMarkers { get; } = new();
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? BiosSerial { get; set; }
    public string? BiosVersion { get; set; }
    public bool? HypervisorPresent { get; set; }

    /// <summary>Win32_DeviceGuard.VirtualizationBasedSecurityStatus: 0 kapalı, 1 etkin, 2 çalışıyor.</summary>
    public uint? VbsStatus { get; set; }
    public uint[]? SecurityServicesRunning { get; set; }
    public uint[]? SecurityServicesConfigured { get; set; }

    /// <summary><c>bcdedit /enum {current}</c> çıktısı (yalnız yönetici olarak).</summary>
    public BcdInfo? Bcd { get; set; }
}

/// <summary><c>bcdedit /enum {current}</c> çıktısından okunan önyükleme seçenekleri; null = satır yok.</summary>
public sealed class BcdInfo
{
    public bool HasData { get; set; }
    public bool? TestSigning { get; set; }
    public bool? NoIntegrityChecks { get; set; }
    public bool? Debug { get; set; }
    public string? LoadOptions { get; set; }
    public bool LoadOptionsDisableIntegrity { get; set; }
    public string? HypervisorLaunchType { get; set; }
}

public sealed record IntegrityIssue(string Key, Severity Severity, string Title, string Description, string Raw);

public sealed record BootOptionFlags(bool TestSigning, bool NoIntegrityChecks, bool Debug, bool SafeBoot, IReadOnlyList<string> Tokens);

public sealed record CodeIntegrityState(
    uint Options,
    bool Enabled,
    bool TestSign,
    bool DebugMode,
    bool UmciEnabled,
    bool HvciKmciEnabled,
    bool HvciKmciAuditMode,
    bool HvciKmciStrictMode,
    bool HvciIumEnabled)
{
    /// <summary>Açık olan CI bitlerinin adları, ör. "ENABLED, TESTSIGN".</summary>
    public string Describe()
    {
        var names = new List<string>();
        if (Enabled) names.Add("ENABLED");
        if (TestSign) names.Add("TESTSIGN");
        if (UmciEnabled) names.Add("UMCI");
        if (DebugMode) names.Add("DEBUGMODE");
        if (HvciKmciEnabled) names.Add("HVCI_KMCI");
        if (HvciKmciAuditMode) names.Add("HVCI_KMCI_AUDIT");
        if (HvciKmciStrictMode) names.Add("HVCI_KMCI_STRICT");
        if (HvciIumEnabled) names.Add("HVCI_IUM");
        return names.Count == 0 ? "bit yok" : string.Join(", ", names);
    }
}

public sealed record UacState(bool Disabled, bool SilentElevation, bool NoSecureDesktop, string Description);
