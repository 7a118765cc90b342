/*
 * Turns the result objects of the polygon nesting stages into one-line text reports: shape
 * preparation, pairwise validation, the no-fit-polygon prototype, mini placement, the core v2
 * analysis and the controlled placement. Each method reads only the object it is given and derives
 * a few counts. Each then folds in an OK/PROBLEM verdict by its own rule, so the rules differ from
 * method to method. No state is shared, so the methods can be called in any order. Lists are cut
 * with Take and joined with separators, and an empty list prints "-". Numbers use fixed patterns
 * such as 0.### inside string interpolation, so the decimal separator follows the current culture.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

/// <summary>
/// Holds no fields. Each method depends only on its arguments and returns a new string without
/// changing the objects it reads.
/// </summary>
internal static class PolygonNestingDiagnostics
{
    /// <summary>
    /// Builds the preparation report. The elapsed time comes in as a separate argument and is
    /// printed with the "0" pattern as whole milliseconds, so 12.6 ms prints as 13. The result only
    /// supplies counters, flags and the problem and exclusion lists.
    /// </summary>
    public static string BuildPreparationSummary(PolygonPreparationResult result, TimeSpan elapsed)
    {
        // The invalid count is total minus valid, so the two always add up to Variants.Count. For
        // example, 10 variants with 7 valid print valide=7 and non-valide=3.
        var prepared = result.Variants.Count(v => v.IsValid);
        var invalid = result.Variants.Count - prepared;
        // Only the first 8 problems are printed, and further ones are dropped without any count of
        // how many were left out. No problems gives "-".
        var problems = result.Problems.Count == 0 ? "-" : string.Join(" | ", result.Problems.Take(8));
        // Auxiliary exclusion details are cut at 12 the same way, with "-" when there are none.
        // The largest bounds reduction uses 0.#, one decimal at most. Point counts print as
        // before->after, for example punti=500->420. The timeout flag is written as si/no rather
        // than true/false.
        return
            $"PATCH 346 POLYGON PREP: pezzi={result.PieceCount}, varianti={result.RotationVariantCount}, " +
            $"valide={prepared}, non-valide={invalid}, profili-aperti={result.OpenProfileCount}, " +
            $"auto-intersezioni={result.SelfIntersectionCount}, pezzi-multicontorno={result.MultipleContourPieceCount}, " +
            $"fori-reali={result.HoleContourCount}, tracciati-interni={result.InternalPathCount}, " +
            $"ausiliari-esterni={result.ExteriorAuxiliaryCount}, " +
            $"ausiliari-esclusi-materiale={result.ExcludedAuxiliaryMaterialRunCount}, " +
            $"pezzi-ridotti={result.PiecesWithExcludedAuxiliaryGeometry}, " +
            $"riduzione-bbox-max={result.MaximumBoundsReductionMm:0.#} mm, vuoti={result.EmptyContourCount}, " +
            $"punti={result.OriginalPointCount}->{result.PreparedPointCount}, " +
            $"duplicati-rimossi={result.RemovedDuplicatePoints}, collineari-rimossi={result.RemovedCollinearPoints}, " +
            $"timeout={(result.TimedOut ? "si" : "no")}, tempo={elapsed.TotalMilliseconds:0} ms. " +
            $"Esclusioni={(result.AuxiliaryExclusionDetails.Count == 0 ? "-" : string.Join(" | ", result.AuxiliaryExclusionDetails.Take(12)))}. " +
            $"Problemi={problems}.";
    }

    /// <summary>
    /// Builds the validation report. The tolerance, the largest excursion and the smallest gap use
    /// up to three decimals. The pair that holds the smallest gap is printed after "@" through its
    /// string form.
    /// </summary>
    public static string BuildValidationSummary(PolygonValidationSummary validation)
    {
        // Problems are cut at the first 8. An empty list prints "-".
        var problems = validation.Problems.Count == 0 ? "-" : string.Join(" | ", validation.Problems.Take(8));
        // The status is OK only when InvalidPairs and OutsidePieces are both zero. Touching pairs,
        // near-boundary pieces and a timeout do not change it, so a run that timed out with no
        // invalid or outside pieces still prints status=OK.
        return
            $"PATCH 346 POLYGON VALIDATOR: pezzi={validation.PieceCount}, coppie={validation.PairCount}, " +
            $"broad-phase={validation.BroadPhasePairs}, crossing={validation.ProperCrossingPairs}, " +
            $"containment={validation.ContainmentPairs}, contatti={validation.TouchingPairs}, " +
            $"invalid-pairs={validation.InvalidPairs}, fuori={validation.OutsidePieces}, bordo-vicino={validation.NearBoundaryPieces}, " +
            $"tol-bordo={validation.BoundaryToleranceMm:0.###} mm, escursione-max={validation.MaximumBoundaryExcursionMm:0.###} mm, " +
            $"min-bbox-gap={validation.MinimumGapMm:0.###} mm @ {validation.MinimumGapPair}, " +
            $"timeout={(validation.TimedOut ? "si" : "no")}, status={(validation.InvalidPairs == 0 && validation.OutsidePieces == 0 ? "OK" : "PROBLEM")}. " +
            $"Problemi={problems}.";
    }

    /// <summary>
    /// Builds the NFP prototype report. It has one detail segment per pair plus totals, and the
    /// verdict checks both completion and geometry pair by pair.
    /// </summary>
    public static string BuildNfpPrototypeSummary(NfpPrototypeSummary summary)
    {
        // Every pair is listed, with no cap, so the line grows with the number of pairs. Each
        // segment gives the candidate counts, then the metrics of the ordered, traced and graph
        // boundaries in turn, then the dense-contact pass. A null Problem prints "-".
        var pairs = summary.Pairs.Count == 0
            ? "-"
            : string.Join(" | ", summary.Pairs.Select(p =>
                $"{p.PairName}: candidati={p.UniqueTranslations} (VV={p.VertexVertexCandidates}, VE={p.VertexEdgeCandidates}), " +
                $"contatti={p.TouchingCandidates}, vietati={p.OverlappingCandidates}, liberi={p.SeparatedCandidates}, " +
                $"quadranti={p.ContactQuadrants}/4, anchor-interni={(p.InteriorAnchorsAvailable ? "si" : "no")}, " +
                $"anchor-vietato={(p.InteriorAnchorPlacementForbidden ? "si" : "no")}, " +
                $"anello={p.OrderedBoundaryPoints}pt, area={p.OrderedBoundaryArea:0.###}, " +
                $"selfX={p.OrderedBoundarySelfIntersections}, anchor-nell-anello={(p.ForbiddenAnchorInsideOrderedBoundary ? "si" : "no")}, " +
                $"corde-libere={p.OrderedBoundarySeparatedChords}, copertura={p.OrderedBoundaryAngularCoverageDeg:0.#}°, " +
                $"tracciato={p.TracedBoundaryPoints}pt, inseriti={p.TracedBoundaryInsertedContacts}, " +
                $"area-tracciata={p.TracedBoundaryArea:0.###}, selfX-tracciato={p.TracedBoundarySelfIntersections}, " +
                $"anchor-tracciato={(p.ForbiddenAnchorInsideTracedBoundary ? "si" : "no")}, " +
                $"corde-libere-tracciato={p.TracedBoundarySeparatedChords}, " +
                $"grafo={p.GraphBoundaryPoints}pt, inseriti-grafo={p.GraphBoundaryInsertedContacts}, " +
                $"corde-riparate={p.GraphBoundaryRepairedChords}, area-grafo={p.GraphBoundaryArea:0.###}, " +
                $"selfX-grafo={p.GraphBoundarySelfIntersections}, " +
                $"anchor-grafo={(p.ForbiddenAnchorInsideGraphBoundary ? "si" : "no")}, " +
                $"corde-libere-grafo={p.GraphBoundarySeparatedChords}, " +
                $"dense={(p.DenseContactPassUsed ? "si" : "no")}, candidati-dense={p.DenseContactCandidates}, " +
                $"contatti-dense-aggiunti={p.DenseContactsAdded}, problema={p.Problem ?? "-"}"));
        // OK needs CompletedPairs to equal RequestedPairs and every pair to pass. A pair passes
        // when it has touching candidates, interior anchors that exist and are forbidden, at least
        // 3 points in both the ordered and graph boundaries, a graph boundary with no
        // self-intersections or free chords that holds the forbidden anchor, and no problem text.
        // Self-intersections in the traced and ordered boundaries are not checked, and neither is
        // TimedOut. All() is true on an empty list, so 0/0 pairs prints OK.
        var ok = summary.CompletedPairs == summary.RequestedPairs &&
                 summary.Pairs.All(p => p.TouchingCandidates > 0 &&
                     p.InteriorAnchorsAvailable && p.InteriorAnchorPlacementForbidden &&
                     p.OrderedBoundaryPoints >= 3 && p.GraphBoundaryPoints >= 3 &&
                     p.GraphBoundarySelfIntersections == 0 && p.ForbiddenAnchorInsideGraphBoundary &&
                     p.GraphBoundarySeparatedChords == 0 && string.IsNullOrWhiteSpace(p.Problem));
        // The header gives completed/requested pairs and the total translation, contact and
        // forbidden counts before the per-pair details.
        return
            $"PATCH 346 NFP DENSE GRAPH TRACE: coppie={summary.CompletedPairs}/{summary.RequestedPairs}, " +
            $"traslazioni={summary.TotalCandidates}, contatti={summary.TotalContacts}, vietati={summary.TotalForbidden}, " +
            $"timeout={(summary.TimedOut ? "si" : "no")}, status={(ok ? "OK" : "PROBLEM")}. " +
            $"Dettagli={pairs}.";
    }

    /// <summary>
    /// Builds the mini placement report. It covers placement counts, pool and fallback counters,
    /// shared-kernel checks, the compaction, corridor and reflow passes, origin normalisation and
    /// the used envelope.
    /// </summary>
    public static string BuildMiniPlacementSummary(NfpMiniPlacementSummary summary)
    {
        // Each placement prints as piece name, rotation, offset and number of touching neighbours.
        // For example, piece A at 90° with offset (12.5, 0) and 2 neighbours prints "A@90°(12.5,0)
        // touch=2". The list is not capped.
        var placements = summary.Placements.Count == 0
            ? "-"
            : string.Join(" | ", summary.Placements.Select(p =>
                $"{p.Polygon.Piece.Name}@{p.Polygon.RotationDeg:0.#}°({p.OffsetX:0.###},{p.OffsetY:0.###}) touch={p.TouchingNeighbours}"));
        // OK needs every requested piece placed, no invalid pairs in the end and a blank Problem.
        // TimedOut is printed but does not change the status.
        var ok = summary.PlacedPieces == summary.RequestedPieces &&
                 summary.FinalInvalidPairs == 0 &&
                 string.IsNullOrWhiteSpace(summary.Problem);
        // Only the first 6 shared-kernel reject samples are kept. They are joined with " || ", a
        // different separator from the " | " used between placements.
        var sharedSamples = summary.SharedKernelRejectSamples.Count == 0
            ? "-"
            : string.Join(" || ", summary.SharedKernelRejectSamples.Take(6));
        // Each improvement pass prints its length as before->after in mm, so a drop such as
        // 1200->1150 shows what the pass gained. The origin block gives the minimum X/Y before
        // normalisation and the shift that was applied. The envelope is printed as length x
        // height.
        return
            $"PATCH 361 NFP DYNAMIC-POOL+COMPACT+PAIR-REFLOW+ORIGIN: piazzati={summary.PlacedPieces}/{summary.RequestedPieces}, " +
            $"generati={summary.GeneratedCandidatePositions}, valutati={summary.CandidatePositions}, potati={summary.PrunedCandidatePositions}, " +
            $"ordine-base={summary.PlacementOrder}, ordine-dinamico={summary.DynamicSelectionOrder}, pool-pass={summary.PoolPasses}, pool-valutati={summary.PoolPiecesEvaluated}, pool-differiti={summary.PoolDeferredPieces}, pool-selezioni={summary.PoolSelections}, pool-rescue={summary.PoolRescuePasses}, frontiera-max={summary.MaximumFrontierPieces}, fallback-estesi={summary.ExtendedFrontierFallbacks}, fallback-tutti={summary.AllPlacedFallbacks}, grid-fallback={summary.KernelGridFallbacks}, grid-test={summary.KernelGridCandidates}, grid-validi={summary.KernelGridValidPositions}, validi={summary.ValidPositions}, " +
            $"scartati-overlap={summary.RejectedOverlap}, scartati-fuori={summary.RejectedOutside}, " +
            $"contatti-finali={summary.FinalTouchingPairs}, invalid-pairs={summary.FinalInvalidPairs}, " +
            $"shared-bounds={summary.SharedBoundsChecks}, shared-checks={summary.SharedKernelChecks}, shared-rejects={summary.SharedKernelRejects}, " +
            $"shared-outside={summary.SharedKernelOutsideRejects}, shared-pair={summary.SharedKernelPairRejects}, " +
            $"compact-pass={summary.CompactionPasses}, compact-pezzi={summary.CompactionPiecesTested}, " +
            $"compact-test={summary.CompactionCandidateChecks}, compact-mosse={summary.CompactionAcceptedMoves}, " +
            $"compact-L={summary.CompactionInitialLengthMm:0.###}->{summary.CompactionFinalLengthMm:0.###} mm, " +
            $"compact-timeout={(summary.CompactionTimedOut ? "si" : "no")}, " +
            $"corridor-pass={summary.CorridorPasses}, corridor-pezzi={summary.CorridorFrontPieces}, " +
            $"corridor-quoteY={summary.CorridorYLevels}, corridor-test={summary.CorridorCandidateChecks}, " +
            $"corridor-validi={summary.CorridorValidCandidates}, corridor-mosse={summary.CorridorAcceptedMoves}, " +
            $"corridor-L={summary.CorridorInitialLengthMm:0.###}->{summary.CorridorFinalLengthMm:0.###} mm, " +
            $"corridor-timeout={(summary.CorridorTimedOut ? "si" : "no")}, " +
            $"reflow-pairs={summary.ReflowPairsTested}, reflow-orders={summary.ReflowOrdersTested}, " +
            $"reflow-completi={summary.ReflowCompleteTrials}, reflow-promossi={summary.ReflowAcceptedTrials}, " +
            $"reflow-candidati={summary.ReflowCandidateDelta}, reflow-best={summary.ReflowBestPair}, " +
            $"reflow-L={summary.ReflowInitialLengthMm:0.###}->{summary.ReflowFinalLengthMm:0.###} mm, " +
            $"reflow-timeout={(summary.ReflowTimedOut ? "si" : "no")}, " +
            $"origin-normalized={(summary.OriginNormalized ? "si" : "no")}, " +
            $"origin-min=({summary.OriginMinXBeforeMm:0.###},{summary.OriginMinYBeforeMm:0.###}), " +
            $"origin-shift=({summary.OriginShiftXmm:0.###},{summary.OriginShiftYmm:0.###}), " +
            $"envelope={summary.UsedLengthMm:0.###}x{summary.UsedHeightMm:0.###} mm, " +
            $"timeout={(summary.TimedOut ? "si" : "no")}, status={(ok ? "OK" : "PROBLEM")}. " +
            $"Posizioni={placements}. Problema={summary.Problem ?? "-"}. Shared-samples={sharedSamples}.";
    }

    /// <summary>
    /// Builds the core v2 analysis report: inner-fit validity, pair variants, cache use, NFP
    /// boundary statistics and candidate counts.
    /// </summary>
    public static string BuildCoreV2Summary(NfpCoreV2Summary core)
    {
        // Problems are cut at the first 6 here, not 8. An empty list prints "-".
        var problems = core.Problems.Count == 0 ? "-" : string.Join(" | ", core.Problems.Take(6));
        // PROBLEM is set by a timeout, by any invalid inner-fit variant, or by an empty cache on
        // its own. The problem list does not change the status, so problems can be listed next to
        // status=OK.
        var status = core.TimedOut || core.InvalidInnerFitVariants > 0 || core.CacheEntries == 0 ? "PROBLEM" : "OK";
        // The scalabile-oltre16 field depends only on TotalPieces being above 16. With 17 pieces
        // it prints "si-diagnostica", and with 16 it prints "pronto".
        return
            $"PATCH 362 NFP CORE V2: pezzi-totali={core.TotalPieces}, pezzi-analizzati={core.AnalyzedPieces}, " +
            $"varianti={core.AnalyzedVariants}, limite-diagnostico={core.DiagnosticPieceLimit}, " +
            $"ifp-validi={core.ValidInnerFitVariants}, ifp-invalidi={core.InvalidInnerFitVariants}, " +
            $"pair-varianti={core.PairVariantsRequested}, pair-completate={core.PairVariantsCompleted}, " +
            $"cache-entry={core.CacheEntries}, cache-hit={core.CacheHits}, cache-miss={core.CacheMisses}, " +
            $"nfp-vertici={core.TotalBoundaryVertices}, nfp-selfX={core.SelfIntersectingBoundaries}, " +
            $"forbidden-traslate={core.TranslatedForbiddenRegions}, candidati-geometrici={core.GeometricCandidates}, " +
            $"candidati-ifp={core.CandidatesInsideInnerFit}, candidati-liberi={core.FreeCandidates}, " +
            $"scalabile-oltre16={(core.TotalPieces > 16 ? "si-diagnostica" : "pronto")}, " +
            $"timeout={(core.TimedOut ? "si" : "no")}, status={status}. Problemi={problems}.";
    }

    /// <summary>
    /// Builds the controlled placement report. It is the longest report and lists search, beam,
    /// backtracking, lookahead, expansion and every post-processing pass, then a breakdown of times
    /// and the final status.
    /// </summary>
    public static string BuildCoreV2ControlledPlacementSummary(NfpCoreV2ControlledPlacementSummary core)
    {
        // Unlike the mini placement verdict, this one also needs !TimedOut. OK needs every
        // requested piece placed, zero invalid pairs, a blank Problem and no timeout.
        var ok = core.PlacedPieces == core.RequestedPieces && core.InvalidPairs == 0 && string.IsNullOrWhiteSpace(core.Problem) && !core.TimedOut;
        // Difficulty ratios are multiplied by 100 and printed with 0.#, so 0.4567 prints as 45.7%.
        // Score gains are printed as they are, already in percent. Kernel timing buckets print as
        // neighbour count:calls/time, for example 2:40/15ms. cluster-stage is always the literal
        // "off". The tempi-ms group lists the stage times joined by "|", and the cluster times
        // appear both there and in the cluster group. PlacementOrder is printed twice, as ordine
        // and as ordine-piazzato.
        return
            $"PATCH 441 CORE V2 COMPLETE+STRUCTURAL-ORDERS+ANYTIME-GLOBAL-BUDGET+GLOBAL-EXACT-CACHE: richiesti={core.RequestedPieces}, piazzati={core.PlacedPieces}, " +
            $"ordine={core.PlacementOrder}, cache-entry={core.CacheEntries}, cache-hit={core.CacheHits}, cache-miss={core.CacheMisses}, nfp-sample-cache={core.NfpSampleCacheVariants}v/{core.NfpSampleCacheUses}uses, " +
            $"candidati-generati={core.CandidatesGenerated}, candidati-ifp={core.CandidatesInsideIfp}, " +
            $"candidati-liberi={core.CandidatesOutsideForbidden}, shared-checks={core.KernelChecks}, " +
            $"shared-rejects={core.KernelRejects}, right-pruned={core.RightBoundaryCandidatesPruned}, " +
            $"intersezioni-nfp={core.NfpBoundaryIntersections}, intersezioni-ifp={core.IfpBoundaryIntersections}, " +
            $"base-test={core.BaseCandidatesTested}, base-validi={core.BaseValidCandidates}, base-kernel-ref={core.BaseKernelOriginalPlacementRefs}->{core.BaseKernelFilteredPlacementRefs}, base-kernel-empty={core.BaseKernelNoNeighbourSkips}, base-kernel-buffer={core.BaseKernelNeighbourBufferReuses}, base-touch-ref={core.BaseTouchOriginalRefs}->{core.BaseTouchFilteredRefs}, base-global-cache={core.BaseGlobalExactCacheHits}/{core.BaseGlobalExactCacheMisses}, " +
            $"refine-attivato={core.RefineActivated}, refine-semi={core.RefineSeeds}, " +
            $"refine-test={core.RefineCandidatesTested}, contact-refine={core.ContactRefineCandidates}, " +
            $"budget-primo-pass={core.FirstPassPieceAttempts}, budget-ripresa={core.ResumePieceAttempts}, " +
            $"pool-pass={core.PoolPasses}, pool-differiti={core.PoolDeferred}, pool-ripresi={core.PoolResumed}, " +
            $"giri-senza-progressi={core.PoolPassesWithoutProgress}, constraint-scan={core.ConstraintScans}, " +
            $"constraint-selected={core.ConstraintSelected}, pose-counts={core.PoseCounts}, beam-width-max={core.BeamWidth}, " +
            $"beam-schedule={core.AdaptiveBeamSchedule}, rollback-limit={core.MaximumRollbacks}, " +
            $"beam-states={core.BeamStates}, backtrack={core.BacktrackCount}, rollback={core.RollbackCount}, " +
            $"alternative-tried={core.AlternativesTried}, max-depth={core.MaximumBacktrackDepth}, " +
            $"initial-fast-choice={core.InitialFastChoice}, initial-difficulty={core.InitialDifficulty}, " +
            $"structural-order={core.StructuralOrderMode}, structural-trace={core.StructuralOrderTrace}, " +
            $"multi-seed-count={core.MultiSeedDiagnosticCount}, multi-seed-baseline-rank={core.MultiSeedBaselineRank}, multi-seed-candidates={core.MultiSeedCandidates}, " +
            $"multi-seed-pilot={core.MultiSeedPilotSeed}, multi-seed-pilot-rank={core.MultiSeedPilotRank}, multi-seed-pilot-difficulty={core.MultiSeedPilotDifficultyRatio * 100.0:0.#}%, multi-seed-pilot-score-gain={core.MultiSeedPilotScoreGainPercent:0.###}%, multi-seed-pilot-reason={core.MultiSeedPilotReason}, " +
            $"multi-seed-pilot2={core.MultiSeedSecondPilotSeed}, multi-seed-pilot2-rank={core.MultiSeedSecondPilotRank}, multi-seed-pilot2-difficulty={core.MultiSeedSecondPilotDifficultyRatio * 100.0:0.#}%, multi-seed-pilot2-score-gain={core.MultiSeedSecondPilotScoreGainPercent:0.###}%, multi-seed-pilot2-reason={core.MultiSeedSecondPilotReason}, " +
            $"lookahead-scan={core.LookaheadScans}, lookahead-states={core.LookaheadStates}, " +
            $"lookahead-candidates={core.LookaheadCandidates}, lookahead-future-pieces={core.LookaheadFuturePieces}, " +
            $"lookahead-check-limit={core.LookaheadCheckLimit}, lookahead-truncated={(core.LookaheadTruncated ? "si" : "no")}, " +
            $"lookahead-zero={core.LookaheadFutureZeroPoses}, lookahead-selected={core.LookaheadSelected}, base-piece-trace={core.BasePieceTrace}, cache-build-trace={core.CacheBuildTrace}, " +
            $"frontier-right={core.FrontierRightMm:0.###}, expansion-rescue={core.ExpansionRescueCount}, " +
            $"expansion-levels={core.ExpansionLevelsTested}, expansion-pieces={core.ExpansionPiecesTested}, " +
            $"expansion-tests={core.ExpansionCandidatesTested}, expansion-validi={core.ExpansionValidCandidates}, " +
            $"expansion-promossi={core.ExpansionPromoted}, expansion-committed={core.ExpansionCommitted}, expansion-rounds={core.ExpansionRoundsCompleted}, expansion-cap-reset={core.ExpansionRoundCapResets}, " +
            $"expansion-rollback={core.ExpansionCommitRollbacks}, expansion-beam-reset={core.ExpansionBeamResets}, expansion-cap={core.ExpansionCandidateCapHits}, " +
            $"expansion-graceful={core.ExpansionGracefulPromotions}, expansion-mm={core.ExpansionAddedMm:0.###}, " +
            $"slideback-test={core.SlideBackTests}, slideback-mosse={core.SlideBackMoves}, " +
            $"postcompact-pass={core.PostCompactPasses}, postcompact-pezzi={core.PostCompactPieces}, postcompact-test={core.PostCompactTests}, " +
            $"postcompact-mosse={core.PostCompactMoves}, postcompact-L={core.PostCompactBeforeMm:0.###}->{core.PostCompactAfterMm:0.###}, " +
            $"postcompact-rollback={(core.PostCompactRollback ? "si" : "no")}, " +
            $"lane-pass={core.LaneReflowPasses}, lane-pezzi={core.LaneReflowPieces}, lane-quoteY={core.LaneReflowYLevels}, " +
            $"lane-fusa={(core.LaneFusedIntoRotation ? "si" : "no")}, lane-test={core.LaneReflowTests}, lane-validi={core.LaneReflowValid}, lane-dup-skip={core.LaneReflowDuplicateChecksSkipped}, lane-mosse={core.LaneReflowMoves}, " +
            $"lane-L={core.LaneReflowBeforeMm:0.###}->{core.LaneReflowAfterMm:0.###}, lane-rollback={(core.LaneReflowRollback ? "si" : "no")}, " +
            $"rot-pass={core.RotationReflowPasses}, rot-current-only-pass={core.RotationCurrentOnlyPasses}, rot-stage-skip={core.RotationVariantsSkippedByStage}, rot-focus-pass={core.RotationFocusedPolishPasses}, rot-focus-piece-skip={core.RotationFocusedPolishPiecesSkipped}, rot-pezzi={core.RotationReflowPieces}, rot-varianti={core.RotationReflowVariants}, " +
            $"rot-quoteY={core.RotationReflowYLevels}, rot-test={core.RotationReflowTests}, rot-validi={core.RotationReflowValid}, " +
            $"rot-fixed-span-pruned={core.RotationFixedSpanPrunedPieces}, rot-mosse={core.RotationReflowMoves}, rot-cambi={core.RotationReflowChanges}, " +
            $"rot-L={core.RotationReflowBeforeMm:0.###}->{core.RotationReflowAfterMm:0.###}, rot-rollback={(core.RotationReflowRollback ? "si" : "no")}, rot-trace={core.RotationPassTrace}, " +
            $"cluster-pass={core.ClusterReflowPasses}, cluster-seeds={core.ClusterReflowSeeds}, cluster-pairs={core.ClusterReflowPairs}, " +
            $"cluster-orders={core.ClusterReflowOrders}, cluster-variants={core.ClusterReflowVariants}, cluster-quoteY={core.ClusterReflowYLevels}, " +
            $"cluster-test={core.ClusterReflowTests}, cluster-validi={core.ClusterReflowValid}, cluster-promossi={core.ClusterReflowPromoted}, " +
            $"cluster-beam1={core.ClusterBeamFirstCandidates}, cluster-beam2-calls={core.ClusterBeamSecondCalls}, cluster-beam2={core.ClusterBeamSecondCandidates}, " +
            $"cluster-combo={core.ClusterBeamCombinations}, cluster-completi={core.ClusterBeamComplete}, cluster-budget-stop1={core.ClusterBeamFirstBudgetStops}, cluster-budget-stop2={core.ClusterBeamSecondBudgetStops}, cluster-beam2-global-skip={core.ClusterBeamSecondGlobalSkips}, cluster-pair-budget-stop={core.ClusterPairBudgetStops}, cluster-contact-candidates={core.ClusterDirectContactCandidates}, cluster-candidates-raw={core.ClusterCandidatesRaw}, cluster-candidates-ranked={core.ClusterCandidatesRanked}, cluster-exact-checks={core.ClusterExactChecks}, cluster-dup-skip={core.ClusterDuplicateChecksSkipped}, cluster-kernel-ref={core.ClusterKernelOriginalPlacementRefs}->{core.ClusterKernelFilteredPlacementRefs}, cluster-kernel-empty={core.ClusterKernelNoNeighbourSkips}, cluster-kernel-buffer={core.ClusterKernelNeighbourBuffers}, cluster-stage=off, cluster-current-first={core.ClusterCurrentRotationFirstStageCalls}, cluster-stage-skip={core.ClusterVariantsSkippedByStage}, cluster-pruned-score={core.ClusterPrunedByScore}, cluster-fixed-span-pruned={core.ClusterFixedSpanPruned}, cluster-partial-span-pruned={core.ClusterPartialSpanPruned}, cluster-gen-ms={core.ClusterCandidateGenerationElapsedMs}, cluster-rank-ms={core.ClusterCandidateRankingElapsedMs}, cluster-kernel-ms={core.ClusterKernelValidationElapsedMs}, cluster-kernel-buckets=1:{core.ClusterKernelOneNeighbourCalls}/{core.ClusterKernelOneNeighbourElapsedMs}ms|2:{core.ClusterKernelTwoNeighbourCalls}/{core.ClusterKernelTwoNeighbourElapsedMs}ms|3:{core.ClusterKernelThreeNeighbourCalls}/{core.ClusterKernelThreeNeighbourElapsedMs}ms|4+:{core.ClusterKernelFourPlusNeighbourCalls}/{core.ClusterKernelFourPlusNeighbourElapsedMs}ms, cluster-global-cache={core.ClusterGlobalExactCacheHits}/{core.ClusterGlobalExactCacheMisses}, cluster-global-cache-reset={core.ClusterGlobalExactCacheResets}, cluster-ms={core.ClusterElapsedMs}, cluster-timebox={(core.ClusterTimeBoxHit ? "si" : "no")}, cluster-bridge={core.ClusterBridgeMoves}, cluster-best-restore={(core.ClusterBestRestored ? "si" : "no")}, " +
            $"cluster-cambi={core.ClusterReflowRotationChanges}, cluster-L={core.ClusterReflowBeforeMm:0.###}->{core.ClusterReflowAfterMm:0.###}, " +
            $"cluster-rollback={(core.ClusterReflowRollback ? "si" : "no")}, cluster-best={core.ClusterReflowBest}, cluster-trace={core.ClusterRoundTrace}, " +
            $"tempi-ms=prep:{core.PreparationElapsedMs}|cache:{core.CacheBuildElapsedMs}|base:{core.BasePlacementElapsedMs}|" +
            $"base-gen:{core.BaseCandidateGenerationElapsedMs}|base-eval:{core.BaseCandidateEvaluationElapsedMs}|base-kernel:{core.BaseKernelValidationElapsedMs}|expand:{core.ExpansionElapsedMs}|" +
            $"compact:{core.PostCompactElapsedMs}|lane:{core.LaneReflowElapsedMs}|rot:{core.RotationReflowElapsedMs}|cluster:{core.ClusterElapsedMs}|cluster-gen:{core.ClusterCandidateGenerationElapsedMs}|cluster-rank:{core.ClusterCandidateRankingElapsedMs}|cluster-kernel:{core.ClusterKernelValidationElapsedMs}|" +
            $"validazione:{core.FinalValidationElapsedMs}|totale:{core.TotalElapsedMs}, opzioni={core.EffectiveSearchOptions}, " +
            $"ordine-piazzato={core.PlacementOrder}, ordine-tentativi={core.AttemptOrder}, rimasti={core.RemainingPieces}, " +
            $"first-anchor={(core.FirstAnchorNormalized ? "si" : "no")}, invalid-pairs={core.InvalidPairs}, " +
            $"envelope={core.UsedLengthMm:0.###}x{core.UsedHeightMm:0.###} mm, " +
            $"timeout={(core.TimedOut ? "si" : "no")}, status={(ok ? "OK" : "PROBLEM")}. Problema={core.Problem ?? "-"}.";
    }
}
