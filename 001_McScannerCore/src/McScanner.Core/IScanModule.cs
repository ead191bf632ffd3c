/*
 * Contract for a scan module: identity, category, weight, and a cancellable async run returning
 * findings.
 */
namespace McScanner.Core;

public interface IScanModule
{
    string Id { get; }

    string Name { get; }

    string Category { get; }

    int SeverityWeight { get; }

    Task<IReadOnlyList<Finding>> RunAsync(CancellationToken cancellationToken);
}
