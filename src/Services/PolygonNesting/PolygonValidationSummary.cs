/*
 * Gathers the result of checking a placed layout: problem messages plus counts of pairs and pieces
 * by outcome. MinimumGapMm starts at positive infinity and MinimumGapPair at a dash, and both keep
 * those values when no gap is recorded.
 */
using System.Collections.Generic;

namespace PriveVia.Services.PolygonNesting;

internal sealed class PolygonValidationSummary
{
    public List<string> Problems { get; } = new();
    public int PieceCount { get; set; }
    public int PairCount { get; set; }
    public int BroadPhasePairs { get; set; }
    public int ProperCrossingPairs { get; set; }
    public int ContainmentPairs { get; set; }
    public int TouchingPairs { get; set; }
    public int InvalidPairs { get; set; }
    public int OutsidePieces { get; set; }
    public int NearBoundaryPieces { get; set; }
    public double MinimumGapMm { get; set; } = double.PositiveInfinity;
    public string MinimumGapPair { get; set; } = "-";
    public double BoundaryToleranceMm { get; set; }
    public double MaximumBoundaryExcursionMm { get; set; }
    public bool TimedOut { get; set; }
}
