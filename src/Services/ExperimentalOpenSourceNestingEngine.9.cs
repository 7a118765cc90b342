using System.Diagnostics;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine : INestingEngine
{
    private bool TryCompactCompleteKernelPlacements(
        IReadOnlyList<ExperimentalKernelPlacement> source,
        double compactBudgetSeconds,
        string sourceName,
        out List<ExperimentalKernelPlacement> compactedPlacements,
        out string compactSummary)
    {
        var workingPlacements = ClonePlacements(source);
        compactedPlacements = workingPlacements;
        compactSummary = "PATCH 592 ANYTIME COMPLETE COMPACTION: attempted=no.";

        if (workingPlacements.Count != pieces.Count ||
            compactBudgetSeconds <= 0.05 ||
            options.KernelCandidateValidator == null ||
            options.KernelPlacementBoundsProvider == null)
        {
            compactSummary = "PATCH 592 ANYTIME COMPLETE COMPACTION: attempted=no, source=" + sourceName +
                ", motivo=non-completo-o-budget.";
            return false;
        }

        var compactWatch = Stopwatch.StartNew();
        double beforeWidth = KernelWidthLocal(workingPlacements);
        var beforeOccupancy = KernelOccupancyLocal(workingPlacements);
        int compactTests = 0;
        int compactMoves = 0;
        int verticalMoves = 0;
        int compactCycles = 0;
        int totalCorridorTests = 0;
        int totalCorridorMoves = 0;
        int totalCorridorGroups = 0;
        Rect KernelBoundsAt(ExperimentalKernelPlacement p)
        {
            return options.KernelPlacementBoundsProvider!(p);
        }
        double KernelWidthLocal(IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            return placements
                .Select(KernelBoundsAt)
                .Where(b => !b.IsEmpty)
                .Select(b => b.Right)
                .DefaultIfEmpty(0d)
                .Max();
        }
        (double VerticalFill, double BandDensity) KernelOccupancyLocal(IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            double width = KernelWidthLocal(placements);
            if (width <= 1.0 || height <= 1.0 || placements.Count == 0)
                return (0, 0);

            double band = Math.Max(120d, Math.Min(900d, height * 0.44));
            int bandCount = Math.Max(1, (int)Math.Ceiling(width / band));
            double verticalSum = 0, densitySum = 0;
            for (int b = 0; b < bandCount; b++)
            {
                double left = b * band;
                double right = Math.Min(width, left + band);
                if (right <= left + 1.0) continue;
                var intervals = new List<(double Top, double Bottom)>();
                double area = 0;
                foreach (var p in placements)
                {
                    var bb = KernelBoundsAt(p);
                    if (bb.IsEmpty) continue;
                    double overlap = ComputeHorizontalOverlap654(bb, new Rect(left, 0, right - left, height));
                    if (overlap <= 0.25) continue;
                    double top = Math.Max(0, bb.Top);
                    double bottom = Math.Min(height, bb.Bottom);
                    if (bottom > top + 0.25) intervals.Add((top, bottom));
                    area += overlap * Math.Max(0, bottom - top);
                }
                double occupied = 0;
                if (intervals.Count > 0)
                {
                    intervals = intervals.OrderBy(i => i.Top).ThenBy(i => i.Bottom).ToList();
                    double currentTop = intervals[0].Top;
                    double currentBottom = intervals[0].Bottom;
                    for (int idx = 1; idx < intervals.Count; idx++)
                    {
                        var iv = intervals[idx];
                        if (iv.Top <= currentBottom + 0.5)
                        {
                            currentBottom = Math.Max(currentBottom, iv.Bottom);
                        }
                        else
                        {
                            occupied += Math.Max(0, currentBottom - currentTop);
                            currentTop = iv.Top;
                            currentBottom = iv.Bottom;
                        }
                    }
                    occupied += Math.Max(0, currentBottom - currentTop);
                }
                verticalSum += Math.Max(0, Math.Min(1, occupied / height));
                densitySum += Math.Max(0, Math.Min(1, area / ((right - left) * height)));
            }
            return (verticalSum / bandCount, densitySum / bandCount);
        }
        bool HasTime()
        {
            return compactWatch.Elapsed.TotalSeconds < compactBudgetSeconds && !IsCancellationRequested();
        }
        bool IsValidMovedPlacement(ExperimentalKernelPlacement candidate, int replaceIndex, out Rect candidateBounds)
        {
            candidateBounds = KernelBoundsAt(candidate);
            if (candidateBounds.IsEmpty || candidateBounds.Left < -0.250001 || candidateBounds.Top < -0.250001 || candidateBounds.Bottom > height + 0.250001)
                return false;

            var others = workingPlacements.Where((_, idx) => idx != replaceIndex).ToList();
            return !options.KernelCandidateValidator!(candidate, others).IsInvalid;
        }
        bool AllMovedPlacementsAreValid(IReadOnlyList<ExperimentalKernelPlacement> proposed, IReadOnlyList<int> movedIndexes)
        {
            foreach (int movedIndex in movedIndexes)
            {
                if (movedIndex < 0 || movedIndex >= proposed.Count) return false;
                var p = proposed[movedIndex];
                var bb = KernelBoundsAt(p);
                if (bb.IsEmpty || bb.Left < -0.250001 || bb.Top < -0.250001 || bb.Bottom > height + 0.250001) return false;
                var others = proposed.Where((_, idx) => idx != movedIndex).ToList();
                if (options.KernelCandidateValidator!(p, others).IsInvalid) return false;
            }
            return true;
        }
        bool TryRigidNeighborhoodLeftCompaction(IReadOnlyList<int> groupIndexes, double step)
        {
            if (groupIndexes.Count == 0 || step <= 0.05 || !HasTime()) return false;

            var proposed = ClonePlacements(workingPlacements);
            foreach (int idx in groupIndexes)
            {
                if (idx < 0 || idx >= proposed.Count) return false;
                var p = proposed[idx];
                proposed[idx] = new ExperimentalKernelPlacement
                {
                    Piece = p.Piece,
                    OffsetX = p.OffsetX - step,
                    OffsetY = p.OffsetY,
                    RotationDeg = p.RotationDeg
                };
            }

            totalCorridorTests++;
            compactTests += groupIndexes.Count;
            if (KernelWidthLocal(proposed) > KernelWidthLocal(workingPlacements) + 0.250001) return false;
            if (!AllMovedPlacementsAreValid(proposed, groupIndexes)) return false;

            foreach (int idx in groupIndexes)
                workingPlacements[idx] = proposed[idx];

            totalCorridorMoves++;
            compactMoves += groupIndexes.Count;
            return true;
        }

        var widths = workingPlacements
            .Select(KernelBoundsAt)
            .Where(b => !b.IsEmpty)
            .Select(b => b.Width)
            .OrderBy(w => w)
            .ToList();
        double medianWidth = widths.Count == 0 ? 100d : widths[widths.Count / 2];
        double horizontalBase = Math.Max(6.0, Math.Min(160.0, medianWidth * 0.24));
        double[] horizontalSteps = {
            horizontalBase,
            Math.Max(4.0, horizontalBase * 0.5),
            Math.Max(2.0, horizontalBase * 0.25),
            1.0,
            0.5
        };
        double[] verticalSteps = {
            Math.Max(4.0, Math.Min(70.0, height * 0.045)),
            Math.Max(2.0, Math.Min(32.0, height * 0.022)),
            1.0
        };

        double compactMultiplier = Math.Sqrt(Math.Max(1, workingPlacements.Count) / 75.0);
        double corridorBand = Math.Max(180.0, Math.Min(900.0, height * 0.44));
        double groupBase = Math.Max(8.0, Math.Min(260.0, corridorBand * 0.32));
        double[] groupSteps = { groupBase, Math.Max(6.0, groupBase * 0.5), Math.Max(3.0, groupBase * 0.25), 1.0 };

        // Corridoi a bande verticali, scanditi da destra verso sinistra: ogni corridoio viene traslato rigidamente.
        int corridorCycles = Math.Max(1, Math.Min(3, (int)Math.Ceiling(compactMultiplier)));
        for (int corridorCycle = 0; corridorCycle < corridorCycles && HasTime(); corridorCycle++)
        {
            int corridorMovesThisCycle = 0;
            double currentWidth = KernelWidthLocal(workingPlacements);
            int bandCount = Math.Max(1, (int)Math.Ceiling(currentWidth / corridorBand));

            for (int bandIndex = bandCount - 1; bandIndex >= 0 && HasTime(); bandIndex--)
            {
                double left = bandIndex * corridorBand;
                double bandRight = Math.Min(currentWidth, left + corridorBand);

                var corridor = workingPlacements
                    .Select((p, idx) => new { Index = idx, Bounds = KernelBoundsAt(p) })
                    .Where(a => !a.Bounds.IsEmpty)
                    .Where(a => a.Bounds.Right > left && a.Bounds.Left < bandRight)
                    .OrderByDescending(a => a.Bounds.Left)
                    .Select(a => a.Index)
                    .ToList();

                if (corridor.Count == 0) continue;

                foreach (double step in groupSteps)
                {
                    if (!HasTime()) break;
                    if (TryRigidNeighborhoodLeftCompaction(corridor, step))
                    {
                        totalCorridorGroups++;
                        corridorMovesThisCycle++;
                        break;
                    }
                }
            }

            if (corridorMovesThisCycle == 0) break;
        }

        // Sweep per singolo pezzo: prima verso sinistra, poi verso il bordo verticale più vicino.
        int sweepCycles = Math.Max(1, Math.Min(4, (int)Math.Ceiling(2 * compactMultiplier)));
        for (int pass = 0; pass < sweepCycles && HasTime(); pass++)
        {
            int passMoves = 0;
            var ordered = workingPlacements
                .Select((p, idx) => new { Placement = p, Index = idx, Bounds = KernelBoundsAt(p) })
                .Where(a => !a.Bounds.IsEmpty)
                .OrderByDescending(a => a.Bounds.Left)
                .ThenByDescending(a => a.Bounds.Width * a.Bounds.Height)
                .ToList();

            foreach (var item in ordered)
            {
                if (!HasTime()) break;
                int idx = item.Index;
                if (idx < 0 || idx >= workingPlacements.Count) continue;

                var current = workingPlacements[idx];
                var currentBounds = KernelBoundsAt(current);
                if (currentBounds.IsEmpty) continue;

                foreach (double step in horizontalSteps)
                {
                    if (!HasTime()) break;
                    compactTests++;
                    var candidate = new ExperimentalKernelPlacement
                    {
                        Piece = current.Piece,
                        OffsetX = current.OffsetX - step,
                        OffsetY = current.OffsetY,
                        RotationDeg = current.RotationDeg
                    };

                    if (IsValidMovedPlacement(candidate, idx, out var candidateBounds) &&
                        candidateBounds.Right <= currentBounds.Right + 0.001)
                    {
                        workingPlacements[idx] = candidate;
                        compactMoves++;
                        passMoves++;
                        break;
                    }
                }

                if (!HasTime()) break;

                current = workingPlacements[idx];
                currentBounds = KernelBoundsAt(current);
                double currentTop = Math.Max(0, currentBounds.Top);
                double currentBottom = Math.Max(0, height - currentBounds.Bottom);
                int preferredDir = currentTop <= currentBottom ? -1 : 1;

                foreach (double step in verticalSteps)
                {
                    if (!HasTime()) break;
                    compactTests++;
                    var candidate = new ExperimentalKernelPlacement
                    {
                        Piece = current.Piece,
                        OffsetX = current.OffsetX,
                        OffsetY = current.OffsetY + preferredDir * step,
                        RotationDeg = current.RotationDeg
                    };

                    if (!IsValidMovedPlacement(candidate, idx, out var candidateBounds))
                        continue;
                    if (candidateBounds.Right > KernelWidthLocal(workingPlacements) + 0.250001)
                        continue;

                    workingPlacements[idx] = candidate;
                    compactMoves++;
                    verticalMoves++;
                    passMoves++;
                    break;
                }
            }

            compactCycles++;
            if (passMoves == 0) break;
        }

        double afterWidth = KernelWidthLocal(workingPlacements);
        var afterOccupancy = KernelOccupancyLocal(workingPlacements);
        double safeSavings = Math.Max(0, beforeWidth - afterWidth);
        bool compactResultIsValid = safeSavings > 0.05 && afterWidth + 0.05 < beforeWidth;

        compactedPlacements = workingPlacements;
        compactSummary = $"PATCH 592 ANYTIME COMPLETE COMPACTION: attempted=si, source={sourceName}, " +
                         $"complete-candidates=1, first-complete-ms={fastV3Pilot.FirstCompleteMilliseconds:0.###}, " +
                         $"budget={compactBudgetSeconds:0.###}s, tempo={compactWatch.Elapsed.TotalSeconds:0.###}s, " +
                         $"compact-cycles={compactCycles}, compact-tests={compactTests}, compact-moves={compactMoves}, " +
                         $"compact-corridor-tests={totalCorridorTests}, compact-corridor-moves={totalCorridorMoves}, compact-corridor-groups={totalCorridorGroups}, compact-vertical={verticalMoves}, compact-gain={safeSavings:0.###}, " +
                         $"L={beforeWidth:0.###}->{afterWidth:0.###} mm, fillY={beforeOccupancy.VerticalFill*100:0.#}%->{afterOccupancy.VerticalFill*100:0.#}%, " +
                         $"density={beforeOccupancy.BandDensity*100:0.#}%->{afterOccupancy.BandDensity*100:0.#}%, " +
                         $"hard-valid={(compactResultIsValid ? "si" : "non-promosso")}.";

        return compactResultIsValid;
    }

}
