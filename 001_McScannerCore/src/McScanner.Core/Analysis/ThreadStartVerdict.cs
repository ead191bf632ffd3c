/*
 * Where a thread's start address was judged to lie; Unknown is default.
 */
namespace McScanner.Core.Analysis;

public enum ThreadStartVerdict
{
    Unknown,
    InsideImage,
    KnownInjectionEntry,
    OutsideImagePrivateExecutable,
    OutsideImage,
}
