namespace McScanner.Core.Analysis;

/// <summary>NTFS'teki tek bir veri run'ı.</summary>
/// <param name="StartCluster">Seyrek (sparse) run için negatif.</param>
/// <param name="ClusterCount">Bu run'ın cluster cinsinden uzunluğu.</param>
public readonly record struct DataRun(long StartCluster, long ClusterCount)
{
    /// <summary>
    /// Only a negative start cluster marks the run as sparse; zero does not.
    /// </summary>
    public bool IsSparse => StartCluster < 0;
}
