/*
 * Builds piece orders for a nesting search and turns one order into a placed layout.
 * BuildMutatedOrder sorts the groups by one of three size keys and then perturbs the result with
 * seeded chunk shuffles and local swaps. BuildEliteNeighborOrder applies one seeded local move to
 * an existing elite order. Decode walks an order piece by piece and places each piece to the right
 * of or among earlier ones, growing a shared sheet length. Each Random is seeded only from the
 * integer arguments, so the same inputs reproduce the same order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia.Services.PolygonNesting
{
    internal static partial class FastNestingV3Pilot
    {
        /// <summary>
        /// Returns a new list and leaves groups untouched. A baseKind of 0 sorts by width, 1 by
        /// area, and any other value by perimeter, each descending with a tie-break. The mutation
        /// value sets both the chunk size and the number of swaps.
        /// </summary>
        private static List<PieceGroup> BuildMutatedOrder(IReadOnlyList<PieceGroup> groups, int baseKind, int mutation, int randomSeed)
        {
            var order = (baseKind switch
            {
                0 => groups.OrderByDescending(g => g.MaximumWidth).ThenByDescending(g => g.MaximumArea),
                1 => groups.OrderByDescending(g => g.MaximumArea).ThenByDescending(g => g.MaximumHeight),
                _ => groups.OrderByDescending(g => g.MaximumPerimeter).ThenByDescending(g => g.MaximumArea),
            }).ToList();

            // Deterministisches Seed der Mutations-RNG.
            var rng = new Random(randomSeed * 7919 + mutation * 104729 + baseKind * 15485863 + 17);
            // The chunk size runs from 4 to 10. For example, mutation 3 gives chunks of 7, and a
            // list of 16 is shuffled as 7, 7 and a final 2.
            int chunkSize = 4 + mutation % 7;
            for (int offset = 0; offset < order.Count; offset += chunkSize)
            {
                int take = Math.Min(chunkSize, order.Count - offset);
                // A Fisher–Yates shuffle confined to one chunk, so a group can only move within
                // its own chunk and the coarse size ranking survives.
                for (int i = take - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    (order[offset + i], order[offset + j]) = (order[offset + j], order[offset + i]);
                }
            }

            // Between 1 and 5 swaps follow, and each partner lies within a window of up to 4 +
            // mutation % 9 slots. The Count > 1 guard skips the swaps for single-item lists, which
            // have nothing to exchange.
            int swaps = 1 + mutation % 5;
            for (int swap = 0; swap < swaps && order.Count > 1; swap++)
            {
                int index = rng.Next(order.Count);
                int window = Math.Min(order.Count - 1, 4 + mutation % 9);
                int lower = Math.Max(0, index - window);
                int upper = Math.Min(order.Count - 1, index + window);
                // Random.Next's upper bound is exclusive, hence upper + 1. Target can equal index,
                // in which case the swap changes nothing.
                int target = rng.Next(lower, upper + 1);
                (order[index], order[target]) = (order[target], order[index]);
            }

            return order;
        }

        /// <summary>
        /// Copies eliteOrder and applies one move chosen by neighbor % 6 inside a zone chosen by
        /// neighbor % 3, plus an extra adjacent swap for some neighbors. Changing eliteRevision
        /// reseeds the same neighbor, so a revised elite yields different moves.
        /// </summary>
        private static List<PieceGroup> BuildEliteNeighborOrder(
            IReadOnlyList<PieceGroup> eliteOrder,
            int neighbor,
            int randomSeed,
            int eliteRevision)
        {
            var order = eliteOrder.ToList();
            // With fewer than two items no move is possible, so the copy is returned as is.
            if (order.Count < 2) return order;

            var rng = new Random(randomSeed * 32452843 + neighbor * 49979687 + eliteRevision * 67867967 + 31);
            // Zones start at firstSwapIndex, which is 2 for lists of three or more. The leading
            // items are therefore rarely picked as a move's starting index.
            int firstSwapIndex = Math.Min(2, order.Count - 1);
            int warmStartCount = Math.Max(1, order.Count - firstSwapIndex);
            int neighborZone = neighbor % 3;
            // The region after firstSwapIndex is split into thirds. For example, with 11 items
            // warmStartCount is 9, and zone 1 spans indices 5 through 7.
            int zoneStart = firstSwapIndex + warmStartCount * neighborZone / 3;
            int zoneEnd = firstSwapIndex + warmStartCount * (neighborZone + 1) / 3 - 1;
            // PickIndex captures zoneStart and zoneEnd by reference, so it sees the clamped values
            // assigned on the next two lines. Without the clamps, short lists would give an empty
            // range. With 3 items, zoneEnd starts at 1 and is raised to 2.
            int PickIndex() => rng.Next(zoneStart, zoneEnd + 1);
            zoneStart = Math.Clamp(zoneStart, 0, order.Count - 1);
            zoneEnd = Math.Clamp(Math.Max(zoneStart, zoneEnd), zoneStart, order.Count - 1);

            switch (neighbor % 6)
            {
                case 0:
                    {
                        // Swaps with the next item. At the last index it swaps with the previous
                        // one instead.
                        int index = PickIndex();
                        int target = Math.Min(order.Count - 1, index + 1);
                        if (index == target && index > 0) target = index - 1;
                        (order[index], order[target]) = (order[target], order[index]);
                        break;
                    }
                case 1:
                    {
                        int index = PickIndex();
                        // The jump ranges from 1 to min(8, Count − 1), in either direction. The
                        // target is clamped so the item never lands before firstSwapIndex.
                        int jump = 1 + rng.Next(Math.Min(8, Math.Max(1, order.Count - 1)));
                        int target = rng.Next(2) == 0 ? index - jump : index + jump;
                        target = Math.Clamp(target, firstSwapIndex, order.Count - 1);
                        var item = order[index];
                        order.RemoveAt(index);
                        // Removing the item shifts later positions left, so a forward target is
                        // decremented. For example, in A,B,C,D,E moving B (index 1) toward 3
                        // yields A,C,B,D,E.
                        if (target > index) target--;
                        order.Insert(Math.Clamp(target, 0, order.Count), item);
                        break;
                    }
                case 2:
                    {
                        int index = PickIndex();
                        // The run length is 3 to 7, cut off at the end of the list. A run shorter
                        // than 2 leaves the order unchanged.
                        int count = Math.Min(3 + rng.Next(5), order.Count - index);
                        if (count >= 2) order.Reverse(index, count);
                        break;
                    }
                case 3:
                    {
                        int index = PickIndex();
                        // Moves the picked item to the end of its run and shifts the rest of the
                        // run left by one. The insert position never exceeds the shortened list's
                        // Count.
                        int count = Math.Min(3 + rng.Next(5), order.Count - index);
                        if (count >= 2)
                        {
                            var item = order[index];
                            order.RemoveAt(index);
                            order.Insert(index + count - 1, item);
                        }
                        break;
                    }
                case 4:
                    {
                        int index = PickIndex();
                        // Picks a swap partner within 10 slots, never before firstSwapIndex. If
                        // the draw hits index itself, the partner is bumped to the neighbouring
                        // slot. A window that is a single slot leaves the order unchanged.
                        int window = Math.Min(10, Math.Max(1, order.Count - 1));
                        int lower = Math.Max(firstSwapIndex, index - window);
                        int upper = Math.Min(order.Count - 1, index + window);
                        int target = rng.Next(lower, upper + 1);
                        if (index == target) target = target < upper ? target + 1 : Math.Max(lower, target - 1);
                        (order[index], order[target]) = (order[target], order[index]);
                        break;
                    }
                default:
                    {
                        int index = PickIndex();
                        // Shuffles a run of 4 to 8 items starting at the picked index.
                        int count = Math.Min(4 + rng.Next(5), order.Count - index);
                        for (int i = count - 1; i > 0; i--)
                        {
                            int j = rng.Next(i + 1);
                            (order[index + i], order[index + j]) = (order[index + j], order[index + i]);
                        }
                        break;
                    }
            }

            // Neighbors 3, 7, 11 and so on also swap one random adjacent pair at or after
            // firstSwapIndex.
            if (neighbor >= 3 && (neighbor & 3) == 3 && order.Count > firstSwapIndex + 1)
            {
                int extra = rng.Next(firstSwapIndex, order.Count - 1);
                (order[extra], order[extra + 1]) = (order[extra + 1], order[extra]);
            }

            return order;
        }

        /// <summary>
        /// Places the pieces in the given order and returns null if externalStop fires or a piece
        /// cannot be placed at all. Each placement extends placed, and the growing sheetLength
        /// feeds candidate generation for the next piece. The two forced piece index and rank pairs
        /// let a caller replace the normal choice with a lower-ranked alternative at up to two
        /// positions. Summary counters are updated throughout.
        /// </summary>
        private static CandidateSolution? Decode(
            IReadOnlyList<PieceGroup> order,
            string seedName,
            double areaHeight,
            double gapMm,
            Summary summary,
            PlacementPolicy policy,
            Stopwatch watch,
            double maximumSeconds,
            double orderDeadlineSeconds,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelValidator,
            IReadOnlyDictionary<IsoPiece, double>? preferredRotations,
            int forcedAlternativePieceIndex,
            int forcedAlternativeRank,
            int secondForcedAlternativePieceIndex,
            int secondForcedAlternativeRank,
            Func<bool>? externalStop)
        {
            // Caps how many overlapping-bounds candidates per piece may go to kernelValidator. The
            // cap is tighter for Contact, Interlock and Bottom.
            int kernelChecksPerPiece = policy switch
            {
                PlacementPolicy.Length => 4,
                PlacementPolicy.Contact => 3,
                PlacementPolicy.Interlock => 3,
                PlacementPolicy.Bottom => 2,
                _ => 4,
            };
            var placed = new List<RectPlacement>(order.Count);
            double sheetLength = 0d;
            bool orderBudgetCutoffReported = false;
            // The summary keeps running maxima across decodes, so these lines only ever raise the
            // recorded values.
            summary.MaximumShortlistPerPiece = Math.Max(summary.MaximumShortlistPerPiece, 8);
            summary.MaximumKernelChecksPerPiece = Math.Max(summary.MaximumKernelChecksPerPiece, kernelChecksPerPiece);
            int pieceIndex = 0;

            foreach (var group in order)
            {
                if (externalStop?.Invoke() == true) return null;
                // Variants nearest the preferred rotation come first. This order also decides
                // which candidates are generated first.
                var variants = OrderVariants(group, preferredRotations).ToList();
                var probes = new Dictionary<string, CandidateProbe>(StringComparer.Ordinal);
                foreach (var variant in variants)
                {
                    var local = variant.LocalBounds;
                    double width = local.Width;
                    double height = local.Height;
                    // Variants taller than the strip cannot fit at any y and are skipped.
                    if (height > areaHeight + Epsilon) continue;
                    var horizontalCandidates = BuildBackboneXCandidates(placed, width, gapMm, sheetLength);
                    foreach (double x in horizontalCandidates)
                    {
                        if (x < -Epsilon) continue;
                        var verticalCandidates = BuildBackboneYCandidates(placed, x, width, height, areaHeight, gapMm);
                        foreach (double y in verticalCandidates)
                            AddProbe(probes, group, variant, new Rect(x, y, width, height), placed, sheetLength, areaHeight, gapMm, false, summary);
                    }
                }
                // The backbone is the rectangle-separated probe with the smallest envelope. Ties
                // go to the leftmost, then the one with most contacts, then the topmost. It is the
                // guaranteed choice that later steps may only improve on.
                var backboneProbe = probes.Values.Where(p => p.RectangleSeparated).OrderBy(p => p.EnvelopeMm).ThenBy(p => p.Bounds.Left).ThenByDescending(p => p.Contacts).ThenBy(p => p.Bounds.Top).FirstOrDefault();
                if (backboneProbe == null)
                {
                    // Emergency path: narrowest variants first, placed at y = 0 just past the
                    // current sheet end. There is no gap when the sheet is still empty. The loop
                    // stops at the first variant that yields a separated probe.
                    foreach (var variant in variants.OrderBy(v => v.LocalBounds.Width).ThenBy(v => v.LocalBounds.Height))
                    {
                        var local = variant.LocalBounds;
                        if (local.Height > areaHeight + Epsilon) continue;
                        double emergencyX = sheetLength + (sheetLength > Epsilon ? gapMm : 0d);
                        AddProbe(probes, group, variant, new Rect(emergencyX, 0d, local.Width, local.Height), placed, sheetLength, areaHeight, gapMm, false, summary);
                        backboneProbe = probes.Values.Where(p => p.RectangleSeparated).OrderBy(p => p.EnvelopeMm).ThenBy(p => p.Bounds.Top).FirstOrDefault();
                        if (backboneProbe != null) break;
                    }
                }
                // A piece with no separated placement makes the whole order undecodable.
                if (backboneProbe == null) return null;

                // Feature-contact polishing runs only while both the per-order deadline and the
                // overall limit remain. Each variant adds at most 40 contact probes.
                bool polishCandidates = watch.Elapsed.TotalSeconds < orderDeadlineSeconds && watch.Elapsed.TotalSeconds < maximumSeconds;
                if (polishCandidates)
                {
                    foreach (var variant in variants)
                    {
                        int localPlacements = 0;
                        foreach (var contact in BuildFeatureContactCandidates(variant, placed, gapMm, sheetLength, areaHeight))
                        {
                            if (localPlacements >= 40) break;
                            if (watch.Elapsed.TotalSeconds >= orderDeadlineSeconds) break;
                            if (watch.Elapsed.TotalSeconds >= maximumSeconds) break;
                            localPlacements++;
                            summary.FeatureContactCandidates++;
                            AddProbe(probes, group, variant, new Rect(contact.Item1, contact.Item2, variant.LocalBounds.Width, variant.LocalBounds.Height), placed, sheetLength, areaHeight, gapMm, true, summary);
                        }
                        if (watch.Elapsed.TotalSeconds >= orderDeadlineSeconds || watch.Elapsed.TotalSeconds >= maximumSeconds)
                        {
                            // Hitting a deadline turns polishing off for the rest of this piece.
                            // That also disables kernel checks and branch improvements below.
                            polishCandidates = false;
                            break;
                        }
                    }
                }
                // The flag makes the budget cutoff count at most once per decode, even though
                // later pieces also skip polishing.
                if (!polishCandidates && !orderBudgetCutoffReported)
                {
                    orderBudgetCutoffReported = true;
                    summary.OrderBudgetCutoffs++;
                }

                // Up to 8 diverse probes are kept. Separated ones become branch options even when
                // polishing is off.
                var shortlist = BuildDiverseShortlist(probes.Values, 8, policy);
                summary.ShortlistCandidates += shortlist.Count;
                var selected = backboneProbe;
                var optionsByPlacement = new Dictionary<string, CandidateProbe>(StringComparer.Ordinal);
                AddValidChoice(optionsByPlacement, backboneProbe);
                foreach (var safe in shortlist.Where(p => p.RectangleSeparated)) AddValidChoice(optionsByPlacement, safe);
                int kernelChecksForPiece = 0;
                if (polishCandidates)
                {
                    foreach (var shortCandidate in shortlist)
                    {
                        if (shortCandidate.RectangleSeparated)
                        {
                            AddValidChoice(optionsByPlacement, shortCandidate);
                            if (IsProbeBetter(shortCandidate, selected, policy)) selected = shortCandidate;
                            continue;
                        }
                        // An overlapping-bounds candidate is considered only if its envelope is
                        // within the policy allowance of the current selection and the per-piece
                        // check budget is not spent.
                        if (shortCandidate.EnvelopeMm > selected.EnvelopeMm + GetEnvelopeAllowance(policy)) continue;
                        if (kernelChecksForPiece >= kernelChecksPerPiece || !ShouldKernelCheckProbe(shortCandidate, selected, policy)) continue;
                        bool exactBoundsValid;
                        // Without a validator, overlapping candidates are accepted on bounds alone
                        // and do not use the check budget.
                        if (kernelValidator == null)
                        {
                            exactBoundsValid = true;
                        }
                        else
                        {
                            kernelChecksForPiece++;
                            summary.KernelCandidateChecks++;
                            // Only placements near the candidate are passed to the validator.
                            var nearby = CollectNearbyPlacements(shortCandidate.Bounds, placed, gapMm);
                            exactBoundsValid = !kernelValidator(shortCandidate.Placement, nearby).IsInvalid;
                            if (!exactBoundsValid)
                            {
                                summary.KernelCandidateRejects++;
                                continue;
                            }
                            summary.KernelCandidateAccepted++;
                        }
                        if (!exactBoundsValid) continue;
                        AddValidChoice(optionsByPlacement, shortCandidate);
                        if (IsProbeBetter(shortCandidate, selected, policy)) selected = shortCandidate;
                    }
                }

                int elitePairBranchRank = 0;
                bool elitePairBranch = false;
                // The first forced index takes priority. It counts as a pair branch when a second
                // forced index is also set, and the second index always counts as a pair branch.
                if (pieceIndex == forcedAlternativePieceIndex && forcedAlternativeRank > 0)
                {
                    elitePairBranchRank = forcedAlternativeRank;
                    elitePairBranch = secondForcedAlternativePieceIndex >= 0;
                }
                else if (pieceIndex == secondForcedAlternativePieceIndex && secondForcedAlternativeRank > 0)
                {
                    elitePairBranchRank = secondForcedAlternativeRank;
                    elitePairBranch = true;
                }
                if (elitePairBranchRank > 0)
                {
                    double branchAllowance = GetBranchEnvelopeAllowance(pieceIndex, order.Count);
                    // Options are ranked and limited to those within a position-dependent envelope
                    // allowance. The selection is put first if the filter dropped it. The rank
                    // then offsets from the selection. For example, with the selection at 1 and
                    // rank 2, entry 3 is used if it exists; otherwise the skip counter rises.
                    var ranked = RankBranchChoices(optionsByPlacement.Values, selected, policy)
                        .Where(p => p.EnvelopeMm <= selected.EnvelopeMm + branchAllowance + Epsilon)
                        .ToList();
                    int selectedIndex = ranked.FindIndex(p => SameProbe(p, selected));
                    if (selectedIndex < 0)
                    {
                        ranked.Insert(0, selected);
                        selectedIndex = 0;
                    }
                    int alternativeIndex = selectedIndex + elitePairBranchRank;
                    if (alternativeIndex >= 0 && alternativeIndex < ranked.Count)
                    {
                        var alternative = ranked[alternativeIndex];
                        if (!SameProbe(alternative, selected))
                        {
                            selected = alternative;
                            if (elitePairBranch) summary.ElitePairBranchApplied++; else summary.EliteBranchApplied++;
                        }
                        else if (elitePairBranch)
                            summary.ElitePairBranchSkipped++;
                        else
                            summary.EliteBranchSkipped++;
                    }
                    else if (elitePairBranch)
                        summary.ElitePairBranchSkipped++;
                    else
                        summary.EliteBranchSkipped++;
                }

                if (selected.RectangleSeparated)
                {
                    summary.RectangleFallbackPlacements++;
                    if (!polishCandidates) summary.BackboneOnlyPlacements++;
                }
                else
                {
                    summary.PolygonPlacements++;
                    if (selected.BoundsOverlapArea > Epsilon) summary.OverlappingBoundsAccepted++;
                }
                // The placement is cloned with zero shift, so later edits to the probe do not
                // touch the stored layout. The sheet length is the furthest right edge so far.
                placed.Add(new RectPlacement { Placement = ClonePlacement(selected.Placement, 0d, 0d), Bounds = selected.Bounds, Variant = selected.Variant });
                sheetLength = Math.Max(sheetLength, selected.Bounds.Right);
                pieceIndex++;
            }

            double minimumX = placed.Count == 0 ? 0d : placed.Min(p => p.Bounds.Left);
            // Candidates may lie left of zero, so every placement is shifted right until the
            // leftmost edge is at 0. No shift is applied otherwise.
            double shiftX = minimumX < 0d ? -minimumX : 0d;
            var result = new List<ExperimentalKernelPlacement>(placed.Count);
            var resultBounds = new List<Rect>(placed.Count);
            double length = 0d;
            double secondary = 0d;
            foreach (var item in placed)
            {
                var placement = ClonePlacement(item.Placement, shiftX, 0d);
                var bounds = item.Bounds;
                if (Math.Abs(shiftX) > Epsilon) bounds.Offset(shiftX, 0d);
                result.Add(placement);
                resultBounds.Add(bounds);
                length = Math.Max(length, bounds.Right);
                // The secondary score favours layouts packed to the left. For example, bounds from
                // 10 to 50 add 10 + 2.5 = 12.5.
                secondary += bounds.Left + bounds.Right * 0.05d;
            }
            // The signature sorts by piece name and quantizes offsets to CoordinateQuantumMm and
            // rotation to tenths of a degree. The same layout reached through different orders
            // therefore gets an identical string, and 90° is written as 900.
            string signature = string.Join("|", result.OrderBy(p => p.Piece.Name ?? string.Empty, StringComparer.Ordinal)
                .Select(p => $"{p.Piece.Name}:{Math.Round(p.OffsetX / CoordinateQuantumMm)}:{Math.Round(p.OffsetY / CoordinateQuantumMm)}:{Math.Round(p.RotationDeg * 10.0)}"));
            return new CandidateSolution { SeedName = seedName, Policy = policy, Placements = result, Bounds = resultBounds, LengthMm = length, SecondaryScore = secondary, Signature = signature };
        }

        /// <summary>
        /// Without a preferred rotation for this piece, the variants keep their stored order.
        /// Otherwise they are sorted by angular distance, then width, then height.
        /// </summary>
        private static IEnumerable<VariantBox> OrderVariants(PieceGroup group, IReadOnlyDictionary<IsoPiece, double>? preferredRotations)
        {
            if (preferredRotations == null || !preferredRotations.TryGetValue(group.Piece, out double preferred)) return group.Variants;
            preferred = NormalizeRotation(preferred);
            return group.Variants
                .OrderBy(v => RotationDistanceDeg(v.Polygon.RotationDeg, preferred))
                .ThenBy(v => v.LocalBounds.Width)
                .ThenBy(v => v.LocalBounds.Height);
            }

        private static double RotationDistanceDeg(double a, double b)
        {
            // Takes the shorter way around the circle. For example, normalized angles 350 and 10
            // give a raw 340 and a result of 20.
            double difference = Math.Abs(NormalizeRotation(a) - NormalizeRotation(b));
            return Math.Min(difference, 360.0 - difference);
        }

        /// <summary>
        /// Collects x positions at the origin, just past the sheet end, and flush with or
        /// gap-separated from each placed item on either side. Values are snapped to the
        /// CoordinateQuantumMm grid with banker's rounding, and the HashSet drops duplicates.
        /// Positions below −Epsilon are skipped, so left-side candidates appear only where there is
        /// room.
        /// </summary>
        private static List<double> BuildBackboneXCandidates(IReadOnlyList<RectPlacement> placed, double width, double gapMm, double currentRight)
        {
            var quantized = new HashSet<long>();
            void Add(double value)
            {
                if (value < -Epsilon) return;
                quantized.Add((long)Math.Round(value / CoordinateQuantumMm, MidpointRounding.ToEven));
            }
            Add(0d);
            Add(currentRight + (currentRight > Epsilon ? gapMm : 0d));
            foreach (var item in placed)
            {
                Add(item.Bounds.Right + gapMm);
                Add(item.Bounds.Left - width - gapMm);
                Add(item.Bounds.Left);
                Add(item.Bounds.Right - width);
            }
            var all = quantized.Select(q => q * CoordinateQuantumMm).OrderBy(x => x).ToList();
            // Large sets are cut to the 10 smallest, the 10 nearest the current sheet end and the
            // 4 largest. The union holds at most 24 values and is returned in ascending order.
            if (all.Count <= 24) return all;
            var selected = new SortedSet<double>();
            foreach (double value in all.Take(10)) selected.Add(value);
            foreach (double value in all.OrderBy(v => Math.Abs(v - currentRight)).Take(10)) selected.Add(value);
            foreach (double value in all.TakeLast(4)) selected.Add(value);
            return selected.Take(24).ToList();
        }
    }
}
