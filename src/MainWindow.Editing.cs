/*
 * Editing helpers for a piece's contour: picking the nearest point, finding outline normals,
 * walking a contour between two of its points, disabling a stretch of segments and cutting a piece
 * in two. A piece's Contour is one list in piece-local coordinates that can hold several outlines,
 * and segment i joins points i and i+1. Clicks arrive in world coordinates, so every hit test
 * first adds OffsetX/OffsetY to the stored points. GetContourRing turns a point index into its
 * logical block and tells whether that block closes on itself. GetContourRangeSegments walks that
 * ring to feed both range-disable methods, and SplitSelectedPiece walks the same ring to build its
 * two halves. The split saves undo only after its checks pass, then replaces the original in the
 * document list with two new pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow
    {
        private static IsoPoint ClonePoint(IsoPoint p)
        {
            return p.Clone();
        }

        /// <summary>
        /// The center is copied into a new IsoPoint, so the clone does not share a point object
        /// with the source. Only center, diameter and type are carried over.
        /// </summary>
        private static IsoHole CloneHole(IsoHole hole)
        {
            return new IsoHole
            {
                Center = new IsoPoint(hole.Center.X, hole.Center.Y),
                Diameter = hole.Diameter,
                Type = hole.Type
            };
        }

        private static IsoNotch CloneNotch(IsoNotch notch)
        {
            // A null EndPosition stays null. Otherwise both points are copied into new IsoPoint
            // objects, so editing the clone cannot move the source notch.
            return new IsoNotch
            {
                Position = new IsoPoint(notch.Position.X, notch.Position.Y),
                EndPosition = notch.EndPosition is null
                    ? null
                    : new IsoPoint(notch.EndPosition.X, notch.EndPosition.Y),
                Type = notch.Type,
                Size = notch.Size,
                Width = notch.Width,
                AngleDeg = notch.AngleDeg,
                IsInternal = notch.IsInternal
            };
        }

        // Segmento i = punto i -> punto i+1, entrambi validi.
        private bool IsValidSegment(IsoPiece piece, int segmentIndex)
        {
            // Both index checks run before the indexer reads, so a negative index, or the last
            // point (which has no successor), returns false instead of throwing. A segment
            // touching an invalid point is rejected, so an invalid point breaks the outline at
            // that spot.
            return segmentIndex >= 0
                && segmentIndex + 1 < piece.Contour.Count
                && IsValidPoint(piece.Contour[segmentIndex])
                && IsValidPoint(piece.Contour[segmentIndex + 1]);
        }

        // Punto del contorno piu' vicino al click (coordinate mondo), entro la tolleranza di selezione.
        private int FindNearestContourPoint(IsoPiece piece, Point world)
        {
            if (piece == null)
            {
                return -1;
            }

            // Because best starts at the hit tolerance, only points strictly closer than the
            // tolerance can win. With no such point the result stays -1, and the strict comparison
            // keeps the earlier index on ties.
            double best = GetPieceGeometryHitTolerance830();
            int bestIndex = -1;

            for (int i = 0; i < piece.Contour.Count; i++)
            {
                IsoPoint p = piece.Contour[i];
                if (!IsValidPoint(p))
                {
                    continue;
                }

                // Contour points are stored relative to the piece, so the offset is added before
                // comparing them with the world-space click.
                double d = Dist(world, new Point(p.X + piece.OffsetX, p.Y + piece.OffsetY));
                if (d < best)
                {
                    best = d;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        // Punto in coordinate del pezzo (come le posizioni delle tacche).
        private bool IsPointInsidePiece(IsoPiece piece, Point local)
        {
            // The contour test works in world space, so the piece-local point is shifted by the
            // piece offset before delegating.
            return IsPointInsidePieceContour830(piece, new Point(local.X + piece.OffsetX, local.Y + piece.OffsetY));
        }

        // Le due normali del segmento di contorno piu' vicino alla posizione (coordinate del pezzo).
        private bool TryGetLocalContourNormal(IsoPiece piece, IsoPoint position, out Point normalA, out Point normalB)
        {
            // The outputs start as zero vectors, so they hold a defined value when no usable
            // segment exists and false is returned.
            normalA = new Point();
            normalB = new Point();
            double best = double.MaxValue;
            bool found = false;

            for (int i = 0; i + 1 < piece.Contour.Count; i++)
            {
                if (!IsValidSegment(piece, i))
                {
                    continue;
                }

                IsoPoint a = piece.Contour[i];
                IsoPoint b = piece.Contour[i + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A near-zero-length segment (a repeated point) has no direction and would divide
                // by almost zero, so it is skipped.
                if (len < 0.000001)
                {
                    continue;
                }

                // Ties keep the earlier segment because the comparison is strict.
                double d = PointLineDistance(position, a, b);
                if (d < best)
                {
                    best = d;
                    // normalA is the segment direction turned left by 90 degrees and normalB is
                    // its opposite. For a segment from (0,0) to (10,0): dx=10, dy=0, len=10, so
                    // normalA=(0,1) and normalB=(0,-1). Which one points outward depends on the
                    // contour's direction, so both are returned.
                    normalA = new Point(-dy / len, dx / len);
                    normalB = new Point(dy / len, -dx / len);
                    found = true;
                }
            }

            return found;
        }

        // Blocco logico del punto; count = vertici distinti (il punto di chiusura ripetuto
        // di un contorno chiuso vale come il primo).
        private List<int> GetContourRing(IsoPiece piece, int pointIndex, out int count, out bool closed)
        {
            List<int> block = GetLogicalContourBlock(piece, pointIndex);
            // A block is closed only when it has more than three indices and its last point lies
            // within 0.05 of its first. For example, a square stored as five points, with the
            // fifth repeating the first, gives closed=true and count=4.
            closed = block.Count > 3 && SameIsoPoint(piece.Contour[block[0]], piece.Contour[block[^1]], 0.05);
            count = closed ? block.Count - 1 : block.Count;
            return block;
        }

        // Segmenti percorsi andando da un punto all'altro dello stesso contorno, in avanti o all'indietro.
        private List<int> GetContourRangeSegments(IsoPiece piece, int startIndex, int endIndex, bool forward)
        {
            var segments = new List<int>();
            List<int> block = GetContourRing(piece, startIndex, out int n, out _);
            // Both points must belong to the start point's ring. A point on a different contour
            // gives -1 and an empty result.
            int pos = block.IndexOf(startIndex);
            int end = block.IndexOf(endIndex);
            if (pos < 0 || end < 0)
            {
                return segments;
            }

            // Reducing by n folds the repeated closing point of a closed ring onto position 0, so
            // either copy of the first point gives the same walk. Equal start and end give an
            // empty list.
            pos %= n;
            end %= n;
            while (pos != end)
            {
                // Going forward, the segment is the one leaving the current position. Going
                // backward, it is the one ending there, so it starts one position earlier.
                int from = forward ? pos : (pos - 1 + n) % n;
                // A segment is added only when two ring entries are consecutive contour indices,
                // which skips the wrap step of an open block. Example: ring indices 10..14 with 14
                // repeating 10 (n=4), start 11, end 10. Forward gives segments 11, 12, 13;
                // backward gives segment 10.
                if (from + 1 < block.Count && block[from + 1] == block[from] + 1)
                {
                    segments.Add(block[from]);
                }

                pos = forward ? (pos + 1) % n : (pos - 1 + n) % n;
            }

            return segments;
        }

        private static void DisableSegments(IsoPiece piece, IEnumerable<int> segments)
        {
            // Indices already present are skipped, so disabling an overlapping stretch twice
            // leaves no duplicates.
            foreach (int segment in segments)
            {
                if (!piece.DisabledSegmentIndexes.Contains(segment))
                {
                    piece.DisabledSegmentIndexes.Add(segment);
                }
            }
        }

        // Il verso del contorno decide quale dei due tratti tra i punti e' quello orario.
        private void DisableClockwiseSegmentRange(IsoPiece piece, int startIndex, int endIndex)
        {
            // On a clockwise contour the forward walk is the clockwise one; otherwise the backward
            // walk is. Either way, the disabled stretch runs clockwise from start to end.
            DisableSegments(piece, GetContourRangeSegments(piece, startIndex, endIndex, GetCurrentPieceClockwise(piece)));
        }

        // Dei due tratti tra i punti si disattiva quello piu' vicino al punto guida (coordinate mondo).
        private void DisableRangeByGuidePoint(IsoPiece piece, int startIndex, int endIndex, Point guide)
        {
            List<int> forward = GetContourRangeSegments(piece, startIndex, endIndex, true);
            List<int> backward = GetContourRangeSegments(piece, startIndex, endIndex, false);

            // Returns the smallest world-space distance from the guide to any segment in a
            // stretch. An empty stretch yields positive infinity, so it never beats a non-empty
            // one.
            double DistanceToRange(List<int> segments)
            {
                double best = double.PositiveInfinity;
                foreach (int s in segments)
                {
                    IsoPoint a = piece.Contour[s];
                    IsoPoint b = piece.Contour[s + 1];
                    best = Math.Min(best, DistancePointToSegment(
                        guide,
                        new Point(a.X + piece.OffsetX, a.Y + piece.OffsetY),
                        new Point(b.X + piece.OffsetX, b.Y + piece.OffsetY)));
                }

                return best;
            }

            // On equal distances the forward stretch is taken. When both stretches are empty, the
            // forward one is chosen and the empty check below reports the failure.
            List<int> chosen = DistanceToRange(forward) <= DistanceToRange(backward) ? forward : backward;
            if (chosen.Count == 0)
            {
                Log("Nessun tratto tra i due punti: devono stare sullo stesso contorno.");
                return;
            }

            DisableSegments(piece, chosen);
            Log($"Tratto disattivato da punto {startIndex} a punto {endIndex}: {chosen.Count} segmenti.");
        }

        // Taglio pezzo: il contorno chiuso si divide lungo la corda tra i due punti;
        // contorni interni, tacche, fori, linee interne ed etichette vanno al pezzo che li contiene.
        private void SplitSelectedPiece(IsoPiece piece, int firstIndex, int secondIndex)
        {
            if (_doc == null || piece == null)
            {
                return;
            }

            List<int> block = GetContourRing(piece, firstIndex, out int n, out bool closed);
            // Both points are looked up in the first point's ring. A -1 for either means they are
            // not on that contour, and both halves then stay empty.
            int first = block.IndexOf(firstIndex);
            int second = block.IndexOf(secondIndex);

            // Copies ring points forward from one position to the other, wrapping at n, with both
            // ends included. The chord endpoints therefore belong to both halves.
            List<IsoPoint> HalfContour(int from, int to)
            {
                var path = new List<IsoPoint>();
                for (int pos = from % n; ; pos = (pos + 1) % n)
                {
                    path.Add(ClonePoint(piece.Contour[block[pos]]));
                    if (pos == to % n)
                    {
                        break;
                    }
                }

                return path;
            }

            List<IsoPoint> pathA = closed && first >= 0 && second >= 0 ? HalfContour(first, second) : new List<IsoPoint>();
            List<IsoPoint> pathB = closed && first >= 0 && second >= 0 ? HalfContour(second, first) : new List<IsoPoint>();
            // Each half needs at least three points. For a four-corner ring, corners 0 and 2 give
            // halves 0,1,2 and 2,3,0 and pass. Neighbours 0 and 1 give a two-point half and fail,
            // and picking the same point twice gives a single point.
            if (pathA.Count < 3 || pathB.Count < 3)
            {
                Log("Taglio pezzo non riuscito: i due punti devono stare sullo stesso contorno chiuso e non essere vicini.");
                return;
            }

            // Undo is saved only after validation, so a rejected cut adds no undo state.
            SaveUndoState();

            // Repeating the first point closes each half, the same shape GetContourRing recognises
            // as a closed contour.
            pathA.Add(ClonePoint(pathA[0]));
            pathB.Add(ClonePoint(pathB[0]));

            // Only name, offset and lock state are copied. Disabled or reversed segments and the
            // start point are not copied, since their indices refer to the original contour.
            IsoPiece NewHalf(List<IsoPoint> path, string suffix)
            {
                var half = new IsoPiece
                {
                    Name = piece.Name + suffix,
                    OffsetX = piece.OffsetX,
                    OffsetY = piece.OffsetY,
                    Locked = piece.Locked
                };
                foreach (IsoPoint p in path)
                {
                    half.Contour.Add(p);
                }

                return half;
            }

            IsoPiece pieceA = NewHalf(pathA, "_A");
            IsoPiece pieceB = NewHalf(pathB, "_B");

            // Containment is tested against half A in piece-local coordinates. Anything not inside
            // A goes to B, including items outside both halves.
            IsoPiece Owner(IsoPoint p) => PointInsidePolygon(p, pathA) ? pieceA : pieceB;

            // Points of the cut ring are excluded. Every other valid point is gathered into runs
            // of consecutive indices, and a run ends at an invalid point or at a ring index.
            var used = new HashSet<int>(block);
            var run = new List<IsoPoint>();
            // The loop runs one step past the end so the final run is flushed.
            for (int i = 0; i <= piece.Contour.Count; i++)
            {
                if (i < piece.Contour.Count && !used.Contains(i) && IsValidPoint(piece.Contour[i]))
                {
                    run.Add(ClonePoint(piece.Contour[i]));
                    continue;
                }

                if (run.Count > 0)
                {
                    IsoPiece target = Owner(run[0]);
                    // Each run is placed by its first point and preceded by a NaN point, which
                    // keeps it a separate outline after the half's own contour.
                    target.Contour.Add(new IsoPoint(double.NaN, double.NaN));
                    foreach (IsoPoint p in run)
                    {
                        target.Contour.Add(p);
                    }

                    run.Clear();
                }
            }

            foreach (IsoNotch notch in piece.Notches)
            {
                // Notches lie on the outline, so they go to the half whose outline is nearer
                // instead of being placed by containment; ties go to A.
                IsoPiece target = DistancePointToPolyline(notch.Position, pathA) <= DistancePointToPolyline(notch.Position, pathB) ? pieceA : pieceB;
                target.Notches.Add(CloneNotch(notch));
            }

            foreach (IsoHole hole in piece.Holes)
            {
                Owner(hole.Center).Holes.Add(CloneHole(hole));
            }

            foreach (IsoSegment segment in piece.Segments)
            {
                // Internal lines are assigned by their midpoint.
                Owner(new IsoPoint((segment.A.X + segment.B.X) / 2, (segment.A.Y + segment.B.Y) / 2)).Segments.Add(CloneNestSegment(segment));
            }

            foreach (IsoLabel label in piece.Labels)
            {
                Owner(label.Position).Labels.Add(CloneNestLabel(label));
            }

            // The halves take the original's list index. Inserting B first and then A at the same
            // index leaves A before B.
            int index = _doc.Pieces.IndexOf(piece);
            if (index >= 0)
            {
                _doc.Pieces.RemoveAt(index);
                _doc.Pieces.Insert(index, pieceB);
                _doc.Pieces.Insert(index, pieceA);
            }

            RefreshPiecesList();
            // The selection moves to the first half, and any selected notch is dropped.
            _selectedPiece = pieceA;
            _selectedEntity = pieceA;
            _selectedNotch = null;

            Log($"Pezzo tagliato tra i punti {firstIndex} e {secondIndex}: {piece.Name} -> {pieceA.Name} + {pieceB.Name}");
        }
    }
}
