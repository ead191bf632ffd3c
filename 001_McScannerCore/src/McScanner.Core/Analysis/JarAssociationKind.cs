/*
 * Kinds of program tied to .jar files; None is the default.
 */
namespace McScanner.Core.Analysis;

public enum JarAssociationKind
{
    None,
    Java,
    JavaWithAgent,
    Archiver,
    Other,
}
