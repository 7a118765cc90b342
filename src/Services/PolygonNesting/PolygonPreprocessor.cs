/*
 * Turns each piece's contour into cleaned, rotated polygon variants for nesting, plus counters and
 * messages about what was found. Prepare splits a contour at non-finite coordinates into runs,
 * strips duplicate and collinear vertices, and picks the largest plausible closed run as the outer
 * ring. It keeps other material islands and labels the remaining runs as holes, internal paths or
 * exterior auxiliary geometry. It then emits one PreparedPolygon per requested rotation, with the
 * outer ring and material rings oriented to non-positive signed area. The static helpers supply
 * the shared geometry, and most of them expect closed rings whose last point repeats the first.
 */
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting
{
    internal static class PolygonPreprocessor
    {
        /// <summary>
        /// One stretch of consecutive finite input points, as cut out by SplitFiniteRuns.
        /// </summary>
        private sealed class RawRun
        {
            public required List<Point> Points { get; init; }
            /// <summary>
            /// True when the run has at least three points and its first and last points lie within
            /// 0.0001 of each other.
            /// </summary>
            public required bool WasOriginallyClosed { get; init; }
        }

        private sealed class CleanRun
        {
            /// <summary>
            /// Closed ring: the first point is repeated at the end, and collinear vertices are
            /// removed with wrap-around.
            /// </summary>
            public required List<Point> Points { get; init; }
            /// <summary>
            /// Collinear-reduced path that stays open unless the run was closed. It is used for
            /// bounds and for the bounding-box statistics.
            /// </summary>
            public required List<Point> KernelPath { get; init; }
            public required bool WasOriginallyClosed { get; init; }
            /// <summary>
            /// Distance between the first and last point after duplicate removal. It is positive
            /// infinity when fewer than two points remain.
            /// </summary>
            public required double OriginalClosureGap { get; init; }
            public required double SignedArea { get; init; }
            /// <summary>
            /// Taken from KernelPath, not from Points.
            /// </summary>
            public required Rect Bounds { get; init; }
            public required bool IsLikelyClosedMaterialBlock { get; init; }
        }

        /// <summary>
        /// Padding for bounding-box tests and the cross-product limit for on-boundary checks.
        /// </summary>
        private const double PointTolerance = 0.0001;
        /// <summary>
        /// Threshold for collinearity, for segment-crossing products and for treating an area as
        /// zero.
        /// </summary>
        private const double CollinearTolerance = 0.000001;
        /// <summary>
        /// Closed inside runs with a smaller absolute area become internal paths instead of holes.
        /// </summary>
        private const double MinimumHoleAreaMm2 = 1.0;

        /// <summary>
        /// shouldStop is checked before each piece and before each rotation. When it fires,
        /// TimedOut is set and the variants produced so far are kept.
        /// </summary>
        public static PolygonPreparationResult Prepare(
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<double> rotations,
            Func<bool> shouldStop)
        {
            var result = new PolygonPreparationResult { PieceCount = pieces.Count };
            foreach (var piece in pieces)
            {
                if (shouldStop())
                {
                    result.TimedOut = true;
                    break;
                }

                var rawRuns = SplitFiniteRuns(piece.Contour);
                // Only finite points are counted, because the non-finite separators were dropped
                // by the split.
                result.OriginalPointCount += rawRuns.Sum(r => r.Points.Count);
                if (rawRuns.Count == 0)
                {
                    result.EmptyContourCount++;
                    result.Problems.Add($"{piece.Name}: contorno vuoto o non finito");
                    continue;
                }

                if (rawRuns.Count > 1)
                    result.MultipleContourPieceCount++;

                // Definizione fisica e topologica della lastra: può esistere un solo anello di
                // materiale esterno. Ogni altra area finita indipendente è geometria ausiliaria
                // (guide/marker/serie CNC) e viene esclusa da outer, collision e bounds.
                var cleanRuns = new List<CleanRun>();
                int removedDup = 0, removedCollinear = 0;
                foreach (var run in rawRuns)
                {
                    var dup = RemoveConsecutiveDuplicates(run.Points, out int dupCount);
                    removedDup += dupCount;
                    // The gap is measured before any closing point is added, so
                    // IsLikelyClosedMaterialRun can judge how near an open run comes to returning
                    // to its start.
                    var originalGap = dup.Count >= 2 ? Math.Sqrt(DistanceSquared(dup[0], dup[^1])) : double.PositiveInfinity;
                    var kernelPath = RemoveCollinearPath(dup, run.WasOriginallyClosed, out int collinearCount);
                    removedCollinear += collinearCount;

                    // The closed ring is built from the deduplicated copy, so KernelPath and
                    // Points come from the same vertices but are reduced independently.
                    var closed = dup.ToList();
                    EnsureClosed(closed);
                    var closedNoInternalCollinear = RemoveStrictlyCollinear(closed, out int collinearCount2);
                    removedCollinear += collinearCount2;
                    EnsureClosed(closedNoInternalCollinear);
                    // A closed ring with fewer than 4 points has fewer than 3 distinct vertices
                    // and so encloses no area. Such runs are dropped entirely.
                    if (closedNoInternalCollinear.Count < 4 || kernelPath.Count < 2)
                        continue;

                    var area = SignedArea(closedNoInternalCollinear);
                    var bounds = ComputeBounds(kernelPath);
                    cleanRuns.Add(new CleanRun
                    {
                        Points = closedNoInternalCollinear,
                        KernelPath = kernelPath,
                        WasOriginallyClosed = run.WasOriginallyClosed,
                        OriginalClosureGap = originalGap,
                        SignedArea = area,
                        Bounds = bounds,
                        IsLikelyClosedMaterialBlock = IsLikelyClosedMaterialRun(run.WasOriginallyClosed, originalGap, area, bounds)
                    });
                }
                result.RemovedDuplicatePoints += removedDup;
                result.RemovedCollinearPoints += removedCollinear;
                if (cleanRuns.Count == 0)
                {
                    result.EmptyContourCount++;
                    result.Problems.Add($"{piece.Name}: nessun anello valido dopo la pulizia");
                    continue;
                }

                // If no run looks like closed material, the run with the largest absolute area
                // becomes the only candidate, so an outer ring always exists.
                var closedCandidates = cleanRuns.Where(r => r.IsLikelyClosedMaterialBlock).ToList();
                if (closedCandidates.Count == 0)
                    closedCandidates.Add(cleanRuns.OrderByDescending(r => Math.Abs(r.SignedArea)).First());
                var outerRun = closedCandidates.OrderByDescending(r => Math.Abs(r.SignedArea)).First();

                // A candidate is discarded if it lies mostly inside a candidate whose area is more
                // than 5% larger. Runs within 5% of each other's area never discard each other, so
                // a near-duplicate of the outer ring stays here and goes through the island test.
                var independentRuns = closedCandidates
                    .Where(run => !closedCandidates.Any(other =>
                        !ReferenceEquals(run, other) &&
                        Math.Abs(other.SignedArea) > Math.Abs(run.SignedArea) * 1.05 &&
                        IsRunMostlyInside(run.Points, other.Points)))
                    .ToList();

                // The outer run is always material. Other independent candidates join it only if
                // they pass the island heuristics; the rest are counted as excluded auxiliary
                // geometry.
                var materialRuns = new List<CleanRun> { outerRun };
                var excludedRuns = new List<CleanRun>();
                foreach (var independentRun in independentRuns)
                {
                    if (ReferenceEquals(independentRun, outerRun))
                        continue;

                    if (IsLikelyIndependentMaterialIsland(independentRun, outerRun))
                    {
                        materialRuns.Add(independentRun);
                    }
                    else
                    {
                        excludedRuns.Add(independentRun);
                    }
                }

                if (materialRuns.Count == 0)
                    materialRuns.Add(outerRun);

                if (excludedRuns.Count > 0)
                {
                    result.ExcludedAuxiliaryMaterialRunCount += excludedRuns.Count;
                    result.PiecesWithExcludedAuxiliaryGeometry++;
                    // This measures how much the bounding box shrinks when excluded runs are left
                    // out. For example, a total of 500x300 against material of 400x300 records
                    // 100.
                    var originalUnion = ComputeUnionBounds(cleanRuns.Select(r => r.KernelPath).Where(r => r.Count >= 2).ToList());
                    var materialUnion = ComputeUnionBounds(materialRuns.Select(r => r.KernelPath).Where(r => r.Count >= 2).ToList());
                    var reduction = Math.Max(
                        Math.Max(0, originalUnion.Width - materialUnion.Width),
                        Math.Max(0, originalUnion.Height - materialUnion.Height));
                    result.MaximumBoundsReductionMm = Math.Max(result.MaximumBoundsReductionMm, reduction);
                    // Detail lines are capped at 24 across all pieces.
                    if (result.AuxiliaryExclusionDetails.Count < 24)
                    {
                        result.AuxiliaryExclusionDetails.Add(
                            $"{piece.Name}: materiale={materialRuns.Count}, esclusi={excludedRuns.Count}, " +
                            $"bbox-materiale={materialUnion.Width:0.#}x{materialUnion.Height:0.#}, " +
                            $"bbox-totale={originalUnion.Width:0.#}x{originalUnion.Height:0.#}");
                    }
                }

                var outerContour = outerRun.Points;
                var isClosed = IsClosed(outerContour);
                var isSimple = !HasSelfIntersections(outerContour);
                if (!isClosed) result.OpenProfileCount++;
                if (!isSimple) result.SelfIntersectionCount++;

                var contourItems = new List<(CleanRun Run, PreparedContourKind Kind)>();
                foreach (var run in cleanRuns.Where(r => !ReferenceEquals(r, outerRun)))
                {
                    // The probe point is tested against the outer ring with the boundary counted
                    // as inside. A run touching the outer edge therefore counts as inside.
                    var inside = PointInPolygon(ComputeProbePoint(run.Points), outerContour, includeBoundary: true);
                    var absArea = Math.Abs(run.SignedArea);
                    // Material islands keep kind Outer. Excluded and non-candidate runs fall
                    // through to the rules below: a hole needs an originally closed run, a probe
                    // inside the outer ring, and an absolute area of at least MinimumHoleAreaMm2.
                    var kind = materialRuns.Contains(run)
                        ? PreparedContourKind.Outer
                        : run.WasOriginallyClosed && inside && absArea >= MinimumHoleAreaMm2
                            ? PreparedContourKind.Hole
                            : inside
                                ? PreparedContourKind.InternalPath
                                : PreparedContourKind.ExteriorAuxiliary;

                    contourItems.Add((run, kind));
                    switch (kind)
                    {
                        case PreparedContourKind.Hole: result.HoleContourCount++; break;
                        case PreparedContourKind.InternalPath: result.InternalPathCount++; break;
                        case PreparedContourKind.ExteriorAuxiliary: result.ExteriorAuxiliaryCount++; break;
                    }
                }

                foreach (var degrees in rotations)
                {
                    if (shouldStop())
                    {
                        result.TimedOut = true;
                        break;
                    }

                    // Rotation is about the origin, not about the piece's centre, so rotated
                    // variants can move away from the original position.
                    var rotatedOuter = Rotate(outerContour, degrees);
                    var area = SignedArea(rotatedOuter);
                    // Rotation keeps the sign of the area. The ring is therefore reversed once
                    // here so its signed area is non-positive, which the variant then reports as
                    // IsClockwise.
                    var positiveForImport = area > 0 ? ReverseClosed(rotatedOuter) : rotatedOuter;
                    area = SignedArea(positiveForImport);

                    var subContours = new List<PreparedSubContour>();
                    var collisionContours = new List<IReadOnlyList<Point>>();
                    var kernelPaths = new List<IReadOnlyList<Point>>();

                    foreach (var item in contourItems)
                    {
                        // Sub-contours are rotated but not reoriented, so their SignedArea keeps
                        // the input winding.
                        var rotatedPoints = Rotate(item.Run.Points, degrees);
                        var sub = new PreparedSubContour
                        {
                            Points = rotatedPoints,
                            Kind = item.Kind,
                            WasOriginallyClosed = item.Run.WasOriginallyClosed,
                            SignedArea = SignedArea(rotatedPoints),
                            Bounds = ComputeBounds(rotatedPoints)
                        };
                        subContours.Add(sub);

                        // Only holes go to Holes and only internal paths go to InternalPaths.
                        // Outer-kind islands and exterior auxiliary runs appear only in
                        // SubContours.
                        if (item.Kind == PreparedContourKind.Hole)
                            collisionContours.Add(rotatedPoints);
                        else if (item.Kind == PreparedContourKind.InternalPath)
                            kernelPaths.Add(rotatedPoints);
                    }

                    var materialContours = new List<IReadOnlyList<Point>>();
                    foreach (var materialRun in materialRuns)
                    {
                        var rotatedMaterial = Rotate(materialRun.Points, degrees);
                        // Each material ring is reoriented the same way as the outer ring, so
                        // every collision contour has non-positive area.
                        if (SignedArea(rotatedMaterial) > 0) rotatedMaterial = ReverseClosed(rotatedMaterial);
                        materialContours.Add(rotatedMaterial);
                    }
                    if (materialContours.Count == 0)
                        materialContours.Add(positiveForImport);

                    var collisionBounds = ComputeUnionBounds(materialContours);
                    // Each kernel path is a separate list copy of a material contour, so later
                    // changes to one list do not affect the other.
                    var materialKernelPaths = materialContours
                        .Select(r => (IReadOnlyList<Point>)r.ToList())
                        .Where(r => r.Count >= 2)
                        .ToList();
                    // Kernel bounds are the union of the material contours, the same as the
                    // collision bounds.
                    var kernelBounds = collisionBounds;

                    // Only the first failing check is reported, in this order: open, then
                    // self-intersecting, then zero area. For example, an open profile that also
                    // crosses itself reports only "profilo aperto".
                    string? variantError = null;
                    if (!isClosed) variantError = "profilo aperto";
                    else if (!isSimple) variantError = "auto-intersezione";
                    else if (Math.Abs(area) <= CollinearTolerance) variantError = "area nulla";

                    var variant = new PreparedPolygon
                    {
                        Piece = piece,
                        RotationDeg = degrees,
                        OuterContour = positiveForImport,
                        Holes = collisionContours,
                        InternalPaths = kernelPaths,
                        SubContours = subContours,
                        CollisionContours = materialContours,
                        KernelPaths = materialKernelPaths,
                        Bounds = ComputeBounds(positiveForImport),
                        CollisionBounds = collisionBounds,
                        KernelBounds = kernelBounds,
                        SignedArea = area,
                        IsClockwise = area < 0,
                        IsClosed = isClosed,
                        IsSimple = isSimple,
                        OriginalPointCount = rawRuns.Sum(r => r.Points.Count),
                        PreparedPointCount = positiveForImport.Count + subContours.Sum(r => r.Points.Count),
                        RemovedDuplicatePoints = removedDup,
                        RemovedCollinearPoints = removedCollinear,
                        Error = variantError
                    };
                    result.Variants.Add(variant);
                    result.RotationVariantCount++;
                    result.PreparedPointCount += variant.PreparedPointCount;
                }

                // A stop inside the rotation loop only exits that loop, so the piece loop is left
                // here as well.
                if (result.TimedOut) break;
            }

            // Problem messages for invalid variants are limited to the first 30.
            foreach (var invalid in result.Variants.Where(v => !v.IsValid).Take(30))
                result.Problems.Add($"{invalid.Piece.Name}@{invalid.RotationDeg:0.#}°: {invalid.Error ?? "poligono non valido"}");

            return result;
        }

        /// <summary>
        /// Rejects tiny or thin runs first: an absolute area under 5, or a bounding box under 1 in
        /// either dimension. After that, any run marked closed is accepted.
        /// </summary>
        private static bool IsLikelyClosedMaterialRun(bool wasOriginallyClosed, double originalGap, double signedArea, Rect bounds)
        {
            if (Math.Abs(signedArea) < 5 || bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1)
                return false;

            // Un anello storicamente marcato chiuso resta una regione chiusa anche se è un triangolo.
            // Gli anelli senza marcatura sono materiale solo se tornano in modo compatibile con la scala reale.
            if (wasOriginallyClosed)
                return true;

            var diagonal = Math.Sqrt(bounds.Width * bounds.Width + bounds.Height * bounds.Height);
            // The allowed closure gap is 3.5% of the bounding-box diagonal, clamped between 2 and
            // 25. For example, a 300x400 box has a diagonal of 500 and a tolerance of 17.5, while
            // a 20x20 box gives 0.99, raised to 2.
            var fileSpecificTolerance = Math.Min(25.0, Math.Max(2.0, diagonal * 0.035));
            return double.IsFinite(originalGap) && originalGap <= fileSpecificTolerance;
        }

        /// <summary>
        /// Checks run in order: minimum size, box fill, elongation, relative area, then distance
        /// from the outer ring's bounding box. Any failure marks the candidate as auxiliary.
        /// </summary>
        private static bool IsLikelyIndependentMaterialIsland(CleanRun candidate, CleanRun outer)
        {
            var candidateArea = Math.Abs(candidate.SignedArea);
            var outerArea = Math.Max(1.0, Math.Abs(outer.SignedArea));
            var candidateBounds = candidate.Bounds;
            var outerBounds = outer.Bounds;

            if (candidateBounds.IsEmpty || candidateArea < 20 || candidateBounds.Width < 2 || candidateBounds.Height < 2)
                return false;

            // Indipendente non significa automaticamente materiale: spesso le guide marker sono esterne
            // oppure attraversano il foglio. Un materiale secondario disgiunto deve avere area coerente,
            // un riempimento del bbox sufficiente e restare vicino al contorno esterno.
            var areaRatio = candidateArea / outerArea;
            // Box fill is the share of the bounding box that the run covers. Below 8%, thin
            // diagonal or skeletal shapes are rejected.
            var bboxFill = candidateArea / Math.Max(1, candidateBounds.Width * candidateBounds.Height);
            var aspect = Math.Max(candidateBounds.Width, candidateBounds.Height) /
                         Math.Max(0.001, Math.Min(candidateBounds.Width, candidateBounds.Height));

            if (bboxFill < 0.08) return false;
            // An elongated run, more than 10:1, passes only if it is at least 35% of the outer
            // area. For example, a 100x10 strip has an aspect of exactly 10 and is not caught
            // here.
            if (aspect > 10.0 && areaRatio < 0.35) return false;
            if (areaRatio < 0.005) return false;

            // dx and dy are the gaps between the two bounding boxes along each axis. Each is zero
            // when the boxes overlap on that axis, and Top and Bottom follow the usual rectangle
            // convention of minimum and maximum Y.
            var dx = 0.0;
            if (candidateBounds.Right < outerBounds.Left) dx = outerBounds.Left - candidateBounds.Right;
            else if (candidateBounds.Left > outerBounds.Right) dx = candidateBounds.Left - outerBounds.Right;

            var dy = 0.0;
            if (candidateBounds.Bottom < outerBounds.Top) dy = outerBounds.Top - candidateBounds.Bottom;
            else if (candidateBounds.Top > outerBounds.Bottom) dy = candidateBounds.Top - outerBounds.Bottom;

            var gap = Math.Sqrt(dx * dx + dy * dy);
            var diagonal = Math.Sqrt(outerBounds.Width * outerBounds.Width + outerBounds.Height * outerBounds.Height);
            // A far-away candidate is kept only if it is at least 20% of the outer area. For
            // example, outer bounds of 300x400 give a limit of 50, so a 10%-area run 60 away is
            // rejected.
            if (gap > Math.Max(10, diagonal * 0.10) && areaRatio < 0.20) return false;

            return true;
        }

        /// <summary>
        /// Probes every vertex of the closed inner ring, each edge midpoint and the vertex average.
        /// The ring counts as inside when at least 60% of the probes (and at least 2) fall inside
        /// or on the outer ring. A square with 5 stored points gives 9 probes and needs 6.
        /// </summary>
        private static bool IsRunMostlyInside(IReadOnlyList<Point> inner, IReadOnlyList<Point> outer)
        {
            if (inner.Count < 4 || outer.Count < 4) return false;
            var probes = new List<Point>();
            // The last stored point repeats the first, so it is left out of both the vertex probes
            // and the average.
            var limit = inner.Count - 1;
            for (int i = 0; i < limit; i++)
            {
                var a = inner[i];
                var b = inner[(i + 1) % limit];
                probes.Add(a);
                probes.Add(new Point((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5));
            }

            var cx = inner.Take(limit).Average(p => p.X);
            var cy = inner.Take(limit).Average(p => p.Y);
            probes.Add(new Point(cx, cy));

            var insideCount = probes.Count(p => PointInPolygon(p, outer, includeBoundary: true));
            return insideCount >= Math.Max(2, (int)Math.Ceiling(probes.Count * 0.6));
        }

        /// <summary>
        /// Non-finite coordinates act as separators. Consecutive or leading separators produce no
        /// empty runs, because Flush ignores an empty buffer.
        /// </summary>
        private static List<RawRun> SplitFiniteRuns(IEnumerable<IsoPoint> contour)
        {
            var runs = new List<RawRun>();
            var current = new List<Point>();
            void Flush()
            {
                if (current.Count == 0) return;
                // Closure is decided on the raw points, before duplicate removal, using a squared
                // distance of 1e-8, which is a distance of 0.0001.
                var closed = current.Count >= 3 && DistanceSquared(current[0], current[^1]) <= 1e-8;
                runs.Add(new RawRun { Points = current, WasOriginallyClosed = closed });
                // A new list is allocated because the old one is now owned by the stored RawRun.
                current = new List<Point>();
            }

            foreach (var p in contour)
            {
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y))
                {
                    Flush();
                    continue;
                }
                current.Add(new Point(p.X, p.Y));
            }
            Flush();
            return runs;
        }

        /// <summary>
        /// Each point is compared with the last kept point, not the last input point, so a cluster
        /// of points within 0.0001 of the kept one collapses to it. The first and last points are
        /// never compared, so a closing point survives.
        /// </summary>
        private static List<Point> RemoveConsecutiveDuplicates(IReadOnlyList<Point> points, out int removed)
        {
            removed = 0;
            var clean = new List<Point>();
            foreach (var point in points)
            {
                if (clean.Count > 0 && DistanceSquared(clean[^1], point) <= 1e-8)
                {
                    removed++;
                    continue;
                }
                clean.Add(point);
            }
            return clean;
        }

        /// <summary>
        /// The path is treated as closed if the caller says so or if its ends meet. In a closed
        /// path every vertex can be removed with wrap-around; in an open path the two end points
        /// are kept.
        /// </summary>
        private static List<Point> RemoveCollinearPath(IReadOnlyList<Point> points, bool closePath, out int removed)
        {
            removed = 0;
            var current = points.ToList();
            if (current.Count < 2)
                return current;

            var wasClosed = closePath || (current.Count >= 3 && IsClosed(current));
            // The duplicated closing point is dropped so the wrap-around neighbours are real
            // vertices. It is appended again at the end if at least 3 vertices remain.
            if (IsClosed(current))
                current.RemoveAt(current.Count - 1);

            bool changed;
            do
            {
                changed = false;
                var start = wasClosed ? 0 : 1;
                var end = wasClosed ? current.Count : current.Count - 1;

                // Reduction stops at 3 vertices for a closed path or 2 for an open path, so a
                // degenerate input cannot shrink to nothing.
                if (current.Count <= (wasClosed ? 3 : 2))
                    break;

                for (int i = start; i < end; i++)
                {
                    var prev = current[(i - 1 + current.Count) % current.Count];
                    var middle = current[i];
                    var next = current[(i + 1) % current.Count];
                    var cross = Cross(prev, middle, next);
                    // Zero cross product alone is not enough: a spike that folds back, such as
                    // (0,0),(10,0),(5,0), is kept because its middle lies outside the box of its
                    // neighbours.
                    if (Math.Abs(cross) <= CollinearTolerance && IsBetween(prev, middle, next))
                    {
                        current.RemoveAt(i);
                        removed++;
                        changed = true;
                        // The scan restarts after each removal because the neighbours of later
                        // vertices have changed. The cost is quadratic in the worst case.
                        break;
                    }
                }
            } while (changed);

            if (wasClosed && current.Count >= 3)
                EnsureClosed(current);

            return current;
        }

        /// <summary>
        /// This is the same reduction as RemoveCollinearPath, but the input is always treated as a
        /// closed ring. Inputs with fewer than 4 points are returned as an unchanged copy.
        /// </summary>
        private static List<Point> RemoveStrictlyCollinear(IReadOnlyList<Point> closedPoints, out int removed)
        {
            removed = 0;
            if (closedPoints.Count < 4)
                return closedPoints.ToList();

            var current = closedPoints.ToList();
            if (IsClosed(current))
                current.RemoveAt(current.Count - 1);

            bool changed;
            do
            {
                changed = false;
                if (current.Count <= 3) break;
                for (int i = 0; i < current.Count; i++)
                {
                    var prev = current[(i - 1 + current.Count) % current.Count];
                    var middle = current[i];
                    var next = current[(i + 1) % current.Count];
                    var cross = Cross(prev, middle, next);
                    if (Math.Abs(cross) <= CollinearTolerance && IsBetween(prev, middle, next))
                    {
                        current.RemoveAt(i);
                        removed++;
                        changed = true;
                        break;
                    }
                }
            } while (changed);

            EnsureClosed(current);
            return current;
        }

        /// <summary>
        /// Edge i runs from closed[i] to closed[i + 1]. Adjacent edges, and the first and last
        /// edges, which share the closing vertex, are skipped, so only crossings between
        /// non-neighbouring edges count. The pairwise test is quadratic.
        /// </summary>
        internal static bool HasSelfIntersections(IReadOnlyList<Point> closed)
        {
            var edgeCount = closed.Count - 1;
            for (int i = 0; i < edgeCount; i++)
            {
                for (int j = i + 1; j < edgeCount; j++)
                {
                    if (Math.Abs(i - j) <= 1) continue;
                    if (i == 0 && j == edgeCount - 1) continue;
                    if (SegmentsProperlyIntersect(closed[i], closed[i + 1], closed[j], closed[j + 1]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both segments must have their endpoints strictly on opposite sides of the other's line,
        /// with products below -1e-6. Touching at an endpoint or overlapping collinearly therefore
        /// does not count.
        /// </summary>
        internal static bool SegmentsProperlyIntersect(Point a, Point b, Point c, Point d)
        {
            var d1 = Cross(a, b, c);
            var d2 = Cross(a, b, d);
            var d3 = Cross(c, d, a);
            var d4 = Cross(c, d, b);
            return d1 * d2 < -CollinearTolerance && d3 * d4 < -CollinearTolerance;
        }

        /// <summary>
        /// Ray casting towards +X over a ring whose last point repeats the first. j starts at
        /// Count-2, so the closing edge runs from the last distinct vertex back to polygon[0]. A
        /// point found on any edge returns includeBoundary straight away.
        /// </summary>
        internal static bool PointInPolygon(Point point, IReadOnlyList<Point> polygon, bool includeBoundary)
        {
            var inside = false;
            for (int i = 0, j = polygon.Count - 2; i < polygon.Count - 1; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                if (PointOnSegment(point, pj, pi)) return includeBoundary;
                var intersects = ((pi.Y > point.Y) != (pj.Y > point.Y)) &&
                    (point.X < (pi.X - pj.X) * (point.Y - pj.Y) / (pi.Y - pj.Y == 0 ? double.Epsilon : pi.Y - pj.Y) + pj.X);
                if (intersects) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Returns the vertex average when it lies inside or on the ring. Otherwise it returns the
        /// midpoint of the first edge, which lies on the ring's own boundary.
        /// </summary>
        internal static Point ComputeProbePoint(IReadOnlyList<Point> polygon)
        {
            if (polygon.Count <= 1) return default;
            var count = Math.Max(1, polygon.Count - 1);
            var avgX = 0.0;
            var avgY = 0.0;
            for (int i = 0; i < count; i++)
            {
                avgX += polygon[i].X;
                avgY += polygon[i].Y;
            }
            var centroid = new Point(avgX / count, avgY / count);
            if (PointInPolygon(centroid, polygon, includeBoundary: true)) return centroid;
            var p1 = polygon[0];
            var p2 = polygon[Math.Min(1, polygon.Count - 1)];
            return new Point((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5);
        }

        /// <summary>
        /// Scans horizontal lines across the bounding box and pairs the sorted edge crossings into
        /// inside spans using the even-odd rule. It returns the midpoint of the widest span that
        /// lies strictly inside. For a 10x4 rectangle at the origin this gives (5, 2.000037).
        /// </summary>
        internal static bool TryFindInteriorPoint(IReadOnlyList<Point> polygon, out Point interior)
        {
            interior = default;
            if (polygon == null || polygon.Count < 4) return false;
            var bounds = ComputeBounds(polygon);
            if (bounds.IsEmpty || bounds.Width <= PointTolerance || bounds.Height <= PointTolerance) return false;

            var yValues = new List<double>();
            yValues.Add(bounds.Top + bounds.Height * 0.5);
            yValues.Add(bounds.Top + bounds.Height * 0.25);
            yValues.Add(bounds.Top + bounds.Height * 0.75);
            yValues.Add(bounds.Top + bounds.Height * 0.125);
            yValues.Add(bounds.Top + bounds.Height * 0.875);

            // Midpoints between consecutive distinct vertex heights are added as scan lines, so
            // thin horizontal bands between vertices are also sampled.
            var distinctY = polygon
                .Take(Math.Max(0, polygon.Count - 1))
                .Select(pt => pt.Y)
                .Distinct()
                .OrderBy(y => y)
                .ToList();
            for (int i = 0; i + 1 < distinctY.Count; i++)
            {
                var mid = (distinctY[i] + distinctY[i + 1]) * 0.5;
                if (mid > bounds.Top + PointTolerance && mid < bounds.Bottom - PointTolerance)
                    yValues.Add(mid);
            }

            var bestWidth = -1.0;
            Point best = default;
            foreach (var y0 in yValues.Distinct().Take(128))
            {
                // The scan line is shifted slightly off its nominal height and kept 0.0004 inside
                // the bounds, so it does not run exactly through vertices or along the top and
                // bottom edges.
                var y = Math.Min(bounds.Bottom - 0.0004, Math.Max(bounds.Top + 0.0004, y0 + 0.000037));
                var intersections = new List<double>();
                for (int i = 0; i + 1 < polygon.Count; i++)
                {
                    var a = polygon[i];
                    var b = polygon[i + 1];
                    // Near-horizontal edges are skipped. The half-open comparison below counts a
                    // vertex shared by two edges only once.
                    if (Math.Abs(a.Y - b.Y) <= PointTolerance) continue;
                    if ((a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y))
                    {
                        var t = (y - a.Y) / (b.Y - a.Y);
                        intersections.Add(a.X + t * (b.X - a.X));
                    }
                }
                intersections.Sort();
                for (int i = 0; i + 1 < intersections.Count; i += 2)
                {
                    var x0 = intersections[i];
                    var x1 = intersections[i + 1];
                    var w = x1 - x0;
                    // Spans narrower than 0.0008 are ignored, so slivers are never chosen.
                    if (w <= 0.0008) continue;
                    var candidate = new Point((x0 + x1) * 0.5, y);
                    if (w > bestWidth && PointInPolygon(candidate, polygon, false))
                    {
                        bestWidth = w;
                        best = candidate;
                    }
                }
            }

            if (bestWidth > 0)
            {
                interior = best;
                return true;
            }

            // Fallback debole: baricentri di triangoli fan.
            var p0 = polygon[0];
            // If no scan line finds a span, the centroids of the fan triangles from vertex 0 are
            // tried in order, and the first one strictly inside is used.
            for (int i = 1; i + 1 < polygon.Count - 1; i++)
            {
                var p1 = polygon[i];
                var p2 = polygon[i + 1];
                var candidate = new Point((p0.X + p1.X + p2.X) / 3.0, (p0.Y + p1.Y + p2.Y) / 3.0);
                if (PointInPolygon(candidate, polygon, false))
                {
                    interior = candidate;
                    return true;
                }
            }

            return false;
        }

        internal static List<Point> Translate(IReadOnlyList<Point> points, double dx, double dy)
            => points.Select(p => new Point(p.X + dx, p.Y + dy)).ToList();

        /// <summary>
        /// Counter-clockwise rotation about the origin in Y-up axes, so (1,0) at 90 degrees maps to
        /// about (0,1), with floating-point residue.
        /// </summary>
        private static List<Point> Rotate(IReadOnlyList<Point> points, double degrees)
        {
            var radians = degrees * Math.PI / 180.0;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            return points.Select(p => new Point(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos)).ToList();
        }

        /// <summary>
        /// The ring's starting vertex changes. For example, A,B,C,A becomes C,B,A,C.
        /// </summary>
        private static List<Point> ReverseClosed(IReadOnlyList<Point> points)
        {
            var open = points.ToList();
            if (IsClosed(open)) open.RemoveAt(open.Count - 1);
            open.Reverse();
            EnsureClosed(open);
            return open;
        }

        /// <summary>
        /// Returns Rect.Empty for an empty list. Width and height are never negative.
        /// </summary>
        internal static Rect ComputeBounds(IReadOnlyList<Point> points)
        {
            if (points.Count == 0) return Rect.Empty;
            var minX = points.Min(p => p.X);
            var minY = points.Min(p => p.Y);
            var maxX = points.Max(p => p.X);
            var maxY = points.Max(p => p.Y);
            return new Rect(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY));
        }

        /// <summary>
        /// Shoelace sum over consecutive pairs without an implicit closing edge, so the ring must
        /// repeat its first point. The square (0,0),(1,0),(1,1),(0,1),(0,0) gives +1.
        /// </summary>
        internal static double SignedArea(IReadOnlyList<Point> points)
        {
            double area = 0;
            for (int i = 0; i + 1 < points.Count; i++)
                area += points[i].X * points[i + 1].Y - points[i + 1].X * points[i].Y;
            return area * 0.5;
        }

        /// <summary>
        /// Non-finite points are skipped, and the result is Rect.Empty when no finite point is
        /// found.
        /// </summary>
        private static Rect ComputeUnionBounds(IEnumerable<IReadOnlyList<Point>> contours)
        {
            var any = false;
            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            foreach (var contour in contours)
            foreach (var point in contour)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) continue;
                any = true;
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }
            return any
                ? new Rect(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY))
                : Rect.Empty;
        }

        /// <summary>
        /// Modifies the list in place by appending a copy of the first point when the ends differ
        /// by more than 0.0001.
        /// </summary>
        private static void EnsureClosed(List<Point> points)
        {
            if (points.Count > 0 && !IsClosed(points))
                points.Add(points[0]);
        }

        private static bool IsClosed(IReadOnlyList<Point> points)
            => points.Count >= 2 && DistanceSquared(points[0], points[^1]) <= 1e-8;

        /// <summary>
        /// The cross product scales with segment length, so the 0.0001 limit allows less
        /// perpendicular distance on longer edges. On an edge of length 1000 the allowed distance
        /// is 1e-7.
        /// </summary>
        private static bool PointOnSegment(Point p, Point a, Point b)
        {
            if (Math.Abs(Cross(a, b, p)) > PointTolerance) return false;
            return IsBetween(a, p, b);
        }

        private static double DistanceSquared(Point a, Point b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Twice the signed area of triangle a,b,c. It is positive when c lies to the left of a→b
        /// in Y-up axes.
        /// </summary>
        internal static double Cross(Point a, Point b, Point c)
            => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        /// <summary>
        /// Tests whether b lies within the bounding box of a and c, padded by PointTolerance on
        /// each side.
        /// </summary>
        private static bool IsBetween(Point a, Point b, Point c)
            => b.X >= Math.Min(a.X, c.X) - PointTolerance && b.X <= Math.Max(a.X, c.X) + PointTolerance &&
               b.Y >= Math.Min(a.Y, c.Y) - PointTolerance && b.Y <= Math.Max(a.Y, c.Y) + PointTolerance;
    }
}
