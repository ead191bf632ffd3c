/*
 * Two opt-in flags from the /api/start request, both false unless set.
 */
namespace McScanner.Client.Shared;

public sealed record PrivacyOptions(bool IncludeRawEvidence = false, bool IncludeFullFileList = false);
