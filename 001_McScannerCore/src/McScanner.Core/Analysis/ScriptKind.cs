/*
 * Kinds of script or macro tool; None is the zero default.
 */
namespace McScanner.Core.Analysis;

public enum ScriptKind
{
    None,
    AutoHotkey,
    Lua,
    MacroRecorder,
    BloodyMacro,
}
