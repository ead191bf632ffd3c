namespace McScanner.Core.Native;

/// <summary>
/// Result of Authenticode verification.
/// </summary>
public enum SignatureState
{
    /// <summary>Signature valid, chain OK.</summary>
    Valid,
    /// <summary>No signature (embedded or catalog file).</summary>
    Unsigned,
    /// <summary>Signature tampered / file altered.</summary>
    Invalid,
    /// <summary>Signed but chain not trusted (self-signed cert).</summary>
    Untrusted,
    /// <summary>Verification could not be performed (access denied, file missing).</summary>
    Unknown,
    /// <summary>Signed, but the chain ends in a test root (test signing).</summary>
    UntrustedTestRoot,
}
