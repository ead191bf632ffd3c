namespace McScanner.Core.Modules;

/// <summary>
/// Kernel ETW event kind.
/// </summary>
public enum KernelEventType
{
    /// <summary>Process started (EVENT_TRACE_TYPE_START).</summary>
    ProcessCreate = 1,

    /// <summary>Process exited (EVENT_TRACE_TYPE_END).</summary>
    ProcessExit = 2,

    /// <summary>Image (DLL/EXE) mapped into a process.</summary>
    ImageLoad = 3,
}
