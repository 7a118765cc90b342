/*
 * Collects the output of preparing pieces as polygons: the prepared variants, readable problem and
 * exclusion messages, and counters for pieces, rotation variants, detected defects, removed points
 * and excluded auxiliary geometry. Every counter starts at zero and MaximumBoundsReductionMm at
 * 0.0, so a run that never sets a field reports zero for it, and TimedOut stays false unless it is
 * set.
 */
using System.Collections.Generic;

namespace PriveVia.Services.PolygonNesting;

internal sealed class PolygonPreparationResult
{
    public List<PreparedPolygon> Variants { get; } = new();
    public List<string> Problems { get; } = new();
    public List<string> AuxiliaryExclusionDetails { get; } = new();
    public int PieceCount { get; set; }
    public int RotationVariantCount { get; set; }
    public int OpenProfileCount { get; set; }
    public int SelfIntersectionCount { get; set; }
    public int MultipleContourPieceCount { get; set; }
    public int EmptyContourCount { get; set; }
    public int OriginalPointCount { get; set; }
    public int PreparedPointCount { get; set; }
    public int RemovedDuplicatePoints { get; set; }
    public int RemovedCollinearPoints { get; set; }
    public int HoleContourCount { get; set; }
    public int InternalPathCount { get; set; }
    public int ExteriorAuxiliaryCount { get; set; }
    public int ExcludedAuxiliaryMaterialRunCount { get; set; }
    public int PiecesWithExcludedAuxiliaryGeometry { get; set; }
    public double MaximumBoundsReductionMm { get; set; }
    public bool TimedOut { get; set; }
}
