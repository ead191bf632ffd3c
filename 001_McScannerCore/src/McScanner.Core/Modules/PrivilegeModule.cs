/*
 * Gathers privilege and system-integrity facts into one SystemIntegrityState and turns them into
 * findings. ExecuteAsync reads the integrity level, then runs CollectLocalState on a worker
 * thread, which fills the state from registry values, two NtQuerySystemInformation calls and three
 * WMI queries. Only when elevated does it also run bcdedit and parse the output into the same
 * state. BootOptionsAnalyzer.Evaluate then yields issues, each added as a finding with a registry
 * path and, for boot-option issues, the raw bcdedit text. AddSummary finishes with one
 * Clean-severity finding that describes the whole state.
 */
using System.Management;
using System.Runtime.InteropServices;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using Microsoft.Win32;
using Severity = McScanner.Signatures.Severity;

namespace McScanner.Core.Modules;

/// <summary>
/// M1 — Yetki ve sistem bütünlüğü denetimi. Toplananlar: yönetici yetkisi ve bütünlük seviyesi, UAC ayarları,
/// Secure Boot durumu, önyükleme seçenekleri (SystemStartOptions), NtQuerySystemInformation ile Code Integrity
/// ve çekirdek hata ayıklayıcı durumu, sanal makine misafir izleri, WMI üzerinden üretici/model, BIOS ve
/// VBS/HVCI bilgileri; yönetici olarak çalışılıyorsa bcdedit /enum {current} çıktısı. Değerlendirme sonucu
/// her sorun ayrı bir bulgu olarak, sistem durumu da bir özet bulgusu olarak eklenir.
/// </summary>
public sealed class PrivilegeModule : ScanModuleBase
{
    /// <summary>
    /// Information class numbers passed as the first argument to NtQuerySystemInformation through
    /// the two imports at the end of the class.
    /// </summary>
    private const int SystemKernelDebuggerInformation = 35;
    private const int SystemCodeIntegrityInformation = 103;

    private const string PoliciesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string SecureBootKey = @"SYSTEM\CurrentControlSet\Control\SecureBoot\State";
    private const string ControlKey = @"SYSTEM\CurrentControlSet\Control";

    // Sanal makine misafir sürücülerine ve araçlarına ait registry anahtarları.
    private static readonly (string Path, string Name)[] VmGuestMarkers =
    {
        (@"SYSTEM\CurrentControlSet\Services\VBoxGuest", "VBoxGuest (VirtualBox misafir sürücüsü)"),
        (@"SYSTEM\CurrentControlSet\Services\VBoxSF", "VBoxSF (VirtualBox paylaşılan klasörler)"),
        (@"SOFTWARE\Oracle\VirtualBox Guest Additions", "VirtualBox Guest Additions"),
        (@"SYSTEM\CurrentControlSet\Services\vmhgfs", "vmhgfs (VMware paylaşılan klasörler)"),
        (@"SYSTEM\CurrentControlSet\Services\vm3dmp", "vm3dmp (VMware SVGA misafir sürücüsü)"),
        (@"SOFTWARE\VMware, Inc.\VMware Tools", "VMware Tools"),
        (@"SYSTEM\CurrentControlSet\Services\prl_tg", "prl_tg (Parallels Tools)"),
        (@"SYSTEM\CurrentControlSet\Services\xenbus", "xenbus (Xen misafir sürücüsü)"),
    };

    public PrivilegeModule(ScanContext context) : base(context) { }

    public override string Id => "M1";
    public override string Name => "Yetki & Sistem Durumu";
    public override string Category => "Sistem Bütünlüğü";
    public override int SeverityWeight => 100;

