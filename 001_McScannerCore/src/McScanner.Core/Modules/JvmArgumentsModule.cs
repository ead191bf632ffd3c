/*
 * Inspects running Java processes and persistent JVM option settings for agents, debugging
 * libraries and attach activity, and reports each finding through the base class's Add,
 * AddSignature and Diagnostic calls. ExecuteAsync gets the process list once from the context and
 * analyses each Java process's command line and loaded modules. It then checks the registry option
 * variables and the named pipes, and finally scans the same list for attach tools. Command-line
 * parsing is left to JvmArgAnalyzer, and each flag it returns is matched against JavaAgent
 * signatures. When no signature matches, the flag's own severity and text are used.
 */
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Modules;

/// <summary>
/// M4 — JVM argümanları ve bayraklar.
/// Çalışan Java süreçlerinin komut satırını okur; her -javaagent: bayrağının menşeini (hangi
/// dosyadan geldiğini) çözer ve bilinen hile ajanı imzalarıyla eşleştirir.
/// Ayrıca: JAVA_TOOL_OPTIONS / _JAVA_OPTIONS / JDK_JAVA_OPTIONS, sınıf yolunda hile izi,
/// jcmd/jstack/jmap + etkin attach pipe'ları (dynamic attach ile enjeksiyon).
/// </summary>
public sealed class JvmArgumentsModule : ScanModuleBase
{
    public JvmArgumentsModule(ScanContext context) : base(context) { }

    public override string Id => "M4";
    public override string Name => "JVM Argümanları";
    public override string Category => "JVM";

    /// <summary>
    /// Compared without regard to case against each process's NameWithoutExtension at the end of
    /// ExecuteAsync.
    /// </summary>
    private static readonly string[] AttachTools =
        ["jcmd", "jstack", "jmap", "jinfo", "jconsole", "jdb", "jhsdb", "visualvm"];

    /// <summary>
    /// Each is looked up under both the user and the machine environment keys in CheckEnvironment.
    /// </summary>
    private static readonly string[] OptionVariables =
        ["JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS"];

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        IReadOnlyList<ProcessInfo> all = await Context.GetProcessesAsync(ct).ConfigureAwait(false);
        List<ProcessInfo> javas = all.Where(p => p.IsJava(Options)).ToList();

        // There is no early return here, so the registry, pipe and attach-tool checks below still
        // run with no Java process present.
        if (javas.Count == 0)
            Diagnostic("Çalışan Java süreci yok", "java/javaw çalışmıyor; komut satırı analizi atlandı, kalıcı ayarlar yine de kontrol edildi.");

        foreach (ProcessInfo java in javas)
        {
            ct.ThrowIfCancellationRequested();
            await AnalyzeProcessAsync(java, ct).ConfigureAwait(false);
        }

        // These checks run once per scan, after all processes, and each is wrapped in Try under
        // its own label.
        Try("JVM ortam değişkenleri", () => CheckEnvironment());
        Try("attach pipe listesi", () => CheckAttachPipes());

