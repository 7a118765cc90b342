/*
 * Places pieces greedily on a strip, one at a time, using their prepared collision contours at 0°
 * or 180°, and checks each placement for real overlaps and spacing. For each piece it tries many
 * candidate positions and keeps the lowest-score one that passes edge-crossing,
 * vertex-containment, interior-probe and buffer-distance checks against the pieces already placed.
 * A second pass then checks every placed pair again for overlaps, buffer violations, the minimum
 * gap and how far any piece goes past the strip edges, within a time limit. It writes a text
 * report, an SVG preview and a placements JSON, applies nothing to the document, and returns a
 * one-line summary. The three phases share one stopwatch and one result object and must run in the
 * order placement, final validation, report.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services;

/// <summary>
/// PATCH 690 - DeepNest internal polygon promotion preview shadow.
///
/// This engine promotes the PATCH 689 bbox/frontier diagnostic to a controlled internal
/// shadow engine that uses actual prepared material contours instead of only bounding boxes.
///
/// It is deliberately still shadow-only: it does not apply placements to the document.
/// It validates actual contour crossing/containment/distance, writes an SVG preview and a
/// placements JSON, and prepares a transactional promotion-preview for the next patch.
///
/// A candidate is considered complete only when every piece is placed, final contour
/// validation has no hard overlap, no buffer violation, no timeout and no boundary excursion.
/// </summary>
internal static class DeepNestInternalShadowValidationEngine690
{
    /// <summary>
    /// Tolerance in mm. It is used to match 0°/180° rotations, to detect a repeated closing vertex,
    /// in the height and buffer comparisons, and as the tiny score penalty for 180° variants.
    /// </summary>
    private const double Epsilon = 0.001;
    /// <summary>
    /// Grid step used by Snap, so every candidate coordinate lands on a multiple of 0.1 mm (for
    /// example 12.34 becomes 12.3).
    /// </summary>
    private const double CandidateSnapMm = 0.1;
    /// <summary>
    /// Upper limit on distinct X values and on distinct Y values kept by SelectAxisValues, so the
    /// full axis grid is at most 72 × 72 = 5184 positions per variant.
    /// </summary>
    private const int MaxCandidateAxisValues = 72;
    /// <summary>
    /// Hard cap on candidate positions generated for one variant of one piece. Once Add reaches it,
    /// every later candidate source is silently dropped.
    /// </summary>
    private const int MaxCandidatesPerPiece = 9000;
    /// <summary>
    /// Number of vertices sampled from each contour for vertex-to-vertex alignment candidates,
    /// which keeps the target × source × delta product bounded.
    /// </summary>
    private const int MaxVertexSamplesPerContour = 28;
    /// <summary>
    /// Caps on the detailed lists printed in the report. Problems is also capped at insertion time,
    /// so it never grows past its limit.
    /// </summary>
    private const int MaxDetailedPlacementsInReport = 180;
    private const int MaxDetailedUnplacedInReport = 120;
    private const int MaxDetailedProblemsInReport = 120;
    /// <summary>
    /// How many placed pieces, taken rightmost first, contribute target vertices for alignment
    /// candidates.
    /// </summary>
    private const int FrontierPlacementSampleCount = 72;
    /// <summary>
    /// Number of smallest axis values kept when SelectAxisValues has to trim. The largest values
    /// fill the rest of the allowance.
    /// </summary>
    private const int AxisFrontBackSampleCount = 36;
    /// <summary>
    /// Elapsed time after which placement stops early. It only stops once at least a third of the
    /// pieces are placed.
    /// </summary>
    private const double ShadowTimeboxSeconds = 78.0;
    /// <summary>
    /// Elapsed time, measured from the same stopwatch as placement, after which final pair
    /// validation aborts and flags a timeout.
    /// </summary>
    private const double FinalValidationTimeboxSeconds = 92.0;

    /// <summary>
    /// Entry point. It filters its inputs, builds the job, runs placement and final validation,
    /// writes the files and returns a summary line. Any exception, including file I/O errors, comes
    /// back as a failed summary string instead of being thrown.
    /// </summary>
    internal static string BuildPatch690PromotionPreview(
        IsoDocument document,
        IReadOnlyList<IsoPiece> pieces,
        IReadOnlyList<PreparedPolygon> preparedVariants,
        double stripUpperBoundMm,
        double stripHeightMm,
        double bufferMm)
    {
        // One stopwatch drives both time limits. A slow placement phase therefore leaves less time
        // for final validation before its 92 s limit.
        var watch = Stopwatch.StartNew();
        try
        {
            // Null lists and null entries are dropped. PieceCount counts every remaining piece,
            // including pieces without a usable variant, which is why completeness also requires
            // ValidPieceCount == PieceCount.
            var sourcePieces = (pieces ?? Array.Empty<IsoPiece>()).Where(p => p != null).ToList();
            if (document == null) return "PATCH 690 DEEPNEST INTERNAL PROMOTION PREVIEW: attempted=no, reason=documento-nullo.";
            if (sourcePieces.Count == 0) return "PATCH 690 DEEPNEST INTERNAL PROMOTION PREVIEW: attempted=no, reason=nessun-pezzo.";

            // Only valid variants with contours and a rotation within Epsilon of 0° or 180° are
            // used. Other rotations are ignored entirely.
            var variants = (preparedVariants ?? Array.Empty<PreparedPolygon>())
                .Where(v => v != null && v.IsValid && v.CollisionContours.Count > 0 && (Math.Abs(v.RotationDeg) <= Epsilon || Math.Abs(v.RotationDeg - 180.0) <= Epsilon))
                .ToList();
            if (variants.Count == 0) return "PATCH 690 DEEPNEST INTERNAL PROMOTION PREVIEW: attempted=no, reason=nessuna-variante-preparata-valida.";

            // Width comes from the placement area when it is positive, otherwise from the
            // document. Height takes the larger of the document height and a positive
            // placement-area height.
            double width = document.PlacementArea?.WidthMm > 0 ? document.PlacementArea.WidthMm : document.Width;
            double height = Math.Max(document.Height, document.PlacementArea?.HeightMm > 0 ? document.PlacementArea.HeightMm : 0.0);
            // Non-positive strip arguments fall back to the derived width/height, and a negative
            // buffer is clamped to 0, so later checks never see a negative buffer.
            var job = new DeepNestPolygonShadowJob689
            {
                CreatedAt = DateTime.Now,
                SourcePath = document.SourcePath ?? string.Empty,
                StripUpperBoundMm = stripUpperBoundMm > 0 ? stripUpperBoundMm : width,
                StripHeightMm = stripHeightMm > 0 ? stripHeightMm : height,
                BufferMm = Math.Max(0.0, bufferMm),
                PieceCount = sourcePieces.Count,
                VariantCount = variants.Count
            };

            // The placement phase must run before ValidateFinalLayout, which re-checks exactly the
            // placements stored on result.
            var result = BuildPolygonShadowPlacement(job, sourcePieces, variants, watch);
            ValidateFinalLayout(job, result, watch);
            // WriteReport also stores the SVG and JSON paths on result. The summary below reads
            // them, so the report must be written first.
            string report = WriteReport(job, result, watch.Elapsed);

            // Same completeness rule that WriteReport evaluates on its own: everything placed, no
            // final overlap or buffer violation, no timeout and no boundary excursion. The two
            // copies must be changed together.
            bool complete =
                result.PlacedCount == result.ValidPieceCount &&
                result.ValidPieceCount == job.PieceCount &&
                result.Unplaced.Count == 0 &&
                result.FinalInvalidPairs == 0 &&
                result.FinalBufferViolations == 0 &&
                !result.FinalTimedOut &&
                result.MaximumBoundaryExcursionMm <= Epsilon;

            // The next-step label only tells apart a complete layout, a partial layout with at
            // least one placement, and a layout with nothing placed.
            string next = complete
                ? "ready-for-transactional-document-preview"
                : result.PlacedCount > 0
                    ? "needs-beam-candidate-expansion"
                    : "placement-seed-beam-check-required";

            return
                $"PATCH 690 DEEPNEST INTERNAL PROMOTION PREVIEW: attempted=si, mode=shadow-only-promotion-preview, " +
                $"pieces={result.ValidPieceCount}/{job.PieceCount}, variants={job.VariantCount}, " +
                $"placed={result.PlacedCount}/{result.ValidPieceCount}, unplaced={result.Unplaced.Count}, " +
                $"complete-candidate={(complete ? "si" : "no")}, promotion=blocked-shadow-only, " +
                $"rot180={result.Rotation180Count}, candidates={result.CandidatesTested}, " +
                $"rejected-height={result.RejectedByHeight}, rejected-boundary={result.RejectedByBoundary}, " +
                $"rejected-polygon={result.RejectedByPolygon}, rejected-buffer={result.RejectedByBuffer}, " +
                $"broadphase={result.PairBroadphaseTests}, exact-tests={result.PairExactTests}, " +
                $"final-invalid={result.FinalInvalidPairs}, final-buffer={result.FinalBufferViolations}, min-gap={F(result.FinalMinimumGapMm)}mm, " +
                $"envelope={F(result.EnvelopeWidthMm)}x{F(result.EnvelopeHeightMm)}mm, " +
                $"utilization-strip={F(result.StripUtilizationPercent)}%, preview-svg={result.PreviewSvgPath}, placements-json={result.PlacementsJsonPath}, next={next}, report={report}.";
        }
        catch (Exception ex)
        {
            return "PATCH 690 DEEPNEST INTERNAL PROMOTION PREVIEW: attempted=si, failed=si, reason=" + ex.Message;
        }
    }

    /// <summary>
    /// Greedy placement. Pieces are visited largest first. Each piece takes the single best-scoring
    /// valid candidate over all its variants and is then fixed, so later pieces never move earlier
    /// ones.
    /// </summary>
    private static DeepNestPolygonShadowResult689 BuildPolygonShadowPlacement(
        DeepNestPolygonShadowJob689 job,
        IReadOnlyList<IsoPiece> pieces,
        IReadOnlyList<PreparedPolygon> variants,
        Stopwatch watch)
    {
        var result = new DeepNestPolygonShadowResult689();
        // Variants are grouped per piece, with 0° before 180° and then the smaller largest side
        // first. This order decides ties, because best is replaced only on a strictly lower score.
        var variantsByPiece = variants
            .GroupBy(v => v.Piece)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(v => Math.Abs(v.RotationDeg))
                      .ThenBy(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds)))
                      .ToList());
        // Pieces with no usable variant are dropped here and recorded nowhere, not even in
        // Unplaced. The rest are sorted by largest bbox side, then by collision area, then by
        // name.
        var orderedPieces = pieces
            .Where(p => variantsByPiece.ContainsKey(p))
            .OrderByDescending(p => variantsByPiece[p].Max(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds))))
            .ThenByDescending(p => variantsByPiece[p].Max(v => CollisionArea(v)))
            .ThenBy(p => p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // This is the denominator for placement completeness. It can be smaller than
        // job.PieceCount.
        result.ValidPieceCount = orderedPieces.Count;

        foreach (var piece in orderedPieces)
        {
            DeepNestPolygonShadowCandidate689? best = null;
            foreach (var variant in variantsByPiece[piece])
            {
                foreach (var p in BuildCandidatePositions(result.Placements, variant, job.BufferMm))
                {
                    result.CandidatesTested++;
                    // Positions from BuildCandidatePositions are already snapped, so snapping
                    // again keeps the same grid values.
                    double x = Snap(p.X);
                    double y = Snap(p.Y);
                    if (x < -0.001 || y < -0.001)
                    {
                        result.RejectedByBoundary++;
                        continue;
                    }

                    // Contours are shifted so the collision bbox top-left sits at (0,0), then
                    // moved by (x,y). A candidate position is therefore the top-left of the
                    // piece's collision bbox.
                    var material = TransformMaterialContours(variant, x, y);
                    var bounds = ComputeUnionBounds(material);
                    // Empty only when no contour has at least 3 points.
                    if (bounds.IsEmpty)
                    {
                        result.RejectedByPolygon++;
                        continue;
                    }
                    // Each piece must stay vertically inside [0, StripHeightMm]. There is no right
                    // bound: width is controlled only through the score.
                    if (bounds.Top < -0.001 || bounds.Bottom > job.StripHeightMm + Epsilon)
                    {
                        result.RejectedByHeight++;
                        continue;
                    }
                    if (bounds.Left < -0.001)
                    {
                        result.RejectedByBoundary++;
                        continue;
                    }

                    // ValidateAgainstPlaced also increments the broadphase and exact test counters
                    // on result, so those counters include every candidate tried, not only the
                    // chosen ones.
                    var collision = ValidateAgainstPlaced(material, bounds, result.Placements, job.BufferMm, result);
                    if (collision.HasHardOverlap)
                    {
                        result.RejectedByPolygon++;
                        // Only overlap rejections are logged, up to the report limit. Buffer
                        // rejections are only counted.
                        if (result.Problems.Count < MaxDetailedProblemsInReport)
                        {
                            result.Problems.Add(
                                $"candidate {PieceLabel(piece)} rot={F(variant.RotationDeg)} x={F(x)} y={F(y)} rejected=overlap " +
                                $"pair={collision.PairLabel} reason={collision.Reason}");
                        }
                        continue;
                    }
                    if (collision.BufferViolation)
                    {
                        result.RejectedByBuffer++;
                        continue;
                    }

                    // This is the envelope the layout would have if this candidate were chosen, so
                    // the score compares the cost of each choice.
                    double envelopeWidth = Math.Max(result.EnvelopeWidthMm, bounds.Right);
                    double envelopeHeight = Math.Max(result.EnvelopeHeightMm, bounds.Bottom);
                    // The top edge weighs 50 times the bottom edge, which pulls pieces toward y =
                    // 0 first.
                    double gravity = bounds.Top * 50.0 + bounds.Bottom;
                    double penalty = Math.Abs(variant.RotationDeg - 180.0) <= Epsilon ? Epsilon : 0.0;
                    // 1 mm of envelope width costs as much as 1000 mm of envelope height, so width
                    // is minimised first, then height, then the gravity term, then x (0.01 per
                    // mm). A 180° variant pays 0.001, which only breaks exact ties toward 0°.
                    double score = envelopeWidth * 1_000_000.0 + envelopeHeight * 1000.0 + gravity + x * 0.01 + penalty;

                    var candidate = new DeepNestPolygonShadowCandidate689
                    {
                        Piece = piece,
                        Variant = variant,
                        X = x,
                        Y = y,
                        MaterialContours = material,
                        Bounds = bounds,
                        EnvelopeWidthMm = envelopeWidth,
                        EnvelopeHeightMm = envelopeHeight,
                        MinimumGapMm = collision.MinimumGapMm,
                        Score = score
                    };

                    // Strict comparison keeps the first of equal scores. Candidates arrive sorted
                    // by X then Y, and variants 0° first.
                    if (best == null || candidate.Score < best.Score)
                        best = candidate;
                }
            }

            // No candidate passed every check. The piece is recorded as unplaced and the loop
            // moves on without stopping.
            if (best == null)
            {
                result.Unplaced.Add(new DeepNestPolygonShadowUnplaced689
                {
                    SolverId = PieceLabel(piece),
                    SourceName = piece.Name ?? string.Empty,
                    Reason = "nessun-candidato-polygon-shadow-valido"
                });
                continue;
            }

            // Order is 1-based and matches the insertion order into Placements. The area sums the
            // absolute area of every collision contour.
            var placement = new DeepNestPolygonShadowPlacement689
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
            result.Placements.Add(placement);
            result.TotalPlacedAreaMm2 += placement.AreaMm2;
            // The running envelope only grows. Candidate scoring for the next piece reads these
            // values.
            result.EnvelopeWidthMm = Math.Max(result.EnvelopeWidthMm, placement.Bounds.Right);
            result.EnvelopeHeightMm = Math.Max(result.EnvelopeHeightMm, placement.Bounds.Bottom);
            if (Math.Abs(placement.RotationDeg - 180.0) <= Epsilon) result.Rotation180Count++;

            // The time limit is checked only after a successful placement and only once at least
            // max(1, n/3) pieces are placed. With 9 pieces, for example, it cannot trigger before
            // 3 placements.
            if (watch.Elapsed.TotalSeconds > ShadowTimeboxSeconds && result.Placements.Count >= Math.Max(1, orderedPieces.Count / 3))
            {
                foreach (var remaining in orderedPieces)
                {
                    // Remaining pieces are those neither placed nor already listed as unplaced.
                    // The unplaced match is by name, so pieces sharing a name count as one here.
                    if (!result.Placements.Any(p => p.Piece == remaining) && !result.Unplaced.Any(u => u.SourceName == (remaining.Name ?? string.Empty)))
                    {
                        result.Unplaced.Add(new DeepNestPolygonShadowUnplaced689
                        {
                            SolverId = PieceLabel(remaining),
                            SourceName = remaining.Name ?? string.Empty,
                            Reason = "timebox-diagnostica-promotion-preview-shadow"
                        });
                    }
                }
                break;
            }
        }

        result.PlacedCount = result.Placements.Count;
        // Placed area divided by envelope width × full strip height. For example, 60 000 mm² over
        // 400 × 300 mm gives 50 %. It is zero when either side is within Epsilon.
        result.StripUtilizationPercent = result.EnvelopeWidthMm > Epsilon && job.StripHeightMm > Epsilon
            ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * job.StripHeightMm) * 100.0
            : 0.0;
        // Same ratio over the actual envelope height, which is always no larger than the strip
        // height, so this figure is at least as high as the strip one.
        result.EnvelopeUtilizationPercent = result.EnvelopeWidthMm > Epsilon && result.EnvelopeHeightMm > Epsilon
            ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * result.EnvelopeHeightMm) * 100.0
            : 0.0;
        return result;
    }

    /// <summary>
    /// Builds candidate top-left positions for one variant. The sources are the origin, an axis
    /// grid from placed bboxes, a column past the frontier, vertex-to-vertex alignments with
    /// rightmost pieces, and coarse probes past the frontier. The list is deduplicated on the 0.1
    /// mm grid and ordered by X then Y.
    /// </summary>
    private static IEnumerable<Point> BuildCandidatePositions(
        IReadOnlyList<DeepNestPolygonShadowPlacement689> placed,
        PreparedPolygon variant,
        double bufferMm)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var candidates = new List<Point>();

        // The cap applies at insertion time, so once 9000 positions exist, later sources such as
        // alignments and probes add nothing. Deduplication compares formatted strings, so equal
        // grid values always match.
        void Add(double x, double y)
        {
            if (candidates.Count >= MaxCandidatesPerPiece) return;
            double sx = Snap(x);
            double sy = Snap(y);
            if (sx < -0.001 || sy < -0.001) return;
            string key = F(sx) + ":" + F(sy);
            if (seen.Add(key)) candidates.Add(new Point(sx, sy));
        }

        var normalized = NormalizeMaterialContours(variant);
        var unionBounds = ComputeUnionBounds(normalized);
        // Falls back to the collision bounds when no contour has at least 3 points.
        double pieceWidth = unionBounds.IsEmpty ? SafeWidth(variant.CollisionBounds) : unionBounds.Width;
        double pieceHeight = unionBounds.IsEmpty ? SafeHeight(variant.CollisionBounds) : unionBounds.Height;

        // The origin is always the first candidate. With nothing placed, it is the only one.
        Add(0, 0);
        if (placed.Count == 0) return candidates;

        double maxRight = placed.Max(p => p.Bounds.Right);
        double maxBottom = placed.Max(p => p.Bounds.Bottom);

        var axisX = new SortedSet<double>();
        var axisY = new SortedSet<double>();
        axisX.Add(0);
        axisY.Add(0);

        foreach (var p in placed)
        {
            // Frontier coordinates and front/back insertions. They are grid-snapped so
            // latest and earliest candidates that are equivalent on DeepNest's 0.1mm
            // long-edge grid are not reinserted over and over.
            axisX.Add(Snap(p.Bounds.Left));
            // For each placed bbox this adds: align left edges, sit right of it with the buffer,
            // align right edges, and sit left of it with the buffer. The Y values below do the
            // same vertically.
            axisX.Add(Snap(p.Bounds.Right + bufferMm));
            axisX.Add(Snap(Math.Max(0.0, p.Bounds.Right - pieceWidth)));
            axisX.Add(Snap(Math.Max(0.0, p.Bounds.Left - pieceWidth - bufferMm)));

            axisY.Add(Snap(p.Bounds.Top));
            axisY.Add(Snap(p.Bounds.Bottom + bufferMm));
            axisY.Add(Snap(Math.Max(0.0, p.Bounds.Bottom - pieceHeight)));
            axisY.Add(Snap(Math.Max(0.0, p.Bounds.Top - pieceHeight - bufferMm)));
        }

        // Positions relative to the overall frontier: just past the rightmost edge, and
        // right-aligned with it.
        axisX.Add(Snap(maxRight + bufferMm));
        axisX.Add(Snap(Math.Max(0.0, maxRight - pieceWidth)));
        axisY.Add(Snap(maxBottom + bufferMm));
        axisY.Add(Snap(Math.Max(0.0, maxBottom - pieceHeight)));

        // The sets are trimmed to the smallest and largest values when they exceed 72 entries.
        var xs = SelectAxisValues(axisX, MaxCandidateAxisValues).ToList();
        var ys = SelectAxisValues(axisY, MaxCandidateAxisValues).ToList();

        // Rows and columns imitate the external DeepNest behavior of testing multiple
        // attachment orientations around the current frontier without making the number
        // of tested points explode inside this diagnostic shadow engine.
        Add(maxRight + bufferMm, 0);
        // A column just past the frontier at every selected Y, so a piece can always be appended
        // to the right.
        foreach (var y in ys)
        {
            Add(maxRight + bufferMm, y);
        }
        foreach (var x in xs) Add(x, 0);

        // Full cross product of the selected axes, up to 5184 positions, cut short by the
        // candidate cap.
        foreach (var x in xs)
        {
            foreach (var y in ys)
            {
                Add(x, y);
            }
        }

        // Vertex samples of the moving piece, in normalized coordinates, to match against placed
        // vertices.
        var sample = SampleVertices(normalized, MaxVertexSamplesPerContour).ToList();
        if (sample.Count == 0) return candidates;

        // Nudges: none, plus or minus the buffer, and plus or minus one grid step, applied to one
        // axis at a time.
        double[] deltas = bufferMm > Epsilon
            ? new[] { 0.0, bufferMm, -bufferMm, CandidateSnapMm, -CandidateSnapMm }
            : new[] { 0.0, CandidateSnapMm, -CandidateSnapMm };

        // Only the 72 rightmost placements contribute alignment targets.
        foreach (var p in placed.OrderByDescending(p => p.Bounds.Right).Take(FrontierPlacementSampleCount))
        {
            var targets = SampleVertices(p.MaterialContours, MaxVertexSamplesPerContour).ToList();
            foreach (var target in targets)
            {
                foreach (var source in sample)
                {
                    foreach (double d in deltas)
                    {
                        // This translation puts the source vertex exactly on the target vertex,
                        // then nudges it along X or Y. For example, target (120,40) and source
                        // (10,5) with d=0 give (110,35).
                        Add(target.X - source.X + d, target.Y - source.Y);
                        Add(target.X - source.X, target.Y - source.Y + d);
                    }
                }
            }
        }

        // Grid probes to the right of the frontier complement the axis-first front coordinates.
        double step = Math.Max(CandidateSnapMm, Math.Max(80.0, pieceWidth * 0.35));
        double rowStep = Math.Max(CandidateSnapMm, Math.Max(80.0, pieceHeight * 0.35));
        // 8 columns past the frontier, each probed at y = 0 and at 8 row offsets, for 72 probes in
        // all.
        for (int i = 0; i < 8; i++)
        {
            double x = maxRight + bufferMm + i * step;
            Add(x, 0);
            for (int j = 1; j <= 8; j++) Add(x, j * rowStep);
        }

        // Sorting by X then Y fixes the order in which candidates compete, so it decides which of
        // equal scores wins.
        return candidates
            .OrderBy(p => p.X)
            .ThenBy(p => p.Y)
            .Take(MaxCandidatesPerPiece)
            .ToList();
    }

    /// <summary>
    /// Returns the values sorted and distinct. When there are more than maxCount, it keeps the
    /// `front` smallest and the `back` largest and drops the middle. With 72, that is 36 from each
    /// end.
    /// </summary>
    private static IEnumerable<double> SelectAxisValues(IEnumerable<double> rawValues, int maxCount)
    {
        var values = rawValues
            .Select(Snap)
            .Where(v => v >= -0.001)
            .Distinct()
            .OrderBy(v => v)
            .ToList();

        if (values.Count <= maxCount) return values;

        int front = Math.Min(AxisFrontBackSampleCount, Math.Max(1, maxCount / 2));
        int back = Math.Max(1, maxCount - front);
        var selected = new SortedSet<double>();
        foreach (var value in values.Take(front)) selected.Add(value);
        foreach (var value in values.Skip(Math.Max(0, values.Count - back))) selected.Add(value);
        return selected;
    }

    /// <summary>
    /// Checks one candidate against every placed piece and stops at the first hard overlap or
    /// buffer violation. MinimumGapMm is the smallest bbox or contour gap seen so far, and becomes
    /// 0 when nothing is placed.
    /// </summary>
    private static DeepNestPolygonShadowCollision689 ValidateAgainstPlaced(
        IReadOnlyList<IReadOnlyList<Point>> material,
        Rect bounds,
        IReadOnlyList<DeepNestPolygonShadowPlacement689> placed,
        double bufferMm,
        DeepNestPolygonShadowResult689 result)
    {
        var collision = new DeepNestPolygonShadowCollision689
        {
            MinimumGapMm = placed.Count == 0 ? double.PositiveInfinity : double.MaxValue
        };

        foreach (var other in placed)
        {
            // The bbox gap is a lower bound on the distance between contours, so it can both feed
            // the minimum and justify skipping the exact test.
            var aabbGap = BoundsGap(bounds, other.Bounds);
            collision.MinimumGapMm = Math.Min(collision.MinimumGapMm, aabbGap);
            result.PairBroadphaseTests++;

            // Patch 690/695 broadphase: a bounding-box gap larger than the requested material
            // buffer cannot produce a hard overlap or a buffer violation between the two
            // material contour sets. Skipping these far pairs avoids timeouts in late placement
            // checks while leaving spacing=0/buffer values untouched.
            if (ShouldSkipExactPair(aabbGap, bufferMm))
            {
                continue;
            }

            // Counts only pairs whose bboxes are within the buffer, the pairs that get the exact
            // contour test.
            result.PairExactTests++;

            var pair = ValidateMaterialPair(material, other.MaterialContours, bufferMm);
            collision.MinimumGapMm = Math.Min(collision.MinimumGapMm, pair.MinimumGapMm);
            if (pair.HasHardOverlap)
            {
                collision.HasHardOverlap = true;
                collision.PairLabel = other.SolverId;
                collision.Reason = pair.Reason;
                return collision;
            }
            if (pair.BufferViolation)
            {
                collision.BufferViolation = true;
                collision.PairLabel = other.SolverId;
                collision.Reason = pair.Reason;
                return collision;
            }
        }

        if (double.IsPositiveInfinity(collision.MinimumGapMm) || collision.MinimumGapMm == double.MaxValue)
            collision.MinimumGapMm = 0.0;
        return collision;
    }

    /// <summary>
    /// Checks every placed pair once. Each piece's boundary excursion is recorded before its pairs
    /// are checked. If time runs out, it returns early with FinalTimedOut set, which blocks
    /// completeness, and later pieces are not measured.
    /// </summary>
    private static void ValidateFinalLayout(
        DeepNestPolygonShadowJob689 job,
        DeepNestPolygonShadowResult689 result,
        Stopwatch watch)
    {
        result.FinalInvalidPairs = 0;
        result.FinalBufferViolations = 0;
        // With fewer than two placements there is no pair, so the minimum gap reports 0.
        result.FinalMinimumGapMm = result.Placements.Count > 1 ? double.MaxValue : 0.0;

        for (int i = 0; i < result.Placements.Count; i++)
        {
            var a = result.Placements[i];
            result.MaximumBoundaryExcursionMm = Math.Max(result.MaximumBoundaryExcursionMm, BoundaryExcursion(a.Bounds, job.StripHeightMm));

            for (int j = i + 1; j < result.Placements.Count; j++)
            {
                if (watch.Elapsed.TotalSeconds > FinalValidationTimeboxSeconds)
                {
                    result.FinalTimedOut = true;
                    return;
                }
                var b = result.Placements[j];
                var aabbGap = BoundsGap(a.Bounds, b.Bounds);
                result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, aabbGap);

                if (ShouldSkipExactPair(aabbGap, job.BufferMm))
                {
                    continue;
                }

                var pair = ValidateMaterialPair(a.MaterialContours, b.MaterialContours, job.BufferMm);
                result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, pair.MinimumGapMm);
                // A pair counts either as invalid or as a buffer violation, never both, because
                // ValidateMaterialPair returns overlaps before measuring distance.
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
                        result.Problems.Add($"final-buffer {a.SolverId}<->{b.SolverId}: gap={F(pair.MinimumGapMm)}mm buffer={F(job.BufferMm)}mm");
                }
            }
        }

        if (result.FinalMinimumGapMm == double.MaxValue || double.IsPositiveInfinity(result.FinalMinimumGapMm))
            result.FinalMinimumGapMm = 0.0;
    }


    /// <summary>
    /// For each contour pair it tests, in order, proper edge crossing, vertices of a inside b,
    /// vertices of b inside a, and interior probes. The first hit returns a hard overlap with gap
    /// 0. Otherwise the smallest edge distance is the gap, which is then compared with the buffer.
    /// </summary>
    private static DeepNestPolygonPairCheck689 ValidateMaterialPair(
        IReadOnlyList<IReadOnlyList<Point>> aContours,
        IReadOnlyList<IReadOnlyList<Point>> bContours,
        double bufferMm)
    {
        var check = new DeepNestPolygonPairCheck689 { MinimumGapMm = double.MaxValue };

        foreach (var a in aContours)
        {
            foreach (var b in bContours)
            {
                if (HasProperCrossing(a, b))
                    return new DeepNestPolygonPairCheck689 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "proper-crossing" };

                if (HasStrictInteriorVertex(a, b))
                    return new DeepNestPolygonPairCheck689 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "a-inside-b" };

                if (HasStrictInteriorVertex(b, a))
                    return new DeepNestPolygonPairCheck689 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "b-inside-a" };

                // PATCH 695 continuity repair:
                // PolygonPreprocessor.SegmentsProperlyIntersect deliberately ignores collinear
                // overlaps, because adjacent sides can be collinear in harmless cases. A real
                // coincident/contained duplicate-like overlap, however, is much stronger than a
                // distance violation: the expanded diagnostic can otherwise miss a tiny remaining
                // interior overlap between two same-size pieces. Test a few interior/area probes
                // on both directions before falling back to a boundary distance measurement.
                if (HasInteriorAreaOverlap(a, b))
                    return new DeepNestPolygonPairCheck689 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "area-overlap" };

                double gap = MinimumSegmentDistance(a, b);
                check.MinimumGapMm = Math.Min(check.MinimumGapMm, gap);
            }
        }

        // When either side has no contours, no distance is measured and the gap is reported as 0.
        if (check.MinimumGapMm == double.MaxValue) check.MinimumGapMm = 0.0;

        // Only a buffer above Epsilon is enforced, with Epsilon slack. For buffer 2, a gap of
        // 1.9985 violates and a gap of 1.9995 passes.
        if (bufferMm > Epsilon && check.MinimumGapMm < bufferMm - Epsilon)
        {
            check.BufferViolation = true;
            check.Reason = "gap-below-buffer";
        }

        return check;
    }

    /// <summary>
    /// Uses the normalized contours, so (x,y) is where the collision bbox top-left lands. Contours
    /// under 3 points are skipped.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> TransformMaterialContours(PreparedPolygon variant, double x, double y)
    {
        var result = new List<IReadOnlyList<Point>>();
        foreach (var contour in NormalizeMaterialContours(variant))
        {
            if (contour.Count >= 3)
                result.Add(PolygonPreprocessor.Translate(contour, x, y));
        }
        return result;
    }

    /// <summary>
    /// Shifts contours so the collision bbox top-left becomes (0,0). For example, Left = -20 and
    /// Top = 5 give dx = 20 and dy = -5.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> NormalizeMaterialContours(PreparedPolygon variant)
    {
        double dx = variant.CollisionBounds.IsEmpty ? 0 : -variant.CollisionBounds.Left;
        double dy = variant.CollisionBounds.IsEmpty ? 0 : -variant.CollisionBounds.Top;
        return variant.CollisionContours
            .Where(c => c.Count >= 3)
            .Select<IReadOnlyList<Point>, IReadOnlyList<Point>>(c => PolygonPreprocessor.Translate(c, dx, dy))
            .ToList();
    }

    /// <summary>
    /// Compares every edge of a with every edge of b, closing each ring by wrapping the index. A
    /// repeated closing vertex is excluded first, so no zero-length edge is tested.
    /// </summary>
    private static bool HasProperCrossing(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        int an = SegmentVertexCount(a);
        int bn = SegmentVertexCount(b);
        if (an < 2 || bn < 2) return false;
        for (int i = 0; i < an; i++)
        {
            var a1 = a[i];
            var a2 = a[(i + 1) % an];
            for (int j = 0; j < bn; j++)
            {
                var b1 = b[j];
                var b2 = b[(j + 1) % bn];
                if (PolygonPreprocessor.SegmentsProperlyIntersect(a1, a2, b1, b2)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns on the first vertex of source for which PointInPolygon on target, with the false
    /// flag, reports true.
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
    /// Smallest distance between any edge of a and any edge of b. It returns 0 when either ring has
    /// fewer than 2 usable vertices.
    /// </summary>
    private static double MinimumSegmentDistance(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        double best = double.MaxValue;
        int an = SegmentVertexCount(a);
        int bn = SegmentVertexCount(b);
        if (an < 2 || bn < 2) return 0.0;
        for (int i = 0; i < an; i++)
        {
            var a1 = a[i];
            var a2 = a[(i + 1) % an];
            for (int j = 0; j < bn; j++)
            {
                var b1 = b[j];
                var b2 = b[(j + 1) % bn];
                best = Math.Min(best, SegmentDistance(a1, a2, b1, b2));
            }
        }
        return best == double.MaxValue ? 0.0 : best;
    }


    /// <summary>
    /// Skips the exact test only when the bbox gap exceeds the buffer plus Epsilon. With buffer 0,
    /// for example, a gap of 0.0005 is still tested exactly and a gap of 0.002 is skipped.
    /// </summary>
    private static bool ShouldSkipExactPair(double aabbGap, double bufferMm)
    {
        double requiredGap = Math.Max(0.0, bufferMm);
        return aabbGap > requiredGap + Epsilon;
    }

    /// <summary>
    /// A probe counts only when it lies inside its own polygon and inside the other. The first
    /// condition discards probes, such as the centroid of a concave shape, that fall outside their
    /// own ring.
    /// </summary>
    private static bool HasInteriorAreaOverlap(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        foreach (var probe in BuildInteriorProbePoints(a))
        {
            if (PolygonPreprocessor.PointInPolygon(probe, a, false) && PolygonPreprocessor.PointInPolygon(probe, b, false))
                return true;
        }

        foreach (var probe in BuildInteriorProbePoints(b))
        {
            if (PolygonPreprocessor.PointInPolygon(probe, b, false) && PolygonPreprocessor.PointInPolygon(probe, a, false))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Yields the area centroid, the bbox centre, and up to 12 points 15 % of the way from the
    /// centroid toward evenly spaced vertices. For example, with 30 vertices the step is 2, using
    /// vertices 0, 2, …, 22.
    /// </summary>
    private static IEnumerable<Point> BuildInteriorProbePoints(IReadOnlyList<Point> polygon)
    {
        int count = SegmentVertexCount(polygon);
        if (count < 3) yield break;

        var centroid = PolygonCentroid(polygon, count);
        yield return centroid;

        var bounds = BoundsOf(polygon, count);
        yield return new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);

        int step = Math.Max(1, count / 12);
        int emitted = 0;
        for (int i = 0; i < count && emitted < 12; i += step, emitted++)
        {
            var p = polygon[i];
            yield return new Point(
                centroid.X * 0.85 + p.X * 0.15,
                centroid.Y * 0.85 + p.Y * 0.15);
        }
    }

    /// <summary>
    /// Shoelace centroid over the first count vertices. For the square (0,0),(10,0),(10,10),(0,10):
    /// areaSum = 200 and cx = cy = 3000, giving (5,5). Near-zero area falls back to the bbox
    /// centre.
    /// </summary>
    private static Point PolygonCentroid(IReadOnlyList<Point> polygon, int count)
    {
        double areaSum = 0.0;
        double cx = 0.0;
        double cy = 0.0;

        for (int i = 0; i < count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % count];
            double cross = a.X * b.Y - b.X * a.Y;
            areaSum += cross;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }

        if (Math.Abs(areaSum) > 1e-9)
        {
            double factor = 1.0 / (3.0 * areaSum);
            return new Point(cx * factor, cy * factor);
        }

        var bounds = BoundsOf(polygon, count);
        return new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);
    }

    /// <summary>
    /// Bounds of the first count vertices. Callers ensure count is at least 3, so index 0 exists.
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
        return new Rect(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY));
    }

    /// <summary>
    /// Drops a final vertex that repeats the first within Epsilon. For example, 5 points with the
    /// last equal to the first give 4 segment vertices.
    /// </summary>
    private static int SegmentVertexCount(IReadOnlyList<Point> contour)
    {
        return contour.Count > 1 && Distance(contour[0], contour[contour.Count - 1]) <= Epsilon
            ? contour.Count - 1
            : contour.Count;
    }

    /// <summary>
    /// Non-crossing segments in the plane are nearest at one of their endpoints, so the minimum of
    /// the four endpoint-to-segment distances is their distance.
    /// </summary>
    private static double SegmentDistance(Point a, Point b, Point c, Point d)
    {
        if (PolygonPreprocessor.SegmentsProperlyIntersect(a, b, c, d)) return 0.0;
        return Math.Min(
            Math.Min(PointSegmentDistance(a, c, d), PointSegmentDistance(b, c, d)),
            Math.Min(PointSegmentDistance(c, a, b), PointSegmentDistance(d, a, b)));
    }

    /// <summary>
    /// Projects p onto the segment, clamping the parameter to [0,1] so the nearest point stays on
    /// the segment. A zero-length segment falls back to the point distance.
    /// </summary>
    private static double PointSegmentDistance(Point p, Point a, Point b)
    {
        double vx = b.X - a.X;
        double vy = b.Y - a.Y;
        double wx = p.X - a.X;
        double wy = p.Y - a.Y;
        double c2 = vx * vx + vy * vy;
        if (c2 <= 1e-18) return Math.Sqrt(wx * wx + wy * wy);
        double t = Math.Max(0.0, Math.Min(1.0, (wx * vx + wy * vy) / c2));
        double dx = p.X - (a.X + t * vx);
        double dy = p.Y - (a.Y + t * vy);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Evenly spaced vertices of each contour, skipping a repeated closing vertex. For example,
    /// with 100 usable vertices and a limit of 28, the step is 3 and indices 0, 3, …, 81 are
    /// emitted.
    /// </summary>
    private static IEnumerable<Point> SampleVertices(IReadOnlyList<IReadOnlyList<Point>> contours, int maxPerContour)
    {
        foreach (var contour in contours)
        {
            if (contour.Count == 0) continue;
            int usable = contour.Count > 1 && Distance(contour[0], contour[contour.Count - 1]) <= Epsilon
                ? contour.Count - 1
                : contour.Count;
            if (usable <= 0) continue;
            int step = Math.Max(1, usable / Math.Max(1, maxPerContour));
            int emitted = 0;
            for (int i = 0; i < usable && emitted < maxPerContour; i += step, emitted++)
                yield return contour[i];
        }
    }

    /// <summary>
    /// Bounds over every point of every contour. It returns Rect.Empty when there are no points,
    /// which callers use as the empty signal.
    /// </summary>
    private static Rect ComputeUnionBounds(IReadOnlyList<IReadOnlyList<Point>> contours)
    {
        bool has = false;
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        foreach (var contour in contours)
        {
            foreach (var p in contour)
            {
                if (!has)
                {
                    minX = maxX = p.X;
                    minY = maxY = p.Y;
                    has = true;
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
        return has ? new Rect(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY)) : Rect.Empty;
    }

    /// <summary>
    /// Each contour adds its absolute area, whatever its winding.
    /// </summary>
    private static double CollisionArea(PreparedPolygon variant)
    {
        double area = 0.0;
        foreach (var contour in variant.CollisionContours)
            area += Math.Abs(SignedArea(contour));
        return area;
    }

    /// <summary>
    /// Shoelace formula. The sign depends on winding, and fewer than 3 points give 0.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point> points)
    {
        if (points.Count < 3) return 0;
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area * 0.5;
    }

    /// <summary>
    /// Euclidean distance between rectangles, 0 when they touch or overlap. For example, a
    /// horizontal gap of 3 and a vertical gap of 4 give 5.
    /// </summary>
    private static double BoundsGap(Rect a, Rect b)
    {
        double dx = Math.Max(0.0, Math.Max(a.Left - b.Right, b.Left - a.Right));
        double dy = Math.Max(0.0, Math.Max(a.Top - b.Bottom, b.Top - a.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Largest overshoot past the left, top or bottom strip edge. The right side is never checked,
    /// and a non-positive strip height disables the bottom check.
    /// </summary>
    private static double BoundaryExcursion(Rect bounds, double stripHeightMm)
    {
        if (bounds.IsEmpty) return 0.0;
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
    private static double SafeWidth(Rect rect) => rect.IsEmpty ? 0 : Math.Max(0, rect.Width);
    private static double SafeHeight(Rect rect) => rect.IsEmpty ? 0 : Math.Max(0, rect.Height);
    /// <summary>
    /// Clamps negatives to 0 and then rounds to the 0.1 mm grid with Math.Round's default
    /// midpoint-to-even rule. Snapped values are therefore never negative.
    /// </summary>
    private static double Snap(double value) => Math.Round(Math.Max(0.0, value) / CandidateSnapMm) * CandidateSnapMm;
    /// <summary>
    /// Invariant culture with at most three decimals, so the report, SVG and JSON always use '.' as
    /// the decimal separator.
    /// </summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank names get a fixed label, and line breaks become spaces, so each problem or report
    /// entry stays on one line.
    /// </summary>
    private static string PieceLabel(IsoPiece piece)
    {
        var name = piece.Name ?? string.Empty;
        return string.IsNullOrWhiteSpace(name) ? "piece" : name.Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>
    /// Uses one timestamp for the report, SVG and JSON file names. The SVG and JSON are written
    /// before the text report, and their paths are stored on result for the caller's summary.
    /// </summary>
    private static string WriteReport(DeepNestPolygonShadowJob689 job, DeepNestPolygonShadowResult689 result, TimeSpan elapsed)
    {
        var folder = ResolveBenchmarkFolder();
        Directory.CreateDirectory(folder);
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, "DeepNestInternalPromotionPreviewReport_PATCH690_" + timestamp + ".txt");
        var sb = new StringBuilder();
        sb.AppendLine("PATCH 690 - DeepNest Internal Polygon Promotion Preview Shadow");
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
        var svg = WritePreviewSvg(job, result, timestamp, folder);
        var json = WritePlacementsJson(job, result, timestamp, folder);
        result.PreviewSvgPath = svg;
        result.PlacementsJsonPath = json;

        // Same completeness rule as the caller, evaluated here to print it in the report.
        bool complete =
            result.PlacedCount == result.ValidPieceCount &&
            result.ValidPieceCount == job.PieceCount &&
            result.Unplaced.Count == 0 &&
            result.FinalInvalidPairs == 0 &&
            result.FinalBufferViolations == 0 &&
            !result.FinalTimedOut &&
            result.MaximumBoundaryExcursionMm <= Epsilon;
        sb.AppendLine("Complete candidate: " + (complete ? "yes" : "no"));
        sb.AppendLine("Promotion: blocked-shadow-only");
        sb.AppendLine("Preview SVG: " + svg);
        sb.AppendLine("Placements JSON: " + json);
        sb.AppendLine();
        sb.AppendLine("Placed promotion-preview shadow pieces");
        sb.AppendLine("---------------------------");
        foreach (var p in result.Placements.Take(MaxDetailedPlacementsInReport))
        {
            sb.AppendLine("#" + p.Order.ToString(CultureInfo.InvariantCulture) + " " + p.SolverId +
                          " rot=" + F(p.RotationDeg) +
                          " x=" + F(p.X) +
                          " y=" + F(p.Y) +
                          " bbox=(" + F(p.Bounds.Left) + "," + F(p.Bounds.Top) + ")-(" + F(p.Bounds.Right) + "," + F(p.Bounds.Bottom) + ")" +
                          " area=" + F(p.AreaMm2));
        }
        if (result.Placements.Count > MaxDetailedPlacementsInReport)
            sb.AppendLine("... altri piazzamenti omessi: " + (result.Placements.Count - MaxDetailedPlacementsInReport));

        sb.AppendLine();
        sb.AppendLine("Unplaced promotion-preview shadow pieces");
        sb.AppendLine("-----------------------------");
        foreach (var u in result.Unplaced.Take(MaxDetailedUnplacedInReport))
            sb.AppendLine(u.SolverId + " reason=" + u.Reason);
        if (result.Unplaced.Count > MaxDetailedUnplacedInReport)
            sb.AppendLine("... altri non piazzati omessi: " + (result.Unplaced.Count - MaxDetailedUnplacedInReport));

        sb.AppendLine();
        sb.AppendLine("Problems / rejected examples");
        sb.AppendLine("----------------------------");
        foreach (var p in result.Problems.Take(MaxDetailedProblemsInReport))
            sb.AppendLine(p);
        if (result.Problems.Count == 0) sb.AppendLine("-");
        sb.AppendLine();
        sb.AppendLine("Interpretazione");
        sb.AppendLine("---------------");
        sb.AppendLine("Questo layout resta shadow-only/promotion-preview diagnostico, ma usa gia' contorni materiali preparati, crossing, containment e distanza segmenti.");
        sb.AppendLine("Non e' ancora un NFP completo: il buffer e' verificato come distanza minima tra contorni, non come offset polygon robusto.");
        sb.AppendLine("La PATCH 690 prepara la promozione controllata ma non applica ancora nulla: produce un SVG preview e un JSON piazzamenti per la prossima transazione documento.");
        sb.AppendLine();
        sb.AppendLine("Next step");
        sb.AppendLine("---------");
        sb.AppendLine("PATCH 691: usare il JSON piazzamenti 690 per una preview documento transazionale/non produttiva, poi validare con la stessa post-document validation usata per DeepNest esterno.");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// viewBox units are mm. The canvas covers the larger of the strip bound and the envelope,
    /// while the grey frame shows only the strip height. Each placed piece is a group of unfilled
    /// contour paths.
    /// </summary>
    private static string WritePreviewSvg(DeepNestPolygonShadowJob689 job, DeepNestPolygonShadowResult689 result, string timestamp, string folder)
    {
        var path = Path.Combine(folder, "DeepNestInternalPreview_PATCH690_" + timestamp + ".svg");
        double width = Math.Max(job.StripUpperBoundMm, result.EnvelopeWidthMm);
        double height = Math.Max(job.StripHeightMm, result.EnvelopeHeightMm);
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{F(width)}mm\" height=\"{F(height)}mm\" viewBox=\"0 0 {F(width)} {F(height)}\">");
        sb.AppendLine("  <metadata>PATCH 690 DeepNest internal shadow preview - not applied to document</metadata>");
        sb.AppendLine($"  <rect x=\"0\" y=\"0\" width=\"{F(width)}\" height=\"{F(job.StripHeightMm)}\" fill=\"none\" stroke=\"#999\" stroke-width=\"1\"/>");
        foreach (var p in result.Placements)
        {
            sb.AppendLine($"  <g id=\"{XmlEscape(p.SolverId)}\" data-rot=\"{F(p.RotationDeg)}\">");
            foreach (var contour in p.MaterialContours)
            {
                var data = SvgPathData(contour);
                if (!string.IsNullOrWhiteSpace(data))
                    sb.AppendLine($"    <path d=\"{data}\" fill=\"none\" stroke=\"black\" stroke-width=\"0.35\"/>");
            }
            sb.AppendLine("  </g>");
        }
        sb.AppendLine("</svg>");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Hand-built JSON with summary counts and one object per placement: order, id, name, rotation,
    /// position and bbox. Contours are not included. A comma follows each placement except the
    /// last.
    /// </summary>
    private static string WritePlacementsJson(DeepNestPolygonShadowJob689 job, DeepNestPolygonShadowResult689 result, string timestamp, string folder)
    {
        var path = Path.Combine(folder, "DeepNestInternalPlacements_PATCH690_" + timestamp + ".json");
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"schema\": \"PriveVia.DeepNestInternalShadowPlacements.v1\",");
        sb.AppendLine("  \"patch\": 690,");
        sb.AppendLine("  \"mode\": \"shadow-only-promotion-preview\",");
        sb.AppendLine("  \"created\": \"" + JsonEscape(job.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)) + "\",");
        sb.AppendLine("  \"pieceCount\": " + job.PieceCount + ",");
        sb.AppendLine("  \"validPieceCount\": " + result.ValidPieceCount + ",");
        sb.AppendLine("  \"placedCount\": " + result.PlacedCount + ",");
        sb.AppendLine("  \"unplacedCount\": " + result.Unplaced.Count + ",");
        sb.AppendLine("  \"stripHeightMm\": " + F(job.StripHeightMm) + ",");
        sb.AppendLine("  \"bufferMm\": " + F(job.BufferMm) + ",");
        sb.AppendLine("  \"envelopeWidthMm\": " + F(result.EnvelopeWidthMm) + ",");
        sb.AppendLine("  \"envelopeHeightMm\": " + F(result.EnvelopeHeightMm) + ",");
        sb.AppendLine("  \"finalInvalidPairs\": " + result.FinalInvalidPairs + ",");
        sb.AppendLine("  \"finalBufferViolations\": " + result.FinalBufferViolations + ",");
        sb.AppendLine("  \"promotion\": \"blocked-shadow-only\",");
        sb.AppendLine("  \"placements\": [");
        for (int i = 0; i < result.Placements.Count; i++)
        {
            var p = result.Placements[i];
            sb.Append("    { \"order\": " + p.Order + ", \"id\": \"" + JsonEscape(p.SolverId) + "\", \"name\": \"" + JsonEscape(p.SourceName) + "\", \"rotationDeg\": " + F(p.RotationDeg) + ", \"x\": " + F(p.X) + ", \"y\": " + F(p.Y) + ", \"bbox\": { \"left\": " + F(p.Bounds.Left) + ", \"top\": " + F(p.Bounds.Top) + ", \"right\": " + F(p.Bounds.Right) + ", \"bottom\": " + F(p.Bounds.Bottom) + " } }");
            sb.AppendLine(i == result.Placements.Count - 1 ? string.Empty : ",");
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Emits M for the first vertex, L for the rest, and Z to close. A repeated closing vertex is
    /// dropped, and rings with fewer than 3 vertices give an empty string.
    /// </summary>
    private static string SvgPathData(IReadOnlyList<Point> contour)
    {
        int count = SegmentVertexCount(contour);
        if (count < 3) return string.Empty;
        var sb = new StringBuilder();
        sb.Append("M ");
        sb.Append(F(contour[0].X));
        sb.Append(' ');
        sb.Append(F(contour[0].Y));
        for (int i = 1; i < count; i++)
        {
            sb.Append(" L ");
            sb.Append(F(contour[i].X));
            sb.Append(' ');
            sb.Append(F(contour[i].Y));
        }
        sb.Append(" Z");
        return sb.ToString();
    }

    /// <summary>
    /// '&amp;' is replaced first so the entities produced by later replacements are not escaped
    /// again.
    /// </summary>
    private static string XmlEscape(string value) => (value ?? string.Empty)
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("\"", "&quot;")
        .Replace("'", "&apos;");

    /// <summary>
    /// The backslash is escaped first so the backslashes added for quotes are not doubled. CR and
    /// LF become spaces.
    /// </summary>
    private static string JsonEscape(string value) => (value ?? string.Empty)
        .Replace("\\", "\\\\")
        .Replace("\"", "\\\"")
        .Replace("\r", " ")
        .Replace("\n", " ");
    /// <summary>
    /// Output goes under the user's Documents folder, falling back to the application base
    /// directory when that path is blank.
    /// </summary>
    private static string ResolveBenchmarkFolder()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documents)) documents = AppContext.BaseDirectory;
        return Path.Combine(documents, "PriveVia", "NestingBenchmarks");
    }
}
