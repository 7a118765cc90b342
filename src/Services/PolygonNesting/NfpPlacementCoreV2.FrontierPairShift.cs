/*
 * Searches for alternative positions of one placed piece by sampling rotations, vertical levels
 * and horizontal levels taken from the sheet edges and from the bounds of pieces in
 * result.Placements, then returns the best few positions that pass the kernel validator. Helper
 * methods validate a pair in both directions, find a lane's right edge, score a layout, and check
 * a complete layout or a single candidate. All of them share the scope's boundsProvider,
 * areaHeight, gapMm and kernelValidator, and each validator call adds to result.KernelChecks, plus
 * KernelRejects when it fails. CollectShiftCandidates also advances frontierPairReflowTests, whose
 * total is capped at 1440.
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
        /// Stops early when 1440 total tests are reached, when localTestLimit tests have run in
        /// this call, or when CheckTailDeadline reports true. It returns at most Math.Max(1,
        /// keepCount) candidates, ranked by right edge, then left edge, then vertical distance from
        /// the original top, then rotation difference.
        /// </summary>
        internal List<(ExperimentalKernelPlacement Placement, Rect Bounds)> CollectShiftCandidates(
            ExperimentalKernelPlacement original,
            double maximumRight,
            int localTestLimit,
            int keepCount)
        {
            // Snapshot of the shared counter, so localTestLimit counts only the tests made in this
            // call.
            var startTests = frontierPairReflowTests;
            var originalBounds = boundsProvider(original);
            var candidates = new List<(ExperimentalKernelPlacement Placement, Rect Bounds)>();
            // Keys are offsets and rotation rounded to tenths, so a position reached from several
            // levels is tested once and uses budget once.
            var seen = new HashSet<(long, long, long)>();
            var placedBounds = result.Placements.Select(boundsProvider).Where(b => !b.IsEmpty).ToList();

            foreach (var rotation in GetRotationCandidates(original.Piece, original.RotationDeg))
            {
                if (frontierPairReflowTests >= 1440 || frontierPairReflowTests - startTests >= localTestLimit)
                    break;
                if (CheckTailDeadline())
                    break;

                // Bounds at zero offset give the rotated shape's size and local origin, which
                // later turn a wanted top and left into offsets.
                var zeroBounds = boundsProvider(new ExperimentalKernelPlacement
                {
                    Piece = original.Piece,
                    OffsetX = 0d,
                    OffsetY = 0d,
                    RotationDeg = rotation
                });
                if (zeroBounds.IsEmpty || zeroBounds.Height > areaHeight + 0.250001)
                    continue;

                // Range of tops that keep the piece inside the height; a piece taller than the
                // area by at most 0.25 gets 0 here.
                var usableHeight = Math.Max(0d, areaHeight - zeroBounds.Height);
                var yLevels = new HashSet<long>();

                void AddY(double top)
                {
                    var clamped = Math.Max(0d, Math.Min(usableHeight, top));
                    // Rounding to tenths removes near-duplicates, e.g. 12.34 and 12.29 both become
                    // 123.
                    yLevels.Add((long)Math.Round(clamped * 10d));
                }

                AddY(originalBounds.Top);
                AddY(0d);
                AddY(usableHeight);
                AddY(usableHeight * 0.5);
                for (double y = 0d; y <= usableHeight + 1e-06; y += 50d)
                    AddY(y);
                // Aligns with each placed piece's top and bottom, and sits one gap above or below
                // it.
                foreach (var placed in placedBounds)
                {
                    AddY(placed.Top);
                    AddY(placed.Bottom - zeroBounds.Height);
                    AddY(placed.Bottom + gapMm);
                    AddY(placed.Top - gapMm - zeroBounds.Height);
                }

                var sortedY = yLevels.Select(q => q / 10d).OrderBy(y => y).ToList();
                // The 20 levels nearest the original top are always kept, and the spread samples
                // below add coverage of the full range.
                var selectedY = new HashSet<double>(sortedY.OrderBy(y => Math.Abs(y - originalBounds.Top)).Take(20));
                if (sortedY.Count > 0)
                {
                    for (int sample = 0; sample < MaximumSamplesPerContour; sample++)
                    {
                        // Maps sample 0 to the lowest level and sample 27 to the highest; e.g.
                        // with 10 levels, sample 3 gives round(3*9/27)=1.
                        var index = (int)Math.Round(sample * (sortedY.Count - 1d) / 27d);
                        selectedY.Add(sortedY[index]);
                    }
                }

                // Nearest tops go first, so the budget is spent near the original position.
                foreach (var top in selectedY.OrderBy(y => Math.Abs(y - originalBounds.Top)))
                {
                    if (frontierPairReflowTests >= 1440 || frontierPairReflowTests - startTests >= localTestLimit)
                        break;
                    if (CheckTailDeadline())
                        break;

                    var bottom = top + zeroBounds.Height;
                    var xLevels = new HashSet<long>();

                    // Drops lefts that would cross the left edge or push the piece past
                    // maximumRight, with a 0.25 tolerance.
                    void AddX(double left)
                    {
                        if (left < -0.250001)
                            return;
                        if (left + zeroBounds.Width > maximumRight + 0.250001)
                            return;
                        xLevels.Add((long)Math.Round(left * 10d));
                    }

                    AddX(0d);
                    AddX(originalBounds.Left);
                    foreach (var placed in placedBounds)
                    {
                        // Only pieces whose vertical span meets this band give abutting lefts, one
                        // gap to their right or left.
                        if (placed.Bottom < top - 0.250001 || placed.Top > bottom + 0.250001)
                            continue;
                        AddX(placed.Right + gapMm);
                        AddX(placed.Left - gapMm - zeroBounds.Width);
                    }

                    // Adds 12 evenly spaced lefts from 0 to the last left that fits, e.g.
                    // maximumLeft 110 gives 0, 10, ..., 110.
                    var maximumLeft = Math.Max(0d, maximumRight - zeroBounds.Width);
                    for (int step = 0; step < 12; step++)
                        AddX(maximumLeft * step / 11d);

                    // Ascending order tries leftmost positions first before the budget runs out.
                    foreach (var xKey in xLevels.OrderBy(q => q))
                    {
                        if (frontierPairReflowTests >= 1440 || frontierPairReflowTests - startTests >= localTestLimit)
                            break;
                        if (CheckTailDeadline())
                            break;

                        var left = xKey / 10d;
                        // Offset is the wanted left minus the zero-offset left; e.g.
                        // zeroBounds.Left -5 and left 20 give OffsetX 25.
                        var candidate = new ExperimentalKernelPlacement
                        {
                            Piece = original.Piece,
                            OffsetX = left - zeroBounds.Left,
                            OffsetY = top - zeroBounds.Top,
                            RotationDeg = rotation
                        };
                        var key = (
                            (long)Math.Round(candidate.OffsetX * 10d),
                            (long)Math.Round(candidate.OffsetY * 10d),
                            (long)Math.Round(candidate.RotationDeg * 10d));
                        if (!seen.Add(key))
                            continue;

                        // Counted before the bounds check, so candidates that fail bounds still
                        // use budget.
                        frontierPairReflowTests++;
                        if (!TryGetCandidateBounds(candidate, out var candidateBounds) || candidateBounds.Right > maximumRight + 0.250001)
                            continue;

                        var rejected = false;
                        // Each existing placement is checked against a context holding only the
                        // candidate, and the first invalid result rejects it. With no validator,
                        // the bounds check alone decides.
                        if (kernelValidator != null)
                        {
                            var context = new List<ExperimentalKernelPlacement> { candidate };
                            foreach (var existing in result.Placements)
                            {
                                result.KernelChecks++;
                                if (kernelValidator(existing, context).IsInvalid)
                                {
                                    result.KernelRejects++;
                                    rejected = true;
                                    break;
                                }
                            }
                        }

                        if (!rejected)
                            candidates.Add((candidate, candidateBounds));
                    }
                }
            }

            return candidates
                .OrderBy(c => c.Bounds.Right)
                .ThenBy(c => c.Bounds.Left)
                .ThenBy(c => Math.Abs(c.Bounds.Top - originalBounds.Top))
                .ThenBy(c => Math.Abs(c.Placement.RotationDeg - original.RotationDeg))
                .Take(Math.Max(1, keepCount))
                .ToList();
        }

        /// <summary>
        /// Checks first against second, then second against first, and stops at the first failure.
        /// It returns true when there is no validator.
        /// </summary>
        internal bool ValidatePair(ExperimentalKernelPlacement first, ExperimentalKernelPlacement second)
        {
            if (kernelValidator == null)
                return true;

            var secondContext = new List<ExperimentalKernelPlacement> { second };
            result.KernelChecks++;
            if (kernelValidator(first, secondContext).IsInvalid)
            {
                result.KernelRejects++;
                return false;
            }

            var firstContext = new List<ExperimentalKernelPlacement> { first };
            result.KernelChecks++;
            if (kernelValidator(second, firstContext).IsInvalid)
            {
                result.KernelRejects++;
                return false;
            }

            return true;
        }

        internal (ExperimentalKernelPlacement Placement, Rect Bounds) WithBounds(ExperimentalKernelPlacement placement) =>
            (placement, boundsProvider(placement));

        /// <summary>
        /// Largest right edge among the lane's members, or negative infinity when none has
        /// non-empty bounds.
        /// </summary>
        internal (int Index, double Right) LaneRight(int index) =>
            (index, laneMembers[index]
                .Select(boundsProvider)
                .Where(b => !b.IsEmpty)
                .DefaultIfEmpty(Rect.Empty)
                .Max(b => b.IsEmpty ? double.NegativeInfinity : b.Right));

        internal double RightOf(ExperimentalKernelPlacement placement) => boundsProvider(placement).Right;

        internal Rect BoundsOf(ExperimentalKernelPlacement placement) => boundsProvider(placement);

        /// <summary>
        /// Score is the used length plus a small penalty for uneven right edges across eight
        /// horizontal bands. An empty layout scores positive infinity so that it never wins.
        /// </summary>
        internal double ScoreLayout(IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            var bounds = placements.Select(boundsProvider).Where(b => !b.IsEmpty).ToList();
            if (bounds.Count == 0)
                return double.PositiveInfinity;

            // Length is measured from 0, or from a piece left of 0 if there is one.
            var left = Math.Min(0d, bounds.Min(b => b.Left));
            var right = bounds.Max(b => b.Right);
            var length = right - left;
            var raggedness = 0d;
            for (int band = 0; band < 8; band++)
            {
                // Band centres, e.g. areaHeight 800 gives y = 50, 150, ..., 750.
                var y = areaHeight * (band + 0.5) / 8d;
                var bandRight = bounds
                    .Where(b => b.Top <= y && b.Bottom >= y)
                    .DefaultIfEmpty(Rect.Empty)
                    .Max(b => b.IsEmpty ? left : b.Right);
                // A band with no piece crossing it adds the full length. For example, with right
                // 1000 and one band reaching only 900, raggedness is 100 and the score is 1000 +
                // 100/8*0.08 = 1001.
                raggedness += Math.Max(0d, right - bandRight);
            }

            return length + raggedness / 8d * 0.08;
        }

        /// <summary>
        /// Succeeds only when every requested piece is present, inside the left, top and bottom
        /// limits, and valid against all the others. The right edge is not limited.
        /// </summary>
        internal bool TryMeasureCompleteLayout(IReadOnlyList<ExperimentalKernelPlacement> placements, out double usedLength)
        {
            usedLength = 0d;
            if (placements.Count != result.RequestedPieces)
                return false;

            var bounds = placements.Select(boundsProvider).ToList();
            if (bounds.Any(b => b.IsEmpty || b.Left < -0.250001 || b.Top < -0.250001 || b.Bottom > areaHeight + 0.250001))
                return false;

            // Set before validation, so a validator rejection returns false but still leaves the
            // measured length.
            usedLength = bounds.Max(b => b.Right) - Math.Min(0d, bounds.Min(b => b.Left));
            if (kernelValidator == null)
                return true;

            // Each piece is checked against all the others, so the number of checks grows with the
            // square of the piece count.
            for (int i = 0; i < placements.Count; i++)
            {
                var others = placements.Where((_, index) => index != i).ToList();
                result.KernelChecks++;
                if (kernelValidator(placements[i], others).IsInvalid)
                {
                    result.KernelRejects++;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fails on empty bounds or bounds outside the left, top or bottom limits, and passes on
        /// bounds alone when there is no validator. Otherwise it validates the candidate against
        /// nearby pieces, then each neighbour against the candidate. candidateBounds is set even
        /// when the result is false.
        /// </summary>
        internal bool TryPlaceCandidate(
            ExperimentalKernelPlacement candidate,
            IReadOnlyList<ExperimentalKernelPlacement> existingPlacements,
            out Rect candidateBounds)
        {
            candidateBounds = boundsProvider(candidate);
            if (candidateBounds.IsEmpty
                || candidateBounds.Left < -0.250001
                || candidateBounds.Top < -0.250001
                || candidateBounds.Bottom > areaHeight + 0.250001)
                return false;

            if (kernelValidator == null)
                return true;

            // Pieces are nearby if their bounds come within this margin; e.g. a gap of 2 gives
            // 2.25, and a negative gap is raised to 0.25.
            var clearance = Math.Max(0.25, gapMm + 0.25);
            var nearby = new List<ExperimentalKernelPlacement>();
            foreach (var existing in existingPlacements)
            {
                var existingBounds = boundsProvider(existing);
                if (existingBounds.IsEmpty
                    || existingBounds.Right < candidateBounds.Left - clearance
                    || existingBounds.Left > candidateBounds.Right + clearance
                    || existingBounds.Bottom < candidateBounds.Top - clearance
                    || existingBounds.Top > candidateBounds.Bottom + clearance)
                    continue;
                nearby.Add(existing);
            }

            result.KernelChecks++;
            if (kernelValidator(candidate, nearby).IsInvalid)
            {
                result.KernelRejects++;
                return false;
            }

            var candidateContext = new List<ExperimentalKernelPlacement> { candidate };
            foreach (var neighbour in nearby)
            {
                result.KernelChecks++;
                if (kernelValidator(neighbour, candidateContext).IsInvalid)
                {
                    result.KernelRejects++;
                    return false;
                }
            }

            return true;
        }
    }
}
