/*
 * Builds candidate piece orders for a greedy strip placer, then runs one order at a time, putting
 * each piece at the best kernel-approved position it can find. BuildFastPhysical653Plans turns
 * per-rotation variant records into up to six named orders. Each order lists every distinct piece
 * once, and orders that repeat another's piece-name sequence are dropped.
 * TryBuildFastPhysical653Plan walks one plan: for each piece it scores a grid of edge-aligned
 * positions cheaply by bounding boxes, sends the cheapest to boundsProvider and kernelValidator,
 * and keeps the lowest-scoring valid one. Placements, bounds and counters live only inside one
 * call, so plans can be tried independently.
 */
using System.Collections.Concurrent;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    private static List<FastPhysical653Plan> BuildFastPhysical653Plans(List<FastPhysical653Variant> records)
    {
        // Empty input yields no plans, before the median lookups below would have nothing to
        // index.
        if (records.Count == 0)
        {
            return new List<FastPhysical653Plan>();
        }

        // This is the upper median: ElementAt(Count / 2) on the sorted list, so widths 10, 20, 30,
        // 40 give index 2 and a median of 30.
        var medianWidth = records.OrderBy(r => r.Width).ElementAt(records.Count / 2).Width;
        var medianHeight = records.OrderBy(r => r.Height).ElementAt(records.Count / 2).Height;
        // Records hold one entry per variant, so a piece may appear several times; Distinct keeps
        // each piece at its first position in the given ordering.
        List<IsoPiece> DistinctOrder(IEnumerable<FastPhysical653Variant> ordered) =>
            ordered.Select(r => r.Piece).Distinct().ToList();

        // A record is large if either dimension reaches its median. Small then excludes every
        // piece that has any large variant, compared by reference, so no piece lands in both
        // lists.
        var large = records.Where(r => r.Width >= medianWidth || r.Height >= medianHeight).OrderByDescending(r => r.Area).ThenByDescending(r => r.Height).ToList();
        var small = records.Where(r => !large.Any(l => ReferenceEquals(l.Piece, r.Piece))).OrderBy(r => r.Height).ThenBy(r => r.Width).ToList();
        var interleaved = new List<FastPhysical653Variant>();
        var largeIndex = 0;
        var smallIndex = 0;
        // Each round takes one large record, then up to two small ones. With large L1, L2 and
        // small S1, S2, S3 the result is L1, S1, S2, L2, S3, and leftovers of either list follow
        // once the other runs out.
        while (largeIndex < large.Count || smallIndex < small.Count)
        {
            if (largeIndex < large.Count)
            {
                interleaved.Add(large[largeIndex++]);
            }
            if (smallIndex < small.Count)
            {
                interleaved.Add(small[smallIndex++]);
            }
            if (smallIndex < small.Count)
            {
                interleaved.Add(small[smallIndex++]);
            }
        }

        var coolSnake = new List<FastPhysical653Variant>();
        // Bands of eight records by descending width, alternating height direction: with 20
        // records, records 0-7 go tallest first, 8-15 shortest first, and 16-19 tallest first
        // again.
        var widthOrdered = records.OrderByDescending(r => r.Width).ToList();
        for (var i = 0; i < widthOrdered.Count; i += 8)
        {
            var band = widthOrdered.Skip(i).Take(8).ToList();
            var snake = (i / 8) % 2 == 0 ? band.OrderByDescending(r => r.Height) : band.OrderBy(r => r.Height);
            coolSnake.AddRange(snake);
        }

        var plans = new List<FastPhysical653Plan>
        {
            new() { Name = "area-density", Order = DistinctOrder(records.OrderByDescending(r => r.Area).ThenByDescending(r => r.Height)) },
            new() { Name = "height-stack", Order = DistinctOrder(records.OrderByDescending(r => r.Height).ThenByDescending(r => r.Area)) },
            new() { Name = "wide-anchor", Order = DistinctOrder(records.OrderByDescending(r => r.Width).ThenByDescending(r => r.Area)) },
            new() { Name = "large-small-fill", Order = DistinctOrder(interleaved) },
            new() { Name = "crea-like-snake", Order = DistinctOrder(coolSnake) },
            new() { Name = "compact-small-first", Order = DistinctOrder(records.OrderBy(r => r.Height).ThenByDescending(r => r.Area)) }
        };
        // Keeps only plans listing every distinct piece, then removes duplicate orders by
        // comparing comma-joined piece names case-insensitively, keeping the first plan of each
        // group in list order.
        return plans
            .Where(p => p.Order.Count == records.Select(r => r.Piece).Distinct().Count())
            .GroupBy(p => string.Join(",", p.Order.Select(x => x.Name)), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    private static bool TryBuildFastPhysical653Plan(
        FastPhysical653Plan plan,
        Dictionary<IsoPiece, List<FastPhysical653Variant>> recordsByPiece,
        double areaWidth,
        double areaHeight,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        Func<bool> isExpired,
        out List<ExperimentalKernelPlacement> placements,
        out double usedLength,
        out double usedHeight,
        out int kernelTests,
        out int kernelRejects,
        out int noFit,
        out string trace)
    {
        placements = new List<ExperimentalKernelPlacement>();
        var bounds = new List<Rect>();
        usedLength = 0;
        usedHeight = 0;
        kernelTests = 0;
        kernelRejects = 0;
        noFit = 0;
        var generated = 0;
        var inside = 0;
        // Placement may run past the area width up to this virtual limit: an area 4000 wide allows
        // max(10000, 7000) = 10000, and one 10000 wide allows max(16000, 17500) = 17500.
        var virtualMaxLength = Math.Max(areaWidth + 6000, areaWidth * 1.75);
        const double borderTolerance = 0.25;

        // Shifts the variant so its raw bounding-box top-left lands on the desired point, wherever
        // the rotated geometry sits relative to its origin.
        ExperimentalKernelPlacement MakePlacement(FastPhysical653Variant variant, double desiredLeft, double desiredTop)
        {
            return new ExperimentalKernelPlacement
            {
                Piece = variant.Piece,
                RotationDeg = variant.RotationDeg,
                OffsetX = desiredLeft - variant.RawBounds.Left,
                OffsetY = desiredTop - variant.RawBounds.Top
            };
        }

        // Drops non-finite values, rounds to 3 decimals, clamps negatives to 0 and keeps only the
        // `take` smallest, so the search favours left and top coordinates.
        List<double> DistinctSorted(IEnumerable<double> values, int take)
        {
            return values
                .Where(double.IsFinite)
                .Select(v => Math.Max(0.0, Math.Round(v, 3)))
                .Distinct()
                .OrderBy(v => v)
                .Take(take)
                .ToList();
        }

        // Sums the rectangle intersections with every placed bound; a trial covering two placed
        // rectangles counts both areas.
        double OverlapArea(Rect candidateBounds)
        {
            var area = 0.0;
            foreach (var placed in bounds)
            {
                var ix = Math.Max(0, Math.Min(placed.Right, candidateBounds.Right) - Math.Max(placed.Left, candidateBounds.Left));
                var iy = Math.Max(0, Math.Min(placed.Bottom, candidateBounds.Bottom) - Math.Max(placed.Top, candidateBounds.Top));
                area += ix * iy;
            }
            return area;
        }

        foreach (var piece in plan.Order)
        {
            // A timeout keeps the placements made so far, and the final count check then returns
            // false.
            if (isExpired())
            {
                break;
            }
            // A piece with no variants counts as one no-fit and ends the plan.
            if (!recordsByPiece.TryGetValue(piece, out var variants) || variants.Count == 0)
            {
                noFit++;
                break;
            }

            // The frontier is the rightmost edge already used; the x candidates are built around
            // it.
            var currentRight = bounds.Count == 0 ? 0.0 : bounds.Max(b => b.Right);
            ExperimentalKernelPlacement? bestPlacement = null;
            Rect bestBounds = Rect.Empty;
            var bestScore = double.PositiveInfinity;
            var candidateChecks = 0;
            // The first 12 pieces get up to 420 kernel checks each, and later pieces get 260.
            var maxCandidateChecks = placements.Count < 12 ? 420 : 260;

            // Narrower variants are tried first, with larger area breaking ties; every variant
            // competes for the same bestScore.
            foreach (var variant in variants
                .OrderBy(v => v.Width)
                .ThenByDescending(v => v.Area))
            {
                if (isExpired())
                {
                    break;
                }

                // Up to 28 placed rectangles supply the anchor edges for x and y: those whose
                // right edge lies nearest the frontier, with larger area first on ties.
                var envelopeBounds = bounds
                    .Select((b, i) => new { Bounds = b, Index = i, Right = b.Right })
                    .OrderBy(x => Math.Abs(x.Right - currentRight))
                    .ThenByDescending(x => x.Bounds.Height * x.Bounds.Width)
                    .Take(28)
                    .Select(x => x.Bounds)
                    .ToList();

                // Base x positions: the strip start, flush against the frontier from the left,
                // just right of it, and half overlapping it.
                var xValues = new List<double>
                {
                    0,
                    Math.Max(0, currentRight - variant.Width),
                    currentRight,
                    Math.Max(0, currentRight - variant.Width * 0.5)
                };
                foreach (var b in envelopeBounds)
                {
                    xValues.Add(b.Left);
                    xValues.Add(b.Right);
                    xValues.Add(b.Left - variant.Width);
                    xValues.Add(b.Right - variant.Width);
                    xValues.Add(b.Left + (b.Width - variant.Width) * 0.5);
                }

                // Base y positions: the top edge, the bottom edge and the vertical centre of the
                // strip.
                var yValues = new List<double>
                {
                    0,
                    Math.Max(0, areaHeight - variant.Height),
                    Math.Max(0, (areaHeight - variant.Height) * 0.5)
                };
                foreach (var b in envelopeBounds)
                {
                    yValues.Add(b.Top);
                    yValues.Add(b.Bottom);
                    yValues.Add(b.Top - variant.Height);
                    yValues.Add(b.Bottom - variant.Height);
                    yValues.Add(b.Top + (b.Height - variant.Height) * 0.5);
                }

                var xCandidates = DistinctSorted(xValues, 44);
                // y values that would put the variant outside the strip height, beyond the
                // tolerance, are discarded before the 36 smallest are kept.
                var yCandidates = DistinctSorted(yValues.Where(v => v >= 0 && v + variant.Height <= areaHeight + borderTolerance), 36);
                var cheapCandidates = new List<(double X, double Y, double Score)>();
                foreach (var x in xCandidates)
                {
                    if (x + variant.Width > virtualMaxLength + borderTolerance)
                    {
                        continue;
                    }
                    foreach (var y in yCandidates)
                    {
                        if (y + variant.Height > areaHeight + borderTolerance)
                        {
                            continue;
                        }

                        var trial = new Rect(x, y, variant.Width, variant.Height);
                        var trialRight = trial.Right;
                        var overlap = OverlapArea(trial);
                        var trialInsideBonus = Math.Max(0, trialRight - Math.Max(areaWidth, currentRight)) * 2.0;
                        // Lower is better. The right edge dominates at 10000 per unit, then x and
                        // y break ties. The bonus adds twice the distance past max(areaWidth,
                        // currentRight). Bounding-box overlap lowers the score, so interlocking
                        // positions are tried first and the kernel judges real collisions.
                        // Example: right 500, x 300, y 100, area width 4000 and frontier 450 give
                        // 5,000,000 + 3,600 + 18 = 5,003,618.
                        var score = trialRight * 10000.0 + x * 12.0 + y * 0.18 + trialInsideBonus - overlap * 120.0;
                        cheapCandidates.Add((x, y, score));
                    }
                }

                // Only the cheapest maxCandidateChecks positions reach the exact checks.
                foreach (var candidate in cheapCandidates.OrderBy(c => c.Score).Take(maxCandidateChecks))
                {
                    if (isExpired())
                    {
                        break;
                    }
                    if (candidateChecks >= maxCandidateChecks)
                    {
                        break;
                    }

                    var placement = MakePlacement(variant, candidate.X, candidate.Y);
                    // The provider's bounds reflect the real placed geometry, so the border tests
                    // below use them instead of the cheap rectangle.
                    var rb = boundsProvider(placement);
                    generated++;
                    // Out-of-strip candidates count as rejects but not as kernel tests, and they
                    // do not use up candidateChecks.
                    if (rb.IsEmpty ||
                        rb.Left < -borderTolerance ||
                        rb.Top < -borderTolerance ||
                        rb.Bottom > areaHeight + borderTolerance)
                    {
                        kernelRejects++;
                        continue;
                    }
                    if (rb.Right > virtualMaxLength + borderTolerance)
                    {
                        kernelRejects++;
                        continue;
                    }

                    candidateChecks++;
                    kernelTests++;
                    // Validation is only against the placements already accepted for this plan.
                    var validation = kernelValidator(placement, placements);
                    if (validation.IsInvalid)
                    {
                        kernelRejects++;
                        continue;
                    }

                    // This equals currentRight, since bounds does not change while one piece is
                    // being searched.
                    var tmpMaxX = bounds.Count == 0 ? 0.0 : bounds.Max(b => b.Right);
                    var newMax = Math.Max(tmpMaxX, rb.Right);
                    var overlapPenalty = OverlapArea(rb);
                    var centerY = (rb.Top + rb.Bottom) * 0.5;
                    var densityCenterPenalty = Math.Abs(centerY - areaHeight * 0.5);
                    // The exact score uses real bounds. New layout length dominates, then the left
                    // edge, then the distance of the piece centre from mid-height, with
                    // bounding-box overlap again lowering the score.
                    var tmpScore = newMax * 10000.0 + rb.Left * 8.0 + densityCenterPenalty * 0.1 - overlapPenalty * 140.0;
                    // Feeds only the trace counter: valid candidates that stay within
                    // max(frontier, area width) plus tolerance.
                    if (rb.Right <= Math.Max(tmpMaxX + 0.25, areaWidth) + 0.25)
                    {
                        inside++;
                    }
                    // An improvement beyond 0.0001 is required, so among near ties the first one
                    // found is kept.
                    if (tmpScore < bestScore - 0.0001)
                    {
                        bestScore = tmpScore;
                        bestPlacement = placement;
                        bestBounds = rb;
                    }
                }
            }

            // If no variant yields a valid position, the plan stops here with one no-fit.
            if (bestPlacement == null)
            {
                noFit++;
                break;
            }

            placements.Add(bestPlacement);
            bounds.Add(bestBounds);
            usedLength = Math.Max(usedLength, bestBounds.Right);
            usedHeight = Math.Max(usedHeight, bestBounds.Bottom);
        }

        if (bounds.Count > 0)
        {
            var minLeft = bounds.Min(b => b.Left);
            var minTop = bounds.Min(b => b.Top);
            var maxRight = bounds.Max(b => b.Right);
            var maxBottom = bounds.Max(b => b.Bottom);
            // Recomputed from the full extent, measured from 0 or from a slightly negative left
            // edge: min left -0.2 and max right 1200 give 1200.2.
            usedLength = Math.Max(0, maxRight - Math.Min(0, minLeft));
            usedHeight = Math.Max(0, maxBottom - Math.Min(0, minTop));
        }
        else
        {
            usedLength = 0;
            usedHeight = 0;
        }

        // Columns are distinct rounded left edges. Fill is total bounding area over height times
        // columns, capped at 150%: 3 columns, height 1000 and area 2,400,000 give fill~80%.
        var columns = bounds.Count == 0 ? 0 : bounds.Select(b => (int)Math.Round(b.Left)).Distinct().Count();
        var fill = columns <= 0 ? 0 : Math.Min(1.5, bounds.Sum(b => b.Width * b.Height) / (Math.Max(1.0, areaHeight) * columns));
        trace = $"cols~{columns},fill~{fill * 100.0:0.#}%,generated={generated},inside={inside}";
        // Success means every piece in the plan was placed.
        return placements.Count == plan.Order.Count;
    }
}
