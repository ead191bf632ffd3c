/*
 * Encodings a search pattern can use: Ascii, Utf16 or Aob.
 */
namespace McScanner.Core.Analysis;

public enum PatternEncoding
{
    Ascii,
    Utf16,
    Aob,
}
