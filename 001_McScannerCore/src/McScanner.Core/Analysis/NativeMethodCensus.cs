namespace McScanner.Core.Analysis;

/// <summary>
/// <see cref="GameIntegrityAnalyzer.CountMethods"/> summed over a jar's classes: how much of the code sits in native methods.
/// </summary>
public sealed record NativeMethodCensus(int Classes, int Methods, int NativeMethods, double Ratio);
