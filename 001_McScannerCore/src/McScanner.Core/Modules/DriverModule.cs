/*
 * Gathers kernel drivers from two sources and judges each one. The first source is the
 * loaded-module list from psapi; the second is the kernel-type service entries under the registry
 * Services key. Both are merged into one map keyed by normalized path. Each entry's file name,
 * then its service name, is matched against vulnerable-driver signatures; otherwise
 * DriverAnalyzer.Evaluate weighs signature state, load state and path zone. A verdict becomes a
 * signature finding when the file hash matches a known hash. A last pass searches temp, download
 * and desktop folders for vulnerable driver names, and a clean summary finding records the counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Modules;

/// <summary>Sürücü kaydı: yol, servis adı, yüklü durumu ve taban adresi.</summary>
public sealed record DriverRecord(
    string Path,
    string? ServiceName,
    bool Loaded,
    long BaseAddress);

/// <summary>
/// Ham bulgu değerlendirme mantığı (imza + taban adresi + konum); testlerde çekirdek API'ye dokunmadan
/// kullanılabilsin diye motor tipinden ayrıldı.
/// </summary>
public static class DriverAnalyzer
{
    /// <summary>Crash dump/hiberfil sahte hedefi mi?</summary>
    public static bool IsCrashDumpAlias(string path, Func<string, bool> fileExists)
    {
        // Strips a "dump_" (5 characters) or "hiber_" (6 characters) prefix, so
        // "dump_storport.sys" gives the source name "storport.sys"; a bare "dump_" leaves an empty
        // source and returns false.
        string name = Path.GetFileName(path);
        string? source = null;
        if (name.StartsWith("dump_", StringComparison.OrdinalIgnoreCase))
        {
            source = name[5..];
        }
        else if (name.StartsWith("hiber_", StringComparison.OrdinalIgnoreCase))
        {
            source = name[6..];
        }
        if (string.IsNullOrEmpty(source))
        {
            return false;
        }
        // The entry counts as an alias when the source file exists beside it, or when it sits in
        // System32\drivers even if the source file does not.
        string dir = Path.GetDirectoryName(path) ?? "";
        return fileExists(Path.Combine(dir, source!)) || dir.EndsWith(@"\System32\drivers", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive substring test on the signer text; a null signer is never treated as
    /// Microsoft.
    /// </summary>
    public static bool IsMicrosoftSigner(string? signer)
        => signer is not null && signer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bir sürücü kaydına ilişkin yasak/uyarı kararı (imza + taban adresi + küme/kayıt durumu + konum).
    /// Mantık, API'ye bağlı toplama adımından ayrıldı: el ile kurulmuş bir <see cref="DriverRecord"/> ve
    /// <see cref="SignatureInfo"/> ile test edilebilir.
    /// </summary>
    public static Verdict? Evaluate(DriverRecord driver, SignatureInfo signature, bool fileExists, PathZone zone)
    {
        string fileName = Path.GetFileName(driver.Path);
        // ProgramData counts as user space here, but a validly signed file there is exempted
        // further down.
        bool userSpace =
            zone is PathZone.UserWritable or PathZone.Temp or PathZone.UserProfile
            or PathZone.AppData or PathZone.Downloads or PathZone.Desktop or PathZone.ProgramData;

        // A missing file gets Medium when loaded, whatever its zone; when not loaded, it gets
        // Medium only in a user zone and otherwise null. Signature state plays no part in this
        // branch.
        if (!fileExists)
        {
            if (driver.Loaded)
            {
                return new Verdict(Severity.Medium,
                    "Yüklü sürücünün dosyası diskte yok: " + fileName,
                    "Çekirdeğe yüklenmiş ama dosyası bulunamıyor (yüklendikten sonra silinmiş olabilir).");
            }
            if (userSpace)
            {
                return new Verdict(Severity.Medium,
                    "Kullanıcı alanını gösteren sürücü servisi: " + fileName,
                    "Servis kaydı kullanıcı tarafından yazılabilir bir yoldaki (artık olmayan) sürücüyü gösteriyor: manuel yükleyici kalıntısı.");
            }
            return null;
        }

        // An unloaded unsigned or test-root driver does not return here and falls through to the
        // zone checks.
        if (signature.State is SignatureState.Unsigned or SignatureState.UntrustedTestRoot)
        {
            // İmzasız/test imzalı bir sürücü çekirdekte çalışıyorsa bu ciddi bir göstergedir.
            if (driver.Loaded)
            {
                // Example: a loaded unsigned driver under Temp gives Critical, while the same
                // driver under System32 gives High.
                return new Verdict(userSpace ? Severity.Critical : Severity.High,
                    "İmzasız çekirdek sürücüsü yüklü: " + fileName,
                    "Geçerli imzası olmayan bir sürücü çekirdekte çalışıyor (DSE atlatma / test imzası göstergesi).");
            }
        }
        // Untrusted signatures are reported only when loaded; an unloaded one also falls through
        // to the zone checks.
        if (signature.State == SignatureState.Untrusted && driver.Loaded)
        {
            return new Verdict(Severity.High,
                "Güvenilmeyen imzalı sürücü yüklü: " + fileName,
                "Sürücünün imza zinciri güvenilir bir köke bağlanmıyor.");
        }

        // This check comes after the signature checks, so a loaded unsigned driver in ProgramData
        // has already been reported above.
        if (signature.IsValid && zone == PathZone.ProgramData)
        {
            return null; // ProgramData altındaki imzalı sürücü normaldir, yasak değil
        }
        if (userSpace)
        {
            // Example: a validly signed but unloaded driver in Downloads gives Medium; once loaded
            // it gives High.
            return new Verdict(driver.Loaded ? Severity.High : Severity.Medium,
                "Kullanıcı alanından sürücü: " + fileName,
                "Sürücü dosyası Temp/Downloads/AppData gibi bir konumda; meşru sürücüler burada bulunmaz.");
        }
        return null;
    }

    public sealed record Verdict(Severity Severity, string Title, string Description);
}

/// <summary>
/// M11 — Sürücü & Vulnerable Driver.
/// <c>EnumDeviceDrivers</c> + <c>GetDeviceDriverFileNameW</c> ile çekirdek modülleri ve taban
/// adresleri; SCM <c>Services</c> kayıtları ile servis-sürücü eşlemesi; Authenticode durumu.
/// </summary>
public sealed class DriverModule : ScanModuleBase
{
    public DriverModule(ScanContext context)
        : base(context)
    {
    }

    public override string Id => "M11";

    public override string Name => "Sürücü & Vulnerable Driver";

    public override string Category => Categories.Driver;

    public override bool RequiresAdmin => true;

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumDeviceDrivers([Out] IntPtr[] imageBases, int size, out int needed);

    [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetDeviceDriverFileNameW(IntPtr imageBase, StringBuilder fileName, int size);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Case-insensitive path keys let the registry pass merge a service name onto the record of
        // the matching loaded module, as long as both paths normalize to the same form.
        var drivers = new Dictionary<string, DriverRecord>(StringComparer.OrdinalIgnoreCase);

        Try("yüklü sürücü listesi", () =>
        {
            // The first call passes an empty buffer only to learn the byte size needed; its return
            // value is ignored.
            EnumDeviceDrivers(Array.Empty<IntPtr>(), 0, out int needed);
            // The 32 spare slots leave room for drivers loaded between the two calls. Example:
            // needed = 1600 bytes with 8-byte pointers gives 200 + 32 = 232 slots.
            var bases = new IntPtr[Math.Max(needed / IntPtr.Size, 0) + 32];
            if (!EnumDeviceDrivers(bases, bases.Length * IntPtr.Size, out needed))
            {
                return;
            }
            // Clamped to the array length in case the list grew past the buffer.
            int count = Math.Min(bases.Length, needed / IntPtr.Size);
            // One buffer of 1024 characters is reused; it is cleared before each call and its
            // capacity is passed as the size.
            var sb = new StringBuilder(1024);
            for (int i = 0; i < count; i++)
            {
                sb.Clear();
                if (GetDeviceDriverFileNameW(bases[i], sb, sb.Capacity) > 0)
                {
                    string path = PathUtil.NormalizeNtPath(sb.ToString());
                    if (path.Length > 0)
                    {
                        // Two bases that resolve to the same path leave only the later one.
                        drivers[path] = new DriverRecord(path, null, true, bases[i].ToInt64());
                    }
                }
            }
        });

        Try("sürücü servisleri", () =>
        {
            using var services = Registry.LocalMachine?.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false);
            if (services is null)
            {
                return;
            }
            foreach (var name in services.GetSubKeyNames())
            {
                ct.ThrowIfCancellationRequested();
                using var svc = services.OpenSubKey(name, false);
                // Bits 0x1 and 0x2 mark kernel and file-system drivers; the value must be stored
                // as a DWORD to unbox as int. For example, Type 0x10 gives 0x10 & 0x3 = 0 and is
                // skipped.
                if (svc?.GetValue("Type") is not int type || (type & 0x3) == 0)
                {
                    continue; // sadece çekirdek (kernel/file system) servisleri
                }
                string? imagePath = svc!.GetValue("ImagePath") as string;
                // With no ImagePath, the path defaults to <system directory>\drivers\<service
                // name>.sys.
                string path = string.IsNullOrWhiteSpace(imagePath)
                    ? System.IO.Path.Combine(Environment.SystemDirectory, "drivers", name + ".sys")
                    : PathUtil.NormalizeNtPath(imagePath);
                // A record that already exists keeps Loaded and BaseAddress and only gains the
                // service name; a registry-only entry starts unloaded with base 0.
                drivers[path] = drivers.TryGetValue(path, out var existing)
                    ? existing with { ServiceName = name }
                    : new DriverRecord(path, name, false, 0);
            }
        });

        // Reached when both passes failed or found nothing; no per-driver findings are produced.
        if (drivers.Count == 0)
        {
            Diagnostic("Sürücü listesi alınamadı", "Yüklü sürücüler ve servis kayıtları okunamadı.");
            return;
        }

        // Without elevation, the scan still goes on with the partial data.
        if (!Context.IsElevated)
        {
            Diagnostic("Sürücü taraması kısmi", "Yönetici yetkisi olmadan bazı sürücü dosyaları ve taban adresleri okunamaz.");
        }

        var thirdParty = new List<string>();

        foreach (var driver in drivers.Values)
        {
            ct.ThrowIfCancellationRequested();

            string fileName = System.IO.Path.GetFileName(driver.Path);
            bool exists = File.Exists(driver.Path);
            // Only loaded entries whose file is missing are checked against the dump/hibernation
            // alias rule.
            if (!exists && driver.Loaded && DriverAnalyzer.IsCrashDumpAlias(driver.Path, File.Exists))
            {
                continue; // sistem kendi dump dosyasına eşledi: bulgu değil
            }

            // A missing file gets an Unknown signature, so no Authenticode check runs on an absent
            // path.
            var signatureInfo = exists ? Context.Authenticode.Verify(driver.Path) : new SignatureInfo(SignatureState.Unknown, null, false);

            // The file name is tried first, and the service name only when the file name does not
            // match.
            var matched = Signatures.BestMatch(fileName, SignatureType.VulnerableDriver)
                          ?? Signatures.BestMatch(driver.ServiceName, SignatureType.VulnerableDriver);
            if (matched is not null)
            {
                var evidence = DriverEvidence(driver, signatureInfo);
                evidence.Sha256 = await Context.Hasher.Sha256Async(driver.Path, ct).ConfigureAwait(false);
                // When the driver is only registered, the severity drops one enum step unless it
                // is Clean; a loaded driver keeps the signature's severity.
                var severity = driver.Loaded || matched.Severity == Severity.Clean ? matched.Severity : matched.Severity - 1;
                AddSignature(matched,
                    "Bilinen zafiyetli/riskli sürücü: " + fileName,
                    driver.Loaded ? "Sürücü şu anda çekirdekte yüklü." : "Sürücü servis olarak kayıtlı (şu an yüklü değil).",
                    evidence,
                    exists ? File.GetLastWriteTime(driver.Path) : null,
                    severity);
                // A signature match skips Evaluate and the third-party summary for this driver.
                continue;
            }

            var verdict = DriverAnalyzer.Evaluate(driver, signatureInfo, exists, PathUtil.Classify(driver.Path));
            if (verdict is not null)
            {
                var evidence = DriverEvidence(driver, signatureInfo);
                evidence.Sha256 = await Context.Hasher.Sha256Async(driver.Path, ct).ConfigureAwait(false);

                // İmza/konum bulgusuyla birlikte bir bilinen-kötü-hash eşleşmesi çok daha ağır bir bulgudur.
                var hashMatch = Signatures.MatchHash(evidence.Sha256);
                if (hashMatch is not null)
                {
                    // On a hash hit, the hash signature's title replaces the verdict title, but
                    // the verdict's description is kept.
                    AddSignature(hashMatch, "Bilinen sürücü hash'i: " + fileName, verdict.Description, evidence);
                }
                else
                {
                    Add(verdict.Severity, verdict.Title, verdict.Description, evidence, null,
                        exists ? File.GetLastWriteTime(driver.Path) : null);
                }
            }
            else if (driver.Loaded && signatureInfo.IsValid && !DriverAnalyzer.IsMicrosoftSigner(signatureInfo.Signer))
            {
                // Üçüncü parti ama geçerli imzalı: özet olarak listele (her biri ayrı bulgu değil).
                thirdParty.Add($"{fileName}  —  {signatureInfo.Signer}");
            }
        }

        // Kullanıcı alanındaki sürücü dosyaları — bilinen zafiyetli sürücü adıyla (yüklü olmayabilir; eşleyici dosyası).
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] dropSpots =
        {
            System.IO.Path.GetTempPath(),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
            System.IO.Path.Combine(userProfile, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        foreach (var spot in dropSpots)
        {
            // Each folder is searched one level deep, with at most 2000 .sys files.
            foreach (var file in SafeEnumerateFiles(spot, "*.sys", maxDepth: 1, maxFiles: 2000))
            {
                ct.ThrowIfCancellationRequested();
                // Files already covered by the driver map were judged in the loop above.
                if (drivers.ContainsKey(file))
                {
                    continue;
                }
                var matched = Signatures.BestMatch(System.IO.Path.GetFileName(file), SignatureType.VulnerableDriver);
                if (matched is null)
                {
                    continue;
                }
                var evidence = await BuildFileEvidenceAsync(file, ct, includeHash: true).ConfigureAwait(false);
                AddSignature(matched, "Zafiyetli sürücü kopyası: " + System.IO.Path.GetFileName(file),
                    "Bilinen bir zafiyetli sürücü dosyası kullanıcı/geçici klasörde duruyor (sürücü eşleyici kalıntısı).",
                    evidence, File.GetLastWriteTime(file),
                    matched.Severity < Severity.High ? Severity.High : matched.Severity);
            }
        }

        // The summary always gets added, even when nothing was found; its raw text holds the
        // distinct third-party lines, sorted and capped at 120.
        Add(Severity.Clean, "Sürücü özeti",
            $"{drivers.Values.Count(static d => d.Loaded)} yüklü çekirdek modülü, {drivers.Count} kayıt; {thirdParty.Count} üçüncü parti imzalı sürücü.",
            new Evidence
            {
                Raw = string.Join(Environment.NewLine, thirdParty.Distinct().OrderBy(static s => s).Take(120))
            }.With("key", "driver-summary"));
    }

    /// <summary>
    /// File existence is checked again here for the status text; the base address is shown in hex
    /// only when nonzero, so registry-only records leave it out.
    /// </summary>
    private static Evidence DriverEvidence(DriverRecord driver, SignatureInfo signature)
    {
        return new Evidence
        {
            Path = driver.Path,
            SignatureStatus = File.Exists(driver.Path) ? signature.Display : "dosya yok",
            Signer = signature.Signer,
            Raw = $"{driver.Path} | servis: {driver.ServiceName ?? "-"} | yüklü: {(driver.Loaded ? "evet" : "hayır")}"
        }.With("servis", driver.ServiceName)
            .With("yuklu", driver.Loaded ? "evet" : "hayir")
            .With("taban_adres", driver.BaseAddress != 0 ? "0x" + driver.BaseAddress.ToString("X") : null);
    }
}
