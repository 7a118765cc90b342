// MainWindow.xaml.cs  (codebehind, formato .NET/WPF)

using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using System.Runtime.InteropServices;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the whole common-line cut: it clears earlier cuts, splits segments where a shared
    /// stretch begins or ends, and then disables the segments that are fully covered. Splitting has
    /// to come first. Without it, a segment that only partly overlaps another piece is never
    /// covered end to end, so it could not be disabled.
    /// </summary>
    private void ApplyCommonLineCutAll()
    {
        if (_doc is null) return;

        if (!_settings.EnableCommonLineCut)
        {
            MessageBox.Show("Taglio linee comuni disabilitato nelle opzioni.");
            return;
        }

        // The undo snapshot is taken before ClearCommonLineCuts, so undo brings back the previous
        // cut state as well as the geometry.
        SaveUndoState();

        // Prima rimettiamo tutto a posto: tutti i pezzi restano interi.
        ClearCommonLineCuts();

        // The setting is in centimetres and the comparisons are in millimetres, so 5 cm becomes 50
        // mm.
        double minLengthMm = _settings.CommonLineMinLengthCm * 10.0;
        double toleranceMm = _settings.CommonLineToleranceMm;

        // Passo 1: spezza i tratti di B allineati con A
        // nei punti in cui inizia e finisce il tratto comune.
        int insertedSplitPoints = PrepareCommonLineSplits(minLengthMm, toleranceMm);

        // Passo 2: disabilita i tratti comuni abbastanza lunghi.
        int disabledSegments = 0;

        // With j starting at i + 1, each unordered pair is visited once. DisableCommonSegments
        // only disables segments of its second argument, so a shared line stays enabled on the
        // earlier piece and is dropped from the later one.
        for (int i = 0; i < _doc.Pieces.Count; i++)
        {
            for (int j = i + 1; j < _doc.Pieces.Count; j++)
            {
                var pieceA = _doc.Pieces[i];
                var pieceB = _doc.Pieces[j];

                // Pairs for which AreSameButterflyPair holds are not cut against each other.
                if (AreSameButterflyPair(pieceA, pieceB))
                    continue;

                disabledSegments += DisableCommonSegments(pieceA, pieceB, minLengthMm, toleranceMm);
            }
        }

        Redraw();

        Log($"Taglio linee comuni: inseriti {insertedSplitPoints} punti, disattivati {disabledSegments} segmenti comuni.");
    }
    /// <summary>
    /// Walks every pair of pieces in both directions, so each piece can be split where the other
    /// piece's edge starts or ends along it. All requests are collected before any point is
    /// inserted, which keeps the segment indexes stable during collection. It reads _doc without a
    /// null check and relies on ApplyCommonLineCutAll having checked it.
    /// </summary>
    private int PrepareCommonLineSplits(double minLengthMm, double toleranceMm)
    {
        var requests = new List<SegmentSplitRequest>();

        for (int i = 0; i < _doc.Pieces.Count; i++)
        {
            for (int j = i + 1; j < _doc.Pieces.Count; j++)
            {
                var pieceA = _doc.Pieces[i];
                var pieceB = _doc.Pieces[j];

                if (AreSameButterflyPair(pieceA, pieceB))
                    continue;

                CollectCommonLineSplitRequests(pieceA, pieceB, minLengthMm, toleranceMm, requests);
                CollectCommonLineSplitRequests(pieceB, pieceA, minLengthMm, toleranceMm, requests);
            }
        }

        return ApplySegmentSplitRequests(requests, toleranceMm);
    }

    /// <summary>
    /// Adds split requests on pieceB's segments at the points where a collinear stretch shared with
    /// a pieceA segment begins and ends. Only overlaps at least minLengthMm long are used. Split
    /// points within toleranceMm of either end of the B segment are skipped, because a vertex
    /// already sits there.
    /// </summary>
    private void CollectCommonLineSplitRequests(
        IsoPiece pieceA,
        IsoPiece pieceB,
        double minLengthMm,
        double toleranceMm,
        List<SegmentSplitRequest> requests)
    {
        for (int a = 1; a < pieceA.Contour.Count; a++)
        {
            var ap = pieceA.Contour[a - 1];
            var bp = pieceA.Contour[a];

            if (!IsValidPoint(ap) || !IsValidPoint(bp))
                continue;

            // Contour points are local to the piece, so the offsets are added to compare both
            // pieces in sheet coordinates.
            var a1 = new IsoPoint(ap.X + pieceA.OffsetX, ap.Y + pieceA.OffsetY);
            var a2 = new IsoPoint(bp.X + pieceA.OffsetX, bp.Y + pieceA.OffsetY);

            for (int c = 1; c < pieceB.Contour.Count; c++)
            {
                var cp = pieceB.Contour[c - 1];
                var dp = pieceB.Contour[c];

                if (!IsValidPoint(cp) || !IsValidPoint(dp))
                    continue;

                var b1 = new IsoPoint(cp.X + pieceB.OffsetX, cp.Y + pieceB.OffsetY);
                var b2 = new IsoPoint(dp.X + pieceB.OffsetX, dp.Y + pieceB.OffsetY);

                if (!TryGetCommonLineMatch(
                        a1,
                        a2,
                        b1,
                        b2,
                        toleranceMm,
                        out double startOnB,
                        out double endOnB,
                        out double overlapLength))
                {
                    continue;
                }

                // overlapLength is measured along the A segment's direction, clamped to both
                // segments.
                if (overlapLength < minLengthMm)
                    continue;

                double bLength = Distance(
                    new Point(b1.X, b1.Y),
                    new Point(b2.X, b2.Y));

                // Segment k runs from Contour[k] to Contour[k + 1], so the segment ending at point
                // c has index c - 1.
                int segmentIndex = c - 1;

                // Example: with bLength 100 and tolerance 0.5, startOnB 30 adds a request, while
                // startOnB 0.2 or 99.7 adds none.
                if (startOnB > toleranceMm &&
                    startOnB < bLength - toleranceMm)
                {
                    requests.Add(new SegmentSplitRequest
                    {
                        Piece = pieceB,
                        SegmentIndex = segmentIndex,
                        DistanceOnSegment = startOnB
                    });
                }

                if (endOnB > toleranceMm &&
                    endOnB < bLength - toleranceMm)
                {
                    requests.Add(new SegmentSplitRequest
                    {
                        Piece = pieceB,
                        SegmentIndex = segmentIndex,
                        DistanceOnSegment = endOnB
                    });
                }
            }
        }
    }

    /// <summary>
    /// Groups the requests by piece and segment and inserts the new contour points. It returns how
    /// many points were inserted.
    /// </summary>
    private int ApplySegmentSplitRequests(
        List<SegmentSplitRequest> requests,
        double toleranceMm)
    {
        int inserted = 0;

        // Groups are processed from the highest segment index down. Inserting points into a later
        // segment then never shifts the index of an earlier segment of the same piece that is
        // still waiting.
        foreach (var group in requests
            .GroupBy(r => new { r.Piece, r.SegmentIndex })
            .OrderByDescending(g => g.Key.SegmentIndex)
            .ToList())
        {
            var piece = group.Key.Piece;
            int segmentIndex = group.Key.SegmentIndex;

            if (segmentIndex < 0 || segmentIndex + 1 >= piece.Contour.Count)
                continue;

            // p1 and p2 are read once, before any insertion, so every distance in the group stays
            // measured from the segment's original start point.
            var p1 = piece.Contour[segmentIndex];
            var p2 = piece.Contour[segmentIndex + 1];

            if (!IsValidPoint(p1) || !IsValidPoint(p2))
                continue;

            double segmentLength = Distance(
                new Point(p1.X, p1.Y),
                new Point(p2.X, p2.Y));

            // Rounding to four decimals merges requests that differ only by floating-point noise.
            // Distances near the ends are filtered again because requests from different pairs may
            // land there.
            var distances = group
                .Select(r => r.DistanceOnSegment)
                .Where(d => d > toleranceMm && d < segmentLength - toleranceMm)
                .DistinctBy(d => Math.Round(d, 4))
                .OrderByDescending(d => d)
                .ToList();

            // Each point is inserted at segmentIndex + 1, so processing distances from largest to
            // smallest leaves them in order. For example, 70 and then 30 gives p1, 30, 70, p2.
            foreach (double distance in distances)
            {
                var inserted_point = PointOnSegment(p1, p2, distance);

                piece.Contour.Insert(
                    segmentIndex + 1,
                    inserted_point);

                // Each insertion adds one segment to the piece, so the indexes stored on the piece
                // must move after every single insert.
                ShiftDisabledIndexesAfterInsert(
                    piece,
                    segmentIndex);

                inserted++;
            }
        }

        return inserted;
    }

    /// <summary>
    /// Keeps per-segment data aligned after one point is inserted at index insertedAfterSegment +
    /// 1. That insert splits segment k = insertedAfterSegment into segments k and k + 1.
    /// </summary>
    private void ShiftDisabledIndexesAfterInsert(
        IsoPiece piece,
        int insertedAfterSegment)
    {
        var shifted = new List<int>();

        foreach (int disabled in piece.DisabledSegmentIndexes)
        {
            // Indexes up to k keep their value and later ones move up by one. Example: disabled
            // {2, 5} with an insert after segment 2 becomes {2, 3, 6}.
            if (disabled <= insertedAfterSegment)
                shifted.Add(disabled);
            else
                shifted.Add(disabled + 1);

            // If the split segment was disabled, both of its halves stay disabled.
            if (disabled == insertedAfterSegment)
                shifted.Add(disabled + 1);
        }

        piece.DisabledSegmentIndexes = shifted;
        ShiftSegmentIndexesAfterInsert(piece.ReversedSegmentIndexes, insertedAfterSegment + 1);

        // Point indexes above k move up by one, because the new point takes index k + 1.
        if (piece.StartPointIndex > insertedAfterSegment)
            piece.StartPointIndex++;
    }

    private void ApplyCommonLineCut_Click(object sender, RoutedEventArgs e)
    {
        ApplyCommonLineCutAll();
    }
    /// <summary>
    /// Disables each pieceB segment that lies along a still-enabled pieceA segment for at least
    /// minLengthMm and is covered by it end to end. Each disabled index is also recorded in
    /// CommonLineDisabledSegmentIndexes, so ClearCommonLineCuts can later re-enable only these. It
    /// returns the number of segments disabled.
    /// </summary>
    private int DisableCommonSegments(
    IsoPiece pieceA,
    IsoPiece pieceB,
    double minLengthMm,
    double toleranceMm)
    {
        int disabled = 0;

        for (int a = 1; a < pieceA.Contour.Count; a++)
        {
            var ap = pieceA.Contour[a - 1];
            var bp = pieceA.Contour[a];

            if (!IsValidPoint(ap) || !IsValidPoint(bp))
                continue;

            var a1 = new IsoPoint(ap.X + pieceA.OffsetX, ap.Y + pieceA.OffsetY);
            var a2 = new IsoPoint(bp.X + pieceA.OffsetX, bp.Y + pieceA.OffsetY);

            int indexA = a - 1;

            // A segment that is already disabled is not used to disable others. Otherwise B's edge
            // could be dropped in favour of an edge that is itself not cut.
            if (pieceA.DisabledSegmentIndexes.Contains(indexA))
                continue;

            for (int b = 1; b < pieceB.Contour.Count; b++)
            {
                var cp = pieceB.Contour[b - 1];
                var dp = pieceB.Contour[b];

                if (!IsValidPoint(cp) || !IsValidPoint(dp))
                    continue;

                var b1 = new IsoPoint(cp.X + pieceB.OffsetX, cp.Y + pieceB.OffsetY);
                var b2 = new IsoPoint(dp.X + pieceB.OffsetX, dp.Y + pieceB.OffsetY);

                int indexB = b - 1;
                bool aHasNotches = SegmentHasNotches(pieceA, indexA, toleranceMm);
                bool bHasNotches = SegmentHasNotches(pieceB, indexB, toleranceMm);

                // Segments with a notch on them are kept on both pieces.
                if (aHasNotches || bHasNotches)
                    continue;

                if (pieceB.DisabledSegmentIndexes.Contains(indexB))
                    continue;

                if (!TryGetCommonLineMatch(
                        a1,
                        a2,
                        b1,
                        b2,
                        toleranceMm,
                        out double startOnB,
                        out double endOnB,
                        out double overlapLength))
                {
                    continue;
                }

                if (overlapLength < minLengthMm)
                    continue;

                double bLength = Distance(
                    new System.Windows.Point(b1.X, b1.Y),
                    new System.Windows.Point(b2.X, b2.Y));

                // Example: with bLength 80 and tolerance 0.5, startOnB 0.3 with endOnB 79.8 counts
                // as full coverage, while endOnB 60 does not.
                bool fullOtherSegment =
                    startOnB <= toleranceMm &&
                    endOnB >= bLength - toleranceMm;

                // Disabilitiamo il tratto B solo se coperto per intero.

                if (fullOtherSegment &&
                    !pieceB.DisabledSegmentIndexes.Contains(indexB))
                {
                    pieceB.DisabledSegmentIndexes.Add(indexB);

                    if (!pieceB.CommonLineDisabledSegmentIndexes.Contains(indexB))
                        pieceB.CommonLineDisabledSegmentIndexes.Add(indexB);

                    disabled++;
                }
            }
        }

        return disabled;
    }
    /// <summary>
    /// Returns true when any notch position lies within toleranceMm of the given segment. It
    /// returns false when there are no notches, the index has no following point, or an endpoint is
    /// invalid. The same offset is added to the notch and the segment, so the test is effectively
    /// done in local coordinates.
    /// </summary>
    private bool SegmentHasNotches(
    IsoPiece piece,
    int segmentIndex,
    double toleranceMm)
    {
        if (piece.Notches is null || piece.Notches.Count == 0)
            return false;

        if (segmentIndex < 0 || segmentIndex + 1 >= piece.Contour.Count)
            return false;

        var p1 = piece.Contour[segmentIndex];
        var p2 = piece.Contour[segmentIndex + 1];

        if (!IsValidPoint(p1) || !IsValidPoint(p2))
            return false;

        var start = new Point(
            p1.X + piece.OffsetX,
            p1.Y + piece.OffsetY);

        var end = new Point(
            p2.X + piece.OffsetX,
            p2.Y + piece.OffsetY);

        foreach (var notch in piece.Notches)
        {
            var np = new Point(
                notch.Position.X + piece.OffsetX,
                notch.Position.Y + piece.OffsetY);

            if (DistancePointToSegment(np, start, end) <= toleranceMm)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces segment p1→p2 with p1→newStart→newEnd→p2 and marks the middle part,
    /// newStart→newEnd, as disabled. Both distances are measured from p1.
    /// </summary>
    private void SplitSegmentAndDisableMiddle(
        IsoPiece piece,
        int segmentIndex,
        double startOnSegment,
        double endOnSegment)
    {
        int p1Index = segmentIndex;
        int p2Index = segmentIndex + 1;

        if (p1Index < 0 || p2Index >= piece.Contour.Count)
            return;

        var p1 = piece.Contour[p1Index];
        var p2 = piece.Contour[p2Index];

        if (!IsValidPoint(p1) || !IsValidPoint(p2))
            return;

        var newStart = PointOnSegment(p1, p2, startOnSegment);
        var newEnd = PointOnSegment(p1, p2, endOnSegment);

        // Sostituiamo il segmento A originale con:
        // A inizio -> newStart
        // newStart -> newEnd
        // newEnd -> B fine
        piece.Contour.RemoveAt(p2Index);

        piece.Contour.Insert(p2Index, p2);
        piece.Contour.Insert(p2Index, newEnd);
        piece.Contour.Insert(p2Index, newStart);

        // Il tratto centrale è quello tra newStart e newEnd,
        // quindi corrisponde a segmentIndex + 1.
        var updatedDisabled = new List<int>();

        // Indexes before segmentIndex keep their value and the rest move up by two, matching the
        // two inserted points.
        foreach (int disabled in piece.DisabledSegmentIndexes)
        {
            if (disabled < segmentIndex)
                updatedDisabled.Add(disabled);
            else
                updatedDisabled.Add(disabled + 2);
        }

        updatedDisabled.Add(segmentIndex + 1);

        piece.DisabledSegmentIndexes = updatedDisabled;
    }

    /// <summary>
    /// Tests whether two segments are parallel and touching within toleranceMm, and how far they
    /// overlap. commonLength is measured along a1→a2. startOnB and endOnB are the overlap's
    /// distances from b1 along b1→b2, clamped to the B segment. Example: A (0,0)→(100,0) and B
    /// (120,0.2)→(40,0.2) give an overlap of 60, startOnB 20 and endOnB 80, which are x = 100 and x
    /// = 40.
    /// </summary>
    private bool TryGetCommonLineMatch(
        IsoPoint a1,
        IsoPoint a2,
        IsoPoint b1,
        IsoPoint b2,
        double toleranceMm,
        out double startOnB,
        out double endOnB,
        out double commonLength)
    {
        startOnB = 0;
        endOnB = 0;
        commonLength = 0;

        double ax = a2.X - a1.X;
        double ay = a2.Y - a1.Y;

        double bx = b2.X - b1.X;
        double by = b2.Y - b1.Y;

        double la = Math.Sqrt(ax * ax + ay * ay);
        double lb = Math.Sqrt(bx * bx + by * by);

        // Segments shorter than 0.001 are rejected; this also keeps the later divisions by la and
        // lb away from zero.
        if (la < 0.001 || lb < 0.001)
            return false;

        // Devono essere paralleli:
        double cross = Math.Abs(ax * by - ay * bx) / (la * lb);

        if (cross > 0.01)
            return false;

        // Devono essere vicini tra loro:
        double d1 = DistancePointToSegment(
            new Point(b1.X, b1.Y),
            new Point(a1.X, a1.Y),
            new Point(a2.X, a2.Y));

        double d2 = DistancePointToSegment(
            new Point(b2.X, b2.Y),
            new Point(a1.X, a1.Y),
            new Point(a2.X, a2.Y));

        double d3 = DistancePointToSegment(
            new Point(a1.X, a1.Y),
            new Point(b1.X, b1.Y),
            new Point(b2.X, b2.Y));

        double d4 = DistancePointToSegment(
            new Point(a2.X, a2.Y),
            new Point(b1.X, b1.Y),
            new Point(b2.X, b2.Y));

        // The segments count as close when at least one endpoint lies within tolerance of the
        // other segment.
        if (d1 > toleranceMm &&
            d2 > toleranceMm &&
            d3 > toleranceMm &&
            d4 > toleranceMm)
        {
            return false;
        }

        // Proietta B sulla direzione di A.
        double ux = ax / la;
        double uy = ay / la;

        // t1 and t2 are B's endpoints projected onto A's axis. Clamping them to 0..la keeps only
        // the part that lies within A.
        double t1 =
            (b1.X - a1.X) * ux +
            (b1.Y - a1.Y) * uy;

        double t2 =
            (b2.X - a1.X) * ux +
            (b2.Y - a1.Y) * uy;

        double commonStart = Math.Max(
            0,
            Math.Min(t1, t2));

        double commonEnd = Math.Min(
            la,
            Math.Max(t1, t2));

        commonLength = Math.Max(
            0,
            commonEnd - commonStart);

        // A stretch no longer than the tolerance is treated as a shared corner, not as a shared
        // line.
        if (commonLength <= toleranceMm)
            return false;

        // Ora calcolo i punti comuni veri su A.
        var pA1 = new Point(
            a1.X + ux * commonStart,
            a1.Y + uy * commonStart);

        var pA2 = new Point(
            a1.X + ux * commonEnd,
            a1.Y + uy * commonEnd);

        // Li riporto sulla parametrizzazione di B.
        double ux2 = bx / lb;
        double uy2 = by / lb;

        // The overlap endpoints on A are projected onto B's unit direction. Taking the min and max
        // afterwards handles segments that run in opposite directions.
        double p1Param =
            (pA1.X - b1.X) * ux2 +
            (pA1.Y - b1.Y) * uy2;

        double p2Param =
            (pA2.X - b1.X) * ux2 +
            (pA2.Y - b1.Y) * uy2;

        startOnB = Math.Min(p1Param, p2Param);
        endOnB = Math.Max(p1Param, p2Param);

        startOnB = Math.Max(0, startOnB);
        endOnB = Math.Min(lb, endOnB);

        return true;
    }

    /// <summary>
    /// Re-enables only the segments recorded by the common-line cut, so segments disabled in other
    /// ways stay disabled. Contour points inserted by earlier splits stay in place. It returns true
    /// if any piece had recorded cuts.
    /// </summary>
    private bool ClearCommonLineCuts()
    {
        if (_doc is null)
            return false;

        bool changed = false;

        foreach (var piece in _doc.Pieces)
        {
            if (piece.CommonLineDisabledSegmentIndexes.Count > 0)
                changed = true;

            foreach (int idx in piece.CommonLineDisabledSegmentIndexes)
            {
                // List.Remove drops only the first matching occurrence of the index.
                piece.DisabledSegmentIndexes.Remove(idx);
            }

            piece.CommonLineDisabledSegmentIndexes.Clear();
        }

        if (changed)
        {
            Log("Taglio linee comuni: linee comuni precedenti ripristinate.");
        }

        return changed;
    }
    /// <summary>
    /// Moving a piece makes the previous overlaps invalid, so the cuts are cleared; they are not
    /// applied again here.
    /// </summary>
    private void OnPiecePlacementChanged()
    {
        ClearCommonLineCuts();
        Redraw();
    }
    /// <summary>
    /// Duplicates the selected piece as a deep copy with a new unique name. The copy is offset by
    /// DuplicatePieceOffsetMm on both axes, so it does not sit exactly on top of the source. It is
    /// unlocked, placed right after the source in the list and selected, and collisions are then
    /// recomputed for all pieces.
    /// </summary>
    private void DuplicateSelectedPiece_Click(object sender, RoutedEventArgs e)
    {
        if (_doc is null || _selectedPiece is null)
        {
            Log(LocalizationService.T("Nessun pezzo selezionato da duplicare."));
            return;
        }

        SaveUndoState();

        var source = _selectedPiece;
        var copy = ClonePieceForDuplicate(source);

        copy.Name = CreateUniqueDuplicatePieceName(source.Name);
        copy.OffsetX += DuplicatePieceOffsetMm;
        copy.OffsetY += DuplicatePieceOffsetMm;
        copy.Locked = false;
        // HasCollision is reset here and then set again by UpdateAllCollisions for the new
        // position.
        copy.HasCollision = false;

        int sourceIndex = _doc.Pieces.IndexOf(source);

        // Both branches place the copy right after the source when the source is found. A source
        // that is not in the list sends the copy to the end.
        if (sourceIndex >= 0 && sourceIndex < _doc.Pieces.Count - 1)
            _doc.Pieces.Insert(sourceIndex + 1, copy);
        else
            _doc.Pieces.Add(copy);

        _selectedPiece = copy;
        _selectedEntity = copy;

        // Setting ItemsSource to null before reassigning the same list makes the ListBox rebuild
        // its items.
        PiecesList.ItemsSource = null;
        PiecesList.ItemsSource = _doc.Pieces;
        PiecesList.SelectedItem = copy;
        PiecesList.ScrollIntoView(copy);

        UpdateAllCollisions();
        Redraw();

        Log($"{LocalizationService.T("Pezzo duplicato")}: {source.Name} -> {copy.Name}");
    }
    /// <summary>
    /// Builds a copy that shares no contour points or index lists with the source. A non-empty
    /// butterfly group id is replaced with a fresh "COPY-" identifier, so the copy does not share
    /// the source's group. An empty id stays empty.
    /// </summary>
    private IsoPiece ClonePieceForDuplicate(IsoPiece source)
    {
        var copy = new IsoPiece
        {
            Name = source.Name,
            OffsetX = source.OffsetX,
            OffsetY = source.OffsetY,
            StartPointIndex = source.StartPointIndex,
            Locked = source.Locked,
            HasCollision = source.HasCollision,

            ButterflyCutEnabled = source.ButterflyCutEnabled,
            SymmetryAxisX = source.SymmetryAxisX,
            SymmetryAxisY = source.SymmetryAxisY,
            IsButterflySplit = source.IsButterflySplit,
            ButterflyGroupId = string.IsNullOrWhiteSpace(source.ButterflyGroupId)
                ? string.Empty
                : $"COPY-{Guid.NewGuid():N}",
            ButterflyAxisStart = source.ButterflyAxisStart is null
                ? null
                : new IsoPoint(source.ButterflyAxisStart.X, source.ButterflyAxisStart.Y),
            ButterflyAxisEnd = source.ButterflyAxisEnd is null
                ? null
                : new IsoPoint(source.ButterflyAxisEnd.X, source.ButterflyAxisEnd.Y)
        };

        foreach (var point in source.Contour)
            copy.Contour.Add(new IsoPoint(point.X, point.Y));

        foreach (var segment in source.Segments)
            copy.Segments.Add(CloneNestSegment(segment));

        foreach (var notch in source.Notches)
            copy.Notches.Add(CloneNotch(notch));

        foreach (var hole in source.Holes)
            copy.Holes.Add(CloneHole(hole));

        foreach (var label in source.Labels)
            copy.Labels.Add(CloneNestLabel(label));

        // The index lists are copied as they are, because they refer to the copy's identical
        // contour. This lets ClearCommonLineCuts also restore the copy's common-line cuts.
        copy.DisabledSegmentIndexes = source.DisabledSegmentIndexes.ToList();
        copy.CommonLineDisabledSegmentIndexes = source.CommonLineDisabledSegmentIndexes.ToList();
        copy.ReversedSegmentIndexes = source.ReversedSegmentIndexes.ToList();
        copy.ButterflyFoldLine = source.ButterflyFoldLine
            .Select(p => new IsoPoint(p.X, p.Y))
            .ToList();
        copy.OriginalContour = source.OriginalContour
            .Select(p => new IsoPoint(p.X, p.Y))
            .ToList();

        return copy;
    }

    /// <summary>
    /// Returns "&lt;name&gt; copia", or "&lt;name&gt; copia 2", "copia 3" and so on, using the
    /// first name that no piece already has. Names are compared ignoring case. Example: if "Front
    /// copia" exists, the result is "Front copia 2". A blank source name is replaced with "Piece".
    /// </summary>
    private string CreateUniqueDuplicatePieceName(string sourceName)
    {
        if (_doc is null)
            return sourceName + " copia";

        string baseName = string.IsNullOrWhiteSpace(sourceName) ? "Piece" : sourceName.Trim();
        string candidate = baseName + " copia";

        bool Exists(string name) => _doc.Pieces.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (!Exists(candidate))
            return candidate;

        int index = 2;
        while (true)
        {
            candidate = $"{baseName} copia {index}";
            if (!Exists(candidate))
                return candidate;
            index++;
        }
    }
    /// <summary>
    /// Exports the document to an ISO/GBR file. The steps are the licence and demo checks, a
    /// confirmation when parked pieces exist, a save dialog, resolving the export unit and
    /// validating. The export then works on a copy of the document that has parked pieces removed,
    /// is moved to a zero origin and has its HPGL lines retyped. Exporter options come from the
    /// settings, and the folder and scale are stored only after a successful save.
    /// </summary>
    private void ExportIso_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureExportAllowed()) return;

        if (LicenseService.Current.IsDemo)
        {
            MessageBox.Show(
                "Versione DEMO.\n\nL'esportazione ISO è disabilitata.\nAttiva il software per esportare.",
                "PriveVia DEMO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (_doc is null) return;

        if (_parkingShelfPieces.Count > 0)
        {
            var parkingAnswer = MessageBox.Show(
                string.Format(
                    LocalizationService.T("Ci sono {0} pezzi nel pannello appoggio. I pezzi in appoggio non verranno esportati. Vuoi continuare comunque?"),
                    _parkingShelfPieces.Count),
                LocalizationService.T("Esporta ISO"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (parkingAnswer != MessageBoxResult.Yes)
                return;
        }

        // This name is used when FileText is empty; otherwise the base name of FileText plus
        // "-ICM.gbr" replaces it.
        string proposedSaveName = "export_meltelor_obmelio-ICM.gbr";

        if (!string.IsNullOrWhiteSpace(FileText.Text))
        {
            string baseName = Path.GetFileNameWithoutExtension(FileText.Text);

            if (!string.IsNullOrWhiteSpace(baseName))
            {
                proposedSaveName =
                    baseName +
                    "-ICM.gbr";
            }
        }

        var dlg = new SaveFileDialog
        {
            Filter = "GBR|*.gbr|ISO|*.iso|NC|*.nc|Tutti i file|*.*",
            FileName = proposedSaveName,
            DefaultExt = ".gbr",
            FilterIndex = 1,
            AddExtension = true,
            InitialDirectory = Directory.Exists(_settings.LastSavePath)
                ? _settings.LastSavePath
                : ""
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // TryResolveIsoExportUnitMm945 writes the _exportScale field; a false result ends the
            // export without saving.
            if (!TryResolveIsoExportUnitMm945(out _exportScale))
                return;

            if (!ValidateDocumentBeforeExport())
                return;

            // The steps that follow change the copy returned by CloneDocument, not _doc.
            var docToExport = CloneDocument(_doc);
            RemoveParkingShelfPiecesFromExport(docToExport);
            NormalizeDocumentToZeroOrigin(docToExport);
            int hpglManualIsoLines1016K = PrepareHpglManualIsoExportLines1016K(docToExport);

            if (hpglManualIsoLines1016K > 0)
                Log($"PATCH 1016K HPGL ISO MANUAL EXPORT: preparati {hpglManualIsoLines1016K} segmenti HPGL marcati per export ISO.");

            _exporter.ExportPenD1D2 = _settings.ExportPenD1D2;
            _exporter.ExportLabelsM31 = _settings.ExportLabelsM31;
            _exporter.M31ExportFormat = _settings.M31ExportFormat;
            _exporter.ExportSlitNotchesM19 = _settings.ExportSlitNotchesM19;
            _exporter.ExportHolesMode = _settings.ExportHolesMode;
            _exporter.CutOrderStartCorner = _settings.CutOrderStartCorner;

            var exportBounds = GetExportBounds945(docToExport);

            // The raw size is the size in mm divided by the mm-per-unit scale. For example, 1500
            // mm at 0.025 mm per unit gives 60000 units; empty bounds give 0.
            double exportRawWidth = exportBounds.IsEmpty
                ? 0.0
                : exportBounds.Width / _exportScale;

            double exportRawHeight = exportBounds.IsEmpty
                ? 0.0
                : exportBounds.Height / _exportScale;

            _exporter.Save(
                docToExport,
                dlg.FileName,
                _exportScale);

            if (hpglManualIsoLines1016K > 0)
                Log($"PATCH 1016K HPGL ISO MANUAL EXPORT: scritti={_exporter.LastManualHpglIsoSegmentsWritten1016K}, interniTotali={_exporter.LastInternalPenSegmentsWritten1016K}, opzioneD1D2={_settings.ExportPenD1D2}.");

            // The last path and scale are stored only after Save returns without an exception.
            _settings.LastSavePath = Path.GetDirectoryName(dlg.FileName) ?? "";
            _settings.DefaultExportScale = _exportScale;
            _settings.Save();

            Log(
                $"PATCH 946 ISO EXPORT ZERO MARGIN: esportato {dlg.FileName} | " +
                $"unità={_exportScale:0.########} mm/unità-file | formula RAW=mm/unità, nessun x10 G71 | " +
                $"margin=0 mm | bounds≈{exportBounds.Width:0.#}x{exportBounds.Height:0.#} mm " +
                $"=> raw≈{exportRawWidth:0}x{exportRawHeight:0} unità.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Errore export ISO", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Marks each HPGL internal line that qualifies for ISO export as an InternalMark. It adds two
    /// markers to each line's OriginalLine, which the exporter's manual-line counters are logged
    /// against. Disabled lines, grainlines and lines with an invalid endpoint are skipped. It
    /// returns how many segments were changed.
    /// </summary>
    private int PrepareHpglManualIsoExportLines1016K(IsoDocument doc)
    {
        if (doc?.Pieces is null || doc.Pieces.Count == 0)
            return 0;

        int changed = 0;

        foreach (var piece in doc.Pieces)
        {
            if (piece?.Segments is null || piece.Segments.Count == 0)
                continue;

            foreach (var segment in piece.Segments)
            {
                if (segment is null)
                    continue;

                if (!IsHpglExportIsoInternalLine1016E(segment))
                    continue;

                if (IsHpglDisabledInternalLine1016D(segment))
                    continue;

                if (IsHpglGrainlineSegment1015Z(segment))
                    continue;

                if (!IsValidPoint(segment.A) || !IsValidPoint(segment.B))
                    continue;

                segment.Type = IsoEntityType.InternalMark;
                segment.OriginalLine = AddHpglMarker1016D(segment.OriginalLine, "HPGL_INTERNAL_EXPORT_ISO_1016E");
                segment.OriginalLine = AddHpglMarker1016D(segment.OriginalLine, "ISO_MANUAL_CUT_1016K");
                changed++;
            }
        }

        return changed;
    }

    /// <summary>
    /// Builds the label for the "same as import" scale option. It uses the import scale if
    /// positive, otherwise the default export scale, otherwise 0.1. InvariantCulture keeps a dot as
    /// the decimal separator, so 0.025 shows as "(0.025)" in any locale.
    /// </summary>
    private string GetSameAsImportExportText945()
    {
        double imported =
            _importScale > 0
                ? _importScale
                : _settings.DefaultExportScale;

        if (imported <= 0)
            imported = 0.1;

        // Scala fissa: unità file = mm / scala.
        // NON viene adattata alle misure del pezzo.
        return "Stessa scala import (" +
               imported.ToString(
                   "0.########",
                   System.Globalization.CultureInfo.InvariantCulture) +
               ")";
    }
}
