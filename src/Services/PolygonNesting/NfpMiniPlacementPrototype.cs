/*
 * Places prepared polygon variants of several pieces on a rectangle of areaWidth by areaHeight,
 * recording layout and counters in an NfpMiniPlacementSummary. Run seeds the first piece group
 * top-left, then each round scouts every remaining group cheaply and places the lowest score,
 * escalating to a four-pass search only when no group scouts. Candidate offsets come from sampled
 * contacts between kernel paths, ranked by bounding-box overlap and envelope growth, then checked
 * by exact pair classification and the optional validator callback. A complete layout may then
 * pass through compaction, corridor compaction, pair reflow, origin shift and final validation,
 * with the summary's counters acting as shared budgets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

/// <summary>
/// Experimental NFP-like mini placement.
///
/// Purpose: test a qualitatively hard puzzle with real NFP/placement code without
/// wiring it into the production pipeline.
///
/// This version checks candidate positions against already placed exact polygons
/// using slow corner sampling and point-to-segment distances. It is intentionally
/// more expensive than the first box prototype and still only approximates NFP.
/// </summary>
internal static class NfpMiniPlacementPrototype
{
    /// <summary>
    /// Global budget on summary.CandidatePositions, shared by pool scouting, the four-pass search
    /// and the grid fallback. Reaching it sets summary.TimedOut, which ends the pool loop and skips
    /// the later compaction and reflow stages. Reflow measures its own spend as a delta against
    /// MaxReflowCandidateDelta but still increments the same counter.
    /// </summary>
    private const int MaxTotalCandidates = 90_000;
    /// <summary>
    /// Sample counts cap how many vertices and edges of each kernel path feed the contact
    /// candidates: 12 in the first pass, 16 with the extended frontier, 18 against all placed
    /// pieces and 8 in pool scouting. Point-to-point seeds grow with the product of samples, from
    /// 144 per pair of paths at 12 samples to 324 at 18.
    /// </summary>
    private const int SamplesPerRing = 12;
    /// <summary>
    /// Frontier size for BuildFrontier: up to this many right-most pieces, plus the topmost,
    /// bottommost and leftmost pieces when not already among them, so a frontier holds at most 11
    /// items here and 19 with the extended size.
    /// </summary>
    private const int MaxFrontierPieces = 8;
    private const int ExtendedFrontierPieces = 16;
    private const int ExtendedSamplesPerRing = 16;
    private const int AllPlacedSamplesPerRing = 18;
    /// <summary>
    /// Per-stage caps on how many ranked candidates are examined. FindBestPlacementStage reserves
    /// max(32, cap / 5) of them for candidates whose boxes overlap more than two placed boxes: 140
    /// of 700, 220 of 1,100, 320 of 1,600.
    /// </summary>
    private const int MaxCandidatesPerVariant = 700;
    private const int MaxCandidatesExtended = 1_100;
    private const int MaxCandidatesAllPlaced = 1_600;
    /// <summary>
    /// A stage stops after this many candidates pass every check, keeping the best score among
    /// them; MaxStagnantEvaluations likewise stops it after 260 consecutive rejected or
    /// non-improving candidates, but only once some valid placement exists.
    /// </summary>
    private const int MaxValidPerVariant = 40;
    private const int MaxStagnantEvaluations = 260;
    /// <summary>
    /// Pool scouting settings, lighter than the first full pass: 8 samples per path and 220 ranked
    /// candidates per variant, of which max(32, 44) = 44 are reserved for heavily overlapping
    /// previews.
    /// </summary>
    private const int PoolScoutSamplesPerRing = 8;
    private const int PoolScoutMaxCandidatesPerVariant = 220;
    /// <summary>
    /// Slack allowed when testing boxes against the area edges, so a box whose right edge sits at
    /// areaWidth + 0.2 still counts as inside.
    /// </summary>
    private const double BoundaryToleranceMm = 0.25;
    /// <summary>
    /// Grid used to deduplicate candidate offsets: a value is keyed by Math.Round(value / 0.05), so
    /// 12.34 becomes key 247 and matches any offset within about 0.025 of 12.35. The compaction
    /// stages convert the key back, so the offset they test is the snapped 12.35.
    /// </summary>
    private const double QuantizationMm = 0.05;
    /// <summary>
    /// Horizontal compaction limits: up to 3 passes and 4,800 validator checks in all, a 25 mm
    /// coarse step for the first sweep, and a move must gain more than 0.1 mm to count.
    /// </summary>
    private const int MaxCompactionPasses = 3;
    private const int MaxCompactionChecks = 4_800;
    private const double CompactionCoarseStepMm = 25.0;
    private const double CompactionMinimumGainMm = 0.1;
    /// <summary>
    /// Corridor compaction limits: 2 passes, 2,500 checks, at most 6 pieces whose right edge lies
    /// within 700 mm of the layout's right edge, and at most 80 Y levels per piece, nearest to the
    /// current Y first.
    /// </summary>
    private const int MaxCorridorPasses = 2;
    private const int MaxCorridorChecks = 2_500;
    private const int MaxCorridorFrontPieces = 6;
    private const int MaxCorridorYLevelsPerPiece = 80;
    private const double CorridorFrontBandMm = 700.0;
    private const double CorridorMinimumGainMm = 0.1;
    private const double CorridorCoarseStepMm = 25.0;
    /// <summary>
    /// Reflow looks at the 4 right-most pieces, which yields exactly C(4,2) = 6 pairs, the
    /// MaxReflowPairs limit; each pair is retried in both orders and the stage may add at most
    /// 12,000 to summary.CandidatePositions.
    /// </summary>
    private const int ReflowFrontPieceCount = 4;
    private const int MaxReflowPairs = 6;
    private const int MaxReflowCandidateDelta = 12_000;
    private const double ReflowMinimumGainMm = 0.1;
    /// <summary>
    /// FinalOriginEpsilonMm is the threshold below which a coordinate or shift counts as zero
    /// during origin normalization; G71GridMm is the 0.1 mm step that a horizontal origin shift is
    /// rounded outward to.
    /// </summary>
    private const double FinalOriginEpsilonMm = 1e-6;
    private const double G71GridMm = 0.1;

    /// <summary>
    /// Runs the whole placement pipeline and returns the summary; when it stops early,
    /// summary.Problem holds the reason and summary.TimedOut tells whether the budget or shouldStop
    /// ended it. shouldStop is polled between steps, so a callback already running is never
    /// interrupted.
    /// </summary>
    public static NfpMiniPlacementSummary Run(
        IReadOnlyList<PreparedPolygon> variants,
        double areaWidth,
        double areaHeight,
        int maximumPieceCount,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider,
        Action<ExperimentalLivePlacementUpdate>? livePlacementApplied)
    {
        NfpMiniPlacementSummary summary = new();

        // Variants marked invalid are dropped, the rest grouped by Piece with rotations in
        // ascending order, and each group's Area is its largest absolute signed area. Take follows
        // the descending area sort, so a positive maximumPieceCount keeps the largest pieces; zero
        // or a negative value keeps all.
        var validVariantGroups = variants
            .Where(v => v.IsValid)
            .GroupBy(v => v.Piece)
            .Select(g => new NfpPieceVariantGroup
            {
                Piece = g.Key,
                Variants = g.OrderBy(v => v.RotationDeg).ToList(),
                Area = g.Max(v => Math.Abs(v.SignedArea))
            })
            .OrderByDescending(g => g.Area) // Start with the largest piece so the materasso fills up evenly.
            .Take(maximumPieceCount > 0 ? maximumPieceCount : int.MaxValue)
            .ToList();


        // With a bounds provider the groups are re-sorted: fewest variants that fit the area on
        // their own first, then groups whose smallest fill ratio across rotations is largest, so
        // pieces that stay big in every rotation go early, then larger area. On a 1000 × 1500 area
        // a 900 × 300 box has ratio max(0.9, 0.2) = 0.9. Each key evaluation calls the provider
        // and increments SharedBoundsChecks.
        if (kernelPlacementBoundsProvider != null)
        {
            // Use the kernel/bounds math for ordering too. This reduces unnecessary
            // preprocessor calls and keeps the NFP order consistent with the same
            // geometry used by candidate validation.
            validVariantGroups = validVariantGroups
                .OrderBy(g => g.Variants.Count(v =>
                {
                    // Only the width and height of this box are used, so the zero offset does not
                    // matter.
                    Rect b = GetPlacementBounds(v, 0.0, 0.0, kernelPlacementBoundsProvider, summary);
                    return b.Width <= areaWidth + BoundaryToleranceMm && b.Height <= areaHeight + BoundaryToleranceMm;
                }))
                .ThenByDescending(g => g.Variants
                    .Select(v =>
                    {
                        Rect b = GetPlacementBounds(v, 0.0, 0.0, kernelPlacementBoundsProvider, summary);
                        // Math.Max(1.0, …) keeps the ratio finite when an area dimension is zero
                        // or below 1 mm.
                        return Math.Max(b.Width / Math.Max(1.0, areaWidth), b.Height / Math.Max(1.0, areaHeight));
                    })
                    .DefaultIfEmpty(0.0)
                    .Min())
                .ThenByDescending(g => g.Area)
                .ToList();
        }


        // PlacementOrder records the initial seed order; DynamicSelectionOrder, filled below,
        // records the order in which pieces were actually placed.
        summary.PlacementOrder = string.Join(">", validVariantGroups.Select(g => g.Piece.Name));
        summary.RequestedPieces = validVariantGroups.Count;

        // An empty group list ends the run before any validation, leaving every counter at its
        // default.
        if (validVariantGroups.Count == 0)
        {
            summary.Problem = "nessun poligono disponibile";
            return summary;
        }

        // Dynamic pool state. The initial order defines the first seed only.
        // After the first piece is placed, every remaining piece competes in the
        // pool: each piece can try all its unplaced variants, and the winner is
        // chosen by the best feasible insertion score. This is still a bounded
        // prototype, but it removes the brittleness of the fixed sorted order.
        var variantsForPiece = validVariantGroups.ToDictionary(g => g.Piece, g => (IReadOnlyList<PreparedPolygon>)g.Variants);
        // The pool is a separate copy, so pieces can be removed as they are placed;
        // variantsForPiece keeps every group's rotations for the reflow stage, which re-places
        // pieces already gone from the pool.
        var pool = validVariantGroups.ToList();
        List<string> dynamicSelectionNames = new();

        // The loop ends when the pool is empty, when the budget or shouldStop sets TimedOut, or
        // when a seed or rescue fails and sets Problem.
        while (pool.Count > 0)
        {
            if (shouldStop() || summary.CandidatePositions >= MaxTotalCandidates)
            {
                summary.TimedOut = true;
                break;
            }

            if (summary.Placements.Count == 0)
            {
                // Seed the first placement. Dynamic scoring starts from the second item.
                var firstGroup = pool[0];
                PreparedPolygon? bestFirstVariant = null;
                double bestFirstOffsetX = 0.0;
                double bestFirstOffsetY = 0.0;
                double bestFirstBoundsArea = double.PositiveInfinity;
                foreach (var variant in firstGroup.Variants)
                {
                    // Offsetting by minus the box's left and top puts the box at (0, 0); bounds
                    // with Left −12.5 and Top 4 give offsets 12.5 and −4.
                    Rect normalized = GetPlacementBounds(variant, 0.0, 0.0, kernelPlacementBoundsProvider, summary);
                    double offsetX = -normalized.Left;
                    double offsetY = -normalized.Top;
                    Rect b = GetPlacementBounds(variant, offsetX, offsetY, kernelPlacementBoundsProvider, summary);

                    // A rotation that cannot fit on the area by itself is skipped before any
                    // validator call.
                    if (b.Width > areaWidth + BoundaryToleranceMm || b.Height > areaHeight + BoundaryToleranceMm)
                    {
                        continue;
                    }

                    // The seed is validated against an empty placement list, so only the
                    // validator's rules for a single piece can reject it.
                    if (kernelCandidateValidator != null)
                    {
                        ExperimentalKernelPlacement firstCandidate = new()
                        {
                            Piece = variant.Piece,
                            OffsetX = offsetX,
                            OffsetY = offsetY,
                            RotationDeg = variant.RotationDeg
                        };
                        summary.SharedKernelChecks++;
                        ExperimentalKernelValidationResult kernelResult = kernelCandidateValidator(
                            firstCandidate,
                            Array.Empty<ExperimentalKernelPlacement>());

                        if (kernelResult.IsInvalid)
                        {
                            RecordKernelReject(summary, kernelResult);
                            continue;
                        }
                    }

                    // Deterministic preference while still using the place.
                    double boundsArea = b.Width * b.Height;
                    // Strict comparison keeps the first of equal box areas, which is the lowest
                    // rotation because variants were sorted by RotationDeg.
                    if (boundsArea < bestFirstBoundsArea)
                    {
                        bestFirstBoundsArea = boundsArea;
                        bestFirstVariant = variant;
                        bestFirstOffsetX = offsetX;
                        bestFirstOffsetY = offsetY;
                    }
                }

                // When no rotation of the seed fits, the run stops here; PlacedPieces then stays
                // below RequestedPieces, so every later compaction stage is skipped.
                if (bestFirstVariant == null)
                {
                    summary.Problem = $"nessuna rotazione nel materasso per {firstGroup.Piece.Name}";
                    break;
                }

                NfpMiniPlacementItem firstPlacement = new()
                {
                    Polygon = bestFirstVariant,
                    OffsetX = bestFirstOffsetX,
                    OffsetY = bestFirstOffsetY,
                    TouchingNeighbours = 0
                };
                summary.Placements.Add(firstPlacement);
                NotifyLivePlacement(firstPlacement, summary, summary.RequestedPieces, livePlacementApplied);
                // The seed is always pool[0], so removal by index suffices; later picks are
                // removed by reference.
                pool.RemoveAt(0);
                dynamicSelectionNames.Add(bestFirstVariant.Piece.Name);
                summary.PoolSelections++;
                continue;
            }

            // Every round after the seed counts as one pool pass, whether it ends in a scout pick,
            // a rescue or a failure.
            summary.PoolPasses++;

            // Prima passata: scouting molto leggero di tutto il pool.
            // L'obiettivo non e' produrre una soluzione finale, ma scoprire per
            // quali residui esiste una posa. Questo evita che una posa finale molto
            // costosa faccia chiudere inutilmente la gara in un vicolo cieco.
            List<(NfpPieceVariantGroup Group, NfpMiniPlacementItem Placement, double Score)> pieceCandidates = new();
            int poolScoutsRejected = 0;

            // Unlike the rescue below, scouting evaluates every group and collects all successes,
            // so the pick compares pieces with each other instead of taking the first that fits.
            foreach (var group in pool)
            {
                if (shouldStop() || summary.CandidatePositions >= MaxTotalCandidates)
                {
                    summary.TimedOut = true;
                    break;
                }

                summary.PoolPiecesEvaluated++;
                var candidate = FindBestAcrossVariantsQuick(
                    group.Variants,
                    summary.Placements,
                    areaWidth,
                    areaHeight,
                    summary,
                    shouldStop,
                    kernelCandidateValidator,
                    kernelPlacementBoundsProvider,
                    out double score);

                if (candidate != null)
                {
                    pieceCandidates.Add((group, candidate, score));
                }
                else
                {
                    poolScoutsRejected++;
                }
            }

            // Deferred pieces are summed per pass, so a piece that fails scouting in several
            // rounds is counted once per round.
            summary.PoolDeferredPieces += poolScoutsRejected;

            // A budget stop during scouting ends the run even when some candidates were already
            // found, leaving the rest of the pool unplaced.
            if (summary.TimedOut)
            {
                break;
            }

            // Use real piece area only as a tie-breaker between equally good
            // placements. The bbox-area pass is a deliberately cheap approximation;
            // NFP should remain relevant after both pieces are properly translated
            // through NFP + A = B - P_B.
            if (pieceCandidates.Count > 0)
            {
                // Because the right edge dominates the placement score, the winner is the piece
                // that grows the layout's length least.
                var best = pieceCandidates
                    .OrderBy(c => c.Score)
                    .ThenByDescending(c => Math.Abs(c.Placement.Polygon.SignedArea))
                    .First();

                summary.Placements.Add(best.Placement);
                NotifyLivePlacement(best.Placement, summary, summary.RequestedPieces, livePlacementApplied);
                pool.Remove(best.Group);
                dynamicSelectionNames.Add(best.Placement.Polygon.Piece.Name);
                summary.PoolSelections++;
                continue;
            }

            // Solo se nessun pezzo ha passato lo scouting leggero facciamo la
            // passata pesante. In questo modo la prova piu' costosa viene eseguita
            // per meno pezzi e soprattutto quando il residuo e' davvero problematico.
            summary.PoolRescuePasses++;

            // The rescue takes the first group, in pool order, for which the four-pass
            // FindBestAcrossVariants finds any placement, so its cost is paid for at most one
            // success per round.
            NfpMiniPlacementItem? rescuePlacement = null;
            NfpPieceVariantGroup? rescuedGroup = null;
            foreach (var group in pool)
            {
                if (shouldStop() || summary.CandidatePositions >= MaxTotalCandidates)
                {
                    summary.TimedOut = true;
                    break;
                }

                rescuePlacement = FindBestAcrossVariants(
                    group.Variants,
                    summary.Placements,
                    areaWidth,
                    areaHeight,
                    summary,
                    shouldStop,
                    kernelCandidateValidator,
                    kernelPlacementBoundsProvider,
                    livePlacementApplied);

                if (rescuePlacement != null)
                {
                    rescuedGroup = group;
                    break;
                }
            }

            // A budget stop inside the rescue yields the budget message; otherwise the message
            // reports how many pieces are left in the pool.
            if (rescuePlacement == null || rescuedGroup == null)
            {
                summary.Problem = summary.TimedOut
                    ? "budget terminato durante la selezione dinamica dal pool"
                    : $"nessun pezzo del pool ha una posa valida; rimasti={pool.Count}";
                break;
            }

            summary.Placements.Add(rescuePlacement);
            NotifyLivePlacement(rescuePlacement, summary, summary.RequestedPieces, livePlacementApplied);
            pool.Remove(rescuedGroup);
            dynamicSelectionNames.Add(rescuePlacement.Polygon.Piece.Name);
            summary.PoolSelections++;
        }

        summary.DynamicSelectionOrder = string.Join(">", dynamicSelectionNames);

        summary.PlacedPieces = summary.Placements.Count;
        // The envelope is computed before the optional stages so UsedLengthMm is filled even when
        // they are skipped.
        ComputeEnvelope(summary, kernelPlacementBoundsProvider);

        // Doppia verifica a livelli successivi. Prima compatta pezzo a pezzo,
        // poi prova a riordinare coppie di pezzi finali. Entrambi i passaggi
        // accettano solo posizioni valide rispetto allo stesso kernel condiviso.
        if (summary.PlacedPieces == summary.RequestedPieces
            && kernelCandidateValidator != null
            && kernelPlacementBoundsProvider != null
            && !summary.TimedOut
            && !shouldStop())
        {
            // The three improvement stages run in a fixed order and each requires every requested
            // piece placed, both callbacks present, no timeout and no stop request; an envelope
            // refresh follows each because the next stage starts from UsedLengthMm.
            RunSafeHorizontalCompaction(
                summary,
                areaWidth,
                areaHeight,
                shouldStop,
                kernelCandidateValidator,
                kernelPlacementBoundsProvider);

            ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        }

        if (summary.PlacedPieces == summary.RequestedPieces
            && kernelCandidateValidator != null
            && kernelPlacementBoundsProvider != null
            && !summary.TimedOut
            && !shouldStop())
        {
            RunVerticalCorridorCompaction(
                summary,
                areaWidth,
                areaHeight,
                shouldStop,
                kernelCandidateValidator,
                kernelPlacementBoundsProvider);

            ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        }

        if (summary.PlacedPieces == summary.RequestedPieces
            && kernelCandidateValidator != null
            && kernelPlacementBoundsProvider != null
            && !summary.TimedOut
            && !shouldStop())
        {
            // Reflow receives variantsForPiece because it re-places two pieces from all their
            // rotations, not only the rotation they currently have.
            RunRightEdgePairReflow(
                summary,
                variantsForPiece,
                areaWidth,
                areaHeight,
                shouldStop,
                kernelCandidateValidator,
                kernelPlacementBoundsProvider);

            ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        }

        // Origin normalization needs only the bounds provider and runs even after a timeout, since
        // it only translates the whole layout.
        if (summary.PlacedPieces == summary.RequestedPieces
            && kernelPlacementBoundsProvider != null
            && !shouldStop())
        {
            NormalizeFinalLayoutOrigin(summary, areaWidth, areaHeight, kernelPlacementBoundsProvider);
            ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        }

        // Final validation runs on every path that reaches here, including partial or timed-out
        // layouts, and fills FinalInvalidPairs.
        ValidateFinal(summary, kernelCandidateValidator);
        return summary;
    }

    /// <summary>
    /// Slides each placed piece left along X, keeping its Y and rotation, as far as the validator
    /// allows and within the area. Each pass takes pieces by descending right edge, tries a
    /// discrete set of left offsets from the left-most upward, then refines below the best one with
    /// 5, 1 and 0.2 mm steps. A pass with no accepted move ends the stage, and every check counts
    /// against MaxCompactionChecks rather than the global candidate budget.
    /// </summary>
    private static void RunSafeHorizontalCompaction(
        NfpMiniPlacementSummary summary,
        double areaWidth,
        double areaHeight,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider)
    {
        // Initial and final lengths start equal so an early stop still reports a consistent pair.
        ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        summary.CompactionInitialLengthMm = summary.UsedLengthMm;
        summary.CompactionFinalLengthMm = summary.UsedLengthMm;

        for (int pass = 0; pass < MaxCompactionPasses; pass++)
        {
            if (shouldStop() || summary.CompactionCandidateChecks >= MaxCompactionChecks)
            {
                summary.CompactionTimedOut = true;
                break;
            }

            bool anyMoved = false;
            summary.CompactionPasses++;

            // Move the rightmost pieces first. A valid leftward move is accepted
            // only after the complete same-material validator confirms it.
            foreach (NfpMiniPlacementItem item in summary.Placements
                .OrderByDescending(p => GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary).Right)
                .ToList())
            {
                if (shouldStop() || summary.CompactionCandidateChecks >= MaxCompactionChecks)
                {
                    summary.CompactionTimedOut = true;
                    break;
                }

                summary.CompactionPiecesTested++;
                double originalOffsetX = item.OffsetX;

                Rect currentBounds = GetPlacementBounds(
                    item.Polygon,
                    item.OffsetX,
                    item.OffsetY,
                    kernelPlacementBoundsProvider,
                    summary);

                // Pair distance carries the NFP/compaction principle even in this
                // comparatively slow test; the local-origin formulation avoids the
                // old per-candidate zero-offset lookup. The exact kernel validator
                // remains the acceptance authority for every candidate.
                List<NfpMiniPlacementItem> otherItems = summary.Placements
                    .Where(p => !ReferenceEquals(p, item))
                    .ToList();
                // The other pieces are captured once per moving piece; since accepted moves change
                // items in place, later pieces in the same pass already see earlier moves.
                List<ExperimentalKernelPlacement> otherKernelPlacements = otherItems
                    .Select(ToKernelPlacement)
                    .ToList();
                List<Rect> otherBounds = otherItems
                    .Select(p => GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary))
                    .ToList();

                // Bounds at X offset zero turn a target edge into an offset: putting the piece's
                // left edge on a neighbour's right edge needs x = b.Right − itemAtZeroY.Left, e.g.
                // 500 − (−10) = 510.
                Rect itemAtZeroY = GetPlacementBounds(
                    item.Polygon,
                    0.0,
                    item.OffsetY,
                    kernelPlacementBoundsProvider,
                    summary);
                // The offset that puts this piece's box on the area's left edge; with OffsetX 300
                // and bounds Left 280 it is 20.
                double minimumOffsetX = item.OffsetX - currentBounds.Left;
                var candidates = new HashSet<long>();

                void AddCandidate(double x)
                {
                    // Only offsets that move the piece left by more than 0.1 mm without pushing
                    // its box past the left edge beyond the tolerance are kept.
                    if (x >= originalOffsetX - CompactionMinimumGainMm)
                    {
                        return;
                    }

                    if (x < minimumOffsetX - BoundaryToleranceMm)
                    {
                        return;
                    }

                    long qx = (long)Math.Round(x / QuantizationMm);
                    candidates.Add(qx);
                }

                AddCandidate(minimumOffsetX);
                foreach (Rect b in otherBounds)
                {
                    AddCandidate(b.Right - itemAtZeroY.Left);
                    // Two targets per neighbour: this piece's left edge on the neighbour's right
                    // edge, and its right edge on the neighbour's left edge.
                    AddCandidate(b.Left - itemAtZeroY.Right);
                }
                // Coarse sweep: from OffsetX 200 with minimum 20 it adds 175, 150, …, 25 and stops
                // once below 19.75.
                for (double x = originalOffsetX - CompactionCoarseStepMm;
                     x >= minimumOffsetX - BoundaryToleranceMm;
                     x -= CompactionCoarseStepMm)
                {
                    AddCandidate(x);
                }

                double bestMovingOffsetX = originalOffsetX;
                double bestMovingRight = currentBounds.Right;
                // Tracks the right-most rejected offset, used below as the floor of the
                // refinement.
                double bestFailureOffsetX = double.NaN;

                // Ascending order tries the left-most offsets first, but every candidate is still
                // validated, since a valid gap can lie between invalid offsets.
                foreach (double candidateOffsetX in candidates
                    .Select(q => q * QuantizationMm)
                    .OrderBy(x => x))
                {
                    if (shouldStop() || summary.CompactionCandidateChecks >= MaxCompactionChecks)
                    {
                        summary.CompactionTimedOut = true;
                        break;
                    }

                    ExperimentalKernelPlacement candidate = new()
                    {
                        Piece = item.Polygon.Piece,
                        OffsetX = candidateOffsetX,
                        OffsetY = item.OffsetY,
                        RotationDeg = item.Polygon.RotationDeg
                    };

                    summary.CompactionCandidateChecks++;
                    summary.SharedKernelChecks++;

                    ExperimentalKernelValidationResult result = kernelCandidateValidator(candidate, otherKernelPlacements);
                    if (result.IsInvalid)
                    {
                        RecordKernelReject(summary, result);
                        if (double.IsNaN(bestFailureOffsetX) || candidateOffsetX > bestFailureOffsetX)
                        {
                            bestFailureOffsetX = candidateOffsetX;
                        }
                        continue;
                    }

                    // Validator acceptance alone does not confine the piece to the area here, so
                    // the box is checked against all four edges.
                    Rect proposedBounds = kernelPlacementBoundsProvider(candidate);
                    summary.SharedBoundsChecks++;

                    // Keep the horizontal compaction honest: this prototype still
                    // optimizes for the currently discovered rectangular sheet,
                    // not for infinite length.
                    if (proposedBounds.Left < -BoundaryToleranceMm
                        || proposedBounds.Top < -BoundaryToleranceMm
                        || proposedBounds.Bottom > areaHeight + BoundaryToleranceMm
                        || proposedBounds.Right > areaWidth + BoundaryToleranceMm)
                    {
                        continue;
                    }

                    // A candidate becomes the best when the piece's right edge drops by more than
                    // 0.1 mm, or when it stays within 0.1 mm and the offset lies more than 0.1 mm
                    // further left.
                    if (proposedBounds.Right < bestMovingRight - CompactionMinimumGainMm
                        || (Math.Abs(proposedBounds.Right - bestMovingRight) <= CompactionMinimumGainMm
                            && candidateOffsetX < bestMovingOffsetX - CompactionMinimumGainMm))
                    {
                        bestMovingOffsetX = candidateOffsetX;
                        bestMovingRight = proposedBounds.Right;
                    }
                }

                if (bestMovingOffsetX < originalOffsetX - CompactionMinimumGainMm && !summary.CompactionTimedOut)
                {
                    // Refinement searches below the best offset down to a floor: 25 mm lower when
                    // nothing failed, otherwise the lower of the failure and the best, never under
                    // minimumOffsetX. Best 100 with failure 80 gives floor 80, so the 5 mm step
                    // tries 95, 90, 85, 80; a failure at 120 gives floor 100 and that step tries
                    // nothing.
                    double refineLower = double.IsNaN(bestFailureOffsetX)
                        ? Math.Max(minimumOffsetX, bestMovingOffsetX - 25.0)
                        : Math.Max(minimumOffsetX, Math.Min(bestFailureOffsetX, bestMovingOffsetX));

                    // Each step walks left from the latest best and stops at the first rejected or
                    // out-of-area position; a rejection moves the floor up to that offset, so
                    // finer steps only search between the last valid and the first invalid
                    // position.
                    foreach (double refineStep in new[] { 5.0, 1.0, 0.2 })
                    {
                        for (double candidateOffsetX = bestMovingOffsetX - refineStep;
                             candidateOffsetX >= refineLower - BoundaryToleranceMm;
                             candidateOffsetX -= refineStep)
                        {
                            if (shouldStop() || summary.CompactionCandidateChecks >= MaxCompactionChecks)
                            {
                                summary.CompactionTimedOut = true;
                                break;
                            }

                            ExperimentalKernelPlacement candidate = new()
                            {
                                Piece = item.Polygon.Piece,
                                OffsetX = candidateOffsetX,
                                OffsetY = item.OffsetY,
                                RotationDeg = item.Polygon.RotationDeg
                            };

                            summary.CompactionCandidateChecks++;
                            summary.SharedKernelChecks++;

                            ExperimentalKernelValidationResult result = kernelCandidateValidator(candidate, otherKernelPlacements);
                            if (result.IsInvalid)
                            {
                                RecordKernelReject(summary, result);
                                refineLower = candidateOffsetX;
                                break;
                            }

                            Rect proposedBounds = kernelPlacementBoundsProvider(candidate);
                            summary.SharedBoundsChecks++;

                            if (proposedBounds.Left < -BoundaryToleranceMm
                                || proposedBounds.Top < -BoundaryToleranceMm
                                || proposedBounds.Bottom > areaHeight + BoundaryToleranceMm
                                || proposedBounds.Right > areaWidth + BoundaryToleranceMm)
                            {
                                break;
                            }

                            bestMovingOffsetX = candidateOffsetX;
                            bestMovingRight = proposedBounds.Right;
                        }

                        if (summary.CompactionTimedOut)
                        {
                            break;
                        }
                    }
                }

                // The move is written straight into the shared item, so it also changes
                // summary.Placements.
                if (bestMovingOffsetX < originalOffsetX - CompactionMinimumGainMm)
                {
                    item.OffsetX = bestMovingOffsetX;
                    summary.CompactionAcceptedMoves++;
                    anyMoved = true;
                }
            }

            // UsedLengthMm is refreshed after every pass so CompactionFinalLengthMm reflects the
            // latest layout even if the next pass times out.
            ComputeEnvelope(summary, kernelPlacementBoundsProvider);
            summary.CompactionFinalLengthMm = summary.UsedLengthMm;

            if (!anyMoved)
            {
                break;
            }
        }

        ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        summary.CompactionFinalLengthMm = summary.UsedLengthMm;
    }

    /// <summary>
    /// A targeted second-level compaction that deliberately changes the Y level
    /// of a front piece before pushing it back left through the newly opened
    /// corridor. Only the small rightmost band is considered in the first
    /// iterations, keeping this experiment much cheaper than a full open-space
    /// search while allowing Y-only compaction to discover vertical corridors.
    /// Every accepted move is full-kernel validated.
    /// </summary>
    private static void RunVerticalCorridorCompaction(
        NfpMiniPlacementSummary summary,
        double areaWidth,
        double areaHeight,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider)
    {
        // Initial and final lengths start equal so a stage that moves nothing reports no change.
        ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        summary.CorridorInitialLengthMm = summary.UsedLengthMm;
        summary.CorridorFinalLengthMm = summary.UsedLengthMm;

        for (int pass = 0; pass < MaxCorridorPasses; pass++)
        {
            if (shouldStop() || summary.CorridorCandidateChecks >= MaxCorridorChecks)
            {
                summary.CorridorTimedOut = true;
                break;
            }

            bool anyMoved = false;
            summary.CorridorPasses++;

            // Bounds are snapshotted once per pass, so the front band and its order stay fixed
            // even when a piece in it moves during the pass.
            var placementBounds = summary.Placements.ToDictionary(
                p => p,
                p => GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary));
            double currentRight = placementBounds.Values.Max(b => b.Right);

            // With the layout's right edge at 2,000, pieces whose right edge reaches at least
            // 1,300 qualify, and the 6 with the largest right edges are kept.
            var frontPieces = summary.Placements
                .Where(p => placementBounds[p].Right >= currentRight - CorridorFrontBandMm)
                .OrderByDescending(p => placementBounds[p].Right)
                .Take(MaxCorridorFrontPieces)
                .ToList();
            summary.CorridorFrontPieces += frontPieces.Count;

            foreach (NfpMiniPlacementItem item in frontPieces)
            {
                if (shouldStop() || summary.CorridorCandidateChecks >= MaxCorridorChecks)
                {
                    summary.CorridorTimedOut = true;
                    break;
                }

                Rect originalBounds = GetPlacementBounds(
                    item.Polygon,
                    item.OffsetX,
                    item.OffsetY,
                    kernelPlacementBoundsProvider,
                    summary);
                double originalOffsetX = item.OffsetX;
                double originalOffsetY = item.OffsetY;

                var otherItems = summary.Placements.Where(p => !ReferenceEquals(p, item)).ToList();
                var otherKernelPlacements = otherItems.Select(ToKernelPlacement).ToList();
                var otherBounds = otherItems
                    .Select(p => GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary))
                    .ToList();
                // otherRight is the layout's right edge without this piece, so moving the piece
                // can shorten the layout only when the piece itself defines that edge.
                double otherRight = otherBounds.Count == 0 ? 0.0 : otherBounds.Max(b => b.Right);
                double currentItemRight = Math.Max(otherRight, originalBounds.Right);

                var yCandidates = new HashSet<long>();
                void AddY(double y)
                {
                    // Y offsets are quantized to the 0.05 mm grid for deduplication only; range
                    // checks happen later, per level.
                    yCandidates.Add((long)Math.Round(y / QuantizationMm));
                }

                // Evaluate the current Y first, then nearby offsets.
                AddY(originalOffsetY);
                // Aligns the box top with the area top: at OffsetY 30 with bounds Top 40 the new
                // offset is −10.
                AddY(originalOffsetY - originalBounds.Top);
                // Aligns the box bottom with the area bottom.
                AddY(originalOffsetY + areaHeight - originalBounds.Bottom);
                // Fixed nudges from ±0.1 to ±100 mm around the current level.
                foreach (double dy in new[] { -100.0, -50.0, -25.0, -10.0, -5.0, -1.0, -0.5, -0.1, 0.1, 0.5, 1.0, 5.0, 10.0, 25.0, 50.0, 100.0 })
                {
                    AddY(originalOffsetY + dy);
                }
                foreach (Rect b in otherBounds)
                {
                    // Per neighbour: top to top, bottom to bottom, this piece directly below it,
                    // and this piece directly above it.
                    AddY(originalOffsetY + b.Top - originalBounds.Top);
                    AddY(originalOffsetY + b.Bottom - originalBounds.Bottom);
                    AddY(originalOffsetY + b.Bottom - originalBounds.Top);
                    AddY(originalOffsetY + b.Top - originalBounds.Bottom);

                    // Intentional small offsets inside the closed tolerance grid:
                    // these favor near-touch rows over a safe margin when two
                    // different material contours are aligned at the same Y.
                    foreach (double eps in new[] { -0.1, 0.1 })
                    {
                        AddY(originalOffsetY + b.Bottom - originalBounds.Top + eps);
                        AddY(originalOffsetY + b.Top - originalBounds.Bottom + eps);
                    }
                }

                // Levels nearest the current Y come first and only 80 are kept, so distant
                // alignments can be dropped when there are many neighbours.
                List<double> orderedYCandidates = yCandidates
                    .Select(q => q * QuantizationMm)
                    .OrderBy(y => Math.Abs(y - originalOffsetY))
                    .Take(MaxCorridorYLevelsPerPiece)
                    .ToList();
                summary.CorridorYLevels += orderedYCandidates.Count;

                double bestOffsetX = originalOffsetX;
                double bestOffsetY = originalOffsetY;
                double bestRight = currentItemRight;

                foreach (double candidateOffsetY in orderedYCandidates)
                {
                    if (shouldStop() || summary.CorridorCandidateChecks >= MaxCorridorChecks)
                    {
                        summary.CorridorTimedOut = true;
                        break;
                    }

                    Rect atOriginalX = GetPlacementBounds(
                        item.Polygon,
                        originalOffsetX,
                        candidateOffsetY,
                        kernelPlacementBoundsProvider,
                        summary);
                    // Levels that would push the box past the top or bottom edge are skipped
                    // before any X search.
                    if (atOriginalX.Top < -BoundaryToleranceMm || atOriginalX.Bottom > areaHeight + BoundaryToleranceMm)
                    {
                        continue;
                    }

                    // The left limit is recomputed per level because the provider's box can depend
                    // on the Y offset.
                    Rect atLeft = GetPlacementBounds(item.Polygon, 0.0, candidateOffsetY, kernelPlacementBoundsProvider, summary);
                    double minimumOffsetX = -atLeft.Left;
                    var xCandidates = new HashSet<long>();

                    void AddX(double x)
                    {
                        // Only offsets more than 0.1 mm left of the original X and inside the
                        // left-edge tolerance are tried; the piece never moves right in this
                        // stage.
                        if (x < originalOffsetX - CorridorMinimumGainMm
                            && x >= minimumOffsetX - BoundaryToleranceMm)
                        {
                            xCandidates.Add((long)Math.Round(x / QuantizationMm));
                        }
                    }

                    AddX(minimumOffsetX);
                    foreach (Rect b in otherBounds)
                    {
                        AddX(b.Right - atLeft.Left);
                        AddX(b.Left - atLeft.Right);
                    }
                    for (double x = originalOffsetX - CorridorCoarseStepMm;
                         x >= minimumOffsetX - BoundaryToleranceMm;
                         x -= CorridorCoarseStepMm)
                    {
                        AddX(x);
                    }

                    foreach (double candidateOffsetX in xCandidates
                        .Select(q => q * QuantizationMm)
                        .OrderBy(x => x))
                    {
                        if (shouldStop() || summary.CorridorCandidateChecks >= MaxCorridorChecks)
                        {
                            summary.CorridorTimedOut = true;
                            break;
                        }

                        ExperimentalKernelPlacement candidate = new()
                        {
                            Piece = item.Polygon.Piece,
                            OffsetX = candidateOffsetX,
                            OffsetY = candidateOffsetY,
                            RotationDeg = item.Polygon.RotationDeg
                        };

                        summary.CorridorCandidateChecks++;
                        summary.SharedKernelChecks++;
                        ExperimentalKernelValidationResult result = kernelCandidateValidator(candidate, otherKernelPlacements);
                        if (result.IsInvalid)
                        {
                            RecordKernelReject(summary, result);
                            continue;
                        }

                        Rect proposedBounds = kernelPlacementBoundsProvider(candidate);
                        summary.SharedBoundsChecks++;
                        if (proposedBounds.Left < -BoundaryToleranceMm
                            || proposedBounds.Top < -BoundaryToleranceMm
                            || proposedBounds.Bottom > areaHeight + BoundaryToleranceMm
                            || proposedBounds.Right > areaWidth + BoundaryToleranceMm)
                        {
                            continue;
                        }

                        summary.CorridorValidCandidates++;
                        // The layout's right edge if this candidate were accepted.
                        double proposedRight = Math.Max(otherRight, proposedBounds.Right);
                        // The best is replaced when the layout's right edge drops by more than 0.1
                        // mm, or on a tie within 0.1 mm when this piece's own right edge shrinks
                        // and the offset lies further left than the current best.
                        if (proposedRight < bestRight - CorridorMinimumGainMm
                            || (Math.Abs(proposedRight - bestRight) <= CorridorMinimumGainMm
                                && proposedBounds.Right < originalBounds.Right - CorridorMinimumGainMm
                                && candidateOffsetX < bestOffsetX - CorridorMinimumGainMm))
                        {
                            bestRight = proposedRight;
                            bestOffsetX = candidateOffsetX;
                            bestOffsetY = candidateOffsetY;
                        }
                    }

                    if (summary.CorridorTimedOut)
                    {
                        break;
                    }
                }

                // A move is applied only when the layout's right edge shrinks by more than 0.1 mm,
                // so tie-rule choices are discarded when no candidate lowered bestRight; the
                // envelope is refreshed at once so UsedLengthMm follows each move.
                if (bestRight < currentItemRight - CorridorMinimumGainMm)
                {
                    item.OffsetX = bestOffsetX;
                    item.OffsetY = bestOffsetY;
                    summary.CorridorAcceptedMoves++;
                    anyMoved = true;
                    ComputeEnvelope(summary, kernelPlacementBoundsProvider);
                }
            }

            ComputeEnvelope(summary, kernelPlacementBoundsProvider);
            summary.CorridorFinalLengthMm = summary.UsedLengthMm;

            if (!anyMoved)
            {
                break;
            }
        }

        ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        summary.CorridorFinalLengthMm = summary.UsedLengthMm;
    }


    private static void RunRightEdgePairReflow(
        NfpMiniPlacementSummary summary,
        IReadOnlyDictionary<IsoPiece, IReadOnlyList<PreparedPolygon>> variantsForPiece,
        double areaWidth,
        double areaHeight,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider)
    {
        // Trials are compared with this starting length, and the layout is replaced only by one
        // shorter by more than 0.1 mm.
        ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        summary.ReflowInitialLengthMm = summary.UsedLengthMm;
        summary.ReflowFinalLengthMm = summary.UsedLengthMm;

        // With fewer than two pieces there is no pair to re-place.
        if (summary.Placements.Count < 2)
        {
            return;
        }

        // The reflow budget is the growth of the shared counter from this value, so earlier
        // stages' spend does not count against MaxReflowCandidateDelta.
        int initialCandidateEvaluations = summary.CandidatePositions;
        bool initialTimedOut = summary.TimedOut;
        // All trials work on clones; summary.Placements is replaced only at the end, and only by a
        // better trial.
        var originalPlacements = summary.Placements.Select(ClonePlacement).ToList();
        var initialBoundsByItem = originalPlacements.ToDictionary(
            p => p,
            p => GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary));

        // Front pieces are the four with the greatest right edge, the larger box first on ties.
        var frontPieces = originalPlacements
            .OrderByDescending(p => initialBoundsByItem[p].Right)
            .ThenByDescending(p => initialBoundsByItem[p].Width * initialBoundsByItem[p].Height)
            .Take(ReflowFrontPieceCount)
            .ToList();

        var bestFrontPlacements = originalPlacements.Select(ClonePlacement).ToList();
        double bestLength = CalculateEnvelopeLength(bestFrontPlacements, kernelPlacementBoundsProvider, summary);
        string bestPair = "-";

        int attemptedPairs = 0;
        // Pairs are visited as (0,1), (0,2), (0,3), (1,2), (1,3), (2,3), stopping at six attempts
        // or when the budget runs out.
        for (int i = 0; i < frontPieces.Count - 1 && attemptedPairs < MaxReflowPairs; i++)
        {
            for (int j = i + 1; j < frontPieces.Count && attemptedPairs < MaxReflowPairs; j++)
            {
                // Hitting the reflow budget or a stop request marks ReflowTimedOut and abandons
                // the remaining pairs and orders.
                if (shouldStop() || summary.CandidatePositions - initialCandidateEvaluations >= MaxReflowCandidateDelta)
                {
                    summary.ReflowTimedOut = true;
                    break;
                }

                attemptedPairs++;
                summary.ReflowPairsTested++;

                NfpMiniPlacementItem firstRemoved = frontPieces[i];
                NfpMiniPlacementItem secondRemoved = frontPieces[j];

                var orders = new[]
                {
                    new[] { firstRemoved.Polygon.Piece, secondRemoved.Polygon.Piece },
                    new[] { secondRemoved.Polygon.Piece, firstRemoved.Polygon.Piece }
                };

                foreach (var order in orders)
                {
                    if (shouldStop() || summary.CandidatePositions - initialCandidateEvaluations >= MaxReflowCandidateDelta)
                    {
                        summary.ReflowTimedOut = true;
                        break;
                    }

                    summary.ReflowOrdersTested++;
                    // Removal matches by piece reference, so every placement of either piece is
                    // dropped; the count check below rejects a trial whose re-placement does not
                    // restore the original number of placements.
                    List<NfpMiniPlacementItem> candidatePlacements = originalPlacements
                        .Where(p => !ReferenceEquals(p.Polygon.Piece, firstRemoved.Polygon.Piece)
                            && !ReferenceEquals(p.Polygon.Piece, secondRemoved.Polygon.Piece))
                        .Select(ClonePlacement)
                        .ToList();

                    bool complete = true;
                    foreach (IsoPiece piece in order)
                    {
                        if (!variantsForPiece.TryGetValue(piece, out IReadOnlyList<PreparedPolygon>? variants))
                        {
                            complete = false;
                            break;
                        }

                        // Re-placement uses the cheap scouting search against the remaining
                        // layout, and the first piece joins candidatePlacements before the second
                        // is placed, which is why both orders are tried.
                        NfpMiniPlacementItem? placement = FindBestAcrossVariantsQuick(
                            variants,
                            candidatePlacements,
                            areaWidth,
                            areaHeight,
                            summary,
                            shouldStop,
                            kernelCandidateValidator,
                            kernelPlacementBoundsProvider,
                            out _);

                        // A budget stop during a trial makes it incomplete.
                        if (placement == null || summary.TimedOut)
                        {
                            complete = false;
                            break;
                        }

                        candidatePlacements.Add(placement);
                    }

                    if (!complete || candidatePlacements.Count != originalPlacements.Count)
                    {
                        continue;
                    }

                    summary.ReflowCompleteTrials++;
                    // Trial length is the width from the left-most to the right-most box and is
                    // compared with the best so far, so a later trial must beat earlier accepted
                    // ones.
                    double length = CalculateEnvelopeLength(candidatePlacements, kernelPlacementBoundsProvider, summary);
                    if (length < bestLength - ReflowMinimumGainMm)
                    {
                        bestLength = length;
                        bestFrontPlacements = candidatePlacements.Select(ClonePlacement).ToList();
                        bestPair = $"{order[0].Name}>{order[1].Name}";
                        summary.ReflowAcceptedTrials++;
                    }
                }

                if (summary.ReflowTimedOut)
                {
                    break;
                }
            }

            if (summary.ReflowTimedOut)
            {
                break;
            }
        }

        summary.ReflowCandidateDelta = Math.Max(0, summary.CandidatePositions - initialCandidateEvaluations);
        // A budget stop that happened inside reflow is moved to ReflowTimedOut and TimedOut is
        // cleared, so the run still reports a finished layout; a timeout present before reflow is
        // left as it was.
        if (summary.TimedOut && !initialTimedOut)
        {
            // The final compaction loop may use all global candidates. That
            // should not discard an otherwise valid reflow result.
            summary.ReflowTimedOut = true;
            summary.TimedOut = false;
        }

        // bestLength can only be below the starting length if some trial was accepted.
        if (bestLength < summary.ReflowInitialLengthMm - ReflowMinimumGainMm)
        {
            summary.Placements.Clear();
            summary.Placements.AddRange(bestFrontPlacements.Select(ClonePlacement));
            summary.ReflowBestPair = bestPair;
            ComputeEnvelope(summary, kernelPlacementBoundsProvider);
        }

        summary.ReflowFinalLengthMm = summary.UsedLengthMm;
    }

    /// <summary>
    /// Returns the horizontal extent of the boxes, right-most right minus left-most left, or 0 for
    /// an empty list.
    /// </summary>
    private static double CalculateEnvelopeLength(
        IReadOnlyList<NfpMiniPlacementItem> placements,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider,
        NfpMiniPlacementSummary summary)
    {
        if (placements.Count == 0)
        {
            return 0.0;
        }

        var bounds = placements
            .Select(p => GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary))
            .ToList();

        double left = bounds.Min(b => b.Left);
        double right = bounds.Max(b => b.Right);
        return Math.Max(0.0, right - left);
    }

    /// <summary>
    /// Normalizes the verified production-sheet layout without changing relative
    /// positions. The previous compaction/reflow stages may legitimately shift
    /// the whole layout left to recover the same material area that was lost by
    /// a preliminary frontier seed. Here we only translate the whole layout:
    /// it is invisible to the machine coordinate frame and preserves every
    /// relative offset that was already proven valid by the same-material kernel.
    /// </summary>
    private static void NormalizeFinalLayoutOrigin(
        NfpMiniPlacementSummary summary,
        double areaWidth,
        double areaHeight,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider)
    {
        // An empty layout has nothing to translate.
        if (summary.Placements.Count == 0)
        {
            return;
        }

        var bounds = summary.Placements
            .Select(p => GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary))
            .ToList();

        double minX = bounds.Min(b => b.Left);
        double minY = bounds.Min(b => b.Top);
        double maxX = bounds.Max(b => b.Right);
        double maxY = bounds.Max(b => b.Bottom);
        summary.OriginMinXBeforeMm = minX;
        summary.OriginMinYBeforeMm = minY;

        // These bounds keep every box inside the area: with minX −3, maxX 990 and areaWidth 1,000
        // the X shift may range from 3 to 10.
        double shiftMinX = -minX;
        double shiftMaxX = areaWidth - maxX;
        double shiftMinY = -minY;
        double shiftMaxY = areaHeight - maxY;

        // If the layout is an island wider/taller than the confirmed rectangle,
        // do not manufacture a normalization move: the incumbent result is what
        // the bounded search was able to prove.
        if (shiftMinX > shiftMaxX + BoundaryToleranceMm || shiftMinY > shiftMaxY + BoundaryToleranceMm)
        {
            // An empty shift range beyond the tolerance means the layout is wider or taller than
            // the area, so nothing is moved.
            return;
        }

        double shiftX = 0.0;
        // X moves only when the layout pokes out of the area: past the left edge it shifts right
        // by the overhang rounded up to the 0.1 mm grid, e.g. 3.04 becomes 3.1; past the right
        // edge it shifts left by the overhang rounded down, e.g. −2.01 becomes −2.1.
        if (minX < -FinalOriginEpsilonMm)
        {
            shiftX = SnapPositiveToG71(-minX);
        }
        else if (maxX > areaWidth + FinalOriginEpsilonMm)
        {
            shiftX = SnapNegativeToG71(areaWidth - maxX);
        }

        // Y==0 is an accepted material datum: do not create an innocuous 0.10 mm
        // translation merely to snap an already valid top edge to the G71 grid.
        double shiftY = 0.0;
        // shiftY starts at zero and is only clamped into the allowed range, so Y moves only when
        // the layout lies outside vertically, and then by the exact unrounded amount.
        if (shiftY < shiftMinY)
        {
            shiftY = shiftMinY;
        }
        if (shiftY > shiftMaxY)
        {
            shiftY = shiftMaxY;
        }

        // Snapping can push across a sheet boundary. Clamp to the sheet.
        shiftX = Math.Max(shiftMinX, Math.Min(shiftMaxX, shiftX));
        // Rounding outward can exceed the room available: needing 3.04 with a maximum of 3.05
        // rounds to 3.1, and the clamp on shiftX just above brings it back to 3.05.
        shiftY = Math.Max(shiftMinY, Math.Min(shiftMaxY, shiftY));

        // Shifts below 1e-6 mm count as none, leaving OriginNormalized false.
        if (Math.Abs(shiftX) < FinalOriginEpsilonMm && Math.Abs(shiftY) < FinalOriginEpsilonMm)
        {
            return;
        }

        // Every placement gets the same translation, so relative positions between pieces are
        // unchanged.
        foreach (NfpMiniPlacementItem placement in summary.Placements)
        {
            placement.OffsetX += shiftX;
            placement.OffsetY += shiftY;
        }

        summary.OriginShiftXmm = shiftX;
        summary.OriginShiftYmm = shiftY;
        summary.OriginNormalized = true;
    }

    /// <summary>
    /// Rounds a positive shift up to the next 0.1 mm multiple; subtracting the epsilon first
    /// absorbs floating-point error around values that are already a multiple. Values at or below
    /// 1e-6 give 0.
    /// </summary>
    private static double SnapPositiveToG71(double value)
    {
        if (value <= FinalOriginEpsilonMm)
        {
            return 0.0;
        }

        return Math.Ceiling((value - FinalOriginEpsilonMm) / G71GridMm) * G71GridMm;
    }

    /// <summary>
    /// Mirror of SnapPositiveToG71 for negative shifts: rounds down to the next lower 0.1 mm
    /// multiple, e.g. −2.01 becomes −2.1, and values at or above −1e-6 give 0.
    /// </summary>
    private static double SnapNegativeToG71(double value)
    {
        if (value >= -FinalOriginEpsilonMm)
        {
            return 0.0;
        }

        return Math.Floor((value + FinalOriginEpsilonMm) / G71GridMm) * G71GridMm;
    }

    /// <summary>
    /// Converts a layout item into the form the validator and bounds callbacks take; the rotation
    /// comes from the prepared polygon.
    /// </summary>
    private static ExperimentalKernelPlacement ToKernelPlacement(NfpMiniPlacementItem item)
    {
        return new ExperimentalKernelPlacement
        {
            Piece = item.Polygon.Piece,
            OffsetX = item.OffsetX,
            OffsetY = item.OffsetY,
            RotationDeg = item.Polygon.RotationDeg
        };
    }

    /// <summary>
    /// PlacedCount is read from the summary, so this must be called after the item is added to
    /// summary.Placements; nothing is sent without a callback.
    /// </summary>
    private static void NotifyLivePlacement(
        NfpMiniPlacementItem item,
        NfpMiniPlacementSummary summary,
        int totalCount,
        Action<ExperimentalLivePlacementUpdate>? livePlacementApplied)
    {
        if (livePlacementApplied == null)
        {
            return;
        }

        livePlacementApplied(new ExperimentalLivePlacementUpdate
        {
            Piece = item.Polygon.Piece,
            OffsetX = item.OffsetX,
            OffsetY = item.OffsetY,
            RotationDeg = item.Polygon.RotationDeg,
            PlacedCount = summary.Placements.Count,
            TotalCount = totalCount
        });
    }


    /// <summary>
    /// Tries to fit currentVariants by undoing the last one or two placements: it removes that
    /// tail, places the current piece first with the full four-pass search, then re-places the
    /// removed pieces in their original order and, for a two-piece tail, also reversed. On success
    /// it returns true with placements holding the new layout; otherwise it restores clones of the
    /// original list and returns false.
    /// </summary>
    private static bool TryLocalReorderRescue(
        IReadOnlyList<PreparedPolygon> currentVariants,
        List<NfpMiniPlacementItem> placements,
        IReadOnlyDictionary<IsoPiece, IReadOnlyList<PreparedPolygon>> variantsForPiece,
        double areaWidth,
        double areaHeight,
        NfpMiniPlacementSummary summary,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider,
        Action<ExperimentalLivePlacementUpdate>? livePlacementApplied)
    {
        if (placements.Count < 2 || currentVariants.Count == 0)
        {
            return false;
        }

        // Dynamic order changes are much more selective than the original
        // sorted order. A short reorder window usually captures the relevant
        // trade-off: choose the small piece sooner, then retry the remaining
        // pieces in the previously failed order.
        var originalPlacements = placements.Select(ClonePlacement).ToList();
        // The window is at most 2 and never covers every placement, so at least the first piece
        // stays fixed.
        int maxWindow = Math.Min(2, placements.Count - 1);

        for (int window = 1; window <= maxWindow; window++)
        {
            if (shouldStop() || summary.CandidatePositions >= MaxTotalCandidates)
            {
                summary.TimedOut = true;
                break;
            }

            summary.ReorderFallbacks++;
            summary.ReorderMaximumDepth = Math.Max(summary.ReorderMaximumDepth, window);

            var tailOriginal = originalPlacements
                .Skip(originalPlacements.Count - window)
                .Select(ClonePlacement)
                .ToList();

            // A one-piece tail has a single order; a two-piece tail is tried as is and reversed.
            var tailOrders = window == 1
                ? new List<List<NfpMiniPlacementItem>> { tailOriginal }
                : new List<List<NfpMiniPlacementItem>>
                {
                    tailOriginal,
                    tailOriginal.AsEnumerable().Reverse().Select(ClonePlacement).ToList()
                };

            foreach (var reorderedTail in tailOrders)
            {
                // Each order restarts from clones of the untouched prefix, so a failed attempt
                // leaves no partial pieces behind.
                placements.Clear();
                placements.AddRange(originalPlacements.Take(originalPlacements.Count - window).Select(ClonePlacement));

                NfpMiniPlacementItem? firstRescue = FindBestAcrossVariants(
                    currentVariants,
                    placements,
                    areaWidth,
                    areaHeight,
                    summary,
                    shouldStop,
                    kernelCandidateValidator,
                    kernelPlacementBoundsProvider,
                    livePlacementApplied);

                if (firstRescue == null || summary.TimedOut)
                {
                    continue;
                }

                placements.Add(firstRescue);

                bool complete = true;
                foreach (NfpMiniPlacementItem tail in reorderedTail)
                {
                    if (!variantsForPiece.TryGetValue(tail.Polygon.Piece, out IReadOnlyList<PreparedPolygon>? variants))
                    {
                        complete = false;
                        break;
                    }

                    NfpMiniPlacementItem? next = FindBestAcrossVariants(
                        variants,
                        placements,
                        areaWidth,
                        areaHeight,
                        summary,
                        shouldStop,
                        kernelCandidateValidator,
                        kernelPlacementBoundsProvider,
                        livePlacementApplied);

                    if (next == null || summary.TimedOut)
                    {
                        complete = false;
                        break;
                    }

                    placements.Add(next);
                }

                if (complete)
                {
                    summary.ReorderSuccesses++;
                    return true;
                }
            }
        }

        placements.Clear();
        placements.AddRange(originalPlacements.Select(ClonePlacement));
        return false;
    }

    /// <summary>
    /// Cheap search used by pool scouting and reflow: one frontier serves all variants and each
    /// variant gets a single stage with 8 samples per path and 220 candidates. The lowest score
    /// wins, the earlier variant on ties; null with an infinite score means no variant found a
    /// valid place.
    /// </summary>
    private static NfpMiniPlacementItem? FindBestAcrossVariantsQuick(
        IReadOnlyList<PreparedPolygon> variants,
        IReadOnlyList<NfpMiniPlacementItem> placed,
        double areaWidth,
        double areaHeight,
        NfpMiniPlacementSummary summary,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider,
        out double bestScore)
    {
        NfpMiniPlacementItem? bestPlacement = null;
        bestScore = double.PositiveInfinity;

        var frontier = BuildFrontier(placed, MaxFrontierPieces);
        summary.MaximumFrontierPieces = Math.Max(summary.MaximumFrontierPieces, frontier.Count);

        foreach (var variant in variants)
        {
            if (shouldStop() || summary.CandidatePositions >= MaxTotalCandidates)
            {
                summary.TimedOut = true;
                break;
            }

            var best = FindBestPlacementStage(
                variant,
                placed,
                frontier,
                PoolScoutSamplesPerRing,
                PoolScoutMaxCandidatesPerVariant,
                areaWidth,
                areaHeight,
                summary,
                shouldStop,
                kernelCandidateValidator,
                kernelPlacementBoundsProvider,
                out double score);

            if (best != null && score < bestScore)
            {
                bestPlacement = best;
                bestScore = score;
            }
        }

        return bestPlacement;
    }

    /// <summary>
    /// Runs the full four-pass FindBestPlacement for each variant and keeps the lowest score, the
    /// earlier variant on ties; a timeout stops before the remaining variants.
    /// </summary>
    private static NfpMiniPlacementItem? FindBestAcrossVariants(
        IReadOnlyList<PreparedPolygon> variants,
        IReadOnlyList<NfpMiniPlacementItem> placed,
        double areaWidth,
        double areaHeight,
        NfpMiniPlacementSummary summary,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider,
        Action<ExperimentalLivePlacementUpdate>? livePlacementApplied)
    {
        NfpMiniPlacementItem? bestPlacement = null;
        double bestScore = double.PositiveInfinity;

        foreach (var variant in variants)
        {
            if (shouldStop() || summary.CandidatePositions >= MaxTotalCandidates)
            {
                summary.TimedOut = true;
                break;
            }

            var best = FindBestPlacement(
                variant,
                placed,
                areaWidth,
                areaHeight,
                summary,
                shouldStop,
                kernelCandidateValidator,
                kernelPlacementBoundsProvider,
                out double score);

            if (best != null && score < bestScore)
            {
                bestPlacement = best;
                bestScore = score;
            }
        }

        return bestPlacement;
    }

    /// <summary>
    /// Copies a layout item into a new object sharing the same prepared polygon, so its offsets can
    /// change without touching the original item.
    /// </summary>
    private static NfpMiniPlacementItem ClonePlacement(NfpMiniPlacementItem item)
    {
        return new NfpMiniPlacementItem
        {
            Polygon = item.Polygon,
            OffsetX = item.OffsetX,
            OffsetY = item.OffsetY,
            TouchingNeighbours = item.TouchingNeighbours
        };
    }

    /// <summary>
    /// Escalates through up to four searches for one variant, returning as soon as one finds a
    /// placement or the budget runs out: normal frontier, extended frontier, every placed piece as
    /// frontier, then the grid fallback. Each escalation increments its own counter, and bestScore
    /// comes from the last search run.
    /// </summary>
    private static NfpMiniPlacementItem? FindBestPlacement(
        PreparedPolygon moving,
        IReadOnlyList<NfpMiniPlacementItem> placed,
        double areaWidth,
        double areaHeight,
        NfpMiniPlacementSummary summary,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider,
        out double bestScore)
    {
        var frontier = BuildFrontier(placed, MaxFrontierPieces);
        summary.MaximumFrontierPieces = Math.Max(summary.MaximumFrontierPieces, frontier.Count);

        // Pass 1: normal, fast pass. Keeps the existing works-shape unchanged.
        NfpMiniPlacementItem? best = FindBestPlacementStage(
            moving,
            placed,
            frontier,
            SamplesPerRing,
            MaxCandidatesPerVariant,
            areaWidth,
            areaHeight,
            summary,
            shouldStop,
            kernelCandidateValidator,
            kernelPlacementBoundsProvider,
            out bestScore);

        // A timeout also returns at once, even with no result, so no costlier pass starts after
        // the budget is gone.
        if (best != null || summary.TimedOut)
        {
            return best;
        }

        // Pass 2: closer-frontier incremental retry. The nearest unplaced
        // material may not be the most important blocker for promising nested
        // placements, so widen the frontier without trying every placed piece.
        // This keeps the O(n) trajectory on the easy path while fixing the
        // observed right-island overlap case much less expensively than an
        // all-placed NFP rebuild.
        var extendedFrontier = BuildFrontier(placed, ExtendedFrontierPieces);
        summary.MaximumFrontierPieces = Math.Max(summary.MaximumFrontierPieces, extendedFrontier.Count);
        summary.ExtendedFrontierFallbacks++;
        best = FindBestPlacementStage(
            moving,
            placed,
            extendedFrontier,
            ExtendedSamplesPerRing,
            MaxCandidatesExtended,
            areaWidth,
            areaHeight,
            summary,
            shouldStop,
            kernelCandidateValidator,
            kernelPlacementBoundsProvider,
            out bestScore);

        if (best != null || summary.TimedOut)
        {
            return best;
        }

        // Pass 3: escalation. First rebuild against all already placed material,
        // not only the closer frontier. Keep this denser and larger than the
        // normal pass, because it is only reached for genuinely difficult
        // shrink/right/end positions that the cheaper passes could not place.
        summary.AllPlacedFallbacks++;
        // With every placed piece as frontier, seeds come from all pieces, the costliest frontier
        // on large layouts.
        var allPlacedFrontier = placed.ToList();
        summary.MaximumFrontierPieces = Math.Max(summary.MaximumFrontierPieces, allPlacedFrontier.Count);
        best = FindBestPlacementStage(
            moving,
            placed,
            allPlacedFrontier,
            AllPlacedSamplesPerRing,
            MaxCandidatesAllPlaced,
            areaWidth,
            areaHeight,
            summary,
            shouldStop,
            kernelCandidateValidator,
            kernelPlacementBoundsProvider,
            out bestScore);

        if (best != null || summary.TimedOut)
        {
            return best;
        }

        // Pass 4: no-NFP escalation. After all existing generated candidates
        // fail the full-kernel same-material validator, run an additional
        // validator-only search over empty/shadow space. This is intentionally
        // more expensive and is used only in this difficult-pool prototype path,
        // not by the 147/148 fast default. It is the missing mechanism for
        // cases where every feasible position overlaps the incremental NFP
        // boundary samples but remains valid under the corrected direct polygon
        // geometry.
        summary.KernelGridFallbacks++;
        return FindBestKernelGuidedFreeSpacePlacement(
            moving,
            placed,
            areaWidth,
            areaHeight,
            summary,
            shouldStop,
            kernelCandidateValidator,
            kernelPlacementBoundsProvider,
            out bestScore);
    }


    /// <summary>
    /// Last-resort validator-only placement search.
    ///
    /// Unlike FindBestPlacementStage(), this method does NOT depend on incremental
    /// NFP sample points. It generates candidate moving-kernel positions from the
    /// union of existing kernel/bounding-box edges plus a coarse G71 grid, then
    /// asks the exact same-material kernel validator whether each candidate is
    /// geometrically valid.
    ///
    /// This is still prototype-only and still accepts only candidates that pass
    /// the shared full-kernel validator plus area bounds. It can be small-board
    /// specific because it is enabled only from the difficult-pool rescue path.
    /// </summary>
    private static NfpMiniPlacementItem? FindBestKernelGuidedFreeSpacePlacement(
        PreparedPolygon moving,
        IReadOnlyList<NfpMiniPlacementItem> placed,
        double areaWidth,
        double areaHeight,
        NfpMiniPlacementSummary summary,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider,
        out double bestScore)
    {
        bestScore = double.PositiveInfinity;

        // Without both callbacks this search has no acceptance test, so it returns null with an
        // infinite score.
        if (kernelCandidateValidator == null || kernelPlacementBoundsProvider == null)
        {
            return null;
        }

        // The zero-offset box gives the piece's size and the conversion between box position and
        // offset used below; if that size exceeds the area, no position can fit and the method
        // returns before any validator call.
        Rect zeroBounds = GetPlacementBounds(moving, 0.0, 0.0, kernelPlacementBoundsProvider, summary);

        // If even the zeroed validation kernel cannot physically fit inside the
        // material area, nothing trustworthy can be done here. The caller can
        // then decide whether to skip or continue optimizing other pieces.
        if (zeroBounds.Width > areaWidth + BoundaryToleranceMm ||
            zeroBounds.Height > areaHeight + BoundaryToleranceMm)
        {
            return null;
        }

        var placedKernelPlacements = placed.Select(p => new ExperimentalKernelPlacement
        {
            Piece = p.Polygon.Piece,
            OffsetX = p.OffsetX,
            OffsetY = p.OffsetY,
            RotationDeg = p.Polygon.RotationDeg
        }).ToList();

        List<Rect> placedBounds = placed
            .Select(p => GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary))
            .ToList();

        // Current envelope extremes of the placed boxes, 0 when nothing is placed; positions
        // inside the envelope therefore tie on the first two score terms.
        double currentRight = placedBounds.Count == 0 ? 0.0 : placedBounds.Max(b => b.Right);
        double currentBottom = placedBounds.Count == 0 ? 0.0 : placedBounds.Max(b => b.Bottom);

        var desiredLefts = new SortedSet<double>();
        var desiredTops = new SortedSet<double>();

        // Desired values are box positions, not offsets: one is kept only if the box fits there,
        // then clamped into [0, areaWidth − width]. With width 300 on a 1,000 mm area, −0.2
        // becomes 0, 700.1 becomes 700 and 701 is dropped.
        void AddDesiredLeft(double x)
        {
            if (x >= -BoundaryToleranceMm && x + zeroBounds.Width <= areaWidth + BoundaryToleranceMm)
            {
                desiredLefts.Add(Math.Max(0.0, Math.Min(areaWidth - zeroBounds.Width, x)));
            }
        }

        void AddDesiredTop(double y)
        {
            if (y >= -BoundaryToleranceMm && y + zeroBounds.Height <= areaHeight + BoundaryToleranceMm)
            {
                desiredTops.Add(Math.Max(0.0, Math.Min(areaHeight - zeroBounds.Height, y)));
            }
        }

        // Add edge-aligned candidates from existing kernel/bounding boxes.
        // These are not the same as incremental NFP, but they are often the
        // exact compaction choices a human would try: independent island,
        // below/below-right, or directly after another material edge.
        AddDesiredLeft(0.0);
        AddDesiredLeft(Math.Max(0.0, areaWidth - zeroBounds.Width));
        AddDesiredTop(0.0);
        AddDesiredTop(Math.Max(0.0, areaHeight - zeroBounds.Height));

        // Per placed box: align left edges, start right of it, end at its left edge, and align
        // right edges; tops do the same vertically.
        foreach (Rect b in placedBounds)
        {
            AddDesiredLeft(b.Left);
            AddDesiredLeft(b.Right);
            AddDesiredLeft(b.Left - zeroBounds.Width);
            AddDesiredLeft(b.Right - zeroBounds.Width);

            AddDesiredTop(b.Top);
            AddDesiredTop(b.Bottom);
            AddDesiredTop(b.Top - zeroBounds.Height);
            AddDesiredTop(b.Bottom - zeroBounds.Height);
        }

        // Coarse material-area grid. Keep it modest; this fallback exists for
        // the validator cases that earlier inter-gap samples could not find.
        for (double x = 0.0; x <= Math.Max(0.0, areaWidth - zeroBounds.Width) + 0.001; x += 50.0)
        {
            // Together with the Y loop below this adds a 50 mm grid over the remaining room; the
            // extra 0.001 lets an exact final multiple in.
            AddDesiredLeft(x);
        }
        for (double y = 0.0; y <= Math.Max(0.0, areaHeight - zeroBounds.Height) + 0.001; y += 50.0)
        {
            AddDesiredTop(y);
        }

        NfpMiniPlacementItem? bestPlacement = null;
        double bestDesiredLeft = 0.0;
        double bestDesiredTop = 0.0;
        int evaluatedGridCandidates = 0;

        // Sorted sets make the scan go column by column from the left-most position, top to bottom
        // within each column, so when the 3,200 limit cuts it short the right-most columns are the
        // ones left out.
        foreach (double desiredLeft in desiredLefts)
        {
            foreach (double desiredTop in desiredTops)
            {
                if (shouldStop() || summary.CandidatePositions >= MaxTotalCandidates)
                {
                    summary.TimedOut = true;
                    break;
                }

                // The cap only breaks the inner loop; the outer loop checks it again so both end.
                if (evaluatedGridCandidates >= 3_200)
                {
                    break;
                }

                // The offset shifts the zero-offset box so its left and top land exactly on the
                // desired values.
                double offsetX = desiredLeft - zeroBounds.Left;
                double offsetY = desiredTop - zeroBounds.Top;

                ExperimentalKernelPlacement candidate = new()
                {
                    Piece = moving.Piece,
                    OffsetX = offsetX,
                    OffsetY = offsetY,
                    RotationDeg = moving.RotationDeg
                };

                evaluatedGridCandidates++;
                summary.KernelGridCandidates++;
                // Grid candidates count against the global MaxTotalCandidates budget like every
                // other candidate.
                summary.CandidatePositions++;
                summary.SharedKernelChecks++;

                ExperimentalKernelValidationResult result = kernelCandidateValidator(candidate, placedKernelPlacements);
                if (result.IsInvalid)
                {
                    RecordKernelReject(summary, result);
                    continue;
                }

                summary.KernelGridValidPositions++;
                summary.ValidPositions++;

                Rect placementBounds = GetPlacementBounds(moving, offsetX, offsetY, kernelPlacementBoundsProvider, summary);

                // Compactness-first quantized score. This fallback is only a
                // rescue path; keep it simple and deterministic.
                double score =
                    Math.Max(currentRight, placementBounds.Right) * 1_000_000.0 +
                    Math.Max(currentBottom, placementBounds.Bottom) * 1_000.0 +
                    Math.Max(0.0, placementBounds.Left) * 10.0;

                // The score orders by layout right edge, then bottom, then own left edge: 1 mm of
                // right edge outweighs 1,000 mm of bottom, so bottom decides only among equal
                // right edges, and positions inside the envelope are sorted by how far left they
                // sit.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestDesiredLeft = desiredLeft;
                    bestDesiredTop = desiredTop;
                    bestPlacement = new NfpMiniPlacementItem
                    {
                        Polygon = moving,
                        OffsetX = offsetX,
                        OffsetY = offsetY,
                        TouchingNeighbours = 0
                    };
                }
            }

            if (summary.TimedOut)
            {
                break;
            }

            if (evaluatedGridCandidates >= 3_200)
            {
                break;
            }
        }

        // No valid grid position means there is nothing to refine.
        if (bestPlacement == null)
        {
            return null;
        }

        // Follow-up compaction on the exact validator, without trusting any
        // bbox-only result. Try progressively smaller local steps around the
        // accepted grid point; keep the last valid state rather than improving
        // by random acceptance.
        foreach (double step in new[] { 10.0, 2.0, 0.5 })
        {
            // Local refinement around the grid winner: for steps of 10, 2 and 0.5 mm it tries an
            // 11 × 11 neighbourhood of box positions and keeps any better validated one, and each
            // finer step starts from the result of the coarser one.
            NfpMiniPlacementItem improved = bestPlacement;
            double improvedScore = bestScore;

            for (int ix = -5; ix <= 5; ix++)
            {
                for (int iy = -5; iy <= 5; iy++)
                {
                    double desiredLeft = bestDesiredLeft + ix * step;
                    double desiredTop = bestDesiredTop + iy * step;

                    if (desiredLeft < -BoundaryToleranceMm ||
                        desiredTop < -BoundaryToleranceMm ||
                        desiredLeft + zeroBounds.Width > areaWidth + BoundaryToleranceMm ||
                        desiredTop + zeroBounds.Height > areaHeight + BoundaryToleranceMm)
                    {
                        continue;
                    }

                    double offsetX = desiredLeft - zeroBounds.Left;
                    double offsetY = desiredTop - zeroBounds.Top;

                    ExperimentalKernelPlacement candidate = new()
                    {
                        Piece = moving.Piece,
                        OffsetX = offsetX,
                        OffsetY = offsetY,
                        RotationDeg = moving.RotationDeg
                    };

                    summary.KernelGridCandidates++;
                    summary.CandidatePositions++;
                    summary.SharedKernelChecks++;

                    ExperimentalKernelValidationResult result = kernelCandidateValidator(candidate, placedKernelPlacements);
                    if (result.IsInvalid)
                    {
                        RecordKernelReject(summary, result);
                        continue;
                    }

                    summary.KernelGridValidPositions++;
                    summary.ValidPositions++;

                    Rect placementBounds = GetPlacementBounds(moving, offsetX, offsetY, kernelPlacementBoundsProvider, summary);
                    double score =
                        Math.Max(currentRight, placementBounds.Right) * 1_000_000.0 +
                        Math.Max(currentBottom, placementBounds.Bottom) * 1_000.0 +
                        Math.Max(0.0, placementBounds.Left) * 10.0;

                    if (score < improvedScore)
                    {
                        improvedScore = score;
                        bestDesiredLeft = desiredLeft;
                        bestDesiredTop = desiredTop;
                        improved = new NfpMiniPlacementItem
                        {
                            Polygon = moving,
                            OffsetX = offsetX,
                            OffsetY = offsetY,
                            TouchingNeighbours = 0
                        };
                    }
                }
            }

            bestPlacement = improved;
            bestScore = improvedScore;
        }

        return bestPlacement;
    }

    /// <summary>
    /// Builds the set of placed pieces whose contours seed contact candidates: those with the
    /// greatest right edge, up to maximum, plus the topmost, bottommost and leftmost pieces if not
    /// already included. Edges here come from each polygon's KernelBounds plus its offset, not from
    /// the bounds provider.
    /// </summary>
    private static List<NfpMiniPlacementItem> BuildFrontier(IReadOnlyList<NfpMiniPlacementItem> placed, int maximum)
    {
        if (placed.Count == 0)
        {
            return new List<NfpMiniPlacementItem>();
        }

        // Empty/right/bottom layouts are easier to continue NFP-like once
        // frontier evidence is spread over the right and bottom envelope, not
        // only the local left-to-right frontier.
        var right = placed
            .OrderByDescending(p => p.Polygon.KernelBounds.Right + p.OffsetX)
            .Take(Math.Max(1, maximum))
            .ToList();

        NfpMiniPlacementItem top = placed
            .OrderBy(p => p.Polygon.KernelBounds.Top + p.OffsetY)
            .First();

        NfpMiniPlacementItem bottom = placed
            .OrderByDescending(p => p.Polygon.KernelBounds.Bottom + p.OffsetY)
            .First();

        NfpMiniPlacementItem left = placed
            .OrderBy(p => p.Polygon.KernelBounds.Left + p.OffsetX)
            .First();

        if (!right.Contains(top))
        {
            right.Add(top);
        }
        if (!right.Contains(bottom))
        {
            right.Add(bottom);
        }
        if (!right.Contains(left))
        {
            right.Add(left);
        }

        return right;
    }

    /// <summary>
    /// Generates candidate offsets for one variant, ranks them cheaply by box overlap and envelope
    /// growth, then checks the best-ranked ones exactly and returns the best-scoring valid
    /// placement. A candidate is an (OffsetX, OffsetY) translation of the moving polygon, so every
    /// seed formula computes where the piece must go for one of its points to land on a target
    /// point.
    /// </summary>
    private static NfpMiniPlacementItem? FindBestPlacementStage(
        PreparedPolygon moving,
        IReadOnlyList<NfpMiniPlacementItem> placed,
        IReadOnlyList<NfpMiniPlacementItem> frontier,
        int samplesPerRing,
        int maxCandidates,
        double areaWidth,
        double areaHeight,
        NfpMiniPlacementSummary summary,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider,
        out double bestScore)
    {
        bestScore = double.PositiveInfinity;
        var candidates = new List<System.Windows.Point>();
        var unique = new HashSet<(long X, long Y)>();

        // Keys use the 0.05 mm grid, but the first unrounded offset seen for each key is the one
        // kept and tested.
        void AddCandidate(double x, double y)
        {
            long qx = (long)Math.Round(x / QuantizationMm);
            long qy = (long)Math.Round(y / QuantizationMm);
            if (unique.Add((qx, qy)))
            {
                candidates.Add(new System.Windows.Point(x, y));
            }
        }

        // Edge-port seeds. NFP theory starts from this same intuition:
        // compact placement protects inner gaps. Normalize the moving polygon
        // so its own top-left is the candidate origin.
        Rect zeroBounds = GetPlacementBounds(
            moving,
            0.0,
            0.0,
            kernelPlacementBoundsProvider,
            summary);
        // These offsets put the moving box's top-left at the area's top-left.
        double startX = -zeroBounds.Left;
        double startY = -zeroBounds.Top;

        // Centres the box vertically: with area height 1,000, box height 200 and Top −50 the
        // offset is 800 × 0.5 + 50 = 450, putting the box top at 400.
        double verticalCenteredStartY = (areaHeight - zeroBounds.Height) * 0.5 - zeroBounds.Top;

        AddCandidate(startX, startY);
        AddCandidate(startX, verticalCenteredStartY);
        // Aligns the box bottom with the area bottom.
        AddCandidate(startX, areaHeight - zeroBounds.Bottom);

        foreach (var item in frontier)
        {
            var itemRings = item.Polygon.KernelPaths
                .SelectMany(r => SamplePath(r, samplesPerRing))
                .ToList();
            var movingRings = moving.KernelPaths
                .SelectMany(r => SamplePath(r, samplesPerRing))
                .ToList();
            var itemEdges = item.Polygon.KernelPaths
                .SelectMany(r => SamplePathEdges(r, samplesPerRing))
                .ToList();
            var movingEdges = moving.KernelPaths
                .SelectMany(r => SamplePathEdges(r, samplesPerRing))
                .ToList();

            // Point-to-point tangents.
            foreach (var placedRing in itemRings)
            {
                foreach (var movingRing in movingRings)
                {
                    // Point-to-point contact: the offset that lands a moving sample on a placed
                    // sample. A placed sample (10, 20) on an item at offset (100, 0) and a moving
                    // sample (5, 5) give offset (105, 15).
                    AddCandidate(item.OffsetX + placedRing.X - movingRing.X,
                                 item.OffsetY + placedRing.Y - movingRing.Y);
                }
            }

            // Point-to-edge tangents. This is the key difference from the
            // crude bbox prototype and is closer to real NFP contact.
            foreach (var movingRing in movingRings)
            {
                foreach (var edge in itemEdges)
                {
                    var edgeA = new System.Windows.Point(edge.A.X + item.OffsetX, edge.A.Y + item.OffsetY);
                    var edgeB = new System.Windows.Point(edge.B.X + item.OffsetX, edge.B.Y + item.OffsetY);
                    // Point-to-edge contact: the moving sample is taken at zero offset, its
                    // closest point on the translated placed edge is found, and the offset moves
                    // the sample onto that point.
                    var closest = ClosestPointOnSegment(movingRing, edgeA, edgeB);
                    AddCandidate(closest.X - movingRing.X, closest.Y - movingRing.Y);
                }
            }

            // Lightweight edge-to-point as well.
            foreach (var placedRing in itemRings)
            {
                var placedPoint = new System.Windows.Point(placedRing.X + item.OffsetX, placedRing.Y + item.OffsetY);
                foreach (var edge in movingEdges)
                {
                    // Edge-to-point contact: the closest point on a moving edge, at zero offset,
                    // to the placed sample is moved onto that sample.
                    var closest = ClosestPointOnSegment(placedPoint, edge.A, edge.B);
                    AddCandidate(placedPoint.X - closest.X, placedPoint.Y - closest.Y);
                }
            }
        }

        List<Rect> placedBounds = placed
            .Select(p => GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary))
            .ToList();
        // Envelope extremes of the placed boxes, 0 when none are placed.
        double currentRight = placedBounds.Count == 0 ? 0.0 : placedBounds.Max(b => b.Right);
        double currentBottom = placedBounds.Count == 0 ? 0.0 : placedBounds.Max(b => b.Bottom);

        // Seeds directly to the right of the current envelope.
        double envelopeStartX = currentRight - zeroBounds.Left;
        // envelopeStartX puts the moving box's left edge on the layout's right edge, giving seeds
        // that always extend the layout instead of nesting into it.
        AddCandidate(envelopeStartX, startY);
        AddCandidate(envelopeStartX, verticalCenteredStartY);
        AddCandidate(envelopeStartX, areaHeight - zeroBounds.Bottom);

        summary.GeneratedCandidatePositions += candidates.Count;

        // Cheap ranking on boxes only: a candidate outside the area scores infinity but stays in
        // the list, and each overlapping box adds 5 × 10^10, worth 50,000 mm of right edge, so
        // overlapping candidates rank behind non-overlapping ones unless their right edges differ
        // by more than that.
        var ranked = candidates
            .Select(c =>
            {
                Rect b = GetPlacementBounds(moving, c.X, c.Y, kernelPlacementBoundsProvider, summary);
                bool outside = b.Left < -BoundaryToleranceMm ||
                               b.Top < -BoundaryToleranceMm ||
                               b.Right > areaWidth + BoundaryToleranceMm ||
                               b.Bottom > areaHeight + BoundaryToleranceMm;

                int overlapCount = 0;
                double overlapArea = 0;

                if (!outside)
                {
                    foreach (Rect pb in placedBounds)
                    {
                        Rect inter = Rect.Intersect(pb, b);
                        if (!inter.IsEmpty && inter.Width > 0 && inter.Height > 0)
                        {
                            overlapCount++;
                            overlapArea += inter.Width * inter.Height;
                        }
                    }
                }

                double boundsScore =
                    Math.Max(currentRight, b.Right) * 1_000_000 +
                    Math.Max(currentBottom, b.Bottom) * 1_000 +
                    Math.Max(0, b.Left) * 10;

                double score = outside
                    ? double.PositiveInfinity
                    : (overlapCount * 50_000_000_000 + overlapArea * 100 + boundsScore);

                return new { Candidate = c, Bounds = b, Outside = outside, Overlap = overlapCount, OverlapArea = overlapArea, Score = score };
            })
            .OrderBy(x => x.Score)
            .ToList();

        // Budget split: with 700, up to 560 candidates with at most two box overlaps are kept,
        // plus up to 140 with more, preferred by small right edge and overlap area; the merge
        // deduplicates, re-sorts by score and keeps 700. Box overlap is not exact overlap, so
        // heavily overlapping boxes can still hold valid nested positions.
        int maxRankedBudget = Math.Max(32, maxCandidates / 5);
        var rankedWork = ranked
            .Where(x => x.Overlap <= 2)
            .Take(Math.Max(0, maxCandidates - maxRankedBudget))
            .ToList();

        var overlapPreview = ranked
            .Where(x => x.Overlap > 2)
            .OrderBy(x => Math.Max(currentRight, x.Bounds.Right) * 1_000_000 + x.OverlapArea)
            .Take(maxRankedBudget)
            .ToList();

        rankedWork = rankedWork
            .Concat(overlapPreview)
            .GroupBy(x => ((long)Math.Round(x.Candidate.X / QuantizationMm), (long)Math.Round(x.Candidate.Y / QuantizationMm)))
            .Select(g => g.First())
            .OrderBy(x => x.Score)
            .Take(maxCandidates)
            .ToList();

        // Counts candidates never examined, including duplicates dropped in the merge.
        summary.PrunedCandidatePositions += Math.Max(0, candidates.Count - rankedWork.Count);

        // Placed contours are translated once per call rather than once per candidate.
        var placedGeometry = placed
            .Select(p => new
            {
                Bounds = GetPlacementBounds(p.Polygon, p.OffsetX, p.OffsetY, kernelPlacementBoundsProvider, summary),
                Paths = p.Polygon.KernelPaths.Select(r => PolygonPreprocessor.Translate(r, p.OffsetX, p.OffsetY)).ToList(),
                Material = p.Polygon.CollisionContours.Select(r => PolygonPreprocessor.Translate(r, p.OffsetX, p.OffsetY)).ToList()
            })
            .ToList();

        NfpMiniPlacementItem? bestPlacement = null;
        int evaluated = 0;
        int stagnant = 0;

        foreach (var rankedEntry in rankedWork)
        {
            if (shouldStop() || summary.CandidatePositions >= MaxTotalCandidates)
            {
                summary.TimedOut = true;
                break;
            }

            // Every examined entry counts against the global budget, including those rejected as
            // outside.
            summary.CandidatePositions++;

            var rankedCandidate = rankedEntry.Candidate;
            Rect proposedBounds = rankedEntry.Bounds;

            // Outside entries are rejected without adding to the stagnation count.
            if (rankedEntry.Outside)
            {
                summary.RejectedOutside++;
                continue;
            }

            // The moving piece's paths and contours are translated for each candidate because the
            // exact classifier compares absolute coordinates.
            var proposedKernelRings = moving.KernelPaths
                .Select(r => PolygonPreprocessor.Translate(r, rankedCandidate.X, rankedCandidate.Y))
                .ToList();
            var proposedContours = moving.CollisionContours
                .Select(r => PolygonPreprocessor.Translate(r, rankedCandidate.X, rankedCandidate.Y))
                .ToList();

            int touchingNeighbours = 0;
            bool exactOverlap = false;

            foreach (var other in placedGeometry)
            {
                // Pieces whose boxes do not meet the candidate's box are skipped before the
                // costlier exact classification.
                if (!other.Bounds.IntersectsWith(proposedBounds))
                {
                    continue;
                }

                var relation = PolygonPairGeometry.ClassifyKernelGeometry(
                    other.Paths,
                    proposedKernelRings,
                    other.Material,
                    proposedContours);

                // Any exact overlap rejects the candidate at once; touching neighbours are counted
                // and earn a bonus in the score.
                if (relation == PolygonPairRelation.Overlapping)
                {
                    exactOverlap = true;
                    break;
                }

                if (relation == PolygonPairRelation.Touching)
                {
                    touchingNeighbours++;
                }
            }

            if (exactOverlap)
            {
                summary.RejectedOverlap++;
                stagnant++;
                // The stagnation limit applies only once a valid best exists, so a stage keeps
                // searching while it has nothing.
                if (bestPlacement != null && stagnant >= MaxStagnantEvaluations)
                {
                    break;
                }
                continue;
            }

            // With a validator, a candidate must pass it in addition to the exact classification;
            // without one, classification alone decides.
            if (kernelCandidateValidator != null)
            {
                summary.SharedKernelChecks++;
                ExperimentalKernelPlacement movingKernelPlacement = new()
                {
                    Piece = moving.Piece,
                    OffsetX = rankedCandidate.X,
                    OffsetY = rankedCandidate.Y,
                    RotationDeg = moving.RotationDeg
                };
                IReadOnlyList<ExperimentalKernelPlacement> placedKernelPlacements = placed
                    .Select(p => new ExperimentalKernelPlacement
                    {
                        Piece = p.Polygon.Piece,
                        OffsetX = p.OffsetX,
                        OffsetY = p.OffsetY,
                        RotationDeg = p.Polygon.RotationDeg
                    })
                    .ToList();

                ExperimentalKernelValidationResult kernelResult = kernelCandidateValidator(
                    movingKernelPlacement,
                    placedKernelPlacements);

                if (kernelResult.IsInvalid)
                {
                    RecordKernelReject(summary, kernelResult);
                    // Validator rejections are also counted in RejectedOverlap, so that counter
                    // mixes geometric and validator rejections.
                    summary.RejectedOverlap++;
                    stagnant++;
                    if (bestPlacement != null && stagnant >= MaxStagnantEvaluations)
                    {
                        break;
                    }
                    continue;
                }
            }

            summary.ValidPositions++;
            evaluated++;

            // Memorial-style quantized fitness: first complete/contain, then
            // compactness, then contact.
            double right = Math.Max(currentRight, proposedBounds.Right);
            double bottom = Math.Max(currentBottom, proposedBounds.Bottom);
            double left = Math.Max(0, proposedBounds.Left);
            // Same order as the grid fallback's score, minus 25,000 per touching neighbour: one
            // contact is worth 25 mm of bottom or 0.025 mm of right edge, so contacts decide only
            // between positions with nearly equal envelopes.
            double score = (right * 1000000) + (bottom * 1000) + left * 10 - touchingNeighbours * 25000;
            if (score < bestScore)
            {
                bestScore = score;
                bestPlacement = new NfpMiniPlacementItem
                {
                    Polygon = moving,
                    OffsetX = rankedCandidate.X,
                    OffsetY = rankedCandidate.Y,
                    TouchingNeighbours = touchingNeighbours
                };
                stagnant = 0;
            }
            else
            {
                stagnant++;
            }

            // Stops after 40 valid positions; candidates arrive in box-score order, so these are
            // the best-ranked valid ones.
            if (evaluated >= MaxValidPerVariant)
            {
                break;
            }

            if (bestPlacement != null && stagnant >= MaxStagnantEvaluations)
            {
                break;
            }
        }

        return bestPlacement;
    }

    /// <summary>
    /// Tallies a validator rejection: a Kind equal to "outside", ignoring case, counts as an
    /// outside reject and anything else as a pair reject. Up to SamplesPerRing (12) distinct
    /// kind:pair:reason strings are kept as examples.
    /// </summary>
    private static void RecordKernelReject(NfpMiniPlacementSummary summary, ExperimentalKernelValidationResult validation)
    {
        summary.SharedKernelRejects++;
        if (string.Equals(validation.Kind, "outside", StringComparison.OrdinalIgnoreCase))
        {
            summary.SharedKernelOutsideRejects++;
        }
        else
        {
            summary.SharedKernelPairRejects++;
        }

        if (summary.SharedKernelRejectSamples.Count < SamplesPerRing)
        {
            string sample = $"{validation.Kind}:{validation.Pair}:{validation.Reason}";
            if (!summary.SharedKernelRejectSamples.Contains(sample, StringComparer.Ordinal))
            {
                summary.SharedKernelRejectSamples.Add(sample);
            }
        }
    }

    /// <summary>
    /// Stores the width and height of the union of all boxes; an empty layout leaves the previous
    /// values untouched.
    /// </summary>
    private static void ComputeEnvelope(
        NfpMiniPlacementSummary summary,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider)
    {
        if (summary.Placements.Count == 0)
        {
            return;
        }

        var allBounds = summary.Placements.Select(p => GetPlacementBounds(
            p.Polygon,
            p.OffsetX,
            p.OffsetY,
            kernelPlacementBoundsProvider,
            summary)).ToList();

        double minX = allBounds.Min(b => b.Left);
        double minY = allBounds.Min(b => b.Top);
        double maxX = allBounds.Max(b => b.Right);
        double maxY = allBounds.Max(b => b.Bottom);
        summary.UsedLengthMm = Math.Max(0, maxX - minX);
        summary.UsedHeightMm = Math.Max(0, maxY - minY);
    }

    /// <summary>
    /// Prefers the provider's box for the placed kernel; without one it shifts the polygon's stored
    /// KernelBounds. Rect is a struct, so Offset changes only the local copy.
    /// </summary>
    private static Rect GetPlacementBounds(
        PreparedPolygon polygon,
        double offsetX,
        double offsetY,
        Func<ExperimentalKernelPlacement, Rect>? kernelPlacementBoundsProvider,
        NfpMiniPlacementSummary summary)
    {
        if (kernelPlacementBoundsProvider != null)
        {
            summary.SharedBoundsChecks++;
            return kernelPlacementBoundsProvider(new ExperimentalKernelPlacement
            {
                Piece = polygon.Piece,
                OffsetX = offsetX,
                OffsetY = offsetY,
                RotationDeg = polygon.RotationDeg
            });
        }

        Rect bounds = polygon.KernelBounds;
        bounds.Offset(offsetX, offsetY);
        return bounds;
    }

    /// <summary>
    /// With a validator, each placement is checked against all earlier ones, so every pair is
    /// covered once and FinalInvalidPairs counts rejected placements rather than pairs. Without
    /// one, every pair whose collision boxes meet is classified exactly, counting overlapping and
    /// touching pairs.
    /// </summary>
    private static void ValidateFinal(
        NfpMiniPlacementSummary summary,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelCandidateValidator)
    {
        if (kernelCandidateValidator != null)
        {
            summary.FinalInvalidPairs = 0;
            for (int i = 0; i < summary.Placements.Count; i++)
            {
                NfpMiniPlacementItem candidate = summary.Placements[i];
                ExperimentalKernelPlacement candidatePlacement = new()
                {
                    Piece = candidate.Polygon.Piece,
                    OffsetX = candidate.OffsetX,
                    OffsetY = candidate.OffsetY,
                    RotationDeg = candidate.Polygon.RotationDeg
                };

                List<ExperimentalKernelPlacement> placedKernelPlacements = summary.Placements
                    .Take(i)
                    .Select(p => new ExperimentalKernelPlacement
                    {
                        Piece = p.Polygon.Piece,
                        OffsetX = p.OffsetX,
                        OffsetY = p.OffsetY,
                        RotationDeg = p.Polygon.RotationDeg
                    })
                    .ToList();

                summary.SharedKernelChecks++;
                ExperimentalKernelValidationResult result = kernelCandidateValidator(candidatePlacement, placedKernelPlacements);
                if (result.IsInvalid)
                {
                    RecordKernelReject(summary, result);
                    summary.FinalInvalidPairs++;
                }
            }
            return;
        }

        for (int i = 0; i < summary.Placements.Count; i++)
        {
            NfpMiniPlacementItem a = summary.Placements[i];
            var leftRings = a.Polygon.KernelPaths.Select(r => PolygonPreprocessor.Translate(r, a.OffsetX, a.OffsetY)).ToList();
            var leftContours = a.Polygon.CollisionContours.Select(r => PolygonPreprocessor.Translate(r, a.OffsetX, a.OffsetY)).ToList();

            for (int j = i + 1; j < summary.Placements.Count; j++)
            {
                NfpMiniPlacementItem b = summary.Placements[j];
                Rect aCollisionBounds = a.Polygon.CollisionBounds;
                aCollisionBounds.Offset(a.OffsetX, a.OffsetY);

                Rect bCollisionBounds = b.Polygon.CollisionBounds;
                bCollisionBounds.Offset(b.OffsetX, b.OffsetY);

                if (!aCollisionBounds.IntersectsWith(bCollisionBounds))
                {
                    continue;
                }

                var rightRings = b.Polygon.KernelPaths.Select(r => PolygonPreprocessor.Translate(r, b.OffsetX, b.OffsetY)).ToList();
                var rightContours = b.Polygon.CollisionContours.Select(r => PolygonPreprocessor.Translate(r, b.OffsetX, b.OffsetY)).ToList();

                var relation = PolygonPairGeometry.ClassifyKernelGeometry(
                    leftRings,
                    rightRings,
                    leftContours,
                    rightContours);

                if (relation == PolygonPairRelation.Overlapping)
                {
                    summary.FinalInvalidPairs++;
                }
                else if (relation == PolygonPairRelation.Touching)
                {
                    summary.FinalTouchingPairs++;
                }
            }
        }
    }

    /// <summary>
    /// Picks at most maxSamples vertices spread evenly by index; short paths are returned whole.
    /// For 30 points and 12 samples the indices are 0, 2, 5, 7, 10, 12, 15, 17, 20, 22, 25, 27.
    /// </summary>
    private static List<System.Windows.Point> SamplePath(IReadOnlyList<System.Windows.Point> path, int maxSamples)
    {
        if (path.Count <= maxSamples)
        {
            return path.ToList();
        }

        var sampled = new List<System.Windows.Point>(maxSamples);
        for (int i = 0; i < maxSamples; i++)
        {
            int source = (int)Math.Floor((double)i * path.Count / maxSamples);
            sampled.Add(path[Math.Min(source, path.Count - 1)]);
        }
        return sampled;
    }

    /// <summary>
    /// Samples edges between consecutive points; no edge joins the last point back to the first.
    /// For 30 points there are 29 edges, and 12 samples take edges 0, 2, 4, 7, 9, 12, 14, 16, 19,
    /// 21, 24, 26.
    /// </summary>
    private static List<(System.Windows.Point A, System.Windows.Point B)> SamplePathEdges(IReadOnlyList<System.Windows.Point> path, int maxSamples)
    {
        int edgeCount = Math.Max(0, path.Count - 1);
        var sampled = new List<(System.Windows.Point A, System.Windows.Point B)>();
        if (edgeCount <= 0)
            return sampled;

        int samples = Math.Min(edgeCount, maxSamples);
        for (int i = 0; i < samples; i++)
        {
            int source = (int)Math.Floor((double)i * edgeCount / samples);
            source = Math.Min(source, edgeCount - 1);
            sampled.Add((path[source], path[source + 1]));
        }
        return sampled;
    }


    /// <summary>
    /// Ring form of SamplePath: the last point is treated as a repeat of the first, so sampling
    /// runs over Count − 1 points and that closing point is never returned.
    /// </summary>
    private static List<System.Windows.Point> SampleRing(IReadOnlyList<System.Windows.Point> closedRing, int maxSamples)
    {
        int count = Math.Max(0, closedRing.Count - 1);
        if (count <= maxSamples) return closedRing.Take(count).ToList();
        var sampled = new List<System.Windows.Point>(maxSamples);
        for (int i=0;i<maxSamples;i++) { int source=(int)Math.Floor((double)i*count/maxSamples); sampled.Add(closedRing[Math.Min(source,count-1)]); }
        return sampled;
    }
    /// <summary>
    /// Ring form of SamplePathEdges with the same index arithmetic, sampling among Count − 1 edges.
    /// </summary>
    private static List<(System.Windows.Point A, System.Windows.Point B)> SampleEdges(IReadOnlyList<System.Windows.Point> closedRing, int maxSamples)
    {
        int edges=Math.Max(0, closedRing.Count-1); var sampled=new List<(System.Windows.Point,System.Windows.Point)>(); if (edges<=0) return sampled;
        int count=Math.Min(edges,maxSamples);
        for (int i=0;i<count;i++) { int source=(int)Math.Floor((double)i*edges/count); source=Math.Min(source,edges-1); sampled.Add((closedRing[source],closedRing[source+1])); }
        return sampled;
    }

    /// <summary>
    /// Projects p onto the line through a and b and clamps the parameter to the segment. With a (0,
    /// 0), b (10, 0) and p (15, 3), t = 1.5 is clamped to 1 and the result is b. A segment shorter
    /// than 1e-9 returns a.
    /// </summary>
    private static System.Windows.Point ClosestPointOnSegment(System.Windows.Point p, System.Windows.Point a, System.Windows.Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;

        if (len2 <= 1e-18)
        {
            return a;
        }

        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        t = Math.Max(0, Math.Min(1, t));
        return new System.Windows.Point(a.X + t * dx, a.Y + t * dy);
    }
}
