using McScanner.Signatures;

namespace McScanner.Core;

/// <summary>Summary of a module's execution, persisted for the report's module-status table.</summary>
public sealed class ModuleRunInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>
    /// Enums are written by name, so renaming a member changes new artifacts and stops older ones
    /// from deserializing.
    /// </summary>
    public ModuleRunStatus Status { get; set; }
    public long DurationMs { get; set; }
    public int FindingCount { get; set; }
    public string? Error { get; set; }
}

/// <summary>Progress notification delivered to the UI.</summary>
public sealed class ScanProgress
{
    public string ScanId { get; set; } = "";
    public string ModuleId { get; set; } = "";
    public string ModuleName { get; set; } = "";
    public int Completed { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// Supplied by the sender; nothing here derives it from Completed and Total.
    /// </summary>
    public int Percent { get; set; }
    public ModuleRunStatus Status { get; set; }
    public long DurationMs { get; set; }
    public int FindingCount { get; set; }
}

/// <summary>Risk score + verdict derived purely from findings and weights.</summary>
public sealed class ScoreResult
{
    /// <summary>0–100 normalized adjudication score.</summary>
    public int Score { get; set; }

    /// <summary>Localized label (Temiz / Şüpheli / Kirli / Net Hile).</summary>
    public string VerdictLabel { get; set; } = "Temiz";

    /// <summary>Comparison-safe categorical verdict for export, filters and policy logic.</summary>
    public Verdict Verdict { get; set; }

    /// <summary>Raw weighted sum before normalization (explainability for the report).</summary>
    public double RawSum { get; set; }

    /// <summary>How much C-grade (suspicion-only) evidence contributed ...</summary>
    public double CContribution { get; set; }

    /// <summary>... and whether the suspicion cap was applied.</summary>
    public bool CCapApplied { get; set; }

    /// <summary>Non-behavioral technical/development tool count (A/B weight applies).</summary>
    public int DevToolCount { get; set; }

    /// <summary>Points added by the depth-decayed development-tool rule (not a cheat signal).</summary>
    public double DevToolContribution { get; set; }

    /// <summary>Per-category (what user-mode scanners CAN see) score totals.</summary>
    public Dictionary<string, int> ByCategory { get; set; } = new();

    /// <summary>Counts by severity, used for the summary view.</summary>
    public Dictionary<string, int> BySeverity { get; set; } = new();

    /// <summary>Evidence counts by provenance tier (A / B / C).</summary>
    public Dictionary<string, int> ByTier { get; set; } = new();

    /// <summary>Neutral scoring transparency notes shown in UI/report/panel (no accusatory wording).</summary>
    public List<string> Notes { get; set; } = new();

    /// <summary>İncelenmeli işaretleri (panelde şüphe simgesi) — Skor 0 iken de görünür; başlık+gerekçe.</summary>
    public List<string> Badges { get; set; } = new();
}

/// <summary>
/// The portable, versioned scan artifact. Everything an admin or the panel needs is here,
/// including the module-status table.
/// </summary>
public sealed class ScanResult
{
    /// <summary>
    /// "N" gives 32 hex digits without dashes. Deserialization first makes a fresh Guid, then
    /// overwrites it with the stored id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? ScanCode { get; set; }   // server-assigned MCS-YYYY-NNNN (admin prompts look up by it)
    public string PlayerName { get; set; } = "";
    public string CaseNote { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string UserName { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset FinishedAt { get; set; }
    public bool IsElevated { get; set; }
    public bool Cancelled { get; set; }
    public bool Archived { get; set; }

    /// <summary>Scanner/module version for compatibility across old/new user reports.</summary>
    public string ScannerVersion { get; set; } = "";

    /// <summary>Signature entries that fed this run.</summary>
    public int SignatureCount { get; set; }

    /// <summary>
    /// Starts empty, so a new result serializes [] rather than null. An explicit null in JSON still
    /// replaces it with null.
    /// </summary>
    public List<Finding> Findings { get; set; } = new();
    public List<ModuleRunInfo> Modules { get; set; } = new();
    public ScoreResult Score { get; set; } = new();
    /// <summary>
    /// Left null when not filled. It is written as null because ScanJson does not ignore nulls.
    /// </summary>
    public FileActivitySummary? FileActivity { get; set; }
    public IndicationLog? Indications { get; set; }

    /// <summary>Transparency badges describing what this upload does/doesn't include.</summary>
    public UploadPrivacy? Privacy { get; set; }
}

/// <summary>Honest disclosure of what an upload does and doesn't include.</summary>
public sealed class UploadPrivacy
{
    public bool UserNamesMasked { get; set; }
    public List<string> DisabledModules { get; set; } = new();
    /// <summary>No binary blobs — only hashes/abstracted names/timestamps.</summary>
    public bool RawEvidenceIncluded { get; set; }
    /// <summary>Not a full disk file dump; only named evidence (+ tree when "her şeyi ara").</summary>
    public bool FullFileListIncluded { get; set; }
    /// <summary>Scanner client version that produced this artifact.</summary>
    public string ClientVersion { get; set; } = "";
}
