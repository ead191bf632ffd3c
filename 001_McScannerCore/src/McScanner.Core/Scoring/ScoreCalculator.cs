using McScanner.Signatures;

namespace McScanner.Core;

public static class ScoreCalculator
{
    public const double LowCap = 15;   // sum contribution cap for "Low"-level findings.

    public const double InfoCap = 5;   // sum contribution cap for "Info"-level findings (theme etc.).

    public const int CheatingThreshold = 55;

    /// <summary>
    /// An information-level module (M7/M9/M10) counts as a trace only, never as direct cheat evidence;
    /// a "hayır" (no) in <c>dogrudan_kanit</c> in the evidence has the same effect.
    /// </summary>
    public const string NotDirectEvidenceKey = "dogrudan_kanit";

    public const double CTierPoint = 1;

    public const double CTierCap = 6;

    /// <summary>
    /// A trace-only finding can still add to the score, but it can never unlock the "Net Hile"
    /// verdict.
    /// </summary>
    public static bool IsTraceOnly(Finding f)
    {
        if (f.ModuleId is "M7" or "M9" or "M10") return true;
        // This is an exact, case-sensitive match on "hayır"; any other value leaves the finding as
        // possible direct evidence.
        return f.Evidence?.Extra is not null
               && f.Evidence.Extra.TryGetValue(NotDirectEvidenceKey, out var d)
               && d == "hayır";
    }

    public static bool IsDirectCheatEvidence(Finding f)
    {
        if (f.IsDiagnostic || f.Suppressed) return false;
        if (IsTraceOnly(f)) return false;
        var tier = f.Tier.GetValueOrDefault();
        if (tier == EvidenceTier.C) return false;
        // A signature match in these categories counts whatever its severity, as long as it is not
        // tier C.
        if (!string.IsNullOrEmpty(f.SignatureId) && f.Category is Categories.CheatClient or Categories.GhostClient) return true;
        return tier == EvidenceTier.A
               && f.ModuleId is "M3" or "M4" or "M6"
               && f.Severity >= Severity.High;
    }

