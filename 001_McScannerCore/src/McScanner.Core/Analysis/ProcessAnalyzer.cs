/*
 * Turns one running process into zero or more findings, judging it by its name, whether its image
 * file still exists, its Authenticode state, the zone its path falls in and, for Java, the process
 * that started it. Evaluate is the entry point. It runs each check on its own and adds every
 * ProcessVerdict that fires to one list, so a single process can collect several findings.
 * EvaluateSignature, HasDoubleExtension, IsTyposquat, IsSystemProcessName and EvaluateJavaParent
 * do the individual checks. BuildRaw separately formats the evidence line shown with the process.
 * The only shared state is the read-only name sets, so calls need no particular order.
 */
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Analysis;

public static class ProcessAnalyzer
{
    /// <summary>
    /// Each verdict carries one of these codes. CodeUntrusted is used at both Medium and Low
    /// severity, and CodeJavaParent covers both an exited parent and an unexpected one.
    /// </summary>
    public const string CodeDeletedImage = "deleted-image";
    public const string CodeInvalidSignature = "signature-invalid";
    public const string CodeUnsigned = "unsigned";
    public const string CodeUntrusted = "signature-untrusted";
    public const string CodeDoubleExtension = "double-extension";
    public const string CodeMasquerade = "system-name-masquerade";
    public const string CodeTyposquat = "system-name-typosquat";
    public const string CodeJavaParent = "java-parent";

    // Raporlanan komut satırı çok uzunsa keseriz — çıktı okunabilirliği için üst sınır.
    private const int MaxCommandLineInRaw = 4000;

