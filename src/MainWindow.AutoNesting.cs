/*
 * Supports automatic nesting with geometric tests, placement compaction, guards that stop a run,
 * and helpers for the experimental placement kernel. The overlap tests work in layers: a
 * bounding-box reject, then strict segment crossings, then contour sample points that sit inside
 * the other piece deeper than a tolerance. Validator and bounds-provider factories clone every
 * document piece when they are created, so later edits to the live pieces do not change the
 * geometry they see. The live-placement callback and the rollback helper share the document, the
 * parking shelf and the placement width box with the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds test points for a piece. These are the bounds centre, four inset corners, and the
        /// contour samples. The samples are thinned by a stride when there are more than
        /// MaxCollisionDebugOverlayItems. With integer division, 450 samples and a limit of 200
        /// give a stride of 2, so 225 samples are kept. Points that match when rounded to 2
        /// decimals are merged, and the first one is kept.
        /// </summary>
        private List<Point> GetSolidAreaTestPoints(IsoPiece piece)
        {
            var points = new List<Point>();
            var bounds = piece.Bounds;

            if (!bounds.IsEmpty)
            {
                // The inset is 10% of the size, capped at 2. A 50 mm wide box gives 2 and a 10 mm
                // one gives 1, so the corner points stay just inside the box.
                double ix = Math.Min(2.0, Math.Max(0, bounds.Width * 0.10));
                double iy = Math.Min(2.0, Math.Max(0, bounds.Height * 0.10));

                points.Add(new Point(bounds.Left + bounds.Width / 2.0, bounds.Top + bounds.Height / 2.0));
                points.Add(new Point(bounds.Left + ix, bounds.Top + iy));
                points.Add(new Point(bounds.Right - ix, bounds.Top + iy));
                points.Add(new Point(bounds.Left + ix, bounds.Bottom - iy));
                points.Add(new Point(bounds.Right - ix, bounds.Bottom - iy));
            }

            var cpuPoints = GetPieceTestPoints(piece);

            if (cpuPoints.Count <= MaxCollisionDebugOverlayItems)
            {
                points.AddRange(cpuPoints);
            }
            else
            {
                int stride = Math.Max(1, cpuPoints.Count / MaxCollisionDebugOverlayItems);

                for (int i = 0; i < cpuPoints.Count; i += stride)
                    points.Add(cpuPoints[i]);
            }

            return points
                .GroupBy(p => (Math.Round(p.X, 2), Math.Round(p.Y, 2)))
                .Select(g => g.First())
                .ToList();
        }


        /// <summary>
        /// Without settings the gap defaults to 0.03. That gives 0.18 in the normal mode, and 0.17
        /// if industrial mode is on (0.03 + 0.14, above the 0.16 floor). Negative gaps are treated
        /// as 0.
        /// </summary>
        private double GetFinalHardValidationBufferMm()
        {
            double safetyGap = Math.Max(0, _settings?.AutomaticSafetyGapMm ?? 0.03);

            if (_settings?.IndustrialNestingMode == true)
                return Math.Max(0.16, safetyGap + 0.14);

            return Math.Max(0.18, safetyGap + 0.15);
        }


        private bool PiecesOverlapWithBuffer(IsoPiece a, IsoPiece b, double bufferMm)
        {
            return IsInvalidNestingPlacement(a, b, bufferMm, false);
        }


        /// <summary>
        /// Uses strict sign products, so segments that only touch at an endpoint, or that are
        /// collinear, do not count as intersecting.
        /// </summary>
        private bool SegmentsIntersect(IsoPoint p1, IsoPoint p2, IsoPoint q1, IsoPoint q2)
        {
            double d1 = Orientation(p1, p2, q1);
            double d2 = Orientation(p1, p2, q2);
            double d3 = Orientation(q1, q2, p1);
            double d4 = Orientation(q1, q2, p2);

            return ((d1 * d2) < 0) && ((d3 * d4) < 0);
        }


        /// <summary>
        /// Gives the cross product of b−a and c−a. Its sign tells which side of line ab the point c
        /// lies on, and 0 means the three points are collinear. For a=(0,0), b=(1,0), c=(0,1) the
        /// result is 1.
        /// </summary>
        private double Orientation(IsoPoint a, IsoPoint b, IsoPoint c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }


        /// <summary>
        /// Uses even-odd ray casting: each edge that straddles p's Y and crosses to the right of p
        /// flips the result.
        /// </summary>
        private bool PointInsidePolygon(IsoPoint p, List<IsoPoint> poly)
        {
            bool inside = false;

            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                IsoPoint pi = poly[i];
                IsoPoint pj = poly[j];

                bool intersect =
                    ((pi.Y > p.Y) != (pj.Y > p.Y)) &&
                    (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / ((pj.Y - pi.Y + 1e-6)) + pi.X);

                if (intersect)
                    inside = !inside;
            }

            return inside;
        }


        /// <summary>
        /// For 2D segments that do not cross, the shortest distance is always reached at an
        /// endpoint of one of them. So the minimum of the four endpoint-to-segment distances is
        /// exact, and crossing segments return 0.
        /// </summary>
        private double SegmentToSegmentDistance(
            Point a1,
            Point a2,
            Point b1,
            Point b2)
        {
            if (SegmentsReallyCross(a1, a2, b1, b2, 0.01))
                return 0;

            double d1 = DistancePointToSegment(a1, b1, b2);
            double d2 = DistancePointToSegment(a2, b1, b2);
            double d3 = DistancePointToSegment(b1, a1, a2);
            double d4 = DistancePointToSegment(b2, a1, a2);

            return Math.Min(Math.Min(d1, d2), Math.Min(d3, d4));
        }


        /// <summary>
        /// The bounding-box test exits early. Edges that cross within tol mean overlap. Otherwise a
        /// sampled point of one piece counts only when it lies inside the other and more than tol
        /// from that piece's contour, so shallow contact is allowed.
        /// </summary>
        private bool PiecesOverlapForNesting(IsoPiece a, IsoPiece b, double tol)
        {
            Rect ba = a.Bounds;
            Rect bb = b.Bounds;

            if (!ba.IntersectsWith(bb))
                return false;

            var asegs = GetPieceSegments(a);
            var bsegs = GetPieceSegments(b);

            foreach (var sa in asegs)
            foreach (var sb in bsegs)
            {
                if (SegmentsReallyCross(sa.A, sa.B, sb.A, sb.B, tol))
                    return true;
            }

            foreach (Point p in GetPieceTestPoints(a))
            {
                if (IsWorldPointInsidePiece(b, p))
                {
                    double penetration = DistanceToPieceContour(b, p);
                    if (penetration > tol)
                        return true;
                }
            }

            foreach (Point p in GetPieceTestPoints(b))
            {
                if (IsWorldPointInsidePiece(a, p))
                {
                    double penetration = DistanceToPieceContour(a, p);
                    if (penetration > tol)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Slides left first and then up from the new position. Swapping the order would pack
        /// pieces toward the top before the left.
        /// </summary>
        private void CompactPlacedPiece(IsoPiece piece)
        {
            if (_doc == null || piece == null)
                return;

            CompactPieceDirection(piece, -1, 0);
            CompactPieceDirection(piece, 0, -1);
        }

        /// <summary>
        /// Moves in steps of 1 mm until the area, collision or composite check fails, then puts
        /// back the last accepted offsets. The result lies within one step of contact. If the start
        /// position already fails, the piece ends where it began. The loop ends only when one of
        /// these checks reports a problem.
        /// </summary>
        private void CompactPieceDirection(IsoPiece piece, double dirX, double dirY)
        {
            if (_doc == null || piece == null)
                return;

            double step = 1.0;
            double oldX;
            double oldY;

            do
            {
                oldX = piece.OffsetX;
                oldY = piece.OffsetY;

                piece.OffsetX += dirX * step;
                piece.OffsetY += dirY * step;
            }
            while (!PieceOutsidePlacementArea(piece) &&
                   !NestingPieceHasCollision(piece) &&
                   !MovingPieceInsideCompositePiece(piece));

            piece.OffsetX = oldX;
            piece.OffsetY = oldY;
        }


        /// <summary>
        /// Uses a buffer of 0. It skips the piece itself and any piece outside the placement area,
        /// so pieces still waiting off the sheet never block.
        /// </summary>
        private bool NestingPieceHasCollision(IsoPiece piece)
        {
            if (_doc == null || piece == null)
                return false;

            foreach (var other in _doc.Pieces)
            {
                if (ReferenceEquals(piece, other))
                    continue;

                if (PieceOutsidePlacementArea(other))
                    continue;

                if (IsInvalidNestingPlacement(piece, other, 0.0, false))
                    return true;
            }

            return false;
        }


        /// <summary>
        /// For each pair of consecutive valid contour points, adds the first point and the
        /// midpoint, shifted into world coordinates by the piece offset. A contour with fewer than
        /// two points gives no points. The last point is added only as a midpoint end, unless the
        /// contour repeats it earlier.
        /// </summary>
        private List<Point> GetPieceTestPoints(IsoPiece piece)
{
    var points = new List<Point>();

    for (int i = 1; i < piece.Contour.Count; i++)
    {
        var a = piece.Contour[i - 1];
        var b = piece.Contour[i];

        if (!IsValidPoint(a) || !IsValidPoint(b))
            continue;

        Point pa = new Point(a.X + piece.OffsetX, a.Y + piece.OffsetY);
        Point pb = new Point(b.X + piece.OffsetX, b.Y + piece.OffsetY);

        points.Add(pa);

        points.Add(new Point(
            (pa.X + pb.X) / 2.0,
            (pa.Y + pb.Y) / 2.0));
    }

    return points;
}


        /// <summary>
        /// Mode 90 tries 180° before the quarter turns. Any other value, including 0 or 45, gives
        /// only 0°.
        /// </summary>
        private IEnumerable<double> GetAllowedNestAngles(
            NestingOptions options)
        {
            int step = options.RotationModeDegrees;

            if (step == 90)
                return new[] { 0.0, 180.0, 90.0, 270.0 };

            if (step == 180)
                return new[] { 0.0, 180.0 };

            // Se non c'è rotazione, non far perdere tempo
            // ripetendo sempre 0°.
            return new[] { 0.0 };
        }


        private void RotatePieceForNesting(
            IsoPiece piece,
            double angle)
        {
            // Angles under 0.1° in magnitude are skipped, so the 0° entry from
            // GetAllowedNestAngles leaves the piece untouched.
            if (Math.Abs(angle) < 0.1)
                return;

            RotatePiece(piece, angle);
        }

private int CountSpecialNestingConstraints824()
{
    return CountButterflyAutomaticNestingBlockers900();
}

/// <summary>
/// Joins the document pieces and the shelf pieces. Distinct uses the default equality, so a piece
/// on both lists is counted once. A piece counts if any of the four butterfly markers is set.
/// </summary>
private int CountButterflyAutomaticNestingBlockers900()
{
    var pieces = System.Linq.Enumerable.Empty<IsoPiece>();

    if (_doc?.Pieces != null)
        pieces = pieces.Concat(_doc.Pieces);

    if (_parkingShelfPieces != null)
        pieces = pieces.Concat(_parkingShelfPieces);

    // La farfalla/figura terminale non deve restare invisibile al nesting.
    // Se il documento contiene pezzi fustellati a farfalla, il processo automatico
    // non parte: va bloccata la scelta automatica del piazzamento.
    return pieces
        .Where(p => p != null)
        .Distinct()
        .Count(p =>
            p.ButterflyCutEnabled ||
            p.IsButterflySplit ||
            !string.IsNullOrWhiteSpace(p.ButterflyGroupId) ||
            (p.ButterflyFoldLine != null && p.ButterflyFoldLine.Count > 0));
}

/// <summary>
/// A true result means the run must not start. It is still true if the message box throws, because
/// that error is swallowed after logging.
/// </summary>
private bool TryBlockAutomaticNestingForButterfly900(string sourceLabel)
{
    int blockers = CountButterflyAutomaticNestingBlockers900();

    if (blockers <= 0)
        return false;

    string msg =
        $"PATCH 900 AUTONEST BLOCKED: reason=butterfly-pieces, count={blockers}, source={sourceLabel}; " +
        $"piazzamento automatico non avviato. Rimuovere/disabilitare la farfalla prima di rilanciare il nesting.";

    Log(msg);

    try
    {
        System.Windows.MessageBox.Show(
            this,
            "Sono presenti pezzi a farfalla.\n\n" +
            "Il piazzamento automatico non puo' essere eseguito con pezzi a farfalla.\n" +
            "Disabilita/rimuovi la farfalla e poi rilancia il nesting.",
            "Nesting automatico bloccato",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }
    catch
    {
        // Non bloccare il thread UI se la finestra non e' disponibile.
    }

    return true;
}

private int CountLockedAutomaticNestingConstraints900()
{
    var pieces = System.Linq.Enumerable.Empty<IsoPiece>();

    if (_doc?.Pieces != null)
        pieces = pieces.Concat(_doc.Pieces);

    if (_parkingShelfPieces != null)
        pieces = pieces.Concat(_parkingShelfPieces);

    // Uses the same document-plus-shelf union and de-duplication as the butterfly count, but
    // counts locked pieces.
    return pieces
        .Where(p => p != null)
        .Distinct()
        .Count(p => p.Locked);
}

        /// <summary>
        /// The returned validator checks, in order: a null candidate, locked pieces at their
        /// current offsets with rotation 0, the placed-and-locked list, and finally the translated
        /// placement geometry.
        /// </summary>
        private Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>
            CreateExperimentalKernelCandidateValidator(
                double bufferMm,
                double expandableWidthMm)
        {
            bool trueZero = bufferMm <= 0.0001;

            // ToDictionary throws if the same piece appears twice in the document list, so the
            // factory needs unique entries.
            var sourceGeometry = (_doc?.Pieces ?? Enumerable.Empty<IsoPiece>())
                .Where(p => p != null)
                .ToDictionary(
                    p => p,
                    CloneExperimentalKernelSourcePiece);

            var lockedObstaclePlacements824 = (_doc?.Pieces ?? Enumerable.Empty<IsoPiece>())
                .Where(p => p != null && p.Locked)
                .Select(p => new ExperimentalKernelPlacement
                {
                    Piece = p,
                    OffsetX = p.OffsetX,
                    OffsetY = p.OffsetY,
                    RotationDeg = 0.0
                })
                .ToList();

            var transformedCache = new Dictionary<
                ValueTuple<IsoPiece, long, long, long>,
                IsoPiece>();

            return (candidate, placedAndLocked) =>
            {
                if (candidate?.Piece == null)
                    return ExperimentalKernelValidationResult.ExactOverlap;

                if (lockedObstaclePlacements824.Count > 0)
                {
                    var lockedOverlapReason = ValidateExperimental936CandidateAgainstPlacements(
                        candidate,
                        lockedObstaclePlacements824,
                        bufferMm,
                        expandableWidthMm,
                        sourceGeometry);

                    // Any reason from the locked-obstacle check is reported as ExactOverlap,
                    // whatever reason it gave.
                    if (lockedOverlapReason != null)
                        return ExperimentalKernelValidationResult.ExactOverlap;
                }

                var validationReason = ValidateShapeTheoryCandidateAgainstPlacements(
                    candidate,
                    placedAndLocked,
                    bufferMm,
                    expandableWidthMm,
                    sourceGeometry);

                // A non-null reason is returned at once, so the final evaluation runs only for
                // candidates that passed both list checks.
                if (validationReason != null)
                    return validationReason;

                return EvaluateExperimental936TranslatedCandidatePlacement(
                    BuildExperimental936PlacementPiece(candidate, sourceGeometry),
                    placedAndLocked,
                    bufferMm,
                    sourceGeometry);
            };
        }
        /// <summary>
        /// Gives cached world bounds for a placement, using the cloned source geometry captured
        /// when the factory is called.
        /// </summary>
        private Func<ExperimentalKernelPlacement, Rect> CreateExperimentalKernelPlacementBoundsProvider()
        {
            var sourceGeometry = (_doc?.Pieces ?? Enumerable.Empty<IsoPiece>())
                .Where(p => p != null)
                .ToDictionary(
                    p => p,
                    CloneExperimentalKernelSourcePiece);

            var cache = new Dictionary<
                ValueTuple<IsoPiece, long, long, long>,
                Rect>();

            return placement =>
            {
                // The key rounds offsets and the normalized angle to thousandths. For example,
                // OffsetX 12.3456 becomes 12346, so placements that differ by less than 0.0005
                // share an entry.
                var key = new ValueTuple<IsoPiece, long, long, long>(
                    placement.Piece,
                    (long)Math.Round(placement.OffsetX * 1000.0),
                    (long)Math.Round(placement.OffsetY * 1000.0),
                    (long)Math.Round(NormalizeAngle(placement.RotationDeg) * 1000.0));

                if (cache.TryGetValue(key, out var cachedBounds))
                    return cachedBounds;

                var bounds =
                    ComputePieceBoundsWorld(BuildExperimental936PlacementPiece(placement, sourceGeometry));

                cache[key] = bounds;
                return bounds;
            };
        }


        /// <summary>
        /// Copies only the name, the butterfly fields and a fresh list of contour points. Offsets
        /// and other properties keep IsoPiece defaults, so placements add their own transform to an
        /// untransformed shape.
        /// </summary>
        private IsoPiece CloneExperimentalKernelSourcePiece(IsoPiece source)
        {
            var clone = new IsoPiece
            {
                Name = source.Name,
                ButterflyCutEnabled = source.ButterflyCutEnabled,
                IsButterflySplit = source.IsButterflySplit,
                ButterflyGroupId = source.ButterflyGroupId
            };

            foreach (var point in source.Contour)
            {
                clone.Contour.Add(new IsoPoint(point.X, point.Y));
            }

            return clone;
        }


        /// <summary>
        /// Example: with a base width of 1000, unlocked pieces 200, 300 and 400 wide, and a buffer
        /// of 0.18, the sum is 900 + 0.36 + max(500, 250) = 1400.36, and that is returned. The base
        /// width is the result when the estimate is smaller. Pieces with empty bounds add no width
        /// but still count toward the separators.
        /// </summary>
        private double ComputeExperimentalExpandableSearchWidth(
            double bufferMm)
        {
            if (_doc == null)
                return 0;

            // The null-conditional comparison is false when there is no placement area, so the
            // document width is used instead.
            double baseWidth =
                _doc.PlacementArea?.WidthMm > 0
                    ? _doc.PlacementArea.WidthMm
                    : Math.Max(0, _doc.Width);

            var pieces = _doc.Pieces
                .Where(p => p != null && !p.Locked)
                .ToList();

            double totalWidth = 0;

            foreach (var piece in pieces)
            {
                var bounds = ComputePieceBoundsWorld(piece);

                if (bounds.IsEmpty)
                    continue;

                totalWidth += Math.Max(0, bounds.Width);
            }

            // Stima conservativa della "tela" necessaria:
            // somma larghezza pezzi + distacco tra pezzi + margine esplorativo.
            double separatorsWidth =
                Math.Max(0, bufferMm) *
                Math.Max(0, pieces.Count - 1);

            double spareMargin =
                Math.Max(
                    500.0,
                    baseWidth * 0.25);

            return Math.Max(
                baseWidth,
                totalWidth + separatorsWidth + spareMargin);
        }


        /// <summary>
        /// The flags and the counter live in the closure, so each callback logs its first frame and
        /// first rejection once. The stop flag is checked before dispatching and again on the UI
        /// thread, because a stop can arrive while the call waits.
        /// </summary>
        private Action<ExperimentalLivePlacementUpdate>
            CreateExperimentalLivePlacementCallback(
                NestingProgressWindow progressWindow,
                double liveRightMarginMm)
        {
            bool livePreviewFirstFrameLogged = false;
            bool livePreviewOutsideLogged = false;
            int livePreviewOutsideCount = 0;

            return update =>
            {
                if (_autoNestStopRequested || update == null)
                    return;

                // Invoke blocks the calling thread until the UI update finishes at Background
                // priority, so the updates reach the document one at a time.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_autoNestStopRequested || _doc == null || update.Piece == null)
                        return;

                    // The snapshot lets a rejected preview put the piece back exactly as it was.
                    var beforeSnap = CapturePieceNestSnapshot(update.Piece);

                    ApplyExperimentalPlacementWithEngineTransform(
                        update.Piece,
                        new ExperimentalPiecePlacement
                        {
                            OffsetX = update.OffsetX,
                            OffsetY = update.OffsetY,
                            RotationDeg = update.RotationDeg
                        });

                    var testBounds = ComputePieceBoundsWorld(update.Piece);

                    var area = GetPlacementAreaRect();
                    double originX = area.IsEmpty ? 0 : area.Left;
                    double originY = area.IsEmpty ? 0 : area.Top;
                    double areaHeight = area.IsEmpty
                        ? Math.Max(0, _doc.PlacementArea?.HeightMm ?? _doc.Height)
                        : area.Height;

                    // Il piazzamento live non deve spostare o ricentrare la carta.
                    if (!livePreviewFirstFrameLogged)
                    {
                        livePreviewFirstFrameLogged = true;
                        double firstGap = testBounds.IsEmpty ? 0 : Math.Max(0, testBounds.Left - originX);
                        Log($"PATCH 649B LIVE PREVIEW GUARD: origin-shift-disabled=yes, " +
                            $"first-piece={update.Piece.Name ?? "-"}, " +
                            $"first-left={(testBounds.IsEmpty ? 0 : testBounds.Left):0.###} mm, " +
                            $"engine-origin-gap={firstGap:0.###} mm.");
                    }

                    // Only the vertical extent is checked, with a 0.25 mm tolerance. Running off
                    // to the right is handled by widening the area instead.
                    bool outside =
                        testBounds.IsEmpty ||
                        testBounds.Top < originY - 0.25 ||
                        testBounds.Bottom > originY + areaHeight + 0.25;


                    if (outside)
                    {
                        livePreviewOutsideCount++;
                        RestorePieceNestSnapshot(update.Piece, beforeSnap);

                        if (!livePreviewOutsideLogged)
                        {
                            livePreviewOutsideLogged = true;
                            Log($"PATCH 649B LIVE PREVIEW GUARD: outside-preview-piece kept-in-appoggio, " +
                                $"count={livePreviewOutsideCount}, piece={update.Piece.Name ?? "-"}.");
                        }

                        RedrawParkingShelf();
                        Redraw();
                        return;
                    }

                    // Example: with origin 0, a right edge at 1210 and a margin of 10, this gives
                    // 1220. Against a width of 1200 that is larger by more than 0.01, so the area
                    // and the width box are set to 1220.
                    double occupiedRight = testBounds.IsEmpty
                        ? _doc.PlacementArea.WidthMm
                        : Math.Max(
                            _doc.PlacementArea.WidthMm,
                            testBounds.Right - originX + Math.Max(0, liveRightMarginMm));

                    if (occupiedRight > _doc.PlacementArea.WidthMm + 0.01)
                    {
                        _doc.PlacementArea.WidthMm = occupiedRight;
                        PlacementWidthBox.Text =
                            occupiedRight.ToString(
                                "0.##",
                                CultureInfo.InvariantCulture);
                    }

                    MarkPieceAsPlacedFromParkingShelf(update.Piece);
                    progressWindow.UpdatePlacedPiecesStats(update.PlacedCount);

                    RedrawParkingShelf();
                    Redraw();
                }, System.Windows.Threading.DispatcherPriority.Background);
            };
        }


        /// <summary>
        /// Undoes a run. It restores the snapshot, drops pieces added during the run, re-adds
        /// missing originals, and rebuilds the shelf in its original order without duplicates.
        /// Re-added pieces are appended in set order, so their position in the list may change.
        /// </summary>
        private void RestoreExperimentalParkingShelfAfterRollback(
            Dictionary<IsoPiece, PieceNestSnapshot> backup,
            HashSet<IsoPiece> originalDocumentPieces,
            IReadOnlyList<IsoPiece> originalParkingShelf,
            double originalPlacementWidthMm)
        {
            if (_doc == null)
                return;

            RestoreNestDocumentSnapshot(backup);

            var injectedPieces = _doc.Pieces
                .Where(p => !originalDocumentPieces.Contains(p))
                .ToList();

            foreach (var piece in injectedPieces)
            {
                _doc.Pieces.Remove(piece);
            }

            foreach (var piece in originalDocumentPieces)
            {
                if (!_doc.Pieces.Contains(piece))
                    _doc.Pieces.Add(piece);
            }

            _parkingShelfPieces.Clear();

            foreach (var piece in originalParkingShelf)
            {
                if (!_parkingShelfPieces.Contains(piece))
                    _parkingShelfPieces.Add(piece);
            }

            // Width values of 0 or below are treated as "not recorded", and the current width is
            // kept.
            if (_doc.PlacementArea != null &&
                originalPlacementWidthMm > 0)
            {
                _doc.PlacementArea.WidthMm = originalPlacementWidthMm;
                PlacementWidthBox.Text = originalPlacementWidthMm.ToString(
                    "0.##",
                    CultureInfo.InvariantCulture);
            }

            // The shelf panel is hidden when nothing is parked, so an empty restore does not leave
            // an empty panel on screen.
            ParkingShelfPanel.Visibility =
                _parkingShelfPieces.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            RefreshPiecesList();
            RedrawParkingShelf();
            Redraw();
        }
    }
}