    // Tier-C findings add a flat point each to a separate pile that is capped at CTierCap.
    public static ScoreResult Calculate(IEnumerable<Finding> findings, IReadOnlyDictionary<string, int>? moduleWeights = null)
    {
        var bySev = new Dictionary<string, int> { ["Critical"] = 0, ["High"] = 0, ["Medium"] = 0, ["Low"] = 0, ["Info"] = 0 };
        var byCat = new Dictionary<string, int>(StringComparer.Ordinal);
        var dedupe = new Dictionary<string, (double Weight, Severity Sev, EvidenceTier Tier)>(StringComparer.OrdinalIgnoreCase);
        var byTier = new Dictionary<string, int> { ["A"] = 0, ["B"] = 0, ["C"] = 0 };
        int devToolCount = 0;
        var devToolIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scored = new List<Finding>();

        foreach (var f in findings)
        {
            // Only these findings are checked later for direct evidence.
            if (!f.IsDiagnostic && !f.Suppressed) scored.Add(f);
            if (f.IsDiagnostic || f.Suppressed)
            {
                // Diagnostics AND whitelist-suppressed findings stop contributing to the score.
                f.Weight = 0;
                continue;
            }
            // A module weight is a percentage and defaults to 100 when no entry exists. For
            // example, a severity weight of 20 with module weight 80 on tier B gives 20*80/100*0.5
            // = 8.
            int modW = moduleWeights != null && moduleWeights.TryGetValue(f.ModuleId, out var w) ? w : 100;
            double raw = f.Tier switch
            {
                EvidenceTier.B => (double)f.Severity.Weight() * modW / 100.0 * 0.5,   // behavioral/heuristic: halved
                EvidenceTier.C => CTierPoint,                                        // dev tool: flat tiny constant
                _ => (double)f.Severity.Weight() * modW / 100.0,                     // A (or unset)
            };
            // The per-finding cap is applied after tier scaling, so it also bounds the tier-C
            // point.
            if (f.MaxContribution is { } cap) raw = Math.Min(raw, cap);
            f.Weight = raw;
            // A finding with no tier is counted as A, both here and in dedupe.
            byTier[(f.Tier ?? EvidenceTier.A).ToString()]++;
            if (f.Category == FindingContextResolver.DevToolCategory)
            {
                devToolCount++;
                if (f.Tier == EvidenceTier.C) devToolIds.Add(f.SignatureId ?? f.Fingerprint); // set-based; Tier-B dev artifacts don't count
            }

            bySev[f.Severity.ToString()] = bySev[f.Severity.ToString()] + 1;
            var cat = string.IsNullOrEmpty(f.Category) ? "Diğer" : f.Category;
            byCat[cat] = byCat.TryGetValue(cat, out var c) ? c + 1 : 1;

            var key = !string.IsNullOrEmpty(f.SignatureId) ? "sig:" + f.SignatureId : "fp:" + (string.IsNullOrEmpty(f.Fingerprint) ? f.Id : f.Fingerprint);
            // Findings that share a signature, or a fingerprint or Id if there is no signature,
            // are scored once at their highest weight. The severity, category and tier counts
            // above still count every finding.
            if (!dedupe.TryGetValue(key, out var prev) || raw > prev.Weight)
                dedupe[key] = (raw, f.Severity, f.Tier ?? EvidenceTier.A);
        }

        double info = 0, low = 0, rest = 0, cRaw = 0;
        foreach (var (weight, sev, tier) in dedupe.Values)
        {
            if (tier == EvidenceTier.C)
            {
                cRaw += weight;
                continue;
            }
            switch (sev)
            {
                case Severity.Info: info += weight; break;
                case Severity.Low: low += weight; break;
                default: rest += weight; break;  // Medium and above
            }
        }
        var cContrib = Math.Min(cRaw, ScoreCalculator.CTierCap);  // the C-tier cap
        var notes = new List<string>();
        if (cRaw > ScoreCalculator.CTierCap) notes.Add($"C tavanı uygulandı: {cRaw:0.#} puan {ScoreCalculator.CTierCap:0} puana kırpıldı.");

        var badges = new List<string>();
        // This counts distinct tier-C dev-tool ids, never more than the capped C pile. For
        // example, 8 ids give min(8, 6) = 6.
        var devToolContribution = Math.Min(devToolIds.Count * ScoreCalculator.CTierPoint, cContrib);
        if (devToolCount > 0)
        {
            badges.Add("Dev araçlı");
            notes.Add($"Dev araçları: {devToolCount} bulgu, katkı {devToolContribution:0.#}/{ScoreCalculator.CTierCap:0}");
        }

        // Example: rest 30, low 20, info 3 and cRaw 8 give 30 + 15 + 3 + 6 = 54.
        double score = rest + Math.Min(low, LowCap) + Math.Min(info, InfoCap) + cContrib;

        // "Net Hile" needs at least one DIRECT cheat evidence: a signature match in the "Hile İstemcisi"
        // or "Ghost Client" categories, OR a High-or-above A-tier finding from the M3/M4/M6 modules.
        // Trace-only findings never count; without direct evidence the score is held just below the threshold.
        if (score >= ScoreCalculator.CheatingThreshold
            && !scored.Any(ScoreCalculator.IsDirectCheatEvidence))
        {
            notes.Add($"Net Hile için doğrudan hile kanıtı yok: skor {Math.Round(score):0} yerine {ScoreCalculator.CheatingThreshold - 1} ile sınırlandı (zayıf işaretlerin toplamı).");
            score = ScoreCalculator.CheatingThreshold - 1;
        }

        // Rounding halves away from zero means 29.5 becomes 30, which is "Kirli".
        int s = (int)Math.Clamp(Math.Round(score, MidpointRounding.AwayFromZero), 0, 100);
        var verdict = ToVerdict(s);
        // RawSum is the uncapped total of the deduplicated weights, while Score uses the capped
        // piles.
        return new ScoreResult
        {
            Score = s,
            Verdict = verdict,
            VerdictLabel = Label(verdict),
            RawSum = Math.Round(rest + low + info + cRaw, 2),
            ByCategory = byCat,
            BySeverity = bySev,
            ByTier = byTier,
            CContribution = Math.Round(cContrib, 2),
            CCapApplied = cRaw > ScoreCalculator.CTierCap,
            Notes = notes,
            Badges = badges,
            DevToolCount = devToolCount,
            DevToolContribution = devToolContribution,
        };
    }

    public static Verdict ToVerdict(int score) =>
        score >= ScoreCalculator.CheatingThreshold ? Verdict.Cheating :
        score >= 30 ? Verdict.Dirty :
        score >= 12 ? Verdict.Suspicious : Verdict.Clean;

    public static string Label(Verdict verdict) => verdict switch
    {
        Verdict.Cheating => "Net Hile",
        Verdict.Dirty => "Kirli",
        Verdict.Suspicious => "Şüpheli",
        _ => "Temiz",
    };
}
