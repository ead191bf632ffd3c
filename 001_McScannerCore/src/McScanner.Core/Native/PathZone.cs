/*
 * Enumerates path categories, ending with Other and UserWritable.
 */
namespace McScanner.Core.Native;

public enum PathZone
{
    Windows, ProgramFiles, ProgramData, Temp, Downloads,
    Desktop, Documents, AppData, UserProfile, Other,
    UserWritable
}
