/*
 * Carries what backs a finding up: file identity, signature data, raw text, a process id and
 * key/value extras.
 */
namespace McScanner.Core;

public sealed class Evidence
{
    public string? Path { get; set; }
    public string? Sha256 { get; set; }
    public string? SignatureStatus { get; set; }
    public string? Signer { get; set; }
    public string? Raw { get; set; }
    public int? Pid { get; set; }
    public Dictionary<string, string> Extra { get; set; } = new();

    /// <summary>
    /// Stores only non-empty values, so a blank value leaves any existing entry intact; returns
    /// this for chaining.
    /// </summary>
    public Evidence With(string key, string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            Extra[key] = value;
        }

        return this;
    }
}
