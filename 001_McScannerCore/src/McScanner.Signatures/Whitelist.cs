using McScanner.Core;

namespace McScanner.Signatures;

/// <summary>
/// Yerleşik beyaz liste: güvenilir yayıncılar, imza denetimi atlanan süreç adları ve bilinen meşru
/// modüller (ekran kaydı/overlay kancaları ve tarayıcının kendi dosyaları). İmza veritabanıyla eşleşen
/// bulgular hiçbir zaman bastırılmaz.
/// </summary>
public sealed class Whitelist
{
    private readonly HashSet<string> _signers;
    private readonly HashSet<string> _processes;
    private readonly HashSet<string> _files;

    private Whitelist(IEnumerable<string> trustedSigners, IEnumerable<string> processNames, IEnumerable<string> benignFiles)
    {
        _signers = new(trustedSigners, StringComparer.OrdinalIgnoreCase);
        _processes = new(processNames, StringComparer.OrdinalIgnoreCase);
        _files = new(benignFiles, StringComparer.OrdinalIgnoreCase);
    }

    public static Whitelist CreateDefault() => new(
        new[]
        {
            "Microsoft Corporation", "Microsoft Windows", "Microsoft Windows Publisher",
            "NVIDIA Corporation", "Advanced Micro Devices, Inc.", "Advanced Micro Devices INC.", "Intel Corporation", "Intel(R) Corporation",
            "Oracle America, Inc.", "Eclipse.org Foundation, Inc.", "Azul Systems, Inc.", "Amazon.com Services LLC", "BellSoft",
            "Mojang AB", "Discord Inc.", "Valve Corp.", "Google LLC", "Mozilla Corporation", "Realtek Semiconductor Corp.",
        },
        new[] { "renretra-launcher.exe", "System", "Registry", "Idle", "Secure System", "Memory Compression" },
        new[]
        {
            "graphics-hook64.dll", "graphics-hook32.dll",           // OBS oyun yakalama
            "DiscordHook64.dll", "GameOverlayRenderer64.dll",       // Discord / Steam overlay
            "RTSSHooks64.dll", "nvspcap64.dll",                     // RivaTuner, NVIDIA ShadowPlay
            "renretra-launcher.exe", "McScanner.Core.dll",          // tarayıcının kendisi
        });

    /// <summary>Bulgu beyaz listedeyse bastırma gerekçesi, değilse null.</summary>
    public string? Check(Finding finding)
    {
        if (!string.IsNullOrEmpty(finding.SignatureId)) return null;
        var path = finding.Evidence.Path;
        if (string.IsNullOrWhiteSpace(path)) return null;
        var name = path[(path.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
        return _files.Contains(name) ? "Bilinen meşru yazılım bileşeni: " + name : null;
    }

    public bool IsTrustedSigner(string? signer) => !string.IsNullOrWhiteSpace(signer) && _signers.Contains(signer.Trim());

    public bool IsProcessWhitelisted(string processName) => !string.IsNullOrWhiteSpace(processName) && _processes.Contains(processName.Trim());
}
