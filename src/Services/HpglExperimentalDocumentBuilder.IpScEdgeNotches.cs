/*
 * Recognizes short open strokes among imported HPGL paths as slit notches on the piece contours
 * they touch. Two recognizers scan the stitched paths and skip any path in the contour set or in
 * either consumed set. One handles small open U shapes whose ends land on a contour. The other
 * handles two-to-four point strokes that cross a contour or start right on it. For each stroke, an
 * owner search scores every nearby piece and keeps the lowest score, then an IsoNotch is appended
 * and result counters are raised. Each path turned into a notch, or found to be a duplicate, is
 * added to consumedByNotch, so when passes share that set, the earlier pass claims a stroke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using MediaPoint = System.Windows.Point;

namespace PriveVia.Services;

public sealed partial class HpglExperimentalDocumentBuilder
{
    /// <summary>
    /// Looks for the piece whose contour a short path starts on, using only the path's two
    /// endpoints and their midpoint. Candidates run through a fixed chain of filters: bounding-box
    /// reach, projection, root near an endpoint, distance, parallelism, stub length and the
    /// fully-inside case. Survivors are scored and the lowest score wins. On failure, rejectReason
    /// names the first flag in a fixed priority order that any piece set, not the filter that
    /// rejected the most pieces.
    /// </summary>
    private static bool TryFindAlgotexContourStub1025(
        IsoDocument doc,
        HpglExperimentalRawPath path,
        double pathLength,
        double maxNotchLength,
        double touchTolerance,
        out IsoPiece? bestOwner,
        out MediaPoint bestRoot,
        out MediaPoint bestTip,
        out string rejectReason)
    {
        // Every out value is set before any return, so a false result still leaves defined values;
        // "geometry" covers the early exits.
        bestOwner = null;
        bestRoot = default(MediaPoint);
        bestTip = default(MediaPoint);
        rejectReason = "geometry";

        if (doc == null || path == null || path.Points == null || path.Points.Count < 2 ||
            doc.Pieces == null || doc.Pieces.Count == 0)
        {
            return false;
        }

        // Interior points of the path only affect its bounds; every geometric test below uses a, b
        // and their midpoint.
        var a = path.Points[0];
        var b = path.Points[path.Points.Count - 1];
        var mid = new MediaPoint((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
        var pathBounds = GetBounds(path.Points);
        if (pathBounds.IsEmpty)
        {
            return false;
        }

        // Tolerances grow with maxNotchLength but are clamped. With maxNotchLength 10 and
        // touchTolerance 0.5: extraInflate = max(10, 18) = 18, endpointTolerance = max(0.8,
        // min(2.0, max(0.625, 0.75))) = 0.8, rootTolerance = max(1.2, min(3.0, 1.4)) = 1.4,
        // minRootDepth = max(0.2, min(0.7, 0.35)) = 0.35.
        var extraInflate = Math.Max(10.0, maxNotchLength * 1.8);
        var endpointTolerance = Math.Max(
            0.8,
            Math.Min(2.0, Math.Max(touchTolerance * 1.25, maxNotchLength * 0.075)));
        var rootTolerance = Math.Max(1.2, Math.Min(3.0, maxNotchLength * 0.14));
        var minRootDepth = Math.Max(0.2, Math.Min(0.7, maxNotchLength * 0.035));

        // Each flag records that at least one piece failed a given filter; the flags are read only
        // to choose rejectReason.
        var bestScore = double.PositiveInfinity;
        var edgeRootRejected = false;
        var parallelBail = false;
        var distantBail = false;
        var projectionFailed = false;
        var distanceRejected = false;
        var depthBail = false;
        var insideRejected = false;
        var anyPiece = false;

        foreach (var piece in doc.Pieces)
        {
            // Pieces without a usable polygon do not set anyPiece, so a document made only of such
            // pieces reports "search".
            if (piece == null || piece.Contour == null || piece.Contour.Count < 3)
            {
                continue;
            }

            anyPiece = true;
            // The contour is copied into a new point list for every path and piece pair.
            var polygon = piece.Contour.Select(p => new MediaPoint(p.X, p.Y)).ToList();
            var bounds = GetBounds(polygon);
            if (bounds.IsEmpty)
            {
                continue;
            }

            // Rect is a struct, so inflating this copy leaves bounds untouched; the inflated box
            // is a cheap prefilter before the projection work.
            var inflatedBounds = bounds;
            inflatedBounds.Inflate(extraInflate, extraInflate);
            if (!inflatedBounds.IntersectsWith(pathBounds))
            {
                distantBail = true;
                continue;
            }

            // The projection helper supplies the root on the contour, the edge it lies on and the
            // two distances checked below against endpointTolerance and rootTolerance.
            if (!TryFindBestDetachedNotchProjection1015F(
                    polygon,
                    a,
                    b,
                    mid,
                    out var contourRoot,
                    out var edgeA,
                    out var edgeB,
                    out var endpointDistance,
                    out var rootDistance))
            {
                projectionFailed = true;
                continue;
            }

            // The root must sit close to one end of the path, meaning the stroke starts at the
            // contour. For pathLength 5 the limit is max(0.65, min(1.6, 0.9)) = 0.9.
            var rootToEndpoint = Math.Min(Distance(contourRoot, a), Distance(contourRoot, b));
            var maxRootToEndpoint = Math.Max(0.65, Math.Min(1.6, pathLength * 0.18));
            if (rootToEndpoint > maxRootToEndpoint)
            {
                edgeRootRejected = true;
                continue;
            }

            if (endpointDistance > endpointTolerance || rootDistance > rootTolerance)
            {
                distanceRejected = true;
                continue;
            }

            // The absolute dot product of two unit vectors is the cosine of their angle. Above
            // 0.8, the chord is within about 37 degrees of the contour edge, so the stroke runs
            // along the outline and is rejected as a notch.
            var edgeDirection = UnitVector951(edgeA, edgeB);
            var chord = UnitVector951(a, b);
            var ownerChordParallel = Math.Abs(Dot951(edgeDirection, chord));
            if (ownerChordParallel > 0.8)
            {
                parallelBail = true;
                continue;
            }

            // The third test checks the chord midpoint, not contourRoot, despite its variable
            // name.
            var contourAInside = PointInPolygon(a, polygon);
            var contourBInside = PointInPolygon(b, polygon);
            var contourRootInside = PointInPolygon(mid, polygon);
            var distA = Distance(a, contourRoot);
            var distB = Distance(b, contourRoot);
            var nearEndpointDistance = Math.Min(distA, distB);
            // When exactly one endpoint is inside the piece, that endpoint is the tip. Otherwise
            // the endpoint farther from the root is the tip.
            MediaPoint tip;
            if (contourAInside && !contourBInside)
            {
                tip = a;
            }
            else if (contourBInside && !contourAInside)
            {
                tip = b;
            }
            else
            {
                tip = distA >= distB ? a : b;
            }

            var stubLength = Distance(contourRoot, tip);
            // The upper bound is the larger of maxNotchLength and pathLength plus
            // endpointTolerance, so a path slightly longer than the nominal notch can still pass.
            if (stubLength < minRootDepth || stubLength > Math.Max(maxNotchLength, pathLength + endpointTolerance))
            {
                depthBail = true;
                continue;
            }

            // A stroke lying wholly inside the piece, with both ends well away from the root, is
            // an interior line rather than an edge notch. With maxNotchLength 10 the cut-off is
            // max(2.25, 3.0) = 3.0.
            if (contourAInside && contourBInside && contourRootInside && nearEndpointDistance > Math.Max(2.25, maxNotchLength * 0.3))
            {
                insideRejected = true;
                continue;
            }

            // Lower is better. With endpointDistance 0.3, rootDistance 0.6, parallel 0.2 and both
            // ends outside: 0.3 + 0.27 + 0.4 + 0.3 = 1.27. Equal inside flags cost a 0.3 penalty.
            var score =
                endpointDistance +
                rootDistance * 0.45 +
                ownerChordParallel * 2.0 +
                (contourAInside == contourBInside ? 0.3 : 0.0);

            // The strict comparison keeps the first of equally scored pieces in document order.
            if (score < bestScore)
            {
                bestScore = score;
                bestOwner = piece;
                bestRoot = contourRoot;
                bestTip = tip;
            }
        }

        if (bestOwner != null)
        {
            rejectReason = string.Empty;
            return true;
        }

        // The priority order decides the reported reason whenever several filters fired on
        // different pieces.
        if (parallelBail)
        {
            rejectReason = "parallel";
        }
        else if (distanceRejected)
        {
            rejectReason = "distance";
        }
        else if (depthBail)
        {
            rejectReason = "depth";
        }
        else if (insideRejected)
        {
            rejectReason = "inside";
        }
        else if (edgeRootRejected)
        {
            rejectReason = "edgeRoot1025D";
        }
        else if (projectionFailed)
        {
            rejectReason = "projection";
        }
        else if (distantBail || !anyPiece)
        {
            // "search" means no piece's inflated bounds reached the path, or no piece had a usable
            // contour.
            rejectReason = "search";
        }
        else
        {
            rejectReason = "geometry";
        }

        return false;
    }

    /// <summary>
    /// Finds open U-shaped strokes of three to six points whose two ends rest on a piece contour
    /// and whose apex points into the piece. Each one becomes a slit notch from the snapped contour
    /// root to the apex. Filtering runs cheapest first: set membership, point count, then length.
    /// After that come the shape test, the owner search and the duplicate check. A summary line is
    /// appended to result even when nothing was found.
    /// </summary>
    private static void RecognizeGenericIpScOpenUEdgeNotches1036(
        IsoDocument doc,
        IReadOnlyList<HpglExperimentalRawPath> stitchedPaths,
        HashSet<HpglExperimentalRawPath> contourSet,
        HashSet<HpglExperimentalRawPath>? alreadyConsumed,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result,
        HashSet<HpglExperimentalRawPath> consumedByNotch,
        string logName)
    {
        if (doc == null || stitchedPaths == null || contourSet == null || options == null || result == null || consumedByNotch == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(logName))
        {
            logName = "openUNotch1036";
        }
        // With pen mapping on or notch recognition off, the method returns before writing any
        // diagnostic line.
        if (options.UsePenMapping || !options.RecognizeNotches)
        {
            return;
        }

        if (doc.Pieces == null || doc.Pieces.Count == 0)
        {
            return;
        }

        // The chord limit stays between 8 and 18. For example, a relaxed notch length of 10 gives
        // min(18, 16) = 16.
        var maxChordLength = Math.Max(
            8.0,
            Math.Min(18.0, GetRelaxedMaxNotchLength1023(options) * 1.6));
        // Both tolerances follow the looser of the join and close tolerances. With join 0.3 and
        // close 0.5: endpointTolerance = max(0.45, min(1.10, 0.75)) = 0.75, and rootTolerance
        // below = max(0.55, min(1.35, 1.0)) = 1.0.
        var endpointTolerance = Math.Max(
            0.45,
            Math.Min(
                1.10,
                Math.Max(options.JoinToleranceMm * 1.5, options.CloseToleranceMm * 1.5)));
        var rootTolerance = Math.Max(
            0.55,
            Math.Min(
                1.35,
                Math.Max(options.JoinToleranceMm * 2.0, options.CloseToleranceMm * 2.0)));

        // These counters feed only the summary line at the end.
        var scanned = 0;
        var candidates = 0;
        var ownerMatched = 0;
        var applied = 0;
        var duplicateSkipped = 0;
        var rejectedShape = 0;
        var rejectedOwner = 0;
        var rejectedInside = 0;
        var rejectedTiny = 0;

        foreach (var path in stitchedPaths)
        {
            if (path == null || path.Points == null)
            {
                continue;
            }

            // Contour paths, paths claimed by other recognizers, and paths already used by this
            // pass are never reconsidered.
            if (contourSet.Contains(path))
            {
                continue;
            }

            if (alreadyConsumed != null && alreadyConsumed.Contains(path))
            {
                continue;
            }

            if (consumedByNotch.Contains(path))
            {
                continue;
            }

            // Paths generated from circles are excluded before any geometry is measured.
            if (path.IsGeneratedFromCircle)
            {
                continue;
            }

            var pointCount = path.Points.Count;
            // A U needs at least three points. More than six points is taken to be something other
            // than a simple notch.
            if (pointCount < 3 || pointCount > 6)
            {
                continue;
            }

            var pathLength = PathLength(path.Points);
            if (pathLength < 2.0 || pathLength > maxChordLength)
            {
                continue;
            }

            // scanned counts only paths that passed the cheap filters, so it can be far below
            // stitchedPaths.Count.
            scanned++;

            // The shape test returns the chord midpoint as a rough root and the deepest point as
            // the tip. chordLength and depth are not used further in this method.
            if (!TryMeasureOpenUShape1036(
                    path,
                    maxChordLength,
                    out var root,
                    out var tip,
                    out var chordLength,
                    out var depth,
                    out var pathBounds))
            {
                rejectedShape++;
                continue;
            }

            candidates++;

            // The owner search snaps the root onto the contour. Its reject reasons map to
            // counters, and any reason other than "tiny" or "inside" counts as an owner rejection.
            if (!TryFindGenericIpScOpenUEdgeNotchOwner1036(
                    doc,
                    path,
                    root,
                    tip,
                    pathBounds,
                    endpointTolerance,
                    rootTolerance,
                    maxChordLength,
                    out var owner,
                    out var cleanRoot,
                    out var cleanTip,
                    out var rejectReason))
            {
                if (string.Equals(rejectReason, "tiny", StringComparison.OrdinalIgnoreCase))
                {
                    rejectedTiny++;
                }
                else if (string.Equals(rejectReason, "inside", StringComparison.OrdinalIgnoreCase))
                {
                    rejectedInside++;
                }
                else
                {
                    rejectedOwner++;
                }

                continue;
            }

            if (owner == null)
            {
                rejectedOwner++;
                continue;
            }

            ownerMatched++;

            // A duplicate is still added to consumedByNotch, so no later pass turns the same
            // stroke into a second notch.
            if (HasDuplicateNotch953(owner, cleanRoot, cleanTip, Math.Max(0.50, rootTolerance)))
            {
                duplicateSkipped++;
                consumedByNotch.Add(path);
                continue;
            }

            // insideOwner starts as true and is set back to true if the polygon test throws, so
            // failures mark the notch as internal.
            var insideOwner = true;
            try
            {
                var polygon = owner.Contour?.Select(p => new MediaPoint(p.X, p.Y)).ToList()
                              ?? new List<MediaPoint>();
                if (polygon.Count >= 3)
                {
                    insideOwner = PointInPolygon(cleanTip, polygon);
                }
            }
            catch
            {
                insideOwner = true;
            }

            // The notch is a zero-width slit. Size is the root-to-tip distance, floored at 0.10.
            // AngleDeg is atan2 converted to degrees, pointing from root to tip, in the range -180
            // to 180.
            owner.Notches.Add(new IsoNotch
            {
                Position = new IsoPoint(cleanRoot.X, cleanRoot.Y),
                EndPosition = new IsoPoint(cleanTip.X, cleanTip.Y),
                Type = NotchType.Slit,
                Size = Math.Max(0.10, Distance(cleanRoot, cleanTip)),
                Width = 0.0,
                AngleDeg = Math.Atan2(cleanTip.Y - cleanRoot.Y, cleanTip.X - cleanRoot.X) * 180.0 / Math.PI,
                IsInternal = insideOwner
            });

            // All four notch counters rise together for each slit added here.
            result.NotchCount++;
            result.NotchSlitCount++;
            result.NotchLinearCount++;
            result.NotchOpenLinearCount++;
            applied++;
            consumedByNotch.Add(path);
        }

        // Invariant culture keeps the numbers in the log line independent of the user's locale.
        AppendFrameValidation1015Q(
            result,
            logName +
            ":scan=" + scanned.ToString(CultureInfo.InvariantCulture) +
            ",candidate=" + candidates.ToString(CultureInfo.InvariantCulture) +
            ",owner=" + ownerMatched.ToString(CultureInfo.InvariantCulture) +
            ",applied=" + applied.ToString(CultureInfo.InvariantCulture) +
            ",dup=" + duplicateSkipped.ToString(CultureInfo.InvariantCulture) +
            ",shapeReject=" + rejectedShape.ToString(CultureInfo.InvariantCulture) +
            ",ownerReject=" + rejectedOwner.ToString(CultureInfo.InvariantCulture) +
            ",insideReject=" + rejectedInside.ToString(CultureInfo.InvariantCulture) +
            ",tinyReject=" + rejectedTiny.ToString(CultureInfo.InvariantCulture) +
            ",guard=open-u-anchor");
    }

    /// <summary>
    /// Accepts a path as an open U when its ends lie close together, its bounding box is narrow and
    /// long, and one point lies far from the chord relative to the chord's length. root is the
    /// chord midpoint, tip is that farthest point, and depth is its distance.
    /// </summary>
    private static bool TryMeasureOpenUShape1036(
        HpglExperimentalRawPath path,
        double maxNotchLength,
        out MediaPoint root,
        out MediaPoint tip,
        out double chordLength,
        out double depth,
        out Rect bounds)
    {
        root = default(MediaPoint);
        tip = default(MediaPoint);
        chordLength = 0.0;
        depth = 0.0;
        bounds = Rect.Empty;

        if (path == null || path.Points == null || path.Points.Count < 3)
        {
            return false;
        }

        var start = path.Points[0];
        var finish = path.Points[path.Points.Count - 1];
        // The mouth must be narrow. With maxNotchLength 16 the chord limit is max(2.2, 4.48) =
        // 4.48.
        chordLength = Distance(start, finish);
        if (chordLength > Math.Max(2.2, maxNotchLength * 0.28))
        {
            return false;
        }

        bounds = GetBounds(path.Points);
        if (bounds.IsEmpty)
        {
            return false;
        }

        // Using the longer and shorter box sides makes the test independent of orientation. With
        // maxNotchLength 16, the longer side must be 1.2 to 18.4 and the shorter at most 8.8.
        var dominant = Math.Max(Math.Abs(bounds.Width), Math.Abs(bounds.Height));
        var secondary = Math.Min(Math.Abs(bounds.Width), Math.Abs(bounds.Height));
        if (dominant < 1.2 || dominant > Math.Max(10.0, maxNotchLength * 1.15))
        {
            return false;
        }

        if (secondary > Math.Max(5.0, maxNotchLength * 0.55))
        {
            return false;
        }

        // The apex is the point farthest from the chord segment. When the ends coincide, distance
        // is measured from that shared point instead.
        var chordMid = new MediaPoint((start.X + finish.X) * 0.5, (start.Y + finish.Y) * 0.5);
        var bestDistance = 0.0;
        var bestPoint = chordMid;
        foreach (var p in path.Points)
        {
            // The endpoints lie on the chord and score 0, so they never become the apex. The
            // strict comparison keeps the first of equally far points.
            var d = chordLength > 0.000001
                ? DistancePointToSegment(p, start, finish)
                : Distance(p, chordMid);
            if (d > bestDistance)
            {
                bestDistance = d;
                bestPoint = p;
            }
        }

        // If every point lies on the chord, bestDistance stays 0 and this check rejects the path,
        // so the chordMid default never leaks out as a tip.
        if (bestDistance < 1.2 || bestDistance > Math.Max(8.5, maxNotchLength * 0.9))
        {
            return false;
        }

        // Depth must be at least 1.65 times the chord, and at least 1.5. For example, a 2.0 chord
        // needs depth of 3.3 or more.
        var deepChordRatio = Math.Max(1.5, chordLength * 1.65);
        if (bestDistance < deepChordRatio)
        {
            return false;
        }

        root = chordMid;
        tip = bestPoint;
        depth = bestDistance;
        return true;
    }

    /// <summary>
    /// Picks the piece that owns an open-U stroke. For each nearby piece with more than eight
    /// contour points, both raw endpoints must lie within endpointTolerance of the contour and
    /// rootGuess within rootTolerance. The tip or a probe toward it must fall inside the piece, and
    /// the root-to-tip direction must cross the contour segment steeply enough. The lowest score
    /// wins. bestRoot is snapped onto the contour, while bestTip stays tipGuess.
    /// </summary>
    private static bool TryFindGenericIpScOpenUEdgeNotchOwner1036(
        IsoDocument doc,
        HpglExperimentalRawPath path,
        MediaPoint rootGuess,
        MediaPoint tipGuess,
        Rect pathBounds,
        double endpointTolerance,
        double rootTolerance,
        double maxNotchLength,
        out IsoPiece? bestOwner,
        out MediaPoint bestRoot,
        out MediaPoint bestTip,
        out string rejectReason)
    {
        bestOwner = null;
        bestRoot = default(MediaPoint);
        // bestTip starts as tipGuess, so it holds the guessed apex even when the method returns
        // false.
        bestTip = tipGuess;
        rejectReason = "owner";

        if (doc == null || doc.Pieces == null || doc.Pieces.Count == 0 || path == null || path.Points == null || path.Points.Count < 3)
        {
            return false;
        }

        var rawStart = path.Points[0];
        var rawFinish = path.Points[path.Points.Count - 1];
        var bestScore = double.PositiveInfinity;
        var tinyBlocked = false;
        var insideBlocked = false;
        var extraInflate = Math.Max(8.0, maxNotchLength * 1.25);

        foreach (var piece in doc.Pieces)
        {
            if (piece == null || piece.Contour == null || piece.Contour.Count < 3)
            {
                continue;
            }

            // Pieces with eight or fewer contour points are never owners here. The "tiny" flag
            // they set outranks every other reason, even if other pieces failed for other reasons.
            if (piece.Contour.Count <= 8)
            {
                tinyBlocked = true;
                continue;
            }

            var polygon = piece.Contour.Select(p => new MediaPoint(p.X, p.Y)).ToList();
            var bounds = GetBounds(polygon);
            if (bounds.IsEmpty)
            {
                continue;
            }

            var inflatedBounds = bounds;
            inflatedBounds.Inflate(extraInflate, extraInflate);
            if (!inflatedBounds.IntersectsWith(pathBounds))
            {
                continue;
            }

            // Both raw endpoints are projected onto their nearest contour segment; the distances
            // test that the U's mouth rests on the outline.
            if (!TryClosestContourPointToPoint1036(polygon, rawStart, out var nearRawStart, out var startClosestA, out var startClosestB, out var startDist) ||
                !TryClosestContourPointToPoint1036(polygon, rawFinish, out var nearRawFinish, out var finishClosestA, out var finishClosestB, out var finishDist))
            {
                continue;
            }

            if (startDist > endpointTolerance || finishDist > endpointTolerance)
            {
                continue;
            }

            // Besides the snapped root, this projection yields the contour segment used for the
            // crossing-angle test below.
            if (!TryClosestContourPointToPoint1036(polygon, rootGuess, out var nearRoot, out var rootClosestA, out var rootClosestB, out var rootDist))
            {
                continue;
            }

            if (rootDist > rootTolerance)
            {
                continue;
            }

            // A zero vector means the tip coincides with the snapped root, leaving no direction to
            // test.
            var directionToTip = UnitVector951(nearRoot, tipGuess);
            if (Math.Abs(directionToTip.X) <= 0.000001 && Math.Abs(directionToTip.Y) <= 0.000001)
            {
                continue;
            }

            // The probe sits 70 percent of the way from root to tip, and either it or the tip
            // itself being inside is enough.
            var tipProbe = new MediaPoint(
                nearRoot.X + (tipGuess.X - nearRoot.X) * 0.7,
                nearRoot.Y + (tipGuess.Y - nearRoot.Y) * 0.7);
            var tipInside = PointInPolygon(tipGuess, polygon) || PointInPolygon(tipProbe, polygon);
            if (!tipInside)
            {
                insideBlocked = true;
                continue;
            }

            var contourEdgeDirection = UnitVector951(rootClosestA, rootClosestB);
            if (Math.Abs(contourEdgeDirection.X) <= 0.000001 && Math.Abs(contourEdgeDirection.Y) <= 0.000001)
            {
                continue;
            }

            // Above 0.62, the cut runs within about 52 degrees of the contour segment, so it is
            // not cutting into the piece steeply enough.
            var parallelRejected = Math.Abs(Dot951(contourEdgeDirection, directionToTip));
            if (parallelRejected > 0.62)
            {
                continue;
            }

            // startGap is the distance between the endpoint projections on the contour and adds a
            // small penalty for wide mouths. With rootDist 0.4, endpoint distance 0.3, parallel
            // 0.1 and gap 2: 0.48 + 0.45 + 0.24 + 0.4 = 1.57.
            var startGap = Distance(nearRawStart, nearRawFinish);
            var ownerScore = rootDist * 1.2 +
                             Math.Max(startDist, finishDist) * 1.5 +
                             parallelRejected * 2.4 +
                             startGap * 0.2;

            if (ownerScore < bestScore)
            {
                bestScore = ownerScore;
                bestOwner = piece;
                bestRoot = nearRoot;
                bestTip = tipGuess;
            }
        }

        if (bestOwner != null)
        {
            rejectReason = string.Empty;
            return true;
        }

        if (tinyBlocked)
        {
            rejectReason = "tiny";
        }
        else if (insideBlocked)
        {
            rejectReason = "inside";
        }
        else
        {
            rejectReason = "owner";
        }

        return false;
    }

    /// <summary>
    /// Treats the list as a closed ring, including the edge from the last point back to the first.
    /// Returns the nearest point on any edge, that edge's endpoints and the distance. The first of
    /// equally near edges is kept. The result is false for fewer than two points, or when no
    /// distance falls below infinity.
    /// </summary>
    private static bool TryClosestContourPointToPoint1036(
        IReadOnlyList<MediaPoint> polygon,
        MediaPoint p,
        out MediaPoint closest,
        out MediaPoint bestSegA,
        out MediaPoint bestSegB,
        out double distance)
    {
        closest = default(MediaPoint);
        bestSegA = default(MediaPoint);
        bestSegB = default(MediaPoint);
        distance = double.PositiveInfinity;

        if (polygon == null || polygon.Count < 2)
        {
            return false;
        }

        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            var candidate = ClosestPointOnSegment1036(p, a, b);
            var candidateDistance = Distance(p, candidate);
            if (candidateDistance < distance)
            {
                distance = candidateDistance;
                closest = candidate;
                bestSegA = a;
                bestSegB = b;
            }
        }

        return !double.IsInfinity(distance);
    }

    /// <summary>
    /// Projects p onto line ab and clamps the parameter to the segment. For a(0,0), b(10,0) and
    /// p(12,3), t = 1.2 is clamped to 1, giving (10,0). A segment of near-zero length returns a.
    /// </summary>
    private static MediaPoint ClosestPointOnSegment1036(MediaPoint p, MediaPoint a, MediaPoint b)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var ls = vx * vx + vy * vy;
        if (ls <= 0.0000000001)
        {
            return a;
        }

        var t = ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / ls;
        if (t < 0.0) t = 0.0;
        if (t > 1.0) t = 1.0;
        return new MediaPoint(a.X + vx * t, a.Y + vy * t);
    }

    /// <summary>
    /// Turns short open two-to-four point strokes into slit notches when they cross a piece contour
    /// or start right on it. This follows the same skip, owner, duplicate and apply sequence as the
    /// open-U pass. The summary line uses a fixed prefix.
    /// </summary>
    private static void RecognizeGenericIpScOverlapEdgeNotches1034(
        IsoDocument doc,
        IReadOnlyList<HpglExperimentalRawPath> stitchedPaths,
        HashSet<HpglExperimentalRawPath> contourSet,
        HashSet<HpglExperimentalRawPath>? alreadyConsumed,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result,
        HashSet<HpglExperimentalRawPath> consumedByNotch)
    {
        if (doc == null ||
            stitchedPaths == null ||
            contourSet == null ||
            options == null ||
            result == null ||
            consumedByNotch == null)
        {
            return;
        }

        if (options.UsePenMapping || !options.RecognizeNotches)
        {
            return;
        }

        if (doc.Pieces == null || doc.Pieces.Count == 0)
        {
            return;
        }

        // The larger of the two configured notch lengths is used, and 10 is the fallback when both
        // are zero or negative.
        var baseLength = Math.Max(
            GetRelaxedMaxNotchLength1023(options),
            GetMaxNotchLength954(options));

        if (baseLength <= 0.0)
        {
            baseLength = 10.0;
        }

        // Allows up to 10 percent extra length, but only while that stays at or below 11. For
        // example, base 8 gives 8.8, while base 12 stays at 12.
        var relaxedMaxLength = Math.Max(baseLength, Math.Min(11.0, baseLength * 1.10));
        // With join 0.3 and close 0.5 this is max(0.75, max(0.9, 1.0)) = 1.0.
        var touchTolerance = Math.Max(
            0.75,
            Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));

        var scanned = 0;
        var geometryOk = 0;
        var ownerFound = 0;
        var applied = 0;
        var duplicateSkipped = 0;
        var rejectedParallel = 0;
        var rejectedGeometry = 0;
        var lengthRejected = 0;

        foreach (var path in stitchedPaths)
        {
            if (path == null || path.Points == null)
            {
                continue;
            }

            if (contourSet.Contains(path))
            {
                continue;
            }

            if (alreadyConsumed != null && alreadyConsumed.Contains(path))
            {
                continue;
            }

            if (consumedByNotch.Contains(path))
            {
                continue;
            }

            if (path.Points.Count < 2 || path.Points.Count > 4)
            {
                continue;
            }

            // Closed paths are outlines or holes, not strokes, so they are skipped using the
            // configured close tolerance.
            if (path.IsClosed(options.CloseToleranceMm))
            {
                continue;
            }

            var pathLength = PathLength(path.Points);
            // lenReject counts only near misses: nonzero lengths under 0.35, or lengths up to 1.75
            // times the limit. With a limit of 10, a 15-long path is counted but a 20-long path is
            // skipped silently.
            if (pathLength < 0.35 || pathLength > relaxedMaxLength)
            {
                if (pathLength > 0.000001 && pathLength <= relaxedMaxLength * 1.75)
                {
                    lengthRejected++;
                }

                continue;
            }

            scanned++;

            if (!TryFindGenericIpScOverlapEdgeNotch1034(
                    doc,
                    path,
                    options,
                    pathLength,
                    relaxedMaxLength,
                    touchTolerance,
                    out var owner,
                    out var rootPoint,
                    out var tipPoint,
                    out var rejectReason))
            {
                if (string.Equals(rejectReason, "parallel", StringComparison.OrdinalIgnoreCase))
                {
                    rejectedParallel++;
                }
                else
                {
                    rejectedGeometry++;
                }

                continue;
            }

            geometryOk++;

            // geometryOk has already counted this path, so a null owner shows up in both geom and
            // geomReject.
            if (owner == null)
            {
                rejectedGeometry++;
                continue;
            }

            ownerFound++;

            // The duplicate radius follows touchTolerance with a floor of 0.50, giving 1.0 with
            // the tolerances from the example above.
            if (HasDuplicateNotch953(owner, rootPoint, tipPoint, Math.Max(0.50, touchTolerance)))
            {
                duplicateSkipped++;
                consumedByNotch.Add(path);
                continue;
            }

            var insideOwner = true;
            try
            {
                var polygon = owner.Contour?.Select(p => new MediaPoint(p.X, p.Y)).ToList() ?? new List<MediaPoint>();
                if (polygon.Count >= 3)
                {
                    insideOwner = PointInPolygon(tipPoint, polygon);
                }
            }
            catch
            {
                insideOwner = true;
            }

            owner.Notches.Add(new IsoNotch
            {
                Position = new IsoPoint(rootPoint.X, rootPoint.Y),
                EndPosition = new IsoPoint(tipPoint.X, tipPoint.Y),
                Type = NotchType.Slit,
                Size = Math.Max(0.10, Distance(rootPoint, tipPoint)),
                Width = 0.0,
                AngleDeg = Math.Atan2(tipPoint.Y - rootPoint.Y, tipPoint.X - rootPoint.X) * 180.0 / Math.PI,
                IsInternal = insideOwner
            });

            result.NotchCount++;
            result.NotchSlitCount++;
            result.NotchLinearCount++;
            result.NotchOpenLinearCount++;
            applied++;

            consumedByNotch.Add(path);
        }

        AppendFrameValidation1015Q(
            result,
            "ipscOverlapNotch1034A:" +
            "scan=" + scanned.ToString(CultureInfo.InvariantCulture) +
            ",geom=" + geometryOk.ToString(CultureInfo.InvariantCulture) +
            ",owner=" + ownerFound.ToString(CultureInfo.InvariantCulture) +
            ",applied=" + applied.ToString(CultureInfo.InvariantCulture) +
            ",dup=" + duplicateSkipped.ToString(CultureInfo.InvariantCulture) +
            ",parallelReject=" + rejectedParallel.ToString(CultureInfo.InvariantCulture) +
            ",geomReject=" + rejectedGeometry.ToString(CultureInfo.InvariantCulture) +
            ",lenReject=" + lengthRejected.ToString(CultureInfo.InvariantCulture) +
            ",guard=contour-cross-or-anchor");
    }

    /// <summary>
    /// Runs the per-piece builder on every nearby piece with more than eight contour points and
    /// keeps the lowest score. It reports "parallel" when any piece was rejected for parallelism,
    /// and "geometry" otherwise.
    /// </summary>
    private static bool TryFindGenericIpScOverlapEdgeNotch1034(
        IsoDocument doc,
        HpglExperimentalRawPath path,
        HpglExperimentalImportOptions options,
        double pathLength,
        double maxNotchLength,
        double touchTolerance,
        out IsoPiece? bestOwner,
        out MediaPoint bestRoot,
        out MediaPoint bestTip,
        out string rejectReason)
    {
        bestOwner = null;
        bestRoot = default(MediaPoint);
        bestTip = default(MediaPoint);
        rejectReason = "geometry";

        if (doc == null ||
            doc.Pieces == null ||
            doc.Pieces.Count == 0 ||
            path == null ||
            path.Points == null ||
            path.Points.Count < 2)
        {
            return false;
        }

        var pathBounds = GetBounds(path.Points);
        if (pathBounds.IsEmpty)
        {
            return false;
        }

        var bestScore = double.PositiveInfinity;
        var parallelBlocked = false;
        // With maxNotchLength 10 the box grows by max(16.5, 12) = 16.5 on each side.
        var extraInflate = Math.Max(maxNotchLength * 1.65, 12.0);

        foreach (var piece in doc.Pieces)
        {
            if (piece == null || piece.Contour == null || piece.Contour.Count < 3)
            {
                continue;
            }

            // Unlike the open-U owner search, small pieces are skipped here without affecting the
            // reject reason.
            if (piece.Contour.Count <= 8)
            {
                continue;
            }

            var polygon = piece.Contour.Select(p => new MediaPoint(p.X, p.Y)).ToList();
            var bounds = GetBounds(polygon);
            if (bounds.IsEmpty)
            {
                continue;
            }

            var inflatedBounds = bounds;
            inflatedBounds.Inflate(extraInflate, extraInflate);
            if (!inflatedBounds.IntersectsWith(pathBounds))
            {
                continue;
            }

            if (!TryBuildGenericIpScOverlapEdgeNotchForPiece1034(
                    piece,
                    polygon,
                    path,
                    pathLength,
                    maxNotchLength,
                    touchTolerance,
                    out var root,
                    out var tip,
                    out var score,
                    out var innerReject))
            {
                if (string.Equals(innerReject, "parallel", StringComparison.OrdinalIgnoreCase))
                {
                    parallelBlocked = true;
                }

                continue;
            }

            // The strict comparison keeps the earliest piece on equal scores.
            if (score < bestScore)
            {
                bestScore = score;
                bestOwner = piece;
                bestRoot = root;
                bestTip = tip;
            }
        }

        if (bestOwner != null)
        {
            rejectReason = string.Empty;
            return true;
        }

        rejectReason = parallelBlocked ? "parallel" : "geometry";
        return false;
    }

    /// <summary>
    /// Tests one piece against a stroke. It finds the nearest contour sample to the stroke, checks
    /// distances and crossing angle, and requires either a clean crossing of the outline or a root
    /// clamped at one endpoint. It then picks the endpoint inside the piece as the tip, bounds the
    /// notch length and scores the match, with bonuses and a penalty. rejectReason changes from
    /// "geometry" only for the parallel case.
    /// </summary>
    private static bool TryBuildGenericIpScOverlapEdgeNotchForPiece1034(
        IsoPiece piece,
        IReadOnlyList<MediaPoint> polygon,
        HpglExperimentalRawPath path,
        double pathLength,
        double maxNotchLength,
        double touchTolerance,
        out MediaPoint root,
        out MediaPoint tip,
        out double score,
        out string rejectReason)
    {
        root = default(MediaPoint);
        tip = default(MediaPoint);
        score = double.PositiveInfinity;
        rejectReason = "geometry";

        if (piece == null ||
            polygon == null ||
            polygon.Count < 3 ||
            path == null ||
            path.Points == null ||
            path.Points.Count < 2)
        {
            return false;
        }

        var start = path.Points[0];
        var finish = path.Points[path.Points.Count - 1];
        var mid = new MediaPoint((start.X + finish.X) * 0.5, (start.Y + finish.Y) * 0.5);

        var startInside = PointInPolygon(start, polygon);
        var finishInside = PointInPolygon(finish, polygon);
        var midInside = PointInPolygon(mid, polygon);

        // The sample helper supplies the contour point, the pair of points giving the contour
        // direction, and distanceToContour.
        if (!TryClosestContourSample989(piece, start, finish, mid, out var contourPoint, out var projectionA, out var projectionB, out var distanceToContour))
        {
            return false;
        }

        // This measures the reverse direction, from the contour point back to the stroke's chord,
        // to confirm the contour actually passes near the stroke.
        var distanceToPath = DistancePointToSegment(contourPoint, start, finish);
        // Example with touchTolerance 1.0 and maxNotchLength 10: looseTouchTolerance = max(3,
        // min(7.5, max(4.25, 4.8))) = 4.8, and nearPathTolerance = max(2.25, min(5.5, max(3.25,
        // 3.4))) = 3.4.
        var looseTouchTolerance = Math.Max(
            3.0,
            Math.Min(7.5, Math.Max(touchTolerance * 4.25, maxNotchLength * 0.48)));
        var nearPathTolerance = Math.Max(
            2.25,
            Math.Min(5.5, Math.Max(touchTolerance * 3.25, maxNotchLength * 0.34)));

        if (distanceToContour > looseTouchTolerance)
        {
            return false;
        }

        if (distanceToPath > nearPathTolerance)
        {
            return false;
        }

        var contourDirection = UnitVector951(projectionA, projectionB);
        var pathDirection = UnitVector951(start, finish);
        if ((Math.Abs(pathDirection.X) <= 0.000001 && Math.Abs(pathDirection.Y) <= 0.000001) ||
            (Math.Abs(contourDirection.X) <= 0.000001 && Math.Abs(contourDirection.Y) <= 0.000001))
        {
            return false;
        }

        // Above 0.86, the stroke is within about 31 degrees of the contour and reads as part of
        // the outline.
        var parallel = Math.Abs(Dot951(contourDirection, pathDirection));
        if (parallel > 0.86)
        {
            rejectReason = "parallel";
            return false;
        }

        var distStartToContour = Distance(start, contourPoint);
        var distFinishToContour = Distance(finish, contourPoint);
        var nearEndpoint = Math.Min(distStartToContour, distFinishToContour);
        var farEndpoint = Math.Max(distStartToContour, distFinishToContour);

        var anyInside = startInside || finishInside || midInside;
        var allInside = startInside && finishInside && midInside;
        // A crossing needs the endpoints on opposite sides of the outline and the contour within a
        // tight distance of the chord. With touchTolerance 1.0 that distance is max(0.85,
        // min(1.45, 1.15)) = 1.15.
        var oneEndOutsideContourCross =
            (startInside != finishInside) &&
            distanceToPath <= Math.Max(0.85, Math.Min(1.45, touchTolerance * 1.15));

        // A clamped root means one endpoint sits almost on the contour point, the contour hugs the
        // chord, and some part of the stroke lies inside. With touchTolerance 1.0 and
        // maxNotchLength 10, the limits are 1.1 for the near endpoint and 0.8 for the path
        // distance.
        var tinyClampedRoot =
            nearEndpoint <= Math.Max(0.55, Math.Min(1.65, Math.Max(touchTolerance * 0.9, maxNotchLength * 0.11))) &&
            distanceToPath <= Math.Max(0.45, Math.Min(1.25, Math.Max(touchTolerance * 0.75, maxNotchLength * 0.08))) &&
            anyInside;

        // Strokes matching neither pattern are rejected, however close they are.
        if (!oneEndOutsideContourCross && !tinyClampedRoot)
        {
            return false;
        }

        if (!anyInside)
        {
            return false;
        }

        // A stroke wholly inside the piece is accepted only through the clamped-root pattern.
        if (allInside && !tinyClampedRoot)
        {
            return false;
        }

        // The inside endpoint becomes the tip. When both ends are on the same side, the endpoint
        // farther from the contour point is used.
        MediaPoint preferredTip;
        if (startInside && !finishInside)
        {
            preferredTip = start;
        }
        else if (finishInside && !startInside)
        {
            preferredTip = finish;
        }
        else
        {
            preferredTip = distStartToContour >= distFinishToContour ? start : finish;
        }

        // For a clamped root, a tip chosen outside the piece is swapped for the other endpoint
        // when that one is inside.
        if (!PointInPolygon(preferredTip, polygon) && tinyClampedRoot)
        {
            var alternativeTip = distStartToContour >= distFinishToContour ? finish : start;
            if (PointInPolygon(alternativeTip, polygon))
            {
                preferredTip = alternativeTip;
            }
        }

        // With maxNotchLength 10, pathLength 6 and nearPathTolerance 3.4, the notch must be 0.35
        // to max(10, 9.4) = 10 long.
        var notchInternalLength = Distance(contourPoint, preferredTip);
        if (notchInternalLength < Math.Max(0.35, maxNotchLength * 0.035) ||
            notchInternalLength > Math.Max(maxNotchLength, pathLength + nearPathTolerance))
        {
            return false;
        }

        // The far endpoint must be at least max(0.8, maxNotchLength × 0.08) from the contour, so a
        // stroke bunched at the contour is rejected.
        if (farEndpoint < Math.Max(0.8, maxNotchLength * 0.08))
        {
            return false;
        }

        // The root is the contour sample itself. For the score, with distanceToContour 0.5,
        // distanceToPath 0.4, parallel 0.3 and a crossing: 0.325 + 0.44 + 0.6 − 0.35 = 1.015. A
        // fully inside stroke adds 1.25.
        root = contourPoint;
        tip = preferredTip;
        score =
            distanceToContour * 0.65 +
            distanceToPath * 1.1 +
            parallel * 2.0 +
            (oneEndOutsideContourCross ? -0.35 : 0.0) +
            (tinyClampedRoot ? -0.2 : 0.0) +
            (allInside ? 1.25 : 0.0);

        return true;
    }
}
