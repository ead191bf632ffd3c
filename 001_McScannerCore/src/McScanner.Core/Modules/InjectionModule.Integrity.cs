using System.Buffers.Binary;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;
using Microsoft.Win32.SafeHandles;

namespace McScanner.Core.Modules;

/// <summary>
/// Süreç içi bütünlük: hedef modüllerin dışa aktarılan fonksiyonlarının ilk baytları diskteki dosyayla
/// karşılaştırılır (inline hook) ve ntdll'in unload izinden oyuna yüklenip çıkarılmış DLL'ler okunur.
/// </summary>
public sealed partial class InjectionModule
{
    /// <summary>Detour zincirinde (trambolin → asıl kod) izlenecek en çok atlama.</summary>
    private const int MaxJumpHops = 4;

    /// <summary>Bellekteki ilk baytları diskteki dosyadan farklı bir atlamaya dönüşmüş fonksiyon.
    /// <paramref name="Target"/> atlama zinciri izlendikten sonra varılan adres, <paramref name="TargetModule"/>
    /// onu içeren imaj (hiçbir imaja ait değilse null).</summary>
    internal sealed record HookedFunction(string Module, string Export, long Address, InlineHook Hook,
        long Target, string? TargetModule, bool TargetTrusted);

    private IntegrityStats AnalyzeIntegrity(ProcessInfo process, SafeProcessHandle handle, List<ModuleRecord> modules,
        List<MappedImage> images, List<MemoryRegion> regions, string? javaHome, CancellationToken ct)
    {
        long? ReadPointer(long address)
        {
            Span<byte> value = stackalloc byte[8];
            return ProcessMemory.Read(handle, address, value) == 8 ? BinaryPrimitives.ReadInt64LittleEndian(value) : null;
        }

        var memory = new byte[GameIntegrityAnalyzer.PrologueBytes];
        var hooks = new List<HookedFunction>();
        int functionsChecked = 0;
        foreach (var module in modules)
        {
            var name = InjectionAnalyzer.FileNameOf(module.Path);
            if (!GameIntegrityAnalyzer.HookTargets.TryGetValue(name, out var exports)) continue;
            var (bytes, pe) = LoadPe(module.Path);
            if (pe is null) continue;

            // Liste yoksa modülün tüm dışa aktarımları denetlenir.
            foreach (var export in exports ?? pe.Exports.Keys)
            {
                ct.ThrowIfCancellationRequested();
                if (!pe.Exports.TryGetValue(export, out var rva) || pe.RvaToOffset(rva) is not { } offset) continue;
                long address = module.Base + rva;
                // Yalnız kod: veri dışa aktarımları çalışırken zaten değişir.
                if (InjectionAnalyzer.FindRegion(regions, address) is not { } region || !MemoryFlags.IsExecutable(region.Protect)) continue;
                int length = Math.Min(memory.Length, bytes.Length - offset);
                if (length <= 0 || ProcessMemory.Read(handle, address, memory.AsSpan(0, length)) < length) continue;
                functionsChecked++;

                if (GameIntegrityAnalyzer.DetectInlineHook(memory.AsSpan(0, length), bytes.AsSpan(offset, length), address, ReadPointer)
                    is not { Target: not 0 } hook) continue;
                long target = FollowDetour(handle, hook.Target, ReadPointer);
                var owner = images.FirstOrDefault(i => i.ToRange().Contains(target))?.Path;
                var signature = owner is null || GameIntegrityAnalyzer.IsKnownOverlayModule(owner) ? null : Context.Authenticode.Verify(owner);
                bool trusted = signature is not null && signature.IsValid && Context.Whitelist.IsTrustedSigner(signature.Signer);
                hooks.Add(new HookedFunction(name, export, address, hook, target, owner, trusted));
            }
        }

        int overlayHooks = ReportHooks(process, hooks);
        int unloaded = ReportUnloadedModules(process, handle, javaHome);
        return new IntegrityStats(functionsChecked, hooks.Count, overlayHooks, unloaded);
    }

    /// <summary>Detour zincirini izler: hedefteki kod yine bir atlamaysa (trambolin) onun hedefine geçer.</summary>
    private static long FollowDetour(SafeProcessHandle handle, long target, Func<long, long?> readPointer)
    {
        var code = new byte[GameIntegrityAnalyzer.PrologueBytes];
        for (int hop = 0; hop < MaxJumpHops; hop++)
        {
            int read = ProcessMemory.Read(handle, target, code);
            if (GameIntegrityAnalyzer.FollowJump(code.AsSpan(0, read), target, readPointer) is not { } next) break;
            target = next;
        }
        return target;
    }

    /// <summary>
    /// Hook kararı: bilinen overlay'e giden detour bulgu değildir (null, overlay sayılır). Hiçbir modüle ait olmayan
    /// belleğe giden yüksek, güvenilir yayıncılı modüle giden düşük, yabancı modüle giden çizim fonksiyonu hook'u
    /// yüksek, diğerleri orta önemdedir.
    /// </summary>
    internal static Severity? JudgeHook(HookedFunction hook)
    {
        if (GameIntegrityAnalyzer.IsKnownOverlayModule(hook.TargetModule ?? "")) return null;
        if (hook.TargetModule is null) return Severity.High;
        if (hook.TargetTrusted) return Severity.Low;
        return GameIntegrityAnalyzer.IsRenderFunction(hook.Module, hook.Export) ? Severity.High : Severity.Medium;
    }

