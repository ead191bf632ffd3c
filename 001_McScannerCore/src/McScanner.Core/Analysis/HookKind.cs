/*
 * Shapes of inline hook patch; None is the zero default value.
 */
namespace McScanner.Core.Analysis;

public enum HookKind
{
    None,
    JmpRel32,
    JmpIndirect,
    MovRaxJmp,
    PushRet,
}
