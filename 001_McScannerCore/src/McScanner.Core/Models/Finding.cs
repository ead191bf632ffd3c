using McScanner.Signatures;

namespace McScanner.Core;

public sealed class Finding
{
    /// <summary>
    /// A new random 32-character hex id for each instance. Fingerprint, not Id, is what stays the
    /// same for equal evidence.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ModuleId { get; set; } = "";
    public Severity Severity { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string? SignatureId { get; set; }
    public string? Client { get; set; }
    public Evidence Evidence { get; set; } = new();
    /// <summary>
    /// Timestamp is when the finding object was created. EventTime is when the artifact itself
    /// happened, and is null when that is unknown.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? EventTime { get; set; }
    public string Fingerprint { get; set; } = "";
    public bool Suppressed { get; set; }
    public string? SuppressReason { get; set; }

    /// <summary>Diagnostic findings (missing data, info notes) are never treated as evidence.</summary>
    public bool IsDiagnostic { get; set; }

    public double Weight { get; set; }

    /// <summary>Context tier assigned by the FindingContextResolver.</summary>
    public EvidenceTier? Tier { get; set; }

    /// <summary>True once the FindingContextResolver has run over this finding.</summary>
    public bool Resolved { get; set; }

    /// <summary>Origin class of the finding: "dev" | "resident" | "injector".</summary>
    public string? ContextClass { get; set; }

    /// <summary>Per-finding cap on the score contribution, assigned by the resolver.</summary>
    public double? MaxContribution { get; set; }
}
