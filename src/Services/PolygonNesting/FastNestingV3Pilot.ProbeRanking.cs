/*
 * Builds and ranks candidate positions ("probes") for placing a piece variant beside pieces
 * already placed on a sheet of height areaHeight. BuildBackboneYCandidates proposes vertical
 * positions for a column. AddProbe scores each candidate rectangle by the right envelope it would
 * create, its bounding-box overlap and its contacts, and stores it in a dictionary. The helpers
 * below then order, shortlist, compare and filter those probes under a PlacementPolicy. AddProbe,
 * AddValidChoice and BuildDiverseShortlist build the same quantized "left:top:rotation" key, so
 * the three formats must stay identical for deduplication to agree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    /// <summary>
    /// Returns sorted top coordinates for a piece of the given height in the column [left, left +
    /// width]. Candidates are the sheet edges plus four alignments against every placed rectangle
    /// that reaches horizontally within gapMm of the column.
    /// </summary>
    private static List<double> BuildBackboneYCandidates(
        IReadOnlyList<RectPlacement> placed,
        double left,
        double width,
        double height,
        double areaHeight,
        double gapMm)
    {
        // Values are stored in units of CoordinateQuantumMm, so positions closer than about one
        // quantum collapse into a single entry.
        var quantized = new HashSet<long>();

        void Add(double y)
        {
            // Drops any y that would put the piece above 0 or below areaHeight, with Epsilon
            // tolerance. If height exceeds areaHeight, every value is rejected and the result is
            // empty.
            if (y < -Epsilon || y + height > areaHeight + Epsilon)
            {
                return;
            }

            quantized.Add((long)System.Math.Round(y / CoordinateQuantumMm));
        }

        // The top and bottom sheet edges are always tried first, when the piece fits.
        Add(0);
        Add(areaHeight - height);
        double right = left + width;
        foreach (var placement in placed)
        {
            var bounds = placement.Bounds;
            // Skips rectangles whose horizontal span does not come within gapMm of the column,
            // because they cannot constrain this column vertically.
            if (right + gapMm <= bounds.Left + Epsilon || bounds.Right + gapMm <= left + Epsilon)
            {
                continue;
            }

            // In order: just below the rectangle with the gap, just above it with the gap,
            // top-aligned with it, and bottom-aligned with it (y grows downward in Rect).
            Add(bounds.Bottom + gapMm);
            Add(bounds.Top - height - gapMm);
            Add(bounds.Top);
            Add(bounds.Bottom - height);
        }

        // Converts back to coordinates, which are now multiples of the quantum rather than the
        // exact edge values.
        var all = quantized.Select(q => q * CoordinateQuantumMm).OrderBy(y => y).ToList();
        if (all.Count <= 20)
        {
            return all;
        }

        // For more than 20 values, keeps the 8 lowest, the 8 highest and the 4 nearest the
        // vertical middle. For areaHeight 1000 and height 200, the middle is 400. The sorted set
        // removes any overlap among these groups, so at most 20 remain.
        var compact = new SortedSet<double>();
        foreach (var value in all.Take(8))
        {
            compact.Add(value);
        }

        foreach (var value in all.TakeLast(8))
        {
            compact.Add(value);
        }

        double middle = System.Math.Max(0, (areaHeight - height) * 0.5);
        foreach (var value in all.OrderBy(y => System.Math.Abs(y - middle)).Take(4))
        {
            compact.Add(value);
        }

        return compact.Take(20).ToList();
    }

    /// <summary>
    /// Scores one candidate rectangle and keeps it in probes unless an entry with the same
    /// quantized key already has a lower or equal RankScore. summary.CandidatePositions counts
    /// every call, including rejected ones.
    /// </summary>
    private static void AddProbe(
        IDictionary<string, CandidateProbe> probes,
        PieceGroup group,
        VariantBox variant,
        Rect bounds,
        IReadOnlyList<RectPlacement> placed,
        double currentRight,
        double areaHeight,
        double gapMm,
        bool fromFeatureContact,
        Summary summary)
    {
        summary.CandidatePositions++;
        // Only the left, top and bottom edges are bounded; the right side is open because growth
        // to the right is measured by the envelope instead.
        if (bounds.Left < -Epsilon ||
            bounds.Top < -Epsilon ||
            bounds.Bottom > areaHeight + Epsilon ||
            bounds.Width <= Epsilon ||
            bounds.Height <= Epsilon)
        {
            return;
        }

        // A probe stays "separated" only if it passes Separated against every placed rectangle.
        // Overlap area counts only true positive-area intersections, so a probe that sits inside
        // the gap but does not intersect is unseparated with zero overlap.
        var rectangleSeparated = true;
        var overlapCount = 0;
        var overlapArea = 0.0;
        foreach (var other in placed)
        {
            summary.RectangleChecks++;
            if (!Separated(bounds, other.Bounds, gapMm))
            {
                rectangleSeparated = false;
                var intersection = Rect.Intersect(bounds, other.Bounds);
                if (!intersection.IsEmpty && intersection.Width > Epsilon && intersection.Height > Epsilon)
                {
                    overlapCount++;
                    overlapArea += intersection.Width * intersection.Height;
                }
            }
        }

        // The envelope is the rightmost extent of the layout if this probe is accepted.
        var envelope = System.Math.Max(currentRight, bounds.Right);
        // boundsArea is floored at 1 so the ratio never divides by zero, and the overlap ratio is
        // capped at 4.
        var contactCount = CountContacts(bounds, placed, areaHeight, gapMm);
        var boundsArea = System.Math.Max(1, bounds.Width * bounds.Height);
        var overlapRatio = System.Math.Min(4, overlapArea / boundsArea);
        // The envelope dominates; the rest are adjustments. Example: a 100×100 probe with 2000 of
        // overlap gives ratio 0.2 × min(420, 75) = 15, plus 4 for each overlapped rectangle. Left
        // and top add tiny tie-breaking terms, each contact subtracts 0.08, and a feature-contact
        // origin subtracts 0.15.
        var rankScore = envelope +
                        overlapRatio * System.Math.Min(420, bounds.Width * 0.75) +
                        overlapCount * 4 +
                        bounds.Left * 0.0005 +
                        bounds.Top * 0.0001 -
                        contactCount * 0.08 -
                        (fromFeatureContact ? 0.15 : 0);

        // Offsets translate the variant's local bounds so that its top-left corner lands on the
        // probe's top-left corner.
        var offsetX = bounds.Left - variant.LocalBounds.Left;
        var offsetY = bounds.Top - variant.LocalBounds.Top;
        var placement = new ExperimentalKernelPlacement
        {
            Piece = group.Piece,
            OffsetX = offsetX,
            OffsetY = offsetY,
            RotationDeg = variant.Polygon.RotationDeg,
            Polygon = variant.Polygon
        };
        // Left and top are keyed in quanta, and the normalized rotation is keyed in tenths of a
        // degree. Probes differing by less than these steps share one dictionary slot.
        var key =
            $"{System.Math.Round(bounds.Left / CoordinateQuantumMm)}:" +
            $"{System.Math.Round(bounds.Top / CoordinateQuantumMm)}:" +
            $"{System.Math.Round(NormalizeRotation(variant.Polygon.RotationDeg) * 10)}";
        var probe = new CandidateProbe
        {
            Placement = placement,
            Bounds = bounds,
            Variant = variant,
            EnvelopeMm = envelope,
            RankScore = rankScore,
            BoundsOverlapArea = overlapArea,
            BoundsOverlapCount = overlapCount,
            Contacts = contactCount,
            RectangleSeparated = rectangleSeparated,
            FromFeatureContact = fromFeatureContact
        };
        // Strictly lower RankScore replaces an existing entry; on a tie the earlier probe stays.
        if (!probes.TryGetValue(key, out var existing) || probe.RankScore < existing.RankScore)
        {
            probes[key] = probe;
        }
    }

    /// <summary>
    /// Deduplicates already validated probes with the same key and keep-lowest-RankScore rule as
    /// AddProbe.
    /// </summary>
    private static void AddValidChoice(
        IDictionary<string, CandidateProbe> choices,
        CandidateProbe probe)
    {
        var key =
            $"{System.Math.Round(probe.Bounds.Left / CoordinateQuantumMm)}:" +
            $"{System.Math.Round(probe.Bounds.Top / CoordinateQuantumMm)}:" +
            $"{System.Math.Round(NormalizeRotation(probe.Placement.RotationDeg) * 10)}";
        if (!choices.TryGetValue(key, out var existing) || probe.RankScore < existing.RankScore)
        {
            choices[key] = probe;
        }
    }

    /// <summary>
    /// Length policy orders by envelope and then RankScore. Other policies order by their selection
    /// score first. Ties fall to smaller left, then more contacts, then smaller top.
    /// </summary>
    private static List<CandidateProbe> RankValidChoices(
        IEnumerable<CandidateProbe> choices,
        PlacementPolicy policy)
    {
        if (policy == PlacementPolicy.Length)
        {
            return choices
                .OrderBy(p => p.EnvelopeMm)
                .ThenBy(p => p.RankScore)
                .ThenBy(p => p.Bounds.Left)
                .ThenByDescending(p => p.Contacts)
                .ThenBy(p => p.Bounds.Top)
                .ToList();
        }

        return choices
            .OrderBy(p => GetSelectionScore(p, policy))
            .ThenBy(p => p.EnvelopeMm)
            .ThenBy(p => p.Bounds.Left)
            .ThenByDescending(p => p.Contacts)
            .ThenBy(p => p.Bounds.Top)
            .ToList();
    }

    /// <summary>
    /// Allowance grows with progress through the piece sequence. phase = pieceIndex / (totalPieces
    /// − 1). With 11 pieces, index 4 (0.4) gives 170, index 5 (0.5) gives 220, index 7 (0.7) gives
    /// 260, and index 9 (0.9) gives 320. A single piece gets 160.
    /// </summary>
    private static double GetBranchEnvelopeAllowance(int pieceIndex, int totalPieces)
    {
        if (totalPieces <= 1)
        {
            return 160;
        }

        var phase = pieceIndex / (double)System.Math.Max(1, totalPieces - 1);
        if (phase >= 0.82)
        {
            return 320;
        }

        if (phase >= 0.68)
        {
            return 260;
        }

        return phase >= 0.50 ? 220 : 170;
    }

    /// <summary>
    /// The probe matching selected via SameProbe is forced to the front by the −1e12 key. The
    /// others follow by GetBranchChoiceScore, then envelope, more contacts, and top.
    /// </summary>
    private static List<CandidateProbe> RankBranchChoices(
        IEnumerable<CandidateProbe> choices,
        CandidateProbe selected,
        PlacementPolicy policy)
    {
        return choices
            .OrderBy(p => SameProbe(p, selected) ? -1e12 : GetBranchChoiceScore(p, selected, policy))
            .ThenBy(p => p.EnvelopeMm)
            .ThenByDescending(p => p.Contacts)
            .ThenBy(p => p.Bounds.Top)
            .ToList();
    }

    /// <summary>
    /// Lower is preferred. Extra envelope beyond the selected probe costs 1 per unit, while
    /// distance from the selected probe earns a diversity reward capped at 90. Example: 10 more
    /// envelope, 200 left distance, 0 top distance and a rotation distance of 90 give a reward of 7
    /// + 31.5 = 38.5, so the result is about −28.5 before the contact and score terms.
    /// </summary>
    private static double GetBranchChoiceScore(CandidateProbe probe, CandidateProbe selected, PlacementPolicy policy)
    {
        var envelopeOver = System.Math.Max(0, probe.EnvelopeMm - selected.EnvelopeMm);
        var leftDistance = System.Math.Abs(probe.Bounds.Left - selected.Bounds.Left);
        var topDistance = System.Math.Abs(probe.Bounds.Top - selected.Bounds.Top);
        var rotationDistance = RotationDistanceDeg(probe.Placement.RotationDeg, selected.Placement.RotationDeg);
        var diversityReward = System.Math.Min(
            90,
            leftDistance * 0.035 +
            topDistance * 0.080 +
            rotationDistance * 0.35);
        // Each extra contact over the selected probe earns 3, capped at 18.
        var contactBonus = System.Math.Min(18, System.Math.Max(0, probe.Contacts - selected.Contacts) * 3.0);
        var overlapPenalty = !probe.RectangleSeparated && probe.BoundsOverlapArea > Epsilon ? 8 : 0;
        // The policy score enters only at a 0.0003 weight, so it acts as a tie-breaker among
        // similar branches.
        var scorePenalty = policy == PlacementPolicy.Length
            ? probe.RankScore * 0.0003
            : GetSelectionScore(probe, policy) * 0.0003;

        return envelopeOver
               - diversityReward
               - contactBonus
               - overlapPenalty
               + scorePenalty;
    }

    /// <summary>
    /// Matches within Epsilon on position and 0.0001 degrees on normalized rotation, which is far
    /// tighter than the quantized key.
    /// </summary>
    private static bool SameProbe(CandidateProbe a, CandidateProbe b)
    {
        return System.Math.Abs(a.Bounds.Left - b.Bounds.Left) <= Epsilon &&
               System.Math.Abs(a.Bounds.Top - b.Bounds.Top) <= Epsilon &&
               System.Math.Abs(NormalizeRotation(a.Placement.RotationDeg) - NormalizeRotation(b.Placement.RotationDeg)) <= 0.0001;
    }

    /// <summary>
    /// Fills a shortlist from several differently ordered pools, so it mixes best-scored,
    /// smallest-envelope, feature-contact and separated probes. It then tops up from the main
    /// ordering and trims to shortlistLimit.
    /// </summary>
    private static List<CandidateProbe> BuildDiverseShortlist(
        IEnumerable<CandidateProbe> candidates,
        int shortlistLimit,
        PlacementPolicy policy)
    {
        var all = candidates.ToList();
        var selected = new Dictionary<string, CandidateProbe>(System.StringComparer.Ordinal);

        // Each pool counts only probes whose key is new, so later pools skip probes already
        // chosen. A pool that runs out of new probes adds fewer than count.
        void Take(IEnumerable<CandidateProbe> ordered, int count)
        {
            if (count <= 0)
            {
                return;
            }

            var taken = 0;
            foreach (var probe in ordered)
            {
                if (taken >= count)
                {
                    break;
                }

                var key =
                    $"{System.Math.Round(probe.Bounds.Left / CoordinateQuantumMm)}:" +
                    $"{System.Math.Round(probe.Bounds.Top / CoordinateQuantumMm)}:" +
                    $"{System.Math.Round(NormalizeRotation(probe.Placement.RotationDeg) * 10)}";
                if (selected.TryAdd(key, probe))
                {
                    taken++;
                }
            }
        }

        // Length pools request up to 5 + 3 + 3 + 1 = 12 probes. If shortlistLimit is smaller, the
        // final RankScore ordering can drop some diversity picks.
        if (policy == PlacementPolicy.Length)
        {
            Take(all
                .OrderBy(p => p.RankScore)
                .ThenBy(p => p.EnvelopeMm), 5);
            Take(all
                .OrderBy(p => p.EnvelopeMm)
                .ThenBy(p => p.BoundsOverlapArea)
                .ThenByDescending(p => p.Contacts), 3);
            Take(all
                .Where(p => p.FromFeatureContact)
                .OrderBy(p => p.RankScore)
                .ThenBy(p => p.EnvelopeMm), 3);
            Take(all
                .Where(p => p.RectangleSeparated)
                .OrderBy(p => p.EnvelopeMm)
                .ThenBy(p => p.Bounds.Left), 1);
            if (selected.Count < shortlistLimit)
            {
                Take(all.OrderBy(p => p.RankScore).ThenBy(p => p.EnvelopeMm), shortlistLimit - selected.Count);
            }

            return selected.Values
                .OrderBy(p => p.RankScore)
                .ThenBy(p => p.EnvelopeMm)
                .ThenBy(p => p.Bounds.Left)
                .Take(shortlistLimit)
                .ToList();
        }

        // Non-Length pools request up to 3 + 3 + 2 + 1 = 9 probes before the top-up, using the
        // policy's selection score in place of RankScore.
        Take(all.OrderBy(p => p.EnvelopeMm).ThenBy(p => p.RankScore), 3);
        Take(all.OrderBy(p => GetSelectionScore(p, policy)).ThenBy(p => p.EnvelopeMm), 3);
        Take(
            all.Where(p => p.FromFeatureContact)
               .OrderBy(p => GetSelectionScore(p, policy))
               .ThenBy(p => p.EnvelopeMm),
            2);
        Take(
            all.Where(p => p.RectangleSeparated)
               .OrderBy(p => p.EnvelopeMm)
               .ThenBy(p => p.Bounds.Left),
            1);
        if (selected.Count < shortlistLimit)
        {
            Take(all.OrderBy(p => GetSelectionScore(p, policy)).ThenBy(p => p.EnvelopeMm), shortlistLimit - selected.Count);
        }

        return selected.Values
            .OrderBy(p => GetSelectionScore(p, policy))
            .ThenBy(p => p.EnvelopeMm)
            .ThenBy(p => p.Bounds.Left)
            .Take(shortlistLimit)
            .ToList();
    }

    /// <summary>
    /// Lexicographic comparison with tolerances of 0.001 for lengths and 0.0001 for scores, in the
    /// same key order as RankValidChoices. Full equality returns false, so the current probe is
    /// kept.
    /// </summary>
    private static bool IsProbeBetter(
        CandidateProbe candidate,
        CandidateProbe current,
        PlacementPolicy policy)
    {
        if (policy == PlacementPolicy.Length)
        {
            if (candidate.EnvelopeMm < current.EnvelopeMm - 0.001)
            {
                return true;
            }

            if (candidate.EnvelopeMm > current.EnvelopeMm + 0.001)
            {
                return false;
            }

            if (candidate.RankScore < current.RankScore - 0.0001)
            {
                return true;
            }

            if (candidate.RankScore > current.RankScore + 0.0001)
            {
                return false;
            }

            if (candidate.Bounds.Left < current.Bounds.Left - 0.001)
            {
                return true;
            }

            if (candidate.Bounds.Left > current.Bounds.Left + 0.001)
            {
                return false;
            }

            if (candidate.Contacts != current.Contacts)
            {
                return candidate.Contacts > current.Contacts;
            }

            return candidate.Bounds.Top < current.Bounds.Top - 0.001;
        }

        var candidateScore = GetSelectionScore(candidate, policy);
        var currentScore = GetSelectionScore(current, policy);
        if (candidateScore < currentScore - 0.0001)
        {
            return true;
        }

        if (candidateScore > currentScore + 0.0001)
        {
            return false;
        }

        if (candidate.EnvelopeMm < current.EnvelopeMm - 0.001)
        {
            return true;
        }

        if (candidate.EnvelopeMm > current.EnvelopeMm + 0.001)
        {
            return false;
        }

        if (candidate.Bounds.Left < current.Bounds.Left - 0.001)
        {
            return true;
        }

        if (candidate.Bounds.Left > current.Bounds.Left + 0.001)
        {
            return false;
        }

        if (candidate.Contacts != current.Contacts)
        {
            return candidate.Contacts > current.Contacts;
        }

        return candidate.Bounds.Top < current.Bounds.Top - 0.001;
    }

    /// <summary>
    /// Lower is better. For Contact, Interlock and Bottom, overlap count adds to the score while
    /// contacts, the overlap ratio (capped at 1 here, unlike the cap of 4 in RankScore) and
    /// feature-contact origin subtract from it. Example: Interlock with an overlap ratio of 0.3
    /// takes off 19.5. Bottom weights top by 0.01 to favour lower y values.
    /// </summary>
    private static double GetSelectionScore(CandidateProbe probe, PlacementPolicy policy)
    {
        var boundsArea = System.Math.Max(1, probe.Bounds.Width * probe.Bounds.Height);
        var overlapRatio = System.Math.Min(1, probe.BoundsOverlapArea / boundsArea);
        var featureContactBonus = probe.FromFeatureContact ? 1 : 0;
        return policy switch
        {
            PlacementPolicy.Length =>
                probe.EnvelopeMm,
            PlacementPolicy.Contact =>
                probe.EnvelopeMm
                + probe.Bounds.Left * 0.0004
                + probe.Bounds.Top * 0.0001
                + probe.BoundsOverlapCount * 1.5
                - probe.Contacts * 2.0
                - overlapRatio * 28
                - featureContactBonus,
            PlacementPolicy.Interlock =>
                probe.EnvelopeMm
                + probe.Bounds.Left * 0.0003
                + probe.BoundsOverlapCount * 2.0
                - probe.Contacts * 1.5
                - overlapRatio * 65
                - featureContactBonus * 1.5,
            PlacementPolicy.Bottom =>
                probe.EnvelopeMm
                + probe.Bounds.Top * 0.01
                + probe.Bounds.Left * 0.0004
                + probe.BoundsOverlapCount * 1.75
                - probe.Contacts * 0.75
                - overlapRatio * 18
                - featureContactBonus * 0.5,
            _ => probe.EnvelopeMm
        };
    }

    /// <summary>
    /// Fixed per-policy envelope allowance; policies not listed use 80.
    /// </summary>
    private static double GetEnvelopeAllowance(PlacementPolicy policy)
    {
        return policy switch
        {
            PlacementPolicy.Length => 80,
            PlacementPolicy.Interlock => 120,
            PlacementPolicy.Contact => 80,
            PlacementPolicy.Bottom => 60,
            _ => 80
        };
    }

    /// <summary>
    /// Decides whether a probe is worth a kernel check against current. Length policy checks every
    /// probe.
    /// </summary>
    private static bool ShouldKernelCheckProbe(
        CandidateProbe probe,
        CandidateProbe current,
        PlacementPolicy policy)
    {
        if (policy == PlacementPolicy.Length)
        {
            return true;
        }

        var boundsArea = System.Math.Max(1, probe.Bounds.Width * probe.Bounds.Height);
        var overlapRatio = probe.BoundsOverlapArea / boundsArea;
        var maxOverlapRatio = policy switch
        {
            PlacementPolicy.Interlock => 0.50,
            PlacementPolicy.Contact => 0.32,
            PlacementPolicy.Bottom => 0.24,
            _ => 0.32
        };
        // Rejects probes overlapping more than three rectangles, or whose overlap ratio exceeds
        // the policy cap (for example 0.32 for Contact).
        if (probe.BoundsOverlapCount > 3 || overlapRatio > maxOverlapRatio + Epsilon)
        {
            return false;
        }

        var envelopeImproves = probe.EnvelopeMm < current.EnvelopeMm - CoordinateQuantumMm;
        var moreLeft = probe.Bounds.Left < current.Bounds.Left - 4.0;
        var betterContact = probe.Contacts > current.Contacts;
        // A feature-contact probe passes on its own only up to 75% of the cap, which is 0.24 under
        // Contact.
        var featureContactSaves = probe.FromFeatureContact && overlapRatio <= maxOverlapRatio * 0.75;
        return envelopeImproves || moreLeft || betterContact || featureContactSaves;
    }

    /// <summary>
    /// Collects placements whose inflated bounds meet the inflated candidate. Both sides grow by
    /// the influence, so the reach is twice it: gap 2 gives influence 2.25 and includes rectangles
    /// within 4.5. Rect is a struct, so inflating the local copies leaves the stored bounds
    /// unchanged.
    /// </summary>
    private static List<ExperimentalKernelPlacement> CollectNearbyPlacements(
        Rect candidateBounds,
        IReadOnlyList<RectPlacement> placed,
        double gapMm)
    {
        var influence = System.Math.Max(0.25, gapMm + 0.25);
        var influenceBounds = candidateBounds;
        influenceBounds.Inflate(influence, influence);

        var list = new List<ExperimentalKernelPlacement>();
        foreach (var other in placed)
        {
            var bounds = other.Bounds;
            bounds.Inflate(influence, influence);
            if (influenceBounds.IntersectsWith(bounds))
            {
                list.Add(other.Placement);
            }
        }

        return list;
    }
}
