using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using McScanner.Core.Native;
using McScanner.Signatures;
using Microsoft.Data.Sqlite;

namespace McScanner.Core;

/// <summary>
/// Reusable base class for all scan modules. Failures inside <see cref="Try"/>/<see cref="TryAsync"/>
/// are recorded as non-finding diagnostics instead of being thrown.
/// </summary>
public abstract class ScanModuleBase : IScanModule, IPartialResultSource
{
    /// <summary>
    /// Holds only first occurrences, in arrival order. Repeats only update the entry kept in
    /// _byFingerprint.
    /// </summary>
    private readonly ConcurrentQueue<Finding> _findings = new();

    // Fingerprint -> finding so that repeated hits are aggregated rather than listed 500 times.
    private readonly ConcurrentDictionary<string, Finding> _byFingerprint = new(StringComparer.Ordinal);

    protected ScanModuleBase(ScanContext context)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Category { get; }

    protected ScanContext Context { get; }
    protected SignatureDatabase Signatures => Context.Signatures;
    protected ScanOptions Options => Context.Options;
    /// <summary>
    /// Feeds ModuleCatalog.Weights for score normalization.
    /// </summary>
    public virtual int SeverityWeight => 100;
    public virtual bool RequiresAdmin => false;

    /// <summary>Implement detection logic here; findings are recorded only via the Add/AddSignature helpers.</summary>
    protected abstract Task ExecuteAsync(CancellationToken ct);

    public async Task<IReadOnlyList<Finding>> RunAsync(CancellationToken cancellationToken)
    {
        // Clearing both collections lets one instance run again. Snapshot during a run returns
        // whatever is queued so far.
        _findings.Clear();
        _byFingerprint.Clear();   // never carry aggregation state across scans
        await ExecuteAsync(cancellationToken).ConfigureAwait(false);
        return Snapshot();
    }

    /// <inheritdoc />
    public IReadOnlyList<Finding> Snapshot() => _findings.ToArray();

    // ---------------------------------------------------------------
    // Finding helpers
    // ---------------------------------------------------------------

    /// <summary>Record a finding; repeated fingerprints are merged and tagged with a count.</summary>
    protected Finding Add(Finding finding)
    {
        // Always overwritten with this module's Id, even if the caller set another.
        finding.ModuleId = Id;
        if (string.IsNullOrEmpty(finding.Category)) finding.Category = Category;
        // Computed after the category default is applied, so the fingerprint sees the final
        // category.
        if (string.IsNullOrEmpty(finding.Fingerprint)) finding.Fingerprint = Fingerprints.Compute(finding);

        // Under concurrency the losing caller gets the stored finding. A repeat is never enqueued,
        // whitelisted or reported again; only its counter changes.
        if (!_byFingerprint.TryAdd(finding.Fingerprint, finding))
        {
            var existing = _byFingerprint[finding.Fingerprint];
            // The lock serializes concurrent increments of the same counter.
            lock (existing)
            {
                // A missing or unparsable value counts as 1. So the first repeat stores "2" and
                // the next "3".
                var count = existing.Evidence.Extra.TryGetValue("tekrar", out var prev) &&
                            int.TryParse(prev, out var n)
                    ? n
                    : 1;
                existing.Evidence.Extra["tekrar"] = (count + 1).ToString();
            }

            return existing;
        }

        // Whitelisted findings are still enqueued and reported, only flagged as suppressed.
        if (!finding.IsDiagnostic)
        {
            var allowReason = Context.Whitelist.Check(finding);
            if (allowReason is not null)
            {
                finding.Suppressed = true;
                finding.SuppressReason = allowReason;
            }
        }

        _findings.Enqueue(finding);
        Context.ReportFinding(finding);
        return finding;
    }

    /// <summary>Record a finding built from its parts.</summary>
    protected Finding Add(Severity severity, string title, string description,
        Evidence? evidence = null, string? category = null, DateTimeOffset? eventTime = null) =>
        Add(new Finding
        {
            Severity = severity,
            Title = title,
            Description = description,
            Evidence = evidence ?? new Evidence(),
            Category = category ?? Category,
            EventTime = eventTime,
        });

    /// <summary>Record a finding directly backed by a signature entry.</summary>
    protected Finding AddSignature(SignatureEntry signature, string title,
        string description, Evidence evidence, DateTimeOffset? eventTime = null, Severity? severity = null)
    {
        evidence.With("imza_notu", signature.Note)
            .With("imza_kaynagi", signature.Source)
            .With("imza_deseni", signature.Match);

        return Add(new Finding
        {
            Severity = severity ?? signature.Severity,
            Title = title,
            Description = description,
            Evidence = evidence,
            Category = string.IsNullOrEmpty(signature.Category) ? Category : signature.Category,
            SignatureId = signature.Id,
            Client = signature.Client,
            ContextClass = signature.ContextClass,
            EventTime = eventTime,
        });
    }