    /// <summary>
    /// The module also runs unelevated; the bcdedit step that needs admin is skipped, and a
    /// diagnostic is reported in its place inside ExecuteAsync.
    /// </summary>
    public override bool RequiresAdmin => false;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // IsElevated is copied from the context first, because it decides below whether bcdedit
        // runs, and the summary shows it.
        var state = new SystemIntegrityState { IsElevated = Context.IsElevated };
        Try("bütünlük seviyesi", () => state.IntegrityLevel = PrivilegeInfo.IntegrityLevel());

        // Collection is synchronous registry, P/Invoke and WMI work, so it runs on the thread
        // pool. The token is checked again afterwards, since the collection itself only checks it
        // between groups of steps.
        await Task.Run(() => CollectLocalState(state, ct), ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // Stays null when not elevated or when bcdedit fails. Later code uses null to skip
        // attaching bcdedit output.
        string? bcdRaw = null;
        if (state.IsElevated)
        {
            bcdRaw = await CollectBcdEditAsync(state, ct).ConfigureAwait(false);
        }
        else
        {
            Diagnostic(
                "Yönetici yetkisi yok",
                $"Tarayıcı yükseltilmemiş çalışıyor (bütünlük seviyesi: {state.IntegrityLevel}). bcdedit, Prefetch, $MFT/USN, sürücü ve başka kullanıcılara ait süreç incelemeleri eksik kalır; uygulamayı yönetici olarak çalıştırın.");
        }
        ct.ThrowIfCancellationRequested();

        // Each issue becomes its own finding, and its Key decides which extra evidence is
        // attached.
        foreach (var issue in BootOptionsAnalyzer.Evaluate(state))
        {
            var evidence = new Evidence { Raw = issue.Raw };
            evidence.Extra["key"] = issue.Key;
            evidence.With("butunluk_seviyesi", state.IntegrityLevel);
            // Only boot-option issues carry the bcdedit text, capped at 4000 characters so the
            // evidence stays bounded.
            if (bcdRaw != null && issue.Key is "testsigning" or "nointegritychecks" or "kernel-debug")
            {
                evidence.Extra["bcdedit"] = PathUtil.Truncate(bcdRaw, 4000);
            }

            // Points to the registry location each kind of issue is read from. Issue keys not
            // listed here get no registry entry.
            if (issue.Key is "testsigning" or "nointegritychecks" or "kernel-debug")
            {
                evidence.With("registry", @"HKLM\SYSTEM\CurrentControlSet\Control\SystemStartOptions");
            }
            else if (issue.Key == "secure-boot-off")
            {
                evidence.With("registry", @"HKLM\SYSTEM\CurrentControlSet\Control\SecureBoot\State\UEFISecureBootEnabled");
            }
            else if (issue.Key is "uac-disabled" or "uac-silent")
            {
                evidence.With("registry", @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            }

            Add(new Finding
            {
                Severity = issue.Severity,
                Title = issue.Title,
                Description = issue.Description,
                Category = Category,
                Evidence = evidence,
            });
        }

        // The summary is added last, after every issue finding.
        AddSummary(state, bcdRaw);
    }

    private void AddSummary(SystemIntegrityState state, string? bcdRaw)
    {
        // Starts from the analyzer's text summary. Only when bcdedit succeeded, it appends the
        // trimmed bcdedit output under a header, capped at 6000 characters.
        var summary = BootOptionsAnalyzer.Summarize(state);
        if (bcdRaw != null)
        {
            summary += $"{Environment.NewLine}{Environment.NewLine}--- bcdedit /enum {{current}} ---{Environment.NewLine}" +
                       PathUtil.Truncate(bcdRaw.Trim(), 6000);
        }

        bool hvci = BootOptionsAnalyzer.IsHvciRunning(state);
        var evidence = new Evidence { Raw = summary };
        evidence.Extra["key"] = "system-state-summary";
        // The description below reads these labels back from Extra, so these With calls must run
        // before the Finding is built. Unknown values map to Bilinmiyor: SecureBootEnabled null or
        // 5 gives Bilinmiyor. CodeIntegrityOptions 1024 is rendered as 0x400.
        evidence
            .With("yonetici", state.IsElevated ? "Evet" : "Hayır")
            .With("butunluk_seviyesi", state.IntegrityLevel)
            .With("secure_boot", state.SecureBootEnabled switch { 1 => "Açık", 0 => "Kapalı", _ => "Bilinmiyor" })
            .With("hypervisor", state.HypervisorPresent is { } hv ? hv ? "Var" : "Yok" : "Bilinmiyor")
            .With("vbs", state.VbsStatus is { } vbs ? vbs switch { 0 => "Kapalı", 1 => "Etkin (çalışmıyor)", 2 => "Çalışıyor", _ => "Bilinmiyor" } : "Bilinmiyor")
            .With("hvci", hvci ? "Çalışıyor" : "Çalışmıyor / bilinmiyor")
            .With("code_integrity", state.CodeIntegrityOptions is { } ci ? $"0x{ci:X}" : null!)
            .With("uretici_model", $"{state.Manufacturer ?? "?"} / {state.Model ?? "?"}");

        // Clean severity marks this finding as a state report, while the problems were already
        // added as separate findings above.
        Add(new Finding
        {
            Severity = Severity.Clean,
            Title = "Sistem güvenlik durumu özeti",
            Description = $"Yönetici: {(state.IsElevated ? "evet" : "hayır")}, bütünlük seviyesi: {state.IntegrityLevel}, " +
                          $"Secure Boot: {evidence.Extra["secure_boot"]}, hypervisor: {evidence.Extra["hypervisor"]}, " +
                          $"VBS: {evidence.Extra["vbs"]}, HVCI: {evidence.Extra["hvci"]}. Ayrıntılar ham veride.",
            Category = Category,
            Evidence = evidence,
        });
    }

    private void CollectLocalState(SystemIntegrityState state, CancellationToken ct)
    {
        // Each source sits in its own labelled Try step, so the fields a step fills stay null if
        // that step does not complete.
        Try("UAC ayarları (registry)", () =>
        {
            using var key = Registry.LocalMachine?.OpenSubKey(PoliciesKey);
            // A missing policy key leaves all three UAC values null rather than zero.
            if (key is null) return;
            state.EnableLua = ToInt(key.GetValue("EnableLUA"));
            state.ConsentPromptBehaviorAdmin = ToInt(key.GetValue("ConsentPromptBehaviorAdmin"));
            state.PromptOnSecureDesktop = ToInt(key.GetValue("PromptOnSecureDesktop"));
        });

        Try("Secure Boot durumu (registry)", () =>
        {
            using var key = Registry.LocalMachine?.OpenSubKey(SecureBootKey);
            // A missing State key yields null, kept distinct from 0 so the summary can say unknown
            // instead of off.
            state.SecureBootEnabled = key is null ? null : ToInt(key.GetValue("UEFISecureBootEnabled"));
        });

        Try("önyükleme seçenekleri (SystemStartOptions)", () =>
        {
            using var key = Registry.LocalMachine?.OpenSubKey(ControlKey);
            // A value that is not a string comes out as null through the as cast.
            state.SystemStartOptions = key?.GetValue("SystemStartOptions") as string;
        });

        // Cancellation is checked between groups of steps and outside any Try step.
        ct.ThrowIfCancellationRequested();

        Try("Code Integrity durumu", () =>
        {
            // The structure's first field must hold its own size before the call: 8 bytes for two
            // uints.
            var info = new SYSTEM_CODEINTEGRITY_INFORMATION { Length = (uint)Marshal.SizeOf<SYSTEM_CODEINTEGRITY_INFORMATION>() };
            int status = NtQueryCodeIntegrity(SystemCodeIntegrityInformation, ref info, (int)info.Length, out _);
            // A nonzero NTSTATUS becomes an exception carrying the status in hex. The throw comes
            // before the assignment, so CodeIntegrityOptions is never set from that call.
            if (status != 0)
            {
                throw new InvalidOperationException($"NtQuerySystemInformation(SystemCodeIntegrityInformation) NTSTATUS=0x{status:X8}");
            }
            state.CodeIntegrityOptions = info.CodeIntegrityOptions;
        });

        Try("kernel debugger durumu", () =>
        {
            var info = new SYSTEM_KERNEL_DEBUGGER_INFORMATION();
            int status = NtQueryKernelDebugger(
                SystemKernelDebuggerInformation,
                ref info,
                Marshal.SizeOf<SYSTEM_KERNEL_DEBUGGER_INFORMATION>(),
                out _);
            if (status != 0)
            {
                throw new InvalidOperationException($"NtQuerySystemInformation(SystemKernelDebuggerInformation) NTSTATUS=0x{status:X8}");
            }
            // The native fields are single bytes, so any nonzero byte counts as true.
            state.KernelDebuggerEnabled = info.KernelDebuggerEnabled != 0;
            state.KernelDebuggerNotPresent = info.KernelDebuggerNotPresent != 0;
        });

        Try("sanal makine misafir izleri (registry)", () =>
        {
            // Only the existence of each key is tested. The friendly name of every key that opens
            // is recorded, in table order.
            foreach (var (path, name) in VmGuestMarkers)
            {
                using var key = Registry.LocalMachine?.OpenSubKey(path);
                if (key is not null)
                {
                    state.VmRegistryMarkers.Add(name);
                }
            }
        });

        ct.ThrowIfCancellationRequested();

        Try("WMI Win32_ComputerSystem", () =>
        {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model, HypervisorPresent FROM Win32_ComputerSystem")
            {
                Options = { Timeout = TimeSpan.FromSeconds(10) },
            };
            using var results = searcher.Get();
            // If several instances come back, the last one's values remain. HypervisorPresent is
            // set only when WMI returns a bool; otherwise it stays unknown.
            foreach (var obj in results)
            {
                using (obj)
                {
                    state.Manufacturer = obj["Manufacturer"] as string;
                    state.Model = obj["Model"] as string;
                    if (obj["HypervisorPresent"] is bool hv)
                    {
                        state.HypervisorPresent = hv;
                    }
                }
            }
        });

        ct.ThrowIfCancellationRequested();

        Try("WMI Win32_BIOS", () =>
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber, SMBIOSBIOSVersion, Version FROM Win32_BIOS")
            {
                Options = { Timeout = TimeSpan.FromSeconds(10) },
            };
            using var results = searcher.Get();
            foreach (var obj in results)
            {
                using (obj)
                {
                    state.BiosSerial = obj["SerialNumber"] as string;
                    var smbios = obj["SMBIOSBIOSVersion"] as string;
                    var version = obj["Version"] as string;
                    // Empty or whitespace parts are dropped before joining. SMBIOS 1.20 with a
                    // null Version gives 1.20, and both present give 1.20 / A1.
                    state.BiosVersion = string.Join(" / ", new[] { smbios, version }.Where(v => !string.IsNullOrWhiteSpace(v)));
                }
            }
        });

        ct.ThrowIfCancellationRequested();

        Try("WMI DeviceGuard (VBS/HVCI)", () =>
        {
            // The VBS data lives in its own WMI namespace, so this query builds an explicit scope
            // for it.
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\DeviceGuard");
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_DeviceGuard"))
            {
                Options = { Timeout = TimeSpan.FromSeconds(10) },
            };
            using var results = searcher.Get();
            foreach (var obj in results)
            {
                using (obj)
                {
                    // VbsStatus is set only when the property is present. Both service arrays are
                    // overwritten for each returned instance, possibly with null.
                    if (obj["VirtualizationBasedSecurityStatus"] is { } vbs)
                    {
                        state.VbsStatus = Convert.ToUInt32(vbs);
                    }
                    state.SecurityServicesRunning = ToUIntArray(obj["SecurityServicesRunning"]);
                    state.SecurityServicesConfigured = ToUIntArray(obj["SecurityServicesConfigured"]);
                }
            }
        });
    }

