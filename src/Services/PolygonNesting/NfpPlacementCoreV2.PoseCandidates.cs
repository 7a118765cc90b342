/*
 * Generates and scores placement poses for one piece group in a no-fit-polygon nesting search.
 * CollectPoseOptions builds a set of quantized candidate positions for each rotation variant from
 * inner-fit rectangle corners, translated no-fit boundary vertices and boundary crossings. It
 * passes them through EvaluateCandidate to TryAcceptCandidate, which filters them by area bounds,
 * the approximate no-fit test, a soft right limit and an optional cached kernel validator, then
 * scores the survivors. PoseOptionState, MovingVariantState and CandidateLimits are passed by ref,
 * so the filter reads the per-call bounds snapshot and per-variant limits and appends to one
 * shared options list. The remaining methods supply ordering keys and an alternating size order
 * for the groups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace PriveVia.Services.PolygonNesting
{
    internal static partial class NfpPlacementCoreV2
    {
        private sealed partial class ControlledPlacementContext
        {
            /// <summary>
            /// Returns up to optionLimit distinct poses for the group, lowest score first.
            /// fastProbe shrinks the search: no boundary crossings, at most 12 seeds per variant
            /// and no refine pass. Counters in summary and the timing fields are updated as side
            /// effects, and the piece name is appended to attemptOrder on every call.
            /// </summary>
            internal List<CoreV2PoseOption> CollectPoseOptions(int groupIndex, int optionLimit, bool fastProbe = false)
            {
                var limits = default(CandidateLimits);
                // state carries the options list and bounds snapshot for the whole call, while
                // limits is overwritten for each variant.
                var state = default(PoseOptionState);
                var stopwatch = Stopwatch.StartNew();
                // Kernel-check and cache-miss counts are captured before the search so the
                // per-piece profile at the end records only this call's share.
                var kernelBefore = summary.KernelChecks;
                var cacheBefore = summary.CacheMisses;
                state.options = new List<CoreV2PoseOption>();
                var group = groups[groupIndex];
                attemptOrder.Add(group.Piece.Name);
                // Bounds of already placed pieces are taken once per call and reused by every
                // candidate; TryAcceptCandidate relies on this list lining up index by index with
                // summary.Placements. Without a boundsProvider it stays empty and both used
                // extents stay zero.
                state.placedBoundsSnapshot = new List<Rect>(summary.Placements.Count);
                state.fixedUsedRight = 0.0;
                state.fixedUsedBottom = 0.0;
                if (boundsProvider != null)
                {
                    foreach (var placement in summary.Placements)
                    {
                        var bounds = boundsProvider(placement);
                        state.placedBoundsSnapshot.Add(bounds);
                        state.fixedUsedRight = System.Math.Max(state.fixedUsedRight, bounds.Right);
                        state.fixedUsedBottom = System.Math.Max(state.fixedUsedBottom, bounds.Bottom);
                    }
                }
                // Each variant is searched on its own, but all accepted poses go into the same
                // state.options list, so the final ranking compares poses across variants.
                foreach (var moving in group.Variants)
                {
                    var movingState = default(MovingVariantState);
                    movingState.moving = moving;
                    // Stop is checked once per variant here; TryAcceptCandidate also checks it for
                    // each candidate.
                    if (shouldStop())
                    {
                        summary.TimedOut = true;
                        break;
                    }
                    // KernelBounds is preferred, with Bounds as the fallback when it is empty.
                    limits.localBounds = moving.KernelBounds.IsEmpty ? moving.Bounds : moving.KernelBounds;
                    // The inner-fit rectangle is the range of offsets that keeps the local bounds
                    // inside the area. Example: local bounds from -5 to 45 in a 100 wide area give
                    // ifpLeft 5 and ifpRight 55.
                    limits.ifpLeft = -limits.localBounds.Left;
                    limits.ifpRight = areaWidth - limits.localBounds.Right;
                    limits.ifpTop = -limits.localBounds.Top;
                    limits.ifpBottom = areaHeight - limits.localBounds.Bottom;
                    // A variant larger than the area gives an inverted rectangle and is skipped;
                    // the 0.000001 tolerance lets an exact fit through.
                    if (limits.ifpRight + 0.000001 < limits.ifpLeft || limits.ifpBottom + 0.000001 < limits.ifpTop)
                    {
                        continue;
                    }

                    var candidateStopwatch = Stopwatch.StartNew();
                    // Candidates are stored as quantized integer pairs in a set, so a duplicate
                    // pair is tested only once per variant.
                    var quantized = new HashSet<(long X, long Y)>();
                    // The top and bottom corners on the left edge of the inner-fit rectangle are
                    // seeded for every variant that fits, so an empty layout still has candidates.
                    AddCandidate(quantized, limits.ifpLeft, limits.ifpTop);
                    AddCandidate(quantized, limits.ifpLeft, limits.ifpBottom);
                    var nfpBoundaries = new List<List<Point>>();
                    // placedVariants and summary.Placements are indexed together: each no-fit
                    // polygon is relative to its fixed piece and is shifted by that piece's
                    // placement offset into sheet coordinates.
                    for (var fixedIndex = 0; fixedIndex < placedVariants.Count; fixedIndex++)
                    {
                        var fixedPiece = placedVariants[fixedIndex];
                        var fixedPlacement = summary.Placements[fixedIndex];
                        var entry = GetOrAddNfp(fixedPiece, moving);
                        // Boundaries with fewer than two points add neither vertices nor edges.
                        if (entry.Boundary.Count < 2) continue;
                        var translated = entry.Boundary.Select(p => new Point(
                            p.X + fixedPlacement.OffsetX,
                            p.Y + fixedPlacement.OffsetY)).ToList();
                        nfpBoundaries.Add(translated);
                        foreach (var point in translated)
                        {
                            AddCandidate(quantized, point.X, point.Y);
                        }
                    }

                    // One crossing budget is shared by the pairwise no-fit crossings and the
                    // crossings with the inner-fit rectangle, so the first loop can use all of it.
                    // fastProbe sets it to 0, which skips both loops.
                    var remainingIntersections = fastProbe
                        ? 0
                        : searchOptions.LargeLayoutFastBaseline
                            ? Math.Max(0, searchOptions.LargeLayoutMaximumIntersectionsPerVariant)
                            : 240;
                    // Each unordered pair of boundaries is tested once; the modulo index closes
                    // each polygon by joining its last vertex to its first.
                    for (var leftIndex = 0; leftIndex < nfpBoundaries.Count && remainingIntersections > 0; leftIndex++)
                    for (var rightIndex = leftIndex + 1; rightIndex < nfpBoundaries.Count && remainingIntersections > 0; rightIndex++)
                    {
                        var left = nfpBoundaries[leftIndex];
                        var right = nfpBoundaries[rightIndex];
                        for (var a = 0; a < left.Count && remainingIntersections > 0; a++)
                        {
                            var a1 = left[a];
                            var a2 = left[(a + 1) % left.Count];
                            for (var b = 0; b < right.Count && remainingIntersections > 0; b++)
                            {
                                var b1 = right[b];
                                var b2 = right[(b + 1) % right.Count];
                                if (!TrySegmentIntersection(a1, a2, b1, b2, out var intersection)) continue;
                                AddCandidate(quantized, intersection.X, intersection.Y);
                                summary.NfpBoundaryIntersections++;
                                remainingIntersections--;
                            }
                        }
                    }

                    // Corners go in order around the inner-fit rectangle, so consecutive pairs,
                    // wrapping at the end, form its four edges.
                    var ifpCorners = new[]
                    {
                        new Point(limits.ifpLeft, limits.ifpTop),
                        new Point(limits.ifpRight, limits.ifpTop),
                        new Point(limits.ifpRight, limits.ifpBottom),
                        new Point(limits.ifpLeft, limits.ifpBottom)
                    };
                    foreach (var nfpBoundary in nfpBoundaries)
                    for (var a = 0; a < nfpBoundary.Count && remainingIntersections > 0; a++)
                    {
                        var a1 = nfpBoundary[a];
                        var a2 = nfpBoundary[(a + 1) % nfpBoundary.Count];
                        for (var b = 0; b < ifpCorners.Length && remainingIntersections > 0; b++)
                        {
                            var b1 = ifpCorners[b];
                            var b2 = ifpCorners[(b + 1) % ifpCorners.Length];
                            if (!TrySegmentIntersection(a1, a2, b1, b2, out var intersection)) continue;
                            AddCandidate(quantized, intersection.X, intersection.Y);
                            summary.IfpBoundaryIntersections++;
                            remainingIntersections--;
                        }
                    }
                    candidateStopwatch.Stop();
                    // Candidate generation time is summed across variants and calls in this field.
                    baseCandidateGenerationElapsedMs += candidateStopwatch.ElapsedMilliseconds;

                    // softRightLimit caps how far right a pose may reach beyond the current used
                    // width; TryAcceptCandidate enforces it only once something is placed.
                    // Example: local width 60 gives localWidth max(100, 85) = 100, and with
                    // usedRight 300 the limit is 400.
                    var usedRight = state.fixedUsedRight;
                    var localWidth = Math.Max(100.0, limits.localBounds.Width + 25.0);
                    limits.softRightLimit = summary.Placements.Count == 0 ? Math.Max(100.0, limits.localBounds.Width + 25.0) : usedRight + localWidth;
                    // These counters only record that the pre-expansion adaptive step is not run
                    // here.
                    if (!fastProbe && summary.Placements.Count > 0)
                    {
                        summary.PreExpansionAdaptiveSkipped++;
                        if (searchOptions.LargeLayoutFastBaseline || searchOptions.LargeLayoutCompletionOvertime)
                        {
                            summary.PreExpansionAdaptiveLargeSkipped++;
                        }
                    }
                    // The seed cap is 12 for a fast probe, the configured large-layout limit with
                    // a floor of 4, or 56 otherwise.
                    var baseSeedLimit = fastProbe
                        ? 12
                        : searchOptions.LargeLayoutFastBaseline
                            ? Math.Max(4, searchOptions.LargeLayoutBaseSeedLimit)
                            : 56;
                    // Sorting by X then Y means the leftmost, then topmost, quantized positions
                    // are the ones kept when the cap cuts the set.
                    var seeds = quantized
                        .OrderBy(c => c.X)
                        .ThenBy(c => c.Y)
                        .Take(baseSeedLimit)
                        .ToList();
                    summary.CandidatesGenerated += seeds.Count;
                    // Options already held from earlier variants are counted, so the refine check
                    // below looks only at this variant's yield.
                    var beforeBaseSeedEvaluation = state.options.Count;
                    foreach (var seed in seeds)
                    {
                        EvaluateCandidate(seed, false, false, ref state, ref movingState, ref limits);
                        if (summary.TimedOut)
                        {
                            break;
                        }
                    }

                    // A timeout during the seeds ends the whole variant loop, and the poses found
                    // so far are still ranked.
                    if (summary.TimedOut)
                    {
                        break;
                    }

                    // When no base seed of this variant was accepted, a refine pass probes the
                    // four neighbours one quantized unit away from each of the first ten seeds,
                    // capped at 40 in X-then-Y order. Fast probes and large-layout baselines skip
                    // it.
                    if (!fastProbe && !searchOptions.LargeLayoutFastBaseline && state.options.Count == beforeBaseSeedEvaluation)
                    {
                        summary.RefineActivated++;
                        var refineSeeds = seeds.Take(10).ToList();
                        summary.RefineSeeds += refineSeeds.Count;
                        var refined = new HashSet<(long X, long Y)>();
                        foreach (var seed in refineSeeds)
                        {
                            AddQuantizedCandidate(refined, seed.X - 1, seed.Y);
                            AddQuantizedCandidate(refined, seed.X + 1, seed.Y);
                            AddQuantizedCandidate(refined, seed.X, seed.Y - 1);
                            AddQuantizedCandidate(refined, seed.X, seed.Y + 1);
                        }
                        foreach (var candidate in refined
                            .OrderBy(c => c.X)
                            .ThenBy(c => c.Y)
                            .Take(40))
                        {
                            summary.ContactRefineCandidates++;
                            summary.CandidatesGenerated++;
                            // Refined candidates go through the same filter; the refined flag only
                            // changes which tested and valid counters are incremented.
                            EvaluateCandidate(candidate, true, false, ref state, ref movingState, ref limits);
                            if (summary.TimedOut)
                            {
                                break;
                            }
                        }
                    }
                }

                // Ranking keeps the lowest-scoring entry for each pose: entries with the same
                // normalized rotation and the same offsets rounded to three decimals are
                // duplicates, and sorting before grouping makes First the cheapest. GroupBy keeps
                // first-appearance order, so the groups are still sorted by score when Take cuts
                // them.
                var result = state.options
                    .OrderBy(option => option.Score)
                    .GroupBy(option => (
                        NormalizeRotation(option.Variant.RotationDeg),
                        Math.Round(option.Placement.OffsetX, 3),
                        Math.Round(option.Placement.OffsetY, 3)))
                    .Select(g => g.First())
                    .Take(optionLimit)
                    .ToList();
                stopwatch.Stop();
                var pieceName = group.Piece.Name;
                // The per-piece profile accumulates across calls; a missing entry comes back from
                // TryGetValue as default zeros, so the first call starts each sum at zero.
                basePieceProfile.TryGetValue(pieceName, out var existingProfile);
                basePieceProfile[pieceName] = (
                    existingProfile.Elapsed + stopwatch.ElapsedMilliseconds,
                    existingProfile.Attempts + 1,
                    existingProfile.Fast + (fastProbe ? 1 : 0),
                    existingProfile.KernelChecks + (summary.KernelChecks - kernelBefore),
                    existingProfile.CacheMisses + (summary.CacheMisses - cacheBefore),
                    existingProfile.Options + result.Count);
                return result;
            }
            /// <summary>
            /// Filters one quantized candidate and, if it survives, appends a scored pose to
            /// state.options. bypassApproximateNfp skips the point-in-no-fit test and turns on the
            /// pre-expansion counters and up to 12 text reject samples. A rejection returns false
            /// and adds no pose; a stop request also sets summary.TimedOut.
            /// </summary>
            internal bool TryAcceptCandidate(
            (long X, long Y) quantized,
            bool refined,
            [System.Runtime.InteropServices.Optional]
            [System.Runtime.InteropServices.DefaultParameterValue(false)] bool bypassApproximateNfp,
            ref PoseOptionState state,
            ref MovingVariantState movingState,
            ref CandidateLimits limits)
            {
                    if (shouldStop())
                    {
                        summary.TimedOut = true;
                        return false;
                    }
                    if (refined)
                    {
                        summary.RefineCandidatesTested++;
                    }
                    else
                    {
                        summary.BaseCandidatesTested++;
                    }
                    // The quantized integers are scaled back to sheet coordinates by
                    // QuantizationMm.
                    var x = quantized.X * QuantizationMm;
                    var y = quantized.Y * QuantizationMm;
                    // Offsets outside the inner-fit rectangle are rejected, with 0.000001 of slack
                    // on each side.
                    if (x < limits.ifpLeft - 0.000001 || x > limits.ifpRight + 0.000001 ||
                        y < limits.ifpTop - 0.000001 || y > limits.ifpBottom + 0.000001)
                    {
                        if (bypassApproximateNfp)
                        {
                            summary.PreExpansionRejectedOutsideIfp++;
                        }
                        return false;
                    }
                    summary.CandidatesInsideIfp++;

                    if (!bypassApproximateNfp)
                    {
                        // Approximate overlap test: the candidate is moved into each fixed piece's
                        // no-fit frame by subtracting that piece's offset, and a point inside that
                        // no-fit polygon means the two pieces would overlap. Boundaries with fewer
                        // than three points cannot enclose anything and are skipped.
                        for (var fixedIndex = 0; fixedIndex < placedVariants.Count; fixedIndex++)
                        {
                            var fixedPiece = placedVariants[fixedIndex];
                            var entry = GetOrAddNfp(fixedPiece, movingState.moving);
                            if (entry.Boundary.Count < 3) continue;
                            var fixedPlacement = summary.Placements[fixedIndex];
                            var localPoint = new Point(x - fixedPlacement.OffsetX, y - fixedPlacement.OffsetY);
                            if (PolygonPreprocessor.PointInPolygon(localPoint, entry.Boundary, false))
                            {
                                return false;
                            }
                        }
                        // Counted only when the candidate has cleared every fixed piece's no-fit
                        // polygon.
                        summary.CandidatesOutsideForbidden++;
                    }
                    else
                    {
                        summary.PreExpansionContactTested++;
                    }
                    var placement = new ExperimentalKernelPlacement
                    {
                        Piece = movingState.moving.Piece,
                        OffsetX = x,
                        OffsetY = y,
                        RotationDeg = movingState.moving.RotationDeg
                    };
                    Rect candidateBounds = Rect.Empty;
                    if (boundsProvider != null)
                    {
                        candidateBounds = boundsProvider(placement);
                        // The first piece is shifted so its actual bounds start at the area
                        // origin. Example: an offset of (0, 0) whose bounds begin at left -3 and
                        // top 2 becomes (3, -2), and the bounds are then recomputed for the
                        // shifted pose.
                        if (summary.Placements.Count == 0)
                        {
                            placement = new ExperimentalKernelPlacement
                            {
                                Piece = placement.Piece,
                                OffsetX = placement.OffsetX - candidateBounds.Left,
                                OffsetY = placement.OffsetY - candidateBounds.Top,
                                RotationDeg = placement.RotationDeg
                            };
                            candidateBounds = boundsProvider(placement);
                            summary.FirstAnchorNormalized = true;
                        }
                        // The provider's bounds must stay inside the area within 0.25. This check
                        // is separate from the inner-fit test, which used the local bounds.
                        if (candidateBounds.Left < -0.25 - 0.000001 ||
                            candidateBounds.Top < -0.25 - 0.000001 ||
                            candidateBounds.Right > areaWidth + 0.25 + 0.000001 ||
                            candidateBounds.Bottom > areaHeight + 0.25 + 0.000001)
                        {
                            if (bypassApproximateNfp)
                            {
                                summary.PreExpansionRejectedOutsideBounds++;
                                if (summary.PreExpansionRejectSamples.Count < 12)
                                {
                                    summary.PreExpansionRejectSamples.Add(
                                        $"bounds:{movingState.moving.Piece.Name}@{x:0.###},{y:0.###}=>{candidateBounds.Left:0.###},{candidateBounds.Top:0.###},{candidateBounds.Right:0.###},{candidateBounds.Bottom:0.###}");
                                }
                            }
                            return false;
                        }
                        // Poses reaching more than 0.25 past the soft right limit are pruned,
                        // except when placing the first piece.
                        if (summary.Placements.Count > 0 && candidateBounds.Right > limits.softRightLimit + 0.25 + 0.000001)
                        {
                            summary.RightBoundaryCandidatesPruned++;
                            if (bypassApproximateNfp)
                            {
                                summary.PreExpansionRejectedRightLimit++;
                                if (summary.PreExpansionRejectSamples.Count < 12)
                                {
                                    summary.PreExpansionRejectSamples.Add(
                                        $"right:{movingState.moving.Piece.Name}@{x:0.###},{y:0.###};R={candidateBounds.Right:0.###}>soft={limits.softRightLimit:0.###}");
                                }
                            }
                            return false;
                        }
                    }
                    IReadOnlyList<ExperimentalKernelPlacement> neighbourPlacements = summary.Placements;
                    List<int>? spatialNeighbourIndices = null;
                    // Neighbour filtering runs only while the snapshot matches summary.Placements
                    // one to one, because indices from one list are used in the other. A placed
                    // piece is a neighbour when its bounds meet the candidate's bounds grown by
                    // 0.25.
                    if (boundsProvider != null && !candidateBounds.IsEmpty && state.placedBoundsSnapshot.Count == summary.Placements.Count)
                    {
                        spatialNeighbourIndices = new List<int>(Math.Min(summary.Placements.Count, 8));
                        this.baseKernelOriginalPlacementRefs += summary.Placements.Count;
                        for (var placedIndex = 0; placedIndex < summary.Placements.Count; placedIndex++)
                        {
                            var placedBounds = state.placedBoundsSnapshot[placedIndex];
                            var intersectsCandidateEnvelope =
                                candidateBounds.Right + 0.25 + 0.000001 >= placedBounds.Left &&
                                candidateBounds.Left - 0.25 - 0.000001 <= placedBounds.Right &&
                                candidateBounds.Bottom + 0.25 + 0.000001 >= placedBounds.Top &&
                                candidateBounds.Top - 0.25 - 0.000001 <= placedBounds.Bottom;
                            if (intersectsCandidateEnvelope)
                            {
                                spatialNeighbourIndices.Add(placedIndex);
                            }
                        }
                        this.baseKernelFilteredPlacementRefs += spatialNeighbourIndices.Count;
                        // With no neighbours an empty array is used; when every placed piece
                        // qualifies, summary.Placements itself is passed on instead of a copy.
                        if (spatialNeighbourIndices.Count == 0)
                        {
                            neighbourPlacements = Array.Empty<ExperimentalKernelPlacement>();
                        }
                        else if (spatialNeighbourIndices.Count < summary.Placements.Count)
                        {
                            var filtered = new ExperimentalKernelPlacement[spatialNeighbourIndices.Count];
                            for (var filteredIndex = 0; filteredIndex < spatialNeighbourIndices.Count; filteredIndex++)
                            {
                                filtered[filteredIndex] = summary.Placements[spatialNeighbourIndices[filteredIndex]];
                            }
                            neighbourPlacements = filtered;
                            this.baseKernelNeighbourBufferReuses++;
                        }
                    }
                    // A candidate with no neighbours skips the kernel validator and stays
                    // accepted.
                    if (kernelValidator != null)
                    {
                        if (neighbourPlacements.Count == 0)
                        {
                            this.baseKernelNoNeighbourSkips++;
                        }
                        else
                        {
                        // The validator verdict is stored under a key built from the placement,
                        // its bounds and the neighbour set, so a later identical input reuses the
                        // stored result instead of calling the validator.
                        var kernelInputSignature = BuildPlacementCacheKey(placement, candidateBounds, neighbourPlacements);
                        if (this.baseGlobalExactCache.TryGetValue(kernelInputSignature, out var globallyExactValid))
                        {
                            summary.BaseGlobalExactCacheHits++;
                        }
                        else
                        {
                            summary.BaseGlobalExactCacheMisses++;
                            summary.KernelChecks++;
                            var kernelStopwatch = Stopwatch.StartNew();
                            var kernelValidationResult = kernelValidator(placement, neighbourPlacements);
                            kernelStopwatch.Stop();
                            this.baseKernelValidationElapsedMs += kernelStopwatch.ElapsedMilliseconds;
                            var invalid = kernelValidationResult.IsInvalid;
                            globallyExactValid = !invalid;
                            this.baseGlobalExactCache[kernelInputSignature] = globallyExactValid;
                        }

                        // On rejection the pre-expansion path calls the validator again, only
                        // while fewer than 12 samples exist, to record its kind, pair and reason;
                        // after that the kind stays cache-invalid. The kind tally grows for every
                        // such rejection.
                        if (!globallyExactValid)
                        {
                            summary.KernelRejects++;
                            if (bypassApproximateNfp)
                            {
                                summary.PreExpansionRejectedKernel++;
                                var kernelKind = "cache-invalid";
                                var kernelPair = "-";
                                var kernelReason = "-";
                                if (summary.PreExpansionRejectSamples.Count < 12 && kernelValidator != null)
                                {
                                    var detail = kernelValidator(placement, neighbourPlacements);
                                    kernelKind = string.IsNullOrWhiteSpace(detail.Kind) ? "invalid" : detail.Kind;
                                    kernelPair = detail.Pair;
                                    kernelReason = detail.Reason;
                                }
                                summary.PreExpansionKernelRejectKinds[kernelKind] = summary.PreExpansionKernelRejectKinds.TryGetValue(kernelKind, out var existingKind)
                                    ? existingKind + 1
                                    : 1;
                                if (summary.PreExpansionRejectSamples.Count < 12)
                                {
                                    summary.PreExpansionRejectSamples.Add(
                                        $"kernel:{movingState.moving.Piece.Name}@{x:0.###},{y:0.###};kind={kernelKind};pair={kernelPair};reason={kernelReason}");
                                }
                            }
                            return false;
                        }
                        }
                    }
                    if (!refined)
                    {
                        summary.BaseValidCandidates++;
                    }
                    if (bypassApproximateNfp)
                    {
                        summary.PreExpansionContactValid++;
                        // Counts contact-path poses whose bounds overlap a placed piece's bounds
                        // yet passed every filter above.
                        if (boundsProvider != null && !candidateBounds.IsEmpty)
                        {
                            if (state.placedBoundsSnapshot.Any(pb => candidateBounds.IntersectsWith(pb)))
                            {
                                summary.PreExpansionContactBoundsOverlapAccepted++;
                            }
                        }
                    }
                    // usedRight and usedBottom are the layout extents after this pose. Without a
                    // provider only the pose's own local bounds count, which matches the zero
                    // fixed extents set in CollectPoseOptions.
                    var usedRight = boundsProvider != null
                        ? Math.Max(candidateBounds.Right, state.fixedUsedRight)
                        : x + limits.localBounds.Right;
                    var usedBottom = boundsProvider != null
                        ? Math.Max(candidateBounds.Bottom, state.fixedUsedBottom)
                        : y + limits.localBounds.Bottom;
                    // A contact is a placed piece whose bounds lie within a Euclidean gap of 0.25
                    // of the candidate's bounds; overlapping bounds have a gap of zero and also
                    // count. The filtered neighbour list loses no contacts, because a gap of at
                    // most 0.25 implies each axis gap is at most 0.25, which lies inside the grown
                    // envelope.
                    var contactCount = 0;
                    if (boundsProvider != null)
                    {
                        this.baseTouchOriginalRefs += state.placedBoundsSnapshot.Count;
                        if (spatialNeighbourIndices != null)
                        {
                            this.baseTouchFilteredRefs += spatialNeighbourIndices.Count;
                            foreach (var placedIndex in spatialNeighbourIndices)
                            {
                                var placedBounds = state.placedBoundsSnapshot[placedIndex];
                                var gapX = Math.Max(0.0, Math.Max(placedBounds.Left - candidateBounds.Right, candidateBounds.Left - placedBounds.Right));
                                var gapY = Math.Max(0.0, Math.Max(placedBounds.Top - candidateBounds.Bottom, candidateBounds.Top - placedBounds.Bottom));
                                if (Math.Sqrt(gapX * gapX + gapY * gapY) <= 0.25)
                                {
                                    contactCount++;
                                }
                            }
                        }
                        else
                        {
                            this.baseTouchFilteredRefs += state.placedBoundsSnapshot.Count;
                        foreach (var placedBounds in state.placedBoundsSnapshot)
                        {
                            var gapX = Math.Max(0.0, Math.Max(placedBounds.Left - candidateBounds.Right, candidateBounds.Left - placedBounds.Right));
                            var gapY = Math.Max(0.0, Math.Max(placedBounds.Top - candidateBounds.Bottom, candidateBounds.Top - placedBounds.Bottom));
                            if (Math.Sqrt(gapX * gapX + gapY * gapY) <= 0.25)
                            {
                                contactCount++;
                            }
                        }
                        }
                    }
                    // Lower is better. The weights rank poses by used width, then left offset,
                    // then contacts, used height and top offset, as long as each term varies less
                    // than the gap to the next weight. Example: usedRight 400, OffsetX 120, 2
                    // contacts, usedBottom 80 and OffsetY 30 give 400,120,060,030. Each contact is
                    // worth 10 units of usedBottom.
                    var score = usedRight * 1_000_000_000.0 +
                                placement.OffsetX * 1_000_000.0 -
                                contactCount * 10_000.0 +
                                usedBottom * 1_000.0 +
                                placement.OffsetY;
                    state.options.Add(new CoreV2PoseOption(movingState.moving, placement, score));
                    return true;
                    }
            /// <summary>
            /// Timing wrapper around TryAcceptCandidate; it adds elapsed milliseconds for accepted
            /// and rejected candidates alike to baseCandidateEvaluationElapsedMs.
            /// </summary>
            internal bool EvaluateCandidate(
            (long X, long Y) quantized,
            bool refined,
            [System.Runtime.InteropServices.Optional]
            [System.Runtime.InteropServices.DefaultParameterValue(false)] bool bypassApproximateNfp,
            ref PoseOptionState state,
            ref MovingVariantState movingState,
            ref CandidateLimits limits)
            {
                var candidateEvaluationStopwatch = Stopwatch.StartNew();
                var accepted = this.TryAcceptCandidate(
                        quantized,
                        refined,
                        bypassApproximateNfp,
                        ref state,
                        ref movingState,
                        ref limits
                    );
                candidateEvaluationStopwatch.Stop();
                this.baseCandidateEvaluationElapsedMs += candidateEvaluationStopwatch.ElapsedMilliseconds;
                return accepted;
            }
            /// <summary>
            /// Scores a group for ordering. The largest variant height as a fraction of the area
            /// height dominates, followed by group area, largest variant box area, width fraction,
            /// and a penalty of 1 per variant. Example: a 50 by 200 variant in a 1000 by 400 area,
            /// with group area 8000 and two variants, gives 500,000,000 + 8,000,000 + 10,000 + 5 -
            /// 2 = 508,010,003.
            /// </summary>
            internal double GetPlacementPriority(int groupIndex)
        {
            var group = groups[groupIndex];
            var maxVariantHeightRatio = 0.0;
            var maxVariantWidthRatio = 0.0;
            var maxVariantArea = 0.0;
            foreach (var variant in group.Variants)
            {
                var bounds = variant.KernelBounds.IsEmpty ? variant.Bounds : variant.KernelBounds;
                // A zero or negative area dimension leaves its ratio at zero, so the code never
                // divides by it.
                if (areaHeight > 0)
                {
                    maxVariantHeightRatio = Math.Max(maxVariantHeightRatio, bounds.Height / areaHeight);
                }
                if (areaWidth > 0)
                {
                    maxVariantWidthRatio = Math.Max(maxVariantWidthRatio, bounds.Width / areaWidth);
                }
                maxVariantArea = Math.Max(maxVariantArea, bounds.Width * bounds.Height);
            }
            return maxVariantHeightRatio * 1_000_000_000.0 +
                   group.Area * 1_000.0 +
                   maxVariantArea +
                   maxVariantWidthRatio * 100.0 -
                   group.Variants.Count;
        }
            /// <summary>
            /// Sort keys indexed by group position; several return the same value under different
            /// names so each ordering can use its own key selector.
            /// </summary>
            internal string NameKey(int i)
        {
            return this.groups[i].Piece.Name;
        }
            internal double AreaKey(int i)
        {
            return this.groups[i].Area;
        }
            /// <summary>
            /// Width and height come from GetGroupBaseBounds across all variants of the group.
            /// </summary>
            internal double WidthKey(int i)
        {
            return GetGroupBaseBounds(groups[i].Variants).Width;
        }
            internal double AreaKeyForWidthOrder(int i)
        {
            return this.groups[i].Area;
        }
            internal double HeightKey(int i)
        {
            return GetGroupBaseBounds(groups[i].Variants).Height;
        }
            internal double AreaKeyForHeightOrder(int i)
        {
            return this.groups[i].Area;
        }
            internal double AreaKeyForPriorityOrder(int i)
        {
            return this.groups[i].Area;
        }
            /// <summary>
            /// Adds the group area at weight 5,000 and the secondary priority at weight 1,000 to
            /// GetPlacementPriority.
            /// </summary>
            internal double CombinedPriorityKey(int i)
        {
            return GetPlacementPriority(i) + this.groups[i].Area * 5_000.0 + GetSecondaryPriority(i) * 1_000.0;
        }
            internal string NameKeyForPriorityOrder(int i)
        {
            return this.groups[i].Piece.Name;
        }
            internal string NameKeyForCombinedOrder(int i)
        {
            return this.groups[i].Piece.Name;
        }
            /// <summary>
            /// Orders groups by descending area, breaking ties by case-insensitive name, then takes
            /// items from both ends in turn. Example: areas 9, 7, 5, 3, 1 become 9, 1, 7, 3, 5. No
            /// groups give an empty list.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<int> BuildAlternatingOrder()
        {
            var ordered = Enumerable.Range(0, groups.Count)
                    .OrderByDescending(i => groups[i].Area)
                    .ThenBy(i => groups[i].Piece.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var result = new System.Collections.Generic.List<int>(ordered.Count);
                var left = 0;
                var right = ordered.Count - 1;
                var takeLeft = true;
                // The two indices move toward each other, so every group appears exactly once;
                // with an odd count the middle item comes last.
                while (left <= right)
                {
                    result.Add(takeLeft ? ordered[left++] : ordered[right--]);
                    takeLeft = !takeLeft;
                }
                return result;
            }
        }
    }
}
