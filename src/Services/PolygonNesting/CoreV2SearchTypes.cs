/*
 * Declares data-only types for the polygon nesting search: a scored pose option, a choice frame, a
 * beam state and a summary of diagnostic counters, with no logic of their own.
 */
using PriveVia.Models;
namespace PriveVia.Services.PolygonNesting;

internal sealed record CoreV2PoseOption(
    PreparedPolygon Variant,
    ExperimentalKernelPlacement Placement,
    double Score);

/// <summary>
/// Every property except NextAlternativeIndex is init-only, so a frame's recorded state is fixed at
/// creation and only the alternative index can change afterwards.
/// </summary>
internal sealed class CoreV2ChoiceFrame
{
    public int PlacementCountBefore { get; init; }
    /// <summary>
    /// Being required, the list must be supplied when the frame is created; the reference cannot be
    /// replaced later, but its elements can still change.
    /// </summary>
    public required List<int> PendingBefore { get; init; }
    public int GroupIndex { get; init; }
    public required List<CoreV2PoseOption> Alternatives { get; init; }
    public int NextAlternativeIndex { get; set; }
}

internal sealed class RightSuffixBeamState
{
    public required List<ExperimentalKernelPlacement> Placements { get; init; }
    public required List<IsoPiece> Remaining { get; init; }
    public required string Trace { get; init; }
    public double Score { get; init; }
    public int NfpSelections { get; init; }
}

internal sealed class NfpCoreV2Summary
{
    /// <summary>
    /// The list is get-only and starts empty, so it is never null and callers add problems to it
    /// rather than replace it.
    /// </summary>
    public List<string> Problems { get; } = new();
    public int TotalPieces { get; set; }
    public int AnalyzedPieces { get; set; }
    public int AnalyzedVariants { get; set; }
    public int DiagnosticPieceLimit { get; set; }
    public int ValidInnerFitVariants { get; set; }
    public int InvalidInnerFitVariants { get; set; }
    public int PairVariantsRequested { get; set; }
    public int PairVariantsCompleted { get; set; }
    public int CacheEntries { get; set; }
    public int CacheHits { get; set; }
    public int CacheMisses { get; set; }
    public int TotalBoundaryVertices { get; set; }
    public int SelfIntersectingBoundaries { get; set; }
    public int TranslatedForbiddenRegions { get; set; }
    public int GeometricCandidates { get; set; }
    public int CandidatesInsideInnerFit { get; set; }
    public int FreeCandidates { get; set; }
    public bool TimedOut { get; set; }
}
