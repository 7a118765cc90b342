/*
 * Keyboard sliding, notch editing, V-notch contour surgery and the on-screen log for the main
 * window all live here. A keyboard slide clamps and merges the distance ranges to scan, steps
 * through them with GetNextKeyboardSlideStep, tests each position with
 * CanKeyboardSlideCurrentPosition, and refines the contact point by bisection in
 * ResolveKeyboardSlideContactBinary. The V-notch, slit and stitch routines rewrite a piece's
 * contour in place. Before each rewrite they record the endpoints of flagged segments, and
 * afterwards they map those flags back to the new indices by matching the same endpoints. Log
 * filters technical messages, translates the rest and relies on a timer so that many messages
 * cause one scroll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using PriveVia.Models;
using PriveVia.Services;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfMessageBox = System.Windows.MessageBox;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfColors = System.Windows.Media.Colors;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfBrushes = System.Windows.Media.Brushes;


namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the interval list in place as sorted, non-overlapping ranges clamped to [0,
        /// maxDistanceMm]. For example, with a maximum of 10, [-2,3], [2.5,6] and [8,12] become
        /// [0,6] and [8,10].
        /// </summary>
        private void MergeKeyboardSlideIntervals(List<KeyboardSlideInterval> intervals, double maxDistanceMm)
        {
            // A list with zero or one interval is returned as it is, without clamping.
            if (intervals.Count <= 1) return;
            // Only intervals that touch [0, maxDistanceMm] are kept. They are sorted by start,
            // then end, so a single forward pass can merge them.
            var clipped = intervals
                .Where(i => i.EndMm >= 0.0 && i.StartMm <= maxDistanceMm)
                .OrderBy(i => i.StartMm)
                .ThenBy(i => i.EndMm)
                .ToList();
            // The caller's list is emptied and refilled, so callers that keep a reference to it
            // see the merged result.
            intervals.Clear();
            foreach (var candidate in clipped)
            {
                // Each kept range is cut to the allowed span; a range left empty after the cut is
                // skipped.
                double start = Math.Max(0.0, candidate.StartMm);
                double end = Math.Min(maxDistanceMm, candidate.EndMm);
                if (end < start) continue;

                if (intervals.Count == 0)
                {
                    intervals.Add(new KeyboardSlideInterval { StartMm = start, EndMm = end });
                    continue;
                }

                var last = intervals[intervals.Count - 1];
                // Ranges that overlap or are separated by at most 0.001 mm are fused into the
                // previous one. The earlier start is kept and the end is extended to the larger of
                // the two ends.
                if (start <= last.EndMm + 0.001)
                {
                    intervals[intervals.Count - 1] = new KeyboardSlideInterval
                    {
                        StartMm = last.StartMm,
                        EndMm = Math.Max(last.EndMm, end)
                    };
                }
                else
                {
                    intervals.Add(new KeyboardSlideInterval { StartMm = start, EndMm = end });
                }
            }
        }

        /// <summary>
        /// Returns how far to move next. Between intervals it jumps straight to the next interval's
        /// start, inside an interval it advances in scanStepMm steps, and past the last interval it
        /// covers the whole remaining distance. It returns 0 once maxDistanceMm is reached. The
        /// walk relies on Intervals being sorted and merged, as MergeKeyboardSlideIntervals leaves
        /// them.
        /// </summary>
        private double GetNextKeyboardSlideStep(KeyboardSlideContext context, double movedMm, double maxDistanceMm, double scanStepMm)
        {
            double remaining = maxDistanceMm - movedMm;
            if (remaining <= 0.0001) return 0.0;
            // For example, with interval [2,5], a maximum of 10 and a step of 0.5: moved 0 gives
            // 2, moved 2 gives 0.5, and moved 5 has nothing left in the interval, so it falls
            // through and returns the remaining 5.
            foreach (var interval in context.Intervals)
            {
                // Still before this interval: jump to its start, but never beyond the maximum
                // distance.
                if (movedMm < interval.StartMm - 0.0001)
                    return Math.Min(remaining, interval.StartMm - movedMm);
                // Inside the interval, or within 0.0001 mm of its end. A zero distance to the end
                // drops through to the next interval.
                if (movedMm <= interval.EndMm + 0.0001)
                {
                    double toEnd = interval.EndMm - movedMm;
                    if (toEnd > 0.0001)
                        return Math.Min(scanStepMm, toEnd);
                }
            }
            return remaining;
        }

        /// <summary>
        /// Decides whether the selected piece, together with its butterfly partner(s), may stay
        /// where it currently is. The check runs against pre-computed candidate pieces and their
        /// bounds. It returns false on the first failed test, so the cheap tests come first and the
        /// costly ones are reached only for nearby pieces.
        /// </summary>
        private bool CanKeyboardSlideCurrentPosition(IsoPiece selected, IReadOnlyList<KeyboardSlideCandidate> candidates)
        {
            if (_doc == null || selected == null) return false;
            // All pieces that move together are checked; null or repeated entries are removed
            // first.
            var movers = GetButterflyMoveGroup(selected).Where(p => p != null).Distinct().ToList();
            if (movers.Count == 0) return false;
            // A group-wide check against the placement area runs first; it rejects the position
            // before any per-piece work.
            if (MovingButterflyGroupOutsidePlacementAreaManualStrict(selected)) return false;

            double requiredBuffer = GetManualPlacementBufferMm();
            // The inflated-box margin is the required buffer plus the collision tolerances, with a
            // floor of 0.5 mm. Pieces farther away than that cannot fail any of the tests below.
            double searchMargin = Math.Max(
                0.5,
                requiredBuffer + GetCollisionTolerance(0.05, 0.8) + GetCollisionSegmentTolerance(0.28));

            foreach (var mover in movers)
            {
                // When a buffer is required, each mover must also keep that distance from the edge
                // of the placement area.
                if (requiredBuffer > 0.001 && PieceOutsidePlacementAreaWithBuffer(mover, requiredBuffer)) return false;
                var moverBounds = ComputePieceBoundsWorld(mover);
                if (moverBounds.IsEmpty) continue;
                var inflatedBounds = moverBounds;
                // Movers whose bounds are empty are skipped. The others have their bounds inflated
                // so the box test acts as a fast broad-phase filter.
                inflatedBounds.Inflate(searchMargin, searchMargin);

                foreach (var candidate in candidates)
                {
                    var other = candidate.Piece;
                    // A piece is never tested against itself or against its own butterfly partner,
                    // because they move as one unit.
                    if (other == null || ReferenceEquals(mover, other) || AreSameButterflyPair(mover, other)) continue;
                    // Skips candidates whose cached bounds do not reach the inflated box. The
                    // detailed overlap tests only run on pieces that are close.
                    if (!inflatedBounds.IntersectsWith(candidate.Bounds)) continue;
                    if (PiecesOverlap(mover, other)) return false;
                    if (HasFinalHardAreaOverlap(mover, other, 0.010)) return false;
                    if (HasSignedPenetrationOverlap(mover, other, 0.01)) return false;
                    if (HasManualStrictEdgePenetrationOverlap(mover, other)) return false;
                    if (HasManualNearParallelHardOverlap843(mover, other)) return false;
                    if (HasManualSegmentInsideFillPenetration842(mover, other)) return false;
                    if (requiredBuffer > 0.001)
                    {
                        // The buffer rule: the smallest profile distance must not fall below the
                        // required buffer, with 0.0001 mm of slack.
                        var nestInfo = GetMinimumNestingProfileDistanceInfo(mover, other);
                        // An infinite distance or double.MaxValue means no distance was measured,
                        // and such a pair is not rejected.
                        if (!double.IsInfinity(nestInfo.Distance) && nestInfo.Distance != double.MaxValue && nestInfo.Distance < requiredBuffer - 0.0001)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Bisects the straight segment from an admissible position (good) to a non-admissible one
        /// (bad). The out values receive the last admissible point found. The piece is moved at
        /// every probe, so its placement is only final once the restores at the end have run.
        /// </summary>
        private void ResolveKeyboardSlideContactBinary(
            IsoPiece piece,
            double goodX,
            double goodY,
            double badX,
            double badY,
            IReadOnlyList<KeyboardSlideCandidate> candidates,
            out double finalGoodX,
            out double finalGoodY)
        {
            finalGoodX = goodX;
            finalGoodY = goodY;
            // With a null piece the out values stay at the starting good position and nothing is
            // moved.
            if (piece == null) return;

            double low = 0.0;
            double high = 1.0;
            double dx = badX - goodX;
            double dy = badY - goodY;
            double moveLength = Math.Sqrt(dx * dx + dy * dy);
            // The target resolution always falls between 0.001 and 0.002 mm. A setting of 0.02
            // gives min(0.02, 0.002) = 0.002, and a setting of 0.0005 is raised to 0.001.
            double targetResolutionMm = Math.Min(Math.Max(0.001, _settings?.CollisionBinarySearchMinStepMm ?? 0.02), 0.002);
            // The search stops once the bracket, measured in mm along the move, is no longer than
            // the resolution, or after 32 halvings. For a 10 mm move and 0.002 mm this takes 13
            // halvings, since 10/2^13 ≈ 0.0012.
            for (int iter = 0; iter < 32; iter++)
            {
                if ((high - low) * moveLength <= targetResolutionMm) break;
                double mid = (low + high) * 0.5;
                double testX = goodX + (badX - goodX) * mid;
                double testY = goodY + (badY - goodY) * mid;
                // The piece and its butterfly partner are physically placed at the probe point
                // before each test. An admissible probe raises the lower bound, and a rejected one
                // lowers the upper bound.
                RestoreButterflyMove(piece, testX, testY);
                if (CanKeyboardSlideCurrentPosition(piece, candidates))
                {
                    low = mid;
                    finalGoodX = testX;
                    finalGoodY = testY;
                }
                else
                {
                    high = mid;
                }
            }


            // Micro-backoff finale: cerca all'interno dell'intervallo binario buono
            // una posizione ammessa più conservativa quando gli ultimi contatti sono
            // troppo alti o troppo fermi. Non invade l'intervallo NON ammesso.
            ApplyManualFinalSafetyBackoff(piece, ref finalGoodX, ref finalGoodY, badX, badY, targetResolutionMm);

            // Ripristina la posizione finale ammessa. Se per qualunque motivo non fosse ammessa,
            // torna alla posizione di partenza della mossa senza modificare il layout.
            RestoreButterflyMove(piece, finalGoodX, finalGoodY);
            // The final spot is checked again with the manual-move rule. If it fails, the move is
            // cancelled back to the original good position.
            if (!CanManualMoveCurrentPosition(piece))
            {
                finalGoodX = goodX;
                finalGoodY = goodY;
                RestoreButterflyMove(piece, finalGoodX, finalGoodY);
            }
        }

        /// <summary>
        /// Appends one time-stamped, translated line to LogBox. Scrolling is not done here; it is
        /// deferred to the log scroll timer.
        /// </summary>
        private void Log(string msg)
        {
            // Technical messages are dropped unless both debug diagnostics and technical window
            // logs are turned on.
            if (IsTechnicalWindowLog1085(msg) && !AreTechnicalWindowLogsEnabled1085()) return;
            string displayed = TranslateLogMessage(msg);
            LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {displayed}\n");
            // Instead of scrolling on every call, this only marks that a scroll is due and starts
            // the timer if it is idle. A burst of messages therefore causes one ScrollToEnd per
            // tick.
            _logScrollPending = true;
            if (!_logScrollTimer.IsEnabled)
            {
                _logScrollTimer.Start();
            }
        }

        private bool AreTechnicalWindowLogsEnabled1085()
        {
            return _settings?.EnableDebugDiagnostics == true && _settings.ShowTechnicalWindowLogs;
        }

        /// <summary>
        /// Classifies a message as technical when, after leading whitespace is trimmed, it begins
        /// with one of the listed prefixes (ignoring case). A message is also technical when a
        /// later line inside it starts with "PATCH ". Null or blank messages are never technical.
        /// </summary>
        private static bool IsTechnicalWindowLog1085(string? message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            // Only leading whitespace is trimmed, so a prefix preceded by spaces or a newline
            // still matches.
            string m = message.TrimStart();
            string[] technicalPrefixes = new[]
            {
                "PATCH ",
                "DEBUG ",
                "TRACE ",
                "CONTACT-DIAG ",
                "NEST-DIAG ",
                "COLLISION-DIAG ",
                "BUTTERFLY-DIAG ",
                "HPGL-DIAG ",
                "V reale pulita:",
                "PLT diagnostica:",
                "Nesting worker warning:",
                "Nesting finalize warning:",
                "Nesting zoom/redraw warning:",
                "Nesting micro-compact ",
                "Nesting zero-buffer refine:",
                "Macnesting/DeepNest esterno ",
            };
            foreach (var prefix in technicalPrefixes)
            {
                if (m.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Messaggi prodotti unendo più righe tecniche nello stesso log.
            return m.Contains("\nPATCH ", StringComparison.OrdinalIgnoreCase)
                || m.Contains("\r\nPATCH ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Performs the deferred scroll. When nothing is pending, the timer stops so it does not
        /// keep ticking while the log is idle.
        /// </summary>
        private void LogScrollTimer_Tick(object? sender, EventArgs e)
        {
            if (!_logScrollPending)
            {
                _logScrollTimer.Stop();
                return;
            }
            _logScrollPending = false;
            LogBox.ScrollToEnd();
            // The flag was cleared just before scrolling. The timer keeps running only if a new
            // Log call set the flag again in the meantime.
            if (!_logScrollPending)
            {
                _logScrollTimer.Stop();
            }
        }

        /// <summary>
        /// Translates a log line in two stages. First the whole message is looked up; any answer
        /// that differs from the input is taken as a full translation. Otherwise, known Italian
        /// labels inside the message are replaced one at a time, so messages with embedded numbers
        /// are still partly translated.
        /// </summary>
        private string TranslateLogMessage(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg)) return msg ?? string.Empty;

            // Equal strings mean the lookup found no translation for the whole message.
            string direct = LocalizationService.T(msg);
            if (!string.Equals(direct, msg, StringComparison.Ordinal)) return direct;

            string result = msg;
            // Each label is matched and replaced with ordinal comparison. For example,
            // "lunghezza=1200 consumo=80%" has both labels replaced by their translations, while
            // the numbers are left as they are.
            void ReplaceLabel(string source, string targetKey)
            {
                if (result.Contains(source, StringComparison.Ordinal))
                    result = result.Replace(source, LocalizationService.T(targetKey), StringComparison.Ordinal);
            }
            ReplaceLabel("alternativa", "alternativa");
            ReplaceLabel("migliore soluzione provvisoria", "migliore soluzione provvisoria");
            ReplaceLabel("lunghezza=", "lunghezza=");
            ReplaceLabel("consumo=", "consumo=");
            ReplaceLabel("collisioni=", "collisioni=");
            ReplaceLabel("fuori=", "fuori=");
            ReplaceLabel("Pezzi in collisione dopo nesting:", "Pezzi in collisione dopo nesting:");
            ReplaceLabel("Collisioni reali dopo nesting:", "Collisioni reali dopo nesting:");
            ReplaceLabel("Pezzi fuori materasso dopo nesting:", "Pezzi fuori materasso dopo nesting:");
            ReplaceLabel("Pezzo selezionato:", "Pezzo selezionato:");
            ReplaceLabel("Zoom tutto piazzato eseguito.", "Zoom tutto piazzato eseguito.");
            ReplaceLabel("Comando rapido:", "Comando rapido:");
            ReplaceLabel("Spostamento annullato:", "Spostamento annullato:");
            return result;
        }

        /// <summary>
        /// Copies the notch type, size, width, angle and internal flag from the notch editor
        /// controls into every given notch, then recalculates each notch's geometry.
        /// </summary>
        private void ApplyCurrentNotchValues(IEnumerable<IsoNotch> notches)
        {
            var type = CurrentNotchType();
            // The return values of the parsers are ignored, so whatever value TryParseDouble puts
            // in the out variable is applied to the notches.
            TryParseDouble(NotchSizeBox.Text, out var size);
            TryParseDouble(NotchWidthBox.Text, out var width);
            TryParseDouble(NotchAngleBox.Text, out var angle);
            bool isInternal = NotchInternalBox.IsChecked == true;

            foreach (var notch in notches)
            {
                notch.Type = type;
                notch.Size = size;
                notch.Width = width;
                notch.AngleDeg = angle;
                notch.IsInternal = isInternal;

                // The owning piece is found by searching every piece's notch list, which can take
                // a long time on large documents. Notches with no owner are recalculated on their
                // own, using only their angle and size.
                var owner = _doc?.Pieces.FirstOrDefault(p => p.Notches.Contains(notch));
                // Slits and other notch types are oriented by different routines, because slit
                // geometry does not use the internal flag.
                if (notch.Type == NotchType.Slit)
                {
                    if (owner is not null) OrientSlitNotchToPiece(owner, notch);
                    else RebuildSlitNotchGeometry(notch);
                }
                else if (owner is not null)
                {
                    OrientNotchToPiece(owner, notch);
                }
                else
                {
                    RebuildNotchGeometry(notch);
                }
            }
        }

        /// <summary>
        /// Cuts a real V into the contour at the notch position. It finds the nearest contour
        /// point, walks half the width along the contour on each side to get the two base points,
        /// and adds an apex at the given depth on the requested side. Invalid or missing width and
        /// depth default to 6 and 4. It returns false when the contour is too short, when no valid
        /// segment is found, or when the two base points coincide.
        /// </summary>
        private bool InsertVNotchIntoContour(IsoPiece piece, IsoNotch notch, double width, double depth)
        {
            if (piece is null || piece.Contour is null || piece.Contour.Count < 2) return false;
            width = width > 0 ? width : 6.0;
            depth = depth > 0 ? depth : 4.0;

            double half = width / 2.0;
            var p = notch.Position;

            // v8.5.5: prima di tagliare il folder, salva i lati già identificati.
            // La riscrittura del contorno cambia gli indici; senza questa mappatura i lati corti
            // venivano persi e costretti alla misura manuale.
            var disabledSegmentsBeforeVCut = CaptureIndexedSegmentsBeforeNotchRewrite1089(piece, piece.DisabledSegmentIndexes);
            // The flagged segment lists are saved as endpoint pairs, because the rewrite below
            // moves every later index.
            var commonSegmentsBeforeVCut = CaptureIndexedSegmentsBeforeNotchRewrite1089(piece, piece.CommonLineDisabledSegmentIndexes);
            var overlapSegmentsBeforeVCut = CaptureIndexedSegmentsBeforeNotchRewrite1089(piece, piece.ReversedSegmentIndexes);

            // The V is placed on a copy in which any break at the notch root has already been
            // closed, so the base walk can cross it.
            var joinedContour = BuildJoinedContourAtNotchRoot1089(piece, p);

            int bestIndex = -1;
            double bestDistance = double.MaxValue;
            IsoPoint projected = p;
            // Finds the closest projection of the notch position onto any segment whose two ends
            // are both valid. Segments that touch a break marker are ignored.
            for (int i = 0; i < joinedContour.Count - 1; i++)
            {
                var a = joinedContour[i];
                var b = joinedContour[i + 1];
                if (!IsValidPoint(a) || !IsValidPoint(b)) continue;
                var candidate = ProjectPointOnSegment(p, a, b);
                double d = Distance(p, candidate);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    bestIndex = i;
                    projected = candidate;
                }
            }

            // If no segment qualifies, the contour is left untouched.
            if (bestIndex < 0) return false;

            // V reale pulita: calcola i due vertici reali nel profilo esistente,
            // senza creare una V “nuova” e senza lasciare micro-segmenti dopo
            // la direzione verticale corretta.
            var projLeft = projected;
            var projRight = projected;
            int leftContourIndex = bestIndex;
            int rightContourIndex = bestIndex + 1;

            // Walks backwards from the projection until half the width has been consumed. For a
            // width of 6 and a previous vertex 1 mm away, the remaining distance drops to 2 and
            // the walk continues from that vertex. If the walk reaches the start of the contour or
            // a break first, the left base stays at the projection.
            double remaining = half;
            var current = projected;
            for (int i = bestIndex; i >= 0; i--)
            {
                var point = joinedContour[i];
                if (!IsValidPoint(point)) break;
                double d = Distance(current, point);
                // The d > 0.0001 guard keeps a zero-length step from being normalized into a
                // direction. Such a step takes away nothing and the walk moves on.
                if (d >= remaining && d > 0.0001)
                {
                    var dir = Normalize(Sub(point, current));
                    projLeft = Add(current, Mul(dir, remaining));
                    leftContourIndex = i;
                    break;
                }
                remaining -= d;
                current = point;
                leftContourIndex = i;
            }

            remaining = half;
            current = projected;
            // The forward walk works the same way toward the end of the contour. Zero-length steps
            // are handled explicitly: they only push the resume index forward so that the
            // duplicate point is dropped.
            for (int i = bestIndex + 1; i < joinedContour.Count; i++)
            {
                var point = joinedContour[i];
                if (!IsValidPoint(point)) break;
                double d = Distance(current, point);
                // The resume index moves past a point that coincides with the current one.
                if (d < 0.0001)
                {
                    rightContourIndex = i + 1;
                    continue;
                }
                if (d >= remaining)
                {
                    var dir = Normalize(Sub(point, current));
                    projRight = Add(current, Mul(dir, remaining));
                    rightContourIndex = i;
                    break;
                }
                remaining -= d;
                current = point;
                rightContourIndex = i + 1;
            }

            // Direzione da sinistra a destra, poi perpendicolare e verso desiderato.
            var axis = Normalize(Sub(projRight, projLeft));
            // Both base points coincide when neither walk was able to move, and no V is inserted
            // in that case.
            if (IsZero(axis)) return false;

            var mid = new IsoPoint((projLeft.X + projRight.X) / 2.0, (projLeft.Y + projRight.Y) / 2.0);
            var perpA = new IsoPoint(-axis.Y, axis.X);
            var perpB = new IsoPoint(axis.Y, -axis.X);
            var candidateA = Add(mid, Mul(perpA, depth));
            var candidateB = Add(mid, Mul(perpB, depth));
            bool candidateAInside = PointInsidePolygon(candidateA, joinedContour);
            // The apex is the base midpoint moved by the depth along one normal. An internal notch
            // takes whichever candidate lies inside the joined contour, and an external notch
            // takes the one outside.
            var v = notch.IsInternal
                ? (candidateAInside ? candidateA : candidateB)
                : (!candidateAInside ? candidateA : candidateB);

            var newContour = new List<IsoPoint>();
            // Appends a point unless it lies within 0.01 mm of the last appended point. This stops
            // the base points from creating micro-segments when they land on existing vertices.
            void AddClean(IsoPoint point)
            {
                if (newContour.Count > 0 && Distance(newContour[newContour.Count - 1], point) < 0.01)
                    return;
                newContour.Add(point);
            }

            // The new contour is the original points up to the left walk's index, then the left
            // base, apex and right base, then the original points from the right walk's index
            // onward.
            for (int i = 0; i <= leftContourIndex; i++) AddClean(joinedContour[i]);
            AddClean(projLeft);
            AddClean(v);
            AddClean(projRight);
            for (int i = rightContourIndex; i < joinedContour.Count; i++) AddClean(joinedContour[i]);

            // The piece's contour is replaced in place, with the same list instance, rather than
            // by a new list.
            piece.Contour.Clear();
            foreach (var point in newContour) piece.Contour.Add(point);

            // v8.5.5: re-mappa gli indici dei lati lungo gli stessi delta locali.
            piece.DisabledSegmentIndexes = RestoreIndexedSegmentsAfterNotchRewrite1089(piece, disabledSegmentsBeforeVCut);
            piece.CommonLineDisabledSegmentIndexes = RestoreIndexedSegmentsAfterNotchRewrite1089(piece, commonSegmentsBeforeVCut);
            piece.ReversedSegmentIndexes = RestoreIndexedSegmentsAfterNotchRewrite1089(piece, overlapSegmentsBeforeVCut);

            // After the cut, the notch describes the V itself: its position is the base midpoint
            // and its end is the apex. Size therefore equals the depth, and with the midpoint at
            // (0,0) and the apex at (0,4) the angle is 90 degrees.
            notch.Position = new IsoPoint(mid.X, mid.Y);
            notch.EndPosition = new IsoPoint(v.X, v.Y);
            notch.Type = NotchType.V;
            notch.Size = Distance(mid, v);
            notch.Width = width;
            notch.AngleDeg = Math.Atan2(v.Y - mid.Y, v.X - mid.X) * 180.0 / Math.PI;
            // Cached collision geometry was built from the old contour and must be rebuilt.
            piece.InvalidateCollisionGeometry();

            Log($"V reale pulita: base={width}, profondità={depth}, interna={notch.IsInternal}");
            return true;
        }

        /// <summary>
        /// Returns a cloned copy of the contour with at most one break closed. A break qualifies
        /// when the valid points on both sides of a run of invalid points lie within 0.15 mm of the
        /// root and of each other. The piece's own contour is not changed.
        /// </summary>
        private List<IsoPoint> BuildJoinedContourAtNotchRoot1089(IsoPiece piece, IsoPoint root)
        {
            var joinedContour = piece.Contour.Select(point => point.Clone()).ToList();

            // Ricuce un'interruzione del contorno (punti non validi) posta sul
            // “root” della V quando i due capi dell'interruzione coincidono.
            for (int i = 0; i < joinedContour.Count - 2; i++)
            {
                // A candidate must be a valid point near the root, and the point right after it
                // must be invalid, which marks the start of a break.
                if (!IsValidPoint(joinedContour[i]) || Distance(joinedContour[i], root) > 0.15) continue;

                // The scan skips the run of invalid points to reach the first valid point after
                // the break.
                int afterPiecesStart = i + 1;
                if (IsValidPoint(joinedContour[afterPiecesStart])) continue;
                while (afterPiecesStart < joinedContour.Count && !IsValidPoint(joinedContour[afterPiecesStart]))
                    afterPiecesStart++;
                if (afterPiecesStart >= joinedContour.Count) continue;
                if (Distance(joinedContour[afterPiecesStart], root) > 0.15) continue;
                if (Distance(joinedContour[i], joinedContour[afterPiecesStart]) <= 0.15)
                {
                    // Removes the invalid run together with the coincident point after it. For [P,
                    // X, X, Q] with P and Q close together, the result keeps only P. Only the
                    // first matching break is closed.
                    joinedContour.RemoveRange(i + 1, afterPiecesStart - i);
                    break;
                }
            }

            return joinedContour;
        }

        /// <summary>
        /// Records flagged segments by their endpoints so they can be found again after a rewrite
        /// changes the indices. Repeated indexes are counted once. Indexes out of range and
        /// segments touching an invalid point are skipped.
        /// </summary>
        private List<(IsoPoint Start, IsoPoint End)> CaptureIndexedSegmentsBeforeNotchRewrite1089(
            IsoPiece piece,
            IEnumerable<int> indexes)
        {
            var captured = new List<(IsoPoint Start, IsoPoint End)>();
            foreach (int index in indexes.Distinct())
            {
                if (index < 0 || index + 1 >= piece.Contour.Count) continue;
                var a = piece.Contour[index];
                var b = piece.Contour[index + 1];
                if (!IsValidPoint(a) || !IsValidPoint(b)) continue;
                // Clones are stored so that later changes to contour points cannot alter the
                // recorded endpoints.
                captured.Add((a.Clone(), b.Clone()));
            }
            return captured;
        }

        /// <summary>
        /// Maps recorded segments back to indices in the rewritten contour. A segment is matched
        /// when both endpoints agree within 1e-6 mm and in the same direction. Segments that no
        /// longer exist, for example because the new V cut them, are dropped.
        /// </summary>
        private List<int> RestoreIndexedSegmentsAfterNotchRewrite1089(
            IsoPiece piece,
            IReadOnlyList<(IsoPoint Start, IsoPoint End)> captured)
        {
            var restored = new List<int>();
            var used = new HashSet<int>();
            const double tolerance = 0.000001;
            foreach (var item in captured)
            {
                int foundIndex = -1;
                // Each new index can be claimed by only one recorded segment, so two identical
                // recorded segments map to two separate occurrences.
                for (int i = 0; i + 1 < piece.Contour.Count; i++)
                {
                    if (used.Contains(i)) continue;
                    var a = piece.Contour[i];
                    var b = piece.Contour[i + 1];
                    if (!IsValidPoint(a) || !IsValidPoint(b)) continue;
                    if (Distance(a, item.Start) <= tolerance && Distance(b, item.End) <= tolerance)
                    {
                        foundIndex = i;
                        break;
                    }
                }
                if (foundIndex >= 0)
                {
                    restored.Add(foundIndex);
                    used.Add(foundIndex);
                }
            }
            // Sorting keeps the index lists in ascending order whatever order they were recorded
            // in.
            restored.Sort();
            return restored;
        }

        /// <summary>
        /// Removes a notch and restores the contour. A slit loses its spike and has the break at
        /// its root stitched. Other non-V types are only stitched. In both cases the result is
        /// whether the notch was found in the notch list.
        /// </summary>
        private bool DeleteNotchAndRestoreProfile(IsoPiece piece, IsoNotch notch)
        {
            if (notch.Type == NotchType.Slit)
            {
                RemoveIntegratedSlitNotchSpike1087(piece, notch);
                // v8.5.5: in alcuni DXF l'apertura del taglio non è un punto identico
                // al target visuale dello slit. Senza questo ricucitura la tacca veniva solo
                // cancellata da Notches, ma il contorno rimaneva interrotto e il vertice restava
                // rilevabile nella fascia rossa di selezione.
                StitchContourBreakAtNotchRoot1089(piece, notch.Position);
                return piece.Notches.Remove(notch);
            }
            if (notch.Type != NotchType.V)
            {
                StitchContourBreakAtNotchRoot1089(piece, notch.Position);
                return piece.Notches.Remove(notch);
            }

            // A V marker is flattened by the recognition service. The delete counts as successful
            // only when exactly one marker was flattened and none failed.
            var singleResult = VNotchRecognitionService.FlattenSingleMarker(piece, notch, convertToSlit: false);
            return singleResult.FlattenedCount == 1 && singleResult.FailedCount == 0;
        }

        /// <summary>
        /// Closes a break at the root directly on the piece's contour, and re-maps the flagged
        /// segment lists afterwards. It returns false, and leaves the contour and the flags
        /// unchanged, when there is no piece, fewer than three points, or no break to close.
        /// </summary>
        private bool StitchContourBreakAtNotchRoot1089(IsoPiece piece, IsoPoint root)
        {
            if (piece == null || piece.Contour.Count < 3) return false;

            var disabledSegmentsBefore = CaptureIndexedSegmentsBeforeNotchRewrite1089(piece, piece.DisabledSegmentIndexes);
            var commonSegmentsBefore = CaptureIndexedSegmentsBeforeNotchRewrite1089(piece, piece.CommonLineDisabledSegmentIndexes);
            var overlapSegmentsBefore = CaptureIndexedSegmentsBeforeNotchRewrite1089(piece, piece.ReversedSegmentIndexes);

            var joined = BuildJoinedContourAtNotchRoot1089(piece, root);
            // An unchanged point count means nothing was joined.
            if (joined.Count == piece.Contour.Count)
                return false;

            piece.Contour.Clear();
            foreach (var pt in joined)
                piece.Contour.Add(pt);

            // v8.5.5: se prima del taglio erano state identificate linee corte, preserva
            // anche dopo la ricucitura del contorno, ripristinando gli stessi delta locali.
            piece.DisabledSegmentIndexes = RestoreIndexedSegmentsAfterNotchRewrite1089(piece, disabledSegmentsBefore);
            piece.CommonLineDisabledSegmentIndexes = RestoreIndexedSegmentsAfterNotchRewrite1089(piece, commonSegmentsBefore);
            piece.ReversedSegmentIndexes = RestoreIndexedSegmentsAfterNotchRewrite1089(piece, overlapSegmentsBefore);
            piece.InvalidateCollisionGeometry();
            return true;
        }

        /// <summary>
        /// Finds the first start → end → start triple in the contour that matches the slit's
        /// position and end within 0.2 mm. It removes the end point and the repeated start, so the
        /// contour continues straight from the first start point.
        /// </summary>
        private static bool RemoveIntegratedSlitNotchSpike1087(IsoPiece piece, IsoNotch notch)
        {
            if (piece == null || notch == null || notch.EndPosition == null || piece.Contour.Count < 3) return false;
            const double tolerance = 0.2; // stesso criterio degli altri marcatori integrati: dettaglio auto-riconosciuto
            for (int i = 0; i + 2 < piece.Contour.Count; i++)
            {
                var a = piece.Contour[i];
                var b = piece.Contour[i + 1];
                var c = piece.Contour[i + 2];
                if (PointDistance(a, notch.Position) > tolerance) continue;
                if (PointDistance(b, notch.EndPosition) > tolerance) continue;
                if (PointDistance(c, notch.Position) > tolerance) continue;

                // Rimuove il solo spike integrato dello slit: start -> end -> ritorno a start.
                // Non cancella il segmento precedente né quello successivo.
                piece.Contour.RemoveAt(i + 1);
                // The same index is removed twice because the first removal shifts the returning
                // start point down into slot i + 1.
                piece.Contour.RemoveAt(i + 1);
                piece.InvalidateCollisionGeometry();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Recalculates the notch end from its position, angle and size. An external notch points
        /// the opposite way: at 0 degrees with size 5, an internal end lies at +5 on X and an
        /// external end at -5.
        /// </summary>
        private void RebuildNotchGeometry(IsoNotch notch)
        {
            double ang = notch.AngleDeg * Math.PI / 180.0;
            double side = notch.IsInternal ? 1 : -1;
            double dx = Math.Cos(ang) * notch.Size * side;
            double dy = Math.Sin(ang) * notch.Size * side;
            notch.EndPosition = new IsoPoint(notch.Position.X + dx, notch.Position.Y + dy);
        }

        /// <summary>
        /// A slit always extends along its angle and ignores the internal flag.
        /// </summary>
        private void RebuildSlitNotchGeometry(IsoNotch notch)
        {
            double ang = notch.AngleDeg * Math.PI / 180.0;
            double dx = Math.Cos(ang) * notch.Size;
            double dy = Math.Sin(ang) * notch.Size;
            notch.EndPosition = new IsoPoint(notch.Position.X + dx, notch.Position.Y + dy);
        }

        /// <summary>
        /// Runs recognition on the selected pieces. With a multi-selection the pieces are taken in
        /// document order; otherwise the single selected piece is used, and with no selection a
        /// message is shown.
        /// </summary>
        private void RecognizeVNotches_Click(object sender, RoutedEventArgs e)
        {
            if (_doc is null) return;
            var targets = _selectedPieces.Count > 0
                ? _doc.Pieces.Where(piece => _selectedPieces.Contains(piece)).ToList()
                : (_selectedPiece is null ? new List<IsoPiece>() : new List<IsoPiece> { _selectedPiece });
            if (targets.Count == 0)
            {
                System.Windows.MessageBox.Show(LocalizationService.T("Seleziona uno o più pezzi da analizzare."), LocalizationService.T("Tacche"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            RecognizeVNotchesCore(targets);
        }

        /// <summary>
        /// Runs recognition on every piece in the document, and does nothing when there are no
        /// pieces.
        /// </summary>
        private void RecognizeVNotchesAll_Click(object sender, RoutedEventArgs e)
        {
            if (_doc is null || _doc.Pieces.Count == 0) return;
            RecognizeVNotchesCore(_doc.Pieces.ToList());
        }

        /// <summary>
        /// Switches the window into the mode where the next click marks an existing contour vertex
        /// as a V apex.
        /// </summary>
        private void MarkExistingVVertex_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPiece is null)
            {
                System.Windows.MessageBox.Show(LocalizationService.T("Seleziona prima un pezzo."), LocalizationService.T("Tacche"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Other active modes are cancelled first, so the new mode is the only one active.
            CancelActiveModes();
            _markExistingVVertexMode = true;
            Log(LocalizationService.T("Segna vertice come V: clicca l'apice già presente nel profilo."));
            Redraw();
        }

        /// <summary>
        /// Drops the selected V marker from the notch list without changing the contour, so a later
        /// automatic recognition can find the same corner again.
        /// </summary>
        private void IgnoreSelectedVMarker_Click(object sender, RoutedEventArgs e)
        {
            // The action needs a selected V notch that belongs to the currently selected piece.
            if (_selectedPiece is null || _selectedNotch is null || _selectedNotch.Type != NotchType.V || !_selectedPiece.Notches.Contains(_selectedNotch))
            {
                System.Windows.MessageBox.Show(LocalizationService.T("Seleziona una singola tacca V sul disegno. La V selezionata diventa verde."), LocalizationService.T("Tacche"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The undo state is saved before the removal, so the marker can be brought back.
            SaveUndoState();
            _selectedPiece.Notches.Remove(_selectedNotch);
            _selectedNotch = null;
            _selectedEntity = _selectedPiece;
            Redraw();
            UpdateSelectionText();
            string message = LocalizationService.T("Marcatore V ignorato. Il profilo non è stato modificato.");
            Log(message);
            System.Windows.MessageBox.Show(
                message + Environment.NewLine +
                LocalizationService.T("Un nuovo riconoscimento automatico può rilevare nuovamente lo stesso spigolo."),
                LocalizationService.T("Tacche"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
