/*
 * Produces candidate poses for placing a piece in a strip of fixed height next to pieces already
 * placed, and holds the helpers that score and check those poses. The X and Y builders snap
 * offsets derived from placed bounding boxes to a grid and cap how many they return. The
 * feature-contact builder aligns sampled contour points of the piece with those of a few chosen
 * anchor placements. Contact counting scores a bounding box, and hard validation checks a finished
 * solution. The two stats classes hold counters and best results as plain settable properties.
 */
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    /// <summary>
    /// Returns sorted, deduplicated left-edge offsets. The strip origin and the current right edge
    /// give two of them. Each placed box gives eleven more: flush beyond either side at the gap,
    /// aligned with its left or right edge, centred on it, and shifted a quarter, half or three
    /// quarters of the piece width from either edge. Results may be negative or overlap placed
    /// boxes; filtering is left to the caller.
    /// </summary>
    private static List<double> BuildXCandidates(
        IReadOnlyList<RectPlacement> placed,
        double width,
        double gapMm,
        double currentRight)
    {
        // Values are stored as integer multiples of the coordinate quantum, so the set removes
        // duplicates. Two offsets that round to the same multiple collapse into one candidate.
        // AwayFromZero makes exact half-quantum ties round the same way for positive and negative
        // values.
        var quantized = new HashSet<long>();
        void Add(double value)
            => quantized.Add((long)Math.Round(value / CoordinateQuantumMm, MidpointRounding.AwayFromZero));

        Add(0);
        // The gap is added only when something already extends right of the origin. On an empty
        // strip this yields 0 again, which the set merges with the previous entry.
        Add(currentRight + (currentRight > Epsilon ? gapMm : 0));
        foreach (var placement in placed)
        {
            var bounds = placement.Bounds;
            Add(bounds.Right + gapMm);
            // Puts the piece entirely left of this box with the gap between them. The result can
            // fall below zero.
            Add(bounds.Left - width - gapMm);
            Add(bounds.Left);
            Add(bounds.Right - width);
            Add((bounds.Left + bounds.Right - width) * 0.5);
            // These six fractional offsets let the piece's box partly overlap the placed box. For
            // example, a piece 40 wide against a box with Left 100 gets offsets 90, 80 and 70.
            Add(bounds.Left - width * 0.25);
            Add(bounds.Left - width * 0.5);
            Add(bounds.Left - width * 0.75);
            Add(bounds.Right - width * 0.25);
            Add(bounds.Right - width * 0.5);
            Add(bounds.Right - width * 0.75);
        }

        // Keys are turned back into millimetres, so every returned value is an exact multiple of
        // the quantum.
        var values = quantized
            .Select(q => q * CoordinateQuantumMm)
            .OrderBy(x => x)
            .ToList();
        if (values.Count <= 128)
            return values;

        // With more than 128 values, three groups are merged: the 72 smallest, the 40 closest to
        // currentRight and the 16 largest. The SortedSet drops overlaps between the groups, so the
        // union holds at most 128 values. The final Take only bounds it and returns the values in
        // ascending order.
        var output = new SortedSet<double>();
        foreach (var value in values.Take(72)) output.Add(value);
        foreach (var value in values.OrderBy(x => Math.Abs(x - currentRight)).Take(40)) output.Add(value);
        foreach (var value in values.TakeLast(16)) output.Add(value);
        return output.Take(128).ToList();
    }

    /// <summary>
    /// Builds vertical top-edge offsets in the same way, but only from placed boxes horizontally
    /// near the piece's column at the given left. Offsets are also anchored to the top and bottom
    /// of the strip. Unlike the X builder, it never adds the gap to the strip edges.
    /// </summary>
    private static List<double> BuildYCandidates(
        IReadOnlyList<RectPlacement> placed,
        double left,
        double width,
        double height,
        double areaHeight,
        double gapMm)
    {
        var quantized = new HashSet<long>();
        void Add(double value)
            => quantized.Add((long)Math.Round(value / CoordinateQuantumMm, MidpointRounding.AwayFromZero));

        Add(0);
        // Gives a pose that is flush with the bottom of the strip. This is negative when the piece
        // is taller than the area.
        Add(areaHeight - height);
        var right = left + width;
        foreach (var placement in placed)
        {
            var bounds = placement.Bounds;
            // A box is skipped when it lies clear of the piece's column on either side, with a
            // margin of 0.35 of the piece width plus the gap. Example: left 100, width 20, gap 2.
            // A box with Left 130 is skipped because 127 < 128. A box with Left 128 is kept
            // because 127 is not below 126.
            if (right + width * 0.35 < bounds.Left - gapMm ||
                bounds.Right + width * 0.35 < left - gapMm)
                continue;

            // These lines mirror the X offsets along y. Bottom is below Top in Rect coordinates,
            // so Bottom + gap stacks the piece below the box.
            Add(bounds.Bottom + gapMm);
            Add(bounds.Top - height - gapMm);
            Add(bounds.Top);
            Add(bounds.Bottom - height);
            Add((bounds.Top + bounds.Bottom - height) * 0.5);
            Add(bounds.Top - height * 0.25);
            Add(bounds.Top - height * 0.5);
            Add(bounds.Top - height * 0.75);
            Add(bounds.Bottom - height * 0.25);
            Add(bounds.Bottom - height * 0.5);
            Add(bounds.Bottom - height * 0.75);
        }

        var values = quantized.Select(q => q * CoordinateQuantumMm).OrderBy(y => y).ToList();
        // With more than 96 values, the 40 lowest, 40 highest and 16 nearest the vertical middle
        // are merged. The union holds at most 96 values, returned sorted.
        if (values.Count <= 96)
            return values;

        var output = new SortedSet<double>();
        foreach (var value in values.Take(40))
            output.Add(value);
        foreach (var value in values.TakeLast(40))
            output.Add(value);
        // The middle is clamped at 0 so that a piece taller than the area ranks values by their
        // distance from the origin.
        var middle = Math.Max(0, (areaHeight - height) * 0.5);
        foreach (var value in values.OrderBy(y => Math.Abs(y - middle)).Take(16))
            output.Add(value);
        return output.Take(96).ToList();
    }

    /// <summary>
    /// Lazily yields top-left poses of the candidate's local bounds. In each pose, one of its
    /// feature points lands exactly on a feature point of an anchor placement. When the gap is
    /// positive, a second pose is yielded, pushed one gap further away from the anchor's centre.
    /// Duplicates are not removed, and each anchor/target/source triple gives up to two poses.
    /// Poses are checked only against the left and vertical strip limits, not against other pieces.
    /// </summary>
    private static IEnumerable<(double Left, double Top)> BuildFeatureContactCandidates(
        VariantBox candidate,
        IReadOnlyList<RectPlacement> placed,
        double gapMm,
        double currentRight,
        double areaHeight)
    {
        if (candidate.FeaturePoints.Count == 0)
            yield break;
        if (placed.Count == 0)
            yield break;

        // Anchors are capped at twelve, so the work is bounded by twelve anchors times each side's
        // feature-point count.
        var anchors = SelectContactAnchors(placed, currentRight);
        foreach (var anchor in anchors)
        {
            foreach (var targetLocal in anchor.Variant.FeaturePoints)
            {
                // The anchor's local feature points are moved into strip coordinates by its
                // placement offsets only. No rotation is applied here.
                var targetWorld = new Point(
                    targetLocal.X + anchor.Placement.OffsetX,
                    targetLocal.Y + anchor.Placement.OffsetY);
                foreach (var sourceLocal in candidate.FeaturePoints)
                {
                    var deltaX = targetWorld.X - sourceLocal.X;
                    var deltaY = targetWorld.Y - sourceLocal.Y;
                    // The same delta that maps the source point onto the target moves the local
                    // bounding box. Example: source (5,3) and target (40,10) give delta (35,7).
                    // With local bounds Left 0 and Top -2, the pose is (35,5).
                    var left = candidate.LocalBounds.Left + deltaX;
                    var top = candidate.LocalBounds.Top + deltaY;
                    // There is no right-hand limit because the strip grows in x. Epsilon admits
                    // poses that stray marginally past an edge through rounding.
                    if (left >= -Epsilon &&
                        top >= -Epsilon &&
                        top + candidate.LocalBounds.Height <= areaHeight + Epsilon)
                    {
                        yield return (left, top);
                    }

                    // With no gap, the touching pose is already the only pose for this pair, so
                    // the shifted variant is skipped.
                    if (gapMm <= Epsilon)
                        continue;

                    var startCenterX = left + candidate.LocalBounds.Width * 0.5;
                    var startCenterY = top + candidate.LocalBounds.Height * 0.5;
                    var anchorCenterX = anchor.Bounds.Left + anchor.Bounds.Width * 0.5;
                    var anchorCenterY = anchor.Bounds.Top + anchor.Bounds.Height * 0.5;
                    var directionX = startCenterX - anchorCenterX;
                    var directionY = startCenterY - anchorCenterY;
                    // The shift follows the axis with the larger centre difference, and ties go to
                    // x. Example: a direction of (10,-4) moves left by +gap. A direction of (-3,8)
                    // moves top by +gap. Coincident centres (0,0) move left by +gap.
                    if (Math.Abs(directionX) >= Math.Abs(directionY))
                        left += directionX >= 0 ? gapMm : -gapMm;
                    else
                        top += directionY >= 0 ? gapMm : -gapMm;

                    if (left >= -Epsilon &&
                        top >= -Epsilon &&
                        top + candidate.LocalBounds.Height <= areaHeight + Epsilon)
                    {
                        yield return (left, top);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Picks up to six placements with the largest right edge, then the three with the smallest
    /// left edge, then the three whose right edge is closest to currentRight. Each group is cut to
    /// its count before deduplication by piece, so a group can add fewer entries. The result has at
    /// most twelve entries, in the order they were picked.
    /// </summary>
    private static List<RectPlacement> SelectContactAnchors(
        IReadOnlyList<RectPlacement> placed,
        double currentRight)
    {
        var result = new List<RectPlacement>();
        var seen = new HashSet<IsoPiece>();
        void Add(IEnumerable<RectPlacement> items, int count)
        {
            foreach (var item in items.Take(Math.Max(0, count)))
            {
                // Keyed on the placement's Piece, so a piece already taken by an earlier group is
                // not added again.
                if (seen.Add(item.Placement.Piece))
                    result.Add(item);
            }
        }

        Add(placed.OrderByDescending(p => p.Bounds.Right), 6);
        Add(placed.OrderBy(p => p.Bounds.Left), 3);
        Add(placed.OrderBy(p => Math.Abs(p.Bounds.Right - currentRight)), 3);
        return result;
    }

    /// <summary>
    /// Picks at most eight representative contour points: the four axis extremes plus up to eight
    /// evenly spaced indices. Chosen points are returned in contour order, and any point within 0.1
    /// of one already kept is dropped.
    /// </summary>
    private static IReadOnlyList<Point> BuildFeaturePoints(PreparedPolygon polygon)
    {
        var contour = polygon.OuterContour;
        if (contour.Count == 0)
            return Array.Empty<Point>();

        var indices = new HashSet<int>();
        // A closed contour that repeats its first point at the end is treated as one point
        // shorter, so the duplicate is never sampled. Epsilon is compared against a squared
        // distance here.
        var count = contour.Count > 1 && DistanceSquared(contour[0], contour[^1]) <= Epsilon
            ? contour.Count - 1
            : contour.Count;
        if (count <= 0)
            return Array.Empty<Point>();

        var minX = 0;
        var maxX = 0;
        var minY = 0;
        var maxY = 0;
        // Strict comparisons keep the earliest index when several vertices share an extreme
        // coordinate.
        for (var index = 1; index < count; index++)
        {
            if (contour[index].X < contour[minX].X) minX = index;
            if (contour[index].X > contour[maxX].X) maxX = index;
            if (contour[index].Y < contour[minY].Y) minY = index;
            if (contour[index].Y > contour[maxY].Y) maxY = index;
        }

        indices.Add(minX);
        indices.Add(maxX);
        indices.Add(minY);
        indices.Add(maxY);
        // Example: with 20 distinct vertices, the step is 19/7. The indices are 0, 3, 5, 8, 11,
        // 14, 16 and 19. A single vertex gives only index 0, because the divisor is clamped to 1.
        var sampleCount = Math.Min(8, count);
        for (var sample = 0; sample < sampleCount; sample++)
            indices.Add((int)Math.Round(sample * (count - 1) / (double)Math.Max(1, sampleCount - 1)));

        var points = new List<Point>();
        // There are up to twelve indices, sorted ascending. Take(8) below keeps the first eight by
        // position, so extremes that sit late in the contour can be cut.
        foreach (var index in indices.OrderBy(i => i))
        {
            var point = contour[index];
            // A squared distance of 0.01 means points within 0.1 of an already kept point are
            // skipped. The quadratic scan is cheap because the list has at most twelve entries.
            if (!points.Any(existing => DistanceSquared(existing, point) <= 0.01))
                points.Add(point);
        }

        return points.Take(8).ToList();
    }

    private static double DistanceSquared(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Maps any angle into [0,360) using C# remainder, which keeps the sign of the dividend. For
    /// example, -90 gives -90 and then 270, and 725 gives 5.
    /// </summary>
    private static double NormalizeRotation(double value)
    {
        var rotation = value % 360;
        if (rotation < 0)
            rotation += 360;
        return rotation;
    }

    /// <summary>
    /// True when the two boxes, with the gap between them, do not overlap along at least one axis.
    /// Epsilon makes boxes exactly one gap apart count as separated. Example: a.Right 10, gap 2 and
    /// b.Left 12 are separated.
    /// </summary>
    private static bool Separated(Rect a, Rect b, double gapMm)
        => a.Right + gapMm <= b.Left + Epsilon ||
           b.Right + gapMm <= a.Left + Epsilon ||
           a.Bottom + gapMm <= b.Top + Epsilon ||
           b.Bottom + gapMm <= a.Top + Epsilon;

    /// <summary>
    /// Scores how snugly a box sits. The left strip edge adds one. Touching the top or bottom strip
    /// edge adds one, not two even when both touch. Each placed box adds one for a side-by-side
    /// contact at gap distance with vertical overlap, and one for a stacked contact with horizontal
    /// overlap.
    /// </summary>
    private static int CountContacts(
        Rect candidate,
        IReadOnlyList<RectPlacement> placed,
        double areaHeight,
        double gapMm)
    {
        // This is an absolute tolerance in millimetres and is independent of Epsilon. Example:
        // with gap 2, a box whose Left is 12.05 still counts as touching one whose Right is 10.
        const double tolerance = 0.11;
        var contacts = 0;
        if (Math.Abs(candidate.Left) <= tolerance) contacts++;
        if (Math.Abs(candidate.Top) <= tolerance ||
            Math.Abs(candidate.Bottom - areaHeight) <= tolerance)
            contacts++;
        foreach (var placement in placed)
        {
            var bounds = placement.Bounds;
            // The overlap tests are strict and include Epsilon, so boxes that only meet at a
            // corner or edge line get no contact along that axis.
            var overlapsY = candidate.Bottom > bounds.Top + Epsilon &&
                            bounds.Bottom > candidate.Top + Epsilon;
            var overlapsX = candidate.Right > bounds.Left + Epsilon &&
                            bounds.Right > candidate.Left + Epsilon;
            if (overlapsY && (Math.Abs(candidate.Left - (bounds.Right + gapMm)) <= tolerance ||
                              Math.Abs(bounds.Left - (candidate.Right + gapMm)) <= tolerance))
                contacts++;
            if (overlapsX && (Math.Abs(candidate.Top - (bounds.Bottom + gapMm)) <= tolerance ||
                              Math.Abs(bounds.Top - (candidate.Bottom + gapMm)) <= tolerance))
                contacts++;
        }

        return contacts;
    }

    /// <summary>
    /// Rejects a solution on its first failure. A placement fails if its bounds are empty or extend
    /// more than 0.25 beyond the left, top or bottom strip edge; there is no right limit. When a
    /// kernel validator is given, each placement is also checked against every other placement.
    /// This builds a fresh list per placement, so the cost is quadratic in the placement count.
    /// </summary>
    private static bool HardValidate(
        CandidateSolution solution,
        double areaHeight,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelValidator)
    {
        for (var index = 0; index < solution.Placements.Count; index++)
        {
            var placement = solution.Placements[index];
            var bounds = boundsProvider(placement);
            if (bounds.IsEmpty ||
                bounds.Left < -0.250001 ||
                bounds.Top < -0.250001 ||
                bounds.Bottom > areaHeight + 0.250001)
            {
                return false;
            }

            if (kernelValidator is null)
                continue;

            // Despite its name, the list holds every placement except the current one, both before
            // and after it in solution order.
            var prior = new List<ExperimentalKernelPlacement>(solution.Placements.Count - 1);
            for (var priorIndex = 0; priorIndex < solution.Placements.Count; priorIndex++)
            {
                if (priorIndex != index)
                    prior.Add(solution.Placements[priorIndex]);
            }

            if (kernelValidator(placement, prior).IsInvalid)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns a new placement sharing the source's piece, rotation and polygon, with its offset
    /// moved by dx and dy. With the default zero shift, it is a same-pose copy.
    /// </summary>
    private static ExperimentalKernelPlacement ClonePlacement(
        ExperimentalKernelPlacement source,
        double dx = 0,
        double dy = 0)
        => new()
        {
            Piece = source.Piece,
            OffsetX = source.OffsetX + dx,
            OffsetY = source.OffsetY + dy,
            RotationDeg = source.RotationDeg,
            Polygon = source.Polygon
        };

    /// <summary>
    /// Per-policy counters and best results. The best lengths start at positive infinity, so any
    /// finite length compares lower. The seeds read "-" until one is assigned.
    /// </summary>
    internal sealed class PolicyStats
    {
        public int OrdersAttempted { get; set; }
        public int CompleteSolutions { get; set; }
        public int UniqueSolutions { get; set; }
        public int HardValidationAttempts { get; set; }
        public int HardValidSolutions { get; set; }
        public double BestApproximateLengthMm { get; set; } = double.PositiveInfinity;
        public double BestHardValidLengthMm { get; set; } = double.PositiveInfinity;
        public string BestApproximateSeed { get; set; } = "-";
        public string BestHardValidSeed { get; set; } = "-";
    }

    internal sealed partial class Summary
    {
        /// <summary>
        /// Plain settable counters and measurements that start at zero or false. Unlike
        /// PolicyStats, no length here starts at infinity, so a minimum comparison against an unset
        /// length would see 0.
        /// </summary>
        public int RequestedPieces { get; set; }
        public int RotationVariants { get; set; }
        public int OrdersAttempted { get; set; }
        public int CompleteSolutions { get; set; }
        public int UniqueSolutions { get; set; }
        public int HardValidationAttempts { get; set; }
        public int HardValidSolutions { get; set; }
        public int RectangleChecks { get; set; }
        public int CandidatePositions { get; set; }
        public int FeatureContactCandidates { get; set; }
        public int ShortlistCandidates { get; set; }
        public int KernelCandidateChecks { get; set; }
        public int KernelCandidateRejects { get; set; }
        public int KernelCandidateAccepted { get; set; }
        public int OverlappingBoundsAccepted { get; set; }
        public int RectangleFallbackPlacements { get; set; }
        public int PolygonPlacements { get; set; }
        public int BackboneOnlyPlacements { get; set; }
        public int OrderBudgetCutoffs { get; set; }
        public int MaximumKernelChecksPerPiece { get; set; }
        public int MaximumShortlistPerPiece { get; set; }
        public int EliteNeighborhoodOrders { get; set; }
        public int EliteUpdates { get; set; }
        public int EliteArchiveCount { get; set; }
        public int EliteLocalOrders { get; set; }
        public int EliteCrossoverOrders { get; set; }
        public int EliteRotationOrders { get; set; }
        public int EliteBranchOrders { get; set; }
        public int EliteBranchApplied { get; set; }
        public int EliteBranchSkipped { get; set; }
        public int ElitePairBranchOrders { get; set; }
        public int ElitePairBranchApplied { get; set; }
        public int ElitePairBranchSkipped { get; set; }
        public int CompletePortfolioRunsStarted { get; set; }
        public int CompletePortfolioRunsCompleted { get; set; }
        public int CompletePortfolioEliteSourcesVisited { get; set; }
        public int CompletePortfolioApproxBestUpdates { get; set; }
        public int CompletePortfolioHardBestUpdates { get; set; }
        public double SafetyGapMm { get; set; }
        public double FirstCompleteMilliseconds { get; set; }
        public double ElapsedMilliseconds { get; set; }
        public bool TimedOut { get; set; }
        public int NfpLitePairRequests { get; set; }
        public int NfpLiteCacheEntries { get; set; }
        public int NfpLiteCacheHits { get; set; }
        public int NfpLiteCacheMisses { get; set; }
        public int NfpLiteGeneratedOffsets { get; set; }
        public int NfpLiteCandidatePoses { get; set; }
        public int NfpLiteKernelChecks { get; set; }
        public int NfpLiteKernelValid { get; set; }
        public int NfpLiteImprovingPieces { get; set; }
        public double NfpLiteBestLocalGainMm { get; set; }
        public double NfpLiteTotalLocalGainMm { get; set; }
        public double NfpLiteElapsedMilliseconds { get; set; }
        public bool NfpLiteTimedOut { get; set; }
        public int NfpLiteReplayValidCandidates { get; set; }
        public int NfpLiteReplayAttempted { get; set; }
        public int NfpLiteReplayCommitted { get; set; }
        public int NfpLiteReplayRejectedConflict { get; set; }
        public int NfpLiteReplayRejectedNonImproving { get; set; }
        public double NfpLiteReplayLengthBeforeMm { get; set; }
        public double NfpLiteReplayLengthAfterMm { get; set; }
        public double NfpLiteReplayGainMm { get; set; }
        public double NfpLiteReplayElapsedMilliseconds { get; set; }
        public bool NfpLiteReplayHardValid { get; set; }
        public bool NfpLiteReplayTimedOut { get; set; }
        public bool NfpLiteReplayRolledBack { get; set; }
        public int NfpLiteFrontierPieces { get; set; }
        public int NfpLiteFrontierAnchors { get; set; }
        public int NfpLiteFrontierGeneratedOffsets { get; set; }
        public int NfpLiteFrontierCandidates { get; set; }
        public int NfpLiteFrontierRawCandidates { get; set; }
        public int NfpLiteFrontierSelectedCandidates { get; set; }
        public int NfpLiteFrontierBlockerLinks { get; set; }
        public int NfpLiteFrontierSingleAttempted { get; set; }
        public int NfpLiteFrontierSingleCommitted { get; set; }
        public int NfpLiteFrontierPairAttempted { get; set; }
        public int NfpLiteFrontierPairCommitted { get; set; }
        public int NfpLiteFrontierBestGroupSize { get; set; }
        public double NfpLiteFrontierBandMm { get; set; }
        public double NfpLiteFrontierLengthBeforeMm { get; set; }
        public double NfpLiteFrontierLengthAfterMm { get; set; }
        public double NfpLiteFrontierGainMm { get; set; }
        public double NfpLiteFrontierElapsedMilliseconds { get; set; }
        public double NfpLiteFrontierGenerationMilliseconds { get; set; }
        public double NfpLiteFrontierReplayMilliseconds { get; set; }
        public bool NfpLiteFrontierHardValid { get; set; }
        public bool NfpLiteFrontierTimedOut { get; set; }
        public bool NfpLiteFrontierGenerationTimedOut { get; set; }
        public bool NfpLiteFrontierReplayTimedOut { get; set; }
        public bool NfpLiteFrontierRolledBack { get; set; }
        public int NfpLiteShadowPieces { get; set; }
        public int NfpLiteShadowPairRequests { get; set; }
        public int NfpLiteShadowCacheEntries { get; set; }
        public int NfpLiteShadowCacheHits { get; set; }
        public int NfpLiteShadowCacheMisses { get; set; }
        public int NfpLiteShadowGeneratedOffsets { get; set; }
        public int NfpLiteShadowCandidatePoses { get; set; }
        public int NfpLiteShadowKernelChecks { get; set; }
        public int NfpLiteShadowKernelValid { get; set; }
        public int NfpLiteShadowNfpSelected { get; set; }
        public int NfpLiteShadowBackboneSelected { get; set; }
        public double NfpLiteShadowLengthBeforeMm { get; set; }
        public double NfpLiteShadowLengthAfterMm { get; set; }
        public double NfpLiteShadowGainMm { get; set; }
        public double NfpLiteShadowElapsedMilliseconds { get; set; }
        public bool NfpLiteShadowComplete { get; set; }
        public bool NfpLiteShadowHardValid { get; set; }
        public bool NfpLiteShadowGeometryCutoff { get; set; }
        public bool NfpLiteShadowTimedOut { get; set; }
        public bool NfpLiteShadowRolledBack { get; set; }
        public int NfpLiteBeamWidth { get; set; }
        public int NfpLiteBeamPieces { get; set; }
        public int NfpLiteBeamStatesExpanded { get; set; }
        public int NfpLiteBeamBackboneBranches { get; set; }
        public int NfpLiteBeamNfpBranches { get; set; }
        public int NfpLiteBeamPrunedStates { get; set; }
        public int NfpLiteBeamPairRequests { get; set; }
        public int NfpLiteBeamCacheEntries { get; set; }
        public int NfpLiteBeamCacheHits { get; set; }
        public int NfpLiteBeamCacheMisses { get; set; }
        public int NfpLiteBeamGeneratedOffsets { get; set; }
        public int NfpLiteBeamCandidatePoses { get; set; }
        public int NfpLiteBeamKernelChecks { get; set; }
        public int NfpLiteBeamKernelValid { get; set; }
        public int NfpLiteBeamBestNfpSelections { get; set; }
        public int NfpLiteBeamAlternativeNfpSelections { get; set; }
        public double NfpLiteBeamLengthBaselineMm { get; set; }
        public double NfpLiteBeamLengthGreedyMm { get; set; }
        public double NfpLiteBeamLengthBackboneMm { get; set; }
        public double NfpLiteBeamLengthAfterMm { get; set; }
        public double NfpLiteBeamGainMm { get; set; }
        public double NfpLiteBeamElapsedMilliseconds { get; set; }
        public bool NfpLiteBeamComplete { get; set; }
        public bool NfpLiteBeamHardValid { get; set; }
        public bool NfpLiteBeamGeometryCutoff { get; set; }
        public bool NfpLiteBeamTimedOut { get; set; }
        public bool NfpLiteBeamRolledBack { get; set; }
        public int NfpLitePromotionPlacements { get; set; }
        public int NfpLitePromotionInvalidPairs { get; set; }
        public int NfpLitePromotionOutsidePieces { get; set; }
        public int NfpLitePromotionSelectorRank { get; set; }
        public int NfpLitePromotionSelectorCandidates { get; set; }
        public double NfpLitePromotionPilotLengthMm { get; set; }
        public double NfpLitePromotionIndependentLengthMm { get; set; }
        public double NfpLitePromotionIndependentHeightMm { get; set; }
        public bool NfpLitePromotionComplete { get; set; }
        public bool NfpLitePromotionHardValid { get; set; }
        public bool NfpLitePromotionLengthConsistent { get; set; }
        public bool NfpLitePromotionCandidateAdded { get; set; }
        public int NfpLitePortfolioOrdersRequested { get; set; }
        public int NfpLitePortfolioOrdersSelected { get; set; }
        public int NfpLitePortfolioBeamRuns { get; set; }
        public int NfpLitePortfolioCompleteRuns { get; set; }
        public int NfpLitePortfolioHardTested { get; set; }
        public int NfpLitePortfolioHardValid { get; set; }
        public int NfpLitePortfolioStatesExpanded { get; set; }
        public int NfpLitePortfolioNfpBranches { get; set; }
        public int NfpLitePortfolioPrunedStates { get; set; }
        public int NfpLitePortfolioCacheEntries { get; set; }
        public int NfpLitePortfolioCacheHits { get; set; }
        public int NfpLitePortfolioCacheMisses { get; set; }
        public int NfpLitePortfolioGeneratedOffsets { get; set; }
        public int NfpLitePortfolioCandidatePoses { get; set; }
        public int NfpLitePortfolioKernelChecks { get; set; }
        public int NfpLitePortfolioKernelValid { get; set; }
        public double NfpLitePortfolioBaselineLengthMm { get; set; }
        public double NfpLitePortfolioGainMm { get; set; }
        public double NfpLitePortfolioElapsedMilliseconds { get; set; }
        public bool NfpLitePortfolioComplete { get; set; }
        public bool NfpLitePortfolioTimedOut { get; set; }
        public bool NfpLitePortfolioCandidateAvailable { get; set; }
        public int NfpLiteAdaptiveBeamWidth { get; set; }
        public int NfpLiteAdaptivePieceWindow { get; set; }
        public int NfpLiteAdaptivePieces { get; set; }
        public int NfpLiteAdaptiveStatesExpanded { get; set; }
        public int NfpLiteAdaptivePieceAlternatives { get; set; }
        public int NfpLiteAdaptiveOrderDeviations { get; set; }
        public int NfpLiteAdaptiveBackboneBranches { get; set; }
        public int NfpLiteAdaptiveNfpBranches { get; set; }
        public int NfpLiteAdaptivePrunedStates { get; set; }
        public int NfpLiteAdaptivePairRequests { get; set; }
        public int NfpLiteAdaptiveCacheEntries { get; set; }
        public int NfpLiteAdaptiveCacheHits { get; set; }
        public int NfpLiteAdaptiveCacheMisses { get; set; }
        public int NfpLiteAdaptiveGeneratedOffsets { get; set; }
        public int NfpLiteAdaptiveCandidatePoses { get; set; }
        public int NfpLiteAdaptiveKernelChecks { get; set; }
        public int NfpLiteAdaptiveKernelValid { get; set; }
        public int NfpLiteAdaptiveNfpSelections { get; set; }
        public int NfpLiteAdaptiveBackboneSelections { get; set; }
        public int NfpLiteAdaptivePiecesBeforeFallback { get; set; }
        public int NfpLiteAdaptiveFallbackTailPieces { get; set; }
        public bool NfpLiteAdaptiveFallbackCompleted { get; set; }
        public double NfpLiteAdaptiveFixedOrderLengthMm { get; set; }
        public double NfpLiteAdaptiveGainMm { get; set; }
        public double NfpLiteAdaptiveElapsedMilliseconds { get; set; }
        public bool NfpLiteAdaptiveComplete { get; set; }
        public bool NfpLiteAdaptiveHardValid { get; set; }
        public bool NfpLiteAdaptiveGeometryCutoff { get; set; }
        public bool NfpLiteAdaptiveTimedOut { get; set; }
        public bool NfpLiteAdaptiveRolledBack { get; set; }
        public bool NfpLiteAdaptiveCandidateAvailable { get; set; }
        public int NfpLiteAdaptiveRotationBeamWidth { get; set; }
        public int NfpLiteAdaptiveRotationPieceWindow { get; set; }
        public int NfpLiteAdaptiveRotationPieces { get; set; }
        public int NfpLiteAdaptiveRotationStatesExpanded { get; set; }
    }
}
