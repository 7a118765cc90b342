/*
 * Builds full nestings of pieces in a strip of fixed height from precomputed block plans, and
 * keeps the shortest result that passes a final kernel check. TryRunPairClusterBlockBuilder655
 * groups variant records per piece, sorts them so variants that fit the height come first, and
 * derives plans from one representative per piece. It then runs each plan under its own time slice
 * taken from a shared budget. TryBuildReferenceRecipe656Plan is a slot-driven builder: a
 * ReferenceRecipeBuildScope holds the lists it fills, one pass covers every slot, and fallback
 * rounds retry the pieces still missing. Both methods return counters and a text trace along with
 * the placements.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// The built list, bounds list and placed-piece set are handed to the scope, which fills them.
    /// Counters are read back from the scope afterwards. Returns true only when the number of
    /// placements equals the number of slots.
    /// </summary>
    private static bool TryBuildReferenceRecipe656Plan(
        ReferenceRecipe656Plan plan,
        Dictionary<IsoPiece, List<FastPhysical653Variant>> recordsByPiece,
        double areaHeight,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        Func<bool> isExpired,
        out List<ExperimentalKernelPlacement> placements,
        out double usedLength,
        out double usedHeight,
        out int kernelTests,
        out int kernelRejects,
        out int generated,
        out int fallbackMoves,
        out string planTrace)
    {
        var built = new List<ExperimentalKernelPlacement>();
        var builtBounds = new List<Rect>();
        var placedPieces = new HashSet<IsoPiece>();
        // The block width is floored at 360, so a plan target of 200 becomes 360. The same width
        // later divides usedLength to estimate how many blocks were used.
        double blockWidth = Math.Max(360d, plan.TargetBlockWidth);
        double borderTol = 0.25;
        var scope = new ReferenceRecipeBuildScope
        {
            areaHeight = areaHeight,
            builtBounds = builtBounds,
            recordsByPiece = recordsByPiece,
            plan = plan,
            blockWidth = blockWidth,
            borderTol = borderTol,
            isExpired = isExpired,
            boundsProvider = boundsProvider,
            kernelValidator = kernelValidator,
            built = built,
            placedPieces = placedPieces
        };
        // The local wrapper keeps both loops on the same scope state. Its flag tells the fallback
        // loop whether that slot produced anything.
        bool GenerateForSlotMulti(ReferenceRecipe656Slot slot, int extraBlockSpan, bool fallbackMode) =>
            scope.GenerateForSlotMulti(slot, extraBlockSpan, fallbackMode);

        foreach (var slot in plan.Slots)
        {
            if (isExpired()) break;
            // A slot whose piece is already in the placed set is skipped in the first pass.
            if (placedPieces.Contains(slot.Piece)) continue;
            GenerateForSlotMulti(slot, 1, false);
        }
        int guard = 0;
        // Fallback rounds are capped at twice the slot count, so 10 slots allow at most 20 rounds.
        // The loop also ends on expiry or once every slot's piece is placed.
        while (placedPieces.Count < plan.Slots.Count && !isExpired() && guard++ < plan.Slots.Count * 2)
        {
            // Missing slots are retried in block order, and larger areas go first within the same
            // block.
            var missing = plan.Slots
                .Where(s => !placedPieces.Contains(s.Piece))
                .OrderBy(s => s.BlockIndex)
                .ThenByDescending(s => s.Area)
                .ToList();
            bool added = false;
            foreach (var slot in missing)
            {
                if (isExpired()) break;
                // Fallback mode widens the block span to half the block count, with a minimum of
                // 4. For example, 12 blocks gives 6 and 5 blocks gives 4.
                if (GenerateForSlotMulti(slot, Math.Max(4, plan.BlockCount / 2), true)) added = true;
            }
            // A round that adds nothing stops further rounds, since repeating it would find the
            // same slots.
            if (!added) break;
        }

        placements = built;
        // The extent is measured from the smaller of 0 and the minimum left edge. With a max right
        // of 500, lefts that start at 10 give 500, while a min left of -20 gives 520.
        usedLength = builtBounds.Count == 0 ? 0d : builtBounds.Max(b => b.Right) - Math.Min(0d, builtBounds.Min(b => b.Left));
        usedHeight = builtBounds.Count == 0 ? 0d : builtBounds.Max(b => b.Bottom) - Math.Min(0d, builtBounds.Min(b => b.Top));
        kernelTests = scope.localKernelTests;
        kernelRejects = scope.localKernelRejects;
        generated = scope.localGenerated;
        fallbackMoves = scope.localFallbackMoves;
        // The used block count is an estimate: with a length of 1500 and a width of 400,
        // Ceiling(3.75) gives 4.
        int usedBlocks = builtBounds.Count == 0 ? 0 : (int)Math.Ceiling(usedLength / Math.Max(1d, blockWidth));
        planTrace = $"blocks-target={plan.BlockCount},blocks-used~={usedBlocks},block-width={blockWidth:0.#},placed={built.Count},fallback={scope.localFallbackMoves}";
        return built.Count == plan.Slots.Count;
    }

    private static bool TryRunPairClusterBlockBuilder655(
        IReadOnlyList<PriveVia.Services.PolygonNesting.PreparedPolygon> variants,
        IReadOnlyList<IsoPiece> pieces,
        double areaWidth,
        double areaHeight,
        double budgetSeconds,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelValidator,
        Func<ExperimentalKernelPlacement, Rect>? boundsProvider,
        out PriveVia.Services.PolygonNesting.NfpCoreV2ControlledPlacementSummary bestCandidate,
        out string summary)
    {
        // This default candidate and summary are what every early exit returns.
        bestCandidate = new PriveVia.Services.PolygonNesting.NfpCoreV2ControlledPlacementSummary
        {
            RequestedPieces = pieces.Count,
            StructuralOrderMode = "pair-cluster-655-empty"
        };
        summary = "PATCH 655 PAIR/CLUSTER BLOCK BUILDER: attempted=no.";

        // Both delegates are required, because placement generation and final validation depend on
        // them.
        if (kernelValidator == null || boundsProvider == null)
        {
            summary = "PATCH 655 PAIR/CLUSTER BLOCK BUILDER: attempted=no, reason=kernel-non-disponibile.";
            return false;
        }
        if (pieces.Count == 0 || variants.Count == 0 || areaHeight <= 1d)
        {
            summary = "PATCH 655 PAIR/CLUSTER BLOCK BUILDER: attempted=no, reason=input-vuoto.";
            return false;
        }

        var watch = Stopwatch.StartNew();
        // The total budget is never below 3 seconds.
        double totalBudgetSeconds = Math.Max(3d, budgetSeconds);
        var fastRecords = BuildFastPhysical653Variants(variants, pieces, areaHeight, boundsProvider);
        // Each piece's records are sorted by how far they exceed areaHeight (0 for any variant
        // that fits), then by narrower width, then by smaller absolute normalized rotation.
        var recordsByPiece = fastRecords
            .GroupBy(r => r.Piece)
            .ToDictionary(g => g.Key, g => g
                .OrderBy(r => Math.Max(0d, r.Height - areaHeight))
                .ThenBy(r => r.Width)
                .ThenBy(r => Math.Abs(NormalizeAngleForShadow(r.RotationDeg)))
                .ToList());
        // Every piece needs at least one record. Otherwise the plans could not look up a variant
        // for it.
        if (recordsByPiece.Count != pieces.Count)
        {
            summary = $"PATCH 655 PAIR/CLUSTER BLOCK BUILDER: attempted=no, reason=records-incompleti {recordsByPiece.Count}/{pieces.Count}.";
            return false;
        }

        // Each piece's representative is a variant with the least height overflow, and the largest
        // area among those.
        var representatives = pieces
            .Select(p => recordsByPiece[p].OrderBy(r => Math.Max(0d, r.Height - areaHeight)).ThenByDescending(r => r.Area).First())
            .ToList();
        var plans = BuildPairCluster655Plans(representatives, areaHeight);
        if (plans.Count == 0)
        {
            summary = "PATCH 655 PAIR/CLUSTER BLOCK BUILDER: attempted=no, reason=nessun-piano.";
            return false;
        }

        double bestLength = double.PositiveInfinity;
        double bestHeight = 0d;
        string bestName = "-";
        List<ExperimentalKernelPlacement>? best = null;
        int plansTried = 0;
        int completedPlans = 0;
        int hardValidPlans = 0;
        int firstCompleteMs = 0;
        int kernelTests = 0;
        int kernelRejects = 0;
        int generated = 0;
        int totalBlocks = 0;
        int totalClosedBlocks = 0;
        int bestPartialPlaced = 0;
        double bestPartialHeight = 0d;
        var trace = new List<string>();

        // At most 4 plans are tried for 140 or more pieces, and at most 6 otherwise.
        int maxPlansToTry = Math.Min(plans.Count, pieces.Count >= 140 ? 4 : 6);
        for (int i = 0; i < maxPlansToTry; i++)
        {
            if (watch.Elapsed.TotalSeconds >= totalBudgetSeconds) break;
            var plan = plans[i];
            plansTried++;
            double remaining = Math.Max(0.2d, totalBudgetSeconds - watch.Elapsed.TotalSeconds);
            // The remaining time is split evenly over the plans left, capped at what remains and
            // floored at 2 seconds. With a 12 s total and 6 plans, plan 0 gets 2 s. At i=4 with 3
            // s left, the split is 12/2=6, capped to 3. The floor can exceed the time left, but
            // the expiry lambda also checks the global watch.
            double planBudget = Math.Max(2d, Math.Min(remaining, totalBudgetSeconds / Math.Max(1, maxPlansToTry - i)));
            var planWatch = Stopwatch.StartNew();
            bool materialized = TryBuildPairCluster655Plan(
                plan,
                recordsByPiece,
                areaWidth,
                areaHeight,
                kernelValidator,
                boundsProvider,
                () => planWatch.Elapsed.TotalSeconds >= planBudget || watch.Elapsed.TotalSeconds >= totalBudgetSeconds,
                out var placements,
                out double length,
                out double heightUsed,
                out int planKernelTests,
                out int planKernelRejects,
                out int planGenerated,
                out int blocksUsed,
                out int closedBlocks,
                out string planTrace);
            kernelTests += planKernelTests;
            kernelRejects += planKernelRejects;
            generated += planGenerated;
            totalBlocks += blocksUsed;
            totalClosedBlocks += closedBlocks;

            // The best partial result is the one with the most placements. A tie goes to the
            // shorter finite length, which is stored in bestPartialHeight.
            if (placements.Count > bestPartialPlaced || (placements.Count == bestPartialPlaced && double.IsFinite(length) && (bestPartialHeight <= 0d || length < bestPartialHeight)))
            {
                bestPartialPlaced = placements.Count;
                bestPartialHeight = length;
            }

            if (materialized && placements.Count == pieces.Count)
            {
                completedPlans++;
                // A plan that places every piece is revalidated as a whole. Only plans that pass
                // this check count as hard-valid and can become best.
                bool valid = ValidateFastPhysical653Final(placements, kernelValidator, out string problem);
                if (valid)
                {
                    hardValidPlans++;
                    if (firstCompleteMs <= 0) firstCompleteMs = (int)Math.Round(watch.Elapsed.TotalMilliseconds);
                    // A later plan must be more than 0.05 mm shorter to replace the current best.
                    // An equal-length plan keeps the earlier one.
                    if (length + 0.05d < bestLength)
                    {
                        bestLength = length;
                        bestHeight = heightUsed;
                        bestName = plan.Name;
                        best = placements;
                    }
                    trace.Add($"{plan.Name}:complete=si,L={length:0.#},H={heightUsed:0.#},blocks={blocksUsed},tests={planKernelTests},rej={planKernelRejects},{planTrace}");
                }
                else
                {
                    trace.Add($"{plan.Name}:complete=si,final=no,problem={problem},L={length:0.#},blocks={blocksUsed},tests={planKernelTests},{planTrace}");
                }
            }
            else
            {
                trace.Add($"{plan.Name}:complete=no,placed={placements.Count}/{pieces.Count},L={(double.IsFinite(length) ? length.ToString("0.#") : "-")},blocks={blocksUsed},tests={planKernelTests},rej={planKernelRejects},{planTrace}");
            }
        }

        // Success requires a stored best with every piece placed and a finite length.
        bool found = best != null && best.Count == pieces.Count && double.IsFinite(bestLength);
        if (found)
        {
            bestCandidate = new PriveVia.Services.PolygonNesting.NfpCoreV2ControlledPlacementSummary
            {
                RequestedPieces = pieces.Count,
                PlacedPieces = pieces.Count,
                UsedLengthMm = bestLength,
                UsedHeightMm = bestHeight,
                InvalidPairs = 0,
                TimedOut = false,
                Problem = null,
                StructuralOrderMode = "pair-cluster-655:" + bestName,
                BasePieceTrace = bestName,
                KernelChecks = kernelTests,
                KernelRejects = kernelRejects,
                CandidatesGenerated = generated
            };
            // The best placements are added one by one to the candidate's Placements collection.
            foreach (var p in best!) bestCandidate.Placements.Add(p);
        }

        // The 11000 and 13000 targets are reported as hit only for a found result. The trace joins
        // at most the first five plan entries.
        summary =
            "PATCH 655 PAIR/CLUSTER BLOCK BUILDER: attempted=si, " +
            $"mode=block-fill+open-next-column, plans={plansTried}/{plans.Count}, selected={(found ? "si" : "no")}, " +
            $"best-plan={bestName}, L={(found ? bestLength.ToString("0.###") + " mm" : "-")}, " +
            $"target-11m={(found && bestLength <= 11000 ? "hit" : "miss")}, target-13m={(found && bestLength <= 13000 ? "hit" : "miss")}, " +
            $"complete={completedPlans}, hard-valid={hardValidPlans}, first-complete-ms={(firstCompleteMs > 0 ? firstCompleteMs.ToString(CultureInfo.InvariantCulture) : "-")}, " +
            $"best-partial={bestPartialPlaced}/{pieces.Count}@{bestPartialHeight:0.#}mm, blocks={totalBlocks}, closed-blocks={totalClosedBlocks}, " +
            $"kernel-tests={kernelTests}, kernel-rejects={kernelRejects}, generated={generated}, " +
            $"budget={totalBudgetSeconds:0.###}s, tempo={watch.Elapsed.TotalSeconds:0.###}s, " +
            $"trace={(trace.Count > 0 ? string.Join(" | ", trace.Take(5)) : "-")}, " +
            $"next={(found && bestLength <= 13000 ? "selector-if-shorter-hardvalid" : "tune-block-width-or-add-real-pair-cache")}.";

        return found;
    }
}
