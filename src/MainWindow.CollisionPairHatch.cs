/*
 * Draws diagnostic collision overlays onto CutCanvas: red hatching where the boundary extents of
 * two colliding pieces overlap, yellow hatching inside a piece's outer silhouette or its material
 * contour blocks, and a thick yellow trace over a piece's boundary segments. Each hatch rotates
 * world points by 45 degrees into (u, v) coordinates, sweeps horizontal scanlines in v at a
 * spacing of a fixed number of screen pixels divided by _scale, and intersects them with the
 * rotated outlines. Every resulting span is rotated back, mapped through WorldToScreen and added
 * as a non-hit-testable Line. Each drawing loop stops at a line budget or a scanline safety count,
 * whichever comes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using PriveVia.Models;

namespace PriveVia;

public partial class MainWindow
{
    /// <summary>
    /// Compares every segment of a with every segment of b, so the cost is a.Count times b.Count
    /// distance calls; the result is the smallest distance found.
    /// </summary>
    private double MinSegmentDistance(IReadOnlyList<Segment2D> a, IReadOnlyList<Segment2D> b)
    {
        // A null or empty side yields positive infinity, meaning no contact can be measured,
        // rather than zero.
        if (a == null || b == null || a.Count == 0 || b.Count == 0)
        {
            return double.PositiveInfinity;
        }

        double min = double.PositiveInfinity;

        foreach (Segment2D sa in a)
        {
            foreach (Segment2D sb in b)
            {
                double d = SegmentToSegmentDistanceNoIntersect(sa.A, sa.B, sb.A, sb.B);

                if (d < min)
                {
                    min = d;

                    // Any distance at or below 0.0001 counts as touching, so the scan stops at
                    // once and reports exactly 0.
                    if (min <= 0.0001)
                    {
                        return 0.0;
                    }
                }
            }
        }

        return min;
    }

    /// <summary>
    /// Adds a black-outlined circle of the given radius centred on a canvas point; it ignores mouse
    /// hits so it never blocks interaction with the shapes underneath.
    /// </summary>
    private void DrawDebugDot(System.Windows.Point center, System.Windows.Media.Brush fill, double radius)
    {
        System.Windows.Shapes.Ellipse dot = new System.Windows.Shapes.Ellipse
        {
            Width = radius * 2,
            Height = radius * 2,
            Fill = fill,
            Stroke = System.Windows.Media.Brushes.Black,
            StrokeThickness = 0.7,
            IsHitTestVisible = false
        };

        // Canvas positions an element by its top-left corner, so the centre is shifted back by one
        // radius on each axis.
        System.Windows.Controls.Canvas.SetLeft(dot, center.X - radius);
        System.Windows.Controls.Canvas.SetTop(dot, center.Y - radius);
        CutCanvas.Children.Add(dot);
    }
/// <summary>
/// Walks the recorded collision pairs and hatches each pair that qualifies, with at most
/// maxLinesPerPair lines per pair.
/// </summary>
private void DrawCollisionBoundaryPairOverlapHatch869(int maxLinesPerPair)
{
    if (_collisionVisualAuthorityPairs859 == null || _collisionVisualAuthorityPairs859.Count == 0 || maxLinesPerPair <= 0)
    {
        return;
    }

    int pairsDrawn = 0;
    // Iterating a ToList copy means that changes to the pair collection while drawing do not
    // invalidate this loop.
    foreach ((IsoPiece first, IsoPiece second) in _collisionVisualAuthorityPairs859.ToList())
    {
        // The counter rises before the skip checks, so skipped pairs also count toward the limit
        // of 120 pairs.
        if (++pairsDrawn > 120)
        {
            return;
        }

        if (first == null || second == null || AreSameButterflyPair(first, second))
        {
            continue;
        }

        if (!ShouldDrawCollisionOverlayForPiece855(first) || !ShouldDrawCollisionOverlayForPiece855(second))
        {
            continue;
        }

        DrawCollisionBoundaryPairOverlapHatch869(first, second, maxLinesPerPair);
    }
}

/// <summary>
/// Returns the number of red lines drawn for one pair; the lines cover only v rows where both
/// pieces' boundary extents overlap along u, clipped to the pieces' shared bounds.
/// </summary>
private int DrawCollisionBoundaryPairOverlapHatch869(IsoPiece a, IsoPiece b, int maxLines)
{
    if (a == null || b == null || maxLines <= 0)
    {
        return 0;
    }

    Rect boundsA = GetPieceRenderBounds(a);
    Rect boundsB = GetPieceRenderBounds(b);

    if (boundsA.IsEmpty || boundsB.IsEmpty)
    {
        return 0;
    }

    // Rect is a struct, so intersecting this copy leaves boundsA unchanged.
    Rect pairBounds = boundsA;
    pairBounds.Intersect(boundsB);

    // Pieces whose bounds meet in a sliver thinner than 0.02 on either axis produce no hatch.
    if (pairBounds.IsEmpty || pairBounds.Width < 0.02 || pairBounds.Height < 0.02)
    {
        return 0;
    }

    // Widens the clip rectangle by 2 units on every side, so spans reaching just past the exact
    // shared box still survive clipping.
    pairBounds.Inflate(2.0, 2.0);

    const double outlineTouchTolerance = 0.0500;

    double tol = GetCollisionTolerance(outlineTouchTolerance, 0.50);

    List<(Point A, Point B)> uvA =
        GetCollisionBoundaryUvSegments869(a, tol, out double minVA, out double maxVA);

    List<(Point A, Point B)> uvB =
        GetCollisionBoundaryUvSegments869(b, tol, out double minVB, out double maxVB);

    // An outline with fewer than three usable edges cannot enclose any span, so nothing is drawn.
    if (uvA.Count < 3 || uvB.Count < 3)
    {
        return 0;
    }

    // Only the v band that both outlines cover can hold overlapping spans; an empty band (maxV <=
    // minV) ends the work.
    double minV = Math.Max(minVA, minVB);
    double maxV = Math.Min(maxVA, maxVB);

    if (double.IsInfinity(minV) || double.IsInfinity(maxV) || maxV <= minV)
    {
        return 0;
    }

    const double targetScreenSpacing = 7.5;

    // At _scale 2 the base step is max(0.8, 7.5 / 2) = 3.75 world units, about 7.5 pixels apart on
    // screen, before AdaptCollisionScanlineStep867 adjusts it for the v range and a line budget of
    // at least 120.
    double vStep = Math.Max(0.8, targetScreenSpacing / Math.Max(0.0001, _scale));
    vStep = AdaptCollisionScanlineStep867(vStep, minV, maxV, Math.Max(120, maxLines));

    const double invSqrt2 = 0.7071067811865476;

    // At _scale 2 this is max(0.25, 0.6) = 0.6 world units, roughly 1.2 screen pixels; shorter
    // overlaps are ignored.
    double minSpanWorld = Math.Max(0.25, 1.2 / Math.Max(0.0001, _scale));

    // Scanline intersections closer than this are merged into one.
    double mergeTol = Math.Max(0.02, 0.45 / Math.Max(0.0001, _scale));

    // Opaque-leaning red (alpha 235) marks pair overlaps, set apart from the yellow used for
    // single-piece hatching.
    System.Windows.Media.SolidColorBrush brush =
        new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(235, 255, 0, 0));

    double thickness = GetCollisionDebugScreenThickness(2.10);

    int drawnCount = 0;
    int scanSafety = 0;

    // The sweep starts one step below minV and ends one step above maxV, so rows at the exact
    // extremes are not missed through rounding.
    for (double v = minV - vStep; v <= maxV + vStep; v += vStep)
    {
        // Caps the number of scanlines at max(900, 5 * maxLines) in case a very small step would
        // make the loop run too long.
        if (++scanSafety > Math.Max(900, maxLines * 5))
        {
            break;
        }

        List<(double Start, double End)> spansA = GetCollisionBoundaryExternalSpanForV869(
            uvA,
            v,
            minSpanWorld,
            mergeTol);

        List<(double Start, double End)> spansB = GetCollisionBoundaryExternalSpanForV869(
            uvB,
            v,
            minSpanWorld,
            mergeTol);

        // A row with no span on either piece cannot overlap, so it is skipped.
        if (spansA.Count == 0 || spansB.Count == 0)
        {
            continue;
        }

        foreach ((double Start, double End) spanA in spansA)
        {
            foreach ((double Start, double End) spanB in spansB)
            {
                // The overlap is the intersection of the two u intervals; a negative or short
                // length means they don't overlap enough to draw.
                double overlapStart = Math.Max(spanA.Start, spanB.Start);
                double overlapEnd = Math.Min(spanA.End, spanB.End);
                double overlapLength = overlapEnd - overlapStart;

                if (overlapLength < minSpanWorld)
                {
                    continue;
                }

                // Inverse of the 45 degree rotation: x = (u - v) / sqrt 2 and y = (u + v) / sqrt
                // 2, so u = sqrt 2 and v = 0 gives the world point (1, 1).
                Point wa = new Point(
                    (overlapStart - v) * invSqrt2,
                    (overlapStart + v) * invSqrt2);

                Point wb = new Point(
                    (overlapEnd - v) * invSqrt2,
                    (overlapEnd + v) * invSqrt2);

                // Spans are whole outer extents, so they can run past the shared area; clipping
                // trims them to pairBounds and drops any that miss it.
                if (!ClipCollisionLineToRect869(ref wa, ref wb, pairBounds))
                {
                    continue;
                }

                Point sa = WorldToScreen(wa);
                Point sb = WorldToScreen(wb);

                // Lines shorter than 1.2 screen pixels would render as dots and are skipped.
                if ((sa - sb).Length < 1.2)
                {
                    continue;
                }

                System.Windows.Shapes.Line ln = new System.Windows.Shapes.Line
                {
                    X1 = sa.X,
                    Y1 = sa.Y,
                    X2 = sb.X,
                    Y2 = sb.Y,
                    Stroke = brush,
                    StrokeThickness = thickness,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    Opacity = 0.72,
                    IsHitTestVisible = false
                };

                CutCanvas.Children.Add(ln);
                drawnCount++;

                // Returning at the budget stops both loops at once, so the count never exceeds
                // maxLines.
                if (drawnCount >= maxLines)
                {
                    return drawnCount;
                }
            }
        }
    }

    return drawnCount;
}

/// <summary>
/// Rotates a piece's collision boundary into (u, v) and returns its edges together with the
/// smallest and largest v they reach; when no edge survives, minV stays positive infinity and maxV
/// negative infinity.
/// </summary>
private List<(Point A, Point B)> GetCollisionBoundaryUvSegments869(
    IsoPiece p,
    double tol,
    out double minV,
    out double maxV)
{
    minV = double.PositiveInfinity;
    maxV = double.NegativeInfinity;

    List<(Point A, Point B)> result = new List<(Point A, Point B)>();

    if (p == null)
    {
        return result;
    }

    List<Segment2D> boundary = GetContourBoundarySegmentsForCollision(p, tol);

    if (boundary.Count == 0)
    {
        return result;
    }

    const double invSqrt2 = 0.7071067811865476;

    foreach (Segment2D sg in boundary)
    {
        // Edges with NaN or infinite coordinates are dropped, so they cannot poison the v range or
        // the intersection maths.
        if (double.IsNaN(sg.A.X) || double.IsNaN(sg.A.Y) ||
            double.IsNaN(sg.B.X) || double.IsNaN(sg.B.Y) ||
            double.IsInfinity(sg.A.X) || double.IsInfinity(sg.A.Y) ||
            double.IsInfinity(sg.B.X) || double.IsInfinity(sg.B.Y))
        {
            continue;
        }

        // Edges shorter than 0.15 world units are treated as noise.
        if ((sg.A - sg.B).Length < 0.15)
        {
            continue;
        }

        // u = (x + y) / sqrt 2 and v = (y - x) / sqrt 2; for example (1, 1) maps to u of about
        // 1.414 and v = 0, and (0, 1) maps to u and v both about 0.707.
        Point ua = new Point(
            (sg.A.X + sg.A.Y) * invSqrt2,
            (-sg.A.X + sg.A.Y) * invSqrt2);

        Point ub = new Point(
            (sg.B.X + sg.B.Y) * invSqrt2,
            (-sg.B.X + sg.B.Y) * invSqrt2);

        // Edges with constant V have no V span and are skipped.
        if (Math.Abs(ua.Y - ub.Y) < 1e-6)
        {
            continue;
        }

        result.Add((ua, ub));

        // The v range covers only the edges that were kept, which is why callers can intersect the
        // two pieces' ranges safely.
        minV = Math.Min(minV, Math.Min(ua.Y, ub.Y));
        maxV = Math.Max(maxV, Math.Max(ua.Y, ub.Y));
    }

    return result;
}

/// <summary>
/// Returns at most one span for row v: the interval from the lowest to the highest boundary
/// crossing, or an empty list when fewer than two distinct crossings exist or the extent is too
/// short.
/// </summary>
private List<(double Start, double End)> GetCollisionBoundaryExternalSpanForV869(
    List<(Point A, Point B)> uvSegments,
    double v,
    double minSegmentWorld,
    double mergeTol)
{
    List<(double Start, double End)> spans = new List<(double Start, double End)>();

    if (uvSegments == null || uvSegments.Count < 3)
    {
        return spans;
    }

    List<double> xs = new List<double>();

    foreach ((Point ua, Point ub) in uvSegments)
    {
        // Half-open test: an edge counts when one end is at or below v and the other strictly
        // above, so a vertex shared by two edges is counted once, not twice.
        bool crosses =
            (ua.Y <= v && ub.Y > v) ||
            (ub.Y <= v && ua.Y > v);

        if (!crosses)
        {
            continue;
        }

        double denom = ub.Y - ua.Y;

        if (Math.Abs(denom) < 1e-12)
        {
            continue;
        }

        // t is where the row meets the edge as a fraction from ua to ub; the small tolerances
        // allow for rounding just outside 0 to 1.
        double t = (v - ua.Y) / denom;

        if (t < -1e-6 || t > 1.000001)
        {
            continue;
        }

        double x = ua.X + (t * (ub.X - ua.X));
        xs.Add(x);
    }

    if (xs.Count < 2)
    {
        return spans;
    }

    xs.Sort();

    List<double> merged = new List<double>();

    // Each sorted crossing is compared with the last kept value, so with mergeTol 0.225 the
    // crossings {1.0, 1.1, 5.0} become {1.0, 5.0}.
    foreach (double x in xs)
    {
        if (merged.Count == 0 || Math.Abs(x - merged[merged.Count - 1]) > mergeTol)
        {
            merged.Add(x);
        }
    }

    if (merged.Count < 2)
    {
        return spans;
    }

    // Use the whole low..high boundary intersection extent.
    double start = merged[0];
    double end = merged[merged.Count - 1];

    // Inner crossings are discarded, so holes or concave gaps inside the outline are spanned over,
    // and the list never holds more than one entry.
    if ((end - start) >= minSegmentWorld)
    {
        spans.Add((start, end));
    }

    return spans;
}

/// <summary>
/// Clips segment a to b against rect using the parametric Liang–Barsky method; it rewrites a and b
/// in place and returns false when the segment misses the rectangle or is clipped to 0.02 units or
/// less.
/// </summary>
private bool ClipCollisionLineToRect869(ref Point a, ref Point b, Rect rect)
{
    if (rect.IsEmpty)
    {
        return false;
    }

    double x0 = a.X;
    double y0 = a.Y;
    double dx = b.X - a.X;
    double dy = b.Y - a.Y;

    double t0 = 0.0;
    double t1 = 1.0;

    // The four tests handle the left, right, top and bottom edges in turn, each narrowing the
    // visible parameter window [t0, t1].
    if (!ClipCollisionLineTest869(-dx, x0 - rect.Left, ref t0, ref t1)) return false;
    if (!ClipCollisionLineTest869(dx, rect.Right - x0, ref t0, ref t1)) return false;
    if (!ClipCollisionLineTest869(-dy, y0 - rect.Top, ref t0, ref t1)) return false;
    if (!ClipCollisionLineTest869(dy, rect.Bottom - y0, ref t0, ref t1)) return false;

    // The start point is saved because a is overwritten below, while both new endpoints must come
    // from the original start and direction.
    Point oldA = a;

    if (t1 < 1.0)
    {
        b = new Point(
            oldA.X + (t1 * dx),
            oldA.Y + (t1 * dy));
    }

    if (t0 > 0.0)
    {
        a = new Point(
            oldA.X + (t0 * dx),
            oldA.Y + (t0 * dy));
    }

    return (a - b).Length > 0.02;
}

/// <summary>
/// Applies one edge test: p is the signed direction toward the outside of that edge and q the
/// distance from the start to it; it returns false once t0 exceeds t1, which means nothing is left
/// visible.
/// </summary>
private bool ClipCollisionLineTest869(double p, double q, ref double t0, ref double t1)
{
    // A segment parallel to this edge is either wholly inside it (q >= 0) or wholly outside it.
    if (Math.Abs(p) < 1e-12)
    {
        return q >= 0.0;
    }

    double r = q / p;

    // A negative p means the line enters through this edge, so r can only raise t0; a positive p
    // means it leaves, so r can only lower t1.
    if (p < 0.0)
    {
        if (r > t1)
        {
            return false;
        }

        if (r > t0)
        {
            t0 = r;
        }
    }
    else
    {
        if (r < t0)
        {
            return false;
        }

        if (r < t1)
        {
            t1 = r;
        }
    }

    return true;
}

/// <summary>
/// Hatches the whole outer silhouette of one piece in yellow and returns the number of lines drawn,
/// or 0 when the silhouette is missing, tiny or has an implausible shape.
/// </summary>
private int DrawCollisionOuterSilhouetteHatch866(IsoPiece p)
{
    if (p == null)
    {
        return 0;
    }

    double tol = GetCollisionTolerance(0.05, 0.50);

    List<Point> outer = GetCollisionOuterSilhouetteBlock866(p, tol);

    if (outer == null || outer.Count < 3)
    {
        return 0;
    }

    Rect bounds = GetContourBlockBounds(outer);

    if (bounds.IsEmpty || bounds.Width < 1.0 || bounds.Height < 1.0)
    {
        return 0;
    }

    // Solidity is the silhouette area divided by its bounding-box area; a 10 by 10 box holding a
    // shape of area 50 gives 0.5.
    double area = Math.Abs(GetContourBlockArea(outer));
    double boundsArea = Math.Max(1.0, bounds.Width * bounds.Height);
    double solidity = area / boundsArea;

    // The upper limit of 1.08 sits slightly above 1, so shapes that almost fill their box still
    // pass despite rounding in the area sum.
    if (area < 8.0 || solidity < 0.03 || solidity > 1.08)
    {
        return 0;
    }

    int budget = GetCollisionHatchLineBudget867(bounds, 420, 1800);

    return DrawCollisionScanlineHatchForBlocks866(new List<List<Point>> { outer }, budget);
}

/// <summary>
/// Fills the given polygons with yellow diagonal lines under the even-odd rule and returns how many
/// lines were added, never more than maxLines.
/// </summary>
private int DrawCollisionScanlineHatchForBlocks866(List<List<Point>> blocks, int maxLines)
{
    if (blocks == null || blocks.Count == 0 || maxLines <= 0)
    {
        return 0;
    }

    double tol = GetCollisionTolerance(0.05, 0.50);

    // Blocks below three points, before or after removing near-duplicate points, are dropped
    // because they cannot enclose any area.
    List<List<Point>> cleaned = blocks
        .Where(b => b != null && b.Count >= 3)
        .Select(b => RemoveNearDuplicatePoints(b, Math.Max(0.001, tol * 0.02)))
        .Where(b => b.Count >= 3)
        .ToList();

    if (cleaned.Count == 0)
    {
        return 0;
    }

    const double invSqrt2 = 0.7071067811865476;

    List<List<Point>> uv = new List<List<Point>>();
    double minV = double.PositiveInfinity;
    double maxV = double.NegativeInfinity;

    foreach (List<Point> block in cleaned)
    {
        List<Point> uvBlock = new List<Point>();

        foreach (Point p in block)
        {
            double u = (p.X + p.Y) * invSqrt2;
            double v = (-p.X + p.Y) * invSqrt2;

            uvBlock.Add(new Point(u, v));

            if (v < minV) minV = v;
            if (v > maxV) maxV = v;
        }

        if (uvBlock.Count >= 3)
        {
            uv.Add(uvBlock);
        }
    }

    if (uv.Count == 0 || double.IsInfinity(minV) || double.IsInfinity(maxV))
    {
        return 0;
    }

    // Interior hatching uses a wider 10-pixel spacing and a floor of 1 world unit, so it looks
    // lighter than the pair overlap.
    double targetScreenSpacing = 10.0;
    double vStep = Math.Max(1.0, targetScreenSpacing / Math.Max(0.0001, _scale));
    vStep = AdaptCollisionScanlineStep867(vStep, minV, maxV, maxLines);

    double minSegmentWorld = Math.Max(0.35, 1.8 / Math.Max(0.0001, _scale));

    System.Windows.Media.SolidColorBrush brush =
        new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(155, 255, 235, 0));

    double thickness = GetCollisionDebugScreenThickness(0.85);

    int drawnCount = 0;
    int scanSafety = 0;

    for (double v = minV - vStep; v <= maxV + vStep; v += vStep)
    {
        if (++scanSafety > Math.Max(1200, maxLines * 4))
        {
            break;
        }

        List<double> xs = new List<double>();

        // Crossings from every polygon go into one list, so nested polygons cancel out and holes
        // stay unhatched.
        foreach (List<Point> poly in uv)
        {
            AddCollisionScanlineIntersections865(poly, v, xs);
        }

        if (xs.Count < 2)
        {
            continue;
        }

        xs.Sort();

        // Sorted crossings are filled pairwise under the even-odd rule: {0, 4, 6, 9} fills 0 to 4
        // and 6 to 9 and leaves the gap between them; an odd last crossing is left unpaired.
        for (int i = 0; i + 1 < xs.Count; i += 2)
        {
            double u1 = xs[i];
            double u2 = xs[i + 1];
            double span = Math.Abs(u2 - u1);

            if (span < minSegmentWorld)
            {
                continue;
            }

            Point wa = new Point(
                (u1 - v) * invSqrt2,
                (u1 + v) * invSqrt2);

            Point wb = new Point(
                (u2 - v) * invSqrt2,
                (u2 + v) * invSqrt2);

            // These spans are not clipped to a rectangle; they run between the polygon crossings
            // only.
            Point sa = WorldToScreen(wa);
            Point sb = WorldToScreen(wb);

            if ((sa - sb).Length < 1.5)
            {
                continue;
            }

            System.Windows.Shapes.Line ln = new System.Windows.Shapes.Line
            {
                X1 = sa.X,
                Y1 = sa.Y,
                X2 = sb.X,
                Y2 = sb.Y,
                Stroke = brush,
                StrokeThickness = thickness,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Opacity = 0.78,
                IsHitTestVisible = false
            };

            CutCanvas.Children.Add(ln);
            drawnCount++;

            if (drawnCount >= maxLines)
            {
                return drawnCount;
            }
        }
    }

    return drawnCount;
}

/// <summary>
/// Hatches the material blocks chosen by GetCollisionSafeHatchBlocks865 in the same way as
/// DrawCollisionScanlineHatchForBlocks866, but sets its line budget from the union of their bounds.
/// </summary>
private int DrawCollisionSafeInteriorHatch865(IsoPiece p)
{
    if (p == null)
    {
        return 0;
    }

    double tol = GetCollisionTolerance(0.05, 0.50);

    List<List<Point>> blocks = GetCollisionSafeHatchBlocks865(p, tol);

    if (blocks.Count == 0)
    {
        return 0;
    }

    // Starts from Rect.Empty and takes the first non-empty block's bounds directly, then unions
    // the rest, so empty blocks don't affect the total.
    Rect bounds = Rect.Empty;

    foreach (List<Point> block in blocks)
    {
        Rect r = GetContourBlockBounds(block);

        if (r.IsEmpty)
        {
            continue;
        }

        if (bounds.IsEmpty)
        {
            bounds = r;
        }
        else
        {
            bounds.Union(r);
        }
    }

    if (bounds.IsEmpty || bounds.Width < 1.0 || bounds.Height < 1.0)
    {
        return 0;
    }

    // The budget is derived from the combined bounds, limited to the 320 to 1600 range passed in.
    int budget = GetCollisionHatchLineBudget867(bounds, 320, 1600);

    const double invSqrt2 = 0.7071067811865476;

    double targetScreenSpacing = 10.0;
    double vStep = Math.Max(1.0, targetScreenSpacing / Math.Max(0.0001, _scale));
    double minSegmentWorld = Math.Max(0.35, 1.8 / Math.Max(0.0001, _scale));

    List<List<Point>> uv = new List<List<Point>>();
    double minV = double.PositiveInfinity;
    double maxV = double.NegativeInfinity;

    foreach (List<Point> block in blocks)
    {
        List<Point> cleaned = RemoveNearDuplicatePoints(block, Math.Max(0.001, tol * 0.02));

        if (cleaned.Count < 3)
        {
            continue;
        }

        List<Point> uvBlock = new List<Point>();

        foreach (Point p2 in cleaned)
        {
            double u = (p2.X + p2.Y) * invSqrt2;
            double v2 = (-p2.X + p2.Y) * invSqrt2;

            uvBlock.Add(new Point(u, v2));

            if (v2 < minV)
            {
                minV = v2;
            }

            if (v2 > maxV)
            {
                maxV = v2;
            }
        }

        if (uvBlock.Count >= 3)
        {
            uv.Add(uvBlock);
        }
    }

    if (uv.Count == 0 || double.IsInfinity(minV) || double.IsInfinity(maxV))
    {
        return 0;
    }

    // The step can only be adapted once the v range of every cleaned block is known.
    vStep = AdaptCollisionScanlineStep867(vStep, minV, maxV, budget);

    System.Windows.Media.SolidColorBrush brush =
        new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(155, 255, 235, 0));

    double lineThickness = GetCollisionDebugScreenThickness(0.85);

    int drawnCount = 0;
    int scanSafety = 0;

    for (double v = minV - vStep; v <= maxV + vStep; v += vStep)
    {
        // The scanline cap here is max(900, 4 * budget).
        if (++scanSafety > Math.Max(900, budget * 4))
        {
            break;
        }

        List<double> xs = new List<double>();

        foreach (List<Point> poly in uv)
        {
            AddCollisionScanlineIntersections865(poly, v, xs);
        }

        if (xs.Count < 2)
        {
            continue;
        }

        xs.Sort();

        for (int i = 0; i + 1 < xs.Count; i += 2)
        {
            double u1 = xs[i];
            double u2 = xs[i + 1];

            if (Math.Abs(u2 - u1) < minSegmentWorld)
            {
                continue;
            }

            Point wa = new Point(
                (u1 - v) * invSqrt2,
                (u1 + v) * invSqrt2);

            Point wb = new Point(
                (u2 - v) * invSqrt2,
                (u2 + v) * invSqrt2);

            Point sa = WorldToScreen(wa);
            Point sb = WorldToScreen(wb);

            if ((sa - sb).Length < 1.5)
            {
                continue;
            }

            System.Windows.Shapes.Line ln = new System.Windows.Shapes.Line
            {
                X1 = sa.X,
                Y1 = sa.Y,
                X2 = sb.X,
                Y2 = sb.Y,
                Stroke = brush,
                StrokeThickness = lineThickness,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Opacity = 0.78,
                IsHitTestVisible = false
            };

            CutCanvas.Children.Add(ln);
            drawnCount++;

            if (drawnCount >= budget)
            {
                return drawnCount;
            }
        }
    }

    return drawnCount;
}

/// <summary>
/// Picks a piece's material contour blocks that look closed enough to fill; if none qualify, it
/// falls back to the single largest block when its shape looks plausible, and otherwise returns an
/// empty list.
/// </summary>
private List<List<Point>> GetCollisionSafeHatchBlocks865(IsoPiece p, double tol)
{
    List<List<Point>> result = new List<List<Point>>();

    if (p == null)
    {
        return result;
    }

    List<List<Point>> blocks = GetMaterialContourBlocks(p)
        .Where(b => b != null && b.Count >= 3)
        .Select(b => RemoveNearDuplicatePoints(b, Math.Max(0.001, tol * 0.02)))
        .Where(b => b.Count >= 3)
        .ToList();

    if (blocks.Count == 0)
    {
        return result;
    }

    foreach (List<Point> b in blocks)
    {
        Rect blockBounds = GetContourBlockBounds(b);

        if (blockBounds.IsEmpty || blockBounds.Width < 1.0 || blockBounds.Height < 1.0)
        {
            continue;
        }

        if (Math.Abs(GetContourBlockArea(b)) < 8.0)
        {
            continue;
        }

        // The gap between the first and last point measures how far the block is from closing on
        // itself.
        double closeGap = Dist(b[0], b[b.Count - 1]);
        double localScale = Math.Sqrt(
            (blockBounds.Width * blockBounds.Width) +
            (blockBounds.Height * blockBounds.Height));

        // The allowed gap is 18% of the bounding-box diagonal, held between 2.5 and 80; a 30 by 40
        // block has diagonal 50 and so allows a gap of 9.
        double allowedGap = Math.Max(2.5, Math.Min(80.0, localScale * 0.18));

        // A block wider open than that is still kept if IsLikelyClosedCollisionBlock accepts it.
        if (closeGap <= allowedGap || IsLikelyClosedCollisionBlock(b, tol))
        {
            result.Add(b);
        }
    }

    if (result.Count > 0)
    {
        return result;
    }

    // The fallback runs only when no block passed above, and it considers only the block with the
    // largest absolute area.
    List<Point> window = blocks
        .OrderByDescending(b => Math.Abs(GetContourBlockArea(b)))
        .FirstOrDefault();

    if (window != null)
    {
        Rect windowBounds = GetContourBlockBounds(window);
        double windowArea = Math.Abs(GetContourBlockArea(window));
        double windowBoundsArea = windowBounds.IsEmpty
            ? 0.0
            : Math.Max(1.0, windowBounds.Width * windowBounds.Height);

        double solidity = windowBoundsArea <= 0.0
            ? 0.0
            : windowArea / windowBoundsArea;

        double closeGap = Dist(window[0], window[window.Count - 1]);

        double localScale = windowBounds.IsEmpty
            ? 0.0
            : Math.Sqrt((windowBounds.Width * windowBounds.Width) + (windowBounds.Height * windowBounds.Height));

        // The fallback needs solidity between 0.08 and 0.98 and a closing gap within max(5, 28% of
        // the diagonal), looser than the main test.
        if (!windowBounds.IsEmpty &&
            solidity >= 0.08 &&
            solidity <= 0.98 &&
            closeGap <= Math.Max(5.0, localScale * 0.28))
        {
            result.Add(window);
        }
    }

    return result;
}

/// <summary>
/// Appends to xs the u position of every edge of poly that crosses row y, leaving xs unsorted; it
/// treats y as the v coordinate of the rotated polygon.
/// </summary>
private void AddCollisionScanlineIntersections865(
    List<Point> poly,
    double y,
    List<double> xs)
{
    if (poly == null || poly.Count < 3 || xs == null)
    {
        return;
    }

    int count = poly.Count;
    // j starts at the last index, so the first edge checked is the closing edge from the last
    // point back to the first.
    int j = count - 1;

    for (int i = 0; i < count; j = i++)
    {
        Point a = poly[j];
        Point b = poly[i];

        if (Math.Abs(a.Y - b.Y) <= 1e-9)
        {
            continue;
        }

        // The same half-open rule as the span function keeps each shared vertex from being counted
        // twice.
        bool straddles = (a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y);

        if (!straddles)
        {
            continue;
        }

        double t = (y - a.Y) / (b.Y - a.Y);

        if (t < -1e-9 || t > 1.0 + 1e-9)
        {
            continue;
        }

        double x = a.X + t * (b.X - a.X);
        xs.Add(x);
    }
}

/// <summary>
/// Traces every collision boundary segment of a piece in yellow over the other overlays, drawing it
/// thicker and more opaque when the piece has no closed fill.
/// </summary>
private void DrawCollisionPieceBoundaryPostEmphasis862(IsoPiece p, bool hasClosedFill)
{
    if (p == null)
    {
        return;
    }

    double tol = GetCollisionTolerance(0.05, 0.50);
    List<Segment2D> segments = GetContourBoundarySegmentsForCollision(p, tol);

    if (segments.Count == 0)
    {
        return;
    }

    System.Windows.Media.SolidColorBrush brush =
        new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(245, 255, 218, 0));

    // Without a closed fill the outline is the only thing marking the piece, hence 2.85 instead of
    // 1.85.
    double thickness = GetCollisionDebugScreenThickness(hasClosedFill ? 1.85 : 2.85);

    foreach (Segment2D sg in segments)
    {
        Point a = WorldToScreen(sg.A);
        Point b = WorldToScreen(sg.B);

        // Segments shorter than 0.35 screen pixels would be invisible, so no Line is created for
        // them.
        if ((a - b).Length < 0.35)
        {
            continue;
        }

        System.Windows.Shapes.Line ln = new System.Windows.Shapes.Line
        {
            X1 = a.X,
            Y1 = a.Y,
            X2 = b.X,
            Y2 = b.Y,
            Stroke = brush,
            StrokeThickness = thickness,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            Opacity = hasClosedFill ? 0.92 : 0.98,
            IsHitTestVisible = false
        };

        CutCanvas.Children.Add(ln);
    }
}
}