        // Çalışan jcmd/jstack vb. araçlar
        foreach (ProcessInfo p in all.Where(p => AttachTools.Contains(p.NameWithoutExtension, StringComparer.OrdinalIgnoreCase)))
            Add(Severity.Suspicious, "JVM attach/debug aracı çalışıyor: " + p.Name,
                "Çalışan bir JVM'e bağlanıp kod/ajan yükleyebilen JDK aracı açık.",
                new Evidence { Path = p.Path, Pid = p.Pid, Raw = p.CommandLine ?? p.Name }, null, p.StartTime);
    }

    private async Task AnalyzeProcessAsync(ProcessInfo java, CancellationToken ct)
    {
        // A blank command line also skips the module inspection below, since the method returns
        // here.
        if (string.IsNullOrWhiteSpace(java.CommandLine))
        {
            Diagnostic("Komut satırı okunamadı", $"{java.Name} ({java.Pid}) komut satırı alınamadı (yetki).", java.Path);
            return;
        }

        JvmArgAnalysis analysis = JvmArgAnalyzer.Analyze(java.CommandLine, hasExecutable: true);
        // Secrets are redacted before truncating to 6000 characters, and this one string is the
        // Raw evidence for every finding on this process.
        string raw = PathUtil.Truncate(JvmArgAnalyzer.RedactSecrets(java.CommandLine), 6000);

        // --- Argüman bulguları ---
        foreach (JvmFlag flag in analysis.Flags)
        {
            // A flag with no resolved path falls back to the Java executable's path for its
            // evidence.
            Evidence ev = await BuildFileEvidenceAsync(flag.Path ?? java.Path, ct, compute: false).ConfigureAwait(false);
            ev.Pid = java.Pid;
            ev.Raw = raw;
            ev.With("arguman", flag.Argument)
              .With("launcher", analysis.LauncherContext);

            // Matching uses the resolved path when there is one and the raw argument otherwise.
            // Only the best match is used, so each flag yields exactly one finding.
            SignatureEntry? sig = Signatures.BestMatch(flag.Path ?? flag.Argument, SignatureType.JavaAgent);
            if (sig is not null)
            {
                // En belirgin kanıt: imzalı dosyadan gelen bilinen hile ajanı.
                AddSignature(sig, flag.Title + " (" + sig.Client + ")", flag.Description, ev, java.StartTime);
            }
            else
            {
                Add(flag.Severity, flag.Title, flag.Description, ev, null, java.StartTime);
            }
        }

        // --- Sınıf yolu / ana sınıf hile izi ---
        IEnumerable<string> candidates = analysis.ClassPath.Concat(new[] { analysis.JarPath, analysis.MainClass })
            .Where(s => !string.IsNullOrEmpty(s))!;
        // Duplicates are removed ignoring case, so a jar that is both on the class path and the
        // launch jar is checked once. Unlike flags, every matching signature gives its own
        // finding.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (SignatureEntry sig in Signatures.Match(SignatureType.JavaAgent, candidate))
            {
                Evidence ev = await BuildFileEvidenceAsync(candidate, ct, compute: false).ConfigureAwait(false);
                ev.Pid = java.Pid;
                ev.Raw = raw;
                AddSignature(sig, "JVM sınıf yolunda hile izi: " + sig.Client,
                    $"Java süreci '{candidate}' ile başlatılmış.", ev, java.StartTime);
            }
        }

        // --- Çalışan süreçte yüklü modüller (jattach/attach ile sonradan eklenenler) ---
        try
        {
            using System.Diagnostics.Process proc = System.Diagnostics.Process.GetProcessById(java.Pid);
            // Ignoring case means "INSTRUMENT.DLL" still matches the lookups below. Null module
            // names are stored as an empty string.
            var modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Diagnostics.ProcessModule m in proc.Modules)
            {
                modules.Add(m.ModuleName ?? "");
                // Each module is disposed as soon as its name has been copied into the set.
                m.Dispose();
            }

            // HasJavaAgent comes from the command-line analysis, so this fires only when the agent
            // library is loaded but was not requested at launch.
            if (modules.Contains("instrument.dll") && !analysis.HasJavaAgent)
            {
                // instrument.dll komut satırında -javaagent yokken yüklüyse → sonradan eklenmiş ajan.
                Add(Severity.Warning, "Çalışma anında Java ajanı yüklenmiş (dynamic attach)",
                    "instrument.dll yüklü ama komut satırında -javaagent yok: ajan, süreç çalışırken Attach API ile enjekte edilmiş.",
                    new Evidence { Path = java.Path, Pid = java.Pid, Raw = raw });
            }

            foreach (string dbg in new[] { "jdwp.dll", "dt_socket.dll", "dt_shmem.dll" })
            {
                if (modules.Contains(dbg))
                    Add(Severity.Warning, "JVM hata ayıklama kütüphanesi yüklü: " + dbg,
                        "JDWP ile sürece dışarıdan bağlanıp kod değiştirmek mümkün.",
                        new Evidence { Path = java.Path, Pid = java.Pid, Raw = raw });
            }

            if (modules.Contains("attach.dll"))
                Add(Severity.Suspicious, "Attach API kütüphanesi yüklü (attach.dll)",
                    "Bu JVM başka bir JVM'e bağlanmak için Attach API kullanmış.",
                    new Evidence { Path = java.Path, Pid = java.Pid, Raw = raw });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            // Only these four exception types become a diagnostic, for example a process that has
            // exited or modules that cannot be read. Any other exception propagates.
            Diagnostic("Java modül listesi okunamadı", $"{java.Name} ({java.Pid}): {ex.Message}", java.Path);
        }
    }

    private void CheckEnvironment()
    {
        // Each tuple pairs a hive and subkey with a display label, which is joined to the variable
        // name to form the evidence key.
        var roots = new[]
        {
            (Hive: Microsoft.Win32.Registry.CurrentUser, Sub: @"Environment", where: @"HKCU\Environment"),
            (Hive: Microsoft.Win32.Registry.LocalMachine, Sub: @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment",
             where: @"HKLM\...\Session Manager\Environment"),
        };

        foreach (var (hive, sub, where) in roots)
        {
            using Microsoft.Win32.RegistryKey? key = hive?.OpenSubKey(sub);
            // A subkey that cannot be opened is skipped rather than treated as an error.
            if (key is null) continue;

            foreach (string variable in OptionVariables)
            {
                // Values that are absent, not strings, or blank produce no finding.
                if (key.GetValue(variable) is not string value || string.IsNullOrWhiteSpace(value))
                    continue;

                // hasExecutable is false because the value holds bare options with no java
                // executable in front.
                JvmArgAnalysis analysis = JvmArgAnalyzer.Analyze(value, hasExecutable: false);
                var ev = new Evidence { Raw = variable + "=" + value }.With("key", where + @"\" + variable);

                // A variable that parses to no flags is still reported, at Info level, since it
                // applies to every Java process.
                if (analysis.Flags.Count == 0)
                {
                    Add(Severity.Info, $"Kalıcı JVM seçenek değişkeni tanımlı: {variable}",
                        "Bu değişken her Java sürecine ek argüman verir.", ev);
                    continue;
                }

                foreach (JvmFlag f in analysis.Flags)
                {
                    ev.Path = f.Path;
                    // The severity is raised to at least Warning. An Info flag becomes Warning,
                    // and anything at or above Warning keeps its own value. This relies on the
                    // Severity enum's ordering.
                    Add(f.Severity < Severity.Warning ? Severity.Warning : f.Severity, // ortamda görülürse en az uyarı
                        $"{variable} içinde: " + f.Title,
                        "Ortam değişkeni üzerinden tüm Java süreçlerine uygulanıyor. " + f.Description, ev);
                }
            }
        }
    }

    private void CheckAttachPipes()
    {
        // Lists the Windows named-pipe namespace as if it were a directory of files.
        foreach (string pipe in Directory.GetFiles(@"\\.\pipe\"))
        {
            string name = Path.GetFileName(pipe);
            // The prefix match ignores case, and every matching pipe produces its own Suspicious
            // finding.
            if (!name.StartsWith("javatool", StringComparison.OrdinalIgnoreCase))
                continue;

            // javatoolNNNN = Attach API'nin JVM üzerinde açtığı komut kanalı:
            // bir araç şu an bir JVM'e bağlanıyor demektir.
            Add(Severity.Suspicious, "Etkin JVM attach kanalı",
                "Bir araç şu anda Attach API ile bir JVM'e bağlanıyor.",
                new Evidence { Raw = pipe }.With("key", pipe));
        }
    }
}
