/*
 * Turns system-integrity readings collected elsewhere into findings and a text report, without
 * calling the OS itself. Evaluate is the main path. It parses the boot option string, decodes the
 * Code Integrity bit mask and the UAC values, and runs the VM text matcher. It then merges
 * evidence from the boot string, the Code Integrity mask, bcdedit and the kernel debugger flags
 * into at most one issue per category. Summarize reuses the same helpers to print every reading,
 * so a change to a decoder shows up in both outputs.
 */
using System.Text;
using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>
/// Sistem bütünlüğü / izlenebilirlik göstergelerini (BCD, Secure Boot, Code Integrity, VBS,
/// sürücü imzası, debugger, VM) yorumlayan saf mantık. OS'a özgü parçalar (WMI, WinAPI) ayrı
/// okuyucuda kalır; bu sınıf tam test edilebilirdir.
/// </summary>
public static class BootOptionsAnalyzer
{
    // SYSTEM_CODEINTEGRITY_INFORMATION.CodeIntegrityOptions: CODEINTEGRITY_OPTION_* bitleri.
    public const uint CodeIntegrityEnabled = 0x00000001;
    /// <summary>
    /// Each constant is one bit of the same mask, so several can be set together;
    /// DecodeCodeIntegrity and IsHvciRunning test them one at a time with a bitwise AND.
    /// </summary>
    public const uint CodeIntegrityTestSign = 0x00000002;
    public const uint CodeIntegrityUmciEnabled = 0x00000004;
    public const uint CodeIntegrityDebugMode = 0x00000080;
    public const uint CodeIntegrityHvciKmciEnabled = 0x00000400;
    public const uint CodeIntegrityHvciKmciAuditMode = 0x00000800;
    public const uint CodeIntegrityHvciKmciStrictMode = 0x00001000;
    public const uint CodeIntegrityHvciIumEnabled = 0x00002000;

    /// <summary>DeviceGuard Security Services (<c>SecurityServicesRunning</c>): 2 = HVCI.</summary>
    public const uint DeviceGuardServiceHvci = 2;

    /// <summary>
    /// SystemStartOptions dizgesini parçalara ayırır. <c>/</c> ön eki atılır, büyük/küçük harf
    /// yok sayılır; <c>DEBUG=PORT:COM1</c> gibi <c>=</c> içerenler baştaki jetonu korur.
    /// </summary>
    public static BootOptionFlags ParseSystemStartOptions(string options)
    {
        // A null string becomes empty and yields flags with no tokens. Splitting on all whitespace
        // with RemoveEmptyEntries means runs of spaces or line breaks produce no blank tokens.
        // Only leading slashes are stripped, so "/DEBUG=PORT:COM1" becomes "DEBUG=PORT:COM1". A
        // token made only of slashes is dropped by the Where.
        var tokens = (options ?? "")
            .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim().TrimStart('/'))
            .Where(t => t.Length > 0)
            .ToList();

        bool testSigning = false, noIntegrity = false, debug = false, safeBoot = false;
        foreach (var raw in tokens)
        {
            // The stored tokens keep their original casing; only this local copy is upper-cased,
            // so "testsigning" and "TESTSIGNING" match alike.
            var t = raw.ToUpperInvariant();
            // Each match continues to the next token, so a single token sets at most one flag.
            if (t == "TESTSIGNING") { testSigning = true; continue; }
            if (IsNoIntegrityToken(t)) { noIntegrity = true; continue; }
            // A bare "DEBUG" or "BOOTDEBUG" matches by equality, while "DEBUG=PORT:COM1" matches
            // by the "DEBUG=" prefix.
            if (t == "DEBUG" || t == "BOOTDEBUG" || t.StartsWith("DEBUG=", StringComparison.Ordinal))
            { debug = true; continue; }
            // This is a prefix match, so a token such as "SAFEBOOT:MINIMAL" also counts.
            if (t.StartsWith("SAFEBOOT", StringComparison.Ordinal)) safeBoot = true;
        }