    /// <summary>
    /// Entries include ".exe" and are matched case-insensitively against the trimmed name. A match
    /// alone is no finding: Evaluate reports it only when the path's zone is not Windows.
    /// </summary>
    private static readonly HashSet<string> SystemNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost.exe", "csrss.exe", "lsass.exe", "smss.exe", "wininit.exe", "winlogon.exe",
        "services.exe", "spoolsv.exe", "dwm.exe", "conhost.exe", "taskhostw.exe", "sihost.exe",
        "fontdrvhost.exe", "ctfmon.exe", "runtimebroker.exe", "dllhost.exe", "rundll32.exe",
        "explorer.exe", "searchindexer.exe", "audiodg.exe", "lsaiso.exe", "wudfhost.exe",
        "taskmgr.exe", "userinit.exe", "logonui.exe", "smartscreen.exe", "wmiprvse.exe",
        "securityhealthservice.exe",
    };

    // Sıklıkla kullanılan ama gerçekte Windows'a ait olmayan, sistem süreç adlarını taklit eden adlar.
    private static readonly HashSet<string> TyposquatNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "svch0st.exe", "svhost.exe", "scvhost.exe", "svchosts.exe", "svchost32.exe", "svchostt.exe",
        "csrs.exe", "cssrs.exe", "csrss32.exe",
        "lsas.exe", "lsass32.exe", "isass.exe", "lssas.exe",
        "expl0rer.exe", "explorer32.exe", "exp1orer.exe",
        "winlogin.exe", "win1ogon.exe", "taskhost32.exe", "dllhost32.exe", "rundl32.exe", "rundll.exe",
        "conhost32.exe", "smss32.exe", "spoolsvc.exe",
    };

    // Yürütülebilir uzantılar ve bunları gizleyen masum görünümlü uzantılar (belge, görsel,
    // medya, arşiv, jar).
    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".scr", ".com", ".pif", ".bat", ".cmd",
    };

    /// <summary>
    /// Only checked for the extension that sits directly before an executable one. For example,
    /// ".jar" counts in "mod.jar.exe".
    /// </summary>
    private static readonly HashSet<string> DecoyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf",
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".mp3", ".mp4", ".avi", ".mkv", ".mov", ".wav",
        ".zip", ".rar", ".7z", ".jar",
    };

    /// <summary>
    /// Null or whitespace-only input returns false before trimming. After that the match is exact,
    /// so " SVCHOST.EXE " matches.
    /// </summary>
    public static bool IsSystemProcessName(string name)
        => !string.IsNullOrWhiteSpace(name) && SystemNames.Contains(name.Trim());

    /// <summary>
    /// This is a fixed-list lookup, not a spelling-distance test. "svch0st.exe" matches, but
    /// "svch00st.exe" does not.
    /// </summary>
    public static bool IsTyposquat(string name)
        => !string.IsNullOrWhiteSpace(name) && TyposquatNames.Contains(name.Trim());

    public static bool HasDoubleExtension(string fileName)
    {
        // Trace for "invoice.pdf .exe": last is ".exe", the stem "invoice.pdf " is trimmed to
        // "invoice.pdf", and decoy ".pdf" gives true. For "report.exe" the decoy is empty, which
        // gives false.
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        var name = fileName.Trim();
        // Path.GetExtension returns an empty string for a name with no extension. That value is
        // not in the set, so such names stop here.
        var last = Path.GetExtension(name);
        if (!ExecutableExtensions.Contains(last)) return false;
        // Slicing off the executable extension leaves the stem. Trailing spaces, dots, no-break
        // spaces and underscores are then stripped, so padded names like "photo.jpg__.scr" still
        // expose ".jpg".
        var stem = name[..^last.Length].TrimEnd(' ', '.', '\u00A0', '_');
        var decoy = Path.GetExtension(stem);
        // The length check rejects an empty or bare-dot extension before the decoy set lookup.
        return decoy.Length > 1 && DecoyExtensions.Contains(decoy);
    }

    /// <summary>
    /// Exact parent names accepted for a Java process: shells, terminals, IDEs, Java itself, and
    /// service hosts such as services.exe and svchost.exe.
    /// </summary>
    private static readonly HashSet<string> KnownJavaParentNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "cmd.exe", "powershell.exe", "pwsh.exe", "conhost.exe", "windowsterminal.exe",
        "openconsole.exe", "wt.exe", "java.exe", "javaw.exe", "bash.exe", "sh.exe", "git-bash.exe",
        "mintty.exe", "idea64.exe", "idea.exe", "eclipse.exe", "code.exe", "devenv.exe",
        "netbeans64.exe", "netbeans.exe", "services.exe", "svchost.exe", "taskeng.exe", "steam.exe",
        "electron.exe",
    };

    // explorer/cmd gibi tam adlar dışında çoğu Minecraft istemcisi ve yaygın oyun
    // başlatıcıları. Adlandırma standardı olmayan toplulukları karşılamak için
    // ad içinde geçen bu belirteçler de bilinen üst süreç sayılır.
    private static readonly string[] KnownJavaParentTokens =
    {
        "launcher", "minecraft", "lunar", "badlion", "feather", "curseforge", "overwolf", "prism",
        "multimc", "polymc", "pollymc", "atlauncher", "gdlauncher", "modrinth", "tlauncher",
        "technic", "ftb", "labymod", "sklauncher", "salwyrr", "hmcl", "pcl2", "bakaxl", "gradle",
        "intellij",
    };

    /// <summary>
    /// An exact match on the list returns true first. Otherwise any token found anywhere in the
    /// name, ignoring case, is enough. For example, "MyLauncher.exe" matches "launcher" and
    /// "PrismLauncher.exe" matches "prism".
    /// </summary>
    public static bool IsKnownJavaParent(string parentName)
    {
        if (string.IsNullOrWhiteSpace(parentName)) return false;
        var name = parentName.Trim();
        if (KnownJavaParentNames.Contains(name)) return true;
        foreach (var token in KnownJavaParentTokens)
            if (name.Contains(token, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Konum bölgesinin insana okunur adı — rapor ve gerekçe cümlelerinde kullanılır.</summary>
    public static string ZoneLabel(PathZone zone) => zone switch
    {
        PathZone.Windows => "Windows",
        PathZone.ProgramFiles => "Program Files",
        PathZone.ProgramData => "ProgramData",
        PathZone.Temp => "Temp",
        PathZone.Downloads => "İndirilenler",
        PathZone.Desktop => "Masaüstü",
        PathZone.Documents => "Belgeler",
        PathZone.AppData => "AppData",
        PathZone.UserProfile => "Kullanıcı profili",
        _ => "Diğer konum",
    };

    // Bir bölgedeki imzasız süreç ne kadar şüpheli. Temp/Downloads/Masaüstü gibi bırakma
    // noktaları oyun hilesi yükleyicilerinin dolduğu yerdir — düz imzasızlık bile dikkat eder.
    public static Severity UnsignedSeverity(PathZone zone) => zone switch
    {
        PathZone.Temp or PathZone.Downloads or PathZone.Desktop => Severity.High,
        PathZone.ProgramData or PathZone.Documents or PathZone.AppData or PathZone.UserProfile => Severity.Medium,
        _ => Severity.Low,
    };

    /// <summary>
    /// Çalıştırılabilir dosyanın Authenticode durumundan tek bulgu üretir.
    /// Invalid imza dosyanın değiştirildiğine işaret eder; Unsigned konuma göre ağırlaşır;
    /// Untrusted, imzalayan güvenilir listedeyse düşük seviyede gösterilir.
    /// </summary>
    public static ProcessVerdict? EvaluateSignature(string processName, SignatureInfo signature, PathZone zone, bool trustedSigner)
    {
        // Only Invalid, Untrusted and Unsigned produce a verdict. Any other state falls through to
        // the null return, which Evaluate skips.
        switch (signature.State)
        {
            case SignatureState.Invalid:
                return new ProcessVerdict(CodeInvalidSignature, Severity.High,
                    "Geçersiz dijital imza: " + processName,
                    "Dosyanın Authenticode imzası doğrulanamadı; imzalandıktan sonra değiştirilmiş (yamalanmış) ya da bozulmuş olabilir.");

            case SignatureState.Untrusted:
                // trustedSigner comes from the caller. It only lowers the severity from Medium to
                // Low; the code stays CodeUntrusted in both cases.
                if (!trustedSigner)
                {
                    return new ProcessVerdict(CodeUntrusted, Severity.Medium,
                        "Güvenilmeyen sertifikayla imzalı süreç: " + processName,
                        "Dosya güvenilir bir köke bağlanmayan (kendinden imzalı olabilir) bir sertifikayla imzalanmış: " + (signature.Signer ?? "imzalayan okunamadı") + ".");
                }
                return new ProcessVerdict(CodeUntrusted, Severity.Low,
                    "Sertifika zinciri doğrulanamadı: " + processName,
                    $"İmzalayan adı ({signature.Signer}) güvenilir listede, ancak sertifika zinciri çevrimdışı doğrulanamadı. Ad taklit edilmiş olabilir; elle kontrol edin.");

            case SignatureState.Unsigned:
            {
                // Severity follows the zone. Downloads gives High with the drop-location hint,
                // AppData gives Medium, and Windows or Program Files give Low.
                var severity = UnsignedSeverity(zone);
                var zoneLabel = ZoneLabel(zone);
                // The hint is keyed on severity, not zone, so it stays correct only while it
                // matches the mapping in UnsignedSeverity.
                var hint = severity switch
                {
                    Severity.High => "Temp / İndirilenler / Masaüstü gibi bırakma konumlarından çalışan imzasız dosyalar hile yükleyicilerinde sık görülür.",
                    Severity.Medium => "Kullanıcının yazabildiği bir konumdan çalışan imzasız dosya.",
                    _ => "İmzasız dosya; konumu düşük riskli.",
                };
                return new ProcessVerdict(CodeUnsigned, severity,
                    $"İmzasız süreç ({zoneLabel}): " + processName,
                    "Çalışan dosyanın dijital imzası yok. " + hint);
            }
        }
        return null;
    }

    /// <summary>
    /// Java sürecini üst sürecine göre değerlendirir: artık çalışmayan (yetim) bir üst süreç
    /// ya da bilinen bir başlatıcı listesinde olmayan, şüpheli bir üst süreç.
    /// </summary>
    public static ProcessVerdict? EvaluateJavaParent(ProcessInfo process, ProcessInfo? parent)
    {
        // A ParentPid of zero or below means there is no parent to judge. It returns null before
        // the null-parent check, so no exited-parent finding is made.
        if (process.ParentPid <= 0) return null;
        // A non-positive ParentPid was already excluded, so a null parent here means the recorded
        // parent could not be resolved. It is reported as having exited, at Info level only.
        if (parent == null)
        {
            return new ProcessVerdict(CodeJavaParent, Severity.Info,
                "Java sürecinin üst süreci artık çalışmıyor: " + process.Name,
                $"Üst süreç (PID {process.ParentPid}) sonlanmış; oyunun hangi başlatıcıyla açıldığı doğrulanamıyor.");
        }
        // A recognised parent gives no finding. Anything else gives an Info verdict naming both
        // processes with their PIDs.
        if (IsKnownJavaParent(parent.Name)) return null;
        return new ProcessVerdict(CodeJavaParent, Severity.Info,
            "Java beklenmeyen bir üst süreçten başlatılmış: " + parent.Name,
            $"{process.Name} (PID {process.Pid}) bilinen bir başlatıcı, kabuk ya da IDE yerine {parent.Name} (PID {parent.Pid}) tarafından başlatılmış.");
    }

    /// <summary>Bir sürecin ve imzasının ürettiği tüm bulgular.</summary>
    public static IReadOnlyList<ProcessVerdict> Evaluate(
        ProcessInfo process, SignatureInfo signature, PathZone zone,
        FilePresence presence = FilePresence.Exists, bool trustedSigner = false, bool whitelisted = false,
        ProcessInfo? parent = null, bool isJava = false)
    {
        // Checks below add to this list independently. For example, a process whose image is
        // missing and whose name is a typosquat gets both verdicts.
        var result = new List<ProcessVerdict>();
        var name = process.Name;
        // Without a path, the deleted-image, signature and masquerade checks are skipped. The
        // name-based double-extension and typosquat checks still run.
        var hasPath = !string.IsNullOrWhiteSpace(process.Path);

        // Dosya yoksa bu istisnai olgunun kendisi bir bulgudur; imza denetimi anlamsız olur.
        if (hasPath && presence == FilePresence.Missing)
            result.Add(new ProcessVerdict(CodeDeletedImage, Severity.High,
                "Diskte bulunmayan dosyadan çalışan süreç: " + name,
                "Süreç çalışıyor ancak çalıştırılabilir dosyası kayıtlı yolunda yok; başlatıldıktan sonra silinmiş, taşınmış ya da yeniden adlandırılmış."));

        // The signature is judged only when the file exists and the process is not whitelisted.
        // Missing or any other presence value skips this check.
        if (hasPath && presence == FilePresence.Exists && !whitelisted)
        {
            var sig = EvaluateSignature(name, signature, zone, trustedSigner);
            if (sig != null) result.Add(sig);
        }

        // The double-extension test runs on the process name, not the full path.
        if (HasDoubleExtension(name))
            result.Add(new ProcessVerdict(CodeDoubleExtension, Severity.High,
                "Çift uzantılı çalıştırılabilir: " + name,
                "Dosya adı belge/arşiv/jar gibi görünüp çalıştırılabilir uzantıyla bitiyor; kullanıcıyı yanıltmak için kullanılan bir gizleme yöntemi."));

        // Because of the else-if, a name yields at most one of the typosquat and masquerade
        // findings, with typosquat taking priority.
        if (IsTyposquat(name))
        {
            result.Add(new ProcessVerdict(CodeTyposquat, Severity.High,
                "Sistem süreci adını taklit eden süreç: " + name,
                "Süreç adı bir Windows sistem sürecinin yanlış yazılmış hâli; meşru yazılımlar bu adı kullanmaz."));
        }
        else if (hasPath && IsSystemProcessName(name) && zone != PathZone.Windows)
        {
            // The finding drops to Medium only when the signature is valid and the signer is
            // trusted. For example, a validly signed svchost.exe from a trusted signer running in
            // AppData is Medium, while an unsigned one there is High.
            var trusted = signature.IsValid && trustedSigner;
            result.Add(new ProcessVerdict(CodeMasquerade, trusted ? Severity.Medium : Severity.High,
                "Sistem süreci adı Windows dizini dışında çalışıyor: " + name,
                trusted
                    ? $"Dosya geçerli imzalı ({signature.Signer}) ancak {ZoneLabel(zone)} konumundan çalışıyor; sistem ikilisinin kopyalanıp başka yerden çalıştırılması olağan değildir."
                    : name + " adı Windows'a ait bir sürece ait, fakat dosya " + ZoneLabel(zone) + " konumunda ve güvenilir imzası yok."));
        }

        // The caller decides whether the process is Java. Parent checks run only for those
        // processes.
        if (isJava)
        {
            var jp = EvaluateJavaParent(process, parent);
            if (jp != null) result.Add(jp);
        }

        return result;
    }

    /// <summary>Süreç satırının "gördüğün kanıt" metni.</summary>
    public static string BuildRaw(ProcessInfo process, ProcessInfo? parent)
    {
        // A missing command line becomes a placeholder before truncation, so the placeholder is
        // never cut.
        var line = string.IsNullOrEmpty(process.CommandLine) ? "(komut satırı yok)" : process.CommandLine;
        // A 5000-character command line is cut to its first 4000 characters plus an ellipsis,
        // giving 4001 characters.
        if (line.Length > MaxCommandLineInRaw) line = line[..MaxCommandLineInRaw] + "…";
        // Fields are joined with " | ". Without a resolved parent, the raw ParentPid is shown with
        // a not-running note. A null start time or user prints "?".
        return string.Join(" | ", new[]
        {
            process.Name,
            string.IsNullOrEmpty(process.Path) ? "(yol yok)" : process.Path!,
            line,
            parent != null ? $"üst: {parent.Pid} {parent.Name}" : $"üst: {process.ParentPid} (çalışmıyor/bilinmiyor)",
            "başlangıç: " + (process.StartTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "?"),
            "kullanıcı: " + (process.User ?? "?"),
            "oturum: " + process.SessionId,
        });
    }
}
