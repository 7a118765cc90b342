/*
 * Holds the state of a width search and derives per-piece size metrics from the prepared rotation
 * variants. It also supplies run-context helpers that snap candidate vertical positions to a 0.1
 * grid within the sheet height, check time budgets, copy search options, and build short mutation
 * seeds for pieces on the right frontier of a layout. TryFinalizeStrictPlacements is the final
 * gate. It copies the placements and moves them to a common origin. It fixes vertical overflow of
 * at most 0.25, validates every piece against all others, and optionally applies a bounded number
 * of pair micro-repairs. It then writes the result placements and the used length and height.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    private sealed partial class ScaffoldWidthSearch
    {
        /// <summary>
        /// IsTimeLimitReached reads this stopwatch against budgetSeconds, together with the run
        /// context's own time check.
        /// </summary>
        public Stopwatch scaffoldWatch = null!;
        public double budgetSeconds;
        /// <summary>
        /// ComputeMetrics and GetWideBottomLeftRepresentative index this map directly, so a piece
        /// must be present before either is called; NeedsVariants reports when it is not.
        /// </summary>
        public Dictionary<IsoPiece, List<PreparedPolygon>> variantsByPiece = null!;
        /// <summary>
        /// Cached metrics per piece, in the same tuple shape that ComputeMetrics returns.
        /// </summary>
        public Dictionary<IsoPiece, (
            double MinimumDimension,
            double MaxWidth,
            double TallestDimension,
            double Proportionality,
            double Difficulty,
            double Area)> pieceMetrics = null!;
        public double widestPiece;
        public double gap;
        public int generated;
        public int scaffoldPlacedBest;
        public int scaffoldColumnsBest;
        public double scaffoldRightBest;
        public int scaffoldSoftOverflowTargets;
        public int replayKernelTests;
        public int replayKernelValid;
        public int replayPlacedBest;
        /// <summary>
        /// Source of variant bounds, rotated minimum dimensions, variant areas and the run-wide
        /// time check used by the members below.
        /// </summary>
        public NestingRunContext context = null!;
        /// <summary>
        /// True as soon as either the local scaffold budget or the whole run's time limit is
        /// exhausted.
        /// </summary>
        public bool IsTimeLimitReached()
            => scaffoldWatch.Elapsed.TotalSeconds >= budgetSeconds || context.IsTimeUp();
        public bool NeedsVariants(IsoPiece piece)
            => !variantsByPiece.ContainsKey(piece);
        public (
            double MinimumDimension,
            double MaxWidth,
            double TallestDimension,
            double Proportionality,
            double Difficulty,
            double Area) ComputeMetrics(IsoPiece piece)
        {
            // Variants with empty bounds are dropped here, so the width and height extremes below
            // consider only variants with usable bounds.
            List<Rect> bounds = variantsByPiece[piece]
                .Select(context.GetVariantBounds)
                .Where(rect => !rect.IsEmpty)
                .ToList();
            // With no variants the minimum dimension defaults to 1 rather than throwing.
            double pieceMinimumDimension = variantsByPiece[piece]
                .Select(context.GetMinimumRotatedDimension)
                .DefaultIfEmpty(1)
                .Min();
            double pieceWidestDimension = bounds.Select(rect => rect.Width).DefaultIfEmpty(0).Max();
            double pieceHeightDimension = bounds.Select(rect => rect.Height).DefaultIfEmpty(0).Max();
            // Narrowest width and narrowest height are taken independently across variants, so
            // they may come from different rotations.
            double narrowestWidth = bounds.Select(rect => rect.Width).DefaultIfEmpty(0).Min();
            double narrowestHeight = bounds.Select(rect => rect.Height).DefaultIfEmpty(0).Min();
            double narrowestDimension = Math.Min(narrowestWidth, narrowestHeight);
            // Example: widest 200, tallest 50, narrowest 40 gives 200 / 40 = 5; the Math.Max(1, …)
            // floor prevents division by zero, and with no bounds the ratio is 0.
            double proportionality = Math.Max(pieceWidestDimension, pieceHeightDimension) /
                Math.Max(1, narrowestDimension);
            // Difficulty = minimum dimension + largest extent * 360 + proportionality * 2600; for
            // 30, 200 and 5 that is 30 + 72000 + 13000 = 85030. Area is the largest variant area,
            // or 1 with no variants.
            return (
                pieceMinimumDimension,
                pieceWidestDimension,
                pieceHeightDimension,
                proportionality,
                pieceMinimumDimension + (Math.Max(pieceWidestDimension, pieceHeightDimension) * 360.0)
                    + (proportionality * 2600.0),
                variantsByPiece[piece].Select(context.GetVariantArea).DefaultIfEmpty(1).Max());
        }
        /// <summary>
        /// Keeps variants whose width fits targetWidth with 0.001 slack. Among them it prefers the
        /// largest rotated minimum dimension, then the smallest height, then the smallest width. If
        /// none fits it falls back to the first variant, so the list must not be empty.
        /// </summary>
        public PreparedPolygon GetWideBottomLeftRepresentative(IsoPiece piece, double targetWidth)
        {
            return variantsByPiece[piece]
                .Select(variant => new
                {
                    Variant = variant,
                    Bounds = context.GetVariantBounds(variant)
                })
                .Where(x => !x.Bounds.IsEmpty && x.Bounds.Width <= targetWidth + 0.001)
                .OrderByDescending(x => context.GetMinimumRotatedDimension(x.Variant))
                .ThenBy(x => x.Bounds.Height)
                .ThenBy(x => x.Bounds.Width)
                .Select(x => x.Variant)
                .FirstOrDefault() ?? variantsByPiece[piece][0];
        }
    }

    private sealed partial class NestingRunContext
    {
        /// <summary>
        /// Accepts worldTop only when the local rect stays inside [0, height], with 0.250001 slack,
        /// then stores it as a key on a 0.1 grid. Example: local Top -5, Bottom 45, height 1000
        /// gives range [5, 955]; 12.34 becomes 123, and 4.8 is still accepted as 48. Non-finite
        /// values are ignored.
        /// </summary>
        internal void AddShiftEdgeCandidate(
            double worldTop,
            ref ShiftYPieceScope a,
            ref ShiftYCandidateScope b)
        {
            if (!double.IsFinite(worldTop)) return;
            double c = -a.local.Top, d = height - a.local.Bottom;
            if (worldTop < c - 0.250001 || worldTop > d + 0.250001) return;
            b.yCandidates.Add((long)Math.Round(worldTop / 0.1));
        }

        /// <summary>
        /// Same range check and 0.1 grid snapping, but the rect and the candidate set come from a
        /// single scope.
        /// </summary>
        internal void AddFirstCompactionShiftEdgeCandidate(double worldTop, ref FirstCompactionShiftYScope a)
        {
            if (!double.IsFinite(worldTop)) return;
            double b = -a.local.Top, c = height - a.local.Bottom;
            if (worldTop < b - 0.250001 || worldTop > c + 0.250001) return;
            a.yCandidates.Add((long)Math.Round(worldTop / 0.1));
        }

        /// <summary>
        /// Same check and snapping as AddShiftEdgeCandidate, for the final Y-shift scopes.
        /// </summary>
        internal void AddFinalYShiftEdgeCandidate(
            double worldTop,
            ref FinalYShiftPieceScope a,
            ref FinalYShiftCandidateScope b)
        {
            if (!double.IsFinite(worldTop)) return;
            double c = -a.local.Top, d = height - a.local.Bottom;
            if (worldTop < c - 0.250001 || worldTop > d + 0.250001) return;
            b.yCandidates.Add((long)Math.Round(worldTop / 0.1));
        }

        /// <summary>
        /// Same check and snapping as AddShiftEdgeCandidate, for the envelope-shift scopes.
        /// </summary>
        internal void AddEnvelopeShiftEdgeCandidate(
            double worldTop,
            ref EnvelopeShiftPieceScope a,
            ref EnvelopeShiftCandidateScope b)
        {
            if (!double.IsFinite(worldTop)) return;
            double c = -a.local.Top, d = height - a.local.Bottom;
            if (worldTop < c - 0.250001 || worldTop > d + 0.250001) return;
            b.yCandidates.Add((long)Math.Round(worldTop / 0.1));
        }

        /// <summary>
        /// Same check and snapping, with rect and candidates held in one compaction scope.
        /// </summary>
        internal void AddSafeAnchoredCandidate(double worldTop, ref SafeAnchoredCompactionScope a)
        {
            if (!double.IsFinite(worldTop)) return;
            double b = -a.local.Top, c = height - a.local.Bottom;
            if (worldTop < b - 0.250001 || worldTop > c + 0.250001) return;
            a.yCandidates.Add((long)Math.Round(worldTop / 0.1));
        }

        /// <summary>
        /// Same check and snapping as AddShiftEdgeCandidate, for the sidecar-shift scopes.
        /// </summary>
        internal void AddSidecarShiftEdgeCandidate(
            double worldTop,
            ref SidecarShiftPieceScope a,
            ref SidecarShiftCandidateScope b)
        {
            if (!double.IsFinite(worldTop)) return;
            double c = -a.local.Top, d = height - a.local.Bottom;
            if (worldTop < c - 0.250001 || worldTop > d + 0.250001) return;
            b.yCandidates.Add((long)Math.Round(worldTop / 0.1));
        }

        /// <summary>
        /// Same check and snapping, with rect and candidates held in one tail scope.
        /// </summary>
        internal void AddTailUniversalShiftEdgeCandidate(double worldTop, ref TailUniversalShiftYScope a)
        {
            if (!double.IsFinite(worldTop)) return;
            double b = -a.local.Top, c = height - a.local.Bottom;
            if (worldTop < b - 0.250001 || worldTop > c + 0.250001) return;
            a.yCandidates.Add((long)Math.Round(worldTop / 0.1));
        }

        /// <summary>
        /// The SortedSet keeps the grid keys unique and ascending; multiplying a key by 0.1 gives
        /// back the snapped world top.
        /// </summary>
        internal void AddOrderYCandidate(double worldTop, ref Rect local, ref SortedSet<long> yCandidates)
        {
            if (!double.IsFinite(worldTop)) return;
            double b = -local.Top, c = height - local.Bottom;
            if (worldTop < b - 0.250001 || worldTop > c + 0.250001) return;
            yCandidates.Add((long)Math.Round(worldTop / 0.1));
        }

        /// <summary>
        /// Clamped at 0, so an overrun budget reads as no time left rather than a negative value.
        /// </summary>
        internal double GetRemainingBudgetSeconds()
        {
            return Math.Max(0, totalBudgetSeconds - stopwatch.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// A stop request wins outright. Otherwise it turns true once elapsed time reaches the
        /// budget minus the reserve, e.g. 25 s for a 30 s budget and a 5 s reserve. A reserve
        /// larger than the budget makes it true immediately.
        /// </summary>
        internal bool IsSchedulerReserveReached()
        {
            return IsStopRequested()
                ? true
                : stopwatch.Elapsed.TotalSeconds >= Math.Max(0, totalBudgetSeconds - schedulerReserveSeconds);
        }

        /// <summary>
        /// A field-by-field copy of the run options; any new search option has to be added here too
        /// or the search will not see it.
        /// </summary>
        internal NfpCoreV2SearchOptions BuildNfpCoreV2SearchOptions()
        {
            return new NfpCoreV2SearchOptions()
            {
                PostCompactMaximumPasses = options.PostCompactMaximumPasses,
                PostCompactMaximumTests = options.PostCompactMaximumTests,
                LaneMaximumPasses = options.LaneMaximumPasses,
                LaneMaximumTests = options.LaneMaximumTests,
                FuseLaneIntoRotation = options.FuseLaneIntoRotation,
                RotationMaximumPasses = options.RotationMaximumPasses,
                RotationMaximumTests = options.RotationMaximumTests,
                RotationCurrentOnlyFirstPass = options.RotationCurrentOnlyFirstPass,
                RotationFocusedPolishEnabled = options.RotationFocusedPolishEnabled,
                RotationFocusedPolishStartPass = options.RotationFocusedPolishStartPass,
                RotationFocusedPolishMaximumPieces = options.RotationFocusedPolishMaximumPieces,
                RotationFocusedPolishMaximumTests = options.RotationFocusedPolishMaximumTests,
                ClusterMaximumTests = options.ClusterMaximumTests,
                ClusterMaximumMilliseconds = options.ClusterMaximumMilliseconds,
                ClusterMaximumRounds = options.ClusterMaximumRounds,
                ClusterStageFirstPieceRotation = options.ClusterStageFirstPieceRotation,
                ClusterInitialMaximumSeeds = options.ClusterInitialMaximumSeeds,
                ClusterInitialMaximumPartnersPerSeed = options.ClusterInitialMaximumPartnersPerSeed,
                ClusterInitialPairTestBudget = options.ClusterInitialPairTestBudget,
                ClusterInitialFirstStageBudget = options.ClusterInitialFirstStageBudget,
                ClusterInitialSecondStageBudget = options.ClusterInitialSecondStageBudget,
                ClusterInitialFirstBeam = options.ClusterInitialFirstBeam,
                ClusterInitialSecondBeam = options.ClusterInitialSecondBeam,
                ClusterInitialRankedCandidates = options.ClusterInitialRankedCandidates
            };
        }

        /// <summary>
        /// Produces at most four seed strings that reorder or re-rotate the pieces on the right
        /// frontier of a placement. Both traces are reset first, so every early return leaves them
        /// as "-".
        /// </summary>
        internal List<string> BuildRightEdgeMutationSeeds(NfpCoreV2ControlledPlacementSummary widthPlacement)
        {
            List<string> result = new List<string>();
            rightEdgePiecesTrace = "-";
            rightEdgeMutationTrace = "-";
            // Piece names in placement order, compared case-insensitively; blank names are
            // skipped.
            string[] explicitOrder = widthPlacement.Placements
                .Select(p => p.Piece.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Needs at least two names and exactly one per piece, so blank or duplicate names
            // yield no seeds.
            if (explicitOrder.Length < 2 || explicitOrder.Length != pieces.Count)
                return result;
            // The bounds provider is dereferenced without a null check here, so it must be set
            // before this is called.
            List<(ExperimentalKernelPlacement Placement, Rect Bounds)> widthBounds =
                widthPlacement.Placements
                    .Select(p => (Placement: p,
                        Bounds: options.KernelPlacementBoundsProvider!(p)))
                    .Where(x => !x.Bounds.IsEmpty)
                    .ToList();
            if (widthBounds.Count == 0)
                return result;
            double frontierRight = widthBounds.Max(x => x.Bounds.Right);
            // The tolerance is 0.05% of the used length, clamped to [0.25, 2.0]. Example: 3000
            // gives 1.5, 100 gives 0.25, and 10000 gives 2.0.
            double frontierTolerance = Math.Max(
                0.25,
                Math.Min(2.0, widthPlacement.UsedLengthMm * 0.0005));
            // Up to three distinct pieces within tolerance of the frontier, with the rightmost
            // first and taller pieces first on ties.
            List<string> rightEdgePieces = widthBounds
                .Where(x => frontierRight - x.Bounds.Right <= frontierTolerance)
                .OrderByDescending(x => x.Bounds.Right)
                .ThenByDescending(x => x.Bounds.Height)
                .Select(x => x.Placement.Piece.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .ToList();
            rightEdgePiecesTrace = rightEdgePieces.Count > 0
                ? string.Join(">", rightEdgePieces)
                : "-";
            // Every seed shares this prefix with the full current order, and one mutation is
            // appended after a "|".
            string orderSeed = "ORDER:EXPLICIT:" + string.Join(",", explicitOrder);
            foreach (string pieceName in rightEdgePieces)
            {
                ExperimentalKernelPlacement placement = widthPlacement.Placements
                    .FirstOrDefault(p => string.Equals(
                        p.Piece.Name,
                        pieceName,
                        StringComparison.OrdinalIgnoreCase));
                if (placement != null)
                {
                    // Folds any angle into [0, 360), e.g. -90 becomes 270. The alternate is 0 for
                    // a piece at 180 and 180 for every other angle.
                    double normalized = ((placement.RotationDeg % 360.0) + 360.0) % 360.0;
                    double alternateRotation = Math.Abs(normalized - 180.0) <= 0.001
                        ? 0.0
                        : 180.0;
                    // A rotation seed is added only if a prepared variant of this piece exists at
                    // the alternate angle.
                    bool variantAvailable = preparation.Variants.Any(v =>
                        string.Equals(v.Piece.Name, pieceName, StringComparison.OrdinalIgnoreCase) &&
                        Math.Abs(((v.RotationDeg % 360.0) + 360.0) % 360.0 - alternateRotation) <= 0.001);
                    if (variantAvailable)
                    {
                        result.Add(
                            orderSeed + "|ROT:" + pieceName + ":" +
                            alternateRotation.ToString("0.###", CultureInfo.InvariantCulture));
                    }
                }
                // Index 0 has nothing before it to move past, and -1 means not found, so both skip
                // the order mutations.
                int index = Array.FindIndex(
                    explicitOrder,
                    name => string.Equals(name, pieceName, StringComparison.OrdinalIgnoreCase));
                if (index <= 0)
                    continue;
                // Targets are index-1, index-2 and index-3, clamped at 0. For index 2 that gives
                // 1, 0, 0, and the repeated MOVE:2:0 is removed by the Distinct below.
                foreach (int delta in new[] { 1, 2, 3 })
                {
                    int target = Math.Max(0, index - delta);
                    if (target != index)
                        result.Add(orderSeed + "|MOVE:" + index + ":" + target);
                }
                // Swaps the piece with its immediate predecessor in the explicit order.
                result.Add(orderSeed + "|SWAP:" + (index - 1) + ":" + index);
            }
            // Duplicates are removed before the cap of four, and seeds keep generation order, so
            // the frontier's rightmost piece takes most of the slots. A piece with a rotation seed
            // and index ≥ 3 fills all four.
            result = result
                .Distinct(StringComparer.Ordinal)
                .Take(4)
                .ToList();
            rightEdgeMutationTrace = result.Count > 0
                ? string.Join("|", result)
                : "-";
            return result;
        }

        /// <summary>
        /// Calls the configured provider directly and throws if it is not set.
        /// </summary>
        internal Rect GetKernelPlacementBounds(ExperimentalKernelPlacement p)
        {
            return options.KernelPlacementBoundsProvider!(p);
        }

        /// <summary>
        /// Returns false with a reason on the first failed check. On success it overwrites
        /// result.Placements, and usedLength and usedHeight come from the final extents.
        /// </summary>
        internal bool TryFinalizeStrictPlacements(
            IReadOnlyList<ExperimentalKernelPlacement> source,
            out double usedLength,
            out double usedHeight,
            out string failure,
            bool allowDeterministicTailRepair = false)
        {
            // The normalizer holds the working copy of placements, the origin shifts and the
            // micro-repair settings for this call only.
            PlacementNormalizer scope = new PlacementNormalizer();
            scope.engine = this;
            usedLength = 0;
            usedHeight = 0;
            failure = string.Empty;
            // Repair statistics are reset on every call, so they describe only the latest attempt,
            // including attempts that fail early.
            lastBoundaryRepairCount = 0;
            lastBoundaryRepairMaxMm = 0;
            lastPairMicroRepairCount = 0;
            lastPairMicroRepairMaxMm = 0;
            lastPairMicroRepairTrace = "-";

            // Both kernel delegates are used unguarded below, so they are checked once here.
            if (options.KernelPlacementBoundsProvider == null ||
                options.KernelCandidateValidator == null)
            {
                failure = "shared kernel non disponibile";
                return false;
            }
            // A partial placement is rejected outright, without any finalization work.
            if (source.Count != pieces.Count)
            {
                failure = $"placements incompleti {source.Count}/{pieces.Count}";
                return false;
            }

            // New placement objects are built, so the caller's list and its items are not modified
            // by the shifts and repairs below.
            scope.normalized = source
                .Select(p => new ExperimentalKernelPlacement
                {
                    Piece = p.Piece,
                    OffsetX = p.OffsetX,
                    OffsetY = p.OffsetY,
                    RotationDeg = p.RotationDeg
                })
                .ToList();

            // Qualunque offset residuo del preprocessor resta assoluto; il bbox normalizzato
            // parte da x=0.2 e y=0.
            double originX = double.PositiveInfinity;
            // An empty bounds rect would make the origin meaningless, so it aborts here.
            double originY = double.PositiveInfinity;
            foreach (ExperimentalKernelPlacement p in scope.normalized)
            {
                Rect q = options.KernelPlacementBoundsProvider(p);
                if (q.IsEmpty)
                {
                    failure = "bounds vuoti per " + p.Piece.Name;
                    return false;
                }
                originX = Math.Min(originX, q.Left);
                originY = Math.Min(originY, q.Top);
            }
            // Example: a minimum Left of 15.3 gives shiftX -15.1, moving that edge to 0.2. With no
            // placements the origin stays infinite and the defaults 0.2 and 0 are used.
            scope.shiftX = double.IsFinite(originX)
                ? (-originX) + 0.2
                : 0.2;
            scope.shiftY = double.IsFinite(originY) ? (-originY) : 0.0;
            scope.normalized = scope.normalized
                .Select(scope.Shift)
                .ToList();

            // At most two passes, and a second pass runs only if the first changed something.
            // Pieces still outside afterwards are caught by the strict check below.
            for (int boundaryRepairPass = 0; boundaryRepairPass < 2; boundaryRepairPass++)
            {
                bool boundaryRepairApplied = false;
                for (int i = 0; i < scope.normalized.Count; i++)
                {
                    ExperimentalKernelPlacement p = scope.normalized[i];
                    Rect q = options.KernelPlacementBoundsProvider(p);
                    double shiftYOutside = 0.0;
                    // Top overflow is checked first; only the bottom is corrected when the top is
                    // inside.
                    if (q.Top < -1e-06)
                        shiftYOutside = -q.Top;
                    else if (q.Bottom > height + 1e-06)
                        shiftYOutside = height - q.Bottom;
                    if (Math.Abs(shiftYOutside) <= 1e-06)
                        continue;
                    // Only tiny overflows are nudged back. For example, Bottom at height + 0.2
                    // moves up by 0.2, while height + 0.3 fails the whole finalization.
                    if (Math.Abs(shiftYOutside) > 0.250001)
                    {
                        failure =
                            $"fuori area non riparabile {p.Piece.Name}: " +
                            $"correzioneY={shiftYOutside:0.###} mm";
                        return false;
                    }
                    scope.normalized[i] = new ExperimentalKernelPlacement
                    {
                        Piece = p.Piece,
                        OffsetX = p.OffsetX,
                        OffsetY = p.OffsetY + shiftYOutside,
                        RotationDeg = p.RotationDeg
                    };
                    lastBoundaryRepairCount++;
                    lastBoundaryRepairMaxMm = Math.Max(
                        lastBoundaryRepairMaxMm,
                        Math.Abs(shiftYOutside));
                    boundaryRepairApplied = true;
                }
                if (!boundaryRepairApplied)
                    break;
            }

            // The strict check covers left, top and bottom only; the right side is open because it
            // defines the used length.
            double maxRight = double.NegativeInfinity;
            double maxBottom = double.NegativeInfinity;
            foreach (ExperimentalKernelPlacement p in scope.normalized)
            {
                Rect q = options.KernelPlacementBoundsProvider(p);
                if (q.Left < -1e-06 ||
                    q.Top < -1e-06 ||
                    q.Bottom > height + 1e-06)
                {
                    failure =
                        $"fuori area strict {p.Piece.Name}: " +
                        $"({q.Left:0.###},{q.Top:0.###})-" +
                        $"({q.Right:0.###},{q.Bottom:0.###})";
                    return false;
                }
                maxRight = Math.Max(maxRight, q.Right);
                maxBottom = Math.Max(maxBottom, q.Bottom);
            }

            // Pair micro-repair runs only in large-layout mode and when the caller allows it, with
            // at most min(12, piece count) repairs.
            scope.allowLocalPairMicroRepair =
                largeLayoutMode && allowDeterministicTailRepair;
            scope.strictEnvelopeRight = maxRight;
            int maximumMicroRepairs = scope.allowLocalPairMicroRepair
                ? Math.Min(12, scope.normalized.Count)
                : 0;
            int microRepairsApplied = 0;
            // Each pass validates every piece against all others. At the first invalid piece,
            // either a repair succeeds and the scan restarts from piece 0, or the method fails.
            // The repair cap guarantees the loop ends.
            while (true)
            {
                bool microRepairApplied = false;
                for (int i = 0; i < scope.normalized.Count; i++)
                {
                    // "others" is rebuilt for each piece and excludes only the piece being
                    // validated.
                    List<ExperimentalKernelPlacement> others = scope.normalized
                        .Where((_, index) => index != i)
                        .ToList();
                    ExperimentalKernelValidationResult validation =
                        options.KernelCandidateValidator(scope.normalized[i], others);
                    if (!validation.IsInvalid)
                        continue;
                    string microRepairTrace = string.Empty;
                    // When the repair cap is reached no repair is attempted, so the trace stays
                    // empty and the message reports "non applicabile".
                    if (microRepairsApplied < maximumMicroRepairs &&
                        scope.TryPairMicroRepair(
                            i,
                            validation,
                            out microRepairTrace))
                    {
                        microRepairApplied = true;
                        break;
                    }
                    failure =
                        $"PATCH 503 strict-finalizer reject {scope.normalized[i].Piece.Name}: " +
                        $"kind={validation.Kind}, pair={validation.Pair}, " +
                        $"reason={validation.Reason}; " +
                        $"right-tail-repair=disabilitato, " +
                        $"micro-repair={(string.IsNullOrWhiteSpace(microRepairTrace) ? "non applicabile" : microRepairTrace)}";
                    return false;
                }
                if (!microRepairApplied)
                    break;
                microRepairsApplied++;
            }
            // Bounds are re-read and the extents recomputed from scratch, so the reported length
            // and height reflect positions after any repairs.
            maxRight = double.NegativeInfinity;
            maxBottom = double.NegativeInfinity;
            foreach (ExperimentalKernelPlacement p in scope.normalized)
            {
                Rect q = options.KernelPlacementBoundsProvider(p);
                if (q.IsEmpty)
                {
                    failure = "bounds finali vuoti per " + p.Piece.Name;
                    return false;
                }
                if (q.Left < -1e-06 ||
                    q.Top < -1e-06 ||
                    q.Bottom > height + 1e-06)
                {
                    failure =
                        $"fuori area dopo finalizzazione {p.Piece.Name}: " +
                        $"({q.Left:0.###},{q.Top:0.###})-" +
                        $"({q.Right:0.###},{q.Bottom:0.###})";
                    return false;
                }
                maxRight = Math.Max(maxRight, q.Right);
                maxBottom = Math.Max(maxBottom, q.Bottom);
            }

            // Entries are keyed by piece object; two placements of the same piece would collapse
            // into one, and the count check at the end then returns false.
            result.Placements.Clear();
            foreach (ExperimentalKernelPlacement p in scope.normalized)
            {
                result.Placements[p.Piece] = new ExperimentalPiecePlacement
                {
                    OffsetX = p.OffsetX,
                    OffsetY = p.OffsetY,
                    RotationDeg = p.RotationDeg
                };
            }

            // Node calcolerAreaRettangolo: width/height sono maxX/maxY, non spessore globale minimo.
            usedLength =
                Math.Ceiling(Math.Max(0.0, maxRight) + 0.5);
            // In large-layout mode the height is never below the sheet height. The 1e-06 slack
            // stops float noise such as 1200.0000004 from rounding up to 1201.
            double rawLargeHeight = Math.Max(height, Math.Max(0.0, maxBottom));
            usedHeight = largeLayoutMode
                ? Math.Ceiling(rawLargeHeight - 1e-06)
                : Math.Max(0.0, maxBottom);
            // Succeeds only if every piece ended up with its own entry in the result.
            return result.Placements.Count == pieces.Count;
        }
    }
}
