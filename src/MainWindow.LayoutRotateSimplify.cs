using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia;

/// <summary>
/// Punto di estensione dedicato a funzioni operative richieste senza ampliare
/// ulteriormente gli handler Click già molto grandi del MainWindow.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Ruota intorno al centro geometrico comune tutti i pezzi attualmente piazzati.
    /// </summary>
    private void RotatePlacementLayout(double angleDeg, bool swapPlacementSize)
    {
        if (_doc == null || _doc.PlacementArea == null)
            return;

        // Pieces on the parking shelf, or outside the placement area, are left exactly where they
        // are. Only pieces with a non-empty bound take part.
        var placedPieces = _doc.Pieces
            .Where(p =>
                p != null &&
                !_parkingShelfPieces.Contains(p) &&
                !PieceOutsidePlacementArea(p) &&
                !p.Bounds.IsEmpty)
            .ToList();

        if (placedPieces.Count == 0)
        {
            MessageBox.Show("Nessun pezzo piazzato da ruotare.");
            return;
        }

        // The undo state is saved only after the empty check, so "nothing to rotate" leaves the
        // undo history unchanged.
        SaveUndoState();

        Rect groupBefore = GetPiecesWorldBounds(placedPieces);
        if (groupBefore.IsEmpty)
            return;

        Point rotationCenter = new Point(
            groupBefore.Left + groupBefore.Width / 2.0,
            groupBefore.Top + groupBefore.Height / 2.0);

        double radians = angleDeg * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);

        Point RotatePointAroundCenter(Point p)
        {
            double dx = p.X - rotationCenter.X;
            double dy = p.Y - rotationCenter.Y;

            return new Point(
                rotationCenter.X + dx * cos - dy * sin,
                rotationCenter.Y + dx * sin + dy * cos);
        }

        // Salviamo il centro originale di ogni pezzo ruotato attorno al centro del gruppo:
        // dopo la rotazione il pezzo viene riportato su quel centro.
        var originalPieceCenters = new Dictionary<IsoPiece, Point>();
        foreach (var piece in placedPieces)
        {
            Rect bb = piece.Bounds;
            // Each piece's centre is rotated about the group centre here, before any piece is
            // changed. That way every target comes from the same pre-rotation layout.
            originalPieceCenters[piece] = RotatePointAroundCenter(new Point(
                bb.Left + bb.Width / 2.0,
                bb.Top + bb.Height / 2.0));
        }

        foreach (var piece in placedPieces)
        {
            RotatePiece(piece, angleDeg);
            MovePieceCenterTo(piece, originalPieceCenters[piece]);
        }

        Rect groupAfter = GetPiecesWorldBounds(placedPieces);
        if (!groupAfter.IsEmpty)
        {
            // The rotation pivots on the group centre, so the group's top-left usually moves. This
            // shift puts it back where it was. Example: the left edge was 10 and is 4 after
            // rotating, so dx = 6 is added to every piece.
            double dx = groupBefore.Left - groupAfter.Left;
            double dy = groupBefore.Top - groupAfter.Top;

            foreach (var piece in placedPieces)
            {
                piece.OffsetX += dx;
                piece.OffsetY += dy;
            }
        }

        // Swapping width and height only fits a quarter-turn. The caller decides whether to ask
        // for it.
        if (swapPlacementSize)
        {
            double oldWidth = _doc.PlacementArea.WidthMm;
            _doc.PlacementArea.WidthMm = _doc.PlacementArea.HeightMm;
            _doc.PlacementArea.HeightMm = oldWidth;
            UpdatePlacementAreaBoxes();
        }

        UpdateAllCollisions();
        OnPiecePlacementChanged();
        RedrawParkingShelf();
        Redraw();
        Log($"Piazzato ruotato di {angleDeg:0}°. Pezzi coinvolti: {placedPieces.Count}.");
    }

    /// <summary>
    /// Bounding box cumulativo nel sistema world del documento.
    /// </summary>
    private Rect GetPiecesWorldBounds(IEnumerable<IsoPiece> pieces)
    {
        Rect result = Rect.Empty;

        foreach (var piece in pieces)
        {
            if (piece == null)
                continue;

            Rect bounds = piece.Bounds;
            if (bounds.IsEmpty)
                continue;

            // Rect is a struct, so Union changes this local copy and not a piece's Bounds.
            if (result.IsEmpty)
                result = bounds;
            else
                result.Union(bounds);
        }

        return result;
    }

    /// <summary>
    /// Sposta il pezzo preservando la forma: calcola il centro corrente del bound
    /// e applica soltanto la traslazione che porta quel centro sul target.
    /// </summary>
    private void MovePieceCenterTo(IsoPiece piece, Point targetCenter)
    {
        // A piece with empty bounds has no centre and is not moved.
        Rect bounds = piece.Bounds;
        if (bounds.IsEmpty)
            return;

        double currentCenterX = bounds.Left + bounds.Width / 2.0;
        double currentCenterY = bounds.Top + bounds.Height / 2.0;

        piece.OffsetX += targetCenter.X - currentCenterX;
        piece.OffsetY += targetCenter.Y - currentCenterY;
    }

    /// <summary>
    /// Semplifica il pezzo selezionato mantenendo i punti che descrivono la forma
    /// entro una tolleranza espressa in millimetri.
    /// </summary>
    private void SimplifySelectedPiece_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece == null)
            return;

        // Replacing the comma lets "0,5" parse as 0.5 under the invariant culture.
        if (!double.TryParse(SimplifyToleranceBox.Text.Replace(",", "."),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out var tolerance))
        {
            MessageBox.Show("Valore tolleranza non valido.");
            return;
        }

        // Zero or negative input becomes 0.01 mm.
        tolerance = Math.Max(0.01, tolerance);

        int before = _selectedPiece.Contour.Count;
        SaveUndoState();
        SimplifyPieceContour(_selectedPiece, tolerance);
        int after = _selectedPiece.Contour.Count;

        Log($"Semplificazione: {before} → {after} punti | tolleranza {tolerance:0.###} mm");
        Redraw();
    }

    /// <summary>
    /// Semplifica il contorno principale del pezzo applicando Douglas-Peucker a ogni
    /// segmento consecutivo separato dai NaN.
    /// </summary>
    private void SimplifyPieceContour(IsoPiece piece, double tolerance)
    {
        var result = new List<IsoPoint>();
        var segment = new List<IsoPoint>();

        void FlushSegment()
        {
            if (segment.Count == 0)
                return;

            var simplified = SimplifyPolyline(segment, tolerance);

            // A NaN separator goes in only between non-empty segments. Leading, trailing or
            // repeated NaNs in the input therefore collapse away.
            if (result.Count > 0)
                result.Add(new IsoPoint(double.NaN, double.NaN));

            result.AddRange(simplified);
            segment.Clear();
        }

        foreach (var p in piece.Contour)
        {
            if (double.IsNaN(p.X) || double.IsNaN(p.Y))
            {
                FlushSegment();
                continue;
            }

            segment.Add(p);
        }

        FlushSegment();

        // The existing contour list is refilled rather than replaced. Anything holding the same
        // list sees the simplified points.
        piece.Contour.Clear();
        foreach (var p in result)
            piece.Contour.Add(p);
    }

    /// <summary>
    /// Algoritmo Ramer-Douglas-Peucker ricorsivo sulla sezione [first, last].
    /// Marca come keep solo i punti che superano la tolleranza rispetto alla linea
    /// tra i due estremi correnti.
    /// </summary>
    private void SimplifySection(List<IsoPoint> points, int first, int last, double tolerance, bool[] keep)
    {
        double maxDistance = 0.0;
        int index = -1;

        IsoPoint a = points[first];
        IsoPoint b = points[last];

        for (int i = first + 1; i < last; i++)
        {
            double d = PointLineDistance(points[i], a, b);
            if (d > maxDistance)
            {
                maxDistance = d;
                index = i;
            }
        }

        // index stays -1 when the section has no interior points or all of them lie on the chord.
        // The split point is shared by both halves, so it is never lost.
        if (index >= 0 && maxDistance > tolerance)
        {
            keep[index] = true;
            SimplifySection(points, first, index, tolerance, keep);
            SimplifySection(points, index, last, tolerance, keep);
        }
    }

    /// <summary>
    /// Distanza euclidea di un punto dal segmento tra due punti.
    /// </summary>
    private double PointLineDistance(IsoPoint p, IsoPoint a, IsoPoint b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;

        // On a closed contour the first and last points coincide, so the chord has no length. The
        // distance then falls back to the distance from that single point.
        if (Math.Abs(dx) < 1e-6 && Math.Abs(dy) < 1e-6)
        {
            double adx = p.X - a.X;
            double ady = p.Y - a.Y;
            return Math.Sqrt(adx * adx + ady * ady);
        }

        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy);
        // Clamping measures to the segment, not the infinite line. Example: a(0,0), b(10,0),
        // p(15,3) gives t = 1.5, clamped to 1, so the distance is sqrt(25+9) ≈ 5.83.
        t = Math.Clamp(t, 0, 1);

        double projX = a.X + t * dx;
        double projY = a.Y + t * dy;

        double ddx = p.X - projX;
        double ddy = p.Y - projY;

        return Math.Sqrt(ddx * ddx + ddy * ddy);
    }

    /// <summary>
    /// Applica Douglas-Peucker a una polilinea aperta e riduce il risultato.
    /// </summary>
    private List<IsoPoint> SimplifyPolyline(List<IsoPoint> points, double tolerance)
    {
        // With fewer than 3 points there is nothing to drop. A copy is returned so the caller's
        // segment can be cleared safely.
        if (points.Count < 3)
            return new List<IsoPoint>(points);

        var keep = new bool[points.Count];
        keep[0] = true;
        keep[points.Count - 1] = true;

        SimplifySection(points, 0, points.Count - 1, tolerance, keep);

        var result = new List<IsoPoint>();
        for (int i = 0; i < points.Count; i++)
        {
            if (keep[i])
                result.Add(points[i]);
        }

        return result;
    }

    /// <summary>
    /// Export ISO: calcola il minimo globale di tutti i punti dei pezzi in coordinate
    /// world e trasla tutti i pezzi in modo che l'oggetto più in alto a sinistra
    /// sia esattamente a 0,0, senza margine aggiuntivo né arrotondamenti.
    /// </summary>
    private void NormalizeDocumentToZeroOrigin(IsoDocument doc)
    {
        if (doc == null || doc.Pieces.Count == 0)
            return;

        // --- 1. Raccolta di tutti i punti world del documento ---
        // Usiamo esclusivamente geometria reale (punti validi, no NaN/Inf).
        var allPoints = new List<IsoPoint>();

        foreach (var piece in doc.Pieces)
        {
            foreach (var p in piece.Contour.Where(IsValidPoint))
                allPoints.Add(new IsoPoint(p.X + piece.OffsetX, p.Y + piece.OffsetY));

            foreach (var s in piece.Segments)
            {
                allPoints.Add(new IsoPoint(s.A.X + piece.OffsetX, s.A.Y + piece.OffsetY));
                allPoints.Add(new IsoPoint(s.B.X + piece.OffsetX, s.B.Y + piece.OffsetY));
            }

            foreach (var n in piece.Notches)
            {
                allPoints.Add(new IsoPoint(n.Position.X + piece.OffsetX, n.Position.Y + piece.OffsetY));
                // EndPosition is optional. Only the start point is counted when it is null.
                if (n.EndPosition != null)
                    allPoints.Add(new IsoPoint(n.EndPosition.X + piece.OffsetX, n.EndPosition.Y + piece.OffsetY));
            }

            foreach (var h in piece.Holes)
                allPoints.Add(new IsoPoint(h.Center.X + piece.OffsetX, h.Center.Y + piece.OffsetY));

            foreach (var l in piece.Labels)
                allPoints.Add(new IsoPoint(l.Position.X + piece.OffsetX, l.Position.Y + piece.OffsetY));
        }

        // Segment, notch, hole and label points were not filtered when collected, so NaN or
        // infinite values are removed here.
        allPoints = allPoints.Where(IsValidPoint).ToList();
        if (allPoints.Count == 0)
            return;

        double minX = allPoints.Min(p => p.X);
        double minY = allPoints.Min(p => p.Y);

        // --- 2. Traslazione al vertice estremo puro ---
        // keepoutMargin = 0: l'origine ISO coincide con il minimo geometrico
        // esatto, senza distacco artificiale. Nessun arrotondamento aggiuntivo.
        const double keepoutMargin = 0.0;
        // Subtracting the minimum moves the extreme point to 0,0. Example: minX = -12.5 adds 12.5
        // to every OffsetX.
        double shiftX = minX - keepoutMargin;
        double shiftY = minY - keepoutMargin;

        foreach (var piece in doc.Pieces)
        {
            piece.OffsetX -= shiftX;
            piece.OffsetY -= shiftY;
        }

        Log($"PATCH 946 ISO EXPORT ZERO MARGIN: export normalizzato a origine 0,0 senza margine aggiuntivo | margin={keepoutMargin:0.###} mm | shift X={shiftX:0.###} Y={shiftY:0.###}");
    }
}
