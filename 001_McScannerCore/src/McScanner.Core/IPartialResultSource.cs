namespace McScanner.Core;

/// <summary>A module that can hand out the findings gathered so far.</summary>
public interface IPartialResultSource
{
    /// <summary>
    /// Returns only the findings gathered up to the moment of the call.
    /// </summary>
    IReadOnlyList<Finding> Snapshot();
}
