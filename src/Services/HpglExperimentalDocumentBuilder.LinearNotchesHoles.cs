/*
 * Finds notches and drill holes in imported plotter geometry, attaches them to the pieces of an
 * IsoDocument, and keeps the tallies in the build result. Notches are read in two ways: as short
 * out-and-back spikes along a piece contour, or as narrow V foldbacks whose two ends almost meet.
 * Drill holes come either from small crosses or asterisks made of two-point strokes, or from
 * single closed, compact paths. Each recognizer checks the piece's existing notches or holes
 * before it adds one, so running it twice does not duplicate entries. A final pass removes
 * zero-width slits up to 24 long, and that includes any slits the notch recognizers added earlier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class HpglExperimentalDocumentBuilder
    {
        /// <summary>
        /// Walks every piece contour as a ring and tests each run of three consecutive vertices as
        /// a spike: out to a tip, then back near the start. Each accepted spike becomes a
        /// zero-width slit notch that runs from the midpoint of its base to the tip. The four notch
        /// counters are raised once per slit.
        /// </summary>
        private static void RecognizeLinearContourNotches953(
            IsoDocument doc,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            if (!options.RecognizeNotches || doc.Pieces.Count == 0)
            {
                return;
            }

            // Every tolerance scales with the relaxed maximum notch length. For example, with a
            // maximum of 10, a join tolerance of 0.2 and a close tolerance of 0.3: minDepth =
            // clamp(0.5, 0.15..0.75) = 0.5, rootTolerance = max(0.12, min(max(1.25, 3.5), max(0.8,
            // 0.9))) = 0.9, and duplicateTolerance = max(0.5, 0.6, 0.6) = 0.6.
            double maxNotchLength = GetRelaxedMaxNotchLength1023(options);
            double minDepth = Math.Max(0.15, Math.Min(0.75, maxNotchLength * 0.05));
            double rootTolerance = Math.Max(0.12, Math.Min(Math.Max(1.25, maxNotchLength * 0.35), Math.Max(options.JoinToleranceMm * 4.0, options.CloseToleranceMm * 3.0)));
            double duplicateTolerance = Math.Max(0.5, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));

            foreach (IsoPiece piece in doc.Pieces)
            {
                // A closed contour repeats its first point, so fewer than four stored points
                // cannot hold three distinct vertices.
                if (piece == null || piece.Contour.Count < 4)
                {
                    continue;
                }

                List<Point> contour = piece.Contour.Select(p => new Point(p.X, p.Y)).ToList();
                // The closing duplicate is dropped so that the modulo indexing wraps across the
                // seam like any other vertex. Without this, the zero-length closing edge would
                // fail the leg-length test, and a spike that straddles the start point would be
                // missed.
                if (contour.Count >= 2 && Distance(contour[0], contour[contour.Count - 1]) <= 0.000001)
                {
                    contour.RemoveAt(contour.Count - 1);
                }

                int n = contour.Count;
                if (n < 3)
                {
                    continue;
                }

                // The flags stop a vertex already used as a spike base or tip from starting or
                // tipping another spike. Only a and b are flagged, so the vertex after the tip may
                // still serve as the start of the next candidate.
                bool[] consumed = new bool[n];
                // This copy of the ring is kept for the inside test of the tip. It has no closing
                // duplicate.
                List<Point> contourPts = contour.ToList();
                for (int i = 0; i < n; i++)
                {
                    int a = i;
                    int b = (i + 1) % n;
                    if (consumed[a] || consumed[b])
                    {
                        continue;
                    }

                    // The points are taken modulo n, so the last two windows wrap round to the
                    // first vertices.
                    Point p0 = contour[i];
                    Point p1 = contour[(i + 1) % n];
                    Point p2 = contour[(i + 2) % n];

                    Point root;
                    Point tip;
                    double len;
                    double angleDeg;
                    if (!TryRecognizeLinearSpikeNotch953(
                        p0,
                        p1,
                        p2,
                        maxNotchLength,
                        minDepth,
                        rootTolerance,
                        out root,
                        out tip,
                        out len,
                        out angleDeg))
                    {
                        continue;
                    }

                    // Matching is fuzzy, with the tolerance computed above. This lets a notch that
                    // another pass already recorded win over this one.
                    if (HasDuplicateNotch953(piece, root, tip, duplicateTolerance))
                    {
                        continue;
                    }

                    // A tip that lies inside the outline marks a notch cut into the piece;
                    // otherwise the spike points outward.
                    bool isInternal = PointInPolygon(tip, contourPts);
                    piece.Notches.Add(new IsoNotch
                    {
                        Position = new IsoPoint(root.X, root.Y),
                        EndPosition = new IsoPoint(tip.X, tip.Y),
                        Type = NotchType.Slit,
                        Size = Math.Max(0.1, len),
                        Width = 0,
                        AngleDeg = angleDeg,
                        IsInternal = isInternal
                    });

                    // The start and tip are flagged only after a notch is actually added, so
                    // rejected windows leave later windows free.
                    consumed[a] = true;
                    consumed[b] = true;
                    result.NotchCount++;
                    result.NotchSlitCount++;
                    result.NotchLinearCount++;
                    result.NotchLinearContourCount++;
                }
            }
        }

        /// <summary>
        /// Accepts p0→p1→p2 as a spike with p1 as its tip. Both legs must lie in [minDepth,
        /// maxNotchLength] and differ by at most a factor of 1.5, the ends p0 and p2 must be within
        /// rootTolerance, and the path must nearly reverse. On success it returns the base
        /// midpoint, the tip, the base-to-tip length and the direction in degrees. On failure every
        /// out value is zeroed.
        /// </summary>
        private static bool TryRecognizeLinearSpikeNotch953(
            Point p0,
            Point p1,
            Point p2,
            double maxNotchLength,
            double minDepth,
            double rootTolerance,
            out Point rootCenter,
            out Point tip,
            out double length,
            out double angleDeg)
        {
            rootCenter = default;
            tip = default;
            length = 0;
            angleDeg = 0;

            double l1 = Distance(p0, p1);
            double l2 = Distance(p1, p2);
            if (l1 < minDepth || l2 < minDepth)
            {
                return false;
            }
            if (l1 > maxNotchLength || l2 > maxNotchLength)
            {
                return false;
            }

            // For example, legs of 2 and 3 give a ratio of exactly 1.5 and pass, while 2 and 3.1
            // are rejected. A zero short leg is rejected first, which avoids a division by zero.
            double shortLeg = Math.Min(l1, l2);
            double longLeg = Math.Max(l1, l2);
            if (shortLeg <= 0.000001 || longLeg / shortLeg > 1.50)
            {
                return false;
            }

            if (Distance(p0, p2) > rootTolerance)
            {
                return false;
            }

            Point u1 = UnitVector951(p0, p1);
            Point u2 = UnitVector951(p1, p2);

            // The forward edge p0->p1 is reversed by the return edge p1->p2.
            double dot = Dot951(u1, u2);
            // A dot product of -0.88 or less means the direction turns by roughly 152 degrees or
            // more. A shallower bend is treated as an ordinary corner of the contour.
            if (dot > -0.88)
            {
                return false;
            }

            rootCenter = new Point((p0.X + p2.X) / 2.0, (p0.Y + p2.Y) / 2.0);
            tip = p1;
            length = Distance(rootCenter, tip);
            // The base-to-tip distance is checked again because the leg checks alone cannot bound
            // it. Two long legs with a wide base can still give a short depth.
            if (length < minDepth || length > maxNotchLength)
            {
                return false;
            }

            // Atan2 gives the direction from base to tip in the range -180 to 180 degrees, with 0
            // along +X.
            angleDeg = Math.Atan2(tip.Y - rootCenter.Y, tip.X - rootCenter.X) * 180.0 / Math.PI;
            return true;
        }

        /// <summary>
        /// Looks for narrow V shapes in piece contours, where a vertex sticks out and the contour
        /// comes back to within a small distance of where it left. Each match becomes an internal
        /// slit notch. Once the scan ends, it appends a short summary of its counts to the result's
        /// validation string.
        /// </summary>
        private static void RecognizeFoldbackLinearContourNotches1023(
            IsoDocument doc,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            if (doc == null || options == null || result == null || !options.RecognizeNotches || doc.Pieces.Count == 0)
            {
                return;
            }

            double maxNotchLength = GetRelaxedMaxNotchLength1023(options);
            // These ranges are a little stricter than the spike pass. For a maximum of 10:
            // minDepth = 0.5, and closeEndpointTolerance = clamp(0.8, 0.18..0.85) = 0.8.
            double minDepth = Math.Max(0.20, Math.Min(0.90, maxNotchLength * 0.05));
            double closeEndpointTolerance = Math.Max(0.18, Math.Min(0.85, maxNotchLength * 0.08));
            double duplicateTolerance = Math.Max(0.50, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));
            int scanned = 0;
            int applied = 0;
            int duplicates = 0;

            foreach (IsoPiece piece in doc.Pieces)
            {
                if (piece == null || piece.Contour == null || piece.Contour.Count < 3)
                {
                    continue;
                }

                // The scan runs only over interior vertices of the stored list and does not wrap.
                // A V that crosses the start and end of the contour is never tested.
                for (int i = 1; i + 1 < piece.Contour.Count; i++)
                {
                    Point a = new Point(piece.Contour[i - 1].X, piece.Contour[i - 1].Y);
                    Point apex = new Point(piece.Contour[i].X, piece.Contour[i].Y);
                    Point b = new Point(piece.Contour[i + 1].X, piece.Contour[i + 1].Y);
                    // The nearly meeting ends are the cheapest filter. Only windows that pass it
                    // are counted as scanned in the summary.
                    if (Distance(a, b) > closeEndpointTolerance)
                    {
                        continue;
                    }
                    scanned++;

                    double l1 = Distance(a, apex);
                    double l2 = Distance(apex, b);
                    if (l1 < minDepth || l2 < minDepth || l1 > maxNotchLength || l2 > maxNotchLength)
                    {
                        continue;
                    }

                    double shortLeg = Math.Min(l1, l2);
                    double longLeg = Math.Max(l1, l2);
                    // The leg-balance limit here is 1.35, tighter than the 1.5 used for spikes.
                    // Legs of 2 and 2.7 pass; legs of 2 and 2.8 do not.
                    if (shortLeg <= 0.000001 || longLeg / shortLeg > 1.35)
                    {
                        continue;
                    }

                    Point root = new Point((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
                    double depth = Distance(root, apex);
                    if (depth < minDepth || depth > maxNotchLength)
                    {
                        continue;
                    }

                    Point outward = UnitVector951(root, apex);
                    // A direction of zero length means the apex sits on the base midpoint and
                    // there is no direction to store. The depth check above should already exclude
                    // this; the test is a guard for that case.
                    if (Math.Abs(outward.X) <= 0.000001 && Math.Abs(outward.Y) <= 0.000001)
                    {
                        continue;
                    }

                    Point unitA = UnitVector951(apex, a);
                    Point unitB = UnitVector951(apex, b);
                    double dot = Dot951(unitA, unitB);
                    // The rays from the apex to each end must be within about 37 degrees of each
                    // other (a dot product of at least 0.8). This keeps only a thin foldback,
                    // unlike the spike test, which measures the reversal along the path.
                    if (dot < 0.80)
                    {
                        continue;
                    }

                    // Matches found here add to the separate dup figure in the summary rather than
                    // being dropped silently.
                    if (HasDuplicateNotch953(piece, root, apex, duplicateTolerance))
                    {
                        duplicates++;
                        continue;
                    }

                    piece.Notches.Add(new IsoNotch
                    {
                        Position = new IsoPoint(root.X, root.Y),
                        EndPosition = new IsoPoint(apex.X, apex.Y),
                        Type = NotchType.Slit,
                        Size = Math.Max(0.1, depth),
                        Width = 0,
                        AngleDeg = Math.Atan2(apex.Y - root.Y, apex.X - root.X) * 180.0 / Math.PI,
                        IsInternal = true
                    });
                    result.NotchCount++;
                    result.NotchSlitCount++;
                    result.NotchLinearCount++;
                    result.NotchLinearContourCount++;
                    result.FoldbackLinearNotches1023++;
                    applied++;
                }
            }

            // Adds a comma only when earlier text is present, so the string never begins with a
            // separator. Invariant culture keeps the digits free of locale formatting.
            result.FrameEdgeRectangleValidation = string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation)
                ? string.Empty
                : result.FrameEdgeRectangleValidation + ",";
            result.FrameEdgeRectangleValidation += "foldbackLinearNotch1023:scan="
                + scanned.ToString(CultureInfo.InvariantCulture)
                + ",applied="
                + applied.ToString(CultureInfo.InvariantCulture)
                + ",dup="
                + duplicates.ToString(CultureInfo.InvariantCulture)
                + ",contourTouchMicro1023A="
                + result.ContourTouchMicroNotches1023A.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two notches count as the same when their bases are within tolerance and either the
        /// existing one has no end point or the two tips are within max(tolerance, 1.0). A notch
        /// with a null entry or a null base never matches. An empty or null list yields false.
        /// </summary>
        private static bool HasDuplicateNotch953(IsoPiece piece, Point root, Point tip, double tolerance)
        {
            if (piece == null || piece.Notches == null || piece.Notches.Count == 0)
            {
                return false;
            }

            return piece.Notches.Any(existing =>
            {
                if (existing == null || existing.Position == null)
                {
                    return false;
                }
                Point er = new Point(existing.Position.X, existing.Position.Y);
                if (Distance(er, root) > tolerance)
                {
                    return false;
                }
                if (existing.EndPosition == null)
                {
                    return true;
                }
                Point et = new Point(existing.EndPosition.X, existing.EndPosition.Y);
                return Distance(et, tip) <= Math.Max(tolerance, 1.0);
            });
        }

        /// <summary>
        /// Picks the piece whose contour passes nearest to either end of a short open path,
        /// provided that distance is within the touch tolerance. It returns null when the path is
        /// longer than the relaxed notch limit, has zero length, or no contour is close enough.
        /// With equal distances, the first piece in document order is kept because the comparison
        /// is strict.
        /// </summary>
        private static IsoPiece FindLinearNotchOwnerByContourTouch953(
            IsoDocument doc,
            HpglExperimentalRawPath path,
            HpglExperimentalImportOptions options)
        {
            if (doc == null || doc.Pieces.Count == 0 || path == null || path.Points.Count < 2)
            {
                return null;
            }

            double maxNotchLength = GetRelaxedMaxNotchLength1023(options);
            double len = PathLength(path.Points);
            if (len <= 0.000001 || len > maxNotchLength)
            {
                return null;
            }

            // With a join tolerance of 0.2 and a close tolerance of 0.3, the touch tolerance is
            // max(0.75, 0.6, 0.6) = 0.75.
            double touchTolerance = Math.Max(0.75, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));
            Point start = path.Points[0];
            Point end = path.Points[path.Points.Count - 1];
            IsoPiece best = null;
            double bestDist = double.PositiveInfinity;

            foreach (IsoPiece piece in doc.Pieces)
            {
                if (piece == null || piece.Contour.Count < 3)
                {
                    continue;
                }

                double da = DistanceToPolyline(start, piece.Contour);
                double db = DistanceToPolyline(end, piece.Contour);
                double minDist = Math.Min(da, db);
                if (minDist <= touchTolerance && minDist < bestDist)
                {
                    best = piece;
                    bestDist = minDist;
                }
            }

            return best;
        }

        /// <summary>
        /// Builds drill holes from groups of short two-point strokes that share a centre and cross
        /// each other, such as a plus sign or an asterisk, inside one piece. Strokes that are
        /// accepted, or that repeat an existing hole, are added to the shared consumed set, so
        /// later passes skip them.
        /// </summary>
        private static void RecognizeCrossDrillHoles950(
            IsoDocument doc,
            IReadOnlyList<HpglExperimentalRawPath> paths,
            HashSet<HpglExperimentalRawPath> contourSet,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result,
            HashSet<HpglExperimentalRawPath> consumed)
        {
            if (!options.RecognizeHoles || doc.Pieces.Count == 0 || paths.Count == 0)
            {
                return;
            }

            List<CrossHoleCandidate950> candidates = new List<CrossHoleCandidate950>();
            // A maximum of zero or less means no limit was set. In that case strokes and their
            // bounding boxes are capped at 50.
            double maxDiameter = options.MaximumHoleDiameterMm > 0 ? options.MaximumHoleDiameterMm : 50.0;

            foreach (HpglExperimentalRawPath path in paths)
            {
                if (path == null || contourSet.Contains(path) || consumed.Contains(path) || path.Role == HpglExperimentalPathRole.Ignore)
                {
                    continue;
                }

                // With pen mapping on, only strokes from the hole pen are considered. Otherwise
                // any open stroke that is not ignored may count.
                if (options.UsePenMapping && path.Role != HpglExperimentalPathRole.Hole)
                {
                    continue;
                }

                // Only open, straight two-point strokes qualify. Circles and closed paths are
                // handled by TryAddHole.
                if (path.IsClosed(options.CloseToleranceMm) || path.IsGeneratedFromCircle || path.Points.Count != 2)
                {
                    continue;
                }

                double segLen = PathLength(path.Points);
                if (segLen <= 0.000001 || segLen > maxDiameter)
                {
                    continue;
                }

                Rect b = GetBounds(path.Points);
                if (b.IsEmpty || Math.Max(b.Width, b.Height) > maxDiameter)
                {
                    continue;
                }

                IsoPiece owner = FindOwnerPiece(doc, path);
                if (owner == null)
                {
                    continue;
                }

                Point a = path.Points[0];
                Point c = path.Points[path.Points.Count - 1];
                Point center = new Point((a.X + c.X) / 2.0, (a.Y + c.Y) / 2.0);
                double dx = c.X - a.X;
                double dy = c.Y - a.Y;
                // The 1e-6 floor keeps the unit-vector maths finite. The zero-length check above
                // already rejects such strokes.
                double invLen = 1.0 / Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));

                candidates.Add(new CrossHoleCandidate950
                {
                    Path = path,
                    Owner = owner,
                    Center = center,
                    Length = segLen,
                    UnitX = dx * invLen,
                    UnitY = dy * invLen
                });
            }

            double centerTolerance = Math.Max(0.5, Math.Max(options.CloseToleranceMm * 2.0, options.JoinToleranceMm * 3.0));
            HashSet<HpglExperimentalRawPath> localUsed = new HashSet<HpglExperimentalRawPath>();

            foreach (CrossHoleCandidate950 seed in candidates)
            {
                if (consumed.Contains(seed.Path) || localUsed.Contains(seed.Path))
                {
                    continue;
                }

                // The group holds every candidate within centerTolerance of the seed's midpoint on
                // the same piece, shortest first. It does not exclude strokes already grouped by
                // another seed, so a stroke may belong to more than one group.
                List<CrossHoleCandidate950> symbol = candidates
                    .Where(c => !consumed.Contains(c.Path) && ReferenceEquals(c.Owner, seed.Owner) && Distance(c.Center, seed.Center) <= centerTolerance)
                    .OrderBy(c => c.Length)
                    .ToList();
                foreach (CrossHoleCandidate950 item in symbol)
                {
                    // Every stroke in the group is marked as used, even if the group is then
                    // rejected, so none of them starts a new group later.
                    localUsed.Add(item.Path);
                }

                // Between two and six strokes are accepted; one line alone, or a dense cluster, is
                // not read as a hole mark.
                if (symbol.Count < 2 || symbol.Count > 6)
                {
                    continue;
                }

                double minLen = symbol.Min(c => c.Length);
                double maxLen = symbol.Max(c => c.Length);
                // The longest stroke may be at most 2.75 times the shortest. For example, 1.0 and
                // 2.7 pass; 1.0 and 3.0 fail.
                if (minLen <= 1e-6 || maxLen / minLen > 2.75)
                {
                    continue;
                }

                Point center = new Point(symbol.Average(c => c.Center.X), symbol.Average(c => c.Center.Y));
                if (!PointInPolygon(center, seed.Owner.Contour.Select(q => new Point(q.X, q.Y)).ToList()))
                {
                    continue;
                }

                // Stroke directions are folded into [0, π) so that a stroke and its reverse give
                // the same axis. An atan2 result of -π/2 becomes π/2, and π becomes 0.
                List<double> axisAngles = symbol
                    .Select(c =>
                    {
                        double a = Math.Atan2(c.UnitY, c.UnitX);
                        if (a < 0) a += Math.PI;
                        if (a >= Math.PI) a -= Math.PI;
                        return a;
                    })
                    .OrderBy(a => a)
                    .ToList();
                // Counts axes that differ from every earlier axis in sorted order by at least 20
                // degrees (π/9), with wrap-around at π. Strokes at 0° and 90° give 2. Strokes at
                // 10° and 25° give 1 and are rejected. Despite the name, the axes are only
                // required to differ, not to be at right angles.
                int orthogonalAxisCount = 0;
                for (int angleIndex = 0; angleIndex < axisAngles.Count; angleIndex++)
                {
                    double angle = axisAngles[angleIndex];
                    if (orthogonalAxisCount == 0)
                    {
                        orthogonalAxisCount = 1;
                    }
                    else
                    {
                        bool newAxis = !axisAngles.Take(angleIndex).Any(existing =>
                        {
                            double d = Math.Abs(existing - angle);
                            d = Math.Min(d, Math.PI - d);
                            return d < Math.PI / 9.0;
                        });
                        if (newAxis)
                        {
                            orthogonalAxisCount++;
                        }
                    }
                }

                if (orthogonalAxisCount < 2)
                {
                    continue;
                }

                // A two-stroke cross must also be close to square: |cos| at most 0.42, so the
                // strokes meet at about 65 to 115 degrees.
                if (symbol.Count == 2)
                {
                    double dotAxes = symbol[0].UnitX * symbol[1].UnitX + symbol[0].UnitY * symbol[1].UnitY;
                    if (Math.Abs(dotAxes) > 0.42)
                    {
                        continue;
                    }
                }

                double avgLength = symbol.Average(c => c.Length);

                // A cross whose strokes connect to nearby short segments
                // belongs to a vector label, not to a drill hole.
                if (IsHoleSymbolConnectedToVectorLabel1001(paths, contourSet, consumed, symbol, seed.Owner, center, avgLength, options))
                {
                    result.HoleCrossRejectedAsLabelCount1000++;
                    result.HoleSymbolRejectedAsLabelCount1001++;
                    continue;
                }

                // An existing hole near the centre means the mark is already recorded. Its strokes
                // are still consumed, so other passes do not treat them as lines.
                double duplicateTolerance = Math.Max(centerTolerance, avgLength * 0.35);
                if (seed.Owner.Holes.Any(h => Distance(new Point(h.Center.X, h.Center.Y), center) <= duplicateTolerance))
                {
                    foreach (CrossHoleCandidate950 item in symbol)
                    {
                        consumed.Add(item.Path);
                    }
                    result.HoleDuplicateSymbolCount1001++;
                    continue;
                }

                // The stored diameter follows the mean stroke length but is clamped to 0.5..3.0.
                // For example, a mean of 4 gives 3.0, and a mean of 0.2 gives 0.5. A configured
                // maximum can lower this further, but never below 0.5.
                double diameter = Math.Max(0.5, Math.Min(3.0, avgLength));
                if (options.MaximumHoleDiameterMm > 0)
                {
                    diameter = Math.Min(diameter, Math.Max(0.5, options.MaximumHoleDiameterMm));
                }

                seed.Owner.Holes.Add(new IsoHole
                {
                    Center = new IsoPoint(center.X, center.Y),
                    Diameter = diameter,
                    Type = IsoHoleType.Drill
                });

                foreach (CrossHoleCandidate950 item in symbol)
                {
                    consumed.Add(item.Path);
                }

                result.HoleCount++;
                result.HoleCrossCount++;
                result.HoleSymbolSegmentCount1001 += symbol.Count;
                // Three or more strokes are also counted as an asterisk.
                if (symbol.Count >= 3)
                {
                    result.HoleAsteriskCount1001++;
                }
            }
        }

        /// <summary>
        /// Returns true when some other short, open, unconsumed path inside the same piece starts
        /// or ends at a stroke endpoint and its midpoint lies away from the symbol centre. Lines
        /// that run into the cross like this suggest a character of drawn text rather than a
        /// standalone mark.
        /// </summary>
        private static bool IsHoleSymbolConnectedToVectorLabel1001(
            IReadOnlyList<HpglExperimentalRawPath> paths,
            HashSet<HpglExperimentalRawPath> contourSet,
            HashSet<HpglExperimentalRawPath> consumed,
            IReadOnlyList<CrossHoleCandidate950> symbol,
            IsoPiece owner,
            Point center,
            double symbolLength,
            HpglExperimentalImportOptions options)
        {
            HashSet<HpglExperimentalRawPath> symbolPaths = new HashSet<HpglExperimentalRawPath>(symbol.Select(s => s.Path));
            double endpointTolerance = Math.Max(0.4, Math.Max(options.JoinToleranceMm * 2.0, options.CloseToleranceMm * 1.5));
            // The length cap is the larger of three times the mean stroke length and 10 or twice
            // the minimum internal segment length. Longer paths are treated as geometry, not as
            // lettering.
            double maxSegmentLength = Math.Max(symbolLength * 3.0, Math.Max(10.0, options.MinimumInternalSegmentLengthMm * 2.0));

            foreach (HpglExperimentalRawPath other in paths)
            {
                if (other == null || symbolPaths.Contains(other) || contourSet.Contains(other) || consumed.Contains(other))
                {
                    continue;
                }
                if (other.IsGeneratedFromCircle || other.IsClosed(options.CloseToleranceMm) || other.Points.Count < 2)
                {
                    continue;
                }

                double length = PathLength(other.Points);
                if (length <= 1e-6 || length > maxSegmentLength)
                {
                    continue;
                }

                // A path counts only if its average point lies inside the symbol's own piece.
                IsoPiece ownerForPath = FindOwnerPieceForPoint1000(owner, other);
                if (!ReferenceEquals(ownerForPath, owner))
                {
                    continue;
                }

                Point p0 = other.Points[0];
                Point p1 = other.Points[other.Points.Count - 1];
                foreach (CrossHoleCandidate950 sym in symbol)
                {
                    Point s0 = sym.Path.Points[0];
                    Point s1 = sym.Path.Points[sym.Path.Points.Count - 1];
                    bool touches = Distance(p0, s0) <= endpointTolerance
                        || Distance(p0, s1) <= endpointTolerance
                        || Distance(p1, s0) <= endpointTolerance
                        || Distance(p1, s1) <= endpointTolerance;
                    if (!touches)
                    {
                        continue;
                    }

                    Point mid = new Point((p0.X + p1.X) / 2.0, (p0.Y + p1.Y) / 2.0);
                    // A touching path whose midpoint is near the centre is a stroke through the
                    // mark rather than an attached line, so it does not count. With a symbol
                    // length of 2 and an endpoint tolerance of 0.4, the threshold is max(0.4, 0.6)
                    // = 0.6.
                    if (Distance(mid, center) > Math.Max(endpointTolerance, symbolLength * 0.3))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Does not search the document. It returns expectedOwner only when the mean of all the
        /// path's points lies inside that piece's contour, and null otherwise or on empty input.
        /// </summary>
        private static IsoPiece FindOwnerPieceForPoint1000(IsoPiece expectedOwner, HpglExperimentalRawPath path)
        {
            if (expectedOwner == null || path == null || path.Points.Count == 0)
            {
                return null;
            }
            Point c = new Point(path.Points.Average(p => p.X), path.Points.Average(p => p.Y));
            if (!PointInPolygon(c, expectedOwner.Contour.Select(p => new Point(p.X, p.Y)).ToList()))
            {
                return null;
            }
            return expectedOwner;
        }


        /// <summary>
        /// Adds a drill hole for one closed or circle-generated path and returns whether it did. It
        /// rejects the path when hole recognition is off, the pen role does not match under
        /// mapping, the box is degenerate or too large, the centre lies outside owner, or a hole is
        /// already nearby. Owner must be non-null because its contour is read.
        /// </summary>
        private static bool TryAddHole(IsoPiece owner, HpglExperimentalRawPath path, HpglExperimentalImportOptions options)
        {
            if (!options.RecognizeHoles)
            {
                return false;
            }

            if (options.UsePenMapping && path.Role != HpglExperimentalPathRole.Hole)
            {
                return false;
            }

            if (!path.IsClosed(options.CloseToleranceMm) && !path.IsGeneratedFromCircle)
            {
                return false;
            }

            Rect bounds = GetBounds(path.Points);
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return false;
            }

            // The larger box side is used for the size limit. The stored diameter further down is
            // the mean of the two sides.
            double diameter = Math.Max(bounds.Width, bounds.Height);
            if (options.MaximumHoleDiameterMm > 0 && diameter > options.MaximumHoleDiameterMm)
            {
                return false;
            }

            // A closed path that is not a circle must have a compact body,
            // not be hair-thin, and fill a good part of its bounding box.
            if (!path.IsGeneratedFromCircle)
            {
                // At least seven points are needed; triangles and four-sided outlines are
                // excluded.
                if (path.Points.Count < 7)
                {
                    return false;
                }

                double shortSide = Math.Min(bounds.Width, bounds.Height);
                double longSide = Math.Max(bounds.Width, bounds.Height);
                if (shortSide <= 1e-6 || longSide / shortSide > 1.55)
                {
                    return false;
                }

                double boundsArea = bounds.Width * bounds.Height;
                double areaRatio = boundsArea <= 1e-6 ? 0.0 : Math.Abs(SignedArea(path.Points)) / boundsArea;
                // A polygon filling less than 45% of its box is too hollow. A circle fills about
                // 78% (π/4) and a diamond fills 50%, so both pass, while a thin L shape does not.
                if (areaRatio < 0.45)
                {
                    return false;
                }
            }

            Point holeCenter = new Point(bounds.Left + bounds.Width / 2.0, bounds.Top + bounds.Height / 2.0);
            if (!PointInPolygon(holeCenter, owner.Contour.Select(p => new Point(p.X, p.Y)).ToList()))
            {
                return false;
            }

            // The duplicate radius grows with the hole. For example, a box of 4 by 4 gives
            // max(0.5, 1.4) = 1.4.
            double duplicateTolerance = Math.Max(0.5, Math.Min(bounds.Width, bounds.Height) * 0.35);
            if (owner.Holes.Any(h => Distance(new Point(h.Center.X, h.Center.Y), holeCenter) <= duplicateTolerance))
            {
                return false;
            }

            owner.Holes.Add(new IsoHole
            {
                Center = new IsoPoint(holeCenter.X, holeCenter.Y),
                Diameter = Math.Max(0.1, (bounds.Width + bounds.Height) / 2.0),
                Type = IsoHoleType.Drill
            });
            return true;
        }

        /// <summary>
        /// Removes every zero-width slit notch of size 24 or less from each piece and returns how
        /// many were removed. Other notch types, and slits with width, are kept.
        /// </summary>
        private static int PruneAlgotexImportedNotches1025F(
            IsoDocument doc,
            HpglExperimentalDocumentBuildResult result)
        {
            if (doc == null || result == null || doc.Pieces == null || doc.Pieces.Count == 0)
                return 0;

            int removed = 0;
            foreach (IsoPiece piece in doc.Pieces)
            {
                if (piece == null || piece.Notches == null || piece.Notches.Count == 0) continue;
                // The loop runs backwards so that RemoveAt does not shift entries that have not
                // yet been visited.
                for (int i = piece.Notches.Count - 1; i >= 0; i--)
                {
                    IsoNotch notch = piece.Notches[i];
                    if (notch == null) continue;

                    bool positiveSlitWithoutWidth =
                        notch.Type == PriveVia.Models.NotchType.Slit &&
                        Math.Abs(notch.Width) <= 0.001 &&
                        notch.Size <= 24.0;

                    if (positiveSlitWithoutWidth)
                    {
                        piece.Notches.RemoveAt(i);
                        removed++;
                    }
                }
            }

            if (removed > 0)
            {
                // Each counter is lowered by the full removal count and floored at zero, because
                // the removed notches may not have been tallied in every one of these counters.
                result.NotchCount = Math.Max(0, result.NotchCount - removed);
                result.NotchSlitCount = Math.Max(0, result.NotchSlitCount - removed);
                result.NotchLinearCount = Math.Max(0, result.NotchLinearCount - removed);
                result.NotchOpenLinearCount = Math.Max(0, result.NotchOpenLinearCount - removed);
            }

            return removed;
        }
    }
}
