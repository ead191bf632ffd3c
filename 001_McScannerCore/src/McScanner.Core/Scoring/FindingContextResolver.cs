/*
 * Gives each finding evidence tier A, B or C through an ordered chain of rules in which the first
 * matching rule decides. ResolveAsync runs the rules synchronously, stores the tier and sets
 * Resolved. The rules may also set MaxContribution and ContextClass on the finding. They check
 * diagnostics, known-client signatures, WindowsApps paths, unsigned Java memory hits, Extra flags
 * and the resident, dev and injector classes, then fall back to a per-module default.
 */
using McScanner.Core.Native;

namespace McScanner.Core;

/// <summary>Assigns an evidence tier to each finding from a deterministic rule set over its context.</summary>
public sealed class FindingContextResolver
{
    /// <summary>Category of developer tooling findings and the contribution cap applied when such a finding's
    /// module is loaded into a Java process.</summary>
    public const string DevToolCategory = "dev_tool";
    public const double DevToolInJavaCap = 8.0;

    public Task<EvidenceTier> ResolveAsync(Finding finding, FindingContext context)
    {
        var tier = Resolve(finding, context);
        finding.Tier = tier;
        finding.Resolved = true;
        return Task.FromResult(tier);
    }

    private static EvidenceTier Resolve(Finding finding, FindingContext context)
    {
        // Cleared first so that a second pass over the same finding does not keep an old cap.
        finding.MaxContribution = null;
        if (finding.IsDiagnostic) return EvidenceTier.C;

        var path = finding.Evidence.Path;
        var hasPid = finding.Evidence.Pid is > 0;
        var inSession = context.InSession(finding.EventTime);

        // Known-client signatures: A inside a game root, B elsewhere.
        if (!string.IsNullOrEmpty(finding.SignatureId) &&
            (finding.Category is Categories.CheatClient or Categories.GhostClient))
        {
            return IsUnderGameRoot(path, context) ? EvidenceTier.A : EvidenceTier.B;
        }

        // Runs before the class rules, so the path is capped at 1.0 even when it had no class; a
        // class that is already set is kept.
        if (path != null && path.Contains("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase))
        {
            finding.ContextClass ??= "resident";
            finding.MaxContribution = 1.0; // class cap, never tier A
            return EvidenceTier.C;
        }

        // Unsigned memory findings inside a known Java process.
        if (finding.ModuleId == "M2" && finding.Evidence.Pid is int memPid &&
            context.JavaPids.Contains(memPid) && string.IsNullOrEmpty(finding.SignatureId))
        {
            return EvidenceTier.C;
        }

        // Only the exact value "evet" matches; any other value falls through.
        if (finding.Evidence.Extra.TryGetValue("cop_bosaltildi", out var copBosaltildi) && copBosaltildi == "evet")
        {
            return inSession ? EvidenceTier.B : EvidenceTier.C;
        }

        // Artifacts loaded by a JVM count for 30 days before the session start.
        if (finding.Evidence.Extra.TryGetValue("java_yukledi", out var javaYukledi) && javaYukledi == "evet")
        {
            // The floor is inclusive; a null EventTime gives C.
            var retentionFloor = context.SessionStart - TimeSpan.FromDays(30);
            return finding.EventTime is { } t && t >= retentionFloor ? EvidenceTier.B : EvidenceTier.C;
        }

        // Resident findings are capped unless they are drivers in a user-writable location outside ProgramData.
        if (finding.ContextClass == "resident")
        {
            // Only a Driver in a user-writable path outside ProgramData escapes the cap and goes
            // on to the rules below.
            if (finding.Category != Categories.Driver ||
                !PathUtil.IsUserWritable(path) || PathUtil.Classify(path) == PathZone.ProgramData)
            {
                finding.MaxContribution = 1.0;
                return EvidenceTier.C;
            }
        }

        if (finding.Category == DevToolCategory || finding.ContextClass is "dev" or "injector")
        {
            if (HasModuleInJava(path, context))
            {
                // A dev-class finding loaded into Java is A with no cap; other dev-tool or
                // injector findings are capped at 8.0.
                if (finding.ContextClass != "dev") finding.MaxContribution = DevToolInJavaCap;
                return EvidenceTier.A;
            }
            // A pid, an in-session time or a session run record gives B; otherwise C with a cap of
            // 1.0.
            if (hasPid || inSession || context.Session.RanInSession(path!)) return EvidenceTier.B;
            finding.MaxContribution = 1.0;
            return EvidenceTier.C;
        }

        // Default rule per module.
        switch (finding.ModuleId)
        {
            case "M3":
            case "M4":
            case "M6":
                return EvidenceTier.A;
            case "M1":
                finding.MaxContribution = 1.0;
                return EvidenceTier.C;
            case "M2":
                // Without a module match, B needs both a pid and either an in-session time or a
                // session run record.
                if (HasModuleInJava(path, context)) return EvidenceTier.A;
                if (!hasPid || (!inSession && !context.Session.RanInSession(path!))) return EvidenceTier.C;
                return EvidenceTier.B;
            case "M5":
                return IsInModsFolder(path, context) ? EvidenceTier.A : EvidenceTier.B;
            case "M7":
                return inSession ? EvidenceTier.B : EvidenceTier.C;
            case "M8":
            case "M9":
                return inSession && IsRelevant(finding) ? EvidenceTier.B : EvidenceTier.C;
            case "M11":
                return finding.Evidence.Extra.TryGetValue("yuklu", out var yukluDurum) && yukluDurum == "evet"
                    ? EvidenceTier.B
                    : EvidenceTier.C;
            case "M12":
                return hasPid ? EvidenceTier.B : EvidenceTier.C;
            case "M13":
                // B only for a pid that is not a Java process and an Extra "topmost" of "evet".
                return hasPid && !context.JavaPids.Contains(finding.Evidence.Pid!.Value) &&
                       finding.Evidence.Extra.TryGetValue("topmost", out var topmost) && topmost == "evet"
                    ? EvidenceTier.B
                    : EvidenceTier.C;
            case "M14":
                return EvidenceTier.B;
            case "M15":
                // A missing pid or a non-Java pid gives C.
                return hasPid && context.JavaPids.Contains(finding.Evidence.Pid!.Value) ? EvidenceTier.A : EvidenceTier.C;
            default:
                return EvidenceTier.C;
        }
    }

    /// <summary>
    /// Any signature id counts; otherwise the status must start with one of three ordinal,
    /// case-sensitive prefixes.
    /// </summary>
    private static bool IsRelevant(Finding finding)
    {
        if (!string.IsNullOrEmpty(finding.SignatureId)) return true;
        var status = finding.Evidence.SignatureStatus;
        return !string.IsNullOrEmpty(status) &&
               (status.StartsWith("İmzasız", StringComparison.Ordinal) ||
                status.StartsWith("Geçersiz", StringComparison.Ordinal) ||
                status.StartsWith("Güvenilmeyen", StringComparison.Ordinal));
    }

    /// <summary>
    /// A path matches if it is a loaded module or shares a directory with one; for example,
    /// C:\x\a.dll matches a loaded C:\x\b.dll. The directory test ignores case and scans every
    /// module.
    /// </summary>
    private static bool HasModuleInJava(string? path, FindingContext context)
    {
        if (string.IsNullOrWhiteSpace(path) || context.JavaModulePaths.Count == 0) return false;
        if (context.JavaModulePaths.Contains(path)) return true;
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory)) return false;
        foreach (var module in context.JavaModulePaths)
        {
            if (string.Equals(Path.GetDirectoryName(module), directory, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static bool IsUnderGameRoot(string? path, FindingContext context) =>
        context.GameRoots.Any(root => PathUtil.IsUnder(path, root));

    /// <summary>
    /// Only the mods folder directly inside each game root counts.
    /// </summary>
    private static bool IsInModsFolder(string? path, FindingContext context)
    {
        foreach (var root in context.GameRoots)
        {
            if (PathUtil.IsUnder(path, Path.Combine(root, "mods"))) return true;
        }
        return false;
    }
}