    /// <summary>
    /// Record a diagnostic finding. Diagnostic entries carry <see cref="Severity.Info"/> and
    /// are flagged as diagnostic, so the whitelist check is skipped for them.
    /// </summary>
    protected Finding Diagnostic(string title, string detail, string? path = null)
    {
        // Diagnostics also go through fingerprint merging, so an identical repeated failure
        // collapses into one entry with a count.
        Log(title + ": " + detail, "warn");
        return Add(new Finding
        {
            Severity = Severity.Info,
            Title = title,
            Description = detail,
            Category = Categories.Diagnostic,
            IsDiagnostic = true,
            Evidence = new Evidence { Path = path, Raw = detail },
        });
    }

    protected void Log(string message, string level = "info") => Context.Log(Id, level, message);

    /// <summary>Populate Sha256 + Authenticode verdict for a path; <paramref name="compute"/> false gives the path alone.</summary>
    protected async Task<Evidence> BuildFileEvidenceAsync(string? path, CancellationToken ct,
        bool verifySignature = true, bool includeHash = true, bool compute = true)
    {
        var evidence = new Evidence { Path = path };
        // When compute is false or the path is blank, only Path is set.
        if (!compute || string.IsNullOrWhiteSpace(path)) return evidence;
        if (includeHash) evidence.Sha256 = await Context.Hasher.Sha256Async(path, ct).ConfigureAwait(false);
        // Authenticode is checked only for files that exist.
        if (verifySignature && System.IO.File.Exists(path))
        {
            var info = Context.Authenticode.Verify(path);
            evidence.SignatureStatus = info.Display;
            evidence.Signer = info.Signer;
        }

        return evidence;
    }

    // ---------------------------------------------------------------
    // Safe traversal
    // ---------------------------------------------------------------

    /// <summary>Enumerate files without ever throwing on inaccessible directories.</summary>
    protected static IEnumerable<string> SafeEnumerateFiles(string root, string pattern,
        int maxDepth, int maxFiles = int.MaxValue)
    {
        // A missing root yields nothing instead of throwing.
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) yield break;

        // An explicit stack avoids recursion on deep trees. Subfolders are visited last-pushed
        // first.
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((root, 0));
        int yielded = 0;

        while (pending.Count > 0)
        {
            var (dir, depth) = pending.Pop();

            string[] files;
            string[] subDirs;
            try
            {
                files = Directory.GetFiles(dir, pattern);
                // The root is depth 0. With maxDepth 0 only root files are listed; with 2, root,
                // children and grandchildren.
                subDirs = depth < maxDepth ? Directory.GetDirectories(dir) : Array.Empty<string>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // A listing failure skips that folder entirely, its files as well as its
                // subfolders.
                continue;
            }

            foreach (var file in files)
            {
                // The check comes before yielding. maxFiles 0 yields nothing; with 3, the fourth
                // file ends the whole walk.
                if (yielded++ >= maxFiles) yield break;
                yield return file;
            }

            foreach (var sub in subDirs)
            {
                // Never descend into packages/caches — orders of magnitude too large.
                var name = Path.GetFileName(sub);
                // Names compare case-sensitively, so a differently cased "Node_Modules" is still
                // descended.
                if (name == "node_modules" || name == ".gradle" || name == ".m2" ||
                    name == ".git" || name == "$RECYCLE.BIN") continue;
                pending.Push((sub, depth + 1));
            }
        }
    }

    /// <summary>Run an IO/registry action; convert any benign failure into a diagnostic finding.</summary>
    protected bool Try(string what, Action action, string? path = null)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (IsBenign(ex))
        {
            // Returns false so callers can skip steps that depend on this one.
            Diagnostic("Erişilemedi: " + what, Describe(ex), path);
            return false;
        }
    }

    protected async Task<bool> TryAsync(string what, Func<Task> action, string? path = null)
    {
        try
        {
            await action().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (IsBenign(ex))
        {
            Diagnostic("Erişilemedi: " + what, Describe(ex), path);
            return false;
        }
    }

    /// <summary>
    /// OperationCanceledException is not listed, so Try and TryAsync let cancellation propagate.
    /// Any other unlisted exception also escapes.
    /// </summary>
    public static bool IsBenign(Exception ex) =>
        ex is UnauthorizedAccessException or SecurityException or IOException or
            Win32Exception or InvalidDataException or System.Management.ManagementException or
            COMException or SqliteException or InvalidOperationException or NotSupportedException
            or ArgumentException or DllNotFoundException;

    /// <summary>
    /// Type and message only; the stack trace is dropped.
    /// </summary>
    protected static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message;
}
