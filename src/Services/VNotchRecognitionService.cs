/*
 * Finds V-shaped notches in the contours of IsoPiece objects, stores them as V markers in each
 * piece's Notches, and can later cut such notches out of the contour. Every entry point first
 * splits the contour into runs of finite points. TryRecognize then tests a tip vertex plus a step
 * count towards each root. Recognize keeps the best combination per vertex and accepts the results
 * by score, with no overlapping segments and no duplicate markers. Flattening finds the stored
 * notch again, splices a healed run into the contour, remaps flagged segment indexes, and then
 * removes or rewrites the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    /// <summary>
    /// Riconosce incavi a V nel contorno delle billette e li segna come marcatori.
    ///
    /// <para>Un incavo viene accettato solo se:</para>
    /// <list type="number">
    ///   <item>La punta piega in verso opposto alle pieghe del contorno alle radici.</item>
    ///   <item>Le fiancate sono quasi rette: arco e corda quasi uguali.</item>
    ///   <item>La bocca tra le due radici non attraversa il resto del contorno.</item>
    /// </list>
    /// Criteri personalizzabili:
    /// <list type="bullet">
    ///   <item>Profondit&#224;/larghezza massime dell'incavo e dimensione minima.</item>
    ///   <item>Numero di segmenti per fiancata e rapporto massimo tra le due fiancate.</item>
    ///   <item>Rapporto profondit&#224;/larghezza e tolleranze su larghezza e profondit&#224;.</item>
    /// </list>
    /// </summary>
    internal static class VNotchRecognitionService
    {
        /// <summary>
        /// Holds the outcome of one successful TryRecognize call for a tip and a pair of step
        /// counts. RootCenter is the midpoint of the chord between the two roots, and Width is that
        /// chord's length. Depth is the tip's distance from the chord segment, and AngleDeg points
        /// from RootCenter to the tip. A higher Score is better. TipIndex is the only settable
        /// property because RecognizeRun fills it in after the search.
        /// </summary>
        private sealed class VCandidate
        {
            public int TipIndex { get; set; }
            public Point RootCenter { get; init; }
            public Point LeftRoot { get; init; }
            public Point RightRoot { get; init; }
            public double Depth { get; init; }
            public double Width { get; init; }
            public double AngleDeg { get; init; }
            public bool IsInternal { get; init; }
            public int LeftSteps { get; init; }
            public int RightSteps { get; init; }
            public double Score { get; init; }
        }

        /// <summary>
        /// Describes a maximal stretch of consecutive finite points of piece.Contour. StartIndex
        /// and EndIndexExclusive address piece.Contour itself, so for a closed run they include the
        /// repeated closing point that Points leaves out. ReplaceContourRun relies on this to
        /// splice a new run back in its place.
        /// </summary>
        private sealed class ContourRun
        {
            public int StartIndex { get; init; }
            public int EndIndexExclusive { get; init; }
            public bool IsClosed { get; init; }
            public List<Point> Points { get; init; } = new();
        }

        /// <summary>
        /// Appiattisce tutti i marcatori V esistenti delle billette: chiude l'incavo nel contorno
        /// e rimuove il marcatore oppure lo converte in slit.
        /// </summary>
        public static VNotchFlattenResult FlattenExistingMarkers(IEnumerable<IsoPiece> pieces,
            bool convertToSlit)
        {
            var result = new VNotchFlattenResult();
            // Null entries are skipped, and Distinct keeps a piece listed twice from being
            // processed twice. The markers are copied to a list first because the loop removes
            // entries from piece.Notches.
            foreach (var piece in pieces.Where(p => p is not null).Distinct())
            {
                var markers = piece.Notches
                    .Where(n => n.Type == NotchType.V)
                    .ToList();
                // Each marker is flattened against the contour as the previous marker left it,
                // because TryFlattenMarker rebuilds the runs on every call.
                foreach (var marker in markers)
                {
                    if (!TryFlattenMarker(piece, marker, convertToSlit))
                    {
                        result.FailedCount++;
                        continue;
                    }

                    result.FlattenedCount++;
                    // On conversion the marker stays in Notches, because TryFlattenMarker has
                    // already rewritten it as a slit.
                    if (convertToSlit)
                        result.ConvertedToSlitCount++;
                    else
                        piece.Notches.Remove(marker);

                }
            }

            return result;
        }

        /// <summary>
        /// Appiattisce un solo marcatore V, che deve appartenere ai Notches del pezzo.
        /// </summary>
        public static VNotchFlattenResult FlattenSingleMarker(IsoPiece piece, IsoNotch marker,
            bool convertToSlit)
        {
            var result = new VNotchFlattenResult();
            // The marker must be a V that is already in this piece's Notches. Any other input
            // counts as one failure and changes nothing.
            if (piece is null || marker is null || marker.Type != NotchType.V ||
                !piece.Notches.Contains(marker))
            {
                result.FailedCount = 1;
                return result;
            }

            if (!TryFlattenMarker(piece, marker, convertToSlit))
            {
                result.FailedCount = 1;
                return result;
            }

            result.FlattenedCount = 1;
            if (convertToSlit)
                result.ConvertedToSlitCount = 1;
            else
                piece.Notches.Remove(marker);

            return result;
        }

        /// <summary>
        /// Rimuove tutti i marcatori V esistenti. Non tocca i marcatori di altro tipo.
        /// </summary>
        public static int RemoveExistingMarkers(IEnumerable<IsoPiece> pieces)
        {
            var removed = 0;
            foreach (var piece in pieces.Where(p => p is not null).Distinct())
            {
                // Walking backwards keeps RemoveAt from shifting the entries that have not been
                // visited yet.
                for (var i = piece.Notches.Count - 1; i >= 0; i--)
                {
                    if (piece.Notches[i].Type != NotchType.V) continue;
                    piece.Notches.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// Crea un marcatore V sul vertice del contorno pi&#249; vicino al click, entro la tolleranza.
        /// Tra le combinazioni riconosciute sceglie quella con meno segmenti.
        /// </summary>
        public static bool TryBuildManualMarkerAtVertex(IsoPiece piece, Point localClick,
            double clickToleranceMm, out IsoNotch? marker)
        {
            marker = null;
            if (piece is null || !double.IsFinite(localClick.X) || !double.IsFinite(localClick.Y) ||
                !double.IsFinite(clickToleranceMm) || clickToleranceMm <= 0d)
            {
                return false;
            }

            ContourRun? bestRun = null;
            var bestIndex = -1;
            var bestDistance = double.PositiveInfinity;
            // Finds the nearest vertex over every run. The strict comparison keeps the first
            // vertex found when two are equally close.
            foreach (var run in BuildContourRuns(piece))
            {
                for (var i = 0; i < run.Points.Count; i++)
                {
                    var distance = Distance(run.Points[i], localClick);
                    if (distance >= bestDistance)
                        continue;
                    bestDistance = distance;
                    bestRun = run;
                    bestIndex = i;
                }
            }

            // Nothing is built when the click is farther than the tolerance from every vertex.
            if (bestRun is null || bestIndex < 0 || bestDistance > clickToleranceMm)
                return false;

            var points = bestRun.Points;
            var minX = points.Min(point => point.X);
            var maxX = points.Max(point => point.X);
            var minY = points.Min(point => point.Y);
            var maxY = points.Max(point => point.Y);
            // localScale is the diagonal of the run's bounding box, at least 10, and serves as
            // both the maximum depth and the maximum width, so the size limits hardly restrict a
            // manual pick. For a 30 by 40 box it is 50.
            var localScale = Math.Max(10d,
                Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)));
            VCandidate? best = null;
            var bestSegmentCount = int.MaxValue;
            // Allows up to a third of the run's points per side, capped at 8. A 12-point run
            // allows 1 to 4 steps per side.
            var maxLocalSteps = Math.Min(8, Math.Max(1, points.Count / 3));
            for (var left = 1; left <= maxLocalSteps; left++)
            for (var right = 1; right <= maxLocalSteps; right++)
            {
                // On a closed run at most count minus 2 segments may be spanned, so the healed
                // outline keeps at least three points. On an open run both roots must exist.
                if (bestRun.IsClosed && left + right >= points.Count - 1)
                    continue;
                if (!bestRun.IsClosed && (bestIndex - left < 0 || bestIndex + right >= points.Count))
                    continue;
                // Minimum side length and minimum depth are fixed at 0.2 here, and the legacy
                // criteria apply.
                if (!TryRecognize(points, bestIndex, left, right,
                    localScale, localScale, 0.2, 0.2, bestRun.IsClosed,
                    VNotchRecognitionCriteria.LegacyDefaults, out var candidate))
                {
                    continue;
                }

                // The combination spanning the fewest segments wins, and the score only breaks
                // ties between equal counts.
                var segmentCount = left + right;
                if (best is null || segmentCount < bestSegmentCount ||
                    (segmentCount == bestSegmentCount && candidate.Score > best.Score))
                {
                    best = candidate;
                    bestSegmentCount = segmentCount;
                }
            }

            if (best is null)
                return false;

            var tip = points[bestIndex];
            // The duplicate tolerance is 30 percent of the smaller of depth and width, kept
            // between 0.6 and 2. Depth 5 and width 4 give 1.2.
            var tolerance = Math.Max(0.6, Math.Min(2d,
                Math.Min(best.Depth, best.Width) * 0.3));
            // An existing V marker near the same root center or the same tip blocks the new
            // marker.
            if (HasDuplicate(piece, best.RootCenter, tip, tolerance))
                return false;

            // The marker runs from the root center to the tip vertex. It is only returned through
            // the out parameter, not added to piece.Notches.
            marker = new IsoNotch
            {
                Position = new IsoPoint(best.RootCenter.X, best.RootCenter.Y),
                EndPosition = new IsoPoint(tip.X, tip.Y),
                Type = NotchType.V,
                Size = best.Depth,
                Width = best.Width,
                AngleDeg = best.AngleDeg,
                IsInternal = best.IsInternal
            };
            return true;
        }

        /// <summary>
        /// Cerca incavi V nel contorno delle billette e aggiunge un marcatore per ogni incavo
        /// non gi&#224; segnato. Con criteri non validi restituisce un risultato vuoto.
        /// </summary>
        public static VNotchRecognitionResult Recognize(IEnumerable<IsoPiece> pieces, VNotchRecognitionCriteria criteria)
        {
            var result = new VNotchRecognitionResult();
            // A missing, non-finite or out-of-range criterion returns the empty result without
            // touching any piece.
            if (pieces is null ||
                criteria is null ||
                !double.IsFinite(criteria.MaximumDepthMm) || criteria.MaximumDepthMm <= 0d ||
                !double.IsFinite(criteria.MaximumWidthMm) || criteria.MaximumWidthMm <= 0d ||
                !double.IsFinite(criteria.MinimumDimensionMm) || criteria.MinimumDimensionMm <= 0d ||
                criteria.MaximumSegmentsPerSide < 1 ||
                !double.IsFinite(criteria.MaximumSideRatio) || criteria.MaximumSideRatio < 1d ||
                !double.IsFinite(criteria.MinimumDepthWidthRatio) || criteria.MinimumDepthWidthRatio <= 0d ||
                !double.IsFinite(criteria.MaximumDepthWidthRatio) ||
                criteria.MaximumDepthWidthRatio < criteria.MinimumDepthWidthRatio ||
                !double.IsFinite(criteria.WidthToleranceMultiplier) ||
                criteria.WidthToleranceMultiplier < 1d ||
                !double.IsFinite(criteria.DepthToleranceMultiplier) ||
                criteria.DepthToleranceMultiplier < 1d)
            {
                return result;
            }

            // PieceCount counts distinct non-null pieces, including those where no notch is found.
            foreach (var piece in pieces.Where(p => p is not null).Distinct())
            {
                result.PieceCount++;
                // Each run is searched on its own, so a notch never spans the non-finite points
                // that separate runs.
                foreach (var run in BuildContourRuns(piece))
                    RecognizeRun(piece, run, criteria, result);
            }

            return result;
        }

        private static void RecognizeRun(IsoPiece piece, ContourRun run,
            VNotchRecognitionCriteria criteria, VNotchRecognitionResult result)
        {
            var contour = run.Points;
            // Runs below these sizes are skipped entirely: five points for a closed run, three for
            // an open one.
            if (contour.Count < (run.IsClosed ? 5 : 3))
                return;

            var count = contour.Count;
            // usedSegments[i] marks the segment from point i to point i+1 as already taken by an
            // accepted notch.
            var usedSegments = new bool[count];
            var raw = new List<VCandidate>();

            // First pass: for every vertex taken as tip, try each left and right step count and
            // keep the highest-scoring recognized V.
            for (var tip = 0; tip < count; tip++)
            {
                result.ScannedVertexCount++;

                var hasSizeCandidate = false;
                VCandidate? bestForVertex = null;
                var maxSteps = criteria.MaximumSegmentsPerSide;
                for (var left = 1; left <= maxSteps; left++)
                for (var right = 1; right <= maxSteps; right++)
                {
                    if (run.IsClosed && left + right >= count - 1)
                        continue;
                    if (!run.IsClosed && (tip - left < 0 || tip + right >= count))
                        continue;

                    var leftIndex = ContourIndex(tip - left, count, run.IsClosed);
                    var rightIndex = ContourIndex(tip + right, count, run.IsClosed);
                    // This looser test uses straight distances only and feeds SizeCompatibleCount.
                    // It does not decide whether a notch is accepted.
                    if (IsSizeCompatible(contour[leftIndex], contour[tip], contour[rightIndex],
                        criteria.MaximumDepthMm, criteria.MaximumWidthMm,
                        criteria.MinimumDimensionMm, criteria.MinimumDimensionMm, criteria))
                    {
                        hasSizeCandidate = true;
                    }

                    if (!TryRecognize(contour, tip, left, right,
                        criteria.MaximumDepthMm, criteria.MaximumWidthMm,
                        criteria.MinimumDimensionMm, criteria.MinimumDimensionMm,
                        run.IsClosed, criteria, out var candidate))
                    {
                        continue;
                    }

                    if (bestForVertex is null || candidate.Score > bestForVertex.Score)
                        bestForVertex = candidate;
                }

                // A vertex is counted once, however many step combinations passed the size test.
                if (hasSizeCandidate)
                    result.SizeCompatibleCount++;
                if (bestForVertex is not null)
                {
                    bestForVertex.TipIndex = tip;
                    raw.Add(bestForVertex);
                }
            }

            // Second pass: candidates are accepted greedily from the best score down, and any
            // candidate sharing a segment with an accepted one is dropped. Overlapping readings of
            // the same notch therefore yield one marker.
            foreach (var candidate in raw.OrderByDescending(c => c.Score))
            {
                var tip = candidate.TipIndex;
                if (AnyArcSegmentUsed(usedSegments, tip, candidate.LeftSteps, candidate.RightSteps,
                    count, run.IsClosed))
                {
                    continue;
                }

                // CandidateCount also includes candidates that are later rejected as duplicates.
                result.CandidateCount++;
                var root = candidate.RootCenter;
                var actualTip = contour[tip];
                var depth = candidate.Depth;
                var width = candidate.Width;
                var duplicateTolerance = Math.Max(0.6, Math.Min(2d, Math.Min(depth, width) * 0.3));
                // HasDuplicate sees pre-existing markers and also those added earlier in this
                // loop. A duplicate does not reserve its segments, so a lower-scoring candidate
                // over the same arc is still tested.
                if (HasDuplicate(piece, root, actualTip, duplicateTolerance))
                {
                    result.DuplicateCount++;
                    continue;
                }

                piece.Notches.Add(new IsoNotch
                {
                    Position = new IsoPoint(root.X, root.Y),
                    EndPosition = new IsoPoint(actualTip.X, actualTip.Y),
                    Type = NotchType.V,
                    Size = depth,
                    Width = width,
                    AngleDeg = candidate.AngleDeg,
                    IsInternal = candidate.IsInternal
                });
                // Segments are reserved only after the marker has been added.
                MarkArcSegmentsUsed(usedSegments, tip, candidate.LeftSteps, candidate.RightSteps,
                    count, run.IsClosed);
                if (candidate.IsInternal) result.InternalCount++;
                else result.ExternalCount++;
            }
        }

        /// <summary>
        /// Finds the contour notch that a stored V marker describes and cuts it out of the contour.
        /// It searches the run with the vertex nearest the stored tip and picks the recognition
        /// whose roots best match the marker's geometry. Every failure returns false before either
        /// the contour or the marker is changed.
        /// </summary>
        private static bool TryFlattenMarker(IsoPiece piece, IsoNotch marker, bool convertToSlit)
        {
            if (marker.EndPosition is null)
                return false;

            var runs = BuildContourRuns(piece);
            var storedTip = new Point(marker.EndPosition.X, marker.EndPosition.Y);
            // Only runs large enough to be searched are considered. Ordering by each run's nearest
            // vertex picks the run closest to the stored tip.
            var run = runs
                .Where(r => r.Points.Count >= (r.IsClosed ? 5 : 3))
                .OrderBy(r => r.Points.Min(p => Distance(p, storedTip)))
                .FirstOrDefault();
            if (run is null)
                return false;

            var points = run.Points;
            var tipIndex = -1;
            var tipDistance = double.PositiveInfinity;
            for (var i = 0; i < points.Count; i++)
            {
                var d = Distance(points[i], storedTip);
                if (!(d < tipDistance))
                    continue;
                tipDistance = d;
                tipIndex = i;
            }

            // For Size 10 the tip vertex must be within 1.5. Below Size 5 the floor of 0.75
            // applies.
            if (tipIndex < 0 || tipDistance > Math.Max(0.75, marker.Size * 0.15))
                return false;

            VCandidate? best = null;
            var bestScore = double.PositiveInfinity;
            var root = new Point(marker.Position.X, marker.Position.Y);
            // unit is perpendicular to the direction (cos, sin) of AngleDeg, so the expected roots
            // lie on a line through Position across the marker.
            var angle = marker.AngleDeg * Math.PI / 180d;
            var unit = new Point(-Math.Sin(angle), Math.Cos(angle));
            // Expected roots are tried at half the stored width on each side of Position, and also
            // at the full width on each side.
            var singleLeft = new Point(root.X + unit.X * marker.Width * 0.5,
                root.Y + unit.Y * marker.Width * 0.5);
            var singleRight = new Point(root.X - unit.X * marker.Width * 0.5,
                root.Y - unit.Y * marker.Width * 0.5);
            var doubleLeft = new Point(root.X + unit.X * marker.Width,
                root.Y + unit.Y * marker.Width);
            var doubleRight = new Point(root.X - unit.X * marker.Width,
                root.Y - unit.Y * marker.Width);
            // The depth and width limits are 1.25 times the stored size and width, at least 10
            // each, and the legacy tolerance multipliers apply on top.
            var legacyTolerance = Math.Max(10d, marker.Size * 1.25);
            var legacyWidthTolerance = Math.Max(10d, marker.Width * 1.25);
            // Up to four steps per side are tried. Each recognized candidate gets a cost where
            // lower is better. The cost adds the root-center offset, the root offset times 1.5,
            // the depth difference times 0.35, and the width difference times 0.15. The root
            // offset is the better of both pairings and both spacings. The width difference is
            // taken against the stored width or its double.
            for (var left = 1; left <= 4; left++)
            for (var right = 1; right <= 4; right++)
            {
                if (run.IsClosed && left + right >= points.Count - 1)
                    continue;
                if (!run.IsClosed && (tipIndex - left < 0 || tipIndex + right >= points.Count))
                    continue;

                if (!TryRecognize(points, tipIndex, left, right,
                    legacyTolerance, legacyWidthTolerance, 0.2, 0.2, run.IsClosed,
                    VNotchRecognitionCriteria.LegacyDefaults, out var candidate))
                {
                    continue;
                }

                var rootDelta = Distance(candidate.RootCenter, root);
                var cornerDelta = Math.Min(
                    Distance(candidate.LeftRoot, singleLeft) + Distance(candidate.RightRoot, singleRight),
                    Distance(candidate.LeftRoot, singleRight) + Distance(candidate.RightRoot, singleLeft));
                cornerDelta = Math.Min(cornerDelta,
                    Math.Min(Distance(candidate.LeftRoot, doubleLeft) + Distance(candidate.RightRoot, doubleRight),
                        Distance(candidate.LeftRoot, doubleRight) + Distance(candidate.RightRoot, doubleLeft)));
                var widthDelta = Math.Min(Math.Abs(candidate.Width - marker.Width),
                    Math.Abs(candidate.Width - marker.Width * 2d));
                var cornerScore = rootDelta + cornerDelta * 1.5 +
                    Math.Abs(candidate.Depth - marker.Size) * 0.35 + widthDelta * 0.15;
                if (!(cornerScore < bestScore))
                    continue;
                bestScore = cornerScore;
                best = candidate;
            }

            if (best is null)
                return false;

            // The winner is rechecked against absolute limits. With Width 10 the root center must
            // be within 1.2, and the summed root offsets within 2.4.
            var rootDifference = Distance(best.RootCenter, root);
            var cornerDifference = Math.Min(
                Distance(best.LeftRoot, singleLeft) + Distance(best.RightRoot, singleRight),
                Distance(best.LeftRoot, singleRight) + Distance(best.RightRoot, singleLeft));
            cornerDifference = Math.Min(cornerDifference,
                Math.Min(Distance(best.LeftRoot, doubleLeft) + Distance(best.RightRoot, doubleRight),
                    Distance(best.LeftRoot, doubleRight) + Distance(best.RightRoot, doubleLeft)));
            if (rootDifference > Math.Max(0.75, marker.Width * 0.12) ||
                cornerDifference > Math.Max(1.2, marker.Width * 0.24))
            {
                return false;
            }

            var leftIndex = ContourIndex(tipIndex - best.LeftSteps, points.Count, run.IsClosed);
            var rightIndex = ContourIndex(tipIndex + best.RightSteps, points.Count, run.IsClosed);
            var faceLeft = points[leftIndex];
            var faceRight = points[rightIndex];
            var actualTip = points[tipIndex];

            // The healed outline keeps both roots and drops the vertices between them, closing the
            // notch with one straight segment.
            var healed = BuildHealedContour(points, leftIndex, rightIndex);
            if (healed.Count < (run.IsClosed ? 3 : 2))
                return false;
            // The contour is changed first. The start index is then clamped in case the contour
            // became shorter, and the cached collision geometry is invalidated.
            ReplaceContourRun(piece, run, healed);
            piece.StartPointIndex = Math.Clamp(piece.StartPointIndex, 0, Math.Max(0, piece.Contour.Count - 1));
            piece.InvalidateCollisionGeometry();

            if (convertToSlit)
            {
                // The slit runs from the tip's projection onto the healing segment to the tip. Its
                // Size is therefore the tip's distance to that segment, and its angle points from
                // the projection to the tip.
                var projected = ProjectPointToSegment(actualTip, faceLeft, faceRight);
                marker.Type = NotchType.Slit;
                marker.Position = new IsoPoint(projected.X, projected.Y);
                marker.EndPosition = new IsoPoint(actualTip.X, actualTip.Y);
                marker.Size = Distance(projected, actualTip);
                marker.Width = 0d;
                marker.AngleDeg = Math.Atan2(actualTip.Y - projected.Y,
                    actualTip.X - projected.X) * 180d / Math.PI;
            }

            return true;
        }

        /// <summary>
        /// Tests whether the arc from leftSteps before tipIndex to rightSteps after it forms a V
        /// and, if so, fills candidate. The checks run from cheap size limits to side shape, then
        /// the turn at the tip against the turns at the roots, and finally a healed-outline test.
        /// It returns false at the first failure, leaving candidate as an empty placeholder.
        /// </summary>
        private static bool TryRecognize(IReadOnlyList<Point> contour, int tipIndex,
            int leftSteps, int rightSteps,
            double maximumDepth, double maximumWidth,
            double minSide, double minDepth, bool isClosed,
            VNotchRecognitionCriteria criteria, out VCandidate candidate)
        {
            candidate = new VCandidate();
            var count = contour.Count;
            var leftIndex = ContourIndex(tipIndex - leftSteps, count, isClosed);
            var rightIndex = ContourIndex(tipIndex + rightSteps, count, isClosed);
            // On open runs ContourIndex returns -1 for a root beyond either end.
            if (leftIndex < 0 || rightIndex < 0)
                return false;

            var left = contour[leftIndex];
            var tip = contour[tipIndex];
            var right = contour[rightIndex];
            var chordDirection = Unit(left, right);
            // farLeft and farRight are the neighbours just outside the arc. At an open run's end,
            // where no such neighbour exists, a point one unit further along the chord is used
            // instead.
            var farLeft = isClosed || leftIndex != 0
                ? contour[ContourIndex(leftIndex - 1, count, isClosed)]
                : new Point(left.X - chordDirection.X, left.Y - chordDirection.Y);
            var farRight = isClosed || rightIndex != count - 1
                ? contour[ContourIndex(rightIndex + 1, count, isClosed)]
                : new Point(right.X + chordDirection.X, right.Y + chordDirection.Y);

            var leftArc = ArcLengthForward(contour, leftIndex, tipIndex);
            var rightArc = ArcLengthForward(contour, tipIndex, rightIndex);
            var chordLeft = Distance(left, tip);
            var chordRight = Distance(tip, right);
            var width = Distance(left, right);
            if (leftArc < minSide || rightArc < minSide || width < minSide)
                return false;
            // Each side chord may reach 1.3 times the diagonal of maximum depth by maximum width,
            // and each arc 15 percent more. Depth 3 and width 4 give 6.5 and 7.475.
            var structuralSideLimit = Math.Sqrt(maximumDepth * maximumDepth +
                maximumWidth * maximumWidth) * 1.3;
            if (chordLeft > structuralSideLimit || chordRight > structuralSideLimit)
                return false;
            if (leftArc > structuralSideLimit * 1.15 || rightArc > structuralSideLimit * 1.15)
                return false;
            if (width > maximumWidth * criteria.WidthToleranceMultiplier)
                return false;

            var smallerSide = Math.Min(leftArc, rightArc);
            var largerSide = Math.Max(leftArc, rightArc);
            // Side balance is measured on arc lengths. With a ratio limit of 2, arcs of 3 and 7
            // are rejected.
            if (smallerSide <= 1e-6 || largerSide / smallerSide > criteria.MaximumSideRatio)
                return false;

            // Depth is the tip's distance to the chord segment between the roots.
            var depth = DistancePointToSegment(tip, left, right);
            if (depth < minDepth || depth > maximumDepth * criteria.DepthToleranceMultiplier)
                return false;
            if (depth / width < criteria.MinimumDepthWidthRatio ||
                depth / width > criteria.MaximumDepthWidthRatio)
            {
                return false;
            }
            // Detour is arc length over chord length and is never below 1. Above 1.18 a side is
            // too curved, for example an arc of 12 over a chord of 10.
            var leftDetour = leftArc / Math.Max(chordLeft, 1e-6);
            var rightDetour = rightArc / Math.Max(chordRight, 1e-6);
            if (leftDetour > 1.18 || rightDetour > 1.18)
                return false;

            var leftSide = Unit(tip, left);
            var rightSide = Unit(tip, right);
            // The cosine of the angle at the tip must lie within ±0.985. This rejects sides that
            // are almost collinear or almost folded onto each other, roughly within 10 degrees of
            // either case.
            var sideDot = Dot(leftSide, rightSide);
            if (sideDot < -0.985 || sideDot > 0.985)
                return false;

            var chordLengthSquared = width * width;
            if (chordLengthSquared <= 1e-7)
                return false;
            // The tip's projection must fall on the chord, with up to 12 percent of the chord
            // length allowed past either root.
            var chordParameter = ((tip.X - left.X) * (right.X - left.X) +
                (tip.Y - left.Y) * (right.Y - left.Y)) / chordLengthSquared;
            if (chordParameter < -0.12 || chordParameter > 1.12)
                return false;

            // tipCross is the tip's signed distance from the chord line. Every vertex between the
            // roots must lie on the tip's side and no farther from the chord than the tip, within
            // crossTolerance. guard limits the walk to count steps.
            var tipCross = Cross(new Point(right.X - left.X, right.Y - left.Y),
                new Point(tip.X - left.X, tip.Y - left.Y)) / width;
            var crossTolerance = Math.Max(0.08, depth * 0.04);
            for (int i = ContourIndex(leftIndex + 1, count, isClosed), guard = 0;
                i != rightIndex && guard < count;
                i = ContourIndex(i + 1, count, isClosed), guard++)
            {
                var p = contour[i];
                var cross = Cross(new Point(right.X - left.X, right.Y - left.Y),
                    new Point(p.X - left.X, p.Y - left.Y)) / width;
                if (cross * tipCross < -crossTolerance ||
                    Math.Abs(cross) > Math.Abs(tipCross) + crossTolerance)
                {
                    return false;
                }
            }

            // Each cross product of consecutive unit directions is the sine of the turn at that
            // point, and its sign gives the turn side. The tip's turn, taken from its immediate
            // neighbours, must be at least 0.08 in size. It must also be opposite in sign to the
            // summed turns at the two roots, whose total must be at least 0.06.
            var faceLeft = contour[ContourIndex(leftIndex + 1, count, isClosed)];
            var faceRight = contour[ContourIndex(rightIndex - 1, count, isClosed)];
            var outsideBend = Cross(Unit(farLeft, left), Unit(left, faceLeft));
            var internalContourBend = Cross(
                Unit(contour[ContourIndex(tipIndex - 1, count, isClosed)], tip),
                Unit(tip, contour[ContourIndex(tipIndex + 1, count, isClosed)]));
            var externalBend = Cross(Unit(faceRight, right), Unit(right, farRight));
            var externalBendTotal = outsideBend + externalBend;
            if (Math.Abs(internalContourBend) < 0.08 ||
                Math.Abs(externalBendTotal) < 0.06 ||
                internalContourBend * externalBendTotal >= 0d)
            {
                return false;
            }
            // Le pieghe alle due radici devono andare nello stesso verso.
            if (outsideBend * externalBend < -0.035)
                return false;

            // outwardUnit points from the chord midpoint to the tip. Unit yields a zero vector
            // when the two points coincide, and the length check rejects that case.
            var chordCenter = new Point((left.X + right.X) * 0.5, (left.Y + right.Y) * 0.5);
            var outwardUnit = Unit(chordCenter, tip);
            if (Length(outwardUnit) < 0.5)
                return false;

            // The straight segment that would replace the notch must not properly cross what
            // remains of the outline.
            var healed = BuildHealedContour(contour, leftIndex, rightIndex);
            if (healed.Count < (isClosed ? 3 : 2) ||
                HealingChordCrossesContour(healed, left, right, isClosed))
            {
                return false;
            }

            // Probes are placed on both sides of the chord midpoint at 45 percent of the depth,
            // but at most depth minus 0.05. Depth 4 gives 1.8.
            var fillProbeDistance = Math.Max(0.05, Math.Min(depth * 0.45, depth - 0.05));
            var probeA = new Point(chordCenter.X + outwardUnit.X * fillProbeDistance,
                chordCenter.Y + outwardUnit.Y * fillProbeDistance);
            var probeB = new Point(chordCenter.X - outwardUnit.X * fillProbeDistance,
                chordCenter.Y - outwardUnit.Y * fillProbeDistance);
            bool isInternal;
            // On a closed run exactly one probe must fall inside the healed polygon. IsInternal is
            // true when the inside probe is the one on the tip's side.
            if (isClosed)
            {
                var probeInside = PointInPolygon(probeA, healed);
                var probeOutside = PointInPolygon(probeB, healed);
                if (probeInside == probeOutside)
                    return false;
                isInternal = probeInside;
            }
            else
            {
                // Le polilinee aperte non hanno un poligono da verificare:
                // l'incavo viene considerato interno.
                isInternal = true;
            }

            // The score weights the tip turn by 5 and the root turns by 2, and adds side balance
            // between 0 and 1. It then adds a curvature penalty between 0 and -0.36 and 0.08 per
            // unit of depth, and subtracts 0.03 per spanned segment.
            var chordRatio = smallerSide / largerSide;
            var cornerPenalty = 2d - leftDetour - rightDetour;
            var score = Math.Abs(internalContourBend) * 5d +
                Math.Abs(externalBendTotal) * 2d + chordRatio + cornerPenalty + depth * 0.08 -
                (leftSteps + rightSteps) * 0.03;
            candidate = new VCandidate
            {
                RootCenter = chordCenter,
                LeftRoot = left,
                RightRoot = right,
                Depth = depth,
                Width = width,
                AngleDeg = Math.Atan2(tip.Y - chordCenter.Y, tip.X - chordCenter.X) * 180d / Math.PI,
                IsInternal = isInternal,
                LeftSteps = leftSteps,
                RightSteps = rightSteps,
                Score = score
            };
            return true;
        }

        /// <summary>
        /// Applies the same size limits as TryRecognize, but to straight root-to-tip distances
        /// instead of arc lengths, and without any shape test.
        /// </summary>
        private static bool IsSizeCompatible(Point leftRoot, Point tip, Point rightRoot,
            double maximumDepth, double maximumWidth,
            double minSide, double minDepth, VNotchRecognitionCriteria criteria)
        {
            var left = Distance(leftRoot, tip);
            var right = Distance(tip, rightRoot);
            var width = Distance(leftRoot, rightRoot);
            var depth = DistancePointToSegment(tip, leftRoot, rightRoot);
            var maximumSide = Math.Sqrt(maximumDepth * maximumDepth + maximumWidth * maximumWidth) * 1.3;
            return left >= minSide && right >= minSide &&
                left <= maximumSide && right <= maximumSide &&
                width >= minSide && width <= maximumWidth * criteria.WidthToleranceMultiplier &&
                depth >= minDepth && depth <= maximumDepth * criteria.DepthToleranceMultiplier;
        }

        /// <summary>
        /// Sums segment lengths from startIndex forward to endIndex, wrapping past the last point.
        /// Equal indexes give 0, and guard stops the walk after Count segments.
        /// </summary>
        private static double ArcLengthForward(IReadOnlyList<Point> points, int startIndex, int endIndex)
        {
            var length = 0d;
            for (int index = startIndex, guard = 0; index != endIndex && guard < points.Count;
                 index = (index + 1) % points.Count, guard++)
            {
                var next = (index + 1) % points.Count;
                length += Distance(points[index], points[next]);
            }
            return length;
        }

        /// <summary>
        /// The arc's segments are indexed by their start vertex, from tipIndex-leftSteps to
        /// tipIndex+rightSteps-1. Tip 5 with 2 left steps and 1 right step covers segments 3, 4 and
        /// 5.
        /// </summary>
        private static bool AnyArcSegmentUsed(bool[] used, int tipIndex, int leftSteps, int rightSteps,
            int count, bool isClosed)
        {
            for (var step = leftSteps; step >= 1; step--)
                if (used[ContourIndex(tipIndex - step, count, isClosed)])
                    return true;
            for (var step = 0; step < rightSteps; step++)
                if (used[ContourIndex(tipIndex + step, count, isClosed)])
                    return true;
            return false;
        }

        /// <summary>
        /// Marks exactly the segments that AnyArcSegmentUsed checks.
        /// </summary>
        private static void MarkArcSegmentsUsed(bool[] used, int tipIndex, int leftSteps, int rightSteps,
            int count, bool isClosed)
        {
            for (var step = leftSteps; step >= 1; step--)
                used[ContourIndex(tipIndex - step, count, isClosed)] = true;
            for (var step = 0; step < rightSteps; step++)
                used[ContourIndex(tipIndex + step, count, isClosed)] = true;
        }

        /// <summary>
        /// Keeps the left root (ordinal 0) and every point from the right root onward, counting
        /// ordinals forward from leftIndex, and drops the points strictly between. The original
        /// index order is kept. With 10 points, left 8 and right 1, points 9 and 0 are dropped and
        /// points 1 to 8 remain.
        /// </summary>
        private static List<Point> BuildHealedContour(IReadOnlyList<Point> contour,
            int leftIndex, int rightIndex)
        {
            var healed = new List<Point>(contour.Count);
            for (var i = 0; i < contour.Count; i++)
            {
                var ordinal = Mod(i - leftIndex, contour.Count);
                var rootOrdinal = Mod(rightIndex - leftIndex, contour.Count);
                if (ordinal <= 0 || ordinal >= rootOrdinal)
                    healed.Add(contour[i]);
            }
            return healed;
        }

        /// <summary>
        /// Null or non-finite points end a run and are skipped. A run whose last point repeats its
        /// first within 1e-6 is marked closed and loses that repeat, but StartIndex and
        /// EndIndexExclusive still cover it.
        /// </summary>
        private static List<ContourRun> BuildContourRuns(IsoPiece piece)
        {
            var runs = new List<ContourRun>();
            var cursor = 0;
            while (cursor < piece.Contour.Count)
            {
                while (cursor < piece.Contour.Count && !IsFinitePoint(piece.Contour[cursor]))
                    cursor++;
                if (cursor >= piece.Contour.Count)
                    break;

                var start = cursor;
                var points = new List<Point>();
                while (cursor < piece.Contour.Count && IsFinitePoint(piece.Contour[cursor]))
                {
                    points.Add(new Point(piece.Contour[cursor].X, piece.Contour[cursor].Y));
                    cursor++;
                }

                var isClosed = points.Count >= 2 && Distance(points[0], points[^1]) <= 1e-6;
                if (isClosed)
                    points.RemoveAt(points.Count - 1);
                if (points.Count == 0)
                    continue;

                runs.Add(new ContourRun
                {
                    StartIndex = start,
                    EndIndexExclusive = cursor,
                    IsClosed = isClosed,
                    Points = points
                });
            }

            return runs;
        }

        /// <summary>
        /// Segment flags are stored by index, so their endpoints are captured before the rewrite
        /// and matched back afterwards. The removed sides of the notch lose their flags, and the
        /// new healing segment gets none.
        /// </summary>
        private static void ReplaceContourRun(IsoPiece piece, ContourRun run,
            IReadOnlyList<Point> replacement)
        {
            var capturedDisabled = CaptureIndexedSegments(piece, piece.DisabledSegmentIndexes);
            var capturedCommon = CaptureIndexedSegments(piece, piece.CommonLineDisabledSegmentIndexes);
            var capturedReversed = CaptureIndexedSegments(piece, piece.ReversedSegmentIndexes);

            var newContour = new List<IsoPoint>(piece.Contour.Count -
                run.Points.Count + replacement.Count + 1);
            for (var i = 0; i < run.StartIndex; i++)
                newContour.Add(piece.Contour[i].Clone());
            foreach (var point in replacement)
                newContour.Add(new IsoPoint(point.X, point.Y));
            // A closed run gets its closing point back, so it keeps the same layout it had before.
            if (run.IsClosed && replacement.Count > 0)
                newContour.Add(new IsoPoint(replacement[0].X, replacement[0].Y));
            for (var i = run.EndIndexExclusive; i < piece.Contour.Count; i++)
                newContour.Add(piece.Contour[i].Clone());

            piece.Contour.Clear();
            foreach (var point in newContour)
                piece.Contour.Add(point);

            piece.DisabledSegmentIndexes = RestoreIndexedSegments(piece, capturedDisabled);
            piece.CommonLineDisabledSegmentIndexes = RestoreIndexedSegments(piece, capturedCommon);
            piece.ReversedSegmentIndexes = RestoreIndexedSegments(piece, capturedReversed);
        }

        /// <summary>
        /// Records the endpoints of each flagged segment. Indexes outside the contour, or segments
        /// touching non-finite points, are dropped.
        /// </summary>
        private static List<(Point Start, Point End)> CaptureIndexedSegments(IsoPiece piece,
            IEnumerable<int> indexes)
        {
            var captured = new List<(Point Start, Point End)>();
            foreach (var index in indexes.Distinct())
            {
                if (index < 0 || index + 1 >= piece.Contour.Count)
                    continue;
                var start = piece.Contour[index];
                var end = piece.Contour[index + 1];
                if (!IsFinitePoint(start) || !IsFinitePoint(end))
                    continue;
                captured.Add((new Point(start.X, start.Y), new Point(end.X, end.Y)));
            }

            return captured;
        }

        /// <summary>
        /// Each captured segment is given the first index whose endpoints match within 1e-6 and is
        /// not already taken. Two identical captured segments therefore map to two different
        /// indexes, and unmatched segments are dropped.
        /// </summary>
        private static List<int> RestoreIndexedSegments(IsoPiece piece,
            IReadOnlyList<(Point Start, Point End)> captured)
        {
            var indexes = new List<int>();
            var used = new HashSet<int>();
            foreach (var item in captured)
            {
                for (var i = 0; i + 1 < piece.Contour.Count; i++)
                {
                    if (used.Contains(i))
                        continue;
                    var start = piece.Contour[i];
                    var end = piece.Contour[i + 1];
                    if (!IsFinitePoint(start) || !IsFinitePoint(end))
                        continue;
                    if (Distance(new Point(start.X, start.Y), item.Start) > 1e-6 ||
                        Distance(new Point(end.X, end.Y), item.End) > 1e-6)
                    {
                        continue;
                    }
                    indexes.Add(i);
                    used.Add(i);
                    break;
                }
            }

            indexes.Sort();
            return indexes;
        }

        private static bool IsFinitePoint(IsoPoint point) =>
            point is not null && double.IsFinite(point.X) && double.IsFinite(point.Y);

        /// <summary>
        /// Closed runs wrap around, so -1 becomes count-1. Open runs return -1 for any value
        /// outside 0 to count-1.
        /// </summary>
        private static int ContourIndex(int value, int count, bool isClosed)
        {
            if (isClosed) return Mod(value, count);
            return value >= 0 && value < count ? value : -1;
        }

        /// <summary>
        /// A match on either the root center or the tip against any V notch counts as a duplicate.
        /// </summary>
        private static bool HasDuplicate(IsoPiece piece, Point rootCenter, Point tip, double tolerance)
        {
            foreach (var notch in piece.Notches)
            {
                if (notch.Type != NotchType.V)
                    continue;
                if (Distance(new Point(notch.Position.X, notch.Position.Y), rootCenter) <= tolerance)
                    return true;
                if (notch.EndPosition is not null &&
                    Distance(new Point(notch.EndPosition.X, notch.EndPosition.Y), tip) <= tolerance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses an even-odd ray cast towards +X. Near-horizontal edges are skipped, which avoids
        /// dividing by a tiny difference. Polygons with fewer than three points count as not
        /// containing the point.
        /// </summary>
        private static bool PointInPolygon(Point point, IReadOnlyList<Point> polygon)
        {
            if (polygon.Count < 3) return false;
            var inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                var intersect = (pi.Y > point.Y) != (pj.Y > point.Y) &&
                    Math.Abs(pj.Y - pi.Y) > 1e-7 &&
                    point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;
                if (intersect) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Segments touching either root are ignored, because the healing chord shares those
        /// endpoints. Open outlines have no wrap-around segment.
        /// </summary>
        private static bool HealingChordCrossesContour(IReadOnlyList<Point> healed,
            Point leftRoot, Point rightRoot, bool isClosed)
        {
            var segmentCount = isClosed ? healed.Count : Math.Max(0, healed.Count - 1);
            for (var i = 0; i < segmentCount; i++)
            {
                var a = healed[i];
                var b = healed[(i + 1) % healed.Count];
                if (Distance(a, leftRoot) <= 1e-6 || Distance(b, leftRoot) <= 1e-6 ||
                    Distance(a, rightRoot) <= 1e-6 || Distance(b, rightRoot) <= 1e-6)
                {
                    continue;
                }
                if (SegmentsProperlyIntersect(leftRoot, rightRoot, a, b))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when each segment's endpoints lie strictly on opposite sides of the
        /// other segment's line, by more than 1e-6. Touching segments and collinear overlaps do not
        /// count as crossing.
        /// </summary>
        private static bool SegmentsProperlyIntersect(Point a, Point b, Point c, Point d)
        {
            var ab = new Point(b.X - a.X, b.Y - a.Y);
            var ac = new Point(c.X - a.X, c.Y - a.Y);
            var ad = new Point(d.X - a.X, d.Y - a.Y);
            var cd = new Point(d.X - c.X, d.Y - c.Y);
            var ca = new Point(a.X - c.X, a.Y - c.Y);
            var cb = new Point(b.X - c.X, b.Y - c.Y);
            var c1 = Cross(ab, ac);
            var c2 = Cross(ab, ad);
            var c3 = Cross(cd, ca);
            var c4 = Cross(cd, cb);
            return ((c1 > 1e-6 && c2 < -1e-6) || (c1 < -1e-6 && c2 > 1e-6)) &&
                ((c3 > 1e-6 && c4 < -1e-6) || (c3 < -1e-6 && c4 > 1e-6));
        }

        /// <summary>
        /// Returns a non-negative remainder, so Mod(-1, 10) is 9.
        /// </summary>
        private static int Mod(int value, int count)
        {
            var mod = value % count;
            return mod < 0 ? mod + count : mod;
        }

        /// <summary>
        /// Returns the zero vector for a near-zero length, which callers use to detect coincident
        /// points.
        /// </summary>
        private static Point Unit(Point from, Point to)
        {
            var dx = to.X - from.X;
            var dy = to.Y - from.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            return length <= 1e-7 ? default : new Point(dx / length, dy / length);
        }

        private static double Length(Point p) => Math.Sqrt(p.X * p.X + p.Y * p.Y);
        private static double Dot(Point a, Point b) => a.X * b.X + a.Y * b.Y;
        /// <summary>
        /// Gives the z component of the 2D cross product. Its sign tells which side of a the vector
        /// b lies on.
        /// </summary>
        private static double Cross(Point a, Point b) => a.X * b.Y - a.Y * b.X;

        private static double Distance(Point a, Point b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Clamping t makes points beyond either end measure to the nearest endpoint. A near-zero
        /// segment falls back to the distance from a.
        /// </summary>
        private static double DistancePointToSegment(Point point, Point a, Point b)
        {
            var rx = b.X - a.X;
            var ry = b.Y - a.Y;
            var lengthSquared = rx * rx + ry * ry;
            if (lengthSquared <= 1e-7)
                return Distance(point, a);
            var t = ((point.X - a.X) * rx + (point.Y - a.Y) * ry) / lengthSquared;
            t = Math.Clamp(t, 0d, 1d);
            return Distance(point, new Point(a.X + rx * t, a.Y + ry * t));
        }

        /// <summary>Proiezione su un segmento per dare alla V la sua base esatta come una slit.</summary>
        private static Point ProjectPointToSegment(Point point, Point a, Point b)
        {
            var rx = b.X - a.X;
            var ry = b.Y - a.Y;
            var lengthSquared = rx * rx + ry * ry;
            if (lengthSquared <= 1e-7)
                return a;
            var t = ((point.X - a.X) * rx + (point.Y - a.Y) * ry) / lengthSquared;
            // Uses the same clamp as DistancePointToSegment, so the result always lies between a
            // and b.
            t = Math.Clamp(t, 0d, 1d);
            return new Point(a.X + rx * t, a.Y + ry * t);
        }
    }
}
