/*
 * A plain record: a piece solver id, a rotation in degrees and an axis-aligned box given by its
 * min and max corners.
 */
namespace PriveVia.Services;

internal sealed class DeepNestIfpRecord684
{
    public string PieceSolverId { get; set; } = string.Empty;
    public double RotationDeg { get; set; }
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
}
