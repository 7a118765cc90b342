/*
 * Turns a numbered attempt into a piece order and placement policy for the nesting search, and
 * keeps a small archive of the best decoded orders so that later attempts can breed from them.
 * Indices 0 to 14 are fixed heuristics: sort keys, seeded shuffles of the width order, and two
 * alternate policies. From index 15 on, plans are derived from archived elites by local change,
 * crossover, rotation mutation or a forced pair of alternative placements. UpdateEliteArchive has
 * to be fed decoded results before the adaptive indices can draw on the archive. While the archive
 * is empty, those indices fall back to rescue mutations of the width order.
 */
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    /// <summary>
    /// Maps orderIndex to a plan. Fixed cases set SeedName, Order and Policy and fall through to
    /// the plain return at the end. Adaptive cases return early and also carry rotation and
    /// elite-source fields.
    /// </summary>
    private static OrderPlan BuildOrderPlan(IReadOnlyList<PieceGroup> groups, int orderIndex, int randomSeed, IReadOnlyList<EliteGenome> eliteArchive, int eliteRevision)
    {
        IEnumerable<PieceGroup> ordered;
        PlacementPolicy policy;
        string seedName;
        switch (orderIndex)
        {
            case 0:
                seedName = "HEIGHT-LENGTH";
                policy = PlacementPolicy.Length;
                // LINQ ordering is stable, so groups tied on both height and area keep their input
                // order.
                ordered = groups.OrderByDescending(g => g.MaximumHeight).ThenByDescending(g => g.MaximumArea);
                break;
            case 1:
                seedName = "WIDTH-LENGTH";
                policy = PlacementPolicy.Length;
                ordered = groups.OrderByDescending(g => g.MaximumWidth).ThenByDescending(g => g.MaximumArea);
                break;
            case 2:
                seedName = "AREA-LENGTH";
                policy = PlacementPolicy.Length;
                ordered = groups.OrderByDescending(g => g.MaximumArea).ThenByDescending(g => g.MaximumSide);
                break;
            case 3:
                seedName = "MAXSIDE-LENGTH";
                policy = PlacementPolicy.Length;
                ordered = groups.OrderByDescending(g => g.MaximumSide).ThenByDescending(g => g.MaximumArea);
                break;
            case 4:
                seedName = "PERIMETER-LENGTH";
                policy = PlacementPolicy.Length;
                ordered = groups.OrderByDescending(g => g.MaximumPerimeter).ThenByDescending(g => g.MaximumArea);
                break;
            case 5:
                seedName = "ASPECT-LENGTH";
                policy = PlacementPolicy.Length;
                ordered = groups.OrderByDescending(g => g.AspectRatio).ThenByDescending(g => g.MaximumArea);
                break;
            case 6:
                seedName = "MINSIDE-LENGTH";
                policy = PlacementPolicy.Length;
                ordered = groups.OrderByDescending(g => g.MinimumSide).ThenByDescending(g => g.MaximumArea);
                break;
            case 7:
                seedName = "SOURCE-LENGTH";
                policy = PlacementPolicy.Length;
                // Keeps the groups exactly as supplied, with no sorting.
                ordered = groups;
                break;
            case 8:
            case 9:
            case 10:
            case 11:
            case 12:
            {
                // Indices 8 to 12 map to mutation indices 0 to 4. For example, orderIndex 10 gives
                // mutationIndex 2 and the name WIDTH-MUT3-LENGTH.
                int mutationIndex = orderIndex - 8;
                seedName = $"WIDTH-MUT{mutationIndex + 1}-LENGTH";
                policy = PlacementPolicy.Length;
                ordered = BuildMutatedOrder(groups, 0, mutationIndex, randomSeed);
                break;
            }
            case 13:
                seedName = "WIDTH-CONTACT";
                policy = PlacementPolicy.Contact;
                ordered = groups.OrderByDescending(g => g.MaximumWidth).ThenByDescending(g => g.MaximumArea);
                break;
            case 14:
                seedName = "WIDTH-INTERLOCK";
                policy = PlacementPolicy.Interlock;
                ordered = groups.OrderByDescending(g => g.MaximumWidth).ThenByDescending(g => g.MaximumArea);
                break;
            default:
            {
                // Index 15 becomes adaptiveIndex 0, 16 becomes 1, and so on with no upper bound.
                int adaptiveIndex = orderIndex - 15;
                if (eliteArchive.Count == 0)
                {
                    seedName = $"WIDTH-RESCUE{adaptiveIndex + 1}-LENGTH";
                    policy = PlacementPolicy.Length;
                    // Rescue mutation indices start at 5, past the 0 to 4 already used by cases 8
                    // to 12. orderIndex 15 therefore passes 5.
                    ordered = BuildMutatedOrder(groups, 0, 5 + adaptiveIndex, randomSeed);
                    return new OrderPlan
                    {
                        SeedName = seedName,
                        Order = ordered.ToList(),
                        Policy = policy,
                        IsAdaptiveElite = true,
                        AdaptiveKind = "LOCAL",
                        EliteSourceIndex = -1,
                        EliteSourceSeed = "rescue-width"
                    };
                }

                    // Each run of four consecutive adaptive indices shares one elite and cycles
                    // through the LOCAL, CROSS, ROT and PAIR kinds. Successive runs walk the
                    // archive, and rotationCycle counts full passes over it. With 3 elites and
                    // adaptiveIndex 13: kind 1, cycle 3, sourceIndex 0, rotationCycle 1.
                    int adaptiveKind = adaptiveIndex % 4;
                    int cycle = adaptiveIndex / 4;
                    int sourceIndex = cycle % eliteArchive.Count;
                    int rotationCycle = cycle / eliteArchive.Count;
                    var source = eliteArchive[sourceIndex];
                    // Math.Max keeps the revision shown in the name at 1 or more, even when
                    // eliteRevision is 0 or negative.
                    string cycleTag = $"E{sourceIndex + 1}-R{Math.Max(1, eliteRevision)}";
                if (adaptiveKind == 0)
                {
                        // Adding sourceIndex to adaptiveIndex varies the seed offset between
                        // elites that reach the same position in the cycle.
                        var childOrder = BuildEliteNeighborOrder(source.Order, adaptiveIndex + sourceIndex, randomSeed, eliteRevision);
                        seedName = $"PORTFOLIO-{cycleTag}-LOCAL{rotationCycle + 1}-LENGTH";
                    return new OrderPlan
                    {
                        SeedName = seedName,
                            Order = childOrder,
                        Policy = PlacementPolicy.Length,
                        PreferredRotations = CloneRotationMap(source.Rotations),
                        IsAdaptiveElite = true,
                        AdaptiveKind = "LOCAL",
                            EliteSourceIndex = sourceIndex,
                        EliteSourceSeed = source.SeedName
                    };
                }

                // Crossover needs a second elite. With a single elite, kind 1 is not 2 either, so
                // it falls through to the PAIR plan below.
                if (adaptiveKind == 1 && eliteArchive.Count > 1)
                {
                        var mate = SelectCrossoverMate(eliteArchive, source, adaptiveIndex + sourceIndex);
                        var childOrder = BuildEliteCrossoverOrder(source.Order, mate.Order, adaptiveIndex + sourceIndex, randomSeed);
                        seedName = $"PORTFOLIO-{cycleTag}-CROSS{rotationCycle + 1}-LENGTH";
                    return new OrderPlan
                    {
                        SeedName = seedName,
                            Order = childOrder,
                        Policy = PlacementPolicy.Length,
                            PreferredRotations = BuildCrossoverRotations(childOrder, source, mate, adaptiveIndex + sourceIndex, randomSeed),
                        IsAdaptiveElite = true,
                        AdaptiveKind = "CROSS",
                            EliteSourceIndex = sourceIndex,
                        EliteSourceSeed = source.SeedName + "+" + mate.SeedName
                    };
                }

                // Keeps the elite's order unchanged and varies only the preferred rotations.
                if (adaptiveKind == 2)
                {
                        seedName = $"PORTFOLIO-{cycleTag}-ROT{rotationCycle + 1}-LENGTH";
                    return new OrderPlan
                    {
                        SeedName = seedName,
                            Order = source.Order.ToList(),
                        Policy = PlacementPolicy.Length,
                            PreferredRotations = BuildRotationMutation(source, adaptiveIndex + sourceIndex, randomSeed),
                        IsAdaptiveElite = true,
                        AdaptiveKind = "ROT",
                            EliteSourceIndex = sourceIndex,
                        EliteSourceSeed = source.SeedName
                    };
                }

                // Each entry holds fractional positions along the elite order for the two pieces
                // that will be forced to an alternative placement.
                var pairRegionProfiles = new[]
                {
                    (Start: 0.52, End: 0.76),
                    (Start: 0.58, End: 0.86),
                    (Start: 0.64, End: 0.93),
                    (Start: 0.44, End: 0.70),
                    (Start: 0.70, End: 0.88),
                    (Start: 0.76, End: 0.93)
                };
                // Both profile arrays have six entries, so one selectedProfile index picks a
                // matching region and rank pair.
                var pairRankProfiles = new[] { (Left: 1, Right: 1), (Left: 1, Right: 2), (Left: 2, Right: 1), (Left: 2, Right: 2), (Left: 1, Right: 3), (Left: 3, Right: 1) };
                var selectedProfile = (adaptiveIndex + sourceIndex) % pairRegionProfiles.Length;
                // For an order of 20 pieces, profile 0 gives round(19*0.52)=10 and
                // round(19*0.76)=14. Both are then clamped to the range 3..19. With 4 pieces, both
                // clamp to 3. An empty order makes every index 0.
                var maximumPieceIndex = Math.Max(0, source.Order.Count - 1);
                var firstMinimumIndex = Math.Min(3, maximumPieceIndex);
                var firstPieceIndex = (int)Math.Round(maximumPieceIndex * pairRegionProfiles[selectedProfile].Start);
                var secondPieceIndex = (int)Math.Round(maximumPieceIndex * pairRegionProfiles[selectedProfile].End);
                firstPieceIndex = Math.Clamp(firstPieceIndex, firstMinimumIndex, maximumPieceIndex);
                secondPieceIndex = Math.Clamp(secondPieceIndex, firstMinimumIndex, maximumPieceIndex);
                // When clamping collapses both positions onto one piece and a later piece exists,
                // the second is moved one place forward so the two differ. At the last index they
                // stay equal.
                if (secondPieceIndex <= firstPieceIndex && firstPieceIndex < maximumPieceIndex)
                {
                    secondPieceIndex = firstPieceIndex + 1;
                }

                var firstRank = pairRankProfiles[selectedProfile].Left;
                var secondRank = pairRankProfiles[selectedProfile].Right;
                // Piece positions appear 1-based in the seed name.
                seedName = $"PORTFOLIO-{cycleTag}-P{firstPieceIndex + 1}R{firstRank}-" +
                           $"P{secondPieceIndex + 1}R{secondRank}-LENGTH";
                return new OrderPlan
                {
                    SeedName = seedName,
                    Order = source.Order.ToList(),
                    Policy = PlacementPolicy.Length,
                    PreferredRotations = CloneRotationMap(source.Rotations),
                    IsAdaptiveElite = true,
                    AdaptiveKind = "PAIR",
                    EliteSourceIndex = sourceIndex,
                    EliteSourceSeed = source.SeedName,
                    ForcedAlternativePieceIndex = firstPieceIndex,
                    ForcedAlternativeRank = firstRank,
                    SecondForcedAlternativePieceIndex = secondPieceIndex,
                    SecondForcedAlternativeRank = secondRank
                };
            }
        }

        // Fixed heuristic plans carry no preferred rotations and are not marked as adaptive
        // elites.
        return new OrderPlan
        {
            SeedName = seedName,
            Order = ordered.ToList(),
            Policy = policy
        };
    }

    /// <summary>
    /// Adds or refreshes an elite for this order, then trims the archive to maximumArchiveSize. The
    /// trim keeps the shortest result and favours orders that differ from it.
    /// </summary>
    private static void UpdateEliteArchive(List<EliteGenome> archive, IReadOnlyList<PieceGroup> order, CandidateSolution decoded, int maximumArchiveSize)
    {
        // Identity is by the sequence of piece names, using "-" for a null name. Two orders whose
        // pieces share names in the same sequence therefore count as one entry.
        var signature = string.Join(">", order.Select(g => g.Piece.Name ?? "-"));
        var genome = new EliteGenome
        {
            SeedName = decoded.SeedName,
            Order = order.ToList(),
            Rotations = decoded.Placements
                .GroupBy(p => p.Piece)
                .ToDictionary(g => g.Key, g => g.First().Polygon.RotationDeg),
            LengthMm = decoded.LengthMm,
            OrderSignature = signature
        };
        var existing = archive.FindIndex(e => e.OrderSignature == signature);
        if (existing >= 0)
        {
            // A stored entry is replaced only when the new length is shorter by more than 0.001.
            // Near-equal results leave the archive untouched.
            if (archive[existing].LengthMm <= genome.LengthMm + 0.001)
            {
                return;
            }
            archive[existing] = genome;
        }
        else
        {
            archive.Add(genome);
        }

        // Sorting ascending by length puts the best result at index 0, and the pruning below
        // relies on that.
        archive.Sort((a, b) => a.LengthMm.CompareTo(b.LengthMm));
        if (archive.Count <= maximumArchiveSize)
        {
            return;
        }

        // Pruning keeps the best, then adds the others in order of decreasing distance from its
        // order, with shorter length breaking ties. A candidate is skipped if its order is within
        // 0.00001 of any already selected.
        var best = archive[0];
        var selected = new List<EliteGenome> { best };
        foreach (var candidate in archive
            .Skip(1)
            .OrderByDescending(e => OrderDistance(best.Order, e.Order))
            .ThenBy(e => e.LengthMm))
        {
            if (selected.Count >= maximumArchiveSize)
            {
                break;
            }
            if (selected.All(e => OrderDistance(candidate.Order, e.Order) >= 0.00001))
            {
                selected.Add(candidate);
            }
        }

        // Any slots still open are filled with the shortest remaining elites, so near-duplicates
        // are used only when too few distinct orders exist.
        foreach (var candidate in archive.OrderBy(e => e.LengthMm))
        {
            if (selected.Count >= maximumArchiveSize)
            {
                break;
            }

            if (!selected.Contains(candidate))
            {
                selected.Add(candidate);
            }
        }

        archive.Clear();
        // The final sort restores the shortest-first order that the adaptive plans index into.
        archive.AddRange(selected.OrderBy(e => e.LengthMm));
    }

    /// <summary>
    /// Returns the mean absolute position shift of shared pieces, divided by count times (length -
    /// 1). A mismatched or empty pair returns 1.0. For example, [P,Q,R] against [R,Q,P] gives
    /// shifts 2, 0 and 2, so 4/(3*2)≈0.667. Identical orders give 0.
    /// </summary>
    private static double OrderDistance(IReadOnlyList<PieceGroup> a, IReadOnlyList<PieceGroup> b)
    {
        if (a.Count == 0 || b.Count == 0 || a.Count != b.Count)
        {
            return 1.0;
        }

        var indexByPiece = new Dictionary<IsoPiece, int>();
        for (var i = 0; i < a.Count; i++)
        {
            // If a piece appears twice in a, its later index wins.
            indexByPiece[a[i].Piece] = i;
        }

        double total = 0;
        var count = 0;
        for (var i = 0; i < b.Count; i++)
        {
            if (indexByPiece.TryGetValue(b[i].Piece, out var oldIndex))
            {
                total += Math.Abs(oldIndex - i);
                count++;
            }
        }

        return count == 0 ? 1.0 : total / (count * Math.Max(1, a.Count - 1.0));
    }

    /// <summary>
    /// Excludes the source by reference. If nothing else remains, the source pairs with itself.
    /// Even indices choose the shortest other elite. Odd indices choose the elite whose order is
    /// farthest from the source, with shorter length breaking ties.
    /// </summary>
    private static EliteGenome SelectCrossoverMate(IReadOnlyList<EliteGenome> archive, EliteGenome source, int adaptiveIndex)
    {
        var candidates = archive.Where(e => !ReferenceEquals(e, source)).ToList();
        if (candidates.Count == 0)
        {
            return source;
        }

        if ((adaptiveIndex & 1) == 0)
        {
            return candidates.OrderBy(e => e.LengthMm).First();
        }

        return candidates.OrderByDescending(e => OrderDistance(source.Order, e.Order)).ThenBy(e => e.LengthMm).First();
    }

    /// <summary>
    /// Builds an order-crossover child. Parent A keeps its first few pieces plus one contiguous
    /// block. The remaining slots are filled left to right with parent B's unused pieces, then
    /// parent A's.
    /// </summary>
    private static List<PieceGroup> BuildEliteCrossoverOrder(IReadOnlyList<PieceGroup> parentA, IReadOnlyList<PieceGroup> parentB, int childIndex, int randomSeed)
    {
        // Parents of different size or with fewer than 4 pieces yield a copy of parent A.
        if (parentA.Count != parentB.Count || parentA.Count < 4)
        {
            return parentA.ToList();
        }

        // Seeded from randomSeed and childIndex, so equal arguments give the same block position.
        var random = new Random(randomSeed * 86028121 + childIndex * 104395301 + 47);
        var start = Math.Min(2, parentA.Count - 1);
        var available = parentA.Count - start;
        // For 10 pieces: start 2, available 8, and the span is capped at max(4, 8/2)=4. The block
        // therefore starts at 2 + Next(5), between 2 and 6, and is 4 long.
        var desiredSpan = Math.Clamp(4 + childIndex % 13, 4, Math.Max(4, available / 2));
        desiredSpan = Math.Min(desiredSpan, available);
        var span = start + random.Next(Math.Max(1, available - desiredSpan + 1));
        var end = span + desiredSpan;

        var child = new PieceGroup[parentA.Count];
        var used = new HashSet<IsoPiece>();
        for (var i = 0; i < start; i++)
        {
            child[i] = parentA[i];
            used.Add(parentA[i].Piece);
        }
        for (var i = span; i < end; i++)
        {
            child[i] = parentA[i];
            used.Add(parentA[i].Piece);
        }

        int fillIndex = start;
        foreach (var item in parentB)
        {
            if (used.Contains(item.Piece))
            {
                continue;
            }
            // fillIndex only moves forward, skipping slots already taken by the prefix or the kept
            // block.
            while (fillIndex < child.Length && child[fillIndex] != null)
            {
                fillIndex++;
            }
            if (fillIndex >= child.Length)
            {
                break;
            }
            child[fillIndex] = item;
            used.Add(item.Piece);
        }

        // Second pass places any of A's pieces that B did not supply.
        foreach (var item in parentA)
        {
            if (used.Contains(item.Piece))
            {
                continue;
            }
            while (fillIndex < child.Length && child[fillIndex] != null)
            {
                fillIndex++;
            }
            if (fillIndex >= child.Length)
            {
                break;
            }
            child[fillIndex] = item;
            used.Add(item.Piece);
        }

        // Drops slots left empty, so the result can have fewer entries than parent A.
        return child.Where(g => g != null).Select(g => g!).ToList();
    }

    /// <summary>
    /// Gives each child piece a rotation taken from one parent. A coin flip decides whether A's
    /// rotation is tried before B's, with A as the last resort. A few random flips are then
    /// applied.
    /// </summary>
    private static Dictionary<IsoPiece, double> BuildCrossoverRotations(IReadOnlyList<PieceGroup> child, EliteGenome parentA, EliteGenome parentB, int childIndex, int randomSeed)
    {
        var result = new Dictionary<IsoPiece, double>();
        var random = new Random(randomSeed * 122949829 + childIndex * 15485863 + 53);
        foreach (var item in child)
        {
            if (random.Next(2) == 0 && parentA.Rotations.TryGetValue(item.Piece, out var rotationA))
            {
                result[item.Piece] = rotationA;
            }
            else if (parentB.Rotations.TryGetValue(item.Piece, out var rotationB))
            {
                result[item.Piece] = rotationB;
            }
            else if (parentA.Rotations.TryGetValue(item.Piece, out var fallback))
            {
                result[item.Piece] = fallback;
            }
        }

        // The flip count runs from 2 to 6. childIndex 7, for example, gives 2 + 7%5 = 4.
        MutateRotationMap(result, child, 2 + childIndex % 5, random);
        return result;
    }

    /// <summary>
    /// Copies the elite's rotations and flips between 3 and 9 pieces. mutationIndex 10, for
    /// example, gives 3 + 10%7 = 6.
    /// </summary>
    private static Dictionary<IsoPiece, double> BuildRotationMutation(EliteGenome elite, int mutationIndex, int randomSeed)
    {
        var rotations = CloneRotationMap(elite.Rotations);
        var random = new Random(randomSeed * 179424673 + mutationIndex * 32452843 + 59);
        var flips = 3 + mutationIndex % 7;
        MutateRotationMap(rotations, elite.Order, flips, random);
        return rotations;
    }

    /// <summary>
    /// Flips the preferred rotation of up to `flips` distinct pieces to the variant whose angle is
    /// farthest from the current one. Wider local bounds break ties.
    /// </summary>
    private static void MutateRotationMap(Dictionary<IsoPiece, double> rotations, IReadOnlyList<PieceGroup> order, int flips, Random random)
    {
        if (order.Count == 0)
        {
            return;
        }

        // The first pieces of the order stay unflipped: two pieces, or one piece when the order
        // has only two.
        var protectedCount = Math.Min(2, order.Count - 1);
        // Only pieces with more than one variant can change, and each is removed after use, so no
        // piece is flipped twice.
        var pool = order.Skip(protectedCount).Where(g => g.Variants.Count > 1).ToList();
        for (var flip = 0; flip < flips && pool.Count > 0; flip++)
        {
            var selectedIndex = random.Next(pool.Count);
            var selected = pool[selectedIndex];
            pool.RemoveAt(selectedIndex);
            // A piece missing from the map is treated as if it had its first variant's rotation.
            var current = rotations.TryGetValue(selected.Piece, out var rotation)
                ? NormalizeRotation(rotation)
                : NormalizeRotation(selected.Variants[0].Polygon.RotationDeg);
            var replacement = selected.Variants
                .OrderByDescending(v => RotationDistanceDeg(v.Polygon.RotationDeg, current))
                .ThenByDescending(v => v.LocalBounds.Width)
                .First();
            rotations[selected.Piece] = NormalizeRotation(replacement.Polygon.RotationDeg);
        }
    }

    /// <summary>
    /// Returns a new dictionary, so later mutation of the copy leaves the elite's own map
    /// unchanged.
    /// </summary>
    private static Dictionary<IsoPiece, double> CloneRotationMap(IReadOnlyDictionary<IsoPiece, double> source)
    {
        return source.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }
}