    /// <summary>Overlay dışındaki hook'ları hedef modüle göre gruplayıp raporlar; overlay hook sayısını döner.</summary>
    private int ReportHooks(ProcessInfo process, List<HookedFunction> hooks)
    {
        var findings = hooks.Select(h => (Hook: h, Severity: JudgeHook(h))).Where(j => j.Severity is not null).ToList();
        foreach (var group in findings.GroupBy(j => j.Hook.TargetModule ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var owner = group.Key.Length == 0 ? null : group.Key;
            var lines = group.Select(j =>
                $"{j.Hook.Module}!{j.Hook.Export} @0x{j.Hook.Address:X} {j.Hook.Hook.Kind} → 0x{j.Hook.Target:X}");
            Add(group.Max(j => j.Severity!.Value),
                owner is null
                    ? "Modül dışı belleğe yönlenen inline hook"
                    : "Oyun sürecinde inline hook: " + InjectionAnalyzer.FileNameOf(owner),
                owner is null
                    ? $"{process.Name} (PID {process.Pid}) içinde {group.Count()} fonksiyonun ilk baytları diskteki dosyadan farklı " +
                      "ve hiçbir modüle ait olmayan belleğe atlıyor. Elle eşlenmiş (manual map) kodun oyun fonksiyonlarını ele " +
                      "geçirmesinin izidir."
                    : $"{process.Name} (PID {process.Pid}) içinde {group.Count()} fonksiyon {InjectionAnalyzer.FileNameOf(owner)} " +
                      "modülüne yönlendirilmiş. Bilinen bir overlay (Discord, Steam, OBS...) değil; çizim fonksiyonlarındaki hook " +
                      "ESP/wallhack çizimi, girdi fonksiyonlarındaki hook otomatik tıklama / aim yardımı göstergesi olabilir." +
                      (group.All(j => j.Hook.TargetTrusted) ? " Modül güvenilir bir yayıncı imzalı (güvenlik / kayıt yazılımı olabilir)." : ""),
                new Evidence { Path = owner ?? process.Path, Pid = process.Pid, Raw = string.Join("\n", lines.Take(MaxListed)) }
                    .With("hook_sayisi", group.Count().ToString()).With("surec", process.Name)
                    .With("key", "hook|" + (owner ?? "?") + "|" + process.Path));
        }
        return hooks.Count - findings.Count;
    }

    /// <summary>
    /// Unload izindeki DLL'leri raporlar; grafik sürücüsü bileşenleri ve JRE'nin kendi DLL'leri sayılmaz.
    /// İzdeki (farklı adlı) DLL sayısını döner.
    /// </summary>
    private int ReportUnloadedModules(ProcessInfo process, SafeProcessHandle handle, string? javaHome)
    {
        if (ProcessMemory.ReadUnloadTrace(handle) is not { } trace)
        {
            Diagnostic($"Unload izi okunamadı: {process.Name} (PID {process.Pid})",
                "ntdll unload olay kaydı okunamadı; çıkarılmış DLL kontrolü atlandı.", process.Path);
            return 0;
        }

        var entries = GameIntegrityAnalyzer.ParseUnloadTrace(trace.Buffer, trace.ElementSize, trace.Count)
            .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var reported = entries.Where(g => !GameIntegrityAnalyzer.IsKnownDriverModule(g.Key) && !IsInDriverStore(g.Key)
                                          && !InjectionAnalyzer.IsKnownNativeLibrary(g.Key)
                                          && !(javaHome is not null && FileExists(Path.Combine(javaHome, "bin", g.Key))))
            .ToList();
        if (reported.Count == 0) return entries.Count;

        bool foreign = reported.Any(g => !FileExists(Path.Combine(Environment.SystemDirectory, g.Key)));
        Add(foreign ? Severity.Medium : Severity.Info, "Oyun sürecine yüklenip çıkarılmış DLL",
            $"{process.Name} (PID {process.Pid}) içine {reported.Count} DLL yüklenmiş ve sonra çıkarılmış (ntdll unload kaydı). " +
            (foreign
                ? "Aralarında Windows'a ait olmayanlar var: işini yapıp kendini boşaltan bir enjeksiyon ya da tarama öncesi " +
                  "çıkarılmış bir hile modülü olabilir."
                : "Hepsi Windows sistem DLL'i adında; bilgi amaçlıdır."),
            new Evidence
            {
                Path = process.Path,
                Pid = process.Pid,
                Raw = string.Join("\n", reported.Take(MaxListed).Select(g =>
                    $"{g.Key} taban=0x{g.First().BaseAddress:X} boyut=0x{g.First().Size:X} zaman damgası=0x{g.First().TimeDateStamp:X8}" +
                    (g.Count() > 1 ? $" ({g.Count()} kez)" : "")))
            }.With("adet", reported.Count.ToString()).With("surec", process.Name));
        return entries.Count;
    }
}