        // The token list is passed on so that Evaluate can quote the exact offending tokens as
        // evidence.
        return new BootOptionFlags(testSigning, noIntegrity, debug, safeBoot, tokens);
    }

    /// <summary>
    /// Upper-cases on its own, so it works on the raw-cased tokens that Evaluate filters with it.
    /// </summary>
    public static bool IsNoIntegrityToken(string token)
    {
        var t = token.ToUpperInvariant();
        return t == "NOINTEGRITYCHECKS" || t == "DISABLE_INTEGRITY_CHECKS" || t == "DDISABLE_INTEGRITY_CHECKS";
    }

    /// <summary>
    /// Each flag is an independent AND against one bit. For example, options 0x3 gives Enabled and
    /// TestSign true and every other flag false. The raw value is kept for evidence strings.
    /// </summary>
    public static CodeIntegrityState DecodeCodeIntegrity(uint options) =>
        new(options,
            (options & CodeIntegrityEnabled) != 0,
            (options & CodeIntegrityTestSign) != 0,
            (options & CodeIntegrityDebugMode) != 0,
            (options & CodeIntegrityUmciEnabled) != 0,
            (options & CodeIntegrityHvciKmciEnabled) != 0,
            (options & CodeIntegrityHvciKmciAuditMode) != 0,
            (options & CodeIntegrityHvciKmciStrictMode) != 0,
            (options & CodeIntegrityHvciIumEnabled) != 0);

    /// <summary>
    /// UAC kayıt değerlerinden anlamlı durum. Değer yoksa Windows varsayılanı geçerlidir
    /// (EnableLUA yok → açık; ConsentPromptBehaviorAdmin yok → 5, PromptOnSecureDesktop yok → 1).
    /// </summary>
    public static UacState EvaluateUac(int? enableLua, int? consentPromptBehaviorAdmin, int? promptOnSecureDesktop)
    {
        // Only an explicit 0 counts. A null compared with 0 is false, so a missing registry value
        // never raises a flag.
        bool disabled = enableLua == 0;
        // Silent elevation is only reported while UAC is on. Example: enableLua null and consent 0
        // give Disabled false and SilentElevation true.
        bool silentElevation = !disabled && consentPromptBehaviorAdmin == 0;
        bool noSecureDesktop = promptOnSecureDesktop == 0;
        // Missing values print as "?", so the report tells "absent" apart from 0.
        string description =
            $"EnableLUA={Show(enableLua)}, ConsentPromptBehaviorAdmin={Show(consentPromptBehaviorAdmin)}, " +
            $"PromptOnSecureDesktop={Show(promptOnSecureDesktop)}";
        return new UacState(disabled, silentElevation, noSecureDesktop, description);
    }

    /// <summary>
    /// DMI/BIOS metinlerinden sanal makine zinciri. Hile sürücüleri sanal makinede bilerek
    /// görünmeyebilir; tespit edilirse sonuç şüpheli sayılmalıdır.
    /// </summary>
    public static string? DetectVirtualMachine(string? manufacturer, string? model, string? biosSerial, string? biosVersion)
    {
        // Nulls become empty strings so that Has and Contains never receive null.
        var m = manufacturer ?? "";
        var mo = model ?? "";
        // The four fields are joined into one blob, so most vendor names match in any field. The
        // Xen, Hyper-V and generic checks look only at the manufacturer or model.
        var blob = $"{m} | {mo} | {biosSerial ?? ""} | {biosVersion ?? ""}";

        // The first match wins. For example, the model "VMware Virtual Platform" returns "VMware"
        // before the generic "Virtual Platform" fallback below.
        if (Has(blob, "VMware")) return "VMware";
        if (Has(blob, "VirtualBox") || Has(blob, "VBOX") || Has(m, "innotek")) return "VirtualBox";
        if (Has(blob, "QEMU") || Has(blob, "Bochs")) return "QEMU";
        if (Has(blob, "KVM")) return "KVM";
        // Xen is matched on the manufacturer alone, or on "HVM domU" in the model.
        if (Has(m, "Xen") || mo.Contains("HVM domU", StringComparison.OrdinalIgnoreCase)) return "Xen";
        if (Has(blob, "Parallels")) return "Parallels";
        // Both conditions are required, so a Microsoft manufacturer with any other model does not
        // match here.
        if (m.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
            && mo.Contains("Virtual Machine", StringComparison.OrdinalIgnoreCase)) return "Hyper-V";
        if (Has(blob, "Amazon EC2")) return "Amazon EC2";
        if (Has(blob, "Google Compute Engine")) return "Google Compute Engine";
        if (Has(blob, "OpenStack")) return "OpenStack";
        // This is the fallback when the model names a virtual machine or platform but no vendor
        // matched earlier; it returns a generic label.
        if (mo.Contains("Virtual Machine", StringComparison.OrdinalIgnoreCase)
            || mo.Contains("Virtual Platform", StringComparison.OrdinalIgnoreCase)) return "Sanal makine";
        // Null means none of the texts matched.
        return null;
    }

    /// <summary>HVCI (Memory Integrity): DeviceGuard servislerinde HVCI çalışıyor ya da Code Integrity HVCI bitini gösteriyor.</summary>
    public static bool IsHvciRunning(SystemIntegrityState state)
    {
        // Either source is enough, and the DeviceGuard list is checked first.
        if (state.SecurityServicesRunning != null
            && state.SecurityServicesRunning.Contains(DeviceGuardServiceHvci))
            return true;
        // Falls back to the Code Integrity HVCI bit only when the mask was read.
        if (state.CodeIntegrityOptions is { } options)
            return (options & CodeIntegrityHvciKmciEnabled) != 0;
        // Returns false when neither reading exists, so "not running" and "unknown" coincide;
        // Summarize prints them together for that reason.
        return false;
    }

    /// <summary>
    /// Okunan değerleri bulgulara çevirir. Veri yoksa (null) o değer bulgu üretmez:
    /// "bulunamadı" ile "verimiz yok" ayrı şeylerdir.
    /// </summary>
    public static IReadOnlyList<IntegrityIssue> Evaluate(SystemIntegrityState state)
    {
        var issues = new List<IntegrityIssue>();
        // A null SystemStartOptions parses to all-false flags with no tokens.
        var flags = ParseSystemStartOptions(state.SystemStartOptions);
        // When the mask was not read, ci is null, so every later "ci is { ... }" pattern fails and
        // adds nothing.
        var ci = state.CodeIntegrityOptions is { } options ? DecodeCodeIntegrity(options) : null;
        // bcd may be null; the property patterns and "?." below skip it.
        var bcd = state.Bcd;

        // 1) Sürücü imza zorlaması yalnız CodeIntegrity değerinden güvenilir okunur.
        if (ci is { Enabled: false })
        {
            // Fires only when the mask was read and its Enabled bit is clear. Options 0x0 raises
            // the issue; a null mask raises none.
            issues.Add(new IntegrityIssue(
                "dse-disabled", Severity.High, "Sürücü imza zorlaması (DSE) devre dışı",
                "Code Integrity etkin değil: imzasız kernel sürücüleri yüklenebilir. Kernel seviyesinde çalışan hile sürücüleri için tipik ön koşuldur.",
                $"CodeIntegrityOptions=0x{ci.Options:X} ({ci.Describe()})"));
        }

        // 2) Test imzalama → kendi imzaladığı sürücü yüklenebilir.
        var testReasons = new List<string>();
        if (flags.TestSigning) testReasons.Add("SystemStartOptions: TESTSIGNING");
        if (ci is { TestSign: true }) testReasons.Add($"CodeIntegrityOptions=0x{ci.Options:X} (TESTSIGN)");
        if (bcd is { TestSigning: true }) testReasons.Add("bcdedit: testsigning=Yes");
        // Reasons from up to three sources merge into one issue, so the same condition seen in
        // several places is reported once.
        if (testReasons.Count > 0)
        {
            issues.Add(new IntegrityIssue(
                "testsigning", Severity.High, "Test imzalama modu (TESTSIGNING) etkin",
                "Windows test imzalı sürücüleri kabul ediyor. Kendi imzaladığı kernel sürücüsünü yükleyen hileler bu modu gerektirir; normal bir oyuncu sisteminde kapalı olmalıdır.",
                string.Join("; ", testReasons)));
        }

        // 3) Bütünlük denetimleri kapalı → imzasız sürücüye doğrudan hazırlık.
        var bypassReasons = new List<string>();
        if (flags.NoIntegrityChecks)
            bypassReasons.Add("SystemStartOptions: " + string.Join(" ", flags.Tokens.Where(BootOptionsAnalyzer.IsNoIntegrityToken)));
        if (bcd is { NoIntegrityChecks: true }) bypassReasons.Add("bcdedit: nointegritychecks=Yes");
        // "== true" is needed because "?." yields a bool?, and a null bcd must not count.
        if (bcd?.LoadOptionsDisableIntegrity == true)
            bypassReasons.Add($"bcdedit: loadoptions={bcd.LoadOptions}");
        if (bypassReasons.Count > 0)
        {
            issues.Add(new IntegrityIssue(
                "nointegritychecks", Severity.High, "Bütünlük denetimleri kapatılmış (NOINTEGRITYCHECKS)",
                "Önyükleme seçenekleri kernel bütünlük denetimlerini devre dışı bırakacak şekilde ayarlanmış; imzasız sürücü yüklemeye yönelik bir hazırlıktır.",
                string.Join("; ", bypassReasons)));
        }

        // 4) Kernel debug.
        var debugReasons = new List<string>();
        if (flags.Debug) debugReasons.Add("SystemStartOptions: DEBUG");
        if (bcd is { Debug: true }) debugReasons.Add("bcdedit: debug=Yes");
        // NotPresent is shown as 1 only when true, so null also shows 0. The "connected" note is
        // added only for an explicit false.
        if (state.KernelDebuggerEnabled == true)
            debugReasons.Add($"KernelDebuggerEnabled=1, KernelDebuggerNotPresent={(state.KernelDebuggerNotPresent == true ? 1 : 0)}" +
                             (state.KernelDebuggerNotPresent == false ? " (debugger bağlı)" : ""));
        if (ci is { DebugMode: true }) debugReasons.Add($"CodeIntegrityOptions=0x{ci.Options:X} (DEBUGMODE)");
        if (debugReasons.Count > 0)
        {
            issues.Add(new IntegrityIssue(
                "kernel-debug", Severity.Medium, "Kernel hata ayıklama (DEBUG) etkin",
                "Sistem kernel debug modunda açılmış. Kernel debugger, sürücü imza zorlamasını ve çekirdek korumalarını atlatmak için kullanılabilir.",
                string.Join("; ", debugReasons)));
        }

        // 5) VM bağlamı — kesin bulgu değil, şüphe çarpanı.
        var vm = DetectVirtualMachine(state.Manufacturer, state.Model, state.BiosSerial, state.BiosVersion);
        // Registry guest markers alone are enough. The title then falls back to a generic phrase
        // because vm is null.
        if (vm != null || state.VmRegistryMarkers.Count > 0)
        {
            var evidence = new StringBuilder();
            evidence.Append($"Üretici={state.Manufacturer ?? "?"}; Model={state.Model ?? "?"}; BIOS={state.BiosVersion ?? "?"}");
            if (state.VmRegistryMarkers.Count > 0)
                evidence.Append("; Misafir izleri: " + string.Join(", ", state.VmRegistryMarkers));
            issues.Add(new IntegrityIssue(
                "virtual-machine", Severity.Medium, "Sanal makine tespit edildi: " + (vm ?? "misafir sürücü izleri"),
                "Tarama bir sanal makinenin içinde çalışıyor. Oyun gerçek makinede, tarama sanal makinede yapılıyor olabilir; ekran paylaşımı kontrolünde kabul edilmemelidir.",
                evidence.ToString()));
        }

        // 6) Güvenlik sertleştirmesi kapalı (donanım destekliyorsa Windows varsayılanı açıktır).
        if (state.SecureBootEnabled == 0)
        {
            // Only an exact 0 fires; null (not UEFI, or unread) and other values produce nothing.
            issues.Add(new IntegrityIssue(
                "secure-boot-off", Severity.Low, "Secure Boot kapalı",
                "UEFI Secure Boot devre dışı; önyükleme zinciri doğrulanmıyor (bootkit / erken yüklenen sürücülere karşı koruma yok).",
                "UEFISecureBootEnabled=0"));
        }

        // Uses the same UAC evaluation that Summarize prints.
        var uac = EvaluateUac(state.EnableLua, state.ConsentPromptBehaviorAdmin, state.PromptOnSecureDesktop);
        // Disabled and SilentElevation cannot both be true, so at most one UAC issue is added.
        if (uac.Disabled)
        {
            issues.Add(new IntegrityIssue(
                "uac-disabled", Severity.Low, "UAC devre dışı (EnableLUA=0)",
                "Kullanıcı Hesabı Denetimi kapalı: her süreç onay istemeden tam yönetici yetkisiyle çalışır.",
                uac.Description));
        }
        else if (uac.SilentElevation)
        {
            issues.Add(new IntegrityIssue(
                "uac-silent", Severity.Low, "UAC onay istemi kapalı (sessiz yükseltme)",
                "ConsentPromptBehaviorAdmin=0: yönetici yükseltmeleri kullanıcıya sorulmadan onaylanıyor.",
                uac.Description));
        }

        // Issues appear in the numbered section order; the list is empty when nothing was found.
        return issues;
    }

    /// <summary>Okunan değerleri rapor için satır satır özetler.</summary>
    public static string Summarize(SystemIntegrityState state)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Yönetici (elevated): {(state.IsElevated ? "Evet" : "Hayır")}");
        sb.AppendLine($"Bütünlük seviyesi: {state.IntegrityLevel}");
        sb.AppendLine($"UAC: {EvaluateUac(state.EnableLua, state.ConsentPromptBehaviorAdmin, state.PromptOnSecureDesktop).Description}");
        // Maps 1 and 0 to text and null to "unknown"; any other value is printed raw.
        sb.AppendLine("Secure Boot: " + (state.SecureBootEnabled switch { 1 => "Açık", 0 => "Kapalı", null => "Bilinmiyor (UEFI değil ya da okunamadı)", _ => state.SecureBootEnabled.ToString() }));
        sb.AppendLine($"SystemStartOptions: {(string.IsNullOrWhiteSpace(state.SystemStartOptions) ? "(boş)" : state.SystemStartOptions.Trim())}");
        if (state.CodeIntegrityOptions is { } ci)
        {
            var d = DecodeCodeIntegrity(ci);
            sb.AppendLine($"Code Integrity: 0x{ci:X} ({d.Describe()})");
        }
        else sb.AppendLine("Code Integrity: okunamadı");
        // Enabled comes from the bool? itself; NotPresent prints 1 only when it is true.
        sb.AppendLine($"Kernel debugger: {(state.KernelDebuggerEnabled is { } en
            ? $"Enabled={(en ? 1 : 0)}, NotPresent={((state.KernelDebuggerNotPresent == true) ? 1 : 0)}" : "okunamadı")}");
        var bcd = state.Bcd;
        // The bcdedit line is printed only when the reading reports HasData; otherwise a fixed
        // message is printed instead.
        if (bcd != null && bcd.HasData)
            sb.AppendLine($"bcdedit: testsigning={Show(bcd.TestSigning)}, nointegritychecks={Show(bcd.NoIntegrityChecks)}, debug={Show(bcd.Debug)}, " +
                          $"hypervisorlaunchtype={bcd.HypervisorLaunchType ?? "-"}, loadoptions={bcd.LoadOptions ?? "-"}");
        else sb.AppendLine("bcdedit: çalıştırılmadı (yönetici yetkisi gerekir)");

        sb.AppendLine($"Hypervisor: {(state.HypervisorPresent is { } hyp ? (hyp ? "Var" : "Yok") : "Bilinmiyor")}");
        sb.AppendLine($"Üretici / Model: {state.Manufacturer ?? "?"} / {state.Model ?? "?"}");
        sb.AppendLine($"BIOS sürümü: {state.BiosVersion ?? "?"}");
        // A vendor found by the text matcher takes precedence over the registry markers.
        sb.AppendLine("Sanal makine: " + (DetectVirtualMachine(state.Manufacturer, state.Model, state.BiosSerial, state.BiosVersion) ?? (state.VmRegistryMarkers.Count > 0 ? "misafir izleri: " + string.Join(", ", state.VmRegistryMarkers) : "Hayır")));
        // Status codes 0 to 2 are mapped to text; other values print raw, and null prints
        // "unknown".
        sb.AppendLine("VBS: " + (state.VbsStatus switch { 0 => "Kapalı", 1 => "Etkin (çalışmıyor)", 2 => "Çalışıyor", _ => state.VbsStatus?.ToString() ?? "Bilinmiyor (DeviceGuard okunamadı)" }));
        sb.AppendLine($"Çalışan güvenlik servisleri: {ShowArray(state.SecurityServicesRunning)} (2 = HVCI)");
        // Append rather than AppendLine, so the report has no trailing newline.
        sb.Append($"HVCI (bellek bütünlüğü): {(IsHvciRunning(state) ? "Çalışıyor" : "Çalışmıyor / bilinmiyor")}");
        return sb.ToString();
    }

    /// <summary>
    /// Vendor names go through TextMatch.BoundaryContains, while the remaining VM checks use plain
    /// case-insensitive Contains.
    /// </summary>
    private static bool Has(string text, string needle) => TextMatch.BoundaryContains(text, needle, false, false);

    private static string Show(int? value) => value?.ToString() ?? "?";
    /// <summary>
    /// An unknown bool prints "-", whereas an unknown int prints "?".
    /// </summary>
    private static string Show(bool? value) => value is null ? "-" : (value == true ? "Yes" : "No");

    /// <summary>
    /// A null array prints "?" and an empty array prints "[]", so "unread" stays distinct from
    /// "none running".
    /// </summary>
    private static string ShowArray(uint[]? values) =>
        values == null ? "?" : "[" + string.Join(",", values) + "]";
}
