namespace McScanner.Core.Analysis;

/// <summary>Hosts dosyasındaki bir adres–ad eşlemesi.</summary>
/// <param name="Line">1 tabanlı satır numarası.</param>
/// <param name="Address">Satırdaki IP adresi, yazıldığı gibi.</param>
/// <param name="Host">Normalize edilmiş ana makine adı.</param>
public sealed record HostsEntry(int Line, string Address, string Host);
