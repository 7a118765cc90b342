/*
 * Plain data types for an NFP-based placement search. A value-equality key names a fixed piece and
 * a moving piece, each at a rotation, and a cache entry stores the boundary and bounds computed
 * for that key. A set of init-only search limits carries its defaults, with one shared default
 * instance. A mutable summary gathers counters, elapsed times, text traces and the final
 * placements while a run proceeds. None of these types has methods, so all their behaviour comes
 * from property initializers and the equality the record struct generates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
#pragma warning disable CA1861

namespace PriveVia.Services.PolygonNesting;

/// <summary>
/// As a readonly record struct, the key compares all four components by value, so it can be used
/// directly as a dictionary or set key. Strings compare ordinally and case-sensitively. Doubles
/// compare exactly, so a rotation of 90 and one of 90.0000001 give different keys and separate
/// entries. Order matters too: (A, 0, B, 90) is not equal to (B, 90, A, 0), so the fixed and moving
/// roles cannot be swapped when looking up a pair.
/// </summary>
internal readonly record struct NfpCoreV2CacheKey(
    string FixedPiece,
    double FixedRotation,
    string MovingPiece,
    double MovingRotation);

/// <summary>
/// Key, Boundary and Bounds are declared required, so any object initializer that omits one of them
/// fails to compile. ContactSamples and IsSimple are optional and default to 0 and false when they
/// are not set.
/// </summary>
internal sealed class NfpCoreV2CacheEntry
{
    public required NfpCoreV2CacheKey Key { get; init; }
    /// <summary>
    /// The entry keeps whatever list reference it is given. IReadOnlyList only limits what can be
    /// done through this property, so a caller that still holds the list as a mutable type could
    /// change the cached boundary afterwards.
    /// </summary>
    public required IReadOnlyList<Point> Boundary { get; init; }
    /// <summary>
    /// Nothing in this type derives Bounds from Boundary or checks that the two agree. Whoever
    /// builds an entry must supply a rectangle that matches the point list.
    /// </summary>
    public required Rect Bounds { get; init; }
    public int ContactSamples { get; init; }
    public bool IsSimple { get; init; }
}

/// <summary>
/// Every option is init-only, so an instance cannot change once its initializer has run. To vary a
/// setting, build a new instance with an object initializer; this is a class rather than a record,
/// so there is no with-expression. Options that have no initializer start at the type default,
/// which is 0 or false.
/// </summary>
internal sealed class NfpCoreV2SearchOptions
{
    /// <summary>
    /// Most stages take a pair of integer caps, a pass count and a test count, and their defaults
    /// differ from stage to stage, for example 4 and 6000 here against 3 and 7000 for the lane
    /// options below.
    /// </summary>
    public int PostCompactMaximumPasses { get; init; } = 4;
    public int PostCompactMaximumTests { get; init; } = 6000;
    public int LaneMaximumPasses { get; init; } = 3;
    public int LaneMaximumTests { get; init; } = 7000;
    /// <summary>
    /// Of the boolean options, only FuseLaneIntoRotation, RotationCurrentOnlyFirstPass and
    /// AllowExpansionRescue default to true. RotationFocusedPolishEnabled,
    /// ClusterStageFirstPieceRotation, LargeLayoutFastBaseline and LargeLayoutCompletionOvertime
    /// have no initializer and so default to false.
    /// </summary>
    public bool FuseLaneIntoRotation { get; init; } = true;
    public int RotationMaximumPasses { get; init; } = 2;
    public int RotationMaximumTests { get; init; } = 7500;
    public bool RotationCurrentOnlyFirstPass { get; init; } = true;
    public bool RotationFocusedPolishEnabled { get; init; }
    public int RotationFocusedPolishStartPass { get; init; } = 3;
    public int RotationFocusedPolishMaximumPieces { get; init; } = 4;
    public int RotationFocusedPolishMaximumTests { get; init; } = 650;
    public bool ClusterStageFirstPieceRotation { get; init; }
    public int ClusterMaximumTests { get; init; } = 5600;
    /// <summary>
    /// This is the one time limit among the options, held as an int in milliseconds, so the default
    /// of 20000 equals 20 seconds.
    /// </summary>
    public int ClusterMaximumMilliseconds { get; init; } = 20000;
    public int ClusterMaximumRounds { get; init; } = 4;
    public int ClusterInitialMaximumSeeds { get; init; } = 3;
    public int ClusterInitialMaximumPartnersPerSeed { get; init; } = 2;
    /// <summary>
    /// The initial cluster budgets are plain integers that nothing here checks against one another.
    /// Any rule that the stage budgets must fit inside the pair budget (130 + 210 = 340, which is
    /// under 500 with the defaults) is up to the code that reads them.
    /// </summary>
    public int ClusterInitialPairTestBudget { get; init; } = 500;
    public int ClusterInitialFirstStageBudget { get; init; } = 130;
    public int ClusterInitialSecondStageBudget { get; init; } = 210;
    public int ClusterInitialFirstBeam { get; init; } = 3;
    public int ClusterInitialSecondBeam { get; init; } = 3;
    public int ClusterInitialRankedCandidates { get; init; } = 26;
    public bool AllowExpansionRescue { get; init; } = true;
    public bool LargeLayoutFastBaseline { get; init; }
    public bool LargeLayoutCompletionOvertime { get; init; }
    public int LargeLayoutActivePoolSize { get; init; } = 12;
    public int LargeLayoutBaseSeedLimit { get; init; } = 14;
    public int LargeLayoutMaximumIntersectionsPerVariant { get; init; } = 48;
    public int LargeLayoutFinalRescueMaximumPendingPieces { get; init; } = 8;
    /// <summary>
    /// Only the two millimetre gap settings are doubles; every other numeric option is an int.
    /// </summary>
    public double LargeLayoutSafeTailGapMm { get; init; } = 0.5;
    public int LargeLayoutProgressiveCompactionMaximumPasses { get; init; } = 2;
    public int LargeLayoutProgressiveCompactionMaximumPieces { get; init; } = 36;
    public int LargeLayoutProgressiveCompactionMaximumTests { get; init; } = 900;
    public int LargeLayoutProgressiveCompactionCandidateLimit { get; init; } = 20;
    public double LargeLayoutProgressiveCompactionGapMm { get; init; } = 0.5;

    /// <summary>
    /// A single instance is created once, when the type is first used, and shared by every reader.
    /// Being init-only, it cannot be changed later, so sharing it does not let one caller alter
    /// another caller's settings.
    /// </summary>
    public static NfpCoreV2SearchOptions Default { get; } = new();
}


/// <summary>
/// A run record whose properties all have public setters, so it can be filled in step by step.
/// Numbers start at zero and flags at false unless an initializer says otherwise. The collection
/// properties are get-only but are created along with the summary and are mutable, so entries are
/// added to them rather than the lists being replaced.
/// </summary>
internal sealed class NfpCoreV2ControlledPlacementSummary
{
    public int RequestedPieces { get; set; }
    public int PlacedPieces { get; set; }
    public int CacheEntries { get; set; }
    public int CacheHits { get; set; }
    public int CacheMisses { get; set; }
    public int CandidatesGenerated { get; set; }
    public int CandidatesInsideIfp { get; set; }
    public int CandidatesOutsideForbidden { get; set; }
    public int KernelChecks { get; set; }
    public int KernelRejects { get; set; }
    public int RightBoundaryCandidatesPruned { get; set; }
    public int NfpBoundaryIntersections { get; set; }
    public int IfpBoundaryIntersections { get; set; }
    public int ContactRefineCandidates { get; set; }
    public int BaseCandidatesTested { get; set; }
    public int BaseValidCandidates { get; set; }
    public int RefineActivated { get; set; }
    public int RefineSeeds { get; set; }
    public int RefineCandidatesTested { get; set; }
    public int FirstPassPieceAttempts { get; set; }
    public int ResumePieceAttempts { get; set; }
    public int PoolPasses { get; set; }
    public int PoolDeferred { get; set; }
    public int PoolResumed { get; set; }
    public int PoolPassesWithoutProgress { get; set; }
    public int ConstraintScans { get; set; }
    public int MaximumRollbacks { get; set; }
    public int BeamStates { get; set; }
    public int BacktrackCount { get; set; }
    public int RollbackCount { get; set; }
    public int AlternativesTried { get; set; }
    public int MaximumBacktrackDepth { get; set; }
    public int LookaheadScans { get; set; }
    public int LookaheadStates { get; set; }
    public int LookaheadFutureZeroPoses { get; set; }
    /// <summary>
    /// Unset text fields use two different markers: some begin as string.Empty and others as "-".
    /// Code that checks whether a trace or label has been written must compare against the marker
    /// that particular property starts with.
    /// </summary>
    public string ConstraintSelected { get; set; } = string.Empty;
    public string PoseCounts { get; set; } = string.Empty;
    public string BasePieceTrace { get; set; } = "-";
    /// <summary>
    /// Some fields do not start at zero: BeamWidth begins at 3 and the schedule text at "3/2/1", so
    /// a summary that nobody filled in still reports these values.
    /// </summary>
    public int BeamWidth { get; set; } = 3;
    public string AdaptiveBeamSchedule { get; set; } = "3/2/1";
    public int SoftOrderWindowSize { get; set; }
    public int SoftOrderWindowScans { get; set; }
    public int SoftOrderFallbackScans { get; set; }
    public int SoftOrderFallbackPiecesEvaluated { get; set; }
    public int DeterministicTailLaneCount { get; set; }
    public int DeterministicTailAcceptedPieces { get; set; }
    public int AdaptiveTailWindowSize { get; set; }
    public int AdaptiveTailEvaluatedPieces { get; set; }
    public int AdaptiveTailSelectedPieces { get; set; }
    public int AdaptiveTailLegacySelectedPieces { get; set; }
    public int AdaptiveTailFallbackFullScans { get; set; }
    public bool AdaptiveTailLegacyRerun { get; set; }
    public int StrictSeedBeforePieces { get; set; }
    public int StrictSeedInvalidPlacements { get; set; }
    public int StrictSeedEjectedPieces { get; set; }
    public int StrictSeedAfterPieces { get; set; }
    public int StrictSeedReturnedToTailPieces { get; set; }
    public double StrictSeedReservedWidthBeforeMm { get; set; }
    public double StrictSeedReservedWidthAfterMm { get; set; }
    public double StrictSeedTailOriginBeforeMm { get; set; }
    public double StrictSeedTailOriginAfterMm { get; set; }
    public bool StrictSeedOriginResetApplied { get; set; }
    public int TailBoundsNormalizedPlacements { get; set; }
    public bool StrictSeedHardValid { get; set; }
    public bool TailLaneOpenMicroBeamEnabled { get; set; }
    public int TailLaneOpenBeamWidth { get; set; }
    public int TailLaneOpenEvents { get; set; }
    public int TailLaneOpenLegacyBranches { get; set; }
    public int TailLaneOpenNfpBranches { get; set; }
    public int TailLaneOpenNfpCandidates { get; set; }
    public int TailLaneOpenNfpValidCandidates { get; set; }
    public int TailLaneOpenNfpSelections { get; set; }
    public int TailLaneOpenLegacySelections { get; set; }
    public int TailLaneOpenNfpRejectedNoGain { get; set; }
    public double TailLaneOpenLocalGainMm { get; set; }
    public bool TailLaneOpenLookaheadEnabled { get; set; }
    public int TailLaneOpenLookaheadDepth { get; set; }
    public int TailLaneOpenLookaheadEvaluations { get; set; }
    public int TailLaneOpenLookaheadAccepted { get; set; }
    public int TailLaneOpenLookaheadRejectedFuture { get; set; }
    public string LookaheadSelected { get; set; } = string.Empty;
    public string InitialFastChoice { get; set; } = string.Empty;
    public string InitialDifficulty { get; set; } = string.Empty;
    public bool RightSuffixDestroyRebuildEnabled { get; set; }
    public int RightSuffixFixedPieces { get; set; }
    public int RightSuffixPieces { get; set; }
    public int RightSuffixLaneCount { get; set; }
    public int RightSuffixOrders { get; set; }
    public int RightSuffixBeamRuns { get; set; }
    public int RightSuffixStatesExpanded { get; set; }
    public int RightSuffixCandidates { get; set; }
    public int RightSuffixValidCandidates { get; set; }
    public int RightSuffixNfpSelections { get; set; }
    public double RightSuffixBaselineLengthMm { get; set; }
    public double RightSuffixRebuiltLengthMm { get; set; }
    public double RightSuffixGainMm { get; set; }
    public bool RightSuffixComplete { get; set; }
    public bool RightSuffixHardValid { get; set; }
    /// <summary>
    /// This elapsed time is a long, whereas ClusterElapsedMs further down is an int. Assigning a
    /// long timer value to that int field needs an explicit cast, while this one accepts it
    /// directly.
    /// </summary>
    public long RightSuffixElapsedMs { get; set; }
    public int MultiSeedDiagnosticCount { get; set; }
    /// <summary>
    /// These mode and selection labels start with non-empty text ("dynamic", "legacy-ffd" and
    /// "legacy" below) rather than a blank marker, so reading one does not show whether a run ever
    /// set it.
    /// </summary>
    public string StructuralOrderMode { get; set; } = "dynamic";
    public string StructuralOrderTrace { get; set; } = "-";
    public string DeterministicTailLaneTrace { get; set; } = "-";
    public string DeterministicTailOrderMode { get; set; } = "legacy-ffd";
    public string StrictSeedOriginResetReason { get; set; } = "-";
    public string TailBoundsNormalizationTrace { get; set; } = "-";
    public string StrictSeedEjectedNames { get; set; } = "-";
    public string StrictSeedTrace { get; set; } = "-";
    public string TailLaneOpenTrace { get; set; } = "-";
    public string TailLaneOpenLookaheadTrace { get; set; } = "-";
    public string RightSuffixSelected { get; set; } = "legacy";
    public string RightSuffixTrace { get; set; } = "-";
    public string DeterministicTailPolishTrace { get; set; } = "-";
    public string RightFrontierReinsertionTrace { get; set; } = "-";
    public string FrontierPairReflowTrace { get; set; } = "-";
    public string MultiSeedCandidates { get; set; } = "-";
    /// <summary>
    /// The list is get-only and exists as soon as the summary does, so seeds are appended to it in
    /// order and the list itself is never replaced.
    /// </summary>
    public List<string> MultiSeedOrderedSeeds { get; } = new();
    public int MultiSeedBaselineRank { get; set; }
    public int MultiSeedPilotRank { get; set; }
    public double MultiSeedPilotDifficultyRatio { get; set; }
    public double MultiSeedPilotScoreGainPercent { get; set; }
    public string MultiSeedPilotSeed { get; set; } = "-";
    public string MultiSeedPilotReason { get; set; } = "-";
    public int MultiSeedSecondPilotRank { get; set; }
    public double MultiSeedSecondPilotDifficultyRatio { get; set; }
    public double MultiSeedSecondPilotScoreGainPercent { get; set; }
    public string MultiSeedSecondPilotSeed { get; set; } = "-";
    public string MultiSeedSecondPilotReason { get; set; } = "-";
    public int LookaheadCandidates { get; set; }
    /// <summary>
    /// This is one of the few counters with a non-zero default, starting at 24.
    /// </summary>
    public int LookaheadCheckLimit { get; set; } = 24;
    public int LookaheadFuturePieces { get; set; }
    public bool LookaheadTruncated { get; set; }
    public double FrontierRightMm { get; set; }
    public int ExpansionRescueCount { get; set; }
    public int ExpansionLevelsTested { get; set; }
    public int ExpansionPiecesTested { get; set; }
    public int ExpansionCandidatesTested { get; set; }
    public int ExpansionValidCandidates { get; set; }
    public int ExpansionPromoted { get; set; }
    public int ExpansionCommitted { get; set; }
    public int ExpansionCommitRollbacks { get; set; }
    public int ExpansionBeamResets { get; set; }
    public int ExpansionCandidateCapHits { get; set; }
    public int ExpansionGracefulPromotions { get; set; }
    public int LargeLayoutSafeTailPromotions { get; set; }
    public int LargeLayoutFinalCollisionRepairs { get; set; }
    public double LargeLayoutFinalCollisionRepairMaxShiftMm { get; set; }
    public int LargeLayoutProgressiveCompactionPasses { get; set; }
    public int LargeLayoutProgressiveCompactionPieces { get; set; }
    public int LargeLayoutProgressiveCompactionTests { get; set; }
    public int LargeLayoutProgressiveCompactionMoves { get; set; }
    public double LargeLayoutProgressiveCompactionBeforeMm { get; set; }
    public double LargeLayoutProgressiveCompactionAfterMm { get; set; }
    public bool LargeLayoutProgressiveCompactionRollback { get; set; }
    public int ExpansionRoundsCompleted { get; set; }
    public int ExpansionRoundCapResets { get; set; }
    public double ExpansionAddedMm { get; set; }
    public int SlideBackTests { get; set; }
    public int SlideBackMoves { get; set; }
    public int ContourContactCandidates { get; set; }
    public int ContourContactValid { get; set; }
    public int ContourContactMoves { get; set; }
    public int ContourContactBoundsOverlapAccepted { get; set; }
    public double ContourContactGainMm { get; set; }
    public int PreExpansionContactGenerated { get; set; }
    public int PreExpansionContactTested { get; set; }
    public int PreExpansionContactValid { get; set; }
    public int PreExpansionContactBoundsOverlapAccepted { get; set; }
    public int PreExpansionContactGroupsSolved { get; set; }
    /// <summary>
    /// Unlike the boolean flags elsewhere in the summary, this Enabled field is an int, so it can
    /// hold a count rather than just on or off.
    /// </summary>
    public int PreExpansionAdaptiveEnabled { get; set; }
    public int PreExpansionAdaptiveSkipped { get; set; }
    public int PreExpansionAdaptiveLargeSkipped { get; set; }
    public int PreExpansionAdaptiveBudgetStops { get; set; }
    public int PreExpansionRejectedOutsideIfp { get; set; }
    public int PreExpansionRejectedOutsideBounds { get; set; }
    public int PreExpansionRejectedRightLimit { get; set; }
    public int PreExpansionRejectedKernel { get; set; }
    /// <summary>
    /// The dictionary uses OrdinalIgnoreCase, so keys that differ only in letter case share one
    /// entry. For example, adding one for "Overlap" and then one for "overlap" gives a single entry
    /// with a value of 2. Reading a missing key through the indexer throws, so a count has to be
    /// started with TryGetValue or a similar check.
    /// </summary>
    public Dictionary<string, int> PreExpansionKernelRejectKinds { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The type puts no limit on how many samples this list can hold.
    /// </summary>
    public List<string> PreExpansionRejectSamples { get; } = new();
    public int PostCompactPasses { get; set; }
    public int PostCompactPieces { get; set; }
    public int PostCompactTests { get; set; }
    public int PostCompactMoves { get; set; }
    public double PostCompactBeforeMm { get; set; }
    public double PostCompactAfterMm { get; set; }
    public bool PostCompactRollback { get; set; }
    public int LaneReflowPasses { get; set; }
    public int LaneReflowPieces { get; set; }
    public int LaneReflowYLevels { get; set; }
    public int LaneReflowTests { get; set; }
    public int LaneReflowValid { get; set; }
    public int LaneReflowDuplicateChecksSkipped { get; set; }
    public int LaneReflowMoves { get; set; }
    public double LaneReflowBeforeMm { get; set; }
    public double LaneReflowAfterMm { get; set; }
    public bool LaneReflowRollback { get; set; }
    public bool LaneFusedIntoRotation { get; set; }
    public int RotationReflowPasses { get; set; }
    public int RotationCurrentOnlyPasses { get; set; }
    public int RotationVariantsSkippedByStage { get; set; }
    public int RotationFocusedPolishPasses { get; set; }
    public int RotationFocusedPolishPiecesSkipped { get; set; }
    public string RotationPassTrace { get; set; } = "-";
    public int RotationReflowPieces { get; set; }
    public int RotationReflowVariants { get; set; }
    public int RotationReflowYLevels { get; set; }
    public int RotationReflowTests { get; set; }
    public int RotationReflowValid { get; set; }
    public int RotationReflowDuplicateChecksSkipped { get; set; }
    public int RotationFixedSpanPrunedPieces { get; set; }
    public int RotationReflowMoves { get; set; }
    public int RotationReflowChanges { get; set; }
    public double RotationReflowBeforeMm { get; set; }
    public double RotationReflowAfterMm { get; set; }
    public bool RotationReflowRollback { get; set; }
    public int ClusterReflowPasses { get; set; }
    public int ClusterReflowSeeds { get; set; }
    public int ClusterReflowPairs { get; set; }
    public int ClusterReflowOrders { get; set; }
    public int ClusterReflowVariants { get; set; }
    public int ClusterReflowYLevels { get; set; }
    public int ClusterReflowTests { get; set; }
    public int ClusterReflowValid { get; set; }
    public int ClusterReflowPromoted { get; set; }
    public int ClusterReflowRotationChanges { get; set; }
    public double ClusterReflowBeforeMm { get; set; }
    public double ClusterReflowAfterMm { get; set; }
    public bool ClusterReflowRollback { get; set; }
    public string ClusterReflowBest { get; set; } = "-";
    public string ClusterRoundTrace { get; set; } = "-";
    public int ClusterBeamFirstCandidates { get; set; }
    public int ClusterBeamSecondCandidates { get; set; }
    public int ClusterBeamCombinations { get; set; }
    public int ClusterBeamComplete { get; set; }
    public int ClusterBeamSecondCalls { get; set; }
    public int ClusterBeamFirstBudgetStops { get; set; }
    public int ClusterBeamSecondBudgetStops { get; set; }
    public int ClusterBeamSecondGlobalSkips { get; set; }
    public int ClusterPairBudgetStops { get; set; }
    public int ClusterDirectContactCandidates { get; set; }
    public int ClusterCandidatesRaw { get; set; }
    public int ClusterCandidatesRanked { get; set; }
    public int ClusterExactChecks { get; set; }
    public int ClusterDuplicateChecksSkipped { get; set; }
    /// <summary>
    /// The cluster kernel counters from here on are longs, whereas the matching base kernel
    /// counters further down, such as BaseKernelOriginalPlacementRefs, are ints. Copying or summing
    /// values between the two groups has to respect that difference in range.
    /// </summary>
    public long ClusterKernelOriginalPlacementRefs { get; set; }
    public long ClusterKernelFilteredPlacementRefs { get; set; }
    public int ClusterKernelNoNeighbourSkips { get; set; }
    public int ClusterKernelNeighbourBuffers { get; set; }
    public int ClusterCurrentRotationFirstStageCalls { get; set; }
    public int ClusterVariantsSkippedByStage { get; set; }
    public int ClusterPrunedByScore { get; set; }
    public int ClusterFixedSpanPruned { get; set; }
    public int ClusterPartialSpanPruned { get; set; }
    public int ClusterElapsedMs { get; set; }
    public long ClusterCandidateGenerationElapsedMs { get; set; }
    public long ClusterCandidateRankingElapsedMs { get; set; }
    public long ClusterKernelValidationElapsedMs { get; set; }
    public long ClusterKernelOneNeighbourCalls { get; set; }
    public long ClusterKernelTwoNeighbourCalls { get; set; }
    public long ClusterKernelThreeNeighbourCalls { get; set; }
    public long ClusterKernelFourPlusNeighbourCalls { get; set; }
    public long ClusterKernelOneNeighbourElapsedMs { get; set; }
    public long ClusterKernelTwoNeighbourElapsedMs { get; set; }
    public long ClusterKernelThreeNeighbourElapsedMs { get; set; }
    public long ClusterKernelFourPlusNeighbourElapsedMs { get; set; }
    /// <summary>
    /// These cache hit and miss counts are longs. The resets counter next to them is an int.
    /// </summary>
    public long ClusterGlobalExactCacheHits { get; set; }
    public long ClusterGlobalExactCacheMisses { get; set; }
    public int ClusterGlobalExactCacheResets { get; set; }
    public bool ClusterTimeBoxHit { get; set; }
    public int ClusterBridgeMoves { get; set; }
    public bool ClusterBestRestored { get; set; }
    public long PreparationElapsedMs { get; set; }
    public long CacheBuildElapsedMs { get; set; }
    /// <summary>
    /// This trace starts as string.Empty, not "-", which matches the other build and order text
    /// fields in this part of the summary.
    /// </summary>
    public string CacheBuildTrace { get; set; } = string.Empty;
    public int NfpSampleCacheVariants { get; set; }
    public int NfpSampleCacheUses { get; set; }
    public string EffectiveSearchOptions { get; set; } = string.Empty;
    public string PlacementOrder { get; set; } = string.Empty;
    public string AttemptOrder { get; set; } = string.Empty;
    public string RemainingPieces { get; set; } = string.Empty;
    public long BasePlacementElapsedMs { get; set; }
    public long BaseCandidateGenerationElapsedMs { get; set; }
    public long BaseCandidateEvaluationElapsedMs { get; set; }
    public long BaseKernelValidationElapsedMs { get; set; }
    public int BaseKernelOriginalPlacementRefs { get; set; }
    public int BaseKernelFilteredPlacementRefs { get; set; }
    public int BaseKernelNoNeighbourSkips { get; set; }
    public int BaseKernelNeighbourBufferReuses { get; set; }
    public int BaseTouchOriginalRefs { get; set; }
    public int BaseTouchFilteredRefs { get; set; }
    public long BaseGlobalExactCacheHits { get; set; }
    public long BaseGlobalExactCacheMisses { get; set; }
    public long ExpansionElapsedMs { get; set; }
    public long PostCompactElapsedMs { get; set; }
    public long LaneReflowElapsedMs { get; set; }
    public long RotationReflowElapsedMs { get; set; }
    public long FinalValidationElapsedMs { get; set; }
    public long TotalElapsedMs { get; set; }
    public bool FirstAnchorNormalized { get; set; }
    public int InvalidPairs { get; set; }
    public double UsedLengthMm { get; set; }
    public double UsedHeightMm { get; set; }
    public bool TimedOut { get; set; }
    /// <summary>
    /// This is the only nullable text property, and it has no initializer, so it starts as null. A
    /// run that records no problem leaves it null, not empty.
    /// </summary>
    public string? Problem { get; set; }
    /// <summary>
    /// The result list is created together with the summary and cannot be replaced, only appended
    /// to. Its count can therefore be compared with PlacedPieces, although nothing in this type
    /// keeps the two in step.
    /// </summary>
    public List<ExperimentalKernelPlacement> Placements { get; } = new();
}
