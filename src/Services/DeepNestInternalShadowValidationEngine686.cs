/*
 * Runs a greedy placement trial on real polygon contours of prepared piece variants and reports
 * the outcome as a text file and a one-line summary; nothing in this code writes back to the
 * document or the pieces. The entry point keeps only 0° and 180° variants and builds a job with
 * strip limits and buffer. It then calls the placement pass, the final pairwise validation and the
 * report writer in that order, and all three share one result object and one stopwatch. The
 * placement pass puts each piece, largest first, at the lowest-scoring candidate position that
 * passes boundary, height, overlap and buffer checks against the pieces already placed. Overlap is
 * judged by edge crossings, vertex containment and segment distance, after a bounding-box
 * broadphase that skips pairs already far enough apart.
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
    /// PATCH 686
    ///
    /// Motore DeepNest interno VERO (shadow-only), basato su poligoni reali.
    ///
    /// NOVITÀ rispetto alla 685:
    /// - usa PreparedPolygon e le CollisionContours normalizzate dalla preprocessazione reale;
    /// - valida overlap materiale con containment, intersezioni e distanza tra segmenti;
    /// - non torna più al bounding-box fallback: se la geometria linea non è valida, non piazza;
    /// - produce sempre report diagnostico e non modifica mai il piazzamento visibile.
    /// </summary>
    internal static class DeepNestInternalShadowValidationEngine686
    {
        /// <summary>
        /// Tolerance in millimetres for coordinates, rotation angles, gaps and closed-contour
        /// detection.
        /// </summary>
        private const double Epsilon = 0.001;
        /// <summary>
        /// Grid step for candidate positions; Snap rounds to multiples of it.
        /// </summary>
        private const double CandidateSnapMm = 0.10d;
        /// <summary>
        /// Applies per axis, so the edge grid has at most 28 × 28 = 784 points.
        /// </summary>
        private const int MaxCandidateAxisValues = 28;
        /// <summary>
        /// Upper bound on distinct candidates per variant, enforced as they are added.
        /// </summary>
        private const int MaxCandidatesPerPiece = 2200;
        /// <summary>
        /// Vertex samples per contour for contact candidates, taken from both the placed piece and
        /// the candidate.
        /// </summary>
        private const int MaxVertexSamplesPerContour = 18;
        /// <summary>
        /// Caps for the report sections; MaxDetailedProblemsInReport also limits how many problem
        /// lines are stored while running.
        /// </summary>
        private const int MaxDetailedPlacementsInReport = 180;
        private const int MaxDetailedUnplacedInReport = 120;
        private const int MaxDetailedProblemsInReport = 80;

        /// <summary>
        /// Never throws: any exception becomes a failed=si summary string. A null document, no
        /// pieces or no usable variant each return an attempted=no string before any report is
        /// written. Width and height arguments of zero or less fall back to the document
        /// dimensions, and a negative buffer is clamped to zero.
        /// </summary>
        internal static string BuildPatch686PolygonShadowValidation(
            IsoDocument document,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<PreparedPolygon> preparedVariants,
            double stripUpperBoundMm,
            double stripHeightMm,
            double bufferMm)
        {
            // Started before any work, so the 14-second placement timebox and the 18-second final
            // validation limit are both measured from entry.
            var watch = Stopwatch.StartNew();

            try
            {
                // Tolerates a null list and null entries; the PieceCount reported later counts
                // only the pieces left after this filter.
                var safePieces = (pieces ?? Array.Empty<IsoPiece>())
                    .Where(p => p != null)
                    .ToList();

                if (document == null)
                    return "PATCH 686 DEEPNEST INTERNAL POLYGON SHADOW: attempted=no, reason=documento-nullo.";

                if (safePieces.Count == 0)
                    return "PATCH 686 DEEPNEST INTERNAL POLYGON SHADOW: attempted=no, reason=nessun-pezzo.";

                // Keeps only valid variants that have at least one collision contour and a
                // rotation within Epsilon of 0° or 180°. A 90° variant is dropped here, so a piece
                // offered only at 90° is never placed.
                var variants = (preparedVariants ?? Array.Empty<PreparedPolygon>())
                    .Where(v => v != null && v.IsValid && v.CollisionContours.Count > 0 &&
                                (Math.Abs(v.RotationDeg) <= Epsilon || Math.Abs(v.RotationDeg - 180d) <= Epsilon))
                    .ToList();

                if (variants.Count == 0)
                    return "PATCH 686 DEEPNEST INTERNAL POLYGON SHADOW: attempted=no, reason=nessuna-variante-preparata-valida.";

                // When PlacementArea is null the lifted comparison is false, so the document width
                // is used; the same happens for a zero or negative area width.
                double documentWidth = document.PlacementArea?.WidthMm > 0.0
                    ? document.PlacementArea.WidthMm
                    : document.Width;

                // Takes the larger of the document height and a positive placement-area height, so
                // the strip is never shorter than the document.
                double documentHeight = Math.Max(
                    document.Height,
                    document.PlacementArea?.HeightMm > 0.0 ? document.PlacementArea.HeightMm : 0.0);

                // StripUpperBoundMm is only reported. Placement limits height and the left edge,
                // but not the right edge.
                var job = new DeepNestPolygonShadowJob686
                {
                    CreatedAt = DateTime.Now,
                    SourcePath = document.SourcePath ?? string.Empty,
                    StripUpperBoundMm = stripUpperBoundMm > 0.0 ? stripUpperBoundMm : documentWidth,
                    StripHeightMm = stripHeightMm > 0.0 ? stripHeightMm : documentHeight,
                    BufferMm = Math.Max(0.0, bufferMm),
                    PieceCount = safePieces.Count,
                    VariantCount = variants.Count
                };

                // Order matters: final validation reads the Placements produced here, and the
                // report needs both passes to have filled the result.
                var result = BuildPolygonShadowPlacement(job, safePieces, variants, watch);
                ValidateFinalLayout(job, result, watch);

                // Writes a file under the user's documents folder; an I/O failure here is caught
                // below and turns the whole call into a failed summary.
                var reportPath = WriteReport(job, result, watch.Elapsed);

                // The verdict is ready only when every valid piece is placed, no final pair
                // overlaps and the final check finished in time; buffer violations do not block
                // it. Otherwise, any placement at all points to better candidates, and zero
                // placements point to a seed check.
                string nextStep =
                    result.PlacedCount == result.ValidPieceCount && result.FinalInvalidPairs == 0 && !result.FinalTimedOut
                        ? "ready-for-nfp-lite-candidate-promotion"
                        : result.PlacedCount > 0
                            ? "needs-better-candidates-or-beam"
                            : "placement-seed-check-required";

                // All numbers go through F, so the summary uses a dot decimal separator whatever
                // the UI culture.
                return
                    "PATCH 686 DEEPNEST INTERNAL POLYGON SHADOW: attempted=si, mode=shadow-only, " +
                    $"pieces={result.ValidPieceCount}/{job.PieceCount}, variants={job.VariantCount}, " +
                    $"placed={result.PlacedCount}/{result.ValidPieceCount}, unplaced={result.Unplaced.Count}, " +
                    $"rot180={result.Rotation180Count}, candidates={result.CandidatesTested}, " +
                    $"rejected-height={result.RejectedByHeight}, rejected-boundary={result.RejectedByBoundary}, " +
                    $"rejected-polygon={result.RejectedByPolygon}, rejected-buffer={result.RejectedByBuffer}, " +
                    $"broadphase={result.PairBroadphaseTests}, exact-tests={result.PairExactTests}, " +
                    $"final-invalid={result.FinalInvalidPairs}, min-gap={F(result.FinalMinimumGapMm)}mm, " +
                    $"envelope={F(result.EnvelopeWidthMm)}x{F(result.EnvelopeHeightMm)}mm, " +
                    $"utilization-strip={F(result.StripUtilizationPercent)}%, next={nextStep}, report={reportPath}.";
            }
            catch (Exception ex)
            {
                return "PATCH 686 DEEPNEST INTERNAL POLYGON SHADOW: attempted=si, failed=si, reason=" + ex.Message;
            }
        }

        /// <summary>
        /// Single greedy pass. For each piece, every candidate of every variant is scored and the
        /// lowest score is committed before the next piece is considered, so earlier placements are
        /// never revisited.
        /// </summary>
        private static DeepNestPolygonShadowResult686 BuildPolygonShadowPlacement(
            DeepNestPolygonShadowJob686 job,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<PreparedPolygon> variants,
            Stopwatch watch)
        {
            var result = new DeepNestPolygonShadowResult686();
            // Within each piece, the 0° variant comes first and, at equal rotation, the more
            // compact one. Because the score comparison uses strict <, this order also decides
            // ties between equal scores.
            var variantsByPiece = variants
                .GroupBy(v => v.Piece)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(v => Math.Abs(v.RotationDeg))
                          .ThenBy(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds)))
                          .ToList());

            // Pieces with no surviving variant are dropped here and appear neither as placed nor
            // as unplaced. The rest are sorted largest first by their biggest side over all
            // variants, then by area, then by name ignoring case; a 300 mm piece therefore
            // precedes a 250 mm one even if the 250 mm piece has more area.
            var orderedPieces = pieces
                .Where(p => variantsByPiece.ContainsKey(p))
                .OrderByDescending(p => variantsByPiece[p].Max(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds))))
                .ThenByDescending(p => variantsByPiece[p].Max(v => CollisionArea(v)))
                .ThenBy(p => p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            result.ValidPieceCount = orderedPieces.Count;

            foreach (var piece in orderedPieces)
            {
                DeepNestPolygonShadowCandidate686 best = null;

                foreach (var variant in variantsByPiece[piece])
                {
                    // Candidates are built from result.Placements, so the candidate set grows as
                    // pieces are committed.
                    foreach (var candidate in BuildCandidatePositions(result.Placements, variant, job.BufferMm))
                    {
                        result.CandidatesTested++;

                        // Snapping again keeps X and Y on the same 0.1 mm grid that the stored
                        // placement uses.
                        double x = Snap(candidate.X);
                        double y = Snap(candidate.Y);

                        if (x < -Epsilon || y < -Epsilon)
                        {
                            result.RejectedByBoundary++;
                            continue;
                        }

                        // The contours are shifted so that the variant's collision-bounds top-left
                        // lands at (x, y). The union bounds of the moved contours feed the cheap
                        // checks below before any polygon test runs.
                        var contours = TransformMaterialContours(variant, x, y);
                        var bounds = ComputeUnionBounds(contours);

                        // Bounds can only be empty when no contour has at least three points.
                        if (bounds.IsEmpty)
                        {
                            result.RejectedByPolygon++;
                            continue;
                        }

                        // Rect.Top is the smallest Y and Bottom the largest, so this rejects
                        // material at negative Y or past the strip height, with Epsilon tolerance.
                        if (bounds.Top < -Epsilon || bounds.Bottom > job.StripHeightMm + Epsilon)
                        {
                            result.RejectedByHeight++;
                            continue;
                        }

                        // Only the left edge is bounded; the strip is open to the right, and width
                        // is kept down by the score instead.
                        if (bounds.Left < -Epsilon)
                        {
                            result.RejectedByBoundary++;
                            continue;
                        }

                        // Also increments the broadphase and exact-test counters on result. Each
                        // rejection is counted once, under whichever problem the first offending
                        // placed piece shows.
                        var collision = ValidateAgainstPlaced(contours, bounds, result.Placements, job.BufferMm, result);
                        if (collision.HasHardOverlap)
                        {
                            result.RejectedByPolygon++;
                            // Problems is capped for the report; rejections beyond the cap are
                            // still counted but not described.
                            if (result.Problems.Count < MaxDetailedProblemsInReport)
                            {
                                result.Problems.Add(
                                    $"candidate {PieceLabel(piece)} rot={F(variant.RotationDeg)} x={F(x)} y={F(y)} " +
                                    $"rejected=overlap pair={collision.PairLabel} reason={collision.Reason}");
                            }
                            continue;
                        }

                        if (collision.BufferViolation)
                        {
                            result.RejectedByBuffer++;
                            continue;
                        }

                        // This is the envelope the candidate would produce, not the current one,
                        // so a candidate inside the existing envelope adds nothing to these two
                        // terms.
                        double envelopeW = Math.Max(result.EnvelopeWidthMm, bounds.Right);
                        double envelopeH = Math.Max(result.EnvelopeHeightMm, bounds.Bottom);

                        // Envelope width dominates, then envelope height, then closeness to Y = 0
                        // (Top weighted 50 times Bottom), then x; 0.001 is added for 180°. For
                        // example, envelope 500 × 300, Top 10, Bottom 110 and x 200 give
                        // 500,000,000 + 300,000 + 610 + 2 = 500,300,612. Growing the width by 0.1
                        // mm (+100,000) therefore outweighs any height change under 100 mm.
                        double score =
                            envelopeW * 1_000_000.0 +
                            envelopeH * 1_000.0 +
                            (bounds.Top * 50.0 +
                            bounds.Bottom) +
                            x * 0.01 +
                            (Math.Abs(variant.RotationDeg - 180d) <= Epsilon ? 0.001 : 0.0);

                        var candidateScore = new DeepNestPolygonShadowCandidate686
                        {
                            Piece = piece,
                            Variant = variant,
                            X = x,
                            Y = y,
                            MaterialContours = contours,
                            Bounds = bounds,
                            EnvelopeWidthMm = envelopeW,
                            EnvelopeHeightMm = envelopeH,
                            MinimumGapMm = collision.MinimumGapMm,
                            Score = score
                        };

                        // Strict < keeps the first of equal scores, which means the earlier
                        // variant, then the smaller X, then the smaller Y in candidate order.
                        if (best == null || candidateScore.Score < best.Score)
                            best = candidateScore;
                    }
                }

                // No candidate of any variant passed; the piece is listed as unplaced and later
                // pieces still get their turn.
                if (best == null)
                {
                    result.Unplaced.Add(new DeepNestPolygonShadowUnplaced686
                    {
                        SolverId = PieceLabel(piece),
                        SourceName = piece.Name ?? string.Empty,
                        Reason = "nessun-candidato-polygon-shadow-valido"
                    });
                    continue;
                }

                // Order is 1-based in commit order. AreaMm2 comes from the unmoved collision
                // contours, since translation does not change area.
                var placement = new DeepNestPolygonShadowPlacement686
                {
                    Order = result.Placements.Count + 1,
                    Piece = piece,
                    SolverId = PieceLabel(piece),
                    SourceName = piece.Name ?? string.Empty,
                    RotationDeg = best.Variant.RotationDeg,
                    X = best.X,
                    Y = best.Y,
                    Bounds = best.Bounds,
                    MaterialContours = best.MaterialContours,
                    AreaMm2 = CollisionArea(best.Variant)
                };

                // The envelope grows from the committed bounds, so later candidates are scored
                // against the updated width and height.
                result.Placements.Add(placement);
                result.TotalPlacedAreaMm2 += placement.AreaMm2;
                result.EnvelopeWidthMm = Math.Max(result.EnvelopeWidthMm, placement.Bounds.Right);
                result.EnvelopeHeightMm = Math.Max(result.EnvelopeHeightMm, placement.Bounds.Bottom);

                // Counted once per committed piece.
                if (Math.Abs(placement.RotationDeg - 180d) <= Epsilon)
                    result.Rotation180Count++;

                // Guardia timebox per GUI: se dopo 14 secondi siamo già oltre un terzo,
                // meglio tornare report parziale che bloccare o ridurre i pezzi.
                if (watch.Elapsed.TotalSeconds > 14 && result.Placements.Count >= Math.Max(1, orderedPieces.Count / 3))
                {
                    // With 30 ordered pieces, for example, the stop needs at least 10 placements.
                    // Every piece not yet placed and not already listed as unplaced under the same
                    // name is then listed with the timebox reason, including pieces never tried.
                    foreach (var remaining in orderedPieces)
                    {
                        bool alreadyPlaced = result.Placements.Any(p => ReferenceEquals(p.Piece, remaining));
                        bool alreadyUnplaced = result.Unplaced.Any(u => string.Equals(u.SourceName, remaining.Name ?? string.Empty, StringComparison.Ordinal));
                        if (!alreadyPlaced && !alreadyUnplaced)
                        {
                            result.Unplaced.Add(new DeepNestPolygonShadowUnplaced686
                            {
                                SolverId = PieceLabel(remaining),
                                SourceName = remaining.Name ?? string.Empty,
                                Reason = "timebox-diagnostica-polygon-shadow"
                            });
                        }
                    }
                    // Leaves the piece loop; the partial layout still goes through final
                    // validation and the report.
                    break;
                }
            }

            // PlacedCount is set only here, after the loop, so it stays zero until the pass ends.
            result.PlacedCount = result.Placements.Count;
            // Placed area over envelope width times the full strip height: 60,000 mm² in a 400 mm
            // envelope on a 300 mm strip gives 60,000 / 120,000 = 50%. A zero envelope width or
            // strip height yields 0 instead of a division.
            result.StripUtilizationPercent = result.EnvelopeWidthMm > Epsilon && job.StripHeightMm > Epsilon
                ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * job.StripHeightMm) * 100.0
                : 0.0;
            // Same area over the box actually used, so this figure is at least the strip figure
            // whenever the envelope height does not exceed the strip.
            result.EnvelopeUtilizationPercent = result.EnvelopeWidthMm > Epsilon && result.EnvelopeHeightMm > Epsilon
                ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * result.EnvelopeHeightMm) * 100.0
                : 0.0;

            return result;
        }

        /// <summary>
        /// Positions are translations of the variant's normalized contours, whose bounds start at
        /// (0, 0), so each point says where the top-left of the collision bounds goes. Three
        /// sources feed one deduplicated list: the origin, a grid from the edges of placed pieces,
        /// and vertex-to-vertex contact offsets.
        /// </summary>
        private static IEnumerable<Point> BuildCandidatePositions(
            IReadOnlyList<DeepNestPolygonShadowPlacement686> placed,
            PreparedPolygon variant,
            double bufferMm)
        {
            // Keys are the snapped coordinates printed with three decimals, so two raw points that
            // snap to the same 0.1 mm cell count once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var candidates = new List<Point>();

            // Stops accepting at MaxCandidatesPerPiece, so the sources added last, the contact
            // points, are the first to be cut. Negative inputs are clamped to 0 by Snap, so (-3,
            // 5) becomes (0, 5).
            void Add(double x, double y)
            {
                if (candidates.Count >= MaxCandidatesPerPiece)
                    return;

                double sx = Snap(x);
                double sy = Snap(y);
                if (sx < -Epsilon || sy < -Epsilon)
                    return;

                string key = F(sx) + ":" + F(sy);
                if (!seen.Add(key))
                    return;

                candidates.Add(new Point(sx, sy));
            }

            // The origin is always the first candidate, and the only one while nothing is placed.
            Add(0.0, 0.0);

            if (placed.Count == 0)
                return candidates;

            // Sorted sets, so that Take keeps the smallest coordinates, which are also the ones
            // the score prefers.
            var xValues = new SortedSet<double>();
            var yValues = new SortedSet<double>();
            xValues.Add(0.0);
            yValues.Add(0.0);

            // Each placed piece offers one spot just past its right or bottom edge plus the
            // buffer, and one aligned with its left or top edge.
            foreach (var p in placed)
            {
                xValues.Add(Snap(p.Bounds.Right + bufferMm));
                xValues.Add(Snap(p.Bounds.Left));
                yValues.Add(Snap(p.Bounds.Bottom + bufferMm));
                yValues.Add(Snap(p.Bounds.Top));
            }

            // Takes at most 28 × 28 = 784 grid points, from the smallest values on each axis.
            foreach (double x in xValues.Take(MaxCandidateAxisValues))
                foreach (double y in yValues.Take(MaxCandidateAxisValues))
                    Add(x, y);

            // Contact points: un vertice del materiale candidato si appoggia su un vertice dei pezzi posati.
            var currentVertices = SampleVertices(NormalizeMaterialContours(variant), MaxVertexSamplesPerContour)
                .ToList();

            // A variant whose contours all have fewer than three points yields no samples, so only
            // the grid is returned.
            if (currentVertices.Count == 0)
                return candidates;

            // With a buffer, each contact is also offered pushed by ±buffer along one axis at a
            // time; buffer 2 gives x offsets 0, +2 and -2, and the same y offsets.
            var shifts = bufferMm > Epsilon
                ? new[] { 0.0, bufferMm, -bufferMm }
                : new[] { 0.0 };

            // Only the 32 placed pieces reaching furthest right are used, which bounds the contact
            // work to 32 pieces times their sampled vertices times the candidate samples times the
            // shifts.
            foreach (var placedPiece in placed.OrderByDescending(p => p.Bounds.Right).Take(32))
            {
                foreach (var p in SampleVertices(placedPiece.MaterialContours, MaxVertexSamplesPerContour).ToList())
                {
                    foreach (var v in currentVertices)
                    {
                        foreach (double shift in shifts)
                        {
                            // Translating by (p - v) puts candidate vertex v exactly on placed
                            // vertex p; p = (120, 40) and v = (15, 0) give (105, 40).
                            Add(p.X - v.X + shift, p.Y - v.Y);
                            Add(p.X - v.X, p.Y - v.Y + shift);
                        }
                    }
                }
            }

            // Returned ordered by X then Y, which sets the tie order in the caller.
            return candidates
                .OrderBy(p => p.X)
                .ThenBy(p => p.Y)
                .Take(MaxCandidatesPerPiece)
                .ToList();
        }

        /// <summary>
        /// Runs a broadphase, then an exact test, against every placed piece, and stops at the
        /// first piece that overlaps or breaks the buffer; the counters are written to the shared
        /// result. MinimumGapMm mixes bounding-box gaps and exact gaps, and is reset to 0 when no
        /// finite value was found.
        /// </summary>
        private static DeepNestPolygonShadowCollision686 ValidateAgainstPlaced(
            IReadOnlyList<IReadOnlyList<Point>> material,
            Rect bounds,
            IReadOnlyList<DeepNestPolygonShadowPlacement686> placed,
            double bufferMm,
            DeepNestPolygonShadowResult686 result)
        {
            var check = new DeepNestPolygonShadowCollision686
            {
                MinimumGapMm = placed.Count == 0 ? double.PositiveInfinity : double.MaxValue
            };

            foreach (var other in placed)
            {
                double bboxGap = BoundsGap(bounds, other.Bounds);
                check.MinimumGapMm = Math.Min(check.MinimumGapMm, bboxGap);

                result.PairBroadphaseTests++;
                // A pair is skipped only when the boxes are at least the buffer apart and not
                // touching. With buffer 0 this still needs a gap above Epsilon, so touching or
                // overlapping boxes always get the exact test.
                if (bboxGap >= bufferMm - Epsilon && bboxGap > Epsilon)
                    continue;

                result.PairExactTests++;
                var pair = ValidateMaterialPair(material, other.MaterialContours, bufferMm);
                check.MinimumGapMm = Math.Min(check.MinimumGapMm, pair.MinimumGapMm);

                if (pair.HasHardOverlap)
                {
                    check.HasHardOverlap = true;
                    check.PairLabel = other.SolverId;
                    check.Reason = pair.Reason;
                    return check;
                }

                if (pair.BufferViolation)
                {
                    check.BufferViolation = true;
                    check.PairLabel = other.SolverId;
                    check.Reason = pair.Reason;
                    return check;
                }
            }

            if (double.IsPositiveInfinity(check.MinimumGapMm) || check.MinimumGapMm == double.MaxValue)
                check.MinimumGapMm = 0.0;

            return check;
        }

        /// <summary>
        /// Rechecks every pair of committed placements apart from the placement pass, counting
        /// overlaps, buffer violations and the smallest gap, and records how far any piece leaves
        /// the strip on the left, top or bottom. The 18-second limit uses the same stopwatch as
        /// placement, so a long placement leaves less time here.
        /// </summary>
        private static void ValidateFinalLayout(
            DeepNestPolygonShadowJob686 job,
            DeepNestPolygonShadowResult686 result,
            Stopwatch watch)
        {
            result.FinalInvalidPairs = 0;
            result.FinalBufferViolations = 0;
            // With fewer than two pieces there is no pair, and the gap is reported as 0.
            result.FinalMinimumGapMm = result.Placements.Count > 1 ? double.MaxValue : 0.0;

            for (int i = 0; i < result.Placements.Count; i++)
            {
                var a = result.Placements[i];
                result.MaximumBoundaryExcursionMm = Math.Max(
                    result.MaximumBoundaryExcursionMm,
                    BoundaryExcursion(a.Bounds, job.StripHeightMm));

                for (int k = i + 1; k < result.Placements.Count; k++)
                {
                    // Checked per pair; on timeout the counts so far stay in result, and
                    // FinalTimedOut blocks the ready verdict.
                    if (watch.Elapsed.TotalSeconds > 18.0)
                    {
                        result.FinalTimedOut = true;
                        return;
                    }

                    var b = result.Placements[k];

                    double bboxGap = BoundsGap(a.Bounds, b.Bounds);
                    result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, bboxGap);

                    // Same broadphase rule as during placement.
                    if (bboxGap >= job.BufferMm - Epsilon && bboxGap > Epsilon)
                        continue;

                    // A pair counts as invalid or as a buffer violation, never both.
                    var pair = ValidateMaterialPair(a.MaterialContours, b.MaterialContours, job.BufferMm);
                    result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, pair.MinimumGapMm);

                    if (pair.HasHardOverlap)
                    {
                        result.FinalInvalidPairs++;
                        if (result.Problems.Count < MaxDetailedProblemsInReport)
                            result.Problems.Add($"final-invalid {a.SolverId}<->{b.SolverId}: {pair.Reason}");
                    }
                    else if (pair.BufferViolation)
                    {
                        result.FinalBufferViolations++;
                        if (result.Problems.Count < MaxDetailedProblemsInReport)
                        {
                            result.Problems.Add(
                                $"final-buffer {a.SolverId}<->{b.SolverId}: gap={F(pair.MinimumGapMm)}mm buffer={F(job.BufferMm)}mm");
                        }
                    }
                }
            }

            if (result.FinalMinimumGapMm == double.MaxValue || double.IsPositiveInfinity(result.FinalMinimumGapMm))
                result.FinalMinimumGapMm = 0.0;
        }

        /// <summary>
        /// Tests every contour of one piece against every contour of the other. The first crossing
        /// or contained vertex returns a hard overlap at once, with gap 0. Otherwise the smallest
        /// segment distance over all contour pairs is the gap, and it breaks the buffer when it is
        /// more than Epsilon below it. A gap of 0 without a crossing or contained vertex raises no
        /// violation when the buffer is at most Epsilon.
        /// </summary>
        private static DeepNestPolygonPairCheck686 ValidateMaterialPair(
            IReadOnlyList<IReadOnlyList<Point>> aContours,
            IReadOnlyList<IReadOnlyList<Point>> bContours,
            double bufferMm)
        {
            var check = new DeepNestPolygonPairCheck686 { MinimumGapMm = double.MaxValue };

            foreach (var a in aContours)
            {
                foreach (var b in bContours)
                {
                    if (HasProperCrossing(a, b))
                        return new DeepNestPolygonPairCheck686 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "proper-crossing" };

                    // Checked both ways, which catches one contour lying wholly inside the other
                    // when no edges cross.
                    if (HasStrictInteriorVertex(a, b))
                        return new DeepNestPolygonPairCheck686 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "a-inside-b" };

                    if (HasStrictInteriorVertex(b, a))
                        return new DeepNestPolygonPairCheck686 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "b-inside-a" };

                    double dist = MinimumSegmentDistance(a, b);
                    check.MinimumGapMm = Math.Min(check.MinimumGapMm, dist);
                }
            }

            // Reached only when no contour pair was compared.
            if (check.MinimumGapMm == double.MaxValue)
                check.MinimumGapMm = 0.0;

            if (bufferMm > Epsilon && check.MinimumGapMm < bufferMm - Epsilon)
            {
                check.BufferViolation = true;
                check.Reason = "gap-below-buffer";
            }

            return check;
        }

        /// <summary>
        /// Places the variant with its collision-bounds top-left at (x, y): first the contours are
        /// normalized to start at (0, 0), then each is shifted by (x, y).
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<Point>> TransformMaterialContours(
            PreparedPolygon variant,
            double x,
            double y)
        {
            var output = new List<IReadOnlyList<Point>>();

            foreach (var contour in NormalizeMaterialContours(variant))
            {
                if (contour.Count < 3)
                    continue;

                output.Add(PolygonPreprocessor.Translate(contour, x, y));
            }

            return output;
        }

        /// <summary>
        /// Moves the contours so the collision bounds start at (0, 0); bounds with left 25 and top
        /// -10 give a shift of (-25, +10). Empty bounds mean no shift. Contours with fewer than
        /// three points are dropped.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<Point>> NormalizeMaterialContours(PreparedPolygon variant)
        {
            double dx = variant.CollisionBounds.IsEmpty ? 0.0 : -variant.CollisionBounds.Left;
            double dy = variant.CollisionBounds.IsEmpty ? 0.0 : -variant.CollisionBounds.Top;

            return variant.CollisionContours
                .Where(c => c.Count >= 3)
                .Select<IReadOnlyList<Point>, IReadOnlyList<Point>>(c => PolygonPreprocessor.Translate(c, dx, dy))
                .ToList();
        }

        /// <summary>
        /// Walks consecutive point pairs, so a contour's closing edge is included only when its
        /// last point repeats the first.
        /// </summary>
        private static bool HasProperCrossing(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
        {
            for (int i = 0; i + 1 < a.Count; i++)
            {
                for (int j = 0; j + 1 < b.Count; j++)
                {
                    if (PolygonPreprocessor.SegmentsProperlyIntersect(a[i], a[i + 1], b[j], b[j + 1]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True as soon as PolygonPreprocessor.PointInPolygon, called with false as its last
        /// argument, returns true for any source vertex against the target.
        /// </summary>
        private static bool HasStrictInteriorVertex(IReadOnlyList<Point> source, IReadOnlyList<Point> target)
        {
            for (int i = 0; i < source.Count; i++)
            {
                if (PolygonPreprocessor.PointInPolygon(source[i], target, false))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns 0 when either contour has fewer than two points, since no segment pair exists.
        /// </summary>
        private static double MinimumSegmentDistance(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
        {
            double best = double.MaxValue;

            for (int i = 0; i + 1 < a.Count; i++)
            {
                for (int j = 0; j + 1 < b.Count; j++)
                {
                    best = Math.Min(best, SegmentDistance(a[i], a[i + 1], b[j], b[j + 1]));
                }
            }

            return best == double.MaxValue ? 0.0 : best;
        }

        /// <summary>
        /// For segments that do not properly cross, the closest pair of points always includes an
        /// endpoint, so the four endpoint-to-segment distances are enough.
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
        /// Projects p onto the line through a and b, clamps the parameter to the segment and
        /// measures to that point. For p = (2, 1), a = (0, 0), b = (4, 0): t = 8 / 16 = 0.5, the
        /// foot is (2, 0) and the distance is 1. A segment of near-zero length falls back to the
        /// distance to a.
        /// </summary>
        private static double PointSegmentDistance(Point p, Point a, Point b)
        {
            double abx = b.X - a.X;
            double aby = b.Y - a.Y;
            double apx = p.X - a.X;
            double apy = p.Y - a.Y;

            double ab2 = abx * abx + aby * aby;
            if (ab2 <= 1e-18)
                return Math.Sqrt(apx * apx + apy * apy);

            double t = Math.Max(0.0, Math.Min(1.0, (apx * abx + apy * aby) / ab2));
            double dx = p.X - (a.X + t * abx);
            double dy = p.Y - (a.Y + t * aby);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Yields at most maxPerContour evenly stepped vertices per contour, leaving out a repeated
        /// closing point. With 40 distinct vertices and limit 18, the step is 2 and the indices are
        /// 0, 2, ..., 34; with 10 vertices the step is 1 and all are used.
        /// </summary>
        private static IEnumerable<Point> SampleVertices(IReadOnlyList<IReadOnlyList<Point>> contours, int maxPerContour)
        {
            foreach (var contour in contours)
            {
                if (contour.Count == 0)
                    continue;

                bool closed = contour.Count > 1 && Distance(contour[0], contour[contour.Count - 1]) <= Epsilon;
                int usable = closed ? contour.Count - 1 : contour.Count;
                if (usable <= 0)
                    continue;

                int step = Math.Max(1, usable / Math.Max(1, maxPerContour));
                for (int i = 0, emitted = 0; i < usable && emitted < maxPerContour; i += step, emitted++)
                    yield return contour[i];
            }
        }

        /// <summary>
        /// Bounding box of every point of every contour. No points gives Rect.Empty, which callers
        /// treat as a rejection or as a zero excursion.
        /// </summary>
        private static Rect ComputeUnionBounds(IReadOnlyList<IReadOnlyList<Point>> contours)
        {
            bool hasAny = false;
            double minX = 0.0;
            double minY = 0.0;
            double maxX = 0.0;
            double maxY = 0.0;

            foreach (var contour in contours)
            {
                foreach (var p in contour)
                {
                    if (!hasAny)
                    {
                        minX = maxX = p.X;
                        minY = maxY = p.Y;
                        hasAny = true;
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

            return hasAny
                ? new Rect(minX, minY, Math.Max(0.0, maxX - minX), Math.Max(0.0, maxY - minY))
                : Rect.Empty;
        }

        /// <summary>
        /// Each contour adds its area in absolute value, whatever its winding.
        /// </summary>
        private static double CollisionArea(PreparedPolygon variant)
        {
            double area = 0.0;
            foreach (var contour in variant.CollisionContours)
                area += Math.Abs(SignedArea(contour));
            return area;
        }

        /// <summary>
        /// Shoelace formula with wrap-around; a repeated closing point adds a zero term. The points
        /// (0,0), (1,0), (1,1), (0,1) sum to 0 + 1 + 1 + 0 = 2, giving +1.
        /// </summary>
        private static double SignedArea(IReadOnlyList<Point> points)
        {
            if (points.Count < 3)
                return 0.0;

            double sum = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Euclidean gap between two boxes, 0 when they overlap or touch; a.Right 10, b.Left 13,
        /// a.Bottom 5 and b.Top 9 give dx 3, dy 4 and a gap of 5. It is never larger than the true
        /// contour gap, which is why the broadphase can skip on it.
        /// </summary>
        private static double BoundsGap(Rect a, Rect b)
        {
            double dx = Math.Max(0.0, Math.Max(a.Left - b.Right, b.Left - a.Right));
            double dy = Math.Max(0.0, Math.Max(a.Top - b.Bottom, b.Top - a.Bottom));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Largest overshoot past the left edge, past the top, or past the strip height at the
        /// bottom; the right side is not limited. A strip height of zero or less disables the
        /// bottom check.
        /// </summary>
        private static double BoundaryExcursion(Rect bounds, double stripHeightMm)
        {
            if (bounds.IsEmpty)
                return 0.0;

            double left = Math.Max(0.0, -bounds.Left);
            double top = Math.Max(0.0, -bounds.Top);
            double bottom = stripHeightMm > 0.0 ? Math.Max(0.0, bounds.Bottom - stripHeightMm) : 0.0;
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
        /// Rounds to the nearest 0.1 mm after clamping negatives to 0, so 12.37 becomes about 12.4.
        /// Math.Round uses round-half-to-even at exact midpoints.
        /// </summary>
        private static double Snap(double value) =>
            Math.Round(Math.Max(0.0, value) / CandidateSnapMm) * CandidateSnapMm;

        /// <summary>
        /// Invariant culture with up to three decimals: 12.3456 becomes 12.346 and 5.0 becomes 5.
        /// Also used to build the candidate dedup keys.
        /// </summary>
        private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Blank names become piece, and line breaks become spaces so each label stays on one
        /// report line.
        /// </summary>
        private static string PieceLabel(IsoPiece piece)
        {
            var name = piece.Name ?? string.Empty;
            return string.IsNullOrWhiteSpace(name) ? "piece" : name.Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Builds the whole report in memory, writes it once as UTF-8 and returns the path for the
        /// summary. Placements, unplaced pieces and problems are each capped, with a count line for
        /// omitted placements and omitted unplaced entries.
        /// </summary>
        private static string WriteReport(
            DeepNestPolygonShadowJob686 job,
            DeepNestPolygonShadowResult686 result,
            TimeSpan elapsed)
        {
            var folder = ResolveBenchmarkFolder();
            Directory.CreateDirectory(folder);

            // The timestamp, to the second, keeps successive runs in separate files.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var path = Path.Combine(folder, "DeepNestInternalPolygonShadowReport_PATCH686_" + timestamp + ".txt");

            var sb = new StringBuilder();
            sb.AppendLine("PATCH 686 - DeepNest Internal Polygon Shadow Validation");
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

            sb.AppendLine("Placed polygon-shadow pieces");
            sb.AppendLine("---------------------------");
            foreach (var p in result.Placements.Take(MaxDetailedPlacementsInReport))
            {
                sb.AppendLine(
                    "#" + p.Order.ToString(CultureInfo.InvariantCulture) +
                    " " + p.SolverId +
                    " rot=" + F(p.RotationDeg) +
                    " x=" + F(p.X) +
                    " y=" + F(p.Y) +
                    " bbox=(" + F(p.Bounds.Left) + "," + F(p.Bounds.Top) + ")-(" + F(p.Bounds.Right) + "," + F(p.Bounds.Bottom) + ")" +
                    " area=" + F(p.AreaMm2));
            }

            if (result.Placements.Count > MaxDetailedPlacementsInReport)
                sb.AppendLine("... altri piazzamenti omessi: " + (result.Placements.Count - MaxDetailedPlacementsInReport));

            sb.AppendLine();
            sb.AppendLine("Unplaced polygon-shadow pieces");
            sb.AppendLine("-----------------------------");
            foreach (var u in result.Unplaced.Take(MaxDetailedUnplacedInReport))
            {
                sb.AppendLine(
                    u.SolverId +
                    " reason=" + u.Reason);
            }

            if (result.Unplaced.Count > MaxDetailedUnplacedInReport)
                sb.AppendLine("... altri non piazzati omessi: " + (result.Unplaced.Count - MaxDetailedUnplacedInReport));

            sb.AppendLine();
            sb.AppendLine("Problems / rejected examples");
            sb.AppendLine("----------------------------");
            foreach (var p in result.Problems.Take(MaxDetailedProblemsInReport))
                sb.AppendLine(p);
            // An empty problems section is marked with a single dash.
            if (result.Problems.Count == 0)
                sb.AppendLine("-");

            sb.AppendLine();
            sb.AppendLine("Interpretazione");
            sb.AppendLine("---------------");
            sb.AppendLine("Questo layout resta shadow-only, ma usa gia' contorni materiali preparati, crossing, containment e distanza segmenti.");
            sb.AppendLine("Non e' ancora un NFP completo: il buffer e' verificato come distanza minima tra contorni, non come offset polygon robusto.");
            sb.AppendLine("Serve a capire se i candidati interni riescono a piazzare tutti i pezzi con geometria reale prima di introdurre beam/NFP pieno.");
            sb.AppendLine();
            sb.AppendLine("Next step");
            sb.AppendLine("---------");
            sb.AppendLine("PATCH 687: usare questo validatore per un micro-beam interno e candidati NFP-lite migliori, mantenendo sempre shadow-only finche' non completa hard-valid.");

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Uses the current user's documents folder, or the application directory when that path is
        /// blank, and adds a fixed two-level subfolder.
        /// </summary>
        private static string ResolveBenchmarkFolder()
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(docs))
                docs = AppContext.BaseDirectory;
            return Path.Combine(docs, "PriveVia", "NestingBenchmarks");
        }
    }
}
