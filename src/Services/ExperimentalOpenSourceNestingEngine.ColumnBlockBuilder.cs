/*
 * Builds candidate nesting layouts by placing pieces in an explicit order and scoring the results.
 * TryBuildSurfaceCavity654Plan places pieces one at a time through a SurfaceCavityScope, trying a
 * narrow search before a broad one, and reports extents, counters and a trace.
 * TryRunColumnBlockBuilder652 reduces each piece to one record through BuildColumnBlock652Records,
 * turns the records into ordered plans, and runs the first few plans through NfpPlacementCoreV2.
 * When a core run does not produce a valid result, it retries with a deterministic tail. All runs
 * share one stopwatch budget, and the shortest fully placed, hard-valid result is kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Returns true only when every piece in plan.Order was placed. The out values are filled even
    /// after a partial build, so callers can read the counters and trace of a failed attempt.
    /// </summary>
    private static bool TryBuildSurfaceCavity654Plan(
        FastPhysical653Plan plan,
        Dictionary<IsoPiece, List<FastPhysical653Variant>> recordsByPiece,
        double areaWidth,
        double areaHeight,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        Func<bool> isExpired,
        out List<ExperimentalKernelPlacement> placements,
        out double usedLength,
        out double usedHeight,
        out int kernelTests,
        out int kernelRejects,
        out int noFit,
        out int generatedCandidates,
        out string trace)
    {
        var builtPlacements = new List<ExperimentalKernelPlacement>();
        var bounds = new List<Rect>();
        // This is a working copy, so removing placed pieces leaves plan.Order intact for the final
        // completeness check.
        var remaining = new List<IsoPiece>(plan.Order);
        // Maps each piece to its position in the plan. ToDictionary throws if plan.Order holds the
        // same piece twice.
        var rank = plan.Order.Select((piece, index) => new { piece, index }).ToDictionary(x => x.piece, x => x.index);
        double usedRight = 0.0;
        double usedBottom = 0.0;
        int noFitCount = 0, cavityRounds = 0, selected = 0;
        double borderTol = 0.25;
        // With areaWidth 3000 this is max(4800, 3690) = 4800, and the soft limit is max(7200,
        // 4800) = 7200. With areaWidth 10000 the ratio terms win, giving 12300 and 16000.
        double preferRightLimit = Math.Max(areaWidth + 1800.0, areaWidth * 1.23);
        double softRightLimit = Math.Max(areaWidth + 4200.0, areaWidth * 1.60);
        // The scope holds the same list instances that the loop below fills. Because of that, each
        // search sees the placements, bounds and remaining pieces added in earlier rounds.
        var scope = new SurfaceCavityScope
        {
            bounds = bounds,
            borderTol = borderTol,
            areaHeight = areaHeight,
            remaining = remaining,
            rank = rank,
            recordsByPiece = recordsByPiece,
            isExpired = isExpired,
            softRightLimit = softRightLimit,
            preferRightLimit = preferRightLimit,
            builtPlacements = builtPlacements,
            boundsProvider = boundsProvider,
            kernelValidator = kernelValidator
        };
        // These local wrappers just forward to the scope. The counters it accumulates are read
        // back after the loop.
        bool TryPlaceBest(bool broad, out IsoPiece piece, out ExperimentalKernelPlacement placement, out Rect candidate) =>
            scope.TryPlaceBest(broad, out piece, out placement, out candidate);
        int Columns(Rect b) => scope.GetColumnIndex(b);
        double ColumnFillHeight(Rect b) => scope.GetColumnFillHeight(b);

        while (remaining.Count > 0 && !isExpired())
        {
            // The narrow search runs first. The broad search, counted in cavityRounds, runs only
            // when the narrow one fails and time remains.
            bool ok = TryPlaceBest(false, out IsoPiece piece, out ExperimentalKernelPlacement placement, out Rect candidate);
            if (!ok && !isExpired())
            {
                cavityRounds++;
                ok = TryPlaceBest(true, out piece, out placement, out candidate);
            }
            // The first piece that fits nowhere ends the whole build, so noFitCount is never more
            // than 1 and the later pieces stay in remaining.
            if (!ok)
            {
                noFitCount++;
                break;
            }
            builtPlacements.Add(placement);
            bounds.Add(candidate);
            remaining.Remove(piece);
            selected++;
            // These running maxima are replaced by the span computed below whenever at least one
            // piece was placed.
            usedRight = Math.Max(usedRight, candidate.Right);
            usedBottom = Math.Max(usedBottom, candidate.Bottom);
        }
        if (bounds.Count > 0)
        {
            double minX = bounds.Min(b => b.Left);
            double minY = bounds.Min(b => b.Top);
            double maxX = bounds.Max(b => b.Right);
            double maxY = bounds.Max(b => b.Bottom);
            // The span is measured from min(0, smallest edge). So minX = -5 with maxX = 100 gives
            // 105, while minX = 10 with maxX = 100 gives 100, counting from the origin.
            usedRight = Math.Max(0.0, maxX - Math.Min(0.0, minX));
            usedBottom = Math.Max(0.0, maxY - Math.Min(0.0, minY));
        }
        // Counts the distinct column indices the scope assigns to the placed bounds.
        int columnsCount = bounds.Count == 0 ? 0 : bounds.Select(b => Columns(b)).Distinct().Count();
        // This is the average fill per column relative to area height, capped at 1.8, with the
        // height floored at 1. For example, fill heights summing to 3000 with areaHeight 1000 over
        // 2 columns give 1.5.
        double fillY = columnsCount <= 0 ? 0.0 : Math.Min(1.8, bounds.Sum(b => ColumnFillHeight(b)) / (Math.Max(1.0, areaHeight) * columnsCount));
        trace = $"cols~{columnsCount},fill~{fillY * 100.0:0.#}%,inside={scope.insideCurrent},cavity-rounds={cavityRounds},selected={selected},remaining={remaining.Count}";
        placements = builtPlacements;
        usedLength = usedRight;
        usedHeight = usedBottom;
        kernelTests = scope.localKernelTests;
        kernelRejects = scope.localKernelRejects;
        noFit = noFitCount;
        generatedCandidates = scope.localGeneratedCandidates;
        return builtPlacements.Count == plan.Order.Count;
    }

    // ------------------------------------------------------------------
    // PATCH 652 — COLUMN/BLOCK BUILDER
    //
    // Costruisce candidati espliciti:
    //   pieces -> column blocks -> explicit order -> CORE -> controlled tail
    //
    // Prima si crea un ordine con colonne/blocchi,
    // poi quell'ordine entra nel motore reale CORE e viene validato duramente.
    // ------------------------------------------------------------------
    private static bool TryRunColumnBlockBuilder652(
        IReadOnlyList<PolygonNesting.PreparedPolygon> variants,
        IReadOnlyList<IsoPiece> pieces,
        double areaWidth,
        double areaHeight,
        double budgetSeconds,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        out PolygonNesting.NfpCoreV2ControlledPlacementSummary bestCandidate,
        out string summary)
    {
        // A placeholder result is assigned first, so the out value is defined on every early
        // return.
        bestCandidate = new PolygonNesting.NfpCoreV2ControlledPlacementSummary
        {
            RequestedPieces = pieces.Count,
            StructuralOrderMode = "column-block-652-empty"
        };
        summary = "PATCH 652 COLUMN/BLOCK BUILDER REAL CANDIDATE: attempted=no.";
        if (kernelValidator == null || boundsProvider == null)
        {
            summary = "PATCH 652 COLUMN/BLOCK BUILDER REAL CANDIDATE: attempted=no, reason=kernel-non-disponibile.";
            return false;
        }
        if (pieces.Count == 0 || variants.Count == 0 || areaHeight <= 0.0)
        {
            summary = "PATCH 652 COLUMN/BLOCK BUILDER REAL CANDIDATE: attempted=no, reason=input-vuoto.";
            return false;
        }

        var watch = Stopwatch.StartNew();
        // The total budget is never below 2 seconds, even when the caller passes zero or a
        // negative value.
        double totalBudgetSeconds = Math.Max(2.0, budgetSeconds);
        var records = BuildColumnBlock652Records(variants, areaHeight);
        // Records are grouped per piece from valid variants, and blank names are dropped. A piece
        // with no valid variant or with a blank name therefore makes the counts differ, and the
        // builder stops here.
        if (records.Count != pieces.Count)
        {
            summary = $"PATCH 652 COLUMN/BLOCK BUILDER REAL CANDIDATE: attempted=no, reason=records-incompleti {records.Count}/{pieces.Count}.";
            return false;
        }
        // plans[0] is used in the summary further down, which is why an empty plan list must exit
        // here.
        var plans = BuildColumnBlock652Plans(records, areaHeight);
        if (plans.Count == 0)
        {
            summary = "PATCH 652 COLUMN/BLOCK BUILDER REAL CANDIDATE: attempted=no, reason=nessun-piano.";
            return false;
        }

        // Post-compaction, lane, rotation, cluster and progressive-compaction stages all get zero
        // limits. The run therefore depends mostly on the explicit order, and the large-layout
        // pool sizes shrink once there are 120 or more pieces.
        var options = new PolygonNesting.NfpCoreV2SearchOptions
        {
            PostCompactMaximumPasses = 0,
            PostCompactMaximumTests = 0,
            LaneMaximumPasses = 0,
            LaneMaximumTests = 0,
            FuseLaneIntoRotation = true,
            RotationMaximumPasses = 0,
            RotationMaximumTests = 0,
            RotationCurrentOnlyFirstPass = true,
            RotationFocusedPolishEnabled = false,
            RotationFocusedPolishStartPass = 0,
            RotationFocusedPolishMaximumPieces = 0,
            RotationFocusedPolishMaximumTests = 0,
            ClusterMaximumTests = 0,
            ClusterMaximumMilliseconds = 0,
            ClusterMaximumRounds = 0,
            ClusterStageFirstPieceRotation = false,
            ClusterInitialMaximumSeeds = 0,
            ClusterInitialMaximumPartnersPerSeed = 0,
            ClusterInitialPairTestBudget = 0,
            ClusterInitialFirstStageBudget = 0,
            ClusterInitialSecondStageBudget = 0,
            ClusterInitialFirstBeam = 0,
            ClusterInitialSecondBeam = 0,
            ClusterInitialRankedCandidates = 0,
            LargeLayoutFastBaseline = false,
            LargeLayoutCompletionOvertime = true,
            AllowExpansionRescue = true,
            LargeLayoutActivePoolSize = Math.Min(pieces.Count, pieces.Count >= 120 ? 24 : 32),
            LargeLayoutBaseSeedLimit = Math.Min(pieces.Count, pieces.Count >= 120 ? 28 : 36),
            LargeLayoutMaximumIntersectionsPerVariant = pieces.Count >= 120 ? 56 : 80,
            LargeLayoutFinalRescueMaximumPendingPieces = 12,
            LargeLayoutProgressiveCompactionMaximumPasses = 0,
            LargeLayoutProgressiveCompactionMaximumPieces = 0,
            LargeLayoutProgressiveCompactionMaximumTests = 0,
            LargeLayoutProgressiveCompactionCandidateLimit = 0,
            LargeLayoutProgressiveCompactionGapMm = 0.5
        };

        int attemptedPlans = 0;
        int completeCount = 0;
        int hardValidCount = 0;
        int tailCompleteCount = 0;
        int tailHardValidCount = 0;
        string bestPlanName = "-";
        double bestLength = double.PositiveInfinity;
        var traces = new List<string>();

        // At most the first three plans are tried, in the order BuildColumnBlock652Plans returned
        // them.
        int planLimit = Math.Min(3, plans.Count);
        for (int planIndex = 0; planIndex < planLimit; planIndex++)
        {
            if (watch.Elapsed.TotalSeconds >= totalBudgetSeconds)
                break;

            var plan = plans[planIndex];
            attemptedPlans++;
            double remainingSeconds = Math.Max(0.25, totalBudgetSeconds - watch.Elapsed.TotalSeconds);
            // Each plan gets an even share of what is left, with a floor of 1 second. For a 6 s
            // total and three plans: plan 0 gets min(6, 2) = 2. Plan 1, starting at 2.5 s, gets
            // min(3.5, 3) = 3. The floor can exceed the time actually left, but the stop callback
            // also checks the global watch.
            double planBudget = Math.Max(1.0, Math.Min(remainingSeconds, totalBudgetSeconds / Math.Max(1, planLimit - planIndex)));
            var planWatch = Stopwatch.StartNew();
            // The core receives the plan sequence as this order string, built from piece names.
            string explicitOrder = "ORDER:EXPLICIT:" + string.Join(",", plan.Order.Select(p => p.Name));
            var core = PolygonNesting.NfpPlacementCoreV2.RunControlledPlacement(
                variants,
                areaWidth,
                areaHeight,
                pieces.Count,
                () => planWatch.Elapsed.TotalSeconds >= planBudget || watch.Elapsed.TotalSeconds >= totalBudgetSeconds,
                kernelValidator,
                boundsProvider,
                options,
                explicitOrder);

            // A result counts as complete only if both the placed count and the placement list
            // match the piece count. A valid result must also have no timeout, no invalid pairs
            // and no problem text.
            bool coreComplete = core.PlacedPieces == pieces.Count && core.Placements.Count == pieces.Count;
            bool coreValid = coreComplete && !core.TimedOut && core.InvalidPairs == 0 && string.IsNullOrWhiteSpace(core.Problem);
            if (coreComplete) completeCount++;
            if (coreValid) hardValidCount++;

            var candidate = core;
            bool candidateValid = coreValid;
            double candidateLength = coreValid ? core.UsedLengthMm : double.PositiveInfinity;
            string mode = "core";

            // The tail retry runs only for invalid core results that still placed something, and
            // only while the global budget lasts.
            if (!coreValid && watch.Elapsed.TotalSeconds < totalBudgetSeconds && core.Placements.Count > 0)
            {
                // remainingSeconds was computed before the core run. Taking the minimum with the
                // current remainder keeps the tail inside the total budget, with a 0.25 s floor.
                double tailBudget = Math.Max(0.25, Math.Min(remainingSeconds, totalBudgetSeconds - watch.Elapsed.TotalSeconds));
                var tailWatch = Stopwatch.StartNew();
                var tail = PolygonNesting.NfpPlacementCoreV2.ResumeBestPartialWithDeterministicTail(
                    variants,
                    areaHeight,
                    core,
                    () => tailWatch.Elapsed.TotalSeconds >= tailBudget || watch.Elapsed.TotalSeconds >= totalBudgetSeconds,
                    kernelValidator,
                    boundsProvider,
                    0.5,
                    pieces.Count >= 120 ? 56 : 96,
                    null,
                    plan.Order,
                    int.MaxValue,
                    true,
                    true,
                    Math.Min(16, Math.Max(6, pieces.Count / 8)),
                    false,
                    2,
                    6,
                    48,
                    false,
                    8,
                    false,
                    3,
                    15,
                    4,
                    2,
                    32,
                    null);

                bool tailComplete = tail.PlacedPieces == pieces.Count && tail.Placements.Count == pieces.Count;
                bool tailValid = tailComplete && !tail.TimedOut && tail.InvalidPairs == 0 && string.IsNullOrWhiteSpace(tail.Problem);
                if (tailComplete) tailCompleteCount++;
                if (tailValid) tailHardValidCount++;
                // The tail result replaces the core result only when it is hard-valid. Otherwise
                // the plan keeps the invalid core result, whose length stays infinite.
                if (tailValid)
                {
                    candidate = tail;
                    candidateValid = true;
                    candidateLength = tail.UsedLengthMm;
                    mode = "core+tail";
                }
            }

            traces.Add(
                $"{plan.Name}:cols={plan.Columns},fill={plan.AverageFillY * 100.0:0.#}%," +
                $"est={plan.EstimatedLengthMm:0.#},core={core.PlacedPieces}/{pieces.Count}@{core.UsedLengthMm:0.#}," +
                $"mode={mode},L={(candidateValid ? candidateLength.ToString("0.#") : "-")}");

            // A plan wins only if it is shorter by more than 0.05 mm. On near-ties the earlier
            // plan keeps its place.
            if (candidateValid && candidateLength + 0.05 < bestLength)
            {
                bestLength = candidateLength;
                bestCandidate = candidate;
                bestPlanName = plan.Name;
            }
        }

        // Selection needs a finite best length and a full placement list. A run where no plan was
        // valid keeps the placeholder and returns false.
        bool selectedBest = double.IsFinite(bestLength) && bestCandidate.Placements.Count == pieces.Count;
        summary =
            "PATCH 652 COLUMN/BLOCK BUILDER REAL CANDIDATE: attempted=si, " +
            $"plans={attemptedPlans}/{plans.Count}, selected={(selectedBest ? "si" : "no")}, " +
            $"best-plan={bestPlanName}, L={(selectedBest ? bestLength.ToString("0.###") + " mm" : "-")}, " +
            $"complete={completeCount}, hard-valid={hardValidCount}, tail-complete={tailCompleteCount}, tail-hard-valid={tailHardValidCount}, " +
            $"budget={totalBudgetSeconds:0.###}s, tempo={watch.Elapsed.TotalSeconds:0.###}s, " +
            $"plan0-cols={plans[0].Columns}, plan0-fillY={plans[0].AverageFillY * 100.0:0.#}%, " +
            $"plan0-est-L={plans[0].EstimatedLengthMm:0.#} mm, " +
            "trace=" +
            (traces.Count > 0 ? string.Join(" | ", traces.Take(4)) : "-") +
            ", next=" +
            (selectedBest ? "selector-if-shorter-hardvalid" : "refine-real-placement-not-micro-patch") +
            ".";
        return selectedBest;
    }

    /// <summary>
    /// Returns one record per piece, describing a single preferred variant for column building.
    /// </summary>
    private static List<ColumnBlock652Record> BuildColumnBlock652Records(
        IReadOnlyList<PolygonNesting.PreparedPolygon> variants,
        double areaHeight)
    {
        return variants
            .Where(v => v.IsValid)
            .GroupBy(v => v.Piece)
            .Select(g =>
            {
                // Among variants whose bounds fit the area height within 0.25, the preferred one
                // has a height near 58% of the area height, with a small penalty for width. With
                // areaHeight 1000, a 200×600 variant scores |580 - 600| + 16 = 36, and a 500×400
                // variant scores 180 + 40 = 220, so the first wins. Ties go to the larger absolute
                // area. If no variant fits, the group's first variant is used anyway.
                var chosen = g
                    .Where(v =>
                    {
                        Rect r = GetCoreGeometryBounds651(v);
                        return !r.IsEmpty && r.Width > 0.0 && r.Height > 0.0 && r.Height <= areaHeight + 0.25;
                    })
                    .OrderBy(v =>
                    {
                        Rect r = GetCoreGeometryBounds651(v);
                        return Math.Abs(areaHeight * 0.58 - r.Height) + r.Width * 0.08;
                    })
                    .ThenByDescending(v => Math.Abs(v.SignedArea))
                    .FirstOrDefault() ?? g.First();
                Rect rect = GetCoreGeometryBounds651(chosen);
                // Width and height are floored at 1. Area is at least the polygon's absolute area
                // and at least 55% of its bounding box, never below 1.
                return new ColumnBlock652Record
                {
                    Piece = chosen.Piece,
                    Name = chosen.Piece.Name ?? string.Empty,
                    Width = Math.Max(1.0, rect.Width),
                    Height = Math.Max(1.0, rect.Height),
                    Area = Math.Max(Math.Abs(chosen.SignedArea), Math.Max(1.0, rect.Width * rect.Height * 0.55)),
                    RotationDeg = chosen.RotationDeg
                };
            })
            .Where(r => !string.IsNullOrWhiteSpace(r.Name))
            .ToList();
    }
}
