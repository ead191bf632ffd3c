namespace McScanner.Core.Analysis;

/// <summary>Geri dönüşüm kutusu meta dosyasından ($I) okunan, kalıcı olarak silinmiş öğe.</summary>
public sealed record PurgedRecycleItem(
    string? BinName,
    string OriginalPath,
    long? OriginalSize,
    DateTimeOffset? DeletedToBinAt,
    DateTimeOffset? PurgedAt);
