/*
 * Derives a short, stable identity for a finding by trimming and lowercasing its subject and
 * target, joining them with "|", hashing with SHA-256 and keeping the first 12 bytes as 24
 * lowercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace McScanner.Core;

public static class Fingerprints
{
    public static string Compute(Finding finding)
    {
        var subject = finding.SignatureId ?? finding.Title;
        var target = finding.Evidence.Sha256 ?? finding.Evidence.Path ?? "";
        // With no hash or path, an Extra "key" entry becomes the target.
        if (target.Length == 0 && finding.Evidence.Extra.TryGetValue("key", out var key)) target = key;
        return Compute(subject, target);
    }

    public static string Compute(string subject, string target)
    {
        var raw = $"{subject.Trim().ToLowerInvariant()}|{target.Trim().ToLowerInvariant()}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes, 0, 12).ToLowerInvariant();
    }
}
