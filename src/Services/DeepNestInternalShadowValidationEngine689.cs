/*
 * Lays out polygon pieces on a strip that is bounded in height and open to the right, one piece at
 * a time. The document and pieces are only read, and the result goes only to a text report and a
 * summary string. Pieces are taken largest first; only 0° and 180° variants are used. For each
 * variant, candidate top-left positions come from the edges of placed pieces and from
 * vertex-to-vertex pairings. Each candidate is checked against the strip height, the left edge and
 * the exact contours of every placed piece, and the lowest score wins. After placement every pair
 * is checked again, a report file is written and a one-line summary is returned. One stopwatch
 * drives both time budgets, and one result object collects every counter, placement and problem.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services
{
    /// <summary>
    /// Holds no static state; each call builds its own job and result objects and only shares the
    /// report folder on disk.
    /// </summary>
    internal static class DeepNestInternalShadowValidationEngine689
    {
        /// <summary>
        /// Tolerance in millimetres for rotation matching, boundary and gap comparisons and
        /// closed-contour detection; it is also the tiny score added to 180° candidates.
        /// </summary>
        private const double Epsilon = 0.001;
        /// <summary>
        /// Grid that every candidate coordinate is rounded to; it also serves as the smallest
        /// offset and step used when generating candidates.
        /// </summary>
        private const double CandidateSnapMm = 0.1;
        /// <summary>
        /// Cap on distinct values per axis, so the full x-by-y grid is at most 72 × 72 = 5184
        /// positions, below the per-piece candidate cap.
        /// </summary>
        private const int MaxCandidateAxisValues = 72;
        /// <summary>
        /// Add stops accepting positions once this many are collected, so sources generated later
        /// (vertex pairings, the far-right step grid) are dropped when earlier ones fill it.
        /// </summary>
        private const int MaxCandidatesPerPiece = 9000;
        /// <summary>
        /// Vertices taken per contour for vertex pairing; with 28 on each side and five offsets,
        /// one placed contour yields up to 28 × 28 × 5 × 2 = 7840 Add calls.
        /// </summary>
        private const int MaxVertexSamplesPerContour = 28;
        private const int MaxDetailedPlacementsInReport = 180;
        private const int MaxDetailedUnplacedInReport = 120;
        /// <summary>
        /// Also limits how many problems are collected at all, shared between candidate rejections
        /// and the final pair check.
        /// </summary>
        private const int MaxDetailedProblemsInReport = 120;
        /// <summary>
        /// Only this many placements, those with the largest right edge, feed vertex pairing.
        /// </summary>
        private const int FrontierPlacementSampleCount = 72;
        /// <summary>
        /// With the axis cap of 72, SelectAxisValues keeps 36 values from the low end and 36 from
        /// the high end.
        /// </summary>
        private const int AxisFrontBackSampleCount = 36;
        /// <summary>
        /// Measured on the stopwatch started by the entry method. Placement stops after this many
        /// seconds, but only once at least a third of the pieces are placed.
        /// </summary>
        private const double ShadowTimeboxSeconds = 78.0;
        /// <summary>
        /// Uses the same stopwatch, so this budget includes the time already spent on placement.
        /// </summary>
        private const double FinalValidationTimeboxSeconds = 92.0;

        /// <summary>
        /// Entry point: always returns one summary line and turns any exception into a failed
        /// summary. The strip upper bound is only echoed in the report; placement limits height,
        /// not width.
        /// </summary>
        internal static string BuildPatch689PolygonShadowValidation(
            IsoDocument document,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<PreparedPolygon> preparedVariants,
            double stripUpperBoundMm,
            double stripHeightMm,
            double bufferMm)
        {
            // Started before anything else so that both time budgets and the reported elapsed time
            // cover the whole run.
            var watch = Stopwatch.StartNew();

            try
            {
                // A null list is treated as empty and null entries are dropped before counting.
                var pieceList = (pieces ?? new List<IsoPiece>())
                    .Where(p => p != null)
                    .ToList();

                // Early exits return an attempted=no line and write no report.
                if (document == null)
                    return "PATCH 689 DEEPNEST INTERNAL BUDGETED BEAM SHADOW: attempted=no, reason=documento-nullo.";

                if (pieceList.Count == 0)
                    return "PATCH 689 DEEPNEST INTERNAL BUDGETED BEAM SHADOW: attempted=no, reason=nessun-pezzo.";

                // Keeps variants that are valid, have collision contours and are at 0° or 180°
                // within Epsilon; a piece whose variants are all other angles drops out of the
                // layout entirely.
                var variantList = (preparedVariants ?? new List<PreparedPolygon>())
                    .Where(v => v != null && v.IsValid && v.CollisionContours.Count > 0 &&
                                (Math.Abs(v.RotationDeg) <= Epsilon || Math.Abs(v.RotationDeg - 180.0) <= Epsilon))
                    .ToList();

                if (variantList.Count == 0)
                    return "PATCH 689 DEEPNEST INTERNAL BUDGETED BEAM SHADOW: attempted=no, reason=nessuna-variante-preparata-valida.";

                // The lifted comparison is false when PlacementArea is null, so the document width
                // is the fallback.
                double envelopeWidth = document.PlacementArea?.WidthMm > 0
                    ? document.PlacementArea.WidthMm
                    : document.Width;
                // Height is the larger of the document height and a positive placement-area
                // height.
                double envelopeHeight = Math.Max(
                    document.Height,
                    document.PlacementArea?.HeightMm > 0 ? document.PlacementArea.HeightMm : 0.0);

                // Non-positive strip arguments fall back to the envelope, and a negative buffer is
                // clamped to zero.
                var job = new DeepNestPolygonShadowJob689
                {
                    CreatedAt = DateTime.Now,
                    SourcePath = document.SourcePath ?? string.Empty,
                    StripUpperBoundMm = stripUpperBoundMm > 0 ? stripUpperBoundMm : envelopeWidth,
                    StripHeightMm = stripHeightMm > 0 ? stripHeightMm : envelopeHeight,
                    BufferMm = Math.Max(0, bufferMm),
                    PieceCount = pieceList.Count,
                    VariantCount = variantList.Count
                };

                // Order matters: final validation fills fields of result that the report and the
                // next label read.
                var result = BuildPolygonShadowPlacement(job, pieceList, variantList, watch);
                ValidateFinalLayout(job, result, watch);
                string report = WriteReport(job, result, watch.Elapsed);

                // Complete only when every valid piece is placed, no final pair overlaps and the
                // check did not time out; final buffer violations do not affect this label.
                string next = result.PlacedCount == result.ValidPieceCount && result.FinalInvalidPairs == 0 && !result.FinalTimedOut
                    ? "ready-for-nfp-lite-beam-promotion"
                    : result.PlacedCount > 0
                        ? "needs-beam-candidate-expansion"
                        : "placement-seed-beam-check-required";

                // The report path is appended last; the numbers come from result after final
                // validation.
                return "PATCH 689 DEEPNEST INTERNAL BUDGETED BEAM SHADOW: attempted=si, mode=shadow-only-budgeted-beam, " +
                       "pieces=" + result.ValidPieceCount + "/" + job.PieceCount + ", variants=" + job.VariantCount + ", " +
                       "placed=" + result.PlacedCount + "/" + result.ValidPieceCount + ", unplaced=" + result.Unplaced.Count + ", " +
                       "rot180=" + result.Rotation180Count + ", candidates=" + result.CandidatesTested + ", " +
                       "rejected-height=" + result.RejectedByHeight + ", rejected-boundary=" + result.RejectedByBoundary + ", " +
                       "rejected-polygon=" + result.RejectedByPolygon + ", rejected-buffer=" + result.RejectedByBuffer + ", " +
                       "broadphase=" + result.PairBroadphaseTests + ", exact-tests=" + result.PairExactTests + ", " +
                       "final-invalid=" + result.FinalInvalidPairs + ", min-gap=" + F(result.FinalMinimumGapMm) + "mm, " +
                       "envelope=" + F(result.EnvelopeWidthMm) + "x" + F(result.EnvelopeHeightMm) + "mm, " +
                       "utilization-strip=" + F(result.StripUtilizationPercent) + "%, next=" + next + ", " +
                       "report=" + report + ".";
            }
            catch (Exception ex)
            {
                // Covers failures anywhere, including writing the report, and returns only the
                // exception message.
                return "PATCH 689 DEEPNEST INTERNAL BUDGETED BEAM SHADOW: attempted=si, failed=si, reason=" + ex.Message;
            }
        }

        /// <summary>
        /// Greedy single pass with no backtracking: each piece keeps its best candidate, and later
        /// pieces are generated and tested against every earlier placement.
        /// </summary>
        private static DeepNestPolygonShadowResult689 BuildPolygonShadowPlacement(
            DeepNestPolygonShadowJob689 job,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<PreparedPolygon> variants,
            Stopwatch watch)
        {
            var result = new DeepNestPolygonShadowResult689();
            // Within a piece, 0° variants come before 180°, then smaller maximum dimension first,
            // which sets the tie order for equal scores.
            var variantsByPiece = variants
                .GroupBy(v => v.Piece)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(v => Math.Abs(v.RotationDeg))
                          .ThenBy(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds)))
                          .ToList());

            // Pieces without a surviving variant are left out. The rest are sorted by largest
            // dimension over their variants, then largest area, then name. For example, a 300×100
            // piece goes before a 200×200 one because 300 > 200.
            var order = pieces
                .Where(p => variantsByPiece.ContainsKey(p))
                .OrderByDescending(p => variantsByPiece[p].Max(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds))))
                .ThenByDescending(p => variantsByPiece[p].Max(v => CollisionArea(v)))
                .ThenBy(p => p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Denominator for every placed count: pieces that have at least one usable variant.
            result.ValidPieceCount = order.Count;

            foreach (var piece in order)
            {
                DeepNestPolygonShadowCandidate689 bestCandidate = null;

                foreach (var variant in variantsByPiece[piece])
                {
                    // Candidates are rebuilt from the current placements, so each placement
                    // changes the positions offered to the next piece.
                    foreach (var raw in BuildCandidatePositions(result.Placements, variant, job.BufferMm))
                    {
                        result.CandidatesTested++;
                        // Snap clamps negatives to zero and rounds to 0.1 mm, so x and y are never
                        // negative here.
                        double x = Snap(raw.X);
                        double y = Snap(raw.Y);

                        if (x < -Epsilon || y < -Epsilon)
                        {
                            result.RejectedByBoundary++;
                            continue;
                        }

                        // Contours are first shifted so their collision bounds start at the
                        // origin, then moved by (x, y); x and y therefore name the top-left of the
                        // collision bounds.
                        var materialContours = TransformMaterialContours(variant, x, y);
                        // Empty when no contour has at least three points, which counts as a
                        // polygon rejection.
                        var bounds = ComputeUnionBounds(materialContours);
                        if (bounds.IsEmpty)
                        {
                            result.RejectedByPolygon++;
                            continue;
                        }

                        // Y grows downwards: the material must lie between 0 and the strip height.
                        // The right side is not limited.
                        if (bounds.Top < -Epsilon || bounds.Bottom > job.StripHeightMm + Epsilon)
                        {
                            result.RejectedByHeight++;
                            continue;
                        }

                        if (bounds.Left < -Epsilon)
                        {
                            result.RejectedByBoundary++;
                            continue;
                        }

                        // Stops at the first placed piece that overlaps or breaks the buffer, and
                        // counts broad- and exact-phase tests into result.
                        var collision = ValidateAgainstPlaced(materialContours, bounds, result.Placements, job.BufferMm, result);
                        if (collision.HasHardOverlap)
                        {
                            result.RejectedByPolygon++;
                            // Only overlap rejections are logged, and only while the shared
                            // problem list has room.
                            if (result.Problems.Count < MaxDetailedProblemsInReport)
                                result.Problems.Add("candidate " + PieceLabel(piece) + " rot=" + F(variant.RotationDeg) + " x=" + F(x) + " y=" + F(y) + " rejected=overlap pair=" + collision.PairLabel + " reason=" + collision.Reason);
                            continue;
                        }
                        if (collision.BufferViolation)
                        {
                            result.RejectedByBuffer++;
                            continue;
                        }

                        // The score compares envelopes as they would be after this candidate, not
                        // the candidate's own size.
                        double candidateEnvelopeWidth = Math.Max(result.EnvelopeWidthMm, bounds.Right);
                        double candidateEnvelopeHeight = Math.Max(result.EnvelopeHeightMm, bounds.Bottom);
                        // Width is weighted by 1e6 and height by 1e3, then top × 50 + bottom, then
                        // x × 0.01. With equal envelopes of 500 × 300, top 0, bottom 200, x 300
                        // scores 500,300,203, while top 100, bottom 300, x 0 scores 500,305,300,
                        // so the first wins.
                        double shapePenalty = (bounds.Top * 50.0) + bounds.Bottom;
                        // Adding Epsilon makes a 180° candidate slightly worse, so a 0° candidate
                        // wins an otherwise equal score.
                        double prefer180 = Math.Abs(variant.RotationDeg - 180.0) <= Epsilon ? Epsilon : 0.0;
                        double score = candidateEnvelopeWidth * 1000000.0 + candidateEnvelopeHeight * 1000.0 + shapePenalty + x * 0.01 + prefer180;

                        var candidate = new DeepNestPolygonShadowCandidate689
                        {
                            Piece = piece,
                            Variant = variant,
                            X = x,
                            Y = y,
                            MaterialContours = materialContours,
                            Bounds = bounds,
                            EnvelopeWidthMm = candidateEnvelopeWidth,
                            EnvelopeHeightMm = candidateEnvelopeHeight,
                            MinimumGapMm = collision.MinimumGapMm,
                            Score = score
                        };

                        // Strict less-than keeps the earliest of equal candidates, which follow
                        // variant order, then x, then y.
                        if (bestCandidate == null || candidate.Score < bestCandidate.Score)
                            bestCandidate = candidate;
                    }
                }

                if (bestCandidate == null)
                {
                    // Recorded with a fixed reason; the rejection counters hold why its candidates
                    // failed.
                    result.Unplaced.Add(new DeepNestPolygonShadowUnplaced689 { SolverId = PieceLabel(piece), SourceName = piece.Name ?? string.Empty, Reason = "nessun-candidato-polygon-shadow-valido" });
                    continue;
                }

                // Order is 1-based in placement sequence. Area is the sum of absolute contour
                // areas of the chosen variant.
                var placement = new DeepNestPolygonShadowPlacement689
                {
                    Order = result.Placements.Count + 1,
                    Piece = piece,
                    SolverId = PieceLabel(piece),
                    SourceName = piece.Name ?? string.Empty,
                    RotationDeg = bestCandidate.Variant.RotationDeg,
                    X = bestCandidate.X,
                    Y = bestCandidate.Y,
                    Bounds = bestCandidate.Bounds,
                    MaterialContours = bestCandidate.MaterialContours,
                    AreaMm2 = CollisionArea(bestCandidate.Variant)
                };

                result.Placements.Add(placement);
                result.TotalPlacedAreaMm2 += placement.AreaMm2;
                // The envelope grows only to the right edge and bottom of each placement, since
                // all positions are non-negative.
                result.EnvelopeWidthMm = Math.Max(result.EnvelopeWidthMm, placement.Bounds.Right);
                result.EnvelopeHeightMm = Math.Max(result.EnvelopeHeightMm, placement.Bounds.Bottom);
                if (Math.Abs(placement.RotationDeg - 180.0) <= Epsilon)
                    result.Rotation180Count++;

                // Checked after each placement. With 10 pieces, 10 / 3 = 3, so at least 3 must be
                // placed. Remaining pieces are matched by reference against placements and by name
                // against existing unplaced entries.
                if (watch.Elapsed.TotalSeconds > ShadowTimeboxSeconds && result.Placements.Count >= Math.Max(1, order.Count / 3))
                {
                    foreach (var remaining in order)
                    {
                        if (!result.Placements.Any(p => ReferenceEquals(p.Piece, remaining)) &&
                            !result.Unplaced.Any(u => u.SourceName == (remaining.Name ?? string.Empty)))
                        {
                            result.Unplaced.Add(new DeepNestPolygonShadowUnplaced689 { SolverId = PieceLabel(remaining), SourceName = remaining.Name ?? string.Empty, Reason = "timebox-diagnostica-budgeted-beam-shadow" });
                        }
                    }
                    break;
                }
            }

            result.PlacedCount = result.Placements.Count;
            // Placed area over envelope width × full strip height. For example, 60,000 mm² over
            // 400 × 300 gives 50%; with an envelope height of 200 the second figure is 75%.
            result.StripUtilizationPercent = result.EnvelopeWidthMm > Epsilon && job.StripHeightMm > Epsilon
                ? (result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * job.StripHeightMm)) * 100.0
                : 0.0;
            result.EnvelopeUtilizationPercent = result.EnvelopeWidthMm > Epsilon && result.EnvelopeHeightMm > Epsilon
                ? (result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * result.EnvelopeHeightMm)) * 100.0
                : 0.0;

            return result;
        }

        /// <summary>
        /// Yields distinct top-left positions on the 0.1 mm grid in ascending x, then y. Generation
        /// order decides which sources survive the per-piece cap.
        /// </summary>
        private static IEnumerable<Point> BuildCandidatePositions(
            IReadOnlyList<DeepNestPolygonShadowPlacement689> placed,
            PreparedPolygon variant,
            double bufferMm)
        {
            // Dedupes on the formatted text of the snapped values, so floating-point noise below
            // 0.001 cannot create duplicates.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var candidates = new List<Point>();

            // Normalized the same way as in TransformMaterialContours, so sizes and sampled
            // vertices here match the contours that will be tested.
            var materialContours = NormalizeMaterialContours(variant);

            var rawBounds = ComputeUnionBounds(materialContours);
            // Falls back to the collision bounds when no contour has three points.
            double polyWidth = rawBounds.IsEmpty ? SafeWidth(variant.CollisionBounds) : rawBounds.Width;
            double polyHeight = rawBounds.IsEmpty ? SafeHeight(variant.CollisionBounds) : rawBounds.Height;

            // The origin is always the first candidate and the only one for the first piece.
            Add(0.0, 0.0);
            if (placed.Count == 0)
                return candidates;

            double envelopeWidth = placed.Max(p => p.Bounds.Right);
            double envelopeHeight = placed.Max(p => p.Bounds.Bottom);

            var yAxis = new SortedSet<double> { 0.0 };
            var xAxis = new SortedSet<double> { 0.0 };

            // For a placed box from 0 to 200 in x, a new width of 150 and a buffer of 5, this adds
            // 0 (left edges aligned), 205 (right of it), 50 (right edges aligned) and 0 (left of
            // it, clamped). The y values follow the same pattern.
            foreach (var p in placed)
            {
                xAxis.Add(Snap(p.Bounds.Left));
                xAxis.Add(Snap(p.Bounds.Right + bufferMm));
                xAxis.Add(Snap(Math.Max(0.0, p.Bounds.Right - polyWidth)));
                xAxis.Add(Snap(Math.Max(0.0, p.Bounds.Left - polyWidth - bufferMm)));

                yAxis.Add(Snap(p.Bounds.Top));
                yAxis.Add(Snap(p.Bounds.Bottom + bufferMm));
                yAxis.Add(Snap(Math.Max(0.0, p.Bounds.Bottom - polyHeight)));
                yAxis.Add(Snap(Math.Max(0.0, p.Bounds.Top - polyHeight - bufferMm)));
            }

            xAxis.Add(Snap(envelopeWidth + bufferMm));
            xAxis.Add(Snap(Math.Max(0.0, envelopeWidth - polyWidth)));
            yAxis.Add(Snap(envelopeHeight + bufferMm));
            yAxis.Add(Snap(Math.Max(0.0, envelopeHeight - polyHeight)));

            // Long axes are cut to their lowest and highest values, see SelectAxisValues.
            var boundedXAxis = SelectAxisValues(xAxis, MaxCandidateAxisValues).ToList();
            var boundedYAxis = SelectAxisValues(yAxis, MaxCandidateAxisValues).ToList();

            // The column just right of the envelope and the row y = 0 go in before the full grid,
            // so they survive the cap.
            Add(envelopeWidth + bufferMm, 0.0);
            foreach (double y in boundedYAxis)
                Add(envelopeWidth + bufferMm, y);

            foreach (double x in boundedXAxis)
                Add(x, 0.0);

            foreach (double x in boundedXAxis)
                foreach (double y in boundedYAxis)
                    Add(x, y);

            // Vertices of the new piece at its normalized position, so a translation v − q puts
            // vertex q on placed vertex v.
            var samples = SampleVertices(materialContours, MaxVertexSamplesPerContour).ToList();
            if (samples.Count == 0)
                return candidates;

            // Each pairing is also tried shifted by the buffer and by one grid step, on x alone
            // and on y alone.
            var offsets = bufferMm > Epsilon ? new[] { 0.0, bufferMm, -bufferMm, CandidateSnapMm, -CandidateSnapMm } : new[] { 0.0, CandidateSnapMm, -CandidateSnapMm };

            // Only the pieces furthest right are paired, because the scoring favours a narrow
            // envelope.
            foreach (var p in placed.OrderByDescending(p => p.Bounds.Right).Take(FrontierPlacementSampleCount))
            {
                var placedSamples = SampleVertices(p.MaterialContours, MaxVertexSamplesPerContour).ToList();

                foreach (var v in placedSamples)
                    foreach (var q in samples)
                        foreach (double offset in offsets)
                        {
                            Add(v.X - q.X + offset, v.Y - q.Y);
                            Add(v.X - q.X, v.Y - q.Y + offset);
                        }
            }

            // Step is at least 80 mm or 35% of the piece size; a 400 mm wide piece gets a 140 mm x
            // step. Eight columns start right of the envelope, each with y = 0 and rows 1 to 8.
            double stepX = Math.Max(CandidateSnapMm, Math.Max(80.0, polyWidth * 0.35));
            double stepY = Math.Max(CandidateSnapMm, Math.Max(80.0, polyHeight * 0.35));
            for (int ix = 0; ix < 8; ix++)
            {
                double x = envelopeWidth + bufferMm + ix * stepX;
                Add(x, 0.0);
                for (int iy = 1; iy <= 8; iy++)
                    Add(x, iy * stepY);
            }

            // Sorting by x then y makes the placement loop test leftmost positions first, which
            // decides ties in score.
            return candidates
                .OrderBy(p => p.X)
                .ThenBy(p => p.Y)
                .Take(MaxCandidatesPerPiece)
                .ToList();

            // Once the cap is reached every later call is ignored, whatever its source.
            void Add(double x, double y)
            {
                if (candidates.Count >= MaxCandidatesPerPiece)
                    return;

                // Snap clamps negative values to zero, so a translation such as (−30, 20) is kept
                // as (0, 20) rather than dropped.
                double sx = Snap(x);
                double sy = Snap(y);
                if (sx < -Epsilon || sy < -Epsilon)
                    return;

                string key = F(sx) + ":" + F(sy);
                if (seen.Add(key))
                    candidates.Add(new Point(sx, sy));
            }
        }

        /// <summary>
        /// Returns snapped, distinct, ascending values, trimmed to maxCount by dropping the middle.
        /// With 100 values and maxCount 72, indices 0–35 and 64–99 are kept.
        /// </summary>
        private static IEnumerable<double> SelectAxisValues(IEnumerable<double> rawValues, int maxCount)
        {
            var values = rawValues
                .Select(Snap)
                .Where(v => v >= -Epsilon)
                .Distinct()
                .OrderBy(v => v)
                .ToList();

            if (values.Count <= maxCount)
                return values;

            // The minimum of one on each side keeps both ends even for a very small maxCount.
            int frontCount = Math.Min(AxisFrontBackSampleCount, Math.Max(1, maxCount / 2));
            int backCount = Math.Max(1, maxCount - frontCount);
            var selected = new SortedSet<double>();
            foreach (var v in values.Take(frontCount))
                selected.Add(v);
            foreach (var v in values.Skip(Math.Max(0, values.Count - backCount)))
                selected.Add(v);
            return selected;
        }

        /// <summary>
        /// Checks a candidate against all placements. It returns at the first overlap or buffer
        /// breach, so that piece alone supplies the label and reason.
        /// </summary>
        private static DeepNestPolygonShadowCollision689 ValidateAgainstPlaced(
            IReadOnlyList<IReadOnlyList<Point>> material,
            Rect bounds,
            IReadOnlyList<DeepNestPolygonShadowPlacement689> placed,
            double bufferMm,
            DeepNestPolygonShadowResult689 result)
        {
            // Both start values are turned into 0 at the end. The minimum mixes box gaps of
            // skipped pairs with exact contour gaps of tested ones.
            var collision = new DeepNestPolygonShadowCollision689 { MinimumGapMm = placed.Count == 0 ? double.PositiveInfinity : double.MaxValue };

            foreach (var p in placed)
            {
                double aabbGap = BoundsGap(bounds, p.Bounds);
                collision.MinimumGapMm = Math.Min(collision.MinimumGapMm, aabbGap);

                result.PairBroadphaseTests++;
                // Only pairs whose boxes are farther apart than the buffer plus Epsilon skip the
                // exact test; with a zero buffer, touching or overlapping boxes (gap 0) are still
                // tested exactly.
                if (ShouldSkipExactPair(aabbGap, bufferMm))
                    continue;

                result.PairExactTests++;
                var pair = ValidateMaterialPair(material, p.MaterialContours, bufferMm);
                collision.MinimumGapMm = Math.Min(collision.MinimumGapMm, pair.MinimumGapMm);
                if (pair.HasHardOverlap)
                {
                    collision.HasHardOverlap = true;
                    collision.PairLabel = p.SolverId;
                    collision.Reason = pair.Reason;
                    return collision;
                }
                if (pair.BufferViolation)
                {
                    collision.BufferViolation = true;
                    collision.PairLabel = p.SolverId;
                    collision.Reason = pair.Reason;
                    return collision;
                }
            }

            if (double.IsPositiveInfinity(collision.MinimumGapMm) || collision.MinimumGapMm == double.MaxValue)
                collision.MinimumGapMm = 0.0;
            return collision;
        }

        /// <summary>
        /// Checks every unordered pair of placements once and counts overlaps and buffer breaches
        /// separately, without stopping at the first. It also records how far any box leaves the
        /// strip.
        /// </summary>
        private static void ValidateFinalLayout(DeepNestPolygonShadowJob689 job, DeepNestPolygonShadowResult689 result, Stopwatch watch)
        {
            result.FinalInvalidPairs = 0;
            result.FinalBufferViolations = 0;
            // A single placement has no pair, so its minimum gap is 0.
            result.FinalMinimumGapMm = result.Placements.Count > 1 ? double.MaxValue : 0.0;

            for (int i = 0; i < result.Placements.Count; i++)
            {
                var a = result.Placements[i];
                // For a box whose bottom is at 310 on a 300 mm strip, the excursion is 10.
                double excursion = BoundaryExcursion(a.Bounds, job.StripHeightMm);
                result.MaximumBoundaryExcursionMm = Math.Max(result.MaximumBoundaryExcursionMm, excursion);

                for (int j = i + 1; j < result.Placements.Count; j++)
                {
                    // Checked before each pair; on timeout the counts cover only pairs checked so
                    // far and FinalTimedOut is set.
                    if (watch.Elapsed.TotalSeconds > FinalValidationTimeboxSeconds)
                    {
                        result.FinalTimedOut = true;
                        return;
                    }
                    var b = result.Placements[j];
                    double aabbGap = BoundsGap(a.Bounds, b.Bounds);
                    result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, aabbGap);

                    if (ShouldSkipExactPair(aabbGap, job.BufferMm))
                        continue;

                    var pair = ValidateMaterialPair(a.MaterialContours, b.MaterialContours, job.BufferMm);
                    result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, pair.MinimumGapMm);
                    // An overlapping pair is not also counted as a buffer breach.
                    if (pair.HasHardOverlap)
                    {
                        result.FinalInvalidPairs++;
                        if (result.Problems.Count < MaxDetailedProblemsInReport)
                            result.Problems.Add("final-invalid " + a.SolverId + "<->" + b.SolverId + ": " + pair.Reason);
                        continue;
                    }
                    if (pair.BufferViolation)
                    {
                        result.FinalBufferViolations++;
                        if (result.Problems.Count < MaxDetailedProblemsInReport)
                            result.Problems.Add("final-buffer " + a.SolverId + "<->" + b.SolverId + ": gap=" + F(pair.MinimumGapMm) + "mm buffer=" + F(job.BufferMm) + "mm");
                    }
                }
            }

            if (result.FinalMinimumGapMm == double.MaxValue || double.IsPositiveInfinity(result.FinalMinimumGapMm))
                result.FinalMinimumGapMm = 0.0;
        }

        /// <summary>
        /// Each contour of one piece is tested against each contour of the other as a filled
        /// region. The first crossing, strictly contained vertex or probe overlap returns at once
        /// with gap 0. Otherwise the smallest edge-to-edge distance is kept.
        /// </summary>
        private static DeepNestPolygonPairCheck689 ValidateMaterialPair(
            IReadOnlyList<IReadOnlyList<Point>> aContours,
            IReadOnlyList<IReadOnlyList<Point>> bContours,
            double bufferMm)
        {
            var pair = new DeepNestPolygonPairCheck689 { MinimumGapMm = double.MaxValue };

            foreach (var a in aContours)
            {
                foreach (var b in bContours)
                {
                    if (HasProperCrossing(a, b))
                    {
                        return new DeepNestPolygonPairCheck689
                        {
                            HasHardOverlap = true,
                            MinimumGapMm = 0.0,
                            Reason = "proper-crossing"
                        };
                    }

                    if (HasStrictInteriorVertex(a, b))
                    {
                        return new DeepNestPolygonPairCheck689
                        {
                            HasHardOverlap = true,
                            MinimumGapMm = 0.0,
                            Reason = "a-inside-b"
                        };
                    }
                    if (HasStrictInteriorVertex(b, a))
                    {
                        return new DeepNestPolygonPairCheck689
                        {
                            HasHardOverlap = true,
                            MinimumGapMm = 0.0,
                            Reason = "b-inside-a"
                        };
                    }

                    // Catches overlaps with no crossing edges and no vertex strictly inside, such
                    // as two identical contours at the same place.
                    if (HasInteriorAreaOverlap(a, b))
                    {
                        return new DeepNestPolygonPairCheck689
                        {
                            HasHardOverlap = true,
                            MinimumGapMm = 0.0,
                            Reason = "area-overlap"
                        };
                    }

                    double gap = MinimumSegmentDistance(a, b);
                    pair.MinimumGapMm = Math.Min(pair.MinimumGapMm, gap);
                }
            }

            // No contour pair was compared, so the gap is reported as 0.
            if (pair.MinimumGapMm == double.MaxValue)
                pair.MinimumGapMm = 0.0;

            // With a 5 mm buffer, a gap of 4.9 is below 4.999 and fails, while 4.9995 passes. A
            // zero buffer never fails here.
            if (bufferMm > Epsilon && pair.MinimumGapMm < bufferMm - Epsilon)
            {
                pair.BufferViolation = true;
                pair.Reason = "gap-below-buffer";
            }

            return pair;
        }

        /// <summary>
        /// Returns the material contours at candidate position (x, y), with the collision bounds'
        /// top-left at that point.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<Point>> TransformMaterialContours(PreparedPolygon variant, double x, double y)
        {
            var contours = new List<IReadOnlyList<Point>>();
            foreach (var contour in NormalizeMaterialContours(variant))
            {
                if (contour.Count < 3)
                    continue;
                contours.Add(PolygonPreprocessor.Translate(contour, x, y));
            }
            return contours;
        }

        /// <summary>
        /// Moves the contours by minus the collision bounds' top-left. Bounds at left 20 and top −5
        /// give a shift of (−20, +5); empty bounds give no shift. Contours under three points are
        /// dropped.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<Point>> NormalizeMaterialContours(PreparedPolygon variant)
        {
            double normalizeDx = variant.CollisionBounds.IsEmpty ? 0.0 : -variant.CollisionBounds.Left;
            double normalizeDy = variant.CollisionBounds.IsEmpty ? 0.0 : -variant.CollisionBounds.Top;
            return variant.CollisionContours
                .Where(c => c.Count >= 3)
                .Select(c => PolygonPreprocessor.Translate(c, normalizeDx, normalizeDy))
                .ToList();
        }

        /// <summary>
        /// Tests every edge of one contour against every edge of the other, with wrap-around
        /// closing each contour. The cost is proportional to the product of the edge counts.
        /// </summary>
        private static bool HasProperCrossing(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
        {
            int aCount = SegmentVertexCount(a);
            int bCount = SegmentVertexCount(b);
            if (aCount < 2 || bCount < 2)
                return false;

            for (int i = 0; i < aCount; i++)
            {
                Point a0 = a[i];
                Point a1 = a[(i + 1) % aCount];
                for (int j = 0; j < bCount; j++)
                {
                    Point b0 = b[j];
                    Point b1 = b[(j + 1) % bCount];
                    if (PolygonPreprocessor.SegmentsProperlyIntersect(a0, a1, b0, b1))
                        return true;
                }
            }

            return false;
        }

        private static bool HasStrictInteriorVertex(IReadOnlyList<Point> source, IReadOnlyList<Point> target)
        {
            for (int i = 0; i < source.Count; i++)
            {
                // Points on the target's boundary are excluded through includeBoundary false, so
                // touching vertices are not counted.
                if (PolygonPreprocessor.PointInPolygon(source[i], target, includeBoundary: false))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fewer than two distinct vertices on either side count as touching (0) rather than far
        /// apart.
        /// </summary>
        private static double MinimumSegmentDistance(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
        {
            double min = double.MaxValue;
            int aCount = SegmentVertexCount(a);
            int bCount = SegmentVertexCount(b);
            if (aCount < 2 || bCount < 2)
                return 0.0;

            for (int i = 0; i < aCount; i++)
            {
                var a0 = a[i];
                var a1 = a[(i + 1) % aCount];
                for (int j = 0; j < bCount; j++)
                {
                    var b0 = b[j];
                    var b1 = b[(j + 1) % bCount];
                    min = Math.Min(min, SegmentDistance(a0, a1, b0, b1));
                }
            }

            return min == double.MaxValue ? 0.0 : min;
        }

        /// <summary>
        /// With a 5 mm buffer, a box gap of 5.002 skips the exact test and 5.0005 does not; a
        /// negative buffer is treated as zero.
        /// </summary>
        private static bool ShouldSkipExactPair(double aabbGap, double bufferMm)
        {
            double minimumRequiredGap = Math.Max(0.0, bufferMm);
            return aabbGap > minimumRequiredGap + Epsilon;
        }

        /// <summary>
        /// A probe must first be strictly inside its own contour, because the centroid of a concave
        /// shape can fall outside it.
        /// </summary>
        private static bool HasInteriorAreaOverlap(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
        {
            foreach (var probe in BuildInteriorProbePoints(a))
            {
                if (PolygonPreprocessor.PointInPolygon(probe, a, includeBoundary: false) &&
                    PolygonPreprocessor.PointInPolygon(probe, b, includeBoundary: false))
                    return true;
            }

            foreach (var probe in BuildInteriorProbePoints(b))
            {
                if (PolygonPreprocessor.PointInPolygon(probe, b, includeBoundary: false) &&
                    PolygonPreprocessor.PointInPolygon(probe, a, includeBoundary: false))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Lazily yields the centroid, the box centre, and up to 12 points 15% of the way from the
        /// centroid toward evenly spaced vertices. With 30 vertices the step is 2, giving vertices
        /// 0, 2, … 22.
        /// </summary>
        private static IEnumerable<Point> BuildInteriorProbePoints(IReadOnlyList<Point> polygon)
        {
            int count = SegmentVertexCount(polygon);
            if (count < 3)
                yield break;

            var centroid = PolygonCentroid(polygon, count);
            yield return centroid;

            var bounds = BoundsOf(polygon, count);
            yield return new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);

            int step = Math.Max(1, count / 12);
            for (int i = 0, emitted = 0; i < count && emitted < 12; i += step, emitted++)
            {
                var v = polygon[i];
                yield return new Point(centroid.X * 0.85 + v.X * 0.15, centroid.Y * 0.85 + v.Y * 0.15);
            }
        }

        /// <summary>
        /// Uses the shoelace centroid; the sign of the area cancels in the division, so vertex
        /// order does not matter. Near-zero area falls back to the box centre.
        /// </summary>
        private static Point PolygonCentroid(IReadOnlyList<Point> polygon, int count)
        {
            double twiceArea = 0.0;
            double cx = 0.0;
            double cy = 0.0;

            for (int i = 0; i < count; i++)
            {
                var p0 = polygon[i];
                var p1 = polygon[(i + 1) % count];
                double cross = p0.X * p1.Y - p1.X * p0.Y;
                twiceArea += cross;
                cx += (p0.X + p1.X) * cross;
                cy += (p0.Y + p1.Y) * cross;
            }

            if (Math.Abs(twiceArea) > 1e-9)
            {
                double inv = 1.0 / (3.0 * twiceArea);
                return new Point(cx * inv, cy * inv);
            }

            var bounds = BoundsOf(polygon, count);
            return new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);
        }

        /// <summary>
        /// Reads only the first count vertices and expects at least one.
        /// </summary>
        private static Rect BoundsOf(IReadOnlyList<Point> polygon, int count)
        {
            double minX = polygon[0].X, minY = polygon[0].Y, maxX = polygon[0].X, maxY = polygon[0].Y;
            for (int i = 1; i < count; i++)
            {
                var p = polygon[i];
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }
            return new Rect(minX, minY, Math.Max(0.0, maxX - minX), Math.Max(0.0, maxY - minY));
        }

        /// <summary>
        /// A closing vertex that repeats the first within Epsilon is not counted: five points with
        /// last equal to first give four edges.
        /// </summary>
        private static int SegmentVertexCount(IReadOnlyList<Point> contour)
        {
            return contour.Count > 1 && Distance(contour[0], contour[contour.Count - 1]) <= Epsilon
                ? contour.Count - 1
                : contour.Count;
        }

        /// <summary>
        /// For segments that do not cross, the distance is always reached at one of the four
        /// endpoints, so these four projections are enough.
        /// </summary>
        private static double SegmentDistance(Point a, Point b, Point c, Point d)
        {
            if (PolygonPreprocessor.SegmentsProperlyIntersect(a, b, c, d))
                return 0.0;

            return Math.Min(
                Math.Min(PointSegmentDistance(a, c, d), PointSegmentDistance(b, c, d)),
                Math.Min(PointSegmentDistance(c, a, b), PointSegmentDistance(d, a, b)));
        }

        /// <summary>
        /// Projects p onto the segment and clamps t to [0, 1]. For p = (5, 3) on (0, 0)–(10, 0), t
        /// = 0.5 and the distance is 3. A zero-length segment uses plain point distance.
        /// </summary>
        private static double PointSegmentDistance(Point p, Point a, Point b)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double wx = p.X - a.X;
            double wy = p.Y - a.Y;
            double lenSq = vx * vx + vy * vy;
            if (lenSq <= 1e-18)
                return Math.Sqrt(wx * wx + wy * wy);
            double t = Math.Max(0.0, Math.Min(1.0, (wx * vx + wy * vy) / lenSq));
            double cx = p.X - (a.X + t * vx);
            double cy = p.Y - (a.Y + t * vy);
            return Math.Sqrt(cx * cx + cy * cy);
        }

        /// <summary>
        /// Takes every step-th vertex, skipping a repeated closing vertex. With 100 usable vertices
        /// and a limit of 28, the step is 3, giving indices 0, 3, … 81; later vertices are not
        /// sampled.
        /// </summary>
        private static IEnumerable<Point> SampleVertices(IReadOnlyList<IReadOnlyList<Point>> contours, int maxPerContour)
        {
            foreach (var contour in contours)
            {
                if (contour.Count == 0)
                    continue;

                int usable = contour.Count > 1 && Distance(contour[0], contour[contour.Count - 1]) <= Epsilon
                    ? contour.Count - 1
                    : contour.Count;

                if (usable <= 0)
                    continue;

                int step = Math.Max(1, usable / Math.Max(1, maxPerContour));
                for (int i = 0, emitted = 0; i < usable && emitted < maxPerContour; i += step, emitted++)
                    yield return contour[i];
            }
        }

        /// <summary>
        /// Covers every point of every contour; no points at all gives Rect.Empty, which callers
        /// check.
        /// </summary>
        private static Rect ComputeUnionBounds(IReadOnlyList<IReadOnlyList<Point>> contours)
        {
            bool first = true;
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            foreach (var contour in contours)
            {
                foreach (var p in contour)
                {
                    if (first)
                    {
                        minX = maxX = p.X;
                        minY = maxY = p.Y;
                        first = false;
                    }
                    else
                    {
                        minX = Math.Min(minX, p.X);
                        minY = Math.Min(minY, p.Y);
                        maxX = Math.Max(maxX, p.X);
                        maxY = Math.Max(maxY, p.Y);
                    }
                }
            }

            if (first)
                return Rect.Empty;
            return new Rect(minX, minY, Math.Max(0.0, maxX - minX), Math.Max(0.0, maxY - minY));
        }

        /// <summary>
        /// Every contour adds its absolute area; none is subtracted.
        /// </summary>
        private static double CollisionArea(PreparedPolygon variant)
        {
            double area = 0.0;
            foreach (var contour in variant.CollisionContours)
                area += Math.Abs(SignedArea(contour));
            return area;
        }

        /// <summary>
        /// Shoelace formula; the sign depends on vertex order, so callers take its absolute value.
        /// </summary>
        private static double SignedArea(IReadOnlyList<Point> points)
        {
            if (points.Count < 3)
                return 0.0;

            double area = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                area += a.X * b.Y - b.X * a.Y;
            }

            return area * 0.5;
        }

        /// <summary>
        /// Euclidean gap between boxes, 0 when they touch or overlap. Boxes 3 apart in x and 4
        /// apart in y give 5.
        /// </summary>
        private static double BoundsGap(Rect a, Rect b)
        {
            double dx = Math.Max(0.0, Math.Max(a.Left - b.Right, b.Left - a.Right));
            double dy = Math.Max(0.0, Math.Max(a.Top - b.Bottom, b.Top - a.Bottom));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Only left, top and bottom are measured; a strip height of zero or less turns off the
        /// bottom check.
        /// </summary>
        private static double BoundaryExcursion(Rect bounds, double stripHeightMm)
        {
            if (bounds.IsEmpty)
                return 0.0;
            double left = Math.Max(0.0, -bounds.Left);
            double top = Math.Max(0.0, -bounds.Top);
            double bottom = stripHeightMm > 0 ? Math.Max(0.0, bounds.Bottom - stripHeightMm) : 0.0;
            return Math.Max(left, Math.Max(top, bottom));
        }

        private static double Distance(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double SafeWidth(Rect rect) => rect.IsEmpty ? 0.0 : Math.Max(0.0, rect.Width);
        private static double SafeHeight(Rect rect) => rect.IsEmpty ? 0.0 : Math.Max(0.0, rect.Height);
        /// <summary>
        /// Clamps negative values to zero and rounds to the nearest 0.1 mm, so −4 becomes 0 and
        /// 12.345 becomes about 12.3.
        /// </summary>
        private static double Snap(double value) => Math.Round(Math.Max(0.0, value) / CandidateSnapMm) * CandidateSnapMm;
        /// <summary>
        /// Invariant culture with at most three decimals and no trailing zeros: 12.5 prints as
        /// "12.5" and 0.0004 as "0".
        /// </summary>
        private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Line breaks are replaced so each label stays on one report line. Blank names all share
        /// the same fallback label.
        /// </summary>
        private static string PieceLabel(IsoPiece piece)
        {
            string name = piece.Name ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(name))
                return name.Replace('\r', ' ').Replace('\n', ' ');
            return "piece";
        }

        /// <summary>
        /// Writes the report to a file named with the current time to the second and returns its
        /// full path for the summary line. Each detail list is cut at its limit with a count of
        /// omitted entries.
        /// </summary>
        private static string WriteReport(DeepNestPolygonShadowJob689 job, DeepNestPolygonShadowResult689 result, TimeSpan elapsed)
        {
            string folder = ResolveBenchmarkFolder();
            Directory.CreateDirectory(folder);

            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(folder, "DeepNestInternalPolygonBudgetedBeamReport_PATCH689_" + stamp + ".txt");

            var sb = new StringBuilder();
            sb.AppendLine("PATCH 689 - DeepNest Internal Polygon Budgeted Beam Shadow");
            sb.AppendLine("=====================================================");
            sb.AppendLine("Mode: shadow-only / nessun piazzato applicato");
            sb.AppendLine("Created: " + job.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Source: " + (string.IsNullOrWhiteSpace(job.SourcePath) ? "-" : job.SourcePath));
            sb.AppendLine("Strip: " + F(job.StripUpperBoundMm) + " x " + F(job.StripHeightMm) + " mm");
            sb.AppendLine("Buffer requested: " + F(job.BufferMm) + " mm");
            sb.AppendLine("Pieces: " + job.PieceCount);
            sb.AppendLine("Prepared variants: " + job.VariantCount);
            sb.AppendLine("Valid pieces: " + result.ValidPieceCount);
            sb.AppendLine("Placed: " + result.PlacedCount + "/" + result.ValidPieceCount);
            sb.AppendLine("Unplaced: " + result.Unplaced.Count);
            sb.AppendLine("Envelope: " + F(result.EnvelopeWidthMm) + " x " + F(result.EnvelopeHeightMm) + " mm");
            sb.AppendLine("Utilization over strip envelope: " + F(result.StripUtilizationPercent) + "%");
            sb.AppendLine("Utilization over actual envelope: " + F(result.EnvelopeUtilizationPercent) + "%");
            sb.AppendLine("Candidates tested: " + result.CandidatesTested);
            sb.AppendLine("Rejected by height: " + result.RejectedByHeight);
            sb.AppendLine("Rejected by boundary: " + result.RejectedByBoundary);
            sb.AppendLine("Rejected by polygon overlap: " + result.RejectedByPolygon);
            sb.AppendLine("Rejected by buffer: " + result.RejectedByBuffer);
            sb.AppendLine("Broadphase pair checks: " + result.PairBroadphaseTests);
            sb.AppendLine("Exact pair checks: " + result.PairExactTests);
            sb.AppendLine("Final invalid pairs: " + result.FinalInvalidPairs);
            sb.AppendLine("Final buffer violations: " + result.FinalBufferViolations);
            sb.AppendLine("Final minimum gap: " + F(result.FinalMinimumGapMm) + " mm");
            sb.AppendLine("Maximum boundary excursion: " + F(result.MaximumBoundaryExcursionMm) + " mm");
            sb.AppendLine("Rotation 180 placements: " + result.Rotation180Count);
            sb.AppendLine("Final validation timed out: " + (result.FinalTimedOut ? "yes" : "no"));
            sb.AppendLine("Elapsed: " + elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture) + " ms");
            sb.AppendLine();
            sb.AppendLine("Placed budgeted-beam shadow pieces");
            sb.AppendLine("---------------------------");
            foreach (var p in result.Placements.Take(MaxDetailedPlacementsInReport))
                sb.AppendLine("#" + p.Order.ToString(CultureInfo.InvariantCulture) + " " + p.SolverId + " rot=" + F(p.RotationDeg) + " x=" + F(p.X) + " y=" + F(p.Y) + " bbox=(" + F(p.Bounds.Left) + "," + F(p.Bounds.Top) + ")-(" + F(p.Bounds.Right) + "," + F(p.Bounds.Bottom) + ") area=" + F(p.AreaMm2));
            if (result.Placements.Count > MaxDetailedPlacementsInReport)
                sb.AppendLine("... altri piazzamenti omessi: " + (result.Placements.Count - MaxDetailedPlacementsInReport));
            sb.AppendLine();
            sb.AppendLine("Unplaced budgeted-beam shadow pieces");
            sb.AppendLine("-----------------------------");
            foreach (var u in result.Unplaced.Take(MaxDetailedUnplacedInReport))
                sb.AppendLine(u.SolverId + " reason=" + u.Reason);
            if (result.Unplaced.Count > MaxDetailedUnplacedInReport)
                sb.AppendLine("... altri non piazzati omessi: " + (result.Unplaced.Count - MaxDetailedUnplacedInReport));
            sb.AppendLine();
            sb.AppendLine("Problems / rejected examples");
            sb.AppendLine("----------------------------");
            foreach (var problem in result.Problems.Take(MaxDetailedProblemsInReport))
                sb.AppendLine(problem);
            // A dash marks an empty problem list so the section is never blank.
            if (result.Problems.Count == 0)
                sb.AppendLine("-");
            sb.AppendLine();
            sb.AppendLine("Interpretazione");
            sb.AppendLine("---------------");
            sb.AppendLine("Questo layout resta shadow-only/budgeted-beam diagnostico, ma usa gia' contorni materiali preparati, crossing, containment e distanza segmenti.");
            sb.AppendLine("Non e' ancora un NFP completo: il buffer e' verificato come distanza minima tra contorni, non come offset polygon robusto.");
            sb.AppendLine("Corregge il salto dei test esatti a buffer 0 e serve a capire se i candidati interni riescono a piazzare tutti i pezzi con geometria reale prima di introdurre beam/NFP pieno.");
            sb.AppendLine();
            sb.AppendLine("Next step");
            sb.AppendLine("---------");
            sb.AppendLine("PATCH 690: se la 689 completa tutti i pezzi, aggiungere validazione/report confronto e preparare promozione controllata; se resta incompleta, introdurre beam multi-traiettoria vero.");

            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Uses the user's Documents folder, or the application base directory when that is empty,
        /// plus a fixed two-level subfolder.
        /// </summary>
        private static string ResolveBenchmarkFolder()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(folder))
                folder = AppContext.BaseDirectory;
            return Path.Combine(folder, "PriveVia", "NestingBenchmarks");
        }
    }
}