    private async Task<string?> CollectBcdEditAsync(SystemIntegrityState state, CancellationToken ct)
    {
        // Builds the full path from the system directory instead of relying on a PATH lookup.
        string executable = Path.Combine(Environment.SystemDirectory, "bcdedit.exe");
        try
        {
            // Runs with a 15-second limit and the scan's token.
            var (exitCode, stdout, stderr) = await CommandRunner.RunAsync(executable, "/enum {current}", TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
            // A nonzero exit or empty output counts as failure. Stderr and stdout are joined,
            // trimmed and cut to 500 characters for the diagnostic, and null is returned.
            if (exitCode != 0 || string.IsNullOrWhiteSpace(stdout))
            {
                Diagnostic("bcdedit çalıştırılamadı", $"Çıkış kodu {exitCode}. {PathUtil.Truncate((stderr + " " + stdout).Trim(), 500)}", executable);
                return null;
            }

            // The parsed result is stored in state before ExecuteAsync calls BootOptionsAnalyzer,
            // and the raw text is returned for evidence and the summary.
            state.Bcd = BcdEditParser.Parse(stdout);
            return stdout;
        }
        catch (Exception ex) when (IsBenign(ex))
        {
            // Only exceptions that IsBenign accepts become a diagnostic; any other exception
            // leaves this method.
            Diagnostic("bcdedit çalıştırılamadı", Describe(ex), executable);
            return null;
        }
    }

    /// <summary>
    /// Normalizes registry values of varied types to int, with null for anything unrecognized. A
    /// binary value {1,0,0,0} gives 1 from its first byte only, "5" gives 5, and an empty array or
    /// "abc" gives null. A uint or long outside int range is cut down by the cast.
    /// </summary>
    private static int? ToInt(object? value) => value switch
    {
        int i => i,
        uint u => (int)u,
        long l => (int)l,
        byte[] b when b.Length >= 1 => b[0],
        string s when int.TryParse(s, out var i) => i,
        _ => null,
    };

    /// <summary>
    /// Converts a WMI array property element by element. A non-array value, including null, gives
    /// null, and an empty array gives an empty result.
    /// </summary>
    private static uint[]? ToUIntArray(object? value)
    {
        if (value is not Array array) return null;
        var result = new uint[array.Length];
        for (int i = 0; i < array.Length; i++)
        {
            result[i] = Convert.ToUInt32(array.GetValue(i)!);
        }
        return result;
    }

    /// <summary>
    /// Sequential layout matches the buffer that NtQuerySystemInformation fills: Length, then the
    /// options flags, 8 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_CODEINTEGRITY_INFORMATION
    {
        public uint Length;
        public uint CodeIntegrityOptions;
    }

    /// <summary>
    /// Two one-byte flags, 2 bytes in all; Marshal.SizeOf of this struct is passed as the buffer
    /// length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_KERNEL_DEBUGGER_INFORMATION
    {
        public byte KernelDebuggerEnabled;
        public byte KernelDebuggerNotPresent;
    }

    /// <summary>
    /// Both imports bind the same ntdll export with different ref struct types, so each query gets
    /// a typed buffer. The return value is the NTSTATUS, which is 0 on success.
    /// </summary>
    [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation", ExactSpelling = true)]
    private static extern int NtQueryCodeIntegrity(
        int systemInformationClass,
        ref SYSTEM_CODEINTEGRITY_INFORMATION information,
        int length,
        out int returnLength);

    [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation", ExactSpelling = true)]
    private static extern int NtQueryKernelDebugger(
        int systemInformationClass,
        ref SYSTEM_KERNEL_DEBUGGER_INFORMATION information,
        int length,
        out int returnLength);
}
