/*
 * Holds the data of an NFP mini placement run. This includes each piece's group of prepared
 * polygon variants with its area, the placed items with their offsets and touching-neighbour
 * counts, and a summary of counters, lengths, timeout flags and order strings. The types carry no
 * logic. Placements and reject samples go into get-only lists owned by the summary, which callers
 * append to but cannot replace.
 */
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

/// <summary>
/// One placed polygon. Its offsets and neighbour count stay settable after creation, while the
/// polygon is fixed at init.
/// </summary>
internal sealed class NfpMiniPlacementItem
{
    public required PreparedPolygon Polygon { get; init; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public int TouchingNeighbours { get; set; }
}

/// <summary>
/// A piece with its candidate polygons; Area is optional at init and defaults to 0.
/// </summary>
internal sealed class NfpPieceVariantGroup
{
    public required IsoPiece Piece { get; init; }
    public required List<PreparedPolygon> Variants { get; init; }
    public double Area { get; init; }
}

/// <summary>
/// Numeric counters start at zero and flags at false, so a stage that never runs reports zeros.
/// </summary>
internal sealed class NfpMiniPlacementSummary
{
    public int RequestedPieces { get; set; }
    public int PlacedPieces { get; set; }
    public int CandidatePositions { get; set; }
    public int GeneratedCandidatePositions { get; set; }
    public int PrunedCandidatePositions { get; set; }
    public int MaximumFrontierPieces { get; set; }
    public int ExtendedFrontierFallbacks { get; set; }
    public int AllPlacedFallbacks { get; set; }
    public int ValidPositions { get; set; }
    public int RejectedOverlap { get; set; }
    public int RejectedOutside { get; set; }
    public int FinalInvalidPairs { get; set; }
    public int FinalTouchingPairs { get; set; }
    public int SharedKernelChecks { get; set; }
    public int SharedKernelRejects { get; set; }
    public int SharedKernelOutsideRejects { get; set; }
    public int SharedKernelPairRejects { get; set; }
    public int SharedBoundsChecks { get; set; }
    public int KernelGridFallbacks { get; set; }
    public int KernelGridCandidates { get; set; }
    public int KernelGridValidPositions { get; set; }
    public int ReorderFallbacks { get; set; }
    public int ReorderSuccesses { get; set; }
    public int ReorderMaximumDepth { get; set; }
    public int PoolPasses { get; set; }
    public int PoolPiecesEvaluated { get; set; }
    public int PoolDeferredPieces { get; set; }
    public int PoolSelections { get; set; }
    public int PoolRescuePasses { get; set; }
    public int CompactionPasses { get; set; }
    public int CompactionPiecesTested { get; set; }
    public int CompactionCandidateChecks { get; set; }
    public int CompactionAcceptedMoves { get; set; }
    public double CompactionInitialLengthMm { get; set; }
    public double CompactionFinalLengthMm { get; set; }
    public bool CompactionTimedOut { get; set; }
    public int CorridorPasses { get; set; }
    public int CorridorFrontPieces { get; set; }
    public int CorridorYLevels { get; set; }
    public int CorridorCandidateChecks { get; set; }
    public int CorridorValidCandidates { get; set; }
    public int CorridorAcceptedMoves { get; set; }
    public double CorridorInitialLengthMm { get; set; }
    public double CorridorFinalLengthMm { get; set; }
    public bool CorridorTimedOut { get; set; }
    public int ReflowPairsTested { get; set; }
    /// <summary>
    /// Starts as "-", while PlacementOrder and DynamicSelectionOrder start empty.
    /// </summary>
    public string ReflowBestPair { get; set; } = "-";
    public int ReflowOrdersTested { get; set; }
    public int ReflowCompleteTrials { get; set; }
    public int ReflowAcceptedTrials { get; set; }
    public int ReflowCandidateDelta { get; set; }
    public double ReflowInitialLengthMm { get; set; }
    public double ReflowFinalLengthMm { get; set; }
    public bool ReflowTimedOut { get; set; }
    public bool OriginNormalized { get; set; }
    public double OriginMinXBeforeMm { get; set; }
    public double OriginMinYBeforeMm { get; set; }
    public double OriginShiftXmm { get; set; }
    public double OriginShiftYmm { get; set; }
    public double UsedLengthMm { get; set; }
    public double UsedHeightMm { get; set; }
    public bool TimedOut { get; set; }
    public string PlacementOrder { get; set; } = string.Empty;
    public string DynamicSelectionOrder { get; set; } = string.Empty;
    /// <summary>
    /// Created with the summary and never null; callers add samples to the list but cannot assign a
    /// new one.
    /// </summary>
    public List<string> SharedKernelRejectSamples { get; } = [];
    /// <summary>
    /// Stays null unless a problem is recorded.
    /// </summary>
    public string? Problem { get; set; }
    public List<NfpMiniPlacementItem> Placements { get; } = [];
}
