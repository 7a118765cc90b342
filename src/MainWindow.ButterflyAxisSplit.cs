/*
 * Splits a piece's closed contour along one vertical or horizontal axis line into two open half
 * contours, A and B, that share a fold line, then puts both halves in the document where the
 * original piece was. SplitPieceByButterflyAxis drives the work in this order: it lists the
 * indices of the valid contour points, finds where that closed loop crosses the axis and picks two
 * crossings, inserts them into the contour, and walks the loop both ways between them to get two
 * paths. Each path is cleaned, and a path lying on the axis is rebuilt as a mirror of the other;
 * otherwise the two must pass a mirror test. It then builds the halves, shares out holes, inner
 * lines, labels and notches, and updates the list and selection. A snapshot of the contour is
 * restored on every failure exit after it is taken; block positions are indices into the list of
 * valid points, not contour indices, so the block is rebuilt after points are inserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PriveVia.Models;
using Microsoft.Win32;

namespace PriveVia
{
    public partial class MainWindow
    {
        // Helpers richiesti dal chiamante (tipo ritorno fisso)
        private bool TryProjectPointOnSegment(Point p, IsoPoint a, IsoPoint b, out IsoPoint projected, out double distance)
        {
            // Projects p onto segment a-b with the parameter clamped to [0,1], so the result is
            // the nearest point of the segment, not of the infinite line, and the method returns
            // true on every path.
            projected = new IsoPoint();
            distance = double.MaxValue;

            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // A segment shorter than about 0.001 counts as a single point, which also keeps the
            // division below from dividing by zero.
            if (lenSq < 0.000001)
            {
                projected = new IsoPoint(a.X, a.Y);
                distance = DistancePointToPoint(p, a);
                return true;
            }

            // Example: a=(0,0), b=(10,0), p=(15,3) gives t=1.5, clamped to 1, so projected=(10,0)
            // and distance=sqrt(25+9)≈5.83.
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            t = Math.Clamp(t, 0.0, 1.0);
            projected = new IsoPoint(a.X + t * dx, a.Y + t * dy);
            distance = DistancePointToPoint(p, projected);
            return true;
        }

        private double DistancePointToPoint(Point p, IsoPoint iso)
        {
            // Plain Euclidean distance between a WPF Point and an IsoPoint.
            double dx = p.X - iso.X;
            double dy = p.Y - iso.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private void UpdateSegmentIndexesAfterInsert(IsoPiece piece, int insertedIndex)
        {
            // Renumbers per-segment flags after a contour point is inserted at insertedIndex:
            // every flagged index at or after it moves up one.
            if (piece == null) return;
            List<int> newDisabled = new();
            foreach (int idx in piece.DisabledSegmentIndexes)
            {
                newDisabled.Add(idx >= insertedIndex ? idx + 1 : idx);
                // The segment ending at the inserted point was split in two, so a flag on it is
                // copied to the new second half. Example: disabled {2,5} with an insert at 3
                // becomes {2,3,6}.
                if (idx == insertedIndex - 1) newDisabled.Add(insertedIndex);
            }
            piece.DisabledSegmentIndexes = newDisabled;

            // The reversed list is null-checked before use; the disabled list is iterated without
            // a check.
            if (piece.ReversedSegmentIndexes != null)
            {
                List<int> newRev = new();
                foreach (int idx in piece.ReversedSegmentIndexes)
                {
                    newRev.Add(idx >= insertedIndex ? idx + 1 : idx);
                    if (idx == insertedIndex - 1) newRev.Add(insertedIndex);
                }
                piece.ReversedSegmentIndexes = newRev;
            }
        }

        // FARFALLA ASSE: divide il pezzo rispetto a una singola linea verticale/orizzontale, senza flip.
        // Logica: intersezione reale contorno/asse -> 2 path aperti -> mirror dimostrato -> A/B + fold line.
        // ============================================================
        // Divide un pezzo rispetto a una linea verticale/orizzontale.
        // Non usa mai la chiusura automatica A/B come percorso di taglio.
        // Il percorso valido è solo: intersezione reale -> inizio -> perimetro reale -> fine -> mirror.
        // ============================================================
        private bool SplitPieceByButterflyAxis(IsoPiece piece, bool vertical, double axis)
        {
            // Returns false without changing anything when there is no document or piece; every
            // later failure restores the contour first.
            if (_doc == null || piece == null) return false;

            // A deep copy of every point, so RestoreOriginalContour can undo the in-place inserts
            // made by InsertAxisCrossingPoints.
            var originalContour = piece.Contour.Select(p => new IsoPoint(p.X, p.Y)).ToList();

            void RestoreOriginalContour()
            {
                piece.Contour.Clear();
                foreach (var p in originalContour)
                    piece.Contour.Add(new IsoPoint(p.X, p.Y));
            }

            // Contour positions of the valid points only; all crossing positions below are indices
            // into this list.
            var block = GetButterflyContourBlock(piece);
            
            // LOG COMPLETO DEL CONTOUR PRIMA DI QUALSIASI OPERAZIONE
            LogButterflyDiagnostic($"--- CONTOUR COMPLETO {piece.Name} ---");
            LogButterflyDiagnostic($"Contour.Count = {piece.Contour.Count}");
            for (int i = 0; i < piece.Contour.Count; i++)
            {
                var p = piece.Contour[i];
                LogButterflyDiagnostic($"Contour[{i}] X={p.X:0.###} Y={p.Y:0.###} valid={IsValidPoint(p)}");
            }
            
            LogButterflyDiagnostic($"--- BLOCK USATO {piece.Name} ---");
            LogButterflyDiagnostic($"block.Count = {block.Count}");
            for (int i = 0; i < block.Count; i++)
            {
                int idx = block[i];
                var p = piece.Contour[idx];
                LogButterflyDiagnostic($"block[{i}] idx={idx} X={p.X:0.###} Y={p.Y:0.###}");
            }
            
            // Needs at least six valid points before searching, which is stricter than the four
            // that TrySelectBestButterflyCrossingPair asks for.
            if (block.Count < 6)
            {
                RestoreOriginalContour();
                LogButterflyDiagnostic($"Farfalla fallita: {piece.Name} - contorno troppo piccolo");
                return false;
            }

            // 1. INTERSEZIONE REALE CONTORNO/ASSE
            var crossings = FindAxisContourCrossings(piece, block, vertical, axis);
            // A closed loop that touches or crosses the axis gives at least two crossings after
            // de-duplication; fewer means the axis misses the piece.
            if (crossings.Count < 2)
            {
                RestoreOriginalContour();
                LogButterflyDiagnostic($"Farfalla fallita: {piece.Name} - meno di 2 incroci con l'asse");
                return false;
            }

            // Chooses the two crossings that become the fold line's ends.
            if (!TrySelectBestButterflyCrossingPair(block, crossings, out AxisCrossing c1, out AxisCrossing c2))
            {
                RestoreOriginalContour();
                LogButterflyDiagnostic($"Farfalla fallita: impossibile selezionare coppia di crossing valida");
                return false;
            }

            // 2. INSERISCI I DUE PUNTI SUL CONTORNO
            if (!InsertAxisCrossingPoints(piece, block, c1, c2, out int startIndex, out int endIndex,
                                           out IsoPoint commonStart, out IsoPoint commonEnd))
            {
                // The inserts may already have changed the contour, so it is restored before
                // failing.
                RestoreOriginalContour();
                return false;
            }

            // 3. RIPRENDI LE POSIZIONI NEL BLOCK DEL CONTORNO VALIDO
            var contourBlock = GetButterflyContourBlock(piece);
            // The inserts moved later contour indices up, so the block is rebuilt and the new
            // contour indices are mapped back to positions in it.
            int startPos = contourBlock.IndexOf(startIndex);
            int endPos = contourBlock.IndexOf(endIndex);
            
            LogButterflyDiagnostic($"Farfalla indici: startIndex={startIndex} endIndex={endIndex} startPos={startPos} endPos={endPos} blockCount={contourBlock.Count}");
            for (int i = 0; i < contourBlock.Count; i++)
            {
                int idx = contourBlock[i];
                var p = piece.Contour[idx];
                LogButterflyDiagnostic($"  block[{i}] idx={idx} X={p.X:0.###} Y={p.Y:0.###}");
            }
            
            // A position of -1 means an index points to no valid contour point, which can happen
            // when the inserts were skipped.
            if (startPos < 0 || endPos < 0)
            {
                RestoreOriginalContour();
                return false;
            }

            // 4. COSTRUISCI DUE PATH ESCLUSIVI
            var pathA = BuildButterflyPathByPositions(piece, contourBlock, startPos, endPos, 1);
            // Both walks start at startPos and stop at endPos, one forward and one backward, so
            // each holds both crossing points and each contour point lies on one side only.
            var pathB = BuildButterflyPathByPositions(piece, contourBlock, startPos, endPos, -1);

            // 5. RIMUOVI PUNTI NON VALIDI E DUPLICATI
            NormalizeOpenButterflyPath(pathA);
            NormalizeOpenButterflyPath(pathB);
            
            RemoveAxisClosureSegment(pathA, vertical, axis);
            RemoveAxisClosureSegment(pathB, vertical, axis);

            // --- LOGICA UNIVERSALE HALF-PIECE ---
            bool aIsAxisOnly = IsButterflyAxisOnlyPath(pathA, vertical, axis);
            // A path counts as axis-only when it stays within 3 units of the axis and is shorter
            // than 200 units.
            bool bIsAxisOnly = IsButterflyAxisOnlyPath(pathB, vertical, axis);

            // When exactly one path is axis-only, it is replaced by the reflection of the other,
            // so both halves get full outlines and the mirror test is skipped.
            if (aIsAxisOnly && !bIsAxisOnly)
            {
                LogButterflyDiagnostic($"Farfalla half-piece: {piece.Name} pathA è asse, creo pathA specchiato da pathB.");
                pathA = MirrorButterflyPath(pathB, vertical, axis);
            }
            else if (bIsAxisOnly && !aIsAxisOnly)
            {
                LogButterflyDiagnostic($"Farfalla half-piece: {piece.Name} pathB è asse, creo pathB specchiato da pathA.");
                pathB = MirrorButterflyPath(pathA, vertical, axis);
            }
            else
            {
                // Caso normale: controllo speculare tra due percorsi utili
                if (!AreButterflyPathsReallyMirrored(pathA, pathB, vertical, axis))
                {
                    RestoreOriginalContour();
                    LogButterflyDiagnostic($"Farfalla scartata: {piece.Name} non è realmente speculare sull'asse.");
                    return false;
                }
            }

            // Each half needs at least three points to make a usable outline.
            if (pathA.Count < 3 || pathB.Count < 3)
            {
                RestoreOriginalContour();
                LogButterflyDiagnostic($"Farfalla fallita: percorsi troppo corti dopo normalizzazione");
                return false;
            }

            // 6. CREA PEZZI A e B
            var pieceA = CreateButterflyHalfPiece(piece, pathA, commonStart, commonEnd, "_A");
            // Both halves get the same fold line, from commonStart to commonEnd.
            var pieceB = CreateButterflyHalfPiece(piece, pathB, commonStart, commonEnd, "_B");

            // 7. COPPIA FARFALLA
            var groupId = Guid.NewGuid().ToString("N");
            // Format "N" gives 32 hex digits with no hyphens; the shared id ties the two halves
            // together as one pair.
            pieceA.IsButterflySplit = true;
            pieceB.IsButterflySplit = true;
            pieceA.ButterflyGroupId = groupId;
            pieceB.ButterflyGroupId = groupId;

            // 8. ASSEGNA ELEMENTI DEL PEZZO ORIGINALE
            AssignButterflyNotchesAndHoles(piece, pieceA, pieceB, vertical, axis, commonStart, commonEnd);

            // 9. SOSTITUISCI NEL DOCUMENTO
            int idxOrig = _doc.Pieces.IndexOf(piece);
            // The original is replaced only when it is found in _doc.Pieces. B is inserted first
            // and A at the same index next, so A ends up just before B in the original's place.
            if (idxOrig >= 0)
            {
                _doc.Pieces.RemoveAt(idxOrig);
                _doc.Pieces.Insert(idxOrig, pieceB);
                _doc.Pieces.Insert(idxOrig, pieceA);
            }

            // Refreshes the list, then selects half A.
            RefreshPiecesList();
            _selectedPiece = pieceA;
            _selectedEntity = pieceA;

            Log($"✅ Farfalla completata: {piece.Name} → {pieceA.Name} + {pieceB.Name}");
            Log($"   Path A: {pathA.Count} punti | Path B: {pathB.Count} punti | Aperti sull'asse");
            return true;
        }

        private void AssignButterflyNotchesAndHoles(IsoPiece original, IsoPiece pieceA, IsoPiece pieceB,
                                              bool vertical, double axis,
                                              IsoPoint commonStart, IsoPoint commonEnd)
        {
            // Clears the halves so each item from the original goes to exactly one of them.
            pieceA.Notches.Clear();
            pieceB.Notches.Clear();
            pieceA.Holes.Clear();
            pieceB.Holes.Clear();

            // Average signed offset of each half from the axis; its sign says which side half A
            // lies on. Only sideA is read below.
            double sideA = GetAverageSide(pieceA.Contour, vertical, axis);
            double sideB = GetAverageSide(pieceB.Contour, vertical, axis);

            // FORI ORIGINALI
            foreach (var hole in original.Holes)
            {
                double side = GetPointSide(hole.Center, vertical, axis);

                // A hole centre within 0.01 of the axis goes to the half whose outline is nearer,
                // with a tie going to A.
                if (Math.Abs(side) < 0.01)
                {
                    // Foro sulla linea di butterfly - attribuito al lato più vicino
                    double distA = DistancePointToPolyline(hole.Center, pieceA.Contour);
                    double distB = DistancePointToPolyline(hole.Center, pieceB.Contour);
                    if (distA <= distB)
                        pieceA.Holes.Add(CloneHole(hole));
                    else
                        pieceB.Holes.Add(CloneHole(hole));
                }
                else if (Math.Sign(side) == Math.Sign(sideA))
                {
                    pieceA.Holes.Add(CloneHole(hole));
                }
                else
                {
                    pieceB.Holes.Add(CloneHole(hole));
                }
            }

            // LINEE INTERNE E TESTI ORIGINALI: al lato che contiene il loro punto medio
            foreach (var segment in original.Segments)
            {
                // An item goes to A only if its midpoint has the same sign as sideA. A midpoint
                // exactly on the axis has sign 0, so it goes to B unless sideA is also 0. Example:
                // axis x=100 with sideA=-40 sends a midpoint at x=100 to B.
                var middle = new IsoPoint((segment.A.X + segment.B.X) / 2, (segment.A.Y + segment.B.Y) / 2);
                (Math.Sign(GetPointSide(middle, vertical, axis)) == Math.Sign(sideA) ? pieceA : pieceB).Segments.Add(CloneNestSegment(segment));
            }

            foreach (var label in original.Labels)
                (Math.Sign(GetPointSide(label.Position, vertical, axis)) == Math.Sign(sideA) ? pieceA : pieceB).Labels.Add(CloneNestLabel(label));

            // TACCHE ORIGINALI
            // ═══════════════════════════════════════════════════════════════════════════════
            // ASSEGNAZIONE TACCHE - REGOLA DEFINITIVA:
            // Una tacca va SEMPRE solo a UNO dei due pezzi.
            // ═══════════════════════════════════════════════════════════════════════════════
            foreach (var notch in original.Notches)
            {
                IsoPoint pos = notch.Position;

                // 1. Se la tacca è sulla linea di taglio (asse o estremi), va SOLO a pieceA
                bool isOnAxis = Math.Abs(GetPointSide(pos, vertical, axis)) < 1.0;
                // The notch band is wider than the hole band: within 1.0 of the axis, or within
                // 2.0 of either fold end, the notch goes to A only.
                bool isAtEndpoint = (Distance(pos, commonStart) < 2.0) || (Distance(pos, commonEnd) < 2.0);

                if (isOnAxis || isAtEndpoint)
                {
                    pieceA.Notches.Add(CloneNotch(notch));
                    LogButterflyDiagnostic($"Tacca asse assegnata SOLO ad A: {original.Name}");
                    continue;
                }

                // 2. Per tutte le altre tacche: assegna al pezzo contour più vicino
                double distToA = DistancePointToPolyline(pos, pieceA.Contour);
                double distToB = DistancePointToPolyline(pos, pieceB.Contour);

                // Any other notch goes to the half whose outline is nearer, with a tie going to A.
                if (distToA <= distToB)
                    pieceA.Notches.Add(CloneNotch(notch));
                else
                    pieceB.Notches.Add(CloneNotch(notch));
            }
        }

        private double GetPointSide(IsoPoint p, bool vertical, double axis)
        {
            // Signed offset from the axis: positive means larger X for a vertical axis and larger
            // Y for a horizontal one.
            return vertical ? (p.X - axis) : (p.Y - axis);
        }

        private double GetAverageSide(IEnumerable<IsoPoint> contour, bool vertical, double axis)
        {
            // Points within 0.01 of the axis are left out so the shared crossing points do not
            // pull the mean toward zero. Example: offsets 0, -30, -50 give (-30-50)/2 = -40.
            var sides = contour.Where(IsValidPoint)
                               .Select(p => GetPointSide(p, vertical, axis))
                               .Where(v => Math.Abs(v) > 0.01)
                               .ToList();

            // Returns 0 when no valid point lies off the axis.
            if (sides.Count == 0) return 0.0;
            return sides.Average();
        }

        private double DistancePointToPolyline(IsoPoint p, IEnumerable<IsoPoint> polyline)
        {
            // Stays double.MaxValue when there are fewer than two valid points.
            double minDist = double.MaxValue;
            var pts = polyline.Where(IsValidPoint).ToList();

            // Measures only consecutive pairs as an open polyline, so the edge from the last point
            // back to the first is not counted.
            for (int i = 1; i < pts.Count; i++)
            {
                var a = pts[i - 1];
                var b = pts[i];
                double d = PointLineDistance(p, a, b);
                if (d < minDist) minDist = d;
            }

            return minDist;
        }




        private IsoPiece CreateButterflyHalfPiece(IsoPiece original, List<IsoPoint> contour,
                                          IsoPoint foldStart, IsoPoint foldEnd, string suffix)
        {
            // Copies only the name plus suffix and the offsets from the original; notches, holes,
            // segments and labels are added later by AssignButterflyNotchesAndHoles.
            var piece = new IsoPiece
            {
                Name = original.Name + suffix,
                OffsetX = original.OffsetX,
                OffsetY = original.OffsetY,
                StartPointIndex = 0,
                ButterflyCutEnabled = true,
                IsButterflySplit = true
            };

            piece.Contour.Clear();
            foreach (var p in contour)
                piece.Contour.Add(new IsoPoint(p.X, p.Y));

            // The fold line holds exactly two points: the two axis crossings that the half's open
            // ends share.
            piece.ButterflyFoldLine.Clear();
            piece.ButterflyFoldLine.Add(ClonePoint(foldStart));
            piece.ButterflyFoldLine.Add(ClonePoint(foldEnd));

            return piece;
        }

        private void RefreshPiecesList()
        {
            if (_doc == null) return;
            // Setting ItemsSource to null first makes the ListBox rebuild its items even though
            // the same collection is assigned again.
            PiecesList.ItemsSource = null;
            PiecesList.ItemsSource = _doc.Pieces;
        }

        private bool TrySelectBestButterflyCrossingPair(List<int> block,
                                                 List<AxisCrossing> crossings,
                                                 out AxisCrossing bestA,
                                                 out AxisCrossing bestB)
        {
            // The out values stay default whenever false is returned.
            bestA = default;
            bestB = default;

            if (block == null || block.Count < 4)
                return false;

            if (crossings == null || crossings.Count < 2)
                return false;

            // With exactly two crossings they are used as they are, with no balance or
            // minimum-size check.
            if (crossings.Count == 2)
            {
                bestA = crossings[0];
                bestB = crossings[1];
                return true;
            }

            // Each pair cuts the closed loop of total positions into two arcs: diff positions on
            // one side and total-diff on the other.
            int total = block.Count;
            double bestScore = double.NegativeInfinity;

            for (int i = 0; i < crossings.Count; i++)
            {
                for (int j = i + 1; j < crossings.Count; j++)
                {
                    var a = crossings[i];
                    var b = crossings[j];

                    // Example: with 20 positions, SegPos 2 and 12 give arcs 10 and 10, so
                    // score=1000+10=1010; SegPos 2 and 5 give arcs 3 and 17, so
                    // score≈176.5+3=179.5. The balanced pair wins.
                    int diff = Math.Abs(b.SegPos - a.SegPos);
                    int altro = total - diff;

                    int corto = Math.Min(diff, altro);
                    int lungo = Math.Max(diff, altro);

                    // score più alto = separazione più equilibrata
                    double score = ((double)corto / lungo) * 1000.0 + corto;

                    // scarta coppie troppo sporche: almeno 3 vertici per lato
                    if (corto < 3)
                        continue;

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestA = a;
                        bestB = b;
                    }
                }
            }

            // The score is still negative infinity when every pair had a short arc under 3. Among
            // equal scores the first pair found is kept, because the test is strictly greater.
            if (bestScore == double.NegativeInfinity)
                return false;
            
            LogButterflyDiagnostic($"Farfalla crossing scelti: segA={bestA.SegPos} segB={bestB.SegPos}");

            return true;
        }




private List<int> GetButterflyContourBlock(IsoPiece piece)
{
    // Returns the ascending indices of the valid points. Invalid points are skipped, so block
    // position and contour index differ after the first invalid point.
    var block = new List<int>();
    if (piece == null || piece.Contour.Count == 0)
        return block;

    // Block = indici dei punti VALIDI del contorno
    for (int i = 0; i < piece.Contour.Count; i++)
    {
        if (IsValidPoint(piece.Contour[i]))
            block.Add(i);
    }

    return block;
}

private List<IsoPoint> BuildButterflyPathByPositions(IsoPiece piece, List<int> block, int startPos, int endPos, int direction)
{
    // Returns an empty path for a block under two points or a negative position.
    var pts = new List<IsoPoint>();
    int total = block.Count;
    if (total < 2 || startPos < 0 || endPos < 0)
        return pts;

    int currentPos = startPos;
    const int maxSteps = 1000;

    // Collects points from startPos up to and including endPos. The 1000-step cap ends the loop
    // even if endPos is never reached, and so limits a path to 1000 points.
    for (int step = 0; step < maxSteps; step++)
    {
        int idx = block[currentPos];

        if (idx >= 0 && idx < piece.Contour.Count)
        {
            var p = piece.Contour[idx];
            if (IsValidPoint(p))
                pts.Add(new IsoPoint(p.X, p.Y));
        }

        if (currentPos == endPos)
            break;

        // Wraps at both ends. Example: 8 positions, from 1 to 5: direction +1 visits 1,2,3,4,5 and
        // direction -1 visits 1,0,7,6,5.
        currentPos += direction;

        if (currentPos < 0)
            currentPos = total - 1;
        if (currentPos >= total)
            currentPos = 0;
    }

    NormalizeOpenButterflyPath(pts);

    LogButterflyDiagnostic($"BuildButterflyPath: direzione={direction}, punti={pts.Count}, da {startPos} a {endPos}");

    return pts;
}

private void NormalizeOpenButterflyPath(List<IsoPoint> pts)
{
    // Returns before any cleaning on a null or single-point list, so one invalid point would stay.
    if (pts == null || pts.Count < 2) return;

    // Rimuove punti non validi
    for (int i = pts.Count - 1; i >= 0; i--)
        if (!IsValidPoint(pts[i]))
            pts.RemoveAt(i);

    // Rimuove duplicati consecutivi molto stretti
    for (int i = pts.Count - 1; i > 0; i--)
    {
        // Runs backward so removals do not shift the indices still to be checked; points match
        // when both coordinates differ by at most 0.001.
        if (SameIsoPoint(pts[i], pts[i - 1], 0.001))
            pts.RemoveAt(i);
    }

    // Rimuove ultimo punto se coincide col primo
    if (pts.Count > 2 && SameIsoPoint(pts[0], pts[pts.Count - 1], 0.001))
        pts.RemoveAt(pts.Count - 1);

    LogButterflyDiagnostic($"NormalizeOpenButterflyPath: {pts.Count} punti dopo pulizia");
}

private void RemoveAxisClosureSegment(List<IsoPoint> path, bool vertical, double axis)
{
    if (path.Count < 3) return;
}


        private bool SameIsoPoint(IsoPoint a, IsoPoint b, double tolerance = 0.001)
        {
            // Matches inside a square box of half-side tolerance, not a circle; a null point never
            // matches.
            if (a == null || b == null) return false;
            return Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance;
        }


        private bool AreButterflyPathsReallyMirrored(
    List<IsoPoint> pathA,
    List<IsoPoint> pathB,
    bool vertical,
    double axis)
        {
            // Fewer than three points on either path is rejected outright.
            if (pathA.Count < 3 || pathB.Count < 3) return false;

            double lenA = PolylineLength(pathA);
            double lenB = PolylineLength(pathB);

            LogButterflyDiagnostic($"Farfalla mirror paths: countA={pathA.Count} countB={pathB.Count}");
            LogButterflyDiagnostic($"Farfalla mirror length: lenA={lenA:0.###} lenB={lenB:0.###}");

            // The lengths of the two paths must be within 30 units of each other before any point
            // is compared.
            if (Math.Abs(lenA - lenB) > 30.0) // differenza lunghezza massima 30mm
            {
                LogButterflyDiagnostic("Farfalla mirror fail: lunghezze troppo diverse");
                return false;
            }

            // The walks may run in opposite directions, so B is compared both as built and
            // reversed, and the smaller error is kept.
            double err1 = CalculateMirrorErrorSimple(pathA, pathB, vertical, axis);
            var pathBReversed = new List<IsoPoint>(pathB);
            pathBReversed.Reverse();
            double err2 = CalculateMirrorErrorSimple(pathA, pathBReversed, vertical, axis);

            double bestError = Math.Min(err1, err2);
            LogButterflyDiagnostic($"Farfalla mirror check: bestError = {bestError:0.###}");

            // Defaults of 22 and 2.5 percent apply when the value from _settings is null.
            double minTol = _settings?.ButterflyMirrorToleranceMin ?? 22.0;
            double pct = (_settings?.ButterflyMirrorTolerancePercent ?? 2.5) / 100.0;
            // Example: lenA=1200 and lenB=1190 give max(22, 1200×0.025=30)=30, so a mean error up
            // to 30 is accepted.
            double tooth = Math.Max(minTol, Math.Max(lenA, lenB) * pct);

            if (bestError <= tooth)
            {
                LogButterflyDiagnostic($"✅ Mirror accettato con errore {bestError:0.###}");
                return true;
            }

            LogButterflyDiagnostic($"Farfalla mirror fail: errore troppo alto {bestError:0.###} > {tooth:0.###}");
            return false;
        }

private double CalculateMirrorErrorSimple(List<IsoPoint> p1, List<IsoPoint> p2, bool vertical, double axis)
{
    // Compares pairs by index only up to the shorter path; 999 for fewer than three pairs works as
    // a fail value.
    int min = Math.Min(p1.Count, p2.Count);
    if (min < 3) return 999.0;

    double totalError = 0.0;

    for (int i = 0; i < min; i++)
    {
        // Only the unsigned distance from the axis is compared, so position along the axis and
        // side are ignored. Example: offsets 0,50,100 against 0,48,100 give (0+2+0)/3≈0.667.
        double d1 = vertical ? Math.Abs(p1[i].X - axis) : Math.Abs(p1[i].Y - axis);
        double d2 = vertical ? Math.Abs(p2[i].X - axis) : Math.Abs(p2[i].Y - axis);

        totalError += Math.Abs(d1 - d2);
    }

    return totalError / min;
}

        private bool IsButterflyAxisOnlyPath(List<IsoPoint> pts, bool vertical, double axis)
        {
            // A null or single-point path counts as axis-only.
            if (pts == null || pts.Count < 2) return true;

            double maxDeviation = 0;
            double totalLen = 0;

            // Deviation is checked from the second point on, so the first point, which is normally
            // a crossing on the axis, is never tested.
            for (int i = 1; i < pts.Count; i++)
            {
                double dev = vertical ? Math.Abs(pts[i].X - axis) : Math.Abs(pts[i].Y - axis);
                maxDeviation = Math.Max(maxDeviation, dev);
                totalLen += Distance(pts[i - 1], pts[i]);
            }

            // Se è praticamente tutto sull'asse ed è corto => half-piece fantasma
            return maxDeviation <= 3.0 && totalLen < 200.0;
        }

        private List<IsoPoint> MirrorButterflyPath(List<IsoPoint> src, bool vertical, double axis)
        {
            // Reflects each point and keeps the order, so the mirrored path starts and ends at the
            // mirrors of the source's ends.
            var res = new List<IsoPoint>();
            foreach (var p in src)
            {
                var m = MirrorPointOnAxis(p, vertical, axis);
                res.Add(new IsoPoint(m.X, m.Y));
            }
            NormalizeOpenButterflyPath(res);
            return res;
        }

        private double PolylineLength(List<IsoPoint> pts)
        {
            // A step is skipped when either of its points is invalid, so gaps add no length.
            double len = 0;
            for (int i = 1; i < pts.Count; i++)
                if (IsValidPoint(pts[i - 1]) && IsValidPoint(pts[i]))
                {
                    double dx = pts[i].X - pts[i - 1].X, dy = pts[i].Y - pts[i - 1].Y;
                    len += Math.Sqrt(dx * dx + dy * dy);
                }
            return len;
        }

        private IsoPoint MirrorPointOnAxis(IsoPoint p, bool vertical, double axis)
        {
            // Reflection across x=axis or y=axis. Example: axis 100 sends X=130 to 70.
            if (vertical) return new IsoPoint(2 * axis - p.X, p.Y);
            return new IsoPoint(p.X, 2 * axis - p.Y);
        }

        // Leggero ripulitura punti non validi
        private void RemoveInvalidPoints(List<IsoPoint> pts)
        {
            // Walks backward so RemoveAt does not skip the next item.
            for (int i = pts.Count - 1; i >= 0; i--)
                if (!IsValidPoint(pts[i])) pts.RemoveAt(i);
        }

        private void RemoveConsecutiveDuplicatePoints(List<IsoPoint> pts, double tol)
        {
            if (pts == null || pts.Count < 2) return;
            for (int i = pts.Count - 1; i > 0; i--)
            {
                // Uses round Euclidean distance, unlike the square box of SameIsoPoint.
                if (Distance(new Point(pts[i].X, pts[i].Y), new Point(pts[i - 1].X, pts[i - 1].Y)) <= tol)
                    pts.RemoveAt(i);
            }
        }

private bool InsertAxisCrossingPoints(IsoPiece piece, List<int> block, AxisCrossing c1, AxisCrossing c2, out int index1, out int index2, out IsoPoint commonStart, out IsoPoint commonEnd)
{
    index1 = -1;
    index2 = -1;

    // The fold ends are cloned before the crossings are sorted, so commonStart stays the first
    // chosen crossing even when the returned indices are swapped.
    commonStart = ClonePoint(c1.Point);
    commonEnd = ClonePoint(c2.Point);

    // Puts the crossing with the lower block position first, so index1 refers to it.
    if (c1.SegPos > c2.SegPos)
    {
        var tmp = c1;
        c1 = c2;
        c2 = tmp;
    }

    // Maps block positions to contour indices; each point goes right after the start point of the
    // segment it lies on.
    int segStart1 = block[c1.SegPos];
    int segStart2 = block[c2.SegPos];

    int insertIndex1 = segStart1 + 1;
    int insertIndex2 = segStart2 + 1;

    IsoPoint p1 = ClonePoint(c1.Point);
    IsoPoint p2 = ClonePoint(c2.Point);

    // Se i crossing sono troppo vicini, evita inserimenti doppi/sporchi
    if (Math.Abs(insertIndex1 - insertIndex2) <= 1 && SameIsoPoint(p1, p2, 0.001))
    {
        // When both crossings land at the same point next to each other, no point is inserted and
        // the computed indices are returned as they are.
        LogButterflyDiagnostic("InsertAxisCrossingPoints: crossing troppo vicini, possibile duplicato");
        index1 = insertIndex1;
        index2 = insertIndex2;
        return true;
    }

    // Inserting at the higher index first leaves the lower index valid.
    if (insertIndex1 > insertIndex2)
    {
        piece.Contour.Insert(insertIndex1, p1);
        piece.Contour.Insert(insertIndex2, p2);
        index1 = insertIndex1;
        index2 = insertIndex2;
    }
    else
    {
        // p2 goes in first; inserting p1 below it then moves p2 up one, hence the +1. Example:
        // segment starts 3 and 9 put p1 at 4 and p2 at 11.
        piece.Contour.Insert(insertIndex2, p2);
        piece.Contour.Insert(insertIndex1, p1);
        index1 = insertIndex1;
        index2 = insertIndex2 + 1;
    }

    LogButterflyDiagnostic($"InsertAxisCrossingPoints: inseriti indici {index1} e {index2}");
    return true;
}


        private List<int> GetMainValidContourBlock(IsoPiece piece)
        {
            // Splits the contour into runs of consecutive valid points; invalid points end a run.
            var blocks = new List<List<int>>();
            var currentBlock = new List<int>();

            for (int i = 0; i < piece.Contour.Count; i++)
            {
                if (IsValidPoint(piece.Contour[i]))
                {
                    currentBlock.Add(i);
                }
                else
                {
                    // A run needs at least two points to be kept.
                    if (currentBlock.Count > 1)
                    {
                        blocks.Add(currentBlock);
                    }
                    currentBlock = new List<int>();
                }
            }

            // Flushes the last run; the longest run wins, and OrderByDescending keeps the first of
            // equal runs.
            if (currentBlock.Count > 1)
            {
                blocks.Add(currentBlock);
            }

            // Prende il blocco più grande
            return blocks
                .OrderByDescending(b => b.Count)
                .FirstOrDefault() ?? new List<int>();
        }


        private List<AxisCrossing> FindAxisContourCrossings(IsoPiece piece, List<int> block, bool vertical, double axis)
        {
            // Treats the block as a closed loop, including the edge from the last position back to
            // the first.
            var crossings = new List<AxisCrossing>();
            int total = block.Count;
            for (int i = 0; i < total; i++)
            {
                // The modulo gives the wrap-around edge from the last valid point back to the
                // first.
                int n = (i + 1) % total;
                IsoPoint a = piece.Contour[block[i]];
                IsoPoint b = piece.Contour[block[n]];
                if (!IsValidPoint(a) || !IsValidPoint(b)) continue;
                double a0 = vertical ? a.X - axis : a.Y - axis;
                double b0 = vertical ? b.X - axis : b.Y - axis;
                // An edge lying on the axis, within 0.01 at both ends, adds both ends as crossings
                // at T=0 and T=1.
                if (Math.Abs(a0) <= 0.01 && Math.Abs(b0) <= 0.01)
                {
                    crossings.Add(new AxisCrossing { SegPos = i, NextPos = n, Point = ClonePoint(a), T = 0 });
                    crossings.Add(new AxisCrossing { SegPos = i, NextPos = n, Point = ClonePoint(b), T = 1 });
                    continue;
                }
                // A positive product means both ends are on the same side; zero, with an end
                // exactly on the axis, still counts.
                if (a0 * b0 > 0) continue;
                // No span along the axis's normal means there is no single crossing parameter, and
                // the division below would blow up.
                if (Math.Abs(vertical ? b.X - a.X : b.Y - a.Y) < 0.000001) continue;
                // Example: vertical axis 100, a=(80,10), b=(120,30): t=(100-80)/40=0.5, so the
                // crossing is (100,20).
                double t = vertical ? (axis - a.X) / (b.X - a.X) : (axis - a.Y) / (b.Y - a.Y);
                if (t < -0.001 || t > 1.001) continue;
                t = Math.Clamp(t, 0.0, 1.0);
                var p = new IsoPoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                crossings.Add(new AxisCrossing { SegPos = i, NextPos = n, Point = p, T = t });
            }

            // tieni al massimo due intersezioni sparse non duplicate
            crossings = crossings.OrderBy(c => c.SegPos).ThenBy(c => c.T).ToList();
            // Sorted along the loop; a crossing within 0.05 of a kept one is dropped, so an axis
            // vertex found as the end of one edge and the start of the next counts once.
            var final = new List<AxisCrossing>();
            foreach (var c in crossings)
            {
                if (final.Any(x => Distance(new Point(x.Point.X, x.Point.Y), new Point(c.Point.X, c.Point.Y)) < 0.05))
                    continue;
                final.Add(c);
            }

            // When more than two remain, only the first and last in loop order are kept.
            if (final.Count > 2)
                final = new List<AxisCrossing> { final[0], final[^1] };
            
            LogButterflyDiagnostic($"Farfalla crossings trovati: {final.Count}");
            foreach (var c in final)
                LogButterflyDiagnostic($"  crossing seg={c.SegPos} t={c.T:0.###} X={c.Point.X:0.###} Y={c.Point.Y:0.###}");
            return final;
        }
    }
}
