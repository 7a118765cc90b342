/*
 * Moves, rotates and measures piece geometry in document space, where a point's real position is
 * its stored X/Y plus its piece's OffsetX/OffsetY. Bounds are gathered over every kind of point a
 * piece holds (contour, segments, notches, holes, fold line, original contour, axis ends),
 * skipping null, NaN and infinite points. Translation and rotation add the piece offset into every
 * point and then set the offset to zero, so after either call the stored coordinates are the real
 * coordinates. Normalizing uses those bounds to shift geometry so its top-left lands at (0,0), and
 * a document move can then write the new bounds back into the document size and placement area.
 */
using PriveVia.Models;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;

namespace PriveVia.Services
{
    public static class GeometryTransformEngine
    {
        /// <summary>
        /// Returns the box around every valid point of every piece in real coordinates, or
        /// Rect.Empty when the document is null, has no pieces, or holds no valid point at all.
        /// </summary>
        public static Rect GetRealDocumentBounds(IsoDocument doc)
        {
            if (doc == null || doc.Pieces.Count == 0)
                return Rect.Empty;

            // Starting at opposite infinities lets the first valid point set both min and max; if
            // no point is included they stay infinite, which the check below turns into
            // Rect.Empty.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;

            foreach (var piece in doc.Pieces)
            {
                IncludePieceRealBounds(piece, ref minX, ref minY, ref maxX, ref maxY);
            }

            if (double.IsInfinity(minX) || double.IsInfinity(minY) ||
                double.IsInfinity(maxX) || double.IsInfinity(maxY))
                return Rect.Empty;

            // A single valid point gives a zero-size Rect at that point, not Rect.Empty, so
            // normalizing still moves it to (0,0).
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Same bounding pass as the document version but for one piece, read in real coordinates
        /// with its current offset applied.
        /// </summary>
        public static Rect GetRealPieceBounds(IsoPiece piece)
        {
            if (piece == null)
                return Rect.Empty;

            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;

            IncludePieceRealBounds(piece, ref minX, ref minY, ref maxX, ref maxY);

            if (double.IsInfinity(minX) || double.IsInfinity(minY) ||
                double.IsInfinity(maxX) || double.IsInfinity(maxY))
                return Rect.Empty;

            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Shifts all pieces by minus the bounds' top-left so the box starts at (0,0); e.g. bounds
        /// starting at (12,-4) move every point by (-12,+4). Width and height of the box are kept,
        /// and the document bounds are rewritten afterwards.
        /// </summary>
        public static void NormalizeDocumentGeometry(IsoDocument doc)
        {
            Rect rb = GetRealDocumentBounds(doc);
            if (rb.IsEmpty)
                return;

            TransformDocumentGeometry(
                doc,
                -rb.Left,
                -rb.Top,
                updateDocumentBounds: true);
        }

        /// <summary>
        /// Per-piece version: moves the piece so its own box starts at (0,0), leaving the document
        /// size and placement area as they were.
        /// </summary>
        public static void NormalizePieceGeometry(IsoPiece piece)
        {
            Rect rb = GetRealPieceBounds(piece);
            if (rb.IsEmpty)
                return;

            TransformPieceGeometry(piece,
                -rb.Left,
                -rb.Top);
        }

        /// <summary>
        /// doc must not be null, since its Pieces are read before any check. Passing false for
        /// updateDocumentBounds skips the rewrite, so a caller can move geometry and keep the
        /// document size unchanged.
        /// </summary>
        public static void TransformDocumentGeometry(
            IsoDocument doc,
            double dx,
            double dy,
            bool updateDocumentBounds = true)
        {
            foreach (IsoPiece piece in doc.Pieces)
            {
                TransformPieceGeometry(piece, dx, dy);
            }

            if (updateDocumentBounds)
                UpdateDocumentBoundsFromRealGeometry(doc);
        }

        /// <summary>
        /// Adds the piece offset and the delta to each point in one step and clears the offset, so
        /// the piece's real position moves by exactly (dx,dy). For instance with OffsetX 10, a
        /// point at X 5 and dx -3, the stored X becomes 12 and OffsetX 0: real X goes from 15 to
        /// 12.
        /// </summary>
        public static void TransformPieceGeometry(
    IsoPiece piece,
    double dx,
    double dy)
        {
            // The offsets are read once so every point below gets the same shift; they are cleared
            // only at the end, after every point has absorbed them.
            double offsetXBefore = piece.OffsetX;
            double offsetYBefore = piece.OffsetY;

            // An index loop lets elements be replaced in place; assigning into the collection
            // inside a foreach over it would break the enumeration.
            for (int i = 0; i < piece.Contour.Count; i++)
            {
                MovePointInCollection(
                    piece.Contour,
                    i,
                    offsetXBefore + dx,
                    offsetYBefore + dy);
            }

            foreach (var segment in piece.Segments)
            {
                var a = segment.A;
                var b = segment.B;

                // A null endpoint comes back null from MovePoint and is replaced here with a new
                // IsoPoint, while a NaN or infinite point is returned as it was.
                a = MovePoint(
                    a,
                    offsetXBefore + dx,
                    offsetYBefore + dy) ?? new IsoPoint();

                b = MovePoint(
                    b,
                    offsetXBefore + dx,
                    offsetYBefore + dy) ?? new IsoPoint();

                segment.A = a;
                segment.B = b;
            }

            foreach (IsoNotch notch in piece.Notches)
            {
                notch.Position = MovePoint(
                    notch.Position,
                    offsetXBefore + dx,
                    offsetYBefore + dy) ?? new IsoPoint();

                // Unlike Position, EndPosition has no fallback, so a notch without an end point
                // keeps null.
                notch.EndPosition = MovePoint(
                    notch.EndPosition,
                    offsetXBefore + dx,
                    offsetYBefore + dy);
            }

            foreach (IsoHole hole in piece.Holes)
            {
                hole.Center = MovePoint(
                    hole.Center,
                    offsetXBefore + dx,
                    offsetYBefore + dy) ?? new IsoPoint();
            }

            // Invalid fold-line and original-contour points are kept as they are rather than
            // replaced.
            for (int i = 0; i < piece.ButterflyFoldLine.Count; i++)
            {
                piece.ButterflyFoldLine[i] = MovePoint(
                    piece.ButterflyFoldLine[i],
                    offsetXBefore + dx,
                    offsetYBefore + dy)
                    ?? piece.ButterflyFoldLine[i];
            }

            for (int i = 0; i < piece.OriginalContour.Count; i++)
            {
                piece.OriginalContour[i] = MovePoint(
                    piece.OriginalContour[i],
                    offsetXBefore + dx,
                    offsetYBefore + dy)
                    ?? piece.OriginalContour[i];
            }

            piece.ButterflyAxisStart = MovePoint(
                piece.ButterflyAxisStart,
                offsetXBefore + dx,
                offsetYBefore + dy);

            piece.ButterflyAxisEnd = MovePoint(
                piece.ButterflyAxisEnd,
                offsetXBefore + dx,
                offsetYBefore + dy);

            // Done last: the offset now lives inside the coordinates, so keeping it would add it a
            // second time.
            piece.OffsetX = 0;
            piece.OffsetY = 0;
        }

        /// <summary>
        /// Rotates every point of the piece by angleDeg about origin, given in real coordinates,
        /// after adding the piece offset; the offset is then cleared as in a translation. With an
        /// angle of 90 the cosine is about 0 and the sine 1, so a real point (2,0) about origin
        /// (0,0) goes to (0,2).
        /// </summary>
        public static void RotatePieceGeometry(
    IsoPiece piece,
    double angleDeg,
    Point origin)
        {
            double offsetXBefore = piece.OffsetX;
            double offsetYBefore = piece.OffsetY;

            // Cosine and sine are computed once and shared by every point.
            double rad = angleDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);

            for (int i = 0; i < piece.Contour.Count; i++)
            {
                RotatePointInCollection(
                    piece.Contour,
                    i,
                    offsetXBefore,
                    offsetYBefore,
                    origin,
                    cos,
                    sin);
            }

            foreach (var segment in piece.Segments)
            {
                segment.A = RotatePoint(
                    segment.A,
                    offsetXBefore,
                    offsetYBefore,
                    origin,
                    cos,
                    sin) ?? new IsoPoint();

                segment.B = RotatePoint(
                    segment.B,
                    offsetXBefore,
                    offsetYBefore,
                    origin,
                    cos,
                    sin) ?? new IsoPoint();
            }

            foreach (IsoNotch notch in piece.Notches)
            {
                notch.Position = RotatePoint(
                    notch.Position,
                    offsetXBefore,
                    offsetYBefore,
                    origin,
                    cos,
                    sin) ?? new IsoPoint();

                notch.EndPosition = RotatePoint(
                    notch.EndPosition,
                    offsetXBefore,
                    offsetYBefore,
                    origin,
                    cos,
                    sin);

                // The stored notch angle turns by the same amount so it stays aligned with its
                // rotated position.
                notch.AngleDeg += angleDeg;
            }

            foreach (IsoHole hole in piece.Holes)
            {
                hole.Center = RotatePoint(
                    hole.Center,
                    offsetXBefore,
                    offsetYBefore,
                    origin,
                    cos,
                    sin) ?? new IsoPoint();
            }

            for (int i = 0; i < piece.ButterflyFoldLine.Count; i++)
            {
                piece.ButterflyFoldLine[i] = RotatePoint(
                    piece.ButterflyFoldLine[i],
                    offsetXBefore,
                    offsetYBefore,
                    origin,
                    cos,
                    sin)
                    ?? piece.ButterflyFoldLine[i];
            }

            for (int i = 0; i < piece.OriginalContour.Count; i++)
            {
                piece.OriginalContour[i] = RotatePoint(
                    piece.OriginalContour[i],
                    offsetXBefore,
                    offsetYBefore,
                    origin,
                    cos,
                    sin)
                    ?? piece.OriginalContour[i];
            }

            piece.ButterflyAxisStart = RotatePoint(
                piece.ButterflyAxisStart,
                offsetXBefore,
                offsetYBefore,
                origin,
                cos,
                sin);

            piece.ButterflyAxisEnd = RotatePoint(
                piece.ButterflyAxisEnd,
                offsetXBefore,
                offsetYBefore,
                origin,
                cos,
                sin);

            piece.OffsetX = 0;
            piece.OffsetY = 0;
        }

        /// <summary>
        /// Width and Height become the right and bottom edges measured from zero, while the
        /// placement area gets the exact box; e.g. bounds from x 10 to 50 give Width 50, OriginX 10
        /// and WidthMm 40. A document with no valid points is left unchanged.
        /// </summary>
        public static void UpdateDocumentBoundsFromRealGeometry(IsoDocument doc)
        {
            Rect rb = GetRealDocumentBounds(doc);
            if (rb.IsEmpty)
                return;

            doc.Width = rb.Right;
            doc.Height = rb.Bottom;

            doc.PlacementArea.OriginX = rb.Left;
            doc.PlacementArea.OriginY = rb.Top;
            doc.PlacementArea.WidthMm = rb.Width;
            doc.PlacementArea.HeightMm = rb.Height;
        }

        /// <summary>
        /// Feeds every point kind the piece stores into the running min/max, so the bounds cover
        /// the same points the transforms move.
        /// </summary>
        private static void IncludePieceRealBounds(
            IsoPiece piece,
            ref double minX,
            ref double minY,
            ref double maxX,
            ref double maxY)
        {
            foreach (IsoPoint p in piece.Contour)
                IncludePoint(p, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);

            foreach (IsoSegment s in piece.Segments)
            {
                IncludePoint(s.A, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);
                IncludePoint(s.B, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);
            }

            foreach (IsoNotch n in piece.Notches)
            {
                IncludePoint(n.Position, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);
                IncludePoint(n.EndPosition, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);
            }

            foreach (IsoHole h in piece.Holes)
                IncludePoint(h.Center, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);

            foreach (var p in piece.ButterflyFoldLine)
                IncludePoint(p, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);

            foreach (var p in piece.OriginalContour)
                IncludePoint(p, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);

            // The axis ends may be null; IncludePoint skips them then.
            IncludePoint(piece.ButterflyAxisStart, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);
            IncludePoint(piece.ButterflyAxisEnd, piece.OffsetX, piece.OffsetY, ref minX, ref minY, ref maxX, ref maxY);
        }

        private static void IncludePoint(
            IsoPoint p,
            double offsetX,
            double offsetY,
            ref double minX,
            ref double minY,
            ref double maxX,
            ref double maxY)
        {
            // Invalid points are skipped so one NaN or null cannot turn the box into NaN or
            // infinity.
            if (!IsValidPoint(p))
                return;

            double x = p.X + offsetX;
            double y = p.Y + offsetY;

            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        private static void MovePointInCollection(
            ObservableCollection<IsoPoint> points,
            int index,
            double dx,
            double dy)
        {
            // Nothing is written when MovePoint yields null, so a null slot stays null instead of
            // becoming a new point.
            IsoPoint p = MovePoint(points[index], dx, dy);
            if (p != null)
                points[index] = p;
        }

        /// <summary>
        /// Returns a new IsoPoint rather than changing p, so the old instance is not modified here;
        /// invalid points come back as given.
        /// </summary>
        private static IsoPoint MovePoint(IsoPoint p, double dx, double dy)
        {
            if (!IsValidPoint(p))
                return p;

            return new IsoPoint(p.X + dx, p.Y + dy);
        }

        private static void RotatePointInCollection(
            ObservableCollection<IsoPoint> points,
            int index,
            double offsetX,
            double offsetY,
            Point origin,
            double cos,
            double sin)
        {
            IsoPoint p = RotatePoint(points[index], offsetX, offsetY, origin, cos, sin);
            if (p != null)
                points[index] = p;
        }

        /// <summary>
        /// Plain 2D rotation of the offset point around origin: translate so origin is at zero,
        /// rotate with the precomputed cos/sin, translate back.
        /// </summary>
        private static IsoPoint RotatePoint(
            IsoPoint p,
            double offsetX,
            double offsetY,
            Point origin,
            double cos,
            double sin)
        {
            if (!IsValidPoint(p))
                return p;

            double x = p.X + offsetX;
            double y = p.Y + offsetY;

            double dx = x - origin.X;
            double dy = y - origin.Y;

            double rx = origin.X + dx * cos - dy * sin;
            double ry = origin.Y + dx * sin + dy * cos;

            return new IsoPoint(rx, ry);
        }

        /// <summary>
        /// A point counts as valid only when it exists and both coordinates are finite numbers.
        /// </summary>
        private static bool IsValidPoint(IsoPoint p)
        {
            return p != null
                && !double.IsNaN(p.X)
                && !double.IsNaN(p.Y)
                && !double.IsInfinity(p.X)
                && !double.IsInfinity(p.Y);
        }
    }
}
