/*
 * Looks for external tools on the machine in four passes, run in order by ExecuteAsync: running
 * processes, programs listed under the Uninstall registry keys, script files in user and vendor
 * folders, and the display setup (monitor count and video adapters). Processes and installed
 * programs are matched against signatures of this module's category, and the highest-severity
 * match is kept. Processes with no match fall back to ExternalToolAnalyzer's name classification.
 * Signature findings pass ResidentSeverity so resident software is capped at Review, and every
 * pass reports through Add or AddSignature.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using McScanner.Core.Analysis;
using McScanner.Signatures;

namespace McScanner.Core.Modules
{
    public sealed class ExternalToolsModule : ScanModuleBase
    {
        // GetSystemMetrics indexi: masaüstündeki görünür monitor sayısı.
        private const int SM_CMONITORS = 80;
        // Taranacak en fazla betik sayısı.
        private const int MaxScripts = 400;

        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int GetSystemMetrics(int index);

        public ExternalToolsModule(ScanContext context) : base(context) { }

        public override string Id => "M12";
        public override string Name => "Harici Araçlar";
        public override string Category => Categories.ExternalTool;

        protected override async Task ExecuteAsync(CancellationToken ct)
        {
            // Çalışan harici araçlar imzalarla eşleştirilir; yerleşik yazılımların önem derecesi
            // ResidentSeverity ile sınırlanır.
            var processes = await Context.GetProcessesAsync(ct).ConfigureAwait(false);
            foreach (var process in processes)
            {
                // Cancellation is checked for each process, so a long process list stops promptly.
                ct.ThrowIfCancellationRequested();
                // Name and path are joined with a space so one signature can hit either part; a
                // null Path simply adds nothing after the space.
                string text = process.Name + " " + process.Path;
                // When several signatures match, the highest Severity wins; ties keep match order
                // because OrderByDescending is a stable sort.
                SignatureEntry? signature = Signatures.Match(SignatureType.ProcessName, text)
                    .Where(s => s.Category == Category)
                    .OrderByDescending(s => s.Severity)
                    .FirstOrDefault();
                if (signature is not null)
                {
                    // Evidence starts from the executable's path; the PID and the command line are
                    // then set on it, with the process name used when the command line is null.
                    Evidence evidence = await BuildFileEvidenceAsync(process.Path, ct, true).ConfigureAwait(false);
                    evidence.Pid = process.Pid;
                    evidence.Raw = process.CommandLine ?? process.Name;
                    AddSignature(
                        signature,
                        "Harici araç çalışıyor: " + process.Name,
                        signature.Client + " şu anda açık.",
                        evidence,
                        process.StartTime,
                        ResidentSeverity(signature));
                    // Skipping here keeps a signature-matched process from also being reported by
                    // the analyzer fallback below.
                    continue;
                }

                // İmzada olmayan süreçler ExternalToolAnalyzer ile sınıflandırılır.
                KnownTool? tool = ExternalToolAnalyzer.ClassifyProcess(process.Name);
                if (tool is not null)
                {
                    Add(tool.Severity, tool.Kind + ": " + tool.Label, process.Name + " çalışıyor.",
                        new Evidence { Path = process.Path, Pid = process.Pid, Raw = process.CommandLine ?? process.Name },
                        eventTime: process.StartTime);
                }
            }

            // Kurulu harici araçlar.
            Try("kurulu programlar", () => ScanInstalled(ct));
            // Bilinen klasörlerdeki betik dosyaları içerikleriyle değerlendirilir.
            await ScanScriptsAsync(ct).ConfigureAwait(false);

            // Ekran: GetSystemMetrics(SM_CMONITORS) görünür monitor sayısını verir.
            int monitors = GetSystemMetrics(SM_CMONITORS);
            // A null observation means the monitor count needs no report.
            ToolObservation? monitorFinding = ExternalToolAnalyzer.EvaluateMonitorCount(monitors);
            if (monitorFinding is not null)
            {
                Add(monitorFinding.Severity, monitorFinding.Title, monitorFinding.Description,
                    new Evidence { Raw = monitorFinding.Description }.With("key", "monitor-count"));
            }

            // Adapters are scanned last, through Try like the registry pass.
            Try("ekran bağdaştırıcıları", ScanDisplayAdapters);
        }

        /// <summary>Yerleşik (resident) yazılım imzalarının önem derecesini Review ile sınırlar.</summary>
        public static Severity? ResidentSeverity(SignatureEntry signature)
            => signature.ContextClass == "resident" && signature.Severity > Severity.Review
                ? Severity.Review
                : null;

        /// <summary>Uninstall kayıtlarındaki kurulu harici araçları tarar.</summary>
        private void ScanInstalled(CancellationToken ct)
        {
            // Both the 64-bit and 32-bit HKLM views are opened so entries of native and 32-bit
            // installers are both seen, along with the current user's entries; each base key is
            // disposed by the using below.
            foreach (var view in new[]
                     {
                         RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
                         RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
                         RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
                     })
            {
                using (view)
                using (var root = view.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                        // A view without an Uninstall key is skipped; the continue still leaves
                        // both using blocks, so the keys are disposed.
                        if (root is null) continue;

                        foreach (string subKey in root.GetSubKeyNames())
                        {
                            ct.ThrowIfCancellationRequested();
                            using var key = root.OpenSubKey(subKey);
                            // Entries that have no string DisplayName cannot be matched and are
                            // skipped.
                            string? name = key?.GetValue("DisplayName") as string;
                            if (name is null) continue;

                            // Matching covers process-name, file and external signatures, with the
                            // same category filter and severity order as the process pass.
                            SignatureEntry? signature = Signatures
                                .MatchAny(name, SignatureType.ProcessName, SignatureType.File, SignatureType.External)
                                .Where(s => s.Category == Category)
                                .OrderByDescending(s => s.Severity)
                                .FirstOrDefault();
                            if (signature is null) continue;

                            // ExternalToolAnalyzer picks the install location from the three
                            // registry values.
                            string? location = ExternalToolAnalyzer.ResolveInstallPath(
                                key!.GetValue("InstallLocation") as string,
                                key.GetValue("DisplayIcon") as string,
                                key.GetValue("UninstallString") as string);
                            // The evidence key is the full registry path, for example
                            // "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\"
                            // followed by the subkey name, since RegistryKey.Name of a base key is
                            // the hive name.
                            AddSignature(
                                signature,
                                "Kurulu harici araç: " + name,
                                signature.Client + " bu bilgisayarda kurulu.",
                                new Evidence { Path = location, Raw = $"{name} | {key.GetValue("Publisher")}" }
                                    .With("key", $@"{view.Name}\{@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"}\{subKey}"),
                                ExternalToolAnalyzer.ParseInstallDate(key.GetValue("InstallDate") as string),
                                ResidentSeverity(signature));
                        }
                    }
            }
        }

        private async Task ScanScriptsAsync(CancellationToken ct)
        {
            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            (string Root, bool VendorApplication)[] roots =
            {
                (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false),
                (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), false),
                (Path.Combine(user, "Downloads"), false),
                (Path.Combine(local, "LGHUB"), true),
                (Path.Combine(local, "Razer"), true)
            };

            int seen = 0;
            // The vendor flag is true only for the LGHUB and Razer folders and is passed on to
            // AssessScript.
            foreach (var (root, vendor) in roots)
            {
                foreach (var file in SafeEnumerateFiles(root, "*", 3, 20000))
                {
                    ct.ThrowIfCancellationRequested();
                    string name = Path.GetFileName(file);
                    // Only names that IsScriptFile accepts count toward the limit.
                    if (!ExternalToolAnalyzer.IsScriptFile(name)) continue;
                    // seen is shared across all roots and pre-incremented, so the 400th script is
                    // still assessed while the 401st ends the whole scan, including any roots not
                    // yet visited.
                    if (++seen > MaxScripts) return;

                    await TryAsync("betik dosyası", async () =>
                    {
                        var info = new FileInfo(file);
                        // At most 256 KiB (262144 bytes) is read, so the int cast cannot overflow.
                        // A 1 MB script is assessed on its first 256 KiB only, and an empty file
                        // gives a zero-length buffer, so the read loop never runs.
                        byte[] buffer = new byte[(int)Math.Min(info.Length, 256 * 1024)];
                        // Sharing ReadWrite and Delete lets the file be read even while another
                        // process has it open for writing.
                        await using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, useAsync: true))
                        {
                            int read;
                            // ReadAsync may return fewer bytes than asked, so reading repeats
                            // until the buffer is full or the stream ends; if the file shrank, the
                            // tail of the buffer stays zero.
                            int total = 0;
                            while (total < buffer.Length && (read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false)) > 0) total += read;
                        }

                        ScriptAssessment assessment = ExternalToolAnalyzer.AssessScript(name, ExternalToolAnalyzer.DecodeText(buffer), vendor);
                        // A null severity means the script gave no finding, so nothing is hashed
                        // or reported.
                        if (assessment.Severity is not { } severity) return;
                        // The SHA-256 covers the whole file, not only the first 256 KiB that was
                        // assessed.
                        Add(
                            severity,
                            ExternalToolAnalyzer.KindLabel(assessment.Kind) + ": " + name,
                            assessment.Summary,
                            new Evidence { Path = file, Sha256 = await Context.Hasher.Sha256Async(file, ct).ConfigureAwait(false), Raw = string.Join(Environment.NewLine, assessment.Indicators) },
                            eventTime: info.LastWriteTime);
                    }, file).ConfigureAwait(false);
                }
            }
        }

        private void ScanDisplayAdapters()
        {
            // WMI is queried for only the two properties read below.
            using var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_VideoController");
            using var adapters = searcher.Get();
            foreach (var adapter in adapters)
            {
                // Each ManagementObject is disposed as soon as it has been handled.
                using (adapter)
                {
                    string? name = adapter["Name"] as string;
                    string? kind = ExternalToolAnalyzer.ClassifyVirtualDisplay(name);
                    if (kind is null) continue;
                    // Reaching this point requires a non-null kind from ClassifyVirtualDisplay,
                    // and the adapter name is used as the evidence key.
                    Add(Severity.Review, "Sanal ekran bağdaştırıcısı: " + kind,
                        "Sanal/ikinci ekran sürücüsü kurulu; ekran paylaşımında görünmeyen bir ekran kullanılabilir.",
                        new Evidence { Raw = $"{name} | {adapter["PNPDeviceID"]}" }.With("key", name!));
                }
            }
        }
    }
}
