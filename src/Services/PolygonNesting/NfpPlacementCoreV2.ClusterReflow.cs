/*
 * Searches for new positions for one already-placed piece during cluster reflow. It checks them
 * against a fixed set of other placements and stays inside time and test budgets. For each allowed
 * rotation it builds candidate positions at the strip corners, at the original spot, and in
 * contact with each fixed piece. It snaps those positions to a 0.1 grid, ranks them, and checks
 * each one with an exact validity kernel behind a per-call cache and a cache shared through
 * ClusterReflowState. Valid positions are slid left step by step, then deduplicated and trimmed to
 * the beam width, and counters on summary record every stage. Small helpers below read bounds of
 * summary.Placements and measure the occupied width.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
    private sealed partial class ControlledPlacementContext
    {
        /// <summary>
        /// Returns false once the time since state.clusterStartedUtc reaches
        /// maximumClusterMilliseconds, and sets ClusterTimeBoxHit when it does. It also returns
        /// false once ClusterReflowTests reaches maximumClusterTests. Every call refreshes
        /// ClusterElapsedMs as a side effect, whichever way it returns.
        /// </summary>
        internal bool WithinClusterBudget(ref ClusterReflowState state)
        {
            // A negative span, such as after a clock adjustment, is clamped to zero so the time
            // box is never hit early by a negative value.
            var elapsed = (int)Math.Max(0.0, (DateTime.UtcNow - state.clusterStartedUtc).TotalMilliseconds);
            summary.ClusterElapsedMs = elapsed;
            if (elapsed >= state.maximumClusterMilliseconds)
            {
                summary.ClusterTimeBoxHit = true;
                return false;
            }

            return summary.ClusterReflowTests < state.maximumClusterTests;
        }

        /// <summary>
        /// Returns at most max(1, beamWidth) placements and an empty list when the piece has no
        /// matching group. Testing is limited three ways: by the shared cluster budget, by
        /// absoluteTestCeiling on the running total, and by localBudget on the tests made by this
        /// call alone.
        /// </summary>
        internal List<ExperimentalKernelPlacement> FindReflowCandidates(
            ExperimentalKernelPlacement original,
            IReadOnlyList<ExperimentalKernelPlacement> fixedPlacements,
            int beamWidth,
            int localBudget,
            int absoluteTestCeiling,
            bool secondStage,
            bool currentRotationOnly,
            double stripRightLimit,
            ref ClusterReflowState state)
        {
            // This snapshot lets localBudget count only the tests made by this call, not earlier
            // ones recorded in summary.
            var localStart = summary.ClusterReflowTests;
            var candidates = new List<ExperimentalKernelPlacement>();
            var originalBounds = boundsProvider(original);
            var group = groups.FirstOrDefault(g => ReferenceEquals(g.Piece, original.Piece));
            if (group is null)
            {
                return candidates;
            }

            // Lives only for this call, mapping a BoundsKey to whether that position was valid
            // (true means valid).
            var exactValidityCache = new Dictionary<(long X, long Y, long R), bool>();
            // Bounds of fixed pieces are computed once here and reused by the neighbour filter in
            // every IsInvalid call.
            var fixedBounds = new Rect[fixedPlacements.Count];
            for (var f = 0; f < fixedPlacements.Count; f++)
            {
                fixedBounds[f] = boundsProvider(fixedPlacements[f]);
            }

            // One reusable index buffer, cleared at the start of each check.
            var clusterNeighbourIndexes = new List<int>(Math.Min(fixedPlacements.Count, 8));

            // A test may run only while all three budgets allow it.
            bool CanTest(ref ClusterReflowState s)
            {
                return WithinClusterBudget(ref s)
                       && summary.ClusterReflowTests < absoluteTestCeiling
                       && summary.ClusterReflowTests - localStart < localBudget;
            }

            // Tries the local cache first, then filters neighbours, then tries the shared global
            // cache, and only then calls the kernel. A local miss counts as a test even if the
            // global cache or the no-neighbour shortcut then answers it, so those answers still
            // use up budget.
            bool IsInvalid(ExperimentalKernelPlacement placement, Rect bounds, ref ClusterReflowState s)
            {
                var key = BoundsKey(placement, bounds);
                if (exactValidityCache.TryGetValue(key, out var cachedValid))
                {
                    summary.ClusterDuplicateChecksSkipped++;
                    return !cachedValid;
                }

                summary.ClusterReflowTests++;
                summary.ClusterExactChecks++;
                IReadOnlyList<ExperimentalKernelPlacement> selectedPlacements = fixedPlacements;
                // With no fixed pieces or empty bounds, no filtering happens and every fixed
                // placement is passed on.
                if (fixedPlacements.Count > 0 && !bounds.IsEmpty)
                {
                    clusterNeighbourIndexes.Clear();
                    summary.ClusterKernelOriginalPlacementRefs += fixedPlacements.Count;
                    for (var m = 0; m < fixedPlacements.Count; m++)
                    {
                        var other = fixedBounds[m];
                        // Boxes within 0.250001 of each other count as neighbours. For example,
                        // Right 100 against a fixed Left of 100.2 passes, because 100.250001 >=
                        // 100.2.
                        if (bounds.Right + 0.250001 >= other.Left
                            && bounds.Left - 0.250001 <= other.Right
                            && bounds.Bottom + 0.250001 >= other.Top
                            && bounds.Top - 0.250001 <= other.Bottom)
                        {
                            clusterNeighbourIndexes.Add(m);
                        }
                    }

                    summary.ClusterKernelFilteredPlacementRefs += clusterNeighbourIndexes.Count;
                    // With no nearby piece the position is taken as valid without calling the
                    // kernel. The result is stored only in the local cache, not the global one.
                    if (clusterNeighbourIndexes.Count == 0)
                    {
                        summary.ClusterKernelNoNeighbourSkips++;
                        exactValidityCache[key] = true;
                        return false;
                    }

                    // A subset array is built only when filtering removed something; otherwise the
                    // original list is passed unchanged.
                    if (clusterNeighbourIndexes.Count < fixedPlacements.Count)
                    {
                        var neighbourBuffer = new ExperimentalKernelPlacement[clusterNeighbourIndexes.Count];
                        for (var n = 0; n < clusterNeighbourIndexes.Count; n++)
                        {
                            neighbourBuffer[n] = fixedPlacements[clusterNeighbourIndexes[n]];
                        }

                        selectedPlacements = neighbourBuffer;
                        summary.ClusterKernelNeighbourBuffers++;
                    }
                }

                var neighbourCount = selectedPlacements.Count;
                // The key includes the selected neighbours, so the same position checked against a
                // different neighbour set gets its own entry.
                var globalKey = BuildPlacementCacheKey(placement, bounds, selectedPlacements);
                if (s.clusterGlobalExactCache.TryGetValue(globalKey, out var globalValid))
                {
                    summary.ClusterGlobalExactCacheHits++;
                    // Copying the result into the local cache makes later repeats in this call
                    // count as duplicate skips.
                    exactValidityCache[key] = globalValid;
                    return !globalValid;
                }

                summary.ClusterGlobalExactCacheMisses++;
                var kernelStarted = Stopwatch.GetTimestamp();
                var invalid = kernelValidator(placement, selectedPlacements).IsInvalid;
                var kernelTicks = Stopwatch.GetTimestamp() - kernelStarted;
                s.clusterKernelTicks += kernelTicks;
                // Converts ticks to whole milliseconds, truncating. For example, 25,000 ticks at a
                // frequency of 10,000,000 gives 2.5, stored as 2. Calls shorter than 1 ms add 0 to
                // the elapsed counters but still add to the call counts.
                var kernelMs = (long)(kernelTicks * 1000d / Stopwatch.Frequency);
                // A neighbour count of zero also lands in the one-neighbour bucket.
                if (neighbourCount <= 1)
                {
                    summary.ClusterKernelOneNeighbourCalls++;
                    summary.ClusterKernelOneNeighbourElapsedMs += kernelMs;
                }
                else if (neighbourCount == 2)
                {
                    summary.ClusterKernelTwoNeighbourCalls++;
                    summary.ClusterKernelTwoNeighbourElapsedMs += kernelMs;
                }
                else if (neighbourCount == 3)
                {
                    summary.ClusterKernelThreeNeighbourCalls++;
                    summary.ClusterKernelThreeNeighbourElapsedMs += kernelMs;
                }
                else
                {
                    summary.ClusterKernelFourPlusNeighbourCalls++;
                    summary.ClusterKernelFourPlusNeighbourElapsedMs += kernelMs;
                }

                // Both caches store validity, so the stored value is the inverse of the returned
                // one.
                exactValidityCache[key] = !invalid;
                s.clusterGlobalExactCache[globalKey] = !invalid;
                return invalid;
            }

            IEnumerable<PreparedPolygon> variants = group.Variants;
            // Keeps only variants whose normalised rotation is within 0.01 degrees of the current
            // one. If none match, all variants are tried.
            if (currentRotationOnly)
            {
                summary.ClusterCurrentRotationFirstStageCalls++;
                var currentRotation = NormalizeRotation(original.RotationDeg);
                var sameRotation = group.Variants
                    .Where(v => Math.Abs(NormalizeRotation(v.RotationDeg) - currentRotation) < 0.01)
                    .ToList();
                if (sameRotation.Count > 0)
                {
                    summary.ClusterVariantsSkippedByStage += Math.Max(0, group.Variants.Count - sameRotation.Count);
                    variants = sameRotation;
                }
            }

            foreach (var variant in variants)
            {
                if (!CanTest(ref state))
                {
                    break;
                }

                summary.ClusterReflowVariants++;
                var generationStarted = Stopwatch.GetTimestamp();
                // Keeps the original offsets so its box gives this rotation's size and serves as
                // the reference for moving to a target corner.
                var rotated = new ExperimentalKernelPlacement
                {
                    Piece = original.Piece,
                    OffsetX = original.OffsetX,
                    OffsetY = original.OffsetY,
                    RotationDeg = variant.RotationDeg
                };
                var rotatedBounds = boundsProvider(rotated);
                // Largest top-left corner that keeps the box inside stripRightLimit by areaHeight.
                // A piece wider than the limit gets 0.
                var maxLeft = Math.Max(0.0, stripRightLimit - rotatedBounds.Width);
                var maxTop = Math.Max(0.0, areaHeight - rotatedBounds.Height);
                var rawCandidates = new List<(double Left, double Top)>
                {
                    (0.0, 0.0),
                    (0.0, maxTop),
                    (Math.Max(0.0, Math.Min(maxLeft, originalBounds.Left)), Math.Max(0.0, Math.Min(maxTop, originalBounds.Top))),
                    (maxLeft, 0.0),
                    (maxLeft, maxTop)
                };
                // Adds eight contact positions per fixed piece: beside it on the left or right,
                // aligned top, bottom or centre, plus directly above or below it at its left edge.
                // For example, with other Top 10, Height 40 and this height 20, the centred top is
                // 10 + (40 - 20) / 2 = 20.
                foreach (var other in fixedPlacements)
                {
                    var otherBounds = boundsProvider(other);
                    var leftOf = otherBounds.Left - rotatedBounds.Width;
                    var rightOf = otherBounds.Right;
                    var alignTop = otherBounds.Top;
                    var alignBottom = otherBounds.Bottom - rotatedBounds.Height;
                    var alignCentre = otherBounds.Top + (otherBounds.Height - rotatedBounds.Height) * 0.5;
                    rawCandidates.Add((leftOf, alignTop));
                    rawCandidates.Add((leftOf, alignBottom));
                    rawCandidates.Add((leftOf, alignCentre));
                    rawCandidates.Add((rightOf, alignTop));
                    rawCandidates.Add((rightOf, alignBottom));
                    rawCandidates.Add((rightOf, alignCentre));
                    rawCandidates.Add((otherBounds.Left, otherBounds.Top - rotatedBounds.Height));
                    rawCandidates.Add((otherBounds.Left, otherBounds.Bottom));
                }

                summary.ClusterCandidatesRaw += rawCandidates.Count;
                summary.ClusterDirectContactCandidates += rawCandidates.Count;
                state.clusterGenerationTicks += Stopwatch.GetTimestamp() - generationStarted;

                var rankingStarted = Stopwatch.GetTimestamp();
                // Snaps each position to 0.1, clamps it into range and removes exact duplicates.
                // The score favours small left values and lightly penalises vertical distance from
                // the original. For example, left 12.3 and top 40 against an original top of 30
                // scores 12.3 + 0.02 × 10 = 12.5.
                var scored = rawCandidates
                    .Select(c => new
                    {
                        Left = Math.Max(0.0, Math.Min(maxLeft, Math.Round(c.Left * 10.0) / 10.0)),
                        Top = Math.Max(0.0, Math.Min(maxTop, Math.Round(c.Top * 10.0) / 10.0))
                    })
                    .Distinct()
                    .Select(c => new
                    {
                        c.Left,
                        c.Top,
                        Score = c.Left + 0.02 * Math.Abs(c.Top - originalBounds.Top)
                    })
                    .ToList();

                var ranked = new List<(double Left, double Top, double Score)>();

                // Re-snaps the point and rejects it if an existing entry lies within 0.049 on both
                // axes, meaning the same 0.1 cell. The first score added for a cell is kept.
                void AddRanked(double left, double top, double score)
                {
                    left = Math.Max(0.0, Math.Min(maxLeft, Math.Round(left * 10.0) / 10.0));
                    top = Math.Max(0.0, Math.Min(maxTop, Math.Round(top * 10.0) / 10.0));
                    if (ranked.Any(r => Math.Abs(r.Left - left) < 0.049 && Math.Abs(r.Top - top) < 0.049))
                    {
                        return;
                    }

                    ranked.Add((left, top, score));
                }

                var originalLeft = Math.Max(0.0, Math.Min(maxLeft, originalBounds.Left));
                var originalTop = Math.Max(0.0, Math.Min(maxTop, originalBounds.Top));
                // These fixed negative scores make the original position sort first and the four
                // corners follow in this order after the final sort. They are added whatever the
                // rank limit is.
                AddRanked(originalLeft, originalTop, -1e6);
                AddRanked(0.0, 0.0, -900000.0);
                AddRanked(0.0, maxTop, -899999.0);
                AddRanked(maxLeft, 0.0, -899998.0);
                AddRanked(maxLeft, maxTop, -899997.0);

                // Splits [0, maxLeft] into six bands and takes up to three best-scored points from
                // each, so ranked positions spread across the width. For example, maxLeft 300
                // gives bands of about 50. The last band reaches QuantizationMm past maxLeft so
                // that maxLeft itself is included.
                var bandWidth = Math.Max(1.0, (maxLeft + 0.001) / 6.0);
                for (var band = 0; band < 6 && ranked.Count < state.activeMaximumRankedCandidates; band++)
                {
                    var from = band * bandWidth;
                    var to = band == 5 ? maxLeft + QuantizationMm : (band + 1) * bandWidth;
                    foreach (var candidate in scored
                                 .Where(c => c.Left >= from - 0.001 && c.Left < to + 0.001)
                                 .OrderBy(c => c.Score)
                                 .ThenBy(c => c.Top)
                                 .Take(3))
                    {
                        AddRanked(candidate.Left, candidate.Top, candidate.Score);
                        if (ranked.Count >= state.activeMaximumRankedCandidates)
                        {
                            break;
                        }
                    }
                }

                // Any slots left after banding are filled in global score order.
                foreach (var candidate in scored.OrderBy(c => c.Score).ThenBy(c => c.Left))
                {
                    if (ranked.Count >= state.activeMaximumRankedCandidates)
                    {
                        break;
                    }

                    AddRanked(candidate.Left, candidate.Top, candidate.Score);
                }

                // Truncation happens here, so any excess from the always-added seeds is cut after
                // sorting.
                ranked = ranked
                    .OrderBy(r => r.Score)
                    .ThenBy(r => r.Top)
                    .ThenBy(r => r.Left)
                    .Take(state.activeMaximumRankedCandidates)
                    .ToList();
                summary.ClusterCandidatesRanked += ranked.Count;
                // Compares the raw count, taken before deduplication, with the ranked count, so
                // duplicates count as pruned too.
                summary.ClusterPrunedByScore += Math.Max(0, rawCandidates.Count - ranked.Count);
                summary.ClusterReflowYLevels += ranked.Select(r => r.Top).Distinct().Count();
                state.clusterRankingTicks += Stopwatch.GetTimestamp() - rankingStarted;

                foreach (var (left, top, _) in ranked)
                {
                    if (!CanTest(ref state))
                    {
                        break;
                    }

                    // Shifts the offsets by the distance from the rotated box's corner to the
                    // target left and top.
                    var moved = new ExperimentalKernelPlacement
                    {
                        Piece = rotated.Piece,
                        OffsetX = rotated.OffsetX + left - rotatedBounds.Left,
                        OffsetY = rotated.OffsetY + top - rotatedBounds.Top,
                        RotationDeg = rotated.RotationDeg
                    };
                    var movedBounds = boundsProvider(moved);
                    // The cheap range check with a 0.25 tolerance runs first, and short-circuiting
                    // means the kernel only sees positions that pass it.
                    if (movedBounds.Left < -0.250001
                        || movedBounds.Top < -0.250001
                        || movedBounds.Right > stripRightLimit + 0.250001
                        || movedBounds.Bottom > areaHeight + 0.250001
                        || IsInvalid(moved, movedBounds, ref state))
                    {
                        continue;
                    }

                    summary.ClusterReflowValid++;
                    // For each slide step, tries up to five moves left and stops at the first
                    // out-of-range or invalid result. The next step starts from wherever the
                    // previous one stopped.
                    foreach (var step in state.clusterSlideSteps)
                    {
                        var slides = 0;
                        while (CanTest(ref state) && slides++ < 5)
                        {
                            var slid = new ExperimentalKernelPlacement
                            {
                                Piece = moved.Piece,
                                OffsetX = moved.OffsetX - step,
                                OffsetY = moved.OffsetY,
                                RotationDeg = moved.RotationDeg
                            };
                            var slidBounds = boundsProvider(slid);
                            if (slidBounds.Left < -0.250001 || IsInvalid(slid, slidBounds, ref state))
                            {
                                break;
                            }

                            moved = slid;
                            summary.ClusterReflowValid++;
                        }
                    }

                    candidates.Add(moved);
                    // This exits only the ranked loop for the current variant, so later variants
                    // can still add candidates.
                    if (candidates.Count >= beamWidth * 2)
                    {
                        break;
                    }
                }
            }

            // Records which stage ran out only when the local budget was the limit, not the time
            // box or ceiling.
            if (summary.ClusterReflowTests - localStart >= localBudget)
            {
                if (secondStage)
                {
                    summary.ClusterBeamSecondBudgetStops++;
                }
                else
                {
                    summary.ClusterBeamFirstBudgetStops++;
                }
            }

            // Keeps one placement per CandidateKey, choosing the one with the smallest Right and
            // then Top. It then orders by Right and by closeness to the original top.
            return candidates
                .GroupBy(CandidateKey)
                .Select(g => g
                    .OrderBy(p => boundsProvider(p).Right)
                    .ThenBy(p => boundsProvider(p).Top)
                    .First())
                .OrderBy(p => boundsProvider(p).Right)
                .ThenBy(p => Math.Abs(boundsProvider(p).Top - originalBounds.Top))
                .Take(Math.Max(1, beamWidth))
                .ToList();
        }

        /// <summary>
        /// Key made of the rotation to three decimals, left rounded to 0.1, and top rounded to the
        /// nearest multiple of 25. For example, a top of 37 gives 37 / 25 = 1.48, which rounds to
        /// 1, giving 25.
        /// </summary>
        private string CandidateKey(ExperimentalKernelPlacement placement)
        {
            var bounds = boundsProvider(placement);
            return $"{NormalizeRotation(placement.RotationDeg):0.###}|{Math.Round(bounds.Left, 1):0.0}|{Math.Round(bounds.Top / 25d) * 25d:0}";
        }

        /// <summary>
        /// The index refers to summary.Placements; an out-of-range index throws.
        /// </summary>
        internal double PlacementRight(int index)
        {
            return boundsProvider(summary.Placements[index]).Right;
        }

        internal double PlacementWidth(int index)
        {
            return boundsProvider(summary.Placements[index]).Width;
        }

        internal (int Index, Rect Bounds) PlacementEntry(int index)
        {
            return (index, boundsProvider(summary.Placements[index]));
        }

        /// <summary>
        /// Unlike the helpers above, this index refers to groups, not to placements.
        /// </summary>
        internal string GroupName(int index)
        {
            return groups[index].Piece.Name;
        }

        internal double RightOf(ExperimentalKernelPlacement placement)
        {
            return boundsProvider(placement).Right;
        }

        internal bool CanContinue()
        {
            return !shouldStop();
        }

        /// <summary>
        /// Horizontal span from the leftmost left edge to the rightmost right edge of all
        /// placements, or 0 when there are none. For example, edges at 5 and 120 give 115.
        /// </summary>
        internal double CurrentWidth()
        {
            if (summary.Placements.Count == 0)
            {
                return 0.0;
            }

            var left = double.PositiveInfinity;
            var right = double.NegativeInfinity;
            foreach (var placement in summary.Placements)
            {
                var bounds = boundsProvider(placement);
                left = Math.Min(left, bounds.Left);
                right = Math.Max(right, bounds.Right);
            }

            return Math.Max(0.0, right - left);
        }
    }
}
