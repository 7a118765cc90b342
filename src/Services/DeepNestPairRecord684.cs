/*
 * Settable holder for one pair: two labels defaulting to empty, a rotation each, min and max
 * bounds on two axes, an area and two counts.
 */
namespace PriveVia.Services;

internal sealed class DeepNestPairRecord684
{
    public string A { get; set; } = string.Empty;
    public string B { get; set; } = string.Empty;
    public double ARotationDeg { get; set; }
    public double BRotationDeg { get; set; }
    /// <summary>
    /// No check keeps each minimum at or below its maximum.
    /// </summary>
    public double DxMin { get; set; }
    public double DxMax { get; set; }
    public double DyMin { get; set; }
    public double DyMax { get; set; }
    public double ForbiddenAreaMm2 { get; set; }
    public long VertexOffsetRawCount { get; set; }
    public int CornerSeedCount { get; set; }
}
