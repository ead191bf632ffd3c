/*
 * Kinds of JVM launch flag a scan can report. Members are numbered from zero in declaration order,
 * so JavaAgent is the default.
 */
namespace McScanner.Core.Analysis;

public enum JvmFlagKind
{
    JavaAgent,
    AgentLib,
    AgentPath,
    Jdwp,
    XDebug,
    BootClassPath,
    NoVerify,
    DisableAttachMechanism,
    EnableDynamicAgentLoading,
    AllowAttachSelf,
    StartAttachListener,
    CustomClassLoader,
    HotSwap,
    FabricAddMods,
    LegacyCoreMod,
    UnknownTweakClass,
}
