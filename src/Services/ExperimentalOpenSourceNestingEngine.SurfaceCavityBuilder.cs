/*
 * Picks one shape variant per piece and builds several piece orderings (plans) from those
 * variants. It then runs each plan through TryBuildSurfaceCavity654Plan under a shared time
 * budget. Complete layouts must pass a final kernel validation, and the shortest validated one
 * becomes the result. Counters, the best partial result and per-plan traces are collected into a
 * single summary string. The kernel validator and bounds provider are passed down to every helper,
 * so nothing runs without them.
 */
using PriveVia.Models;
using System.Globalization;
using PriveVia.Services.PolygonNesting;
using System.Text.Json;
using System.Windows;

using System.Diagnostics;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Returns true only when a plan placed every piece and that layout passed final validation;
    /// bestCandidate then holds the shortest such layout, and summary is set on every path.
    /// </summary>
    private static bool TryRunSurfaceCavityBuilder654(
        IReadOnlyList<PreparedPolygon> variants,
        IReadOnlyList<IsoPiece> pieces,
        double areaWidth,
        double areaHeight,
        double budgetSeconds,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelValidator,
        Func<ExperimentalKernelPlacement, Rect>? boundsProvider,
        out NfpCoreV2ControlledPlacementSummary bestCandidate,
        out string summary)
    {
        // Both out values get defaults before any early return, so every exit leaves them
        // assigned.
        bestCandidate = new NfpCoreV2ControlledPlacementSummary { RequestedPieces = pieces.Count, StructuralOrderMode = "surface-cavity-654-empty" };
        summary = "PATCH 654 SURFACE/CAVITY BUILDER: attempted=no.";
        if (kernelValidator == null || boundsProvider == null)
        {
            summary = "PATCH 654 SURFACE/CAVITY BUILDER: attempted=no, reason=kernel-non-disponibile.";
            return false;
        }

        if (pieces.Count == 0 || variants.Count == 0 || areaHeight <= 1.0)
        {
            summary = "PATCH 654 SURFACE/CAVITY BUILDER: attempted=no, reason=input-vuoto.";
            return false;
        }

        var watch = Stopwatch.StartNew();
        // The total budget never drops below 2 s, so a budget of 0.5 becomes 2.0.
        var totalBudgetSeconds = Math.Max(2.0, budgetSeconds);
        var records = BuildFastPhysical653Variants(variants, pieces, areaHeight, boundsProvider);
        // Each piece's variants are ordered by how close their height is to half the area height,
        // then by width, and this map is what each plan build receives.
        var recordsByPiece = records
            .GroupBy(r => r.Piece)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(r => Math.Abs(areaHeight * 0.50 - r.Height)).ThenBy(r => r.Width).ToList());
        // Any piece without a variant record stops the run before plans are built.
        if (recordsByPiece.Count != pieces.Count)
        {
            summary = $"PATCH 654 SURFACE/CAVITY BUILDER: attempted=no, reason=records-incompleti {recordsByPiece.Count}/{pieces.Count}.";
            return false;
        }

        // Plan ordering uses one variant per piece: variants that fit the area height come first,
        // then the lowest score of distance from 55% of the height plus 5% of the width. With
        // height 1000, H=600/W=200 scores 60 and beats H=500/W=400 at 70.
        var plans = BuildSurfaceCavity654Plans(pieces
            .Where(p => recordsByPiece.ContainsKey(p))
            .Select(p => recordsByPiece[p]
                .OrderBy(r => Math.Max(0.0, r.Height - areaHeight))
                .ThenBy(r => Math.Abs(areaHeight * 0.55 - r.Height) + r.Width * 0.05)
                .First())
            .ToList(), areaHeight);
        if (plans.Count == 0)
        {
            summary = "PATCH 654 SURFACE/CAVITY BUILDER: attempted=no, reason=nessun-piano.";
            return false;
        }

        var best = double.PositiveInfinity;
        var bestHeight = 0.0;
        var bestPlan = "-";
        List<ExperimentalKernelPlacement>? bestPlacements = null;
        var planTested = 0;
        var completeTried = 0;
        var acceptedComplete = 0;
        var firstCompleteMs = 0;
        var kernelTests = 0;
        var kernelRejects = 0;
        var candidatesGenerated = 0;
        var nofitRejects = 0;
        var bestPartial = 0;
        var bestPartialWaste = 0.0;
        var trace = new List<string>();
        // Large jobs of 140 or more pieces try at most 4 plans, others at most 6.
        var plansToRun = Math.Min(plans.Count, pieces.Count >= 140 ? 4 : 6);
        for (var pi = 0; pi < plansToRun; pi++)
        {
            if (watch.Elapsed.TotalSeconds >= totalBudgetSeconds) break;
            var plan = plans[pi];
            planTested++;
            // The plan budget is the total split evenly over the plans left, capped by the
            // remaining time and floored at 1.5 s. With total 10 s, 9 s elapsed and 3 plans left,
            // the result is max(1.5, min(1, 3.33)) = 1.5 s; the callback still stops at the
            // overall budget.
            var planBudget = Math.Max(1.5, Math.Min(Math.Max(0.20, totalBudgetSeconds - watch.Elapsed.TotalSeconds), totalBudgetSeconds / Math.Max(1, plansToRun - pi)));
            var planWatch = Stopwatch.StartNew();
            // The stop callback ends the plan at whichever comes first: its own budget or the
            // overall budget.
            var ok = TryBuildSurfaceCavity654Plan(plan, recordsByPiece, areaWidth, areaHeight, kernelValidator, boundsProvider,
                () => planWatch.Elapsed.TotalSeconds >= planBudget || watch.Elapsed.TotalSeconds >= totalBudgetSeconds,
                out var placements, out var length, out var height, out var planKernelTests, out var planKernelRejects, out var planNoFitRejects, out var planGenerated, out var trace654);
            kernelTests += planKernelTests;
            kernelRejects += planKernelRejects;
            nofitRejects += planNoFitRejects;
            candidatesGenerated += planGenerated;
            // The best partial result favours more placed pieces, and on a tie a shorter finite
            // length.
            if (placements.Count > bestPartial || (placements.Count == bestPartial && double.IsFinite(length) && length < bestPartialWaste))
            {
                bestPartial = placements.Count;
                bestPartialWaste = length;
            }

            // Only a build that reports success with every piece placed counts as complete and
            // goes to final validation.
            if (ok && placements.Count == pieces.Count)
            {
                completeTried++;
                if (ValidateFastPhysical653Final(placements, kernelValidator, out var finalReason))
                {
                    acceptedComplete++;
                    if (firstCompleteMs <= 0) firstCompleteMs = (int)Math.Round(watch.Elapsed.TotalMilliseconds);
                    // A later layout must be more than 0.05 mm shorter to replace the best, so
                    // 9999.96 does not replace 10000 and the earlier plan is kept.
                    if (length + 0.05 < best)
                    {
                        best = length;
                        bestHeight = height;
                        bestPlan = plan.Name;
                        bestPlacements = placements;
                    }

                    trace.Add($"{plan.Name}:complete=si,L={length:0.#},H={height:0.#},tests={planKernelTests},rej={planKernelRejects},{trace654}");
                }
                else
                {
                    trace.Add($"{plan.Name}:complete=si,final=no,problem={finalReason},L={length:0.#},tests={planKernelTests},{trace654}");
                }
            }
            else
            {
                trace.Add($"{plan.Name}:complete=no,placed={placements.Count}/{pieces.Count},L={(double.IsFinite(length) ? length.ToString("0.#") : "-")},tests={planKernelTests},rej={planKernelRejects},nofit={planNoFitRejects},{trace654}");
            }
        }

        // The stored layout must cover every piece and carry a finite length.
        var found = bestPlacements != null && bestPlacements.Count == pieces.Count && double.IsFinite(best);
        if (found)
        {
            bestCandidate = new NfpCoreV2ControlledPlacementSummary
            {
                RequestedPieces = pieces.Count,
                PlacedPieces = pieces.Count,
                UsedLengthMm = best,
                UsedHeightMm = bestHeight,
                InvalidPairs = 0,
                TimedOut = false,
                Problem = null,
                StructuralOrderMode = "surface-cavity-654:" + bestPlan,
                BasePieceTrace = bestPlan,
                KernelChecks = kernelTests,
                KernelRejects = kernelRejects,
                CandidatesGenerated = candidatesGenerated
            };
            // The winning placements are added one by one to the candidate's own placement list.
            foreach (var p in bestPlacements!) bestCandidate.Placements.Add(p);
        }

        // The 11 m and 13 m targets are reported as hit or miss, and only the first five plan
        // traces are included.
        summary =
            "PATCH 654 SURFACE/CAVITY BUILDER: attempted=si, " +
            $"mode=dynamic-piece-window+cavity-corners, plans={planTested}/{plans.Count}, selected={(found ? "si" : "no")}, " +
            $"best-plan={bestPlan}, L={(found ? best.ToString("0.###") + " mm" : "-")}, " +
            $"target-11m={(found && best <= 11000.0 ? "hit" : "miss")}, target-13m={(found && best <= 13000.0 ? "hit" : "miss")}, " +
            $"complete={completeTried}, hard-valid={acceptedComplete}, first-complete-ms={(firstCompleteMs > 0 ? firstCompleteMs.ToString(CultureInfo.InvariantCulture) : "-")}, " +
            $"best-partial={bestPartial}/{pieces.Count}@{bestPartialWaste:0.#}mm, " +
            $"kernel-tests={kernelTests}, kernel-rejects={kernelRejects}, generated={candidatesGenerated}, nofit={nofitRejects}, " +
            $"budget={totalBudgetSeconds:0.###}s, tempo={watch.Elapsed.TotalSeconds:0.###}s, " +
            $"trace={(trace.Count > 0 ? string.Join(" | ", trace.Take(5)) : "-")}, " +
            $"next={(found && best <= 13000.0 ? "selector-if-shorter-hardvalid" : "increase-cavity-quality-or-add-nfp-lite-cache")}.";
        return found;
    }

    /// <summary>
    /// Builds up to six piece orders from height, width and area rankings of the chosen variants.
    /// Each order keeps a piece only at its first appearance. Plans that leave out a piece are
    /// dropped, and so are plans whose name sequence repeats an earlier one.
    /// </summary>
    private static List<FastPhysical653Plan> BuildSurfaceCavity654Plans(List<FastPhysical653Variant> records, double areaHeight)
    {
        if (records.Count == 0) return new List<FastPhysical653Plan>();
        // The median is the element at index Count/2 after sorting, so for even counts it is the
        // upper middle: widths 10, 20, 30, 40 give 30.
        var medianWidth = records.OrderBy(r => r.Width).ElementAt(records.Count / 2).Width;
        var medianHeight = records.OrderBy(r => r.Height).ElementAt(records.Count / 2).Height;
        List<IsoPiece> DistinctOrder(IEnumerable<FastPhysical653Variant> ordered) => ordered.Select(r => r.Piece).Distinct().ToList();
        var surface = records.Where(r => r.Height >= medianHeight)
            .OrderByDescending(r => r.Height)
            .ThenByDescending(r => r.Area)
            .ToList();
        var wide = records.Where(r => r.Width >= medianWidth)
            .OrderByDescending(r => r.Width)
            .ThenByDescending(r => r.Area)
            .ToList();
        // Low variants sit under 52% of the area height and are ranked by area per unit width,
        // which is their average filled height.
        var low = records.Where(r => r.Height < areaHeight * 0.52)
            .OrderByDescending(r => r.Area / Math.Max(1.0, r.Width))
            .ThenBy(r => r.Height)
            .ToList();
        var balanced = new List<FastPhysical653Variant>();
        int s = 0, w = 0, l = 0;
        // Each round takes one surface, one low, one wide and one more low variant, so low pieces
        // are drawn twice as fast; a piece found in several lists keeps its first slot.
        while (s < surface.Count || w < wide.Count || l < low.Count)
        {
            if (s < surface.Count) balanced.Add(surface[s++]);
            if (l < low.Count) balanced.Add(low[l++]);
            if (w < wide.Count) balanced.Add(wide[w++]);
            if (l < low.Count) balanced.Add(low[l++]);
        }

        var plans = new List<FastPhysical653Plan>
        {
            new FastPhysical653Plan { Name = "cavity-balanced", Order = DistinctOrder(balanced.Concat(records.OrderByDescending(r => r.Area))) },
            new FastPhysical653Plan { Name = "surface-wide", Order = DistinctOrder(wide.Concat(low).Concat(surface).Concat(records.OrderByDescending(r => r.Area))) },
            new FastPhysical653Plan { Name = "tall-anchor-fill", Order = DistinctOrder(surface.Concat(low).Concat(wide).Concat(records.OrderByDescending(r => r.Area))) },
            new FastPhysical653Plan { Name = "dense-area", Order = DistinctOrder(records.OrderByDescending(r => r.Area / Math.Max(1.0, r.Width)).ThenByDescending(r => r.Height)) },
            new FastPhysical653Plan { Name = "small-cavity-first", Order = DistinctOrder(low.Concat(records.OrderByDescending(r => r.Area))) },
            new FastPhysical653Plan { Name = "width-height-snake", Order = DistinctOrder(records.OrderByDescending(r => r.Width).ThenByDescending(r => r.Height)) }
        };
        // Expected counts distinct pieces; an order shorter than this would not place every piece.
        var expected = records.Select(r => r.Piece).Distinct().Count();
        // Duplicate orders are detected by joining piece names case-insensitively, and the
        // earliest plan in the list survives.
        return plans
            .Where(p => p.Order.Count == expected)
            .GroupBy(p => string.Join(",", p.Order.Select(x => x.Name)), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

}
