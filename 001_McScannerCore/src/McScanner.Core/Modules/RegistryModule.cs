/*
 * Scans the Windows registry and Minecraft launcher profile files for traces of known clients and
 * for launch-time tampering, turning each hit into a finding through Add or AddSignature.
 * ExecuteAsync runs six synchronous registry passes in a fixed order, each handed to Try under a
 * label, and then awaits the launcher-profile pass. Most passes walk HKCU plus both the 64-bit and
 * 32-bit views of HKLM through Hives. Registry names and values are checked against the Signatures
 * catalogue. Autoruns that match no signature, jar associations and IFEO debuggers are judged
 * instead by path zone, signature status or command shape.
 */
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;
using Microsoft.Win32;

namespace McScanner.Core.Modules;

/// <summary>
/// Registry belge özü: Software anahtarları, Uninstall listesi, otomatik başlatma,
/// MRU listeleri, Java kurulum kayitlari, jar ilişkilendirmesi/IFEO ve launcher profilleri.
/// </summary>
public sealed class RegistryModule : ScanModuleBase
{
    /// <summary>
    /// Relative to a hive, so the same path is read in HKCU and in both HKLM views; installs
    /// recorded under either bitness are seen.
    /// </summary>
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public RegistryModule(ScanContext context) : base(context) { }

