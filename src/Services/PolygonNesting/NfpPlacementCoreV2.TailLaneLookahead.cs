/*
 * Simulates and helps choose part placements in a horizontal strip of fixed height, where parts
 * are grouped into vertical lanes tracked by the scope's parallel lists laneX, laneWidth,
 * laneNextY and laneMembers. TryPlaceFirst works on copies of those lanes and of
 * result.Placements: it adds a first candidate, then greedily places the next missing groups and
 * returns metrics a caller can compare between candidates. The other methods score positions found
 * from no-fit polygons (NFP), validate bounds and kernel collisions against placed parts, measure
 * strip width, count which pieces block the frontier, and list rotations to retry. Shared state
 * includes boundsProvider, areaHeight, gapMm, groups, missing, kernelValidator and counters on
 * result and the scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
    private sealed partial class ControlledPlacementScope
    {
        /// <summary>
        /// Returns Fit=false as soon as one lookahead group has no position, with metrics of the
        /// partial state. HeightMetric sums the free height under each lane's next Y, so with
        /// areaHeight 100 and lanes at next Y 40 and 100 it is 60. UsedMissingDepth counts the
        /// groups placed before stopping.
        /// </summary>
        internal (bool Fit, double Width, int LaneCount, int SamePieceVerticalGroups, double HeightMetric, int UsedMissingDepth) TryPlaceFirst(ExperimentalKernelPlacement firstCandidate, Rect firstBounds, bool firstUsesExistingLane, int firstLaneIndex, int requestedDepth)
        {
            // The lookahead extends only these copies, and the inner member lists are copied as
            // well, so the method's own lane edits never reach the scope's lists.
            List<ExperimentalKernelPlacement> nextPlacements = new List<ExperimentalKernelPlacement>(result.Placements) { firstCandidate };
            List<double> shadowLaneX = new List<double>(laneX);
            List<double> shadowLaneWidth = new List<double>(laneWidth);
            List<double> shadowLaneNextY = new List<double>(laneNextY);
            List<List<ExperimentalKernelPlacement>> shadowLaneMembers = laneMembers.Select(x => new List<ExperimentalKernelPlacement>(x)).ToList();

            // The lane widens to the union of its span and the candidate's: lane X 10, width 20
            // and bounds 5..35 give X 5, width 30. Next Y only moves down, to bottom plus gap,
            // capped at areaHeight.
            if (firstUsesExistingLane && firstLaneIndex >= 0 && firstLaneIndex < shadowLaneX.Count)
            {
                double right = shadowLaneX[firstLaneIndex] + shadowLaneWidth[firstLaneIndex];
                double left = Math.Min(shadowLaneX[firstLaneIndex], firstBounds.Left);
                double newRight = Math.Max(right, firstBounds.Right);
                shadowLaneX[firstLaneIndex] = left;
                shadowLaneWidth[firstLaneIndex] = Math.Max(0, newRight - left);
                shadowLaneNextY[firstLaneIndex] = Math.Min(areaHeight, Math.Max(shadowLaneNextY[firstLaneIndex], firstBounds.Bottom + gapMm));
                shadowLaneMembers[firstLaneIndex].Add(firstCandidate);
            }
            else
            {
                // An out-of-range lane index also falls here and opens a new lane at the
                // candidate's bounds.
                shadowLaneX.Add(firstBounds.Left);
                shadowLaneWidth.Add(firstBounds.Width);
                shadowLaneNextY.Add(Math.Min(areaHeight, firstBounds.Bottom + gapMm));
                shadowLaneMembers.Add(new List<ExperimentalKernelPlacement>() { firstCandidate });
            }

            int usedMissingDepth = 0;
            // The depth is clamped to 0..missing.Count. With depth 0 the loop is skipped and the
            // metrics describe firstCandidate alone.
            int searchDepth = Math.Min(Math.Max(0, requestedDepth), missing.Count);
            foreach (var nextGroup in missing.Take(searchDepth))
            {
                ExperimentalKernelPlacement bestNfp = null!;
                Rect bestNfpBounds = Rect.Empty;
                int bestNfpLane = -1;
                double bestNfpRight = double.PositiveInfinity;
                double bestNfpTop = double.PositiveInfinity;
                // Rightmost edge of everything placed so far. With no non-empty bounds,
                // Rect.Empty.Right gives negative infinity.
                double bestNfpFrontier = nextPlacements.Select(boundsProvider).Where(r => !r.IsEmpty).DefaultIfEmpty(Rect.Empty).Max(r => r.Right);
                // Only the ten lanes with the largest right edge are tried, rightmost first.
                List<int> nfpLaneIndexes = Enumerable.Range(0, shadowLaneX.Count)
                    .OrderByDescending(i => shadowLaneX[i] + shadowLaneWidth[i])
                    .Take(Math.Min(10, shadowLaneX.Count))
                    .ToList();

                // Variants are tried by ascending height, then width, using kernel bounds when
                // present. Because only strict improvements replace the best, this order settles
                // ties.
                foreach (PreparedPolygon movingVariant in nextGroup.Variants.OrderBy(v => v.KernelBounds.IsEmpty ? v.Bounds.Height : v.KernelBounds.Height).ThenBy(v => v.KernelBounds.IsEmpty ? v.Bounds.Width : v.KernelBounds.Width))
                {
                    Rect movingBounds = movingVariant.KernelBounds.IsEmpty ? movingVariant.Bounds : movingVariant.KernelBounds;
                    // Allows 0.25 of overhang, the same tolerance as the boundary check in
                    // ValidatePlacementWithKernel.
                    if (movingBounds.IsEmpty || movingBounds.Height > areaHeight + 0.250001) continue;

                    foreach (int lane in nfpLaneIndexes)
                    {
                        // The anchors are the strip top, bottom alignment and the lane's next Y,
                        // plus a spot just below and just above each placement in the lane's x
                        // window. SortedSet removes duplicates and sorts ascending, so Take(10)
                        // keeps the ten topmost.
                        var yAnchors = new SortedSet<double>() { 0, Math.Max(0, areaHeight - movingBounds.Height), shadowLaneNextY[lane] };
                        double laneMinX = shadowLaneX[lane] - 0.001;
                        // The window is at least as wide as the moving part and padded by 0.001 on
                        // each side.
                        double laneMaxX = shadowLaneX[lane] + Math.Max(shadowLaneWidth[lane], movingBounds.Width) + 0.001;
                        foreach (ExperimentalKernelPlacement p in nextPlacements)
                        {
                            Rect b = boundsProvider(p);
                            if (b.IsEmpty) continue;
                            if (b.Right < laneMinX || b.Left > laneMaxX) continue;
                            yAnchors.Add(Math.Max(0, b.Bottom + gapMm));
                            yAnchors.Add(Math.Max(0, b.Top - gapMm - movingBounds.Height));
                        }

                        foreach (double movingMinY in yAnchors.Take(10))
                        {
                            // Skips anchors whose part would pass the strip bottom by more than
                            // 0.0001.
                            if (movingMinY + movingBounds.Height > areaHeight + 0.0001) continue;
                            var candidate = new ExperimentalKernelPlacement
                            {
                                Piece = nextGroup.Piece,
                                OffsetX = shadowLaneX[lane] - movingBounds.Left,
                                OffsetY = movingMinY - movingBounds.Top,
                                RotationDeg = movingVariant.RotationDeg
                            };
                            if (!TryPlaceCandidate(candidate, nextPlacements, out Rect fitBounds)) continue;
                            // Any fit inside the current frontier scores the frontier itself. With
                            // frontier 200, fits ending at 180 and 195 both score 200, and the one
                            // with the smaller Top wins.
                            double rightMetric = Math.Max(bestNfpFrontier, fitBounds.Right);
                            if (rightMetric < bestNfpRight - 0.000001 || (Math.Abs(rightMetric - bestNfpRight) <= 0.000001 && fitBounds.Top < bestNfpTop - 0.000001))
                            {
                                bestNfp = candidate;
                                bestNfpBounds = fitBounds;
                                bestNfpLane = lane;
                                bestNfpRight = rightMetric;
                                bestNfpTop = fitBounds.Top;
                            }
                        }
                    }
                }

                // Fallback when no lane position fits: the part goes just past the frontier at
                // extra gaps 0, 0.5 and 2, aligned to the top, middle and bottom. The first fit is
                // taken and lane -1 opens a new lane.
                if (bestNfp == null)
                {
                    foreach (PreparedPolygon movingVariant in nextGroup.Variants.OrderBy(v => v.KernelBounds.IsEmpty ? v.Bounds.Height : v.KernelBounds.Height).ThenBy(v => v.KernelBounds.IsEmpty ? v.Bounds.Width : v.KernelBounds.Width))
                    {
                        Rect movingBounds = movingVariant.KernelBounds.IsEmpty ? movingVariant.Bounds : movingVariant.KernelBounds;
                        if (movingBounds.IsEmpty || movingBounds.Height > areaHeight + 0.250001) continue;
                        foreach (double startGap in new[] { 0.0, 0.5, 2.0 })
                        {
                            double minX = bestNfpFrontier + gapMm + startGap;
                            foreach (double minY in new[] { 0, Math.Max(0, (areaHeight - movingBounds.Height) * 0.5), Math.Max(0, areaHeight - movingBounds.Height) })
                            {
                                var candidate = new ExperimentalKernelPlacement
                                {
                                    Piece = nextGroup.Piece,
                                    OffsetX = minX - movingBounds.Left,
                                    OffsetY = minY - movingBounds.Top,
                                    RotationDeg = movingVariant.RotationDeg
                                };
                                if (!TryPlaceCandidate(candidate, nextPlacements, out Rect fitBounds)) continue;
                                bestNfp = candidate;
                                bestNfpBounds = fitBounds;
                                bestNfpLane = -1;
                                bestNfpRight = Math.Max(bestNfpFrontier, fitBounds.Right);
                                bestNfpTop = fitBounds.Top;
                                break;
                            }
                            if (bestNfp != null) break;
                        }
                        if (bestNfp != null) break;
                    }
                }

                // The group can't be placed, so the lookahead stops and reports the partial state.
                if (bestNfp == null)
                {
                    double frontier0 = nextPlacements.Select(boundsProvider).Where(r => !r.IsEmpty).DefaultIfEmpty(Rect.Empty).Max(r => r.Right);
                    int samePieceVerticalGroups = shadowLaneMembers.Count(list => list.Count > 1);
                    double usedHeightMetric = shadowLaneNextY.Sum(y => Math.Max(0, areaHeight - y));
                    return (false, frontier0, shadowLaneX.Count, samePieceVerticalGroups, usedHeightMetric, usedMissingDepth);
                }

                nextPlacements.Add(bestNfp);
                // Commits the chosen position with the same lane update as the first candidate.
                if (bestNfpLane >= 0)
                {
                    double right = shadowLaneX[bestNfpLane] + shadowLaneWidth[bestNfpLane];
                    double left = Math.Min(shadowLaneX[bestNfpLane], bestNfpBounds.Left);
                    double newRight = Math.Max(right, bestNfpBounds.Right);
                    shadowLaneX[bestNfpLane] = left;
                    shadowLaneWidth[bestNfpLane] = Math.Max(0, newRight - left);
                    shadowLaneNextY[bestNfpLane] = Math.Min(areaHeight, Math.Max(shadowLaneNextY[bestNfpLane], bestNfpBounds.Bottom + gapMm));
                    shadowLaneMembers[bestNfpLane].Add(bestNfp);
                }
                else
                {
                    shadowLaneX.Add(bestNfpBounds.Left);
                    shadowLaneWidth.Add(bestNfpBounds.Width);
                    shadowLaneNextY.Add(Math.Min(areaHeight, bestNfpBounds.Bottom + gapMm));
                    shadowLaneMembers.Add(new List<ExperimentalKernelPlacement>() { bestNfp });
                }
                usedMissingDepth++;
            }

            // Width here is the maximum right edge, not right minus left as in MeasureWidth.
            double width = nextPlacements.Select(boundsProvider).Where(r => !r.IsEmpty).DefaultIfEmpty(Rect.Empty).Max(r => r.Right);
            int groups = shadowLaneMembers.Count(list => list.Count > 1);
            double heightMetric = shadowLaneNextY.Sum(y => Math.Max(0, areaHeight - y));
            return (true, width, shadowLaneX.Count, groups, heightMetric, usedMissingDepth);
        }

        /// <summary>
        /// The area is truncated to int by the cast.
        /// </summary>
        internal ((IsoPiece? Piece, List<PreparedPolygon> Variants) Group, int Index, int Area) CreateOrderKey((IsoPiece? Piece, List<PreparedPolygon> Variants) g, int index)
        {
            return (g, index, (int)GetGroupMaxContourArea(g.Variants));
        }

        /// <summary>
        /// Maps empty bounds to negative infinity so a Max over placements ignores them.
        /// </summary>
        internal double GetRightOrNegativeInfinity(ExperimentalKernelPlacement p)
        {
            Rect b = boundsProvider(p);
            if (!b.IsEmpty)
                return b.Right;
            return double.NegativeInfinity;
        }

        internal void TryAddNfpLaneCandidate(
            PreparedPolygon movingVariant,
            double offsetX,
            double offsetY,
            IsoPiece? piece,
            double frontier,
            ref int candidateBudget,
            HashSet<(long, long, long)> seenOffsets,
            ref double nfpLaneScore,
            ref ExperimentalKernelPlacement? nfpLaneCandidate,
            ref Rect nfpLaneBounds)
        {
            // The counter guard keeps the later increment from overflowing.
            if (laneOpenNfpCandidates >= int.MaxValue || candidateBudget <= 0)
                return;

            // Offsets and rotation are rounded to tenths, so 12.31 and 12.34 share a key (123) and
            // the second is dropped. The budget is spent only on new keys, but it is spent before
            // validation, so rejected positions still use it up.
            var offsetKey = ((long)Math.Round(offsetX * 10), (long)Math.Round(offsetY * 10), (long)Math.Round(movingVariant.RotationDeg * 10));
            if (!seenOffsets.Add(offsetKey))
                return;

            candidateBudget--;
            laneOpenNfpCandidates++;
            var candidate = new ExperimentalKernelPlacement
            {
                Piece = piece,
                OffsetX = offsetX,
                OffsetY = offsetY,
                RotationDeg = movingVariant.RotationDeg
            };
            // TryAcceptAligned may adjust the placement, and the fitted version replaces the
            // candidate.
            if (!TryAcceptAligned(candidate, movingVariant.KernelBounds.IsEmpty ? movingVariant.Bounds : movingVariant.KernelBounds, out ExperimentalKernelPlacement fitted, out Rect fitBounds))
                return;

            candidate = fitted;
            laneOpenNfpValidCandidates++;
            double rightMetric = Math.Max(frontier, fitBounds.Right);
            // Distance from the part to the nearer of the strip's top and bottom edges.
            double edgeDistance = Math.Min(Math.Max(0, fitBounds.Top), Math.Max(0, areaHeight - fitBounds.Bottom));
            // The right edge dominates and edge distance breaks ties. Right 150 with top 10 and
            // bottom 90 in height 100 scores 150010. A lower score wins, and a score equal to the
            // best within 1e-6 is rejected, so the first one found keeps a tie.
            double score = rightMetric * 1000 + edgeDistance;
            if (score >= nfpLaneScore - 0.000001)
                return;

            nfpLaneScore = score;
            nfpLaneCandidate = candidate;
            nfpLaneBounds = fitBounds;
        }

        /// <summary>
        /// Width runs from min(0, leftmost) to rightmost, so left -2 and right 50 give 52. Parts
        /// left of zero widen the result, and an empty set gives 0.
        /// </summary>
        internal double MeasureWidth(IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            List<Rect> bounds = placements.Select(boundsProvider).Where(b => !b.IsEmpty).ToList();
            if (bounds.Count == 0)
                return 0;
            return bounds.Max(b => b.Right) - Math.Min(0, bounds.Min(b => b.Left));
        }

        internal ExperimentalKernelValidationResult ValidatePlacementWithKernel(ExperimentalKernelPlacement candidate, out Rect cb)
        {
            cb = boundsProvider(candidate);
            // Checks left, top and bottom with a 0.25 tolerance. The right side has no limit
            // because the strip grows rightwards.
            if (cb.IsEmpty || cb.Left < -0.250001 || cb.Top < -0.250001 || cb.Bottom > areaHeight + 0.250001)
            {
                return new ExperimentalKernelValidationResult
                {
                    IsInvalid = true,
                    Kind = "boundary",
                    Pair = candidate.Piece?.Name ?? "-",
                    Reason = "TAIL-BOUNDARY"
                };
            }

            if (kernelValidator == null)
                return ExperimentalKernelValidationResult.Valid();

            // Only parts in result.Placements whose bounds come within this margin of the
            // candidate are passed to the validator.
            double margin = Math.Max(0.25, gapMm + 0.25);
            List<ExperimentalKernelPlacement> nearby = new List<ExperimentalKernelPlacement>();
            foreach (ExperimentalKernelPlacement placed in result.Placements)
            {
                Rect b = boundsProvider(placed);
                if (!b.IsEmpty && b.Right >= cb.Left - margin && b.Left <= cb.Right + margin && b.Bottom >= cb.Top - margin && b.Top <= cb.Bottom + margin)
                    nearby.Add(placed);
            }

            // KernelChecks and KernelRejects change only when a validator exists and is called.
            result.KernelChecks++;
            ExperimentalKernelValidationResult validation = kernelValidator(candidate, nearby);
            if (validation.IsInvalid)
                result.KernelRejects++;
            return validation;
        }

        internal bool TryValidateCandidate(ExperimentalKernelPlacement candidate, out Rect cb)
        {
            return !ValidatePlacementWithKernel(candidate, out cb).IsInvalid;
        }

        internal (int Index, double Right) GetLaneRight(int index)
        {
            // The maximum right edge of the lane's members. A lane with no non-empty bounds gets
            // negative infinity through the fallback Rect.Empty and the ternary.
            return (index, laneMembers[index]
                .Select(boundsProvider)
                .Where(b => !b.IsEmpty)
                .DefaultIfEmpty(Rect.Empty)
                .Max(b => b.IsEmpty ? double.NegativeInfinity : b.Right));
        }

        internal IEnumerable<ExperimentalKernelPlacement> GetLaneMembers(int index)
        {
            return laneMembers[index];
        }

        internal double GetRight(ExperimentalKernelPlacement p)
        {
            // Empty bounds yield Rect.Empty.Right, which is negative infinity.
            return boundsProvider(p).Right;
        }

        internal void RecordFrontierBlocker(IsoPiece? frontierPiece, ExperimentalKernelValidationResult? validation, Dictionary<string, Dictionary<string, int>> frontierBlockerHits)
        {
            // Counts, for each frontier piece name, how often each other piece is named in a
            // failed validation. Results with no pair or the "-" placeholder are ignored.
            if (frontierPiece == null || validation == null || !validation.IsInvalid || string.IsNullOrWhiteSpace(validation.Pair) || validation.Pair == "-")
                return;

            string frontierName = frontierPiece.Name ?? string.Empty;
            string? blockerName = null;
            // A pair written as "A <-> B" names the blocker as whichever side isn't the frontier,
            // matched case-insensitively.
            string[] pairParts = validation.Pair.Split(new[] { "<->" }, StringSplitOptions.RemoveEmptyEntries);
            if (pairParts.Length == 2)
            {
                string first = pairParts[0].Trim();
                string second = pairParts[1].Trim();
                if (string.Equals(first, frontierName, StringComparison.OrdinalIgnoreCase))
                    blockerName = second;
                else if (string.Equals(second, frontierName, StringComparison.OrdinalIgnoreCase))
                    blockerName = first;
            }

            if (string.IsNullOrWhiteSpace(blockerName))
            {
                // Fallback: the longest group piece name found inside Pair, other than the
                // frontier. Longest first stops a name that is a substring of another from
                // matching instead.
                foreach (IsoPiece piece in groups.Select(g => g.Piece!).OrderByDescending(piece => (piece.Name ?? string.Empty).Length))
                {
                    string name = piece.Name ?? string.Empty;
                    if (name.Length != 0 && !string.Equals(name, frontierName, StringComparison.OrdinalIgnoreCase) && validation.Pair.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        blockerName = name;
                        break;
                    }
                }
            }

            // A blocker that is the frontier piece itself is never counted.
            if (string.IsNullOrWhiteSpace(blockerName) || string.Equals(blockerName, frontierName, StringComparison.OrdinalIgnoreCase))
                return;

            if (!frontierBlockerHits.TryGetValue(frontierName, out Dictionary<string, int>? hits))
            {
                // Blocker names are case-insensitive within each frontier entry. The outer
                // dictionary keeps the comparer the caller gave it.
                hits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                frontierBlockerHits[frontierName] = hits;
            }

            // TryGetValue leaves count at 0 for a new blocker, so its first hit stores 1.
            hits.TryGetValue(blockerName, out int count);
            hits[blockerName] = count + 1;
        }

        internal (ExperimentalKernelPlacement Placement, int Index, Rect Bounds) CreateIndexedBounds(ExperimentalKernelPlacement placement, int index)
        {
            return (placement, index, boundsProvider(placement));
        }

        internal List<double> GetRotationCandidates(IsoPiece? piece, double originalRotation)
        {
            // A piece not found in groups gives the default tuple with null Variants, so only
            // originalRotation is returned.
            var group = groups.FirstOrDefault(g => ReferenceEquals(g.Piece, piece));
            // Rotations equal to 4 decimals are merged. The original comes first, then the rest
            // ascending: variants 0, 90, 180 and 90.00001 with original 90 give [90, 0, 180].
            List<double> rotations = group.Variants != null
                ? group.Variants
                    .Select(v => v.RotationDeg)
                    .GroupBy(r => Math.Round(r, 4))
                    .Select(g => g.First())
                    .OrderBy(r => Math.Abs(r - originalRotation) < 0.0001 ? 0 : 1)
                    .ThenBy(r => r)
                    .ToList()
                : new List<double> { originalRotation };

            // Keeps the original rotation first even when no variant is within 0.0001 of it.
            if (!rotations.Any(r => Math.Abs(r - originalRotation) < 0.0001))
                rotations.Insert(0, originalRotation);

            return rotations;
        }
    }
}
