/*
 * Narrows a ranked pool of raw placement candidates to a tiered shortlist, tests that shortlist
 * against the placement kernel in capped rounds, and runs a time-boxed shake repack over
 * placements already committed. BuildTieredShortlist and TryValidateShortlist share a
 * ShortlistSearchState passed by ref: orderedRaw feeds the shortlist, testedKeys remembers which
 * placements were already tested, and the best fields receive the first accepted entry.
 * RunShakeRepack records the right edge, vertical fill and density before and after. Between those
 * measurements it nudges each placement through TryValidateShakeMove and ReplacePlacedAt, which
 * keep the placed list and boundsByPlacement in step. IsShakeTimeUp ends the work on whichever of
 * three clocks runs out first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Diagnostics;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        private sealed partial class CreaLikeSearchContext
        {
            /// <summary>
            /// Each tier takes the top entries of one kind from orderedRaw, in tier order, with a
            /// floor on its count. For nominalSize 24 the caps are macro-fill 6, macro 4, cavity 8,
            /// frontier 5, bottom 2, top 2, skeleton 3 and new 1. Tiers overlap, since every
            /// macro-fill entry also starts with "macro". The caps are not limited by nominalSize,
            /// so the tiers alone can push the list past it. The bottom and top matches are
            /// case-sensitive; the cavity and frontier matches are not.
            /// </summary>
            internal List<ValueTuple<ExperimentalKernelPlacement, IsoPiece, Rect, string, double>> BuildTieredShortlist(int nominalSize, ref ShortlistSearchState search)
            {
                ShortlistCollector collector;
                collector.result = new List<ValueTuple<ExperimentalKernelPlacement, IsoPiece, Rect, string, double>>();
                collector.seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var tier in new[]
                {
                    search.orderedRaw.Where(c => c.Item4.StartsWith("macro-fill", StringComparison.Ordinal)).Take(Math.Max(6, nominalSize / 4)),
                    search.orderedRaw.Where(c => c.Item4.StartsWith("macro", StringComparison.Ordinal)).Take(Math.Max(4, nominalSize / 6)),
                    search.orderedRaw.Where(c => c.Item4.IndexOf("cavity", StringComparison.OrdinalIgnoreCase) >= 0).Take(Math.Max(8, nominalSize / 3)),
                    search.orderedRaw.Where(c => c.Item4.IndexOf("frontier", StringComparison.OrdinalIgnoreCase) >= 0).Take(Math.Max(5, nominalSize / 5)),
                    search.orderedRaw.Where(c => c.Item4.Contains("bottom", StringComparison.Ordinal)).Take(Math.Max(2, nominalSize / 14)),
                    search.orderedRaw.Where(c => c.Item4.Contains("top", StringComparison.Ordinal)).Take(Math.Max(2, nominalSize / 14)),
                    search.orderedRaw.Where(c => c.Item4.StartsWith("skeleton", StringComparison.Ordinal)).Take(Math.Max(3, nominalSize / 10)),
                    search.orderedRaw.Where(c => c.Item4.StartsWith("new", StringComparison.Ordinal)).Take(Math.Max(1, nominalSize / 18)),
                })
                {
                    foreach (var entry in tier)
                    {
                        // The collector is passed by ref, so its result list and seen set carry
                        // over from one tier to the next and into the top-up loop below.
                        AddUniqueShortlistEntry(entry, ref collector);
                    }
                }
                // Tops the list up from the best-ranked raw entries until it holds nominalSize. If
                // the tiers already reached that size, nothing is added.
                foreach (var entry in search.orderedRaw)
                {
                    if (collector.result.Count >= nominalSize)
                    {
                        break;
                    }
                    AddUniqueShortlistEntry(entry, ref collector);
                }
                // Adds to a running total across calls, counting every cavity-kind entry in this
                // shortlist, including any that came in through the top-up.
                cavityShortlistReserved += collector.result.Count(c => c.Item4.IndexOf("cavity", StringComparison.OrdinalIgnoreCase) >= 0);
                return collector.result;
            }

            /// <summary>
            /// Walks the shortlist in order, and the first entry whose bounds can be created wins
            /// and is written into the search state. It returns false when the placement budget
            /// expires, when perRoundKernelLimit new tests have been made, or when the list runs
            /// out.
            /// </summary>
            internal bool TryValidateShortlist(List<ValueTuple<ExperimentalKernelPlacement, IsoPiece, Rect, string, double>> shortlist, int perRoundKernelLimit, ref ShortlistSearchState search)
            {
                int kernelThisRound = 0;
                foreach (var entry in shortlist)
                {
                    if (IsPlacementBudgetExpired())
                    {
                        break;
                    }
                    if (kernelThisRound >= perRoundKernelLimit)
                    {
                        break;
                    }
                    var placement = entry.Item1;
                    var piece = entry.Item2;
                    // The key rounds rotation and offsets to three decimals with invariant
                    // formatting. Placements that differ by less than that therefore count as one.
                    string key = piece.Name
                        + "|" + placement.RotationDeg.ToString("0.###", CultureInfo.InvariantCulture)
                        + "|" + placement.OffsetX.ToString("0.###", CultureInfo.InvariantCulture)
                        + "|" + placement.OffsetY.ToString("0.###", CultureInfo.InvariantCulture);
                    Rect candidateBounds;
                    // testedKeys lives in the search state, so a key tested in an earlier round is
                    // skipped here. Skipped keys do not use up this round's kernel limit.
                    if (search.testedKeys.Add(key))
                    {
                        int h = shortlistKernelTests;
                        shortlistKernelTests = h + 1;
                        kernelThisRound++;
                        if (TryCreateCandidateBounds(placement, out candidateBounds))
                        {
                            h = validCandidates;
                            validCandidates = h + 1;
                            search.bestPlacement = placement;
                            search.bestBounds = candidateBounds;
                            search.bestKind = entry.Item4;
                            search.bestScore = entry.Item5;
                            search.bestPiece = piece;
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Splits the used length, from 0 to the rightmost placed edge, into vertical slices.
            /// Fill is the share of sheet height covered by merged bounds in each slice; density is
            /// bounding-box area over slice area. Each is clamped to 0..1 and averaged over all
            /// slices. For example, height 1000 gives sliceW 440, and right 1000 then gives three
            /// slices of 440, 440 and 120.
            /// </summary>
            internal ValueTuple<double, double> MeasureVerticalFillAndDensity()
            {
                double right = GetPlacedRight();
                if (right <= 1d || context.height <= 1d || placed.Count == 0)
                {
                    return new ValueTuple<double, double>(0d, 0d);
                }
                // Slice width is 44% of sheet height, clamped to between 120 and 900.
                double sliceW = Math.Max(120d, Math.Min(900d, context.height * 0.44));
                int slices = Math.Max(1, (int)Math.Ceiling(right / sliceW));
                double fillSum = 0d;
                double densitySum = 0d;
                for (int s = 0; s < slices; s++)
                {
                    double x0 = s * sliceW;
                    double x1 = Math.Min(right, x0 + sliceW);
                    // A slice of 1 unit or narrower adds nothing to the sums but still counts in
                    // the final divisor.
                    if (x1 <= x0 + 1d)
                    {
                        continue;
                    }
                    var depthIntervals = new List<ValueTuple<double, double>>();
                    double area = 0d;
                    foreach (var placement in placed)
                    {
                        Rect bounds = context.PlacementBounds(placement);
                        if (bounds.IsEmpty)
                        {
                            continue;
                        }
                        double xOverlap = ComputeHorizontalOverlap654(bounds, new Rect(x0, 0d, x1 - x0, context.height));
                        // Placements that overlap the slice horizontally by 0.25 or less are
                        // ignored.
                        if (xOverlap <= 0.25)
                        {
                            continue;
                        }
                        double top = Math.Max(0d, bounds.Top);
                        double bottom = Math.Min(context.height, bounds.Bottom);
                        if (bottom > top + 0.25)
                        {
                            depthIntervals.Add(new ValueTuple<double, double>(top, bottom));
                        }
                        // Area is added even when the vertical span was too short to become an
                        // interval. Overlapping bounds are counted twice, so density can reach the
                        // clamp at 1.
                        area += xOverlap * Math.Max(0d, bottom - top);
                    }
                    double depth = 0d;
                    if (depthIntervals.Count > 0)
                    {
                        // Sorts the spans by top, then merges any span starting within 0.5 of the
                        // current end. Spans (0,100), (100.3,200) and (250,300) give a depth of
                        // 200 + 50 = 250.
                        depthIntervals = depthIntervals.OrderBy(i => i.Item1).ThenBy(i => i.Item2).ToList();
                        double start = depthIntervals[0].Item1, end = depthIntervals[0].Item2;
                        for (int i = 1; i < depthIntervals.Count; i++)
                        {
                            var next = depthIntervals[i];
                            if (next.Item1 <= end + 0.5)
                            {
                                end = Math.Max(end, next.Item2);
                            }
                            else
                            {
                                depth += Math.Max(0d, end - start);
                                start = next.Item1;
                                end = next.Item2;
                            }
                        }
                        depth += Math.Max(0d, end - start);
                    }
                    fillSum += Math.Max(0d, Math.Min(1d, depth / context.height));
                    densitySum += Math.Max(0d, Math.Min(1d, area / ((x1 - x0) * context.height)));
                }
                return new ValueTuple<double, double>(fillSum / slices, densitySum / slices);
            }

            /// <summary>
            /// Rejects candidates with empty bounds or bounds more than 0.25 outside the top,
            /// bottom or left sheet edge, with no right-edge check. Survivors are checked by the
            /// kernel validator against every other placement, leaving out the one at replaceIndex
            /// that is being moved.
            /// </summary>
            internal bool TryValidateShakeMove(ExperimentalKernelPlacement candidate, int replaceIndex, out Rect candidateBounds)
            {
                candidateBounds = context.PlacementBounds(candidate);
                if (candidateBounds.IsEmpty
                    || candidateBounds.Top < -0.250001
                    || candidateBounds.Bottom > context.height + 0.250001
                    || candidateBounds.Left < -0.250001)
                {
                    return false;
                }

                // shakeTests counts only candidates that reached the validator.
                int h = shakeTests;
                shakeTests = h + 1;
                var others = placed.Where((placement, index) => index != replaceIndex).ToList();
                var status = context.options.KernelCandidateValidator(candidate, others);
                return !status.IsInvalid;
            }

            /// <summary>
            /// Swaps the placement in place, so the indices and count of placed stay the same. It
            /// also re-keys boundsByPlacement so the old placement's bounds do not linger.
            /// </summary>
            internal bool ReplacePlacedAt(int index, ExperimentalKernelPlacement candidate, Rect candidateBounds)
            {
                if (index < 0 || index >= placed.Count)
                {
                    return false;
                }
                var old = placed[index];
                placed[index] = candidate;
                boundsByPlacement.Remove(old);
                boundsByPlacement[candidate] = candidateBounds;
                return true;
            }

            // Bounded shake repack: nudges committed placements left, then
            // vertically, keeping only moves the kernel's validator accepts.
            internal void RunShakeRepack()
            {
                // Shake needs more than one placement, both kernel callbacks, and a budget above
                // 0.25 seconds.
                ShakeBudget shakeState = default;
                if (placed.Count <= 1
                    || context.options.KernelCandidateValidator == null
                    || context.options.KernelPlacementBoundsProvider == null
                    || budgetSeconds <= 0.25)
                {
                    return;
                }
                // At least 35% of the pieces must be placed before shaking is tried.
                double placedRatio = context.pieces.Count <= 0 ? 0.0 : (double)placed.Count / context.pieces.Count;
                if (placedRatio < 0.35)
                {
                    return;
                }

                double remaining = Math.Max(0d, budgetSeconds - localWatch.Elapsed.TotalSeconds);
                double globalRemaining = Math.Max(0d, context.normalSearchDeadlineSeconds - context.stopwatch.Elapsed.TotalSeconds);
                // The shake budget is the smallest of: the local time left, 12% of the global time
                // left, and 16% of budgetSeconds with a floor of 0.30. For example, budget 5 with
                // 2 elapsed and 10 seconds left globally gives min(3, min(1.2, 0.8)) = 0.8.
                shakeState.shakeBudgetSeconds = Math.Min(remaining, Math.Min(globalRemaining * 0.12, Math.Max(0.30, budgetSeconds * 0.16)));
                if (shakeState.shakeBudgetSeconds <= 0.08)
                {
                    return;
                }

                shakeState.shakeWatch = Stopwatch.StartNew();
                // The median of metric depths above 1 sets the step size, defaulting to 100. The
                // unit step is 30% of that, clamped to 8..180, so a median of 200 gives x steps of
                // 60, 30, 15, 1 and 0.5.
                var depths = metrics.Values.Select(m => m.Item2).Where(v => v > 1.0).OrderBy(v => v).ToList();
                double nominalLength = depths.Count == 0 ? 100.0 : depths[depths.Count / 2];
                double unitStep = Math.Max(8.0, Math.Min(180.0, nominalLength * 0.30));
                var xSteps = new[] { unitStep, Math.Max(4.0, unitStep * 0.5), Math.Max(2.0, unitStep * 0.25), 1.0, 0.5 };
                // The y steps scale with sheet height. Height 1000 gives 60, 30 and 1.
                var ySteps = new[] { Math.Max(5.0, Math.Min(80.0, context.height * 0.06)), Math.Max(2.0, Math.Min(40.0, context.height * 0.03)), 1.0 };

                double rightBefore = GetPlacedRight();
                var squeezeBefore = MeasureVerticalFillAndDensity();
                shakeRightBefore = rightBefore;
                shakeFillBefore = squeezeBefore.Item1;
                shakeDensityBefore = squeezeBefore.Item2;
                // Two passes run when at least 70% of pieces are placed. A pass with no moves ends
                // the loop early.
                int passes = placedRatio >= 0.7 ? 2 : 1;
                for (int passIndex = 0; passIndex < passes; passIndex++)
                {
                    if (IsShakeTimeUp(ref shakeState))
                    {
                        break;
                    }
                    int movedThisPass = 0;
                    // Rightmost placements first.
                    var ordered = placed
                        .Select((pl, i) => new { Placement = pl, Index = i, Bounds = context.PlacementBounds(pl) })
                        .Where(x => x.Bounds.IsEmpty == false)
                        .OrderByDescending(x => x.Bounds.Left)
                        .ThenByDescending(x => x.Bounds.Right)
                        .ToList();

                    foreach (var current in ordered)
                    {
                        if (IsShakeTimeUp(ref shakeState))
                        {
                            break;
                        }
                        int idx = current.Index;
                        if (idx < 0 || idx >= placed.Count)
                        {
                            continue;
                        }
                        var placement = placed[idx];
                        Rect beforeBounds = context.PlacementBounds(placement);
                        if (beforeBounds.IsEmpty)
                        {
                            continue;
                        }

                        // X-only shake: largest left step first, the first
                        // accepted step wins.
                        foreach (double dx in xSteps)
                        {
                            if (IsShakeTimeUp(ref shakeState))
                            {
                                break;
                            }
                            var candidate = new ExperimentalKernelPlacement
                            {
                                Piece = placement.Piece,
                                OffsetX = placement.OffsetX - dx,
                                OffsetY = placement.OffsetY,
                                RotationDeg = placement.RotationDeg
                            };
                            Rect candidateBounds;
                            if (!TryValidateShakeMove(candidate, idx, out candidateBounds))
                            {
                                continue;
                            }
                            // Rejects a left move whose right edge would end up past the old right
                            // edge.
                            if (candidateBounds.Right > beforeBounds.Right + 0.001)
                            {
                                continue;
                            }
                            if (ReplacePlacedAt(idx, candidate, candidateBounds))
                            {
                                int h2 = shakeMoves;
                                shakeMoves = h2 + 1;
                                movedThisPass++;
                            }
                            // Only one x move is made per placement per pass. A valid step stops
                            // the search even if the replace reported failure.
                            break;
                        }

                        if (IsShakeTimeUp(ref shakeState))
                        {
                            break;
                        }

                        // Y-only shake toward the nearer sheet edge.
                        placement = placed[idx];
                        beforeBounds = context.PlacementBounds(placement);
                        double topGap = Math.Max(0d, beforeBounds.Top);
                        double bottomGap = Math.Max(0d, context.height - beforeBounds.Bottom);
                        // A tie between the two gaps moves the piece upward, toward the top edge.
                        int yDirection = topGap <= bottomGap ? -1 : 1;
                        foreach (double rawStep in ySteps)
                        {
                            if (IsShakeTimeUp(ref shakeState))
                            {
                                break;
                            }
                            double dy = yDirection * rawStep;
                            var candidate = new ExperimentalKernelPlacement
                            {
                                Piece = placement.Piece,
                                OffsetX = placement.OffsetX,
                                OffsetY = placement.OffsetY + dy,
                                RotationDeg = placement.RotationDeg
                            };
                            Rect candidateBounds;
                            if (!TryValidateShakeMove(candidate, idx, out candidateBounds))
                            {
                                continue;
                            }
                            // A vertical move may not push this piece more than 0.25 past the
                            // current rightmost edge of all placements.
                            if (candidateBounds.Right > GetPlacedRight() + 0.250001)
                            {
                                continue;
                            }
                            if (ReplacePlacedAt(idx, candidate, candidateBounds))
                            {
                                int h2 = shakeMoves;
                                shakeMoves = h2 + 1;
                                h2 = shakeVerticalMoves;
                                shakeVerticalMoves = h2 + 1;
                                movedThisPass++;
                            }
                            break;
                        }
                    }

                    // shakePasses counts every pass that finished its loop, including the last one
                    // without moves.
                    int h = shakePasses;
                    shakePasses = h + 1;
                    if (movedThisPass == 0)
                    {
                        break;
                    }
                }

                shakeRightAfter = GetPlacedRight();
                var squeezeAfter = MeasureVerticalFillAndDensity();
                shakeFillAfter = squeezeAfter.Item1;
                shakeDensityAfter = squeezeAfter.Item2;
                // shakeGain is how far the right edge moved left, and never goes negative.
                shakeGain = Math.Max(0d, shakeRightBefore - shakeRightAfter);
            }

            /// <summary>
            /// Time is up when the shake's own budget, the local placement budget, or the global
            /// normal-search deadline runs out.
            /// </summary>
            internal bool IsShakeTimeUp(ref ShakeBudget shake)
            {
                return shake.shakeWatch.Elapsed.TotalSeconds >= shake.shakeBudgetSeconds
                    || localWatch.Elapsed.TotalSeconds >= budgetSeconds
                    || context.IsNormalSearchTimeUp();
            }
        }
    }
}
