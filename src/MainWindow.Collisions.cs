using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow
    {
        // Blocchi del contorno in coordinate mondo: un blocco per ogni tratto tra due
        // punti non validi (penna alzata), come nel file ISO.
        private List<List<Point>> GetWorldContourBlocks(IsoPiece? piece)
        {
            List<List<Point>> blocks = new List<List<Point>>();
            if (piece == null)
            {
                return blocks;
            }

            List<Point> current = new List<Point>();
            foreach (IsoPoint p in piece.Contour)
            {
                if (p == null || !IsValidPoint(p))
                {
                    if (current.Count > 1)
                    {
                        blocks.Add(current);
                    }

                    current = new List<Point>();
                    continue;
                }

                current.Add(new Point(p.X + piece.OffsetX, p.Y + piece.OffsetY));
            }

            if (current.Count > 1)
            {
                blocks.Add(current);
            }

            return blocks;
        }

        // Blocchi che delimitano materiale: almeno tre punti, ingombro e area reali.
        // Restano fuori le linee interne dritte e i frammenti minuscoli.
        private List<List<Point>> GetMaterialContourBlocks(IsoPiece? piece)
        {
            return GetWorldContourBlocks(piece)
                .Where(b => b.Count >= 3)
                .Where(b =>
                {
                    Rect bounds = GetContourBlockBounds(b);
                    return !bounds.IsEmpty && bounds.Width >= 1.0 && bounds.Height >= 1.0 && GetContourBlockArea(b) >= 5.0;
                })
                .ToList();
        }

        // PATCH 849: solo i blocchi di collisione davvero chiusi (niente ripiego sul blocco piu' grande).
        private List<List<Point>> GetClosedCollisionContourBlocks849(IsoPiece? piece, double tol)
        {
            return GetCollisionContourBlocks(piece, tol)
                .Where(b => IsLikelyClosedCollisionBlock(b, tol))
                .ToList();
        }

        private static Rect GetContourBlockBounds(List<Point> block)
        {
            Rect bounds = Rect.Empty;
            if (block == null)
            {
                return bounds;
            }

            foreach (Point p in block)
            {
                bounds.Union(p);
            }

            return bounds;
        }

        // Come RemoveNearDuplicatePointsPreserveClosure887, ma toglie anche l'ultimo punto
        // quando ripete il primo: il blocco resta un poligono chiuso implicitamente.
        private List<Point> RemoveNearDuplicatePoints(List<Point> points, double eps)
        {
            List<Point> result = RemoveNearDuplicatePointsPreserveClosure887(points, eps);
            if (result.Count > 1 && Dist(result[0], result[result.Count - 1]) <= eps)
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        // Pari/dispari sul poligono chiuso implicitamente (ultimo punto -> primo).
        private static bool IsPointInsidePolygon(Point p, List<Point> polygon)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }

            bool inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                Point a = polygon[i];
                Point b = polygon[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) &&
                    p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        // Tutti i punti validi del contorno, in coordinate mondo.
        private List<Point> GetValidContourPoints(IsoPiece? piece)
        {
            return GetWorldContourBlocks(piece).SelectMany(b => b).ToList();
        }

        // Punto del mondo dentro il materiale del pezzo: dentro uno dei suoi blocchi di
        // collisione (i fori interni non sono spazio libero).
        private bool IsWorldPointInsidePiece(IsoPiece? piece, Point world)
        {
            if (piece == null)
            {
                return false;
            }

            Rect bounds = ComputePieceBoundsWorld(piece);
            if (bounds.IsEmpty || !bounds.Contains(world))
            {
                return false;
            }

            return GetCollisionContourBlocks(piece, GetCollisionTolerance(0.05, 0.5))
                .Any(b => IsPointInsidePolygon(world, b));
        }

        // Il blocco inner sta per lo piu' (70% dei campioni) dentro il blocco outer.
        private bool IsContourBlockMostlyInside(List<Point> inner, List<Point> outer)
        {
            if (outer == null || outer.Count < 3)
            {
                return false;
            }

            List<Point> samples = BuildContainmentSamples866(inner);
            if (samples.Count == 0)
            {
                return false;
            }

            int inside = samples.Count(p => IsPointInsidePolygon(p, outer));
            return inside >= Math.Max(3, (int)Math.Ceiling(samples.Count * 0.70));
        }

        // Incrocio proprio nell'interno di entrambi i segmenti: il punto d'incrocio dista
        // piu' di tol (mm) dagli estremi di tutti e due. Tocchi di testa e segmenti
        // paralleli/collineari non contano.
        private bool StrictSegmentsInteriorCross(Point a1, Point a2, Point b1, Point b2, double tol)
        {
            if (!TryGetSegmentIntersectionParameters(a1, a2, b1, b2, out double ta, out double tb))
            {
                return false;
            }

            double lenA = Dist(a1, a2);
            double lenB = Dist(b1, b2);
            double eps = Math.Max(0.0, tol);

            return ta * lenA > eps && (1.0 - ta) * lenA > eps &&
                   tb * lenB > eps && (1.0 - tb) * lenB > eps;
        }

        // Distanza minima estremo-segmento, senza test d'incrocio (i chiamanti chiedono prima
        // StrictSegmentsInteriorCross quando serve).
        private double SegmentToSegmentDistanceNoIntersect(Point a1, Point a2, Point b1, Point b2)
        {
            return Math.Min(
                Math.Min(DistancePointToSegment(a1, b1, b2), DistancePointToSegment(a2, b1, b2)),
                Math.Min(DistancePointToSegment(b1, a1, a2), DistancePointToSegment(b2, a1, a2)));
        }

        // Segmenti gia' quasi paralleli e vicini: si sovrappongono davvero quando la proiezione
        // di b su a copre piu' di tol, non solo un tocco di testa.
        private bool ParallelSegmentsReallyOverlap(Point a1, Point a2, Point b1, Point b2, double tol)
        {
            double la = Dist(a1, a2);
            if (la < 1e-3)
            {
                return false;
            }

            double ux = (a2.X - a1.X) / la;
            double uy = (a2.Y - a1.Y) / la;
            double t1 = (b1.X - a1.X) * ux + (b1.Y - a1.Y) * uy;
            double t2 = (b2.X - a1.X) * ux + (b2.Y - a1.Y) * uy;
            double overlap = Math.Min(la, Math.Max(t1, t2)) - Math.Max(0.0, Math.Min(t1, t2));
            return overlap > tol;
        }

        // Tutto il contorno di inner (vertici e punti medi) sta nel materiale di outer.
        private bool IsPieceFullyInsideOther(IsoPiece inner, IsoPiece outer)
        {
            if (inner == null || outer == null || ReferenceEquals(inner, outer))
            {
                return false;
            }

            Rect innerBounds = ComputePieceBoundsWorld(inner);
            Rect outerBounds = ComputePieceBoundsWorld(outer);
            if (innerBounds.IsEmpty || outerBounds.IsEmpty || !outerBounds.Contains(innerBounds))
            {
                return false;
            }

            List<Point> points = GetPieceTestPoints(inner);
            return points.Count > 0 && points.All(p => IsWorldPointInsidePiece(outer, p));
        }

        // Coppia da esaminare: due pezzi distinti, non la stessa farfalla, con gli ingombri che si toccano.
        private bool CanManualPairOverlap(IsoPiece a, IsoPiece b)
        {
            if (a == null || b == null || ReferenceEquals(a, b) || AreSameButterflyPair(a, b))
            {
                return false;
            }

            Rect aBounds = ComputePieceBoundsWorld(a);
            Rect bBounds = ComputePieceBoundsWorld(b);
            return !aBounds.IsEmpty && !bBounds.IsEmpty && aBounds.IntersectsWith(bBounds);
        }

        // Penetrazione con segno: un punto campione di un pezzo sta dentro l'altro piu' a fondo
        // di epsilonMm (distanza dal contorno contata verso l'interno).
        private bool HasSignedPenetrationOverlap(IsoPiece a, IsoPiece b, double epsilonMm)
        {
            if (!CanManualPairOverlap(a, b))
            {
                return false;
            }

            return HasHardInteriorSample(a, b, epsilonMm) || HasHardInteriorSample(b, a, epsilonMm);
        }

        // Un bordo entra nell'altro pezzo: due segmenti di collisione si incrociano con il punto
        // d'incrocio lontano dagli estremi di entrambi (non un tocco di vertice).
        private bool HasManualStrictEdgePenetrationOverlap(IsoPiece a, IsoPiece b)
        {
            if (!CanManualPairOverlap(a, b))
            {
                return false;
            }

            double tol = GetCollisionTolerance(0.05, 0.8);
            double touch = GetTrueEndpointTouchTolerance(tol);
            List<Segment2D> aSegments = GetContourBoundarySegmentsForCollision(a, tol);
            List<Segment2D> bSegments = GetContourBoundarySegmentsForCollision(b, tol);
            SegmentSpatialHashGrid bGrid = new SegmentSpatialHashGrid(bSegments, 40.0);

            for (int i = 0; i < aSegments.Count; i++)
            {
                Segment2D sa = aSegments[i];
                foreach (SegmentGridItem item in bGrid.Query(sa, touch))
                {
                    Segment2D sb = item.Segment;

                    // I bordi quasi paralleli (contatto o sovrapposizione radente) sono del controllo 843.
                    if (SegmentAngleDifferenceDeg(sa.A, sa.B, sb.A, sb.B) <= 5.0)
                    {
                        continue;
                    }

                    if (StrictSegmentsInteriorCross(sa.A, sa.B, sb.A, sb.B, touch))
                    {
                        CollisionDiagLog("MANUAL-STRICT-EDGE-PENETRATION", a, i, sa.A, sa.B, b, item.Index, sb.A, sb.B, tol, touch);
                        return true;
                    }
                }
            }

            return false;
        }

        // PATCH 843: segmenti quasi paralleli e vicini sono un contatto se i due materiali stanno
        // da parti opposte; se stanno dalla stessa parte e' una sovrapposizione dura.
        private bool HasManualNearParallelHardOverlap843(IsoPiece a, IsoPiece b)
        {
            if (a == null || b == null || ReferenceEquals(a, b) || AreSameButterflyPair(a, b))
            {
                return false;
            }

            double tol = GetCollisionTolerance(0.05, 0.8);
            double segTol = GetCollisionSegmentTolerance(0.28);
            double nearTol = GetManualEdgeProtectionTolerance(tol, segTol);
            double probe = nearTol * 2.0;

            Rect aBounds = ComputePieceBoundsWorld(a);
            Rect bBounds = ComputePieceBoundsWorld(b);
            if (aBounds.IsEmpty || bBounds.IsEmpty)
            {
                return false;
            }

            aBounds.Inflate(nearTol, nearTol);
            if (!aBounds.IntersectsWith(bBounds))
            {
                return false;
            }

            List<Segment2D> aSegments = GetContourBoundarySegmentsForCollision(a, tol);
            List<Segment2D> bSegments = GetContourBoundarySegmentsForCollision(b, tol);
            SegmentSpatialHashGrid bGrid = new SegmentSpatialHashGrid(bSegments, 40.0);

            for (int i = 0; i < aSegments.Count; i++)
            {
                Segment2D sa = aSegments[i];
                double la = Dist(sa.A, sa.B);
                if (la < 1e-3)
                {
                    continue;
                }

                Vector u = (sa.B - sa.A) / la;
                foreach (SegmentGridItem item in bGrid.Query(sa, nearTol))
                {
                    Segment2D sb = item.Segment;
                    if (SegmentAngleDifferenceDeg(sa.A, sa.B, sb.A, sb.B) > 5.0 ||
                        SegmentToSegmentDistanceNoIntersect(sa.A, sa.B, sb.A, sb.B) > nearTol)
                    {
                        continue;
                    }

                    // Tratto comune dei due segmenti, misurato lungo sa.
                    double t1 = Vector.Multiply(sb.A - sa.A, u);
                    double t2 = Vector.Multiply(sb.B - sa.A, u);
                    double low = Math.Max(0.0, Math.Min(t1, t2));
                    double high = Math.Min(la, Math.Max(t1, t2));
                    if (high - low <= nearTol)
                    {
                        continue;
                    }

                    Point mid = sa.A + u * ((low + high) * 0.5);
                    Vector normal = new Vector(-u.Y, u.X) * probe;
                    foreach (Point p in new[] { mid + normal, mid - normal })
                    {
                        if (IsWorldPointInsidePiece(a, p) && IsWorldPointInsidePiece(b, p))
                        {
                            CollisionDiagLog("MANUAL-NEAR-PARALLEL-HARD-843", a, i, sa.A, sa.B, b, item.Index, sb.A, sb.B, tol, nearTol);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // PATCH 842: un segmento del contorno di un pezzo corre dentro il riempimento dell'altro:
        // un punto lungo il segmento sta nella fill geometry e lontano dal suo bordo.
        private bool HasManualSegmentInsideFillPenetration842(IsoPiece a, IsoPiece b)
        {
            if (!CanManualPairOverlap(a, b))
            {
                return false;
            }

            double tol = GetCollisionTolerance(0.05, 0.8);
            double depth = GetTrueEndpointTouchTolerance(tol);

            foreach ((IsoPiece source, IsoPiece target) in new[] { (a, b), (b, a) })
            {
                Geometry? fill = BuildPieceFillGeometry(target);
                if (fill == null || fill.IsEmpty())
                {
                    continue;
                }

                Rect fillBounds = fill.Bounds;
                List<Segment2D> segments = GetContourBoundarySegmentsForCollision(source, tol);
                for (int i = 0; i < segments.Count; i++)
                {
                    Segment2D s = segments[i];
                    if (!fillBounds.IntersectsWith(new Rect(s.A, s.B)))
                    {
                        continue;
                    }

                    for (int k = 1; k <= 3; k++)
                    {
                        Point p = s.A + (s.B - s.A) * (k / 4.0);
                        if (fill.FillContains(p) && DistanceToPieceContour(target, p) > depth)
                        {
                            CollisionDiagLog("MANUAL-SEGMENT-INSIDE-FILL-842", source, i, s.A, s.B, target, -1, p, p, tol, depth);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // Problema reale del gruppo: fuori dal materasso, contorni che si incrociano davvero
        // o dentro il materiale di un pezzo composto.
        private bool MovingButterflyGroupHasRealProblem(IsoPiece selected)
        {
            if (_doc == null || selected == null)
            {
                return false;
            }

            return GetButterflyMoveGroup(selected).Any(PieceOutsidePlacementArea) ||
                   MovingButterflyGroupHasCollision(selected) ||
                   MovingPieceInsideCompositePiece(selected);
        }

        private bool MovingButterflyGroupHasSignedPenetrationProblem(IsoPiece selected)
        {
            return MovingButterflyGroupHasPairProblem(selected, (a, b) => HasSignedPenetrationOverlap(a, b, 0.01));
        }

        private bool MovingButterflyGroupHasManualStrictEdgePenetrationProblem(IsoPiece selected)
        {
            return MovingButterflyGroupHasPairProblem(selected, HasManualStrictEdgePenetrationOverlap);
        }

        private bool MovingButterflyGroupHasManualNearParallelHardOverlap843(IsoPiece selected)
        {
            return MovingButterflyGroupHasPairProblem(selected, HasManualNearParallelHardOverlap843);
        }

        private bool MovingButterflyGroupHasManualSegmentInsideFillProblem842(IsoPiece selected)
        {
            return MovingButterflyGroupHasPairProblem(selected, HasManualSegmentInsideFillPenetration842);
        }

        // Ogni pezzo del gruppo in movimento contro gli altri pezzi del documento.
        private bool MovingButterflyGroupHasPairProblem(IsoPiece selected, Func<IsoPiece, IsoPiece, bool> pairProblem)
        {
            if (_doc == null || selected == null)
            {
                return false;
            }

            List<IsoPiece> group = GetButterflyMoveGroup(selected);
            HashSet<IsoPiece> groupSet = new HashSet<IsoPiece>(group);

            foreach (IsoPiece gp in group)
            {
                foreach (IsoPiece other in _doc.Pieces)
                {
                    if (other == null || groupSet.Contains(other) || AreSameButterflyPair(gp, other))
                    {
                        continue;
                    }

                    if (pairProblem(gp, other))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Filtro economico del nesting interno: il candidato si sovrappone davvero a un pezzo
        // gia' piazzato che gli sta vicino.
        private bool InternalNestingOverlapsOtherPieces(IsoPiece piece, List<IsoPiece> placedPieces, double buffer)
        {
            if (piece == null || placedPieces == null)
            {
                return false;
            }

            Rect bounds = piece.Bounds;
            if (bounds.IsEmpty)
            {
                return false;
            }

            bounds.Inflate(Math.Max(0.0, buffer), Math.Max(0.0, buffer));
            double tol = GetCollisionTolerance(0.05, 0.5);

            foreach (IsoPiece other in placedPieces)
            {
                if (other == null || ReferenceEquals(piece, other) || AreSameButterflyPair(piece, other))
                {
                    continue;
                }

                if (bounds.IntersectsWith(other.Bounds) && PiecesOverlapForNesting(piece, other, tol))
                {
                    return true;
                }
            }

            return false;
        }

        // Le righe COLL-DIAG possono nascere fuori dal thread della finestra (nesting):
        // passano dal Dispatcher e non devono mai fermare il controllo collisioni.
        private void CollisionDiagSafeLog(string line)
        {
            try
            {
                Dispatcher? dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke(new Action(() => Log(line)), DispatcherPriority.Background);
                }
                else
                {
                    Log(line);
                }
            }
            catch
            {
                // Solo diagnostica.
            }
        }
    }
}
