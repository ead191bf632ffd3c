/*
 * Merges duplicate signature findings in two passes. Diagnostic findings and findings with no
 * signature id are copied first, unchanged. Signed findings are then cut to one per module and
 * lowercased target, and the strongest one records the other signature ids in Extra. Those
 * survivors are grouped by module, signature, file name and whether the path is under any game
 * root. Each group with more than one member collapses into a single representative whose raw text
 * lists the merged entries.
 */
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core;

public static class FindingConsolidator
{
    private const int MaxListed = 40;

    public static List<Finding> Consolidate(IReadOnlyList<Finding> findings, IReadOnlyList<string> gameRoots)
    {
        var output = new List<Finding>(findings.Count);
        var signed = new List<Finding>();
        foreach (var finding in findings)
        {
            if (finding.IsDiagnostic || string.IsNullOrEmpty(finding.SignatureId)) output.Add(finding);
            else signed.Add(finding);
        }

        var bestPerTarget = signed
            .GroupBy(f => (f.ModuleId, Target: Target(f).ToLowerInvariant()))
            .Select(targetGroup =>
            {
                // Highest severity wins; on a tie a non-"generic" client sorts first.
                var best = targetGroup.OrderByDescending(f => f.Severity)
                    .ThenBy(f => IsGeneric(f) ? 1 : 0)
                    .First();
                // Other signatures that matched the same target are listed on the strongest finding.
                var otherNames = targetGroup.Where(f => f != best).Select(f => f.SignatureId!).Distinct().ToList();
                if (otherNames.Count > 0) best.Evidence.With("diger_imzalar", string.Join(", ", otherNames));
                return best;
            })
            .ToList();

        // Copies of one file name at different paths, such as the same jar in two folders, fall
        // into one group and are split only by whether each path lies under a game root.
        foreach (var cat in bestPerTarget.GroupBy(f => (f.ModuleId, f.SignatureId, FileName: FileName(Target(f)).ToLowerInvariant(), InGame: gameRoots.Any(r => PathUtil.IsUnder(f.Evidence.Path, r)))))
        {
            var group = cat.ToList();
            if (group.Count == 1)
            {
                output.Add(group[0]);
                continue;
            }

            // The representative is the most severe and, among equals, the latest; a missing
            // EventTime sorts as MinValue.
            var representative = group.OrderByDescending(f => f.Severity).ThenByDescending(f => f.EventTime ?? DateTimeOffset.MinValue).First();
            var timeline = group.OrderByDescending(f => f.EventTime ?? DateTimeOffset.MinValue).ToList();
            var distinct = timeline
                .Select(f => $"{f.EventTime?.ToString("yyyy-MM-dd HH:mm") ?? "zaman yok"} | {Target(f)}")
                .Distinct().ToList();

            representative.Evidence.With("kayit_sayisi", group.Count.ToString());
            // Lists at most 40 distinct "time | target" lines, then a count of the rest, then the
            // representative's earlier raw text.
            representative.Evidence.Raw =
                $"{group.Count} kayıt birleştirildi:\n" + string.Join("\n", distinct.Take(MaxListed)) +
                (distinct.Count > MaxListed ? $"\n… {distinct.Count - MaxListed} kayıt daha" : "") +
                (string.IsNullOrEmpty(representative.Evidence.Raw) ? "" : "\n\n" + representative.Evidence.Raw);
            representative.Description += $" ({group.Count} benzer kayıt tek satırda birleştirildi; tüm konumlar ham veride.)";
            representative.EventTime = group.Max(f => f.EventTime);
            output.Add(representative);
        }
        return output;
    }

    private static string Target(Finding f) =>
        !string.IsNullOrWhiteSpace(f.Evidence.Path) ? f.Evidence.Path : f.Evidence.Raw ?? f.Title;

    private static string FileName(string target)
    {
        var slash = target.LastIndexOfAny(new[] { '\\', '/' });
        return slash < 0 ? target : target[(slash + 1)..];
    }

    private static bool IsGeneric(Finding f) => string.Equals(f.Client, "generic", StringComparison.OrdinalIgnoreCase);
}
