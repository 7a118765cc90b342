/*
 * Hit-tests pieces, notches and holes under a world-space click and edits contour points, and
 * handles selection, deletion, horizontal spreading and fitting the view. It also dispatches
 * keyboard shortcuts, simplifies every piece, and snaps a moved piece group onto nearby pieces.
 * Piece geometry is stored in local coordinates and becomes world coordinates by adding
 * OffsetX/OffsetY; every click, hit and snap comparison happens in world space. Document-changing
 * actions call SaveUndoState before they mutate anything, then refresh with Redraw,
 * UpdateAllCollisions or OnPiecePlacementChanged. The snap checkboxes and tolerance box mirror
 * _settings, and _syncingSnapPanel keeps programmatic updates of those controls from being written
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PriveVia.Models;
using PriveVia.Services;
using IsoPoint = PriveVia.Models.IsoPoint;
using IsoSegment = PriveVia.Models.IsoSegment;
using IsoPiece = PriveVia.Models.IsoPiece;
using IsoNotch = PriveVia.Models.IsoNotch;
using IsoDocument = PriveVia.Models.IsoDocument;
using IsoHole = PriveVia.Models.IsoHole;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Collects the run of contour indexes connected to startIndex, first walking backward and
    /// inserting each index at the front, then walking forward and appending. The result is in
    /// contour order. Example: valid points 0..3 with start 2 give [1,2] then [0,1,2] backward,
    /// then [0,1,2,3] forward. An out-of-range or invalid start returns an empty list.
    /// </summary>
    private List<int> GetLogicalContourBlock(IsoPiece piece, int startIndex)
    {
        List<int> block = new List<int>();

        if (startIndex < 0 || startIndex >= piece.Contour.Count || !IsValidPoint(piece.Contour[startIndex]))
        {
            return block;
        }

        block.Add(startIndex);

        int current = startIndex;
        while (true)
        {
            int previous = FindConnectedPointIndex(piece, current, -1);
            // A walk ends at the first unconnected neighbour or at an index already in the block,
            // so no index is added twice.
            if (previous < 0 || block.Contains(previous))
            {
                break;
            }

            block.Insert(0, previous);
            current = previous;
        }

        current = startIndex;
        while (true)
        {
            int next = FindConnectedPointIndex(piece, current, 1);
            if (next < 0 || block.Contains(next))
            {
                break;
            }

            block.Add(next);
            current = next;
        }

        return block;
    }

    /// <summary>
    /// Returns the connected neighbour in the given direction (-1 or +1) without wrapping past
    /// either end of the list. A directly adjacent valid point is always connected. Across a run of
    /// invalid points, the first valid point beyond the run counts only if it lies within 0.05 of
    /// the current point, so a gap joins only where the contour resumes at the same place. Example:
    /// [P0, invalid, P2] with P2 within 0.05 of P0 gives 2 from index 0 forward; otherwise it gives
    /// -1.
    /// </summary>
    private int FindConnectedPointIndex(IsoPiece piece, int currentIndex, int direction)
    {
        if (currentIndex < 0 || currentIndex >= piece.Contour.Count)
        {
            return -1;
        }

        if (!IsValidPoint(piece.Contour[currentIndex]))
        {
            return -1;
        }

        int candidate = currentIndex + direction;

        if (candidate >= 0 && candidate < piece.Contour.Count && IsValidPoint(piece.Contour[candidate]))
        {
            return candidate;
        }

        // Here candidate is either out of range or invalid, so the loop starts by skipping invalid
        // entries.
        while (candidate >= 0 && candidate < piece.Contour.Count)
        {
            if (IsValidPoint(piece.Contour[candidate]))
            {
                // Only the first valid point after the gap is checked; if it does not coincide,
                // the search stops with -1 and does not look further.
                return SameIsoPoint(piece.Contour[currentIndex], piece.Contour[candidate], 0.05)
                    ? candidate
                    : -1;
            }

            candidate += direction;
        }

        return -1;
    }

    /// <summary>
    /// Returns the point at distanceFromA along the direction A→B. The ratio is not clamped, so a
    /// negative distance or one longer than the segment extrapolates beyond the ends. Example:
    /// A(0,0), B(10,0), distance 4 gives (4,0).
    /// </summary>
    private IsoPoint PointOnSegment(IsoPoint a, IsoPoint b, double distanceFromA)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);

        // For a near-zero-length segment there is no direction, so a copy of A is returned.
        if (length < 0.001)
        {
            return new IsoPoint(a.X, a.Y);
        }

        double ratio = distanceFromA / length;

        return new IsoPoint(
            a.X + dx * ratio,
            a.Y + dy * ratio
        );
    }

    /// <summary>
    /// Splits the contour segment nearest to the click by inserting its projection, and returns the
    /// new point's index or -1. The projection is done in world space on the offset endpoints and
    /// converted back to local coordinates by subtracting the offsets.
    /// </summary>
    private int InsertContourPointOnNearestSegment(IsoPiece piece, Point world)
    {
        int segmentIndex = FindNearestSegmentIndex(piece, world);
        if (segmentIndex < 0)
        {
            return -1;
        }

        IsoPoint a = piece.Contour[segmentIndex];
        IsoPoint b = piece.Contour[segmentIndex + 1];

        if (!IsValidPoint(a) || !IsValidPoint(b))
        {
            return -1;
        }

        Point projected = ProjectPointOnSegment(
            world,
            new Point(a.X + piece.OffsetX, a.Y + piece.OffsetY),
            new Point(b.X + piece.OffsetX, b.Y + piece.OffsetY)
        );

        IsoPoint newPoint = new IsoPoint(
            projected.X - piece.OffsetX,
            projected.Y - piece.OffsetY
        );

        // The undo snapshot is taken only after the segment and its endpoints have passed the
        // checks, so a rejected click records no undo state.
        SaveUndoState();

        piece.Contour.Insert(segmentIndex + 1, newPoint);
        // Segment flags are keyed by the index of the segment's start point, so both flag lists
        // must follow the new numbering.
        ShiftSegmentIndexesAfterInsert(piece.DisabledSegmentIndexes, segmentIndex + 1);
        ShiftSegmentIndexesAfterInsert(piece.ReversedSegmentIndexes, segmentIndex + 1);

        return segmentIndex + 1;
    }

    /// <summary>
    /// Renumbers a list of segment indexes after a point is inserted at insertedPointIndex. Indexes
    /// at or after the insertion move up by one. If the split segment (insertedPointIndex - 1) was
    /// listed, the new second half is added so that both halves keep the flag. Example: inserting
    /// at 5 with [2,4,7] gives [2,4,8] and then [2,4,8,5].
    /// </summary>
    private void ShiftSegmentIndexesAfterInsert(List<int> indexes, int insertedPointIndex)
    {
        for (int i = 0; i < indexes.Count; i++)
        {
            if (indexes[i] >= insertedPointIndex)
            {
                indexes[i] += 1;
            }
        }

        // This check runs after the shift, which is safe because insertedPointIndex - 1 is below
        // the threshold and is never renumbered.
        if (indexes.Contains(insertedPointIndex - 1))
        {
            indexes.Add(insertedPointIndex);
        }
    }

    /// <summary>
    /// Rebuilds _selectedPieces from the list's multi-selection. It then picks the primary piece:
    /// the last newly added item, else the list's SelectedItem, else the last selected piece. The
    /// selected entity is reset to that piece and any notch selection is dropped.
    /// </summary>
    private void PiecesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _selectedPieces.Clear();
        foreach (IsoPiece piece in PiecesList.SelectedItems.OfType<IsoPiece>())
        {
            _selectedPieces.Add(piece);
        }

        IsoPiece? added = e.AddedItems
            .OfType<IsoPiece>()
            .LastOrDefault();

        _selectedPiece = added ?? PiecesList.SelectedItem as IsoPiece;
        if (_selectedPiece == null && _selectedPieces.Count > 0)
        {
            _selectedPiece = _selectedPieces.Last();
        }

        _selectedEntity = _selectedPiece;
        _selectedNotch = null;

        if (_selectedPiece != null)
        {
            // Scrolling only when a primary piece exists keeps ScrollIntoView from being given
            // null.
            PiecesList.ScrollIntoView(_selectedPiece);
        }

        UpdateSelectionText();
        Redraw();
    }

    /// <summary>
    /// Deletes whichever entity is selected (notch, hole, loose segment or whole piece) from its
    /// owning collection. Both the primary piece and an entity are required, because the piece owns
    /// the notch, hole and segment collections.
    /// </summary>
    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece == null || _selectedEntity == null)
        {
            return;
        }

        // The snapshot is saved before the switch, so it also exists when the notch branch returns
        // early.
        SaveUndoState();

        switch (_selectedEntity)
        {
            case IsoNotch notch:
                // When the profile can't be restored, the method returns before clearing
                // _selectedEntity or redrawing, so the notch stays selected.
                if (!DeleteNotchAndRestoreProfile(_selectedPiece, notch))
                {
                    Log(LocalizationService.T("Tacca V non eliminata: il profilo non corrisponde più alla geometria della tacca."));
                    return;
                }

                _selectedNotch = null;
                Log(LocalizationService.T(notch.Type == NotchType.VCornerOpening
                    ? "Tacca V eliminata e profilo ripristinato."
                    : "Tacca eliminata."));
                break;

            case IsoHole hole:
                _selectedPiece.Holes.Remove(hole);
                Log("Foro eliminato.");
                break;

            case IsoSegment segment:
                _selectedPiece.Segments.Remove(segment);
                Log("Segmento eliminato.");
                break;

            case IsoPiece piece:
                // Removing a piece needs the loaded document; without one the case only falls
                // through to clearing the selection.
                if (_doc != null)
                {
                    _doc.Pieces.Remove(piece);
                    Log("Pezzo eliminato.");
                }
                break;
        }

        _selectedEntity = null;
        Redraw();
    }

    /// <summary>
    /// Lays the pieces out in a single row along X in document order, leaving Y untouched. Each
    /// piece's offset is shifted by the running x minus its bounds' left edge, then x advances by
    /// the piece width plus a gap of 30. Example: A with bounds X=100 and width 50 shifts by -100
    /// and x becomes 80; B with X=-20 and width 10 shifts by +100 and x becomes 120.
    /// </summary>
    private void AutoSpread_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null)
        {
            return;
        }

        SaveUndoState();

        double x = 0;

        foreach (IsoPiece piece in _doc.Pieces)
        {
            Rect b = piece.Bounds;
            // Pieces with empty bounds are left in place and take no space in the row.
            if (b.IsEmpty)
            {
                continue;
            }

            piece.OffsetX += x - b.X;
            x += b.Width + 30;
        }

        Log("Pezzi distanziati per evitare sovrapposizioni grossolane.");
        // Placement changed for every piece, so collisions are recomputed for all of them before
        // the placement notification.
        UpdateAllCollisions();
        OnPiecePlacementChanged();
    }

    private IsoPoint Add(IsoPoint a, IsoPoint b)
    {
        return new IsoPoint(a.X + b.X, a.Y + b.Y);
    }

    private IsoPoint Sub(IsoPoint a, IsoPoint b)
    {
        return new IsoPoint(a.X - b.X, a.Y - b.Y);
    }

    private IsoPoint Mul(IsoPoint a, double s)
    {
        return new IsoPoint(a.X * s, a.Y * s);
    }

    private double Distance(IsoPoint a, IsoPoint b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Returns a unit vector, or (0,0) when the length is below 0.0001, so callers never divide by
    /// a near-zero length.
    /// </summary>
    private IsoPoint Normalize(IsoPoint p)
    {
        double len = Math.Sqrt(p.X * p.X + p.Y * p.Y);
        if (len < 0.0001)
        {
            return new IsoPoint(0, 0);
        }

        return new IsoPoint(p.X / len, p.Y / len);
    }

    /// <summary>Proietta il punto sul segmento [A,B].</summary>
    private IsoPoint ProjectPointOnSegment(IsoPoint p, IsoPoint a, IsoPoint b)
    {
        // The projection parameter t is clamped to [0,1], so the result always lies on the
        // segment. Example: a(0,0), b(10,0), p(15,3) gives t=1.5, clamped to 1, which yields
        // (10,0). A degenerate segment returns a.
        IsoPoint ab = Sub(b, a);
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        if (len2 < 1e-6)
            return a;
        double t = ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2;
        t = Math.Max(0, Math.Min(1, t));
        return new IsoPoint { X = a.X + ab.X * t, Y = a.Y + ab.Y * t };
    }

    /// <summary>
    /// Returns the first piece and entity under a world point. Pieces are scanned in reverse
    /// document order, and pieces parked on the shelf are skipped. Within a piece, notches are
    /// tested first, then holes, then the piece body, so small features win over the outline they
    /// sit on. Tolerances take the form max(screen units / _scale, fixed floor), so they stay a
    /// constant on-screen size when zoomed out and never fall below the floor when zoomed in.
    /// </summary>
    private (IsoPiece? Piece, object? Entity) HitTest(Point world)
    {
        if (_doc == null)
        {
            return (null, null);
        }

        double pieceHitTolerance = GetPieceGeometryHitTolerance830();

        foreach (IsoPiece piece in _doc.Pieces.AsEnumerable().Reverse().Where(p => !_parkingShelfPieces.Contains(p)))
        {
            foreach (IsoNotch notch in piece.Notches)
            {
                Point world0 = new Point(
                    notch.Position.X + piece.OffsetX,
                    notch.Position.Y + piece.OffsetY
                );

                // A slit is hit along its whole length. Its two endpoints also get a wider radius,
                // which makes them easier to grab than the middle of the line.
                if (notch.Type == NotchType.Slit && notch.EndPosition != null)
                {
                    Point end = new Point(
                        notch.EndPosition.X + piece.OffsetX,
                        notch.EndPosition.Y + piece.OffsetY
                    );

                    double tolSlit = Math.Max(8.0 / _scale, 3.0);
                    double distSlit = DistancePointToSegment(world, world0, end);

                    if (distSlit <= tolSlit)
                    {
                        return (piece, notch);
                    }

                    double endpointTol = Math.Max(12.0 / _scale, 4.0);
                    if (Dist(world, world0) <= endpointTol || Dist(world, end) <= endpointTol)
                    {
                        return (piece, notch);
                    }

                    continue;
                }

                // A V-corner opening is treated as a triangle. Its base of Width is centred on the
                // pivot and perpendicular to the pivot→end axis, and its apex is the end point.
                if (notch.Type == NotchType.VCornerOpening)
                {
                    Point pivot = world0;
                    Point end;

                    if (notch.EndPosition != null)
                    {
                        end = new Point(
                            notch.EndPosition.X + piece.OffsetX,
                            notch.EndPosition.Y + piece.OffsetY
                        );
                    }
                    else
                    {
                        // Without an explicit end, the apex is placed Size away at AngleDeg.
                        // Example: pivot (0,0), angle 90, Size 10 gives end ≈ (0,10); with Width 4
                        // the base corners are (-2,0) and (2,0).
                        double radians = notch.AngleDeg * Math.PI / 180.0;
                        end = new Point(
                            pivot.X + Math.Cos(radians) * notch.Size,
                            pivot.Y + Math.Sin(radians) * notch.Size
                        );
                    }

                    double vx = end.X - pivot.X;
                    double vy = end.Y - pivot.Y;
                    double len = Math.Sqrt(vx * vx + vy * vy);

                    // A near-zero axis has no perpendicular, so the side tests are skipped and
                    // only the circle around the pivot below can hit.
                    if (len > 0.000001)
                    {
                        double nx = -vy / len;
                        double ny = vx / len;
                        double halfBase = notch.Width * 0.5;

                        Point leftOpenSide = new Point(
                            pivot.X + nx * halfBase,
                            pivot.Y + ny * halfBase
                        );

                        Point rightOpenSide = new Point(
                            pivot.X - nx * halfBase,
                            pivot.Y - ny * halfBase
                        );

                        double hitTol = Math.Max(8.0 / _scale, 2.5);
                        double distLeft = DistancePointToSegment(world, leftOpenSide, end);
                        double distRight = DistancePointToSegment(world, end, rightOpenSide);
                        double distApex = Dist(world, end);

                        if (distLeft <= hitTol || distRight <= hitTol || distApex <= Math.Max(11.0 / _scale, 3.0))
                        {
                            return (piece, notch);
                        }
                    }

                    double fallbackTol = Math.Max(10.0 / _scale, notch.Size + 3.0);
                    if (Dist(world, pivot) <= fallbackTol)
                    {
                        return (piece, notch);
                    }

                    continue;
                }

                // Any other notch type is hit inside a circle around its position, its radius
                // grown by Size plus 5.
                double tol = Math.Max(14.0 / _scale, notch.Size + 5.0);
                if (Dist(world, world0) <= tol)
                {
                    return (piece, notch);
                }
            }

            foreach (IsoHole hole in piece.Holes)
            {
                Point p = new Point(
                    hole.Center.X + piece.OffsetX,
                    hole.Center.Y + piece.OffsetY
                );

                // Holes are hit within their radius plus 5, or 12 screen units, whichever is
                // larger.
                double tol = Math.Max(12.0 / _scale, hole.Diameter / 2.0 + 5.0);
                if (Dist(world, p) <= tol)
                {
                    return (piece, hole);
                }
            }

            if (IsPieceGeometryHit830(piece, world, pieceHitTolerance))
            {
                return (piece, piece);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Converts 7 screen units to world units and clamps the result to 1..45. The absolute scale is
    /// floored at 0.000001 so it cannot divide by zero. Example: _scale 0.5 gives 14; 0.1 gives 70,
    /// clamped to 45; 10 gives 0.7, raised to 1.
    /// </summary>
    private double GetPieceGeometryHitTolerance830()
    {
        double safeScale = Math.Abs(_scale);
        if (safeScale < 0.000001)
        {
            safeScale = 0.000001;
        }

        return Math.Clamp(7.0 / safeScale, 1.0, 45.0);
    }

    /// <summary>
    /// Checks the cheapest test first. The world point must lie inside Bounds inflated by the
    /// tolerance. Then any point inside the closed contour counts as a hit. Otherwise the point
    /// must be within tolerance of a contour edge or loose segment.
    /// </summary>
    private bool IsPieceGeometryHit830(IsoPiece piece, Point world, double tolerance)
    {
        if (piece == null)
        {
            return false;
        }

        Rect bounds = piece.Bounds;
        if (bounds.IsEmpty)
        {
            return false;
        }

        Rect forgivingBounds = bounds;
        forgivingBounds.Inflate(tolerance, tolerance);
        if (!forgivingBounds.Contains(world))
        {
            return false;
        }

        // Se il click sta dentro al profilo, il pezzo è selezionabile anche lontano
        // dalla linea. Questo evita i click "morti" sulle sagome piene.
        if (IsPointInsidePieceContour830(piece, world))
        {
            return true;
        }

        double distance = DistanceToPieceGeometry830(piece, world);
        // An infinite distance means no usable edge exists, so there is nothing to hit.
        if (!double.IsFinite(distance))
        {
            return false;
        }

        return distance <= tolerance;
    }

    /// <summary>
    /// Even-odd ray cast toward +X in world coordinates. Each edge crossing the point's horizontal
    /// line to its right flips the result, and j starting at n-1 includes the closing edge from the
    /// last point to the first. Edges with a non-finite endpoint are ignored. Example: square 0..10
    /// and point (5,5) crosses only the x=10 edge, once, so the point is inside.
    /// </summary>
    private bool IsPointInsidePieceContour830(IsoPiece piece, Point world)
    {
        if (piece == null || piece.Contour.Count < 3)
        {
            return false;
        }

        bool inside = false;
        int n = piece.Contour.Count;
        double worldX = world.X;
        double worldY = world.Y;

        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            IsoPoint pi = piece.Contour[i];
            IsoPoint pj = piece.Contour[j];

            if (!IsFinite830(pi.X) || !IsFinite830(pi.Y) || !IsFinite830(pj.X) || !IsFinite830(pj.Y))
            {
                continue;
            }

            double xi = pi.X + piece.OffsetX;
            double yi = pi.Y + piece.OffsetY;
            double xj = pj.X + piece.OffsetX;
            double yj = pj.Y + piece.OffsetY;

            // The strict comparison on both ends counts a vertex lying exactly on the ray for only
            // one of its two edges, so it is not counted twice.
            bool crossesRay = (yi > worldY) != (yj > worldY);
            if (!crossesRay)
            {
                continue;
            }

            double denominator = yj - yi;
            if (Math.Abs(denominator) < 0.0000001)
            {
                continue;
            }

            double intersectionX = (xj - xi) * (worldY - yi) / denominator + xi;
            if (worldX < intersectionX)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Returns the smallest world distance from the point to any contour edge or loose segment, or
    /// positive infinity when none is usable. The contour is treated as closed through the modulo
    /// index.
    /// </summary>
    private double DistanceToPieceGeometry830(IsoPiece piece, Point world)
    {
        double best = double.PositiveInfinity;
        int contourCount = piece.Contour.Count;

        if (contourCount >= 2)
        {
            for (int i = 0; i < contourCount; i++)
            {
                IsoPoint a = piece.Contour[i];
                IsoPoint b = piece.Contour[(i + 1) % contourCount];

                if (!IsFinite830(a.X) || !IsFinite830(a.Y) || !IsFinite830(b.X) || !IsFinite830(b.Y))
                {
                    continue;
                }

                Point wa = new Point(a.X + piece.OffsetX, a.Y + piece.OffsetY);
                Point wb = new Point(b.X + piece.OffsetX, b.Y + piece.OffsetY);
                best = Math.Min(best, DistancePointToSegment(world, wa, wb));
            }
        }

        foreach (IsoSegment segment in piece.Segments)
        {
            // Null segments, missing endpoints and non-finite coordinates are skipped instead of
            // poisoning the minimum with NaN.
            if (segment?.A == null || segment.B == null || !IsFinite830(segment.A.X) || !IsFinite830(segment.A.Y) || !IsFinite830(segment.B.X) || !IsFinite830(segment.B.Y))
            {
                continue;
            }

            Point a = new Point(segment.A.X + piece.OffsetX, segment.A.Y + piece.OffsetY);
            Point b = new Point(segment.B.X + piece.OffsetX, segment.B.Y + piece.OffsetY);
            best = Math.Min(best, DistancePointToSegment(world, a, b));
        }

        return best;
    }

    /// <summary>
    /// Same result as double.IsFinite: false for NaN and for both infinities.
    /// </summary>
    private bool IsFinite830(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Fits the union of all non-empty piece bounds into a 900 by 650 area and clamps the scale to
    /// 0.05..10. The pan is then derived from the scaled minimum corner. Example: bounds 0..1800 by
    /// 0..650 give scale min(0.5, 1) = 0.5, _panX = 60 and _panY = 650.
    /// </summary>
    private void FitView()
    {
        if (_doc == null || _doc.Pieces.Count == 0)
        {
            return;
        }

        bool hasValidBounds = false;
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;

        for (int i = 0; i < _doc.Pieces.Count; i++)
        {
            Rect bounds = _doc.Pieces[i].Bounds;
            if (bounds.IsEmpty)
            {
                continue;
            }

            minX = Math.Min(minX, bounds.X);
            minY = Math.Min(minY, bounds.Y);
            maxX = Math.Max(maxX, bounds.Right);
            maxY = Math.Max(maxY, bounds.Bottom);
            hasValidBounds = true;
        }

        if (!hasValidBounds)
        {
            return;
        }

        // Each extent is floored at 1 so a single point or a flat line doesn't divide by zero.
        double width = Math.Max(1, maxX - minX);
        double height = Math.Max(1, maxY - minY);

        _scale = Math.Min(900.0 / width, 650.0 / height);
        _scale = Math.Clamp(_scale, 0.05, 10.0);

        _panX = 60 - minX * _scale;
        _panY = 650 + minY * _scale;
    }

    private static double Dist(Point a, Point b)
    {
        return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
    }

    /// <summary>
    /// Commas are turned into dots before parsing with the invariant culture, so "1,5" reads as
    /// 1.5. Text with both separators, such as "1,234.5", becomes "1.234.5" and fails to parse.
    /// </summary>
    private static bool TryParseDouble(string text, out double value)
    {
        return double.TryParse(
            text.Replace(",", "."),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out value
        );
    }

    /// <summary>
    /// Runs the first action whose configured gesture matches the key event, marks the event
    /// handled and logs the gesture. It does nothing while a text box has focus, so typing isn't
    /// taken over by shortcuts. Defaults are ensured first so every action name has a gesture to
    /// look up.
    /// </summary>
    private bool TryExecuteConfiguredShortcut(KeyEventArgs e)
    {
        if (ShortcutManager.IsTextInputFocused())
        {
            return false;
        }

        ShortcutRegistry.EnsureDefaults(_settings);

        foreach (KeyValuePair<string, Action> action in GetShortcutActions())
        {
            string gesture = ShortcutRegistry.GetGesture(_settings, action.Key);
            if (ShortcutManager.IsPressed(e, gesture))
            {
                action.Value();
                e.Handled = true;
                Log($"Comando rapido: {gesture}");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps action names, compared case-insensitively, to the commands they run. Most entries
    /// replay the matching click handler with a fresh RoutedEventArgs. A new dictionary is built on
    /// every call.
    /// </summary>
    private Dictionary<string, Action> GetShortcutActions()
    {
        return new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
        {
            ["OpenFile"] = () => OpenIso_Click(this, new RoutedEventArgs()),
            ["ExportFile"] = () => ExportIso_Click(this, new RoutedEventArgs()),
            ["Options"] = () => Options_Click(this, new RoutedEventArgs()),
            ["Undo"] = () => Undo_Click(this, new RoutedEventArgs()),
            ["Redo"] = () => Redo_Click(this, new RoutedEventArgs()),
            ["CancelMode"] = () =>
            {
                CancelActiveModes();
                Log("Funzione attiva annullata.");
                Redraw();
            },
            ["DeleteSelected"] = () => DeleteSelected_Click(this, new RoutedEventArgs()),
            ["ReturnSelectedPieceToShelf"] = ReturnSelectedPieceToParkingShelf,
            ["Measure"] = () => Measure_Click(this, new RoutedEventArgs()),
            ["ZoomFit"] = ZoomToFit,
            ["ZoomWindow"] = () =>
            {
                _zoomWindowMode = true;
                Log("Zoom finestra attivo.");
            },
            ["AutoSpread"] = () => AutoSpread_Click(this, new RoutedEventArgs()),
            ["AddNotch"] = () => AddNotch_Click(this, new RoutedEventArgs()),
            ["DeleteSelectedNotch"] = () => DeleteSelectedNotch_Click(this, new RoutedEventArgs()),
            ["AddHole"] = () => AddHole_Click(this, new RoutedEventArgs()),
            ["LockSelectedPiece"] = () => LockSelectedPiece_Click(this, new RoutedEventArgs()),
            ["UnlockSelectedPiece"] = () => UnlockSelectedPiece_Click(this, new RoutedEventArgs()),
            ["DuplicateSelectedPiece"] = () => DuplicateSelectedPiece_Click(this, new RoutedEventArgs()),
            ["RotateSelectedPiece"] = () => RotateSelectedPiece_Click(this, new RoutedEventArgs()),
            ["SimplifySelectedPiece"] = () => SimplifySelectedPiece_Click(this, new RoutedEventArgs()),
            ["SimplifyAllPieces"] = () => SimplifyAllPieces_Click(this, new RoutedEventArgs()),
            ["ReverseSelectedPiece"] = () => ReverseSelectedPiece_Click(this, new RoutedEventArgs()),
            ["ReverseAllPieces"] = () => ReverseAllPieces_Click(this, new RoutedEventArgs()),
            ["ChangeStartPoint"] = () => ChangeStartPoint_Click(this, new RoutedEventArgs()),
            ["CheckCollisions"] = () => CheckCollisions_Click(this, new RoutedEventArgs()),
            ["SplitPieceMode"] = () => SplitPieceMode_Click(this, new RoutedEventArgs()),
            ["InsertPoint"] = () => InsertPoint_Click(this, new RoutedEventArgs()),
            ["DisableSegmentMode"] = () => DisableSegmentMode_Click(this, new RoutedEventArgs()),
            ["ApplyCommonLineCut"] = () => ApplyCommonLineCut_Click(this, new RoutedEventArgs()),
            ["ApplyButterflyCut"] = () => ApplyButterflyCut_Click(this, new RoutedEventArgs()),
            ["ApplyButterflyCutAll"] = () => ApplyButterflyCutAll_Click(this, new RoutedEventArgs()),
            ["DisableButterfly"] = () => DisableButterfly_Click(this, new RoutedEventArgs()),
            ["DisableButterflyAll"] = () => DisableButterflyAll_Click(this, new RoutedEventArgs())
        };
    }

    /// <summary>
    /// Simplifies every piece's contour with the tolerance typed in the simplify box, and logs the
    /// total point count before and after. The tolerance is floored at 0.01, and pieces with a null
    /// contour or fewer than 3 points are left as they are.
    /// </summary>
    private void SimplifyAllPieces_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null || _doc.Pieces == null || _doc.Pieces.Count == 0)
        {
            System.Windows.MessageBox.Show(LocalizationService.T("Nessun pezzo da semplificare."));
            return;
        }

        if (!double.TryParse(
            SimplifyToleranceBox.Text.Replace(",", "."),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out double tolerance
        ))
        {
            System.Windows.MessageBox.Show(LocalizationService.T("Valore tolleranza non valido."));
            return;
        }

        tolerance = Math.Max(0.01, tolerance);

        int pointsBefore = _doc.Pieces.Sum(p => p.Contour?.Count ?? 0);

        // The snapshot is taken only after input has been validated, so a rejected tolerance
        // creates no undo step.
        SaveUndoState();

        foreach (IsoPiece piece in _doc.Pieces)
        {
            if (piece?.Contour == null || piece.Contour.Count < 3)
            {
                continue;
            }

            SimplifyPieceContour(piece, tolerance);
        }

        int pointsAfter = _doc.Pieces.Sum(p => p.Contour?.Count ?? 0);

        UpdateAllCollisions();

        Log($"Semplificazione tutti i pezzi: {pointsBefore} → {pointsAfter} punti | tolleranza {tolerance:0.###} mm");
        Redraw();
    }

    /// <summary>
    /// Copies _settings into the snap controls while _syncingSnapPanel is set, so the Changed
    /// handlers ignore these programmatic updates. The finally block clears the flag even if an
    /// assignment throws. Nothing happens when SnapEnableBox is null.
    /// </summary>
    private void SyncSnapPanelFromSettings()
    {
        if (SnapEnableBox == null)
        {
            return;
        }

        _syncingSnapPanel = true;

        try
        {
            SnapEnableBox.IsChecked = _settings.EnableSnap;
            SnapVerticesBox.IsChecked = _settings.SnapToVertices;
            SnapSegmentsBox.IsChecked = _settings.SnapToSegments;
            SnapToleranceBox.Text = _settings.SnapToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
        }
        finally
        {
            _syncingSnapPanel = false;
        }
    }

    /// <summary>
    /// Writes all three checkbox states back to _settings and saves on any single change, unless
    /// the panel is being synced from settings.
    /// </summary>
    private void SnapCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (SnapEnableBox == null || _syncingSnapPanel)
        {
            return;
        }

        _settings.EnableSnap = SnapEnableBox.IsChecked == true;
        _settings.SnapToVertices = SnapVerticesBox.IsChecked == true;
        _settings.SnapToSegments = SnapSegmentsBox.IsChecked == true;
        _settings.Save();
    }

    /// <summary>
    /// Parses the tolerance, floors it at 0.1 mm, rewrites the box with the stored value and saves.
    /// Example: "0,05" parses to 0.05 and is stored and shown as 0.1. Invalid text shows a message
    /// and restores the box from settings.
    /// </summary>
    private void ApplySnapTolerance_Click(object? sender, RoutedEventArgs? e)
    {
        if (_syncingSnapPanel)
        {
            return;
        }

        if (TryParseDouble(SnapToleranceBox.Text, out double value))
        {
            _settings.SnapToleranceMm = Math.Max(0.1, value);
            SnapToleranceBox.Text = _settings.SnapToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
            _settings.Save();
            Log($"Snap: tolleranza aggiornata a {_settings.SnapToleranceMm:0.###} mm.");
        }
        else
        {
            System.Windows.MessageBox.Show("Inserisci una tolleranza snap valida in millimetri.");
            SyncSnapPanelFromSettings();
        }
    }

    /// <summary>
    /// Snaps a moved piece group onto the nearest other piece. It finds the smallest translation,
    /// within the snap tolerance, that carries any moving vertex onto a vertex or segment of a
    /// piece outside the group, then moves by it. Example: moving vertex (10,0), target vertex
    /// (10.3,0.4), tolerance 1 gives distance 0.5 and a move of (0.3,0.4).
    /// </summary>
    private void ApplySnapAfterMove(IsoPiece movedPiece)
    {
        if (_doc == null || movedPiece == null)
        {
            return;
        }

        if (!_settings.EnableSnap)
        {
            return;
        }

        if (!_settings.SnapToVertices && !_settings.SnapToSegments)
        {
            return;
        }

        double tol = Math.Max(0.1, _settings.SnapToleranceMm);

        // Durante il move il pezzo e' parte di un gruppo coeso: vert mobili = unione di pieces.
        List<IsoPiece> movingGroup = GetButterflyMoveGroup(movedPiece);
        if (movingGroup.Count == 0)
        {
            return;
        }

        // Pieces in the moving group are excluded as targets so the group can't snap onto itself.
        HashSet<IsoPiece> excluded = new HashSet<IsoPiece>(movingGroup);
        List<Point> movingVertices = movingGroup.SelectMany(p => GetWorldVertices(p)).ToList();
        if (movingVertices.Count == 0)
        {
            return;
        }

        double bestDist = tol;
        double bestDx = 0;
        double bestDy = 0;

        foreach (IsoPiece target in _doc.Pieces)
        {
            if (excluded.Contains(target))
            {
                continue;
            }

            if (_settings.SnapToVertices)
            {
                foreach (Point from in GetWorldVertices(target))
                {
                    foreach (Point to in movingVertices)
                    {
                        double dx = from.X - to.X;
                        double dy = from.Y - to.Y;
                        double d = Math.Sqrt(dx * dx + dy * dy);

                        // Candidates under 0.0001 are ignored, so vertices that already coincide
                        // don't hold the best slot at zero. The <= lets a later candidate at an
                        // equal distance replace an earlier one.
                        if (d > 0.0001 && d <= bestDist)
                        {
                            bestDist = d;
                            bestDx = dx;
                            bestDy = dy;
                        }
                    }
                }
            }

            if (_settings.SnapToSegments)
            {
                foreach ((Point start, Point end) in GetWorldSegments(target))
                {
                    foreach (Point to in movingVertices)
                    {
                        // Every moving vertex is tested against every target segment, so the cost
                        // grows with target segments times moving vertices. Vertex and segment
                        // candidates compete for one shared best.
                        Point on = ClosestPointOnSegment(to, start, end);
                        double dx = on.X - to.X;
                        double dy = on.Y - to.Y;
                        double d = Math.Sqrt(dx * dx + dy * dy);

                        if (d > 0.0001 && d <= bestDist)
                        {
                            bestDist = d;
                            bestDx = dx;
                            bestDy = dy;
                        }
                    }
                }
            }
        }

        // bestDist starts at tol and can only shrink, so the first test always passes; a zero
        // offset is what signals that no candidate was found.
        if (bestDist <= tol && (Math.Abs(bestDx) > 0.0001 || Math.Abs(bestDy) > 0.0001))
        {
            MovePieceWithButterflyPair(movedPiece, bestDx, bestDy);
        }
    }
}