    public override string Id => "M7";
    public override string Name => "Registry";
    public override string Category => Categories.Residue;
    public override int SeverityWeight => 90;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        Try("Software anahtarları", () => ScanSoftwareKeys(ct));
        Try("Uninstall girdileri", () => ScanUninstall(ct));
        Try("Run/RunOnce", () => ScanAutoruns(ct));
        Try("MRU listeleri", ScanMru);
        Try("Java kurulumları", ScanJavaInstalls);
        Try("jar ilişkilendirmesi / IFEO", ScanAssociationsAndIfeo);
        await ScanLauncherProfilesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// HKLM is yielded twice, once per explicit view, so 32-bit entries redirected under
    /// WOW6432Node are read as well. Each base key is opened only when the iterator reaches it, and
    /// the caller owns it: every caller disposes it with using(hive).
    /// </summary>
    private static IEnumerable<(RegistryKey hive, string label)> Hives()
    {
        yield return (RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default), "HKCU");
        yield return (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), "HKLM");
        yield return (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), "HKLM(32)");
    }

    private void ScanSoftwareKeys(CancellationToken ct)
    {
        foreach (var (hive, hiveName) in Hives())
        {
            using (hive)
            using (var software = hive.OpenSubKey("SOFTWARE"))
            {
                if (software is null) continue;
                // Vendor names are matched first, then one level deeper, so a hit can come from
                // either HKCU\SOFTWARE\Vendor or HKCU\SOFTWARE\Vendor\App.
                foreach (var vendor in software.GetSubKeyNames())
                {
                    ct.ThrowIfCancellationRequested();
                    MatchKey($@"{hiveName}\SOFTWARE\{vendor}", vendor);
                    // These system trees are still matched by name above but are not descended
                    // into, which keeps the walk from enumerating their large subtrees.
                    if (vendor is "Microsoft" or "Classes" or "WOW6432Node" or "Policies") continue;
                    // Exceptions for which IsBenign returns true are dropped so one unreadable
                    // vendor key does not end the loop; any other exception propagates out of the
                    // pass.
                    try
                    {
                        using var sub = software.OpenSubKey(vendor);
                        if (sub is null) continue;
                        // At most 200 application subkeys per vendor are checked.
                        foreach (var app in sub.GetSubKeyNames().Take(200))
                            MatchKey($@"{hiveName}\SOFTWARE\{vendor}\{app}", app);
                    }
                    catch (Exception ex) when (IsBenign(ex)) { }
                }
            }
        }
    }

    /// <summary>
    /// One finding per signature whose RegistryKey pattern matches the bare key name; the full path
    /// is recorded as evidence path and as the key extra so the finding points at the exact hive
    /// and parent.
    /// </summary>
    private void MatchKey(string fullPath, string name)
    {
        foreach (var sig in Signatures.Match(McScanner.Signatures.SignatureType.RegistryKey, name))
            AddSignature(sig, $"Registry kalıntısı: {name}",
                $"{sig.Client} ile ilişkili registry anahtarı mevcut.",
                new Evidence { Path = fullPath, Raw = fullPath }.With("key", fullPath));
    }

    private void ScanUninstall(CancellationToken ct)
    {
        foreach (var (hive, hiveName) in Hives())
        {
            using (hive)
            using (var root = hive.OpenSubKey(UninstallPath))
            {
                if (root is null) continue;
                foreach (var sub in root.GetSubKeyNames())
                {
                    ct.ThrowIfCancellationRequested();
                    using var entry = root.OpenSubKey(sub);
                    if (entry is null) continue;
                    // Falls back to the subkey name when DisplayName is missing or not a string,
                    // so entries without a display name can still match.
                    var display = entry.GetValue("DisplayName") as string ?? sub;
                    var installLocation = entry.GetValue("InstallLocation") as string;
                    // Interpolating a null registry value yields an empty segment, so missing
                    // Publisher or UninstallString show as blanks between the separators.
                    var raw = $"{display} | {entry.GetValue("Publisher")} | {installLocation} | {entry.GetValue("UninstallString")}";
                    // The display name is tried against three signature types first; the install
                    // location, with only file and process types, is consulted only when the
                    // display name finds nothing.
                    var match = Signatures.BestMatch(display, McScanner.Signatures.SignatureType.RegistryKey, McScanner.Signatures.SignatureType.FileName, McScanner.Signatures.SignatureType.ProcessName)
                        ?? Signatures.BestMatch(installLocation, McScanner.Signatures.SignatureType.FileName, McScanner.Signatures.SignatureType.ProcessName);
                    if (match is null) continue;
                    var path = $@"{hiveName}\{UninstallPath}\{sub}";
                    // The evidence path prefers the install folder and uses the registry path only
                    // when InstallLocation is blank; the parsed InstallDate is passed along as the
                    // finding's time.
                    AddSignature(match, $"Kurulu program: {display}",
                        $"Kurulu programlar listesinde {match.Client} bulundu.",
                        new Evidence { Path = string.IsNullOrWhiteSpace(installLocation) ? path : installLocation!, Raw = raw }.With("key", path),
                        RegistryAnalyzer.ParseInstallDate(entry.GetValue("InstallDate") as string));
                }
            }
        }
    }

    private void ScanAutoruns(CancellationToken ct)
    {
        string[] runKeys = [@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"];
        foreach (var (hive, hiveName) in Hives())
        {
            // The hive stays open across both Run and RunOnce, and each run key is disposed before
            // the next is opened.
            using (hive)
            foreach (var runKey in runKeys)
            using (var key = hive.OpenSubKey(runKey))
            {
                if (key is null) continue;
                foreach (var valueName in key.GetValueNames())
                {
                    ct.ThrowIfCancellationRequested();
                    // Non-string values are converted with ToString and a null value becomes an
                    // empty string, so the signature match always gets a string.
                    var value = key.GetValue(valueName)?.ToString() ?? "";
                    var exe = RegistryAnalyzer.ExtractExecutablePath(value, true);
                    var keyPath = $@"{hiveName}\{runKey}\{valueName}";
                    var ev = new Evidence { Path = exe ?? keyPath, Raw = value }.With("key", keyPath);
                    // The whole command line is matched, not just the extracted executable, so
                    // arguments such as a jar name can also hit.
                    var match = Signatures.BestMatch(value, McScanner.Signatures.SignatureType.FileName, McScanner.Signatures.SignatureType.ProcessName);
                    if (match is not null)
                    {
                        AddSignature(match, $"Otomatik başlatma: {valueName}",
                            $"Başlangıç girdisi {match.Client} ile eşleşiyor.", ev);
                    }
                    else if (exe is not null && File.Exists(exe))
                    {
                        // Sözlük dışı: kullanıcı yazma yollarından çalışan imzasız otomatik başlatma.
                        var zone = PathUtil.Classify(exe);
                        // Only an executable that exists and sits in Temp, Downloads or Desktop is
                        // checked for a signature; files elsewhere produce no finding on this
                        // branch.
                        if (zone is PathZone.Temp or PathZone.Downloads or PathZone.Desktop)
                        {
                            var sig = Context.Authenticode.Verify(exe);
                            // The signature status and signer go into the evidence only when the
                            // check fails, just before the Medium finding is raised.
                            if (!sig.IsValid)
                            {
                                ev.SignatureStatus = sig.Display;
                                ev.Signer = sig.Signer;
                                Add(Severity.Medium, $"İmzasız otomatik başlatma: {valueName}",
                                    "Başlangıçta çalışan dosya Temp/Downloads/Desktop altında ve geçerli imzası yok.", ev);
                            }
                        }
                    }
                }
            }
        }
    }

    private void ScanMru()
    {
        using var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        var names = new List<(string name, string where)>();

        // depth counts how many levels of subkeys are still read: the default 1 reads the key and
        // its direct children, and 0 reads the key alone.
        void ReadMru(string path, Func<object?, IEnumerable<string>> decode, int depth = 1)
        {
            using var k = user.OpenSubKey(path);
            if (k is null) return;
            foreach (var valueName in k.GetValueNames())
            {
                // Values whose names start with MRUList are not decoded as entries; every other
                // value is decoded and blank results are dropped.
                if (valueName.StartsWith("MRUList", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var name in decode(k.GetValue(valueName)))
                    if (!string.IsNullOrWhiteSpace(name)) names.Add((name, @"HKCU\" + path));
            }
            if (depth > 0)
                foreach (var sub in k.GetSubKeyNames()) ReadMru(path + @"\" + sub, decode, depth - 1);
        }

        // A binary value that cannot be decoded becomes an empty string, which the whitespace
        // filter in ReadMru then discards.
        ReadMru(@"Software\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs",
            v => [RegistryAnalyzer.DecodeRecentDocsName(v as byte[]) ?? ""]);
        ReadMru(@"Software\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\OpenSavePidlMRU",
            v => RegistryAnalyzer.ExtractUtf16Strings(v as byte[], 4));
        ReadMru(@"Software\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\LastVisitedPidlMRU",
            v => RegistryAnalyzer.ExtractUtf16Strings(v as byte[], 4), 0);
        ReadMru(@"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU",
            v => [RegistryAnalyzer.CleanRunMruValue(v as string)], 0);
        ReadMru(@"Software\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths",
            v => [(v as string) ?? ""], 0);

        var exeOrJar = new List<string>();
        // Distinct works on the (name, key) pair, so the same name found under two different MRU
        // keys is still checked twice.
        foreach (var (name, where) in names.Distinct())
        {
            // The count below counts every matching pair, while the evidence lists distinct names
            // only; the same jar under two keys gives a count of 2 but one listed line.
            if (RegistryAnalyzer.HasInterestingExtension(name)) exeOrJar.Add(name);
            foreach (var sig in Signatures.MatchAny(name, McScanner.Signatures.SignatureType.ProcessName, McScanner.Signatures.SignatureType.FileName))
                AddSignature(sig, $"Son kullanılanlar listesinde: {PathUtil.Truncate(name, 80)}",
                    $"MRU kaydı {sig.Client} ile eşleşiyor (dosya açılmış/çalıştırılmış).",
                    new Evidence { Path = name.Contains('\\') ? name : null, Raw = name }.With("key", where + "|" + name));
        }
        if (exeOrJar.Count > 0)
        {
            Add(Severity.Info, "Son açılan çalıştırılabilir/jar dosyaları", $"{exeOrJar.Count} MRU kaydı .jar/.exe/.dll türünde.",
                new Evidence { Raw = string.Join(Environment.NewLine, exeOrJar.Distinct().Take(80)) });
        }
    }

    private void ScanJavaInstalls()
    {
        var homes = new List<string>();
        foreach (var (hive, hiveName) in Hives())
        {
            using (hive)
            foreach (var root in new[] { @"SOFTWARE\JavaSoft", @"SOFTWARE\Eclipse Adoptium", @"SOFTWARE\Azul Systems\Zulu", @"SOFTWARE\Eclipse Foundation" })
            using (var key = hive.OpenSubKey(root))
            {
                if (key is null) continue;
                // The recorded source path starts with the hive label, so the same install seen
                // through HKLM and HKLM(32) yields two different entries.
                CollectJavaHomes(key, hiveName + @"\" + root, homes, 0);
            }
        }
        // The count is over distinct "value    [key]" strings, so one home directory recorded
        // under two keys is counted twice.
        if (homes.Count > 0)
            Add(Severity.Info, "Java kurulumları", $"{homes.Distinct().Count()} Java kurulum yolu kayıtlı.",
                new Evidence { Raw = string.Join(Environment.NewLine, homes.Distinct()) });
    }

    private static void CollectJavaHomes(RegistryKey key, string path, List<string> homes, int depth)
    {
        foreach (var v in new[] { "JavaHome", "Path", "InstallationPath" })
        {
            // Only string values longer than three characters are kept, which drops empty or very
            // short values.
            if (key.GetValue(v) is string s && s.Length > 3)
                homes.Add($"{s}    [{path}]");
        }
        // The root is read at depth 0 and recursion stops after depth 4, so the root and up to
        // four nested levels below it are read.
        if (depth >= 4) return;
        foreach (var sub in key.GetSubKeyNames())
        {
            using var k = key.OpenSubKey(sub);
            if (k is not null) CollectJavaHomes(k, path + @"\" + sub, homes, depth + 1);
        }
    }

    private void ScanAssociationsAndIfeo()
    {
        // Uses the static default-view keys, unlike Hives, so HKLM is read in one view only.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        using (var openKey = hive?.OpenSubKey(@"Software\Classes\jarfile\shell\open\command"))
        {
            // Reads the key's default value; a missing key or a non-string command skips this
            // hive.
            if (openKey?.GetValue(null) is not string command) continue;
            var verdict = RegistryAnalyzer.ClassifyJarAssociation(command);
            // Only an agent-style java command (High) or a non-java handler (Medium) is reported;
            // all other verdicts are skipped.
            if (verdict is not (JarAssociationKind.JavaWithAgent or JarAssociationKind.Other)) continue;
            // hive.Name gives the full hive name such as HKEY_CURRENT_USER, so this path is
            // spelled differently from the short labels used by the other passes.
            var path = hive.Name + @"\Software\Classes\jarfile\shell\open\command";
            var severity = verdict == JarAssociationKind.JavaWithAgent ? Severity.High : Severity.Medium;
            var title = ".jar açma komutu değiştirilmiş";
            var why = verdict == JarAssociationKind.JavaWithAgent
                ? "Jar dosyaları ajan/doğrulama kapatma argümanıyla açılacak şekilde ayarlanmış."
                : "Jar dosyaları java yerine başka bir program (sarmalayıcı/yükleyici) ile açılıyor.";
            Add(severity, title, why, new Evidence { Path = RegistryAnalyzer.ExtractExecutablePath(command, true) ?? path, Raw = command }.With("key", path));
        }

        foreach (var java in new[] { "java.exe", "javaw.exe" })
        using (var ifeo = Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + java))
        {
            // A missing IFEO key, a non-string Debugger or a blank value skips that executable.
            if (ifeo?.GetValue("Debugger") is not string debugger || string.IsNullOrWhiteSpace(debugger)) continue;
            var path = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + java;
            Add(Severity.High, $"{java} için IFEO Debugger tanımlı", "Java her başlatıldığında önce bu program çalışır (yükleyici/enjektör kalıcılığı).",
                new Evidence { Path = RegistryAnalyzer.ExtractExecutablePath(debugger, true) ?? path, Raw = debugger }.With("key", path));
        }
    }

    private async Task ScanLauncherProfilesAsync(CancellationToken ct)
    {
        foreach (var root in MinecraftLocator.GameRoots(Options))
        {
            foreach (var file in new[] { "launcher_profiles.json", "launcher_profiles_microsoft_store.json", "instance.cfg" })
            {
                var candidate = Path.Combine(root, file);
                // The same file name is also looked for in the root's parent; when the root has no
                // parent both candidates are equal and Distinct leaves one.
                var candidateAlt = Path.Combine(Path.GetDirectoryName(root) ?? root, file);
                foreach (var f in new[] { candidate, candidateAlt }.Distinct())
                {
                    if (!File.Exists(f)) continue;
                    await TryAsync("launcher profili", async () =>
                    {
                        var json = await File.ReadAllTextAsync(f, ct).ConfigureAwait(false);
                        // instance.cfg yields at most one profile named after the root folder;
                        // OfType removes a null result, so an unparsable file gives an empty array
                        // instead of a null entry.
                        var profiles = file == "instance.cfg"
                            ? new[] { LauncherProfileParser.ParseInstanceCfg(json, Path.GetFileName(root), "Prism/MultiMC") }
                                .OfType<LauncherProfile>().ToArray()
                            : LauncherProfileParser.ParseVanilla(json);
                        foreach (var p in profiles) EvaluateProfile(p, f);
                    }, f).ConfigureAwait(false);
                }
            }
        }
    }

    private void EvaluateProfile(LauncherProfile profile, string file)
    {
        var raw = LauncherProfileParser.Describe(profile);
        var riskyArgs = LauncherProfileParser.FindSuspiciousJvmArgs(profile.JavaArgs);
        // Raised once with every risky argument joined into the description, not once per
        // argument.
        if (riskyArgs.Count > 0)
            Add(Severity.High, $"Launcher profilinde riskli JVM argümanı: {profile.Name}",
                "Profil, oyunu ajan/boot classpath/doğrulama kapatma argümanlarıyla başlatıyor: " + string.Join(", ", riskyArgs),
                new Evidence { Path = file, Raw = raw }.With("key", file + "|" + profile.Name),
                eventTime: profile.LastUsed);
        // Each non-blank command raises its own Medium finding, and both use the same key ending
        // in |cmd.
        foreach (var cmd in new[] { profile.WrapperCommand, profile.PreLaunchCommand })
        {
            if (!string.IsNullOrWhiteSpace(cmd))
                Add(Severity.Medium, $"Launcher profilinde özel komut: {profile.Name}",
                    "Profil, oyundan önce/oyunun etrafında ek bir komut çalıştırıyor.",
                    new Evidence { Path = file, Raw = cmd }.With("key", file + "|" + profile.Name + "|cmd"),
                    eventTime: profile.LastUsed);
        }
        // Name, version id and JVM arguments are each matched against ProcessName signatures, so
        // one signature can produce up to three findings for a single profile.
        foreach (var text in new[] { profile.Name, profile.LastVersionId, profile.JavaArgs })
        {
            foreach (var sig in Signatures.Match(McScanner.Signatures.SignatureType.ProcessName, text))
                AddSignature(sig, $"Launcher profili: {profile.Name}",
                    $"Profil {sig.Client} sürümünü/adını içeriyor.",
                    new Evidence { Path = file, Raw = raw }, eventTime: profile.LastUsed);
        }
    }
}
