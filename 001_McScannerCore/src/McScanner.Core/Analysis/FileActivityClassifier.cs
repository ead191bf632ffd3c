namespace McScanner.Core.Analysis;

/// <summary>Dosya etkinliği kayıtlarının (<see cref="FileActivityRecord"/>) ortak sınıflaması.</summary>
public static class FileActivityClassifier
{
    /// <summary>Kayda yazılan uzantı: küçük harf ve noktalı (<c>.jar</c>); uzantı yoksa boş dize.</summary>
    public static string ExtensionOf(string fileName) => RegistryAnalyzer.FileExtension(fileName);
}
