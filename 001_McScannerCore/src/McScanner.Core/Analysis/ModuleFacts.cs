using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>
/// Modülün GÖZLENEN gerçekleri — görüntü yolu, imza hükmü, konum bayrakları.
/// <see cref="InjectionAnalyzer.ClassifyModule"/> bu değerlerden <see cref="ModuleVerdict"/>'i üretir;
/// karar mantığı gerçeklerin üstünde saf fonksiyon olarak yaşar.
/// </summary>
public sealed record ModuleFacts(
    string Path,
    SignatureState Signature,
    bool SignerTrusted,       // geçerli imzanın yayıncısı güvenilir listede
    bool InJavaHome,
    bool InGameRoot,
    bool InWindows,
    bool InProgramFiles,
    bool InTemp,
    bool KnownNative,
    bool MissingOnDisk = false // yüklü ama dosyası diskte yok
);
