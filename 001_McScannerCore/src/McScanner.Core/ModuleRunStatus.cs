/*
 * Lifecycle states of a module run; Pending is the zero default.
 */
namespace McScanner.Core;

public enum ModuleRunStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    TimedOut,
    Cancelled,
}
