/*
 * Lets code ask whether a given file name or path ran in the session.
 */
namespace McScanner.Core;

public interface ISessionEvidence
{
    bool RanInSession(string fileNameOrPath);
}
