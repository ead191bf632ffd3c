/*
 * Builds a compact indication log from scan results. Build drops diagnostic and suppressed
 * findings, sorts the rest by severity and then newest time, and asks Classify for a cheating or
 * warning label. Every labelled finding is counted and flags its module, but only the first of
 * each level and title becomes an item. Items are then ordered cheating first and capped at 60,
 * and Clean counts completed modules with no labelled finding.
 */
using McScanner.Signatures;

namespace McScanner.Core;

/// <summary>One compact indication line per relevant finding.</summary>
public sealed class Indication
{
    public string Level { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string ModuleId { get; set; } = "";
    public string FindingId { get; set; } = "";
    public string? Path { get; set; }
    /// <summary>Context tier of the finding, null when the finding was not tiered.</summary>
    public string? Tier { get; set; }
}

public sealed class IndicationLog
{
    public int Clean { get; set; }
    public int Warning { get; set; }
    public int Cheating { get; set; }
    public List<Indication> Items { get; set; } = new();
}

public static class IndicationBuilder
{
    private const int MaxItems = 60;

    public static IndicationLog Build(ScanResult result)
    {
        var log = new IndicationLog();
        var flaggedModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var relevant = result.Findings
            .Where(f => !f.IsDiagnostic && !f.Suppressed)
            .OrderByDescending(f => f.Severity)
            .ThenByDescending(f => f.EventTime ?? f.Timestamp)
            .ToList();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var finding in relevant)
        {
            var level = Classify(finding);
            if (level is null) continue;
            flaggedModules.Add(finding.ModuleId);
            if (level == "cheating") log.Cheating++; else log.Warning++;
            // Totals rise before this check, so repeated titles add to the counts without adding
            // items.
            if (!seen.Add(level + "|" + finding.Title)) continue;
            log.Items.Add(new Indication
            {
                Level = level,
                Title = finding.Title,
                Detail = !string.IsNullOrWhiteSpace(finding.Evidence.Path) ? finding.Evidence.Path! : Shorten(finding.Description),
                Path = finding.Evidence.Path,
                ModuleId = finding.ModuleId,
                FindingId = finding.Id,
                Tier = finding.Tier?.ToString()
            });
        }

        // cheating first, show the first N items as a bounded log display.
        log.Items = log.Items.OrderBy(i => i.Level == "cheating" ? 0 : 1).Take(MaxItems).ToList();

        // "Clean" counts completed modules with zero warning/cheating indications.
        log.Clean = result.Modules.Count(m => m.Status == ModuleRunStatus.Completed && !flaggedModules.Contains(m.Id));
        return log;
    }

    /// <summary>Returns "cheating", "warning" or null for a finding.</summary>
    public static string? Classify(Finding finding)
    {
        if (finding.IsDiagnostic || finding.Suppressed) return null;
        // A null Tier becomes the EvidenceTier member with value zero.
        var tier = finding.Tier.GetValueOrDefault();

        // Trace-only findings can at most warn, and only at High or above outside tier C.
        if (ScoreCalculator.IsTraceOnly(finding))
            return finding.Severity >= Severity.High && tier != EvidenceTier.C ? "warning" : null;

        if (!string.IsNullOrEmpty(finding.SignatureId) &&
            finding.Category is Categories.CheatClient or Categories.GhostClient)
            return "cheating";
        // After the known-client rule, any Critical finding outside tier C counts as cheating.
        if (tier != EvidenceTier.C && finding.Severity >= Severity.Critical) return "cheating";
        var isDevOrResident = finding.Category == FindingContextResolver.DevToolCategory ||
                              finding.ContextClass is "resident" or "dev";
        // A High finding in tier C still warns unless it is a dev tool or of the resident or dev
        // class.
        if (finding.Severity >= Severity.High && (tier != EvidenceTier.C || !isDevOrResident))
            return "warning";
        return null;
    }

    /// <summary>
    /// Caps text at 160 characters: 157 characters plus an ellipsis.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 160 ? text : text[..157] + "…";
}
