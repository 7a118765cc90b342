/*
 * Picks one more pending piece to place just past the right-most edge of the current layout, rolls
 * the layout back to untried alternatives, and offers small ranking, label and cache-key helpers
 * for the placement search. TryPlaceRightExpansion takes the frontier from the placed bounds. In a
 * final rescue it first runs a narrow-piece "safe tail" pass and then a broader grid search over
 * pieces, variants, gap levels and vertical cells. Each candidate passes the sheet-bounds and
 * kernel check in TestGuidedCandidate, is pulled into contour contact, then slid left, and the
 * smallest right edge wins. It returns the choice through out parameters and updates counters on
 * summary, but adds nothing to summary.Placements itself. TryBacktrack keeps summary.Placements,
 * placedVariants and effectiveOrder index-aligned by truncating all three to a frame's count
 * before applying that frame's next alternative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
    private sealed partial class ControlledPlacementContext
    {
        // Frontier-relative continuation. It searches just beyond the current right-most
        // placed edge in finite steps, validates each candidate with the whole-layout exact
        // kernel, moves it into contour contact, slides it back to the left and keeps the
        // candidate with the smallest right edge.
        internal bool TryPlaceRightExpansion(out int selectedGroupIndex, out CoreV2PoseOption selectedOption, bool finalRescue = false)
        {
            // The out values are set first, so every false return leaves the caller with index -1
            // and a null option.
            selectedGroupIndex = -1;
            selectedOption = null;

            // The frontier is a Max over the placements, which throws on an empty sequence, so at
            // least one placed piece is required as well as a bounds provider and pending work.
            if (boundsProvider == null
                || pending.Count == 0
                || summary.Placements.Count == 0)
                return false;

            // Counted on every call that passes the guard, whether or not a piece is found.
            summary.ExpansionRescueCount++;
            // The frontier is the largest right edge among the placed bounds; placements ending at
            // 120 and 340 give a frontier of 340.
            double frontierRight = summary.Placements.Max(p => boundsProvider(p).Right);
            // FrontierRightMm keeps the largest frontier seen across calls; it never shrinks here.
            summary.FrontierRightMm = Math.Max(summary.FrontierRightMm, frontierRight);

            // A final rescue considers every pending group, at least one. Otherwise only the top 2
            // (fast baseline) or 3 groups by priority are tried.
            int maxPieceCandidates = finalRescue
                ? Math.Max(1, pending.Count)
                : (searchOptions.LargeLayoutFastBaseline ? 2 : 3);
            // maxPoseCandidates is the number of vertical cells kept per variant in the broad
            // search.
            int maxPoseCandidates = finalRescue ? 24 : (searchOptions.LargeLayoutFastBaseline ? 4 : 8);
            // Caps the candidates that pass the sheet check per gap level, counted in
            // localExpansionTests, which is reset at each level.
            int maxValidPerLevel = finalRescue ? 1200 : (searchOptions.LargeLayoutFastBaseline ? 40 : 96);
            // Caps kernel-valid candidates per variant, counted in localValidCandidates, which is
            // reset for each variant.
            int maxLocalValidPerPose = finalRescue ? 160 : (searchOptions.LargeLayoutFastBaseline ? 8 : 24);
            // Each level is a gap added to the frontier to give the target left edge. With a level
            // of 25 the piece starts 25 mm past the frontier before it is nudged and slid back.
            double[] levels = finalRescue
                ? new[] { QuantizationMm, 5.0, 25.0, 100.0, 250.0 }
                : (searchOptions.LargeLayoutFastBaseline
                    ? new[] { QuantizationMm, 10.0 }
                    : new[] { QuantizationMm, 5.0, 25.0 });

            // best, bestGroup and bestRight track the winner of the broad search. The two flags,
            // once set, break out of every enclosing loop.
            CoreV2PoseOption best = null;
            int bestGroup = -1;
            double bestRight = double.PositiveInfinity;
            bool localCapReached = false;
            bool timedOut = false;
            int localExpansionTests = 0;
            int localValidCandidates = 0;
            // Incremented once per call; the caps above are local and start fresh each call.
            summary.ExpansionRoundCapResets++;

            // The final rescue first tries a simple tail placement and returns as soon as one is
            // found. Otherwise it falls through to the broad search with the larger final-rescue
            // budgets.
            if (finalRescue)
            {
                // The tail gap is never below 0.5 mm.
                double safeTailGap = Math.Max(0.5, searchOptions.LargeLayoutSafeTailGapMm);
                CoreV2PoseOption safeTailBest = null;
                int safeTailBestGroup = -1;
                double safeTailBestRight = double.PositiveInfinity;

                // Groups are ordered by their narrowest variant width, using kernel bounds unless
                // they are empty. Groups without variants get infinity and go last, and ties go to
                // the higher placement priority.
                List<int> safeTailGroups = pending
                    .OrderBy(i => groups[i].Variants
                        .Select(v => v.KernelBounds.IsEmpty ? v.Bounds.Width : v.KernelBounds.Width)
                        .DefaultIfEmpty(double.PositiveInfinity)
                        .Min())
                    .ThenByDescending(GetPlacementPriority)
                    .ToList();

                foreach (int groupIndex in safeTailGroups)
                {
                    // Narrowest variants come first. Because only strictly better results replace
                    // the best, the earlier variant wins an exact tie.
                    foreach (var variant in groups[groupIndex].Variants
                        .OrderBy(v => (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Width))
                    {
                        Rect vb = variant.KernelBounds.IsEmpty ? variant.Bounds : variant.KernelBounds;
                        // minY and maxY bound the offsets that keep the variant inside
                        // 0..areaHeight. For Top -10, Bottom 40 and a height of 1000 this gives 10
                        // to 960. A piece taller than the sheet gives maxY < minY and is skipped.
                        double minY = -vb.Top;
                        double maxY = areaHeight - vb.Bottom;
                        if (maxY + 1e-6 < minY)
                            continue;

                        // Only three vertical positions are tried: the top, the bottom and the
                        // middle of the allowed range.
                        double[] yCandidates = { minY, maxY, (minY + maxY) * 0.5 };
                        foreach (double offsetY in yCandidates)
                        {
                            // A stop request ends only this variant's loop; the outer loops keep
                            // iterating but hit the same check at once.
                            if (shouldStop()) break;
                            // The offset places the variant's left bound at frontier plus gap,
                            // snapped to the grid. With frontier 340, gap 0.5, vb.Left -20 and a
                            // grid of 0.1, (340.5 + 20) / 0.1 = 3605, so OffsetX = 360.5.
                            double desiredLeft = frontierRight + safeTailGap;
                            var placement = new ExperimentalKernelPlacement
                            {
                                Piece = variant.Piece,
                                OffsetX = Math.Round((desiredLeft - vb.Left) / QuantizationMm) * QuantizationMm,
                                OffsetY = Math.Round(offsetY / QuantizationMm) * QuantizationMm,
                                RotationDeg = variant.RotationDeg
                            };
                            // Candidates off the sheet or rejected by the kernel are dropped
                            // before any contact or slide work.
                            if (!TestGuidedCandidate(placement, out Rect bounds))
                                continue;

                            ExperimentalKernelPlacement exactStart = placement;
                            Rect exactBounds = bounds;
                            // Contour contact may swap in a valid placement with a smaller right
                            // edge; otherwise the gap position is kept.
                            if (TryImproveContourContactPlacement(variant, exactStart, exactBounds, out ExperimentalKernelPlacement nudgedPlacement, out Rect nudgedBounds))
                            {
                                exactStart = nudgedPlacement;
                                exactBounds = nudgedBounds;
                            }
                            int slideSteps = 0;
                            // The first slide step is a quarter of the variant width, clamped to
                            // 25..250 mm. A width of 400 gives 100 and a width of 60 gives 25.
                            double maxSlide = Math.Max(25.0, Math.Min(250.0, vb.Width * 0.25));
                            // Steps below 0.1 and duplicates are dropped, and the rest run largest
                            // first. This is a coarse-to-fine descent toward the nearest blocking
                            // contact.
                            foreach (double step in new[] { maxSlide, 25.0, 5.0, 1.0, Math.Max(QuantizationMm, QuantizationMm) }
                                .Where(v => v >= 0.099999999).Distinct().OrderByDescending(v => v))
                            {
                                // slideSteps is shared across all step sizes, so one candidate is
                                // limited to 2048 slide tests in total.
                                while (slideSteps < 2048 && !shouldStop())
                                {
                                    // The next position is snapped to the grid. If rounding does
                                    // not move it left, as with a step under half a cell, this
                                    // step size is finished.
                                    double nextX = Math.Round((exactStart.OffsetX - step) / QuantizationMm) * QuantizationMm;
                                    if (nextX >= exactStart.OffsetX - 1e-9) break;
                                    var candidate = new ExperimentalKernelPlacement
                                    {
                                        Piece = exactStart.Piece,
                                        OffsetX = nextX,
                                        OffsetY = exactStart.OffsetY,
                                        RotationDeg = exactStart.RotationDeg
                                    };
                                    summary.SlideBackTests++;
                                    slideSteps++;
                                    // The first rejected position ends the current step size. The
                                    // next, smaller step resumes from the last valid position.
                                    if (!TestGuidedCandidate(candidate, out Rect candidateBounds))
                                        break;
                                    exactStart = candidate;
                                    exactBounds = candidateBounds;
                                    summary.SlideBackMoves++;
                                }
                            }

                            placement = exactStart;
                            bounds = exactBounds;
                            // The right edge dominates the score and the top edge only breaks
                            // ties. Right 360.5 and top 10 give 360500000010.
                            double score = bounds.Right * 1_000_000_000.0 + bounds.Top;
                            // A result wins if its right edge is smaller by more than 1e-6, or
                            // equal within that tolerance with a lower score.
                            if (bounds.Right < safeTailBestRight - 1e-6
                                || (Math.Abs(bounds.Right - safeTailBestRight) <= 1e-6
                                    && (safeTailBest == null || score < safeTailBest.Score)))
                            {
                                safeTailBestRight = bounds.Right;
                                safeTailBestGroup = groupIndex;
                                safeTailBest = new CoreV2PoseOption(variant, placement, score);
                            }
                        }
                    }
                }

                // A tail result is promoted at once and counted as both a graceful and a safe-tail
                // promotion.
                if (safeTailBest != null
                    && safeTailBestGroup >= 0)
                {
                    selectedGroupIndex = safeTailBestGroup;
                    selectedOption = safeTailBest;
                    summary.ExpansionPromoted++;
                    summary.ExpansionRoundsCompleted++;
                    summary.ExpansionGracefulPromotions++;
                    summary.LargeLayoutSafeTailPromotions++;
                    // The added width is clamped at zero, so a piece that ends left of the
                    // frontier adds nothing.
                    summary.ExpansionAddedMm += Math.Max(0.0, safeTailBestRight - frontierRight);
                    return true;
                }
            }

            // Deterministic broad rescue. Select the pieces most likely to bridge
            // the current gap (highest difficulty, then largest area) and try the
            // finite level/grid set.
            List<int> pieceOrder = pending
                .OrderByDescending(GetPlacementPriority)
                .ThenByDescending(i => groups[i].Area)
                .Take(maxPieceCandidates)
                .ToList();

            // Counted once per group tried, not per variant or pose.
            foreach (int idx in pieceOrder)
            {
                summary.ExpansionPiecesTested++;
                foreach (PreparedPolygon variant in groups[idx].Variants)
                {
                    // Resetting here makes maxLocalValidPerPose a per-variant budget across all
                    // its levels and cells.
                    localValidCandidates = 0;
                    Rect vb = variant.KernelBounds.IsEmpty ? variant.Bounds : variant.KernelBounds;
                    double minY = -vb.Top;
                    double maxY = areaHeight - vb.Bottom;
                    if (maxY + 1e-6 < minY)
                        continue;

                    // Vertical candidates are stored as grid cell indices, so snaps that round to
                    // the same cell are tested once.
                    HashSet<long> yCandidates = new HashSet<long>();
                    void AddY(double y)
                    {
                        // Clamping turns snaps that would leave the sheet into the nearest edge
                        // position instead of dropping them.
                        double clampedY = Math.Max(minY, Math.Min(maxY, y));
                        yCandidates.Add((long)Math.Round(clampedY / QuantizationMm));
                    }

                    AddY(minY);
                    AddY(maxY);
                    AddY((minY + maxY) * 0.5);

                    // Edge/gap snaps: align this variant’s vertical bounds with existing
                    // placed bounds.
                    foreach (var p in summary.Placements)
                    {
                        Rect pb = boundsProvider(p);
                        // These four snaps align the variant's top with the placed top, its bottom
                        // with the placed bottom, its top with the placed bottom (just below) and
                        // its bottom with the placed top (just above).
                        AddY(pb.Top - vb.Top);
                        AddY(pb.Bottom - vb.Bottom);
                        AddY(pb.Bottom - vb.Top);
                        AddY(pb.Top - vb.Bottom);
                    }
                    // Only the cells nearest the vertical middle are kept, with the lower cell
                    // first on ties so the order is fixed.
                    List<long> yList = yCandidates
                        .OrderBy(v => Math.Abs(v * QuantizationMm - (minY + maxY) * 0.5))
                        .ThenBy(v => v)
                        .Take(maxPoseCandidates)
                        .ToList();

                    foreach (double levelStep in levels)
                    {
                        summary.ExpansionLevelsTested++;
                        // The per-level test budget starts fresh at each gap level.
                        localExpansionTests = 0;
                        double desiredLeft = frontierRight + levelStep;
                        foreach (long yCell in yList)
                        {
                            // Reaching either cap sets a flag that ends the whole search, not just
                            // this level; the flag is checked after each enclosing loop.
                            if (localExpansionTests >= maxValidPerLevel || localValidCandidates >= maxLocalValidPerPose)
                            {
                                localCapReached = true;
                                break;
                            }
                            if (shouldStop())
                            {
                                // If we already have a valid bridge, keep it instead of
                                // waiting for every exact kernel candidate at every level.
                                if (best != null)
                                {
                                    timedOut = true;
                                    break;
                                }
                                // With no valid bridge yet, a stop request fails the call and
                                // marks the summary as timed out.
                                summary.TimedOut = true;
                                return false;
                            }

                            double offsetY = yCell * QuantizationMm;
                            var placement = new ExperimentalKernelPlacement
                            {
                                Piece = variant.Piece,
                                OffsetX = Math.Round((desiredLeft - vb.Left) / QuantizationMm) * QuantizationMm,
                                OffsetY = offsetY,
                                RotationDeg = variant.RotationDeg
                            };

                            if (!TestGuidedCandidate(placement, out Rect candidateBounds))
                                continue;

                            // Contour contact runs its tests through TestGuidedCandidate, which
                            // bumps both local counters. Restoring them afterwards keeps its many
                            // tests from using up the level and variant budgets.
                            int testsBeforeContact = localExpansionTests;
                            int validBeforeContact = localValidCandidates;
                            ExperimentalKernelPlacement exactStart = placement;
                            Rect exactBounds = candidateBounds;
                            if (TryImproveContourContactPlacement(variant, exactStart, exactBounds, out ExperimentalKernelPlacement nudgedPlacement, out Rect nudgedBounds))
                            {
                                exactStart = nudgedPlacement;
                                exactBounds = nudgedBounds;
                            }

                            localExpansionTests = testsBeforeContact;
                            localValidCandidates = validBeforeContact;

                            // Left slide-back to reduce avoidable spaces while
                            // retaining exact validity. This is bounded and deterministic.
                            double[] slideSteps = { 25.0, 5.0, 1.0, QuantizationMm };
                            foreach (double slide in slideSteps)
                            {
                                while (localExpansionTests < maxValidPerLevel)
                                {
                                    var candidate = new ExperimentalKernelPlacement
                                    {
                                        Piece = exactStart.Piece,
                                        OffsetX = exactStart.OffsetX - slide,
                                        OffsetY = exactStart.OffsetY,
                                        RotationDeg = exactStart.RotationDeg
                                    };
                                    summary.SlideBackTests++;
                                    // A rejection, or a move off the sheet, ends this step size
                                    // and moves on to the next smaller one from the last valid
                                    // position.
                                    if (!TestGuidedCandidate(candidate, out Rect nextBounds))
                                        break;
                                    exactStart = candidate;
                                    exactBounds = nextBounds;
                                    summary.SlideBackMoves++;
                                }
                            }

                            double right = exactBounds.Right;
                            // The score orders by right edge, then left edge, then top edge, so
                            // ties at equal right prefer pieces further left and then higher.
                            double score = right * 1_000_000_000.0 + exactBounds.Left * 1_000_000.0 + exactBounds.Top;
                            if (right < bestRight - 1e-6
                                || (Math.Abs(right - bestRight) <= 1e-6 && (best == null || score < best.Score)))
                            {
                                bestRight = right;
                                bestGroup = idx;
                                best = new CoreV2PoseOption(variant, exactStart, score);
                            }
                        }
                        // Propagates a cap or stop break out to the piece loop.
                        if (localCapReached || timedOut)
                            break;
                    }
                    if (localCapReached || timedOut)
                        break;
                }
                if (localCapReached || timedOut)
                    break;
            }

            // No valid candidate at any level, cell or piece means the call fails without choosing
            // anything.
            if (best == null || bestGroup < 0)
                return false;

            // A bounded expansion result is still a completed, validated result.
            if (localCapReached)
                summary.ExpansionCandidateCapHits++;
            if (timedOut)
                summary.ExpansionGracefulPromotions++;

            selectedGroupIndex = bestGroup;
            selectedOption = best;
            summary.ExpansionPromoted++;
            summary.ExpansionRoundsCompleted++;
            summary.ExpansionAddedMm += Math.Max(0.0, bestRight - frontierRight);
            return true;

            // Checks the candidate against the sheet bounds and the whole-layout exact kernel.
            bool TestGuidedCandidate(ExperimentalKernelPlacement testedPlacement, out Rect testedBounds)
            {
                // The sheet test allows 0.25 mm of slack on each side. Counters and budgets are
                // only touched after it passes, so off-sheet candidates cost nothing.
                testedBounds = boundsProvider(testedPlacement);
                if (testedBounds.Left < -0.250001
                    || testedBounds.Top < -0.250001
                    || testedBounds.Right > areaWidth + 0.250001
                    || testedBounds.Bottom > areaHeight + 0.250001)
                    return false;

                summary.KernelChecks++;
                summary.ExpansionCandidatesTested++;
                localExpansionTests++;
                // With no kernel validator, any in-bounds candidate counts as valid.
                if (kernelValidator != null && kernelValidator(testedPlacement, summary.Placements).IsInvalid)
                {
                    summary.KernelRejects++;
                    return false;
                }

                summary.ExpansionValidCandidates++;
                localValidCandidates++;
                return true;
            }

            // A bounded, exact-kernel translation contact attempt. It aligns matching
            // edges of the moving and placed contours and projects vertices onto the
            // other contour's edges. Only valid translations with a smaller right edge
            // replace the best result.
            bool TryImproveContourContactPlacement(
                PreparedPolygon movingVariant,
                ExperimentalKernelPlacement expandedStart,
                Rect expandedBounds,
                out ExperimentalKernelPlacement bestPlacement,
                out Rect bestBounds)
            {
                // The outputs default to the starting placement, so a false return hands back the
                // input unchanged.
                bestPlacement = expandedStart;
                bestBounds = expandedBounds;
                ExperimentalKernelPlacement bestPlacementLocal = expandedStart;
                Rect bestBoundsLocal = expandedBounds;
                IReadOnlyList<Point> movingContour = movingVariant.OuterContour;
                // Contact needs at least two moving contour points and at least one placed variant
                // to touch.
                if (movingContour == null || movingContour.Count < 2 || placedVariants.Count == 0)
                    return false;

                double startRight = expandedBounds.Right;
                double bestRightLocal = startRight;
                bool improved = false;
                // The test budget counts from testsAtEntry, so earlier tests in this call do not
                // reduce it.
                int maxTests = finalRescue ? 4000 : (searchOptions.LargeLayoutFastBaseline ? 640 : 2200);
                int testsAtEntry = localExpansionTests;
                // Tried offsets are deduplicated by grid cell across every strategy and placed
                // piece in this attempt.
                var dedup = new HashSet<(long, long)>();
                int movingCount = movingContour.Count;
                // The stride samples roughly 48 to 96 vertices; 500 points give a stride of 10 and
                // 50 samples.
                int movingStride = Math.Max(1, movingCount / 48);
                // In each returned edge, Item1 and Item2 are its endpoints and Item3 is used as
                // its length.
                var movingEdges = LongestEdges(movingContour, 16);

                // summary.Placements and placedVariants are paired by index. The loop stops if
                // placedVariants runs out first.
                for (int placedIndex = 0; placedIndex < summary.Placements.Count; placedIndex++)
                {
                    if (localExpansionTests - testsAtEntry >= maxTests || shouldStop() || placedIndex >= placedVariants.Count)
                        break;

                    ExperimentalKernelPlacement placed = summary.Placements[placedIndex];
                    IReadOnlyList<Point> placedContour = placedVariants[placedIndex].OuterContour;
                    if (placedContour == null || placedContour.Count < 2)
                        continue;

                    int placedCount = placedContour.Count;
                    int placedStride = Math.Max(1, placedCount / 48);

                    // Edge-to-edge alignment of similar, parallel edges.
                    foreach (var placedEdge in LongestEdges(placedContour, 16))
                    {
                        if (localExpansionTests - testsAtEntry >= maxTests)
                            break;
                        if (shouldStop())
                            break;

                        double edgeDx = placedEdge.Item2.X - placedEdge.Item1.X;
                        double edgeDy = placedEdge.Item2.Y - placedEdge.Item1.Y;
                        double edgeLength = placedEdge.Item3;
                        if (edgeLength <= 0.001)
                            continue;

                        // This is the unit normal of the placed edge, used to nudge an aligned
                        // edge slightly to either side.
                        double normalX = -edgeDy / edgeLength;
                        double normalY = edgeDx / edgeLength;
                        // Contours are in local coordinates; adding the placement offset gives
                        // sheet coordinates.
                        Point placedStart = new Point(placedEdge.Item1.X + placed.OffsetX, placedEdge.Item1.Y + placed.OffsetY);
                        Point placedEnd = new Point(placedEdge.Item2.X + placed.OffsetX, placedEdge.Item2.Y + placed.OffsetY);

                        foreach (var movingEdge in movingEdges)
                        {
                            if (localExpansionTests - testsAtEntry >= maxTests)
                                break;
                            if (shouldStop())
                                break;

                            double movingDx = movingEdge.Item2.X - movingEdge.Item1.X;
                            double movingDy = movingEdge.Item2.Y - movingEdge.Item1.Y;
                            double movingLength = movingEdge.Item3;
                            // An edge pair is used only if the lengths differ by at most 3.5% and
                            // the cross-product sine is at most 0.025, so the edges are nearly
                            // parallel or antiparallel. Lengths 100 and 103 pass, since 3 / 103 ≈
                            // 0.029.
                            if (movingLength <= 0.001
                                || Math.Abs(edgeLength - movingLength) / Math.Max(edgeLength, movingLength) > 0.035
                                || Math.Abs((edgeDx * movingDy - edgeDy * movingDx) / (edgeLength * movingLength)) > 0.025)
                                continue;

                            // This offset lays the moving edge's start on the placed start. It is
                            // tried only if the moving end then lands within max(1, 1.5% of
                            // length) of the placed end.
                            double shiftX = placedStart.X - movingEdge.Item1.X;
                            double shiftY = placedStart.Y - movingEdge.Item1.Y;
                            Point shiftedEnd = new Point(movingEdge.Item2.X + shiftX, movingEdge.Item2.Y + shiftY);
                            if (Math.Sqrt((shiftedEnd.X - placedEnd.X) * (shiftedEnd.X - placedEnd.X)
                                    + (shiftedEnd.Y - placedEnd.Y) * (shiftedEnd.Y - placedEnd.Y)) <= Math.Max(1.0, edgeLength * 0.015))
                                TryNormalNudges(shiftX, shiftY);

                            // The same alignment with the moving edge reversed, so an antiparallel
                            // edge can lie flush against the placed edge.
                            double reverseX = placedStart.X - movingEdge.Item2.X;
                            double reverseY = placedStart.Y - movingEdge.Item2.Y;
                            Point reversedEnd = new Point(movingEdge.Item1.X + reverseX, movingEdge.Item1.Y + reverseY);
                            if (Math.Sqrt((reversedEnd.X - placedEnd.X) * (reversedEnd.X - placedEnd.X)
                                    + (reversedEnd.Y - placedEnd.Y) * (reversedEnd.Y - placedEnd.Y)) <= Math.Max(1.0, edgeLength * 0.015))
                                TryNormalNudges(reverseX, reverseY);
                        }

                        void TryNormalNudges(double baseX, double baseY)
                        {
                            // The nudges step along the normal by 0, one grid cell, ±0.1, ±0.25
                            // and ±0.5 mm, looking for a valid position just touching either side
                            // of the edge.
                            foreach (double nudge in new[] { 0.0, QuantizationMm, -0.1, 0.25, -0.25, 0.5, -0.5 })
                            {
                                if (localExpansionTests - testsAtEntry >= maxTests || shouldStop())
                                    break;
                                TryContactOffset(baseX + normalX * nudge, baseY + normalY * nudge);
                            }
                        }
                    }

                    // Moving vertices projected onto placed edges.
                    for (int movingIndex = 0; movingIndex < movingCount; movingIndex += movingStride)
                    {
                        Point movingVertex = movingContour[movingIndex];
                        Point movingWorld = new Point(movingVertex.X + expandedStart.OffsetX, movingVertex.Y + expandedStart.OffsetY);
                        // Segments join strided samples, and the last one is clipped to the final
                        // vertex. They are chords of the contour rather than its exact edges.
                        for (int segmentIndex = 0; segmentIndex < placedCount - 1; segmentIndex += placedStride)
                        {
                            Point segmentStart = placedContour[segmentIndex];
                            Point segmentEnd = placedContour[Math.Min(segmentIndex + placedStride, placedCount - 1)];
                            Point worldStart = new Point(segmentStart.X + placed.OffsetX, segmentStart.Y + placed.OffsetY);
                            Point worldEnd = new Point(segmentEnd.X + placed.OffsetX, segmentEnd.Y + placed.OffsetY);
                            Point closest = ClosestPointOnSegment(movingWorld, worldStart, worldEnd);
                            // The closest point minus the local vertex is the absolute offset that
                            // puts this vertex on the placed segment. A false result means the
                            // budget is gone, so the inner loop stops.
                            if (!TryContactOffset(closest.X - movingVertex.X, closest.Y - movingVertex.Y))
                                break;
                        }
                    }

                    // Placed vertices projected onto moving edges.
                    for (int placedVertexIndex = 0; placedVertexIndex < placedCount; placedVertexIndex += placedStride)
                    {
                        Point placedVertex = placedContour[placedVertexIndex];
                        Point placedWorld = new Point(placedVertex.X + placed.OffsetX, placedVertex.Y + placed.OffsetY);
                        for (int segmentIndex = 0; segmentIndex < movingCount - 1; segmentIndex += movingStride)
                        {
                            Point segmentStart = movingContour[segmentIndex];
                            Point segmentEnd = movingContour[Math.Min(segmentIndex + movingStride, movingCount - 1)];
                            Point worldStart = new Point(segmentStart.X + expandedStart.OffsetX, segmentStart.Y + expandedStart.OffsetY);
                            Point worldEnd = new Point(segmentEnd.X + expandedStart.OffsetX, segmentEnd.Y + expandedStart.OffsetY);
                            Point closest = ClosestPointOnSegment(placedWorld, worldStart, worldEnd);
                            // The gap from the moving segment to the placed vertex is added to the
                            // starting offset, which moves the moving edge onto that vertex.
                            double deltaX = placedWorld.X - closest.X;
                            double deltaY = placedWorld.Y - closest.Y;
                            if (!TryContactOffset(expandedStart.OffsetX + deltaX, expandedStart.OffsetY + deltaY))
                                break;
                        }
                    }
                }

                bestPlacement = bestPlacementLocal;
                bestBounds = bestBoundsLocal;
                if (improved)
                    summary.ContourContactGainMm += Math.Max(0.0, startRight - bestRightLocal);
                return improved;

                // Returns false only when the test budget is exhausted or the search must stop.
                bool TryContactOffset(double offsetX, double offsetY)
                {
                    // Only budget exhaustion or a stop returns false. Duplicate, invalid and
                    // non-improving offsets return true so the callers keep searching.
                    if (localExpansionTests - testsAtEntry >= maxTests || shouldStop())
                        return false;

                    // Offsets are snapped to grid cells before deduplication, so the placement
                    // tested is always on the grid.
                    long cellX = (long)Math.Round(offsetX / QuantizationMm);
                    long cellY = (long)Math.Round(offsetY / QuantizationMm);
                    if (!dedup.Add((cellX, cellY)))
                        return true;

                    var contactPlacement = new ExperimentalKernelPlacement
                    {
                        Piece = movingVariant.Piece,
                        OffsetX = cellX * QuantizationMm,
                        OffsetY = cellY * QuantizationMm,
                        RotationDeg = movingVariant.RotationDeg
                    };
                    summary.ContourContactCandidates++;
                    if (!TestGuidedCandidate(contactPlacement, out Rect contactBounds))
                        return true;

                    summary.ContourContactValid++;
                    // Only right edges smaller than the current local best by more than 1e-6
                    // replace it.
                    if (contactBounds.Right >= bestRightLocal - 1e-6)
                        return true;

                    // Overlapping bounding boxes are only counted, not rejected. The kernel has
                    // already accepted the shapes, so interlocking pieces whose boxes overlap are
                    // still taken.
                    bool boundsOverlap = false;
                    foreach (ExperimentalKernelPlacement existing in summary.Placements)
                    {
                        Rect existingBounds = boundsProvider(existing);
                        if (contactBounds.IntersectsWith(existingBounds))
                        {
                            boundsOverlap = true;
                            break;
                        }
                    }

                    bestPlacementLocal = contactPlacement;
                    bestBoundsLocal = contactBounds;
                    bestRightLocal = contactBounds.Right;
                    improved = true;
                    summary.ContourContactMoves++;
                    if (boundsOverlap)
                        summary.ContourContactBoundsOverlapAccepted++;
                    return true;
                }
            }
        }

        // Rolls the layout back to the most recent choice frame that still has an
        // untried alternative and applies that alternative.
        internal bool TryBacktrack()
        {
            // depth also counts exhausted frames that are popped and dropped, so it limits how far
            // back one call can go.
            int depth = 0;
            while (choiceStack.Count > 0 && summary.RollbackCount < maximumRollbacks && depth < maximumBacktrackDepth)
            {
                depth++;
                CoreV2ChoiceFrame frame = choiceStack.Pop();
                // A frame with no alternatives left is discarded for good, not pushed back.
                if (frame.NextAlternativeIndex >= frame.Alternatives.Count)
                    continue;

                summary.BacktrackCount++;
                summary.RollbackCount++;
                // The three lists are truncated to the same count before the frame's choice; this
                // keeps their indices in step.
                while (summary.Placements.Count > frame.PlacementCountBefore)
                    summary.Placements.RemoveAt(summary.Placements.Count - 1);
                while (placedVariants.Count > frame.PlacementCountBefore)
                    placedVariants.RemoveAt(placedVariants.Count - 1);
                while (effectiveOrder.Count > frame.PlacementCountBefore)
                    effectiveOrder.RemoveAt(effectiveOrder.Count - 1);

                // pending is restored from a copy of the frame's snapshot, so later edits to
                // pending leave the snapshot untouched.
                pending = new List<int>(frame.PendingBefore);
                CoreV2PoseOption option = frame.Alternatives[frame.NextAlternativeIndex];
                frame.NextAlternativeIndex++;
                // The frame goes back on the stack with its index advanced, so the next backtrack
                // tries the alternative after this one.
                choiceStack.Push(frame);
                summary.Placements.Add(option.Placement);
                placedVariants.Add(option.Variant);
                effectiveOrder.Add(groups[frame.GroupIndex].Piece.Name);
                pending.Remove(frame.GroupIndex);
                summary.AlternativesTried++;
                return true;
            }
            return false;
        }

        internal int StructuralRank(int index)
        {
            // A missing index ranks int.MaxValue and sorts last. This overload assumes
            // structuralOrderRank is not null, unlike StructuralRankOrLast.
            return structuralOrderRank.TryGetValue(index, out int rank) ? rank : int.MaxValue;
        }

        internal int StructuralRankOrLast(int index)
        {
            return structuralOrderRank != null && structuralOrderRank.TryGetValue(index, out int rank) ? rank : int.MaxValue;
        }

        internal int StructuralRank((int, List<CoreV2PoseOption>) item)
        {
            return structuralOrderRank.TryGetValue(item.Item1, out int rank) ? rank : int.MaxValue;
        }

        internal double CandidateDifficulty((int, List<CoreV2PoseOption>) item)
        {
            // Difficulty is the placement priority of the candidate's group index.
            return GetPlacementPriority(item.Item1);
        }

        internal double CandidateDifficulty(((int, List<CoreV2PoseOption>), int, int, double) ranked)
        {
            return GetPlacementPriority(ranked.Item1.Item1);
        }

        internal double PlacementRight(ExperimentalKernelPlacement placement)
        {
            return boundsProvider(placement).Right;
        }

        internal bool IsForcedAnchor((int, List<CoreV2PoseOption>) item)
        {
            // Piece names are matched against the forced anchor without regard to case.
            return string.Equals(groups[item.Item1].Piece.Name, forcedAnchorName, StringComparison.OrdinalIgnoreCase);
        }

        internal string CandidateLabel((int, List<CoreV2PoseOption>) item)
        {
            return $"{groups[item.Item1].Piece.Name}:{GetPlacementPriority(item.Item1):0}";
        }

        internal string DescribeCandidate((int, List<CoreV2PoseOption>) item, int rank)
        {
            // Up to four distinct normalized rotations are listed, each formatted with at most
            // three decimals and joined by "/".
            string rotations = string.Join("/", item.Item2
                .Select(option => NormalizeRotation(option.Placement.RotationDeg).ToString("0.###"))
                .Distinct(StringComparer.Ordinal)
                .Take(4));
            // The rank is shown 1-based. best reads the first option's score, so the option list
            // must not be empty.
            return $"S{rank + 1}:{groups[item.Item1].Piece.Name}(difficulty={GetPlacementPriority(item.Item1):0},"
                + $"poses={item.Item2.Count},best={item.Item2[0].Score:0.###},rot={rotations})";
        }

        internal string CandidateName((int, List<CoreV2PoseOption>) item)
        {
            return groups[item.Item1].Piece.Name;
        }

        internal double PlacedRight(int index)
        {
            return boundsProvider(summary.Placements[index]).Right;
        }

        internal double PlacedWidth(int index)
        {
            return boundsProvider(summary.Placements[index]).Width;
        }

        internal string BuildPlacementCacheKey(
            ExperimentalKernelPlacement placement,
            Rect bounds,
            IReadOnlyList<ExperimentalKernelPlacement> neighbours)
        {
            // The capacity is a size estimate for the piece entry plus one entry per neighbour.
            var key = new StringBuilder(96 + neighbours.Count * 48);
            // Pieces are identified by identity hash, ignoring any overridden GetHashCode.
            // Positions and rotation are rounded to thousandths, so Left 12.3456 becomes 12346 and
            // a sub-micron shift gives the same key.
            key.Append(RuntimeHelpers.GetHashCode(placement.Piece)).Append(':')
                .Append((long)Math.Round(bounds.Left * 1000.0)).Append(':')
                .Append((long)Math.Round(bounds.Top * 1000.0)).Append(':')
                .Append((long)Math.Round(NormalizeRotation(placement.RotationDeg) * 1000.0)).Append('|')
                .Append(neighbours.Count);
            // Neighbours are appended in list order, so the same neighbours in a different order
            // give a different key.
            for (int i = 0; i < neighbours.Count; i++)
            {
                ExperimentalKernelPlacement neighbour = neighbours[i];
                Rect neighbourBounds = boundsProvider(neighbour);
                key.Append(';').Append(RuntimeHelpers.GetHashCode(neighbour.Piece)).Append(':')
                    .Append((long)Math.Round(neighbourBounds.Left * 1000.0)).Append(':')
                    .Append((long)Math.Round(neighbourBounds.Top * 1000.0)).Append(':')
                    .Append((long)Math.Round(NormalizeRotation(neighbour.RotationDeg) * 1000.0));
            }
            return key.ToString();
        }

        internal void ResetClusterGlobalExactCache<T>(ICollection<T> clusterGlobalExactCache)
        {
            // The reset counter only rises when the cache actually held entries.
            if (clusterGlobalExactCache.Count > 0)
            {
                clusterGlobalExactCache.Clear();
                summary.ClusterGlobalExactCacheResets++;
            }
        }
    }
}
