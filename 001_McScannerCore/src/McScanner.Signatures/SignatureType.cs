namespace McScanner.Signatures;

/// <summary>İmza girdisinin neyle eşleştiği. <see cref="Process"/> ile <see cref="ProcessName"/>,
/// <see cref="File"/> ile <see cref="FileName"/> aynı türdür.</summary>
public enum SignatureType
{
    Process,
    FileName,
    ClientFileName,
    ClassPath,
    Memory,
    JavaAgent,
    RegistryKey,
    Download,
    DownloadUrl,
    External,
    VulnerableDriver,
    WindowName,

    ProcessName = Process,
    File = FileName,
}
