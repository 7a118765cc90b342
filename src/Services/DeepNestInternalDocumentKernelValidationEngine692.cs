/*
 * Runs a shadow nesting pass that packs document pieces into a strip of fixed height, checks the
 * result, and writes three files: a text report, an SVG preview and a placements JSON. It then
 * returns a one-line summary and leaves the document unchanged. Each piece's contour is split into
 * finite runs, rotated to 0 and/or 180 degrees, and turned into closed collision contours. Pieces
 * are placed greedily, largest first, at the lowest-scoring candidate position that passes the
 * height and polygon checks against everything already placed. Candidates are snapped to 0.1 mm
 * and come from placed bounding-box edges, vertex-to-vertex contacts and a grid past the right
 * frontier. One stopwatch, started at entry, drives both the placement and final-check time
 * limits.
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
/// Holds only constants, so each call builds its own job and result objects and shares no state
/// with other calls.
/// </summary>
internal static class DeepNestInternalDocumentKernelValidationEngine692
{
    /// <summary>
    /// Shared tolerance in millimetres for closure tests, rotation matching, boundary checks and
    /// gap comparisons.
    /// </summary>
    private const double Epsilon = 0.001;
    /// <summary>
    /// Grid step that every candidate coordinate is rounded to, and the small nudge added around
    /// vertex contacts.
    /// </summary>
    private const double CandidateSnapMm = 0.1d;
    /// <summary>
    /// Cap on distinct X or Y edge values kept per axis; when there are more, the smallest and
    /// largest values are kept and the middle is dropped.
    /// </summary>
    private const int MaxCandidateAxisValues = 72;
    /// <summary>
    /// Hard cap on candidate positions per variant; once reached, later add calls are ignored, so
    /// the order in which candidates are generated decides which survive.
    /// </summary>
    private const int MaxCandidatesPerPiece = 9000;
    private const int MaxVertexSamplesPerContour = 28;
    private const int MaxDetailedPlacementsInReport = 180;
    private const int MaxDetailedUnplacedInReport = 120;
    private const int MaxDetailedProblemsInReport = 120;
    /// <summary>
    /// How many placed pieces, taken by rightmost edge first, supply vertices for contact
    /// candidates.
    /// </summary>
    private const int FrontierPlacementSampleCount = 72;
    private const int AxisFrontBackSampleCount = 36;
    /// <summary>
    /// After this many seconds, placement stops early once at least a third of the pieces are
    /// placed.
    /// </summary>
    private const double ShadowTimeboxSeconds = 78.0;
    /// <summary>
    /// Pairwise final validation gives up and flags a timeout once the shared stopwatch passes this
    /// many seconds.
    /// </summary>
    private const double FinalValidationTimeboxSeconds = 92.0;

    /// <summary>
    /// Entry point. Returns a summary string instead of throwing: null or empty input and any
    /// exception all come back as a text line, so callers only ever read the result.
    /// </summary>
    internal static string BuildPatch692DocumentKernelPreview(
        IsoDocument document,
        IReadOnlyList<IsoPiece> pieces,
        IReadOnlyList<PreparedPolygon> preparedVariants,
        double stripUpperBoundMm,
        double stripHeightMm,
        double bufferMm)
    {
        // Started before any work, so both time limits count variant building and placement as
        // well as validation.
        var watch = Stopwatch.StartNew();

        try
        {
            // Null list becomes empty and null entries are dropped, so the piece count used for
            // completeness counts only real pieces.
            var sourcePieces = (pieces ?? Array.Empty<IsoPiece>()).Where(p => p != null).ToList();

            if (document == null)
            {
                return "PATCH 692 DEEPNEST INTERNAL PROMOTION PREVIEW: attempted=no, reason=documento-nullo.";
            }

            if (sourcePieces.Count == 0)
            {
                return "PATCH 692 DEEPNEST INTERNAL PROMOTION PREVIEW: attempted=no, reason=nessun-pezzo.";
            }

            // Pieces whose contours yield no usable geometry produce no variant; when no piece
            // yields any, there is nothing to place.
            var variants = BuildDocumentKernelVariants(sourcePieces, preparedVariants);
            if (variants.Count == 0)
            {
                return "PATCH 692 DEEPNEST INTERNAL DOCUMENT-KERNEL PREVIEW: attempted=no, reason=nessuna-variante-documento-valida.";
            }

            // A positive placement-area width takes priority over the document width; this only
            // serves as the fallback strip length.
            var baseSheetWidth = document.PlacementArea?.WidthMm > 0 ? document.PlacementArea.WidthMm : document.Width;
            var baseSheetHeight = document.Height;
            // Fallback strip height is the larger of the document height and the placement-area
            // height. For example, 297 and 310 give 310.
            var baseSheetMaxSide = Math.Max(baseSheetHeight, document.PlacementArea?.HeightMm > 0 ? document.PlacementArea.HeightMm : 0.0d);

            // Non-positive caller values fall back to the sheet figures, and a negative buffer is
            // clamped to zero.
            var job = new DeepNestDocumentKernelJob692
            {
                CreatedAt = DateTime.Now,
                SourcePath = document.SourcePath ?? string.Empty,
                StripUpperBoundMm = stripUpperBoundMm > 0 ? stripUpperBoundMm : baseSheetWidth,
                StripHeightMm = stripHeightMm > 0 ? stripHeightMm : baseSheetMaxSide,
                BufferMm = Math.Max(0.0d, bufferMm),
                PieceCount = sourcePieces.Count,
                VariantCount = variants.Count
            };

            // Order matters: final validation reads the placements, and the report reads the final
            // counts and stores the SVG and JSON paths that the summary below prints.
            var result = BuildPolygonShadowPlacement(job, sourcePieces, variants, watch);
            ValidateFinalLayout(job, result, watch);
            var reportPath = WriteReport(job, result, watch.Elapsed);

            // Complete only when every input piece produced a variant and was placed, no final
            // pair overlaps or breaks the buffer, validation finished in time, and no piece pokes
            // outside the strip by more than Epsilon.
            var complete = result.PlacedCount == result.ValidPieceCount &&
                           result.ValidPieceCount == job.PieceCount &&
                           result.Unplaced.Count == 0 &&
                           result.FinalInvalidPairs == 0 &&
                           result.FinalBufferViolations == 0 &&
                           !result.FinalTimedOut &&
                           result.MaximumBoundaryExcursionMm <= Epsilon;

            // A full layout is ready; a partial one asks for more candidates; a layout with
            // nothing placed asks for a seed check.
            var outcome = complete
                ? "ready-for-transactional-document-preview"
                : result.PlacedCount > 0
                    ? "needs-beam-candidate-expansion"
                    : "placement-seed-beam-check-required";

            return "PATCH 692 DEEPNEST INTERNAL PROMOTION PREVIEW: " +
                   $"attempted=si, mode=shadow-only-document-kernel-preview, " +
                   $"pieces={result.ValidPieceCount}/{job.PieceCount}, variants={job.VariantCount}, " +
                   $"placed={result.PlacedCount}/{result.ValidPieceCount}, unplaced={result.Unplaced.Count}, " +
                   $"complete-candidate={(complete ? "si" : "no")}, promotion=blocked-shadow-only, " +
                   $"rot180={result.Rotation180Count}, candidates={result.CandidatesTested}, " +
                   $"rejected-height={result.RejectedByHeight}, rejected-boundary={result.RejectedByBoundary}, " +
                   $"rejected-polygon={result.RejectedByPolygon}, rejected-buffer={result.RejectedByBuffer}, " +
                   $"broadphase={result.PairBroadphaseTests}, exact-tests={result.PairExactTests}, " +
                   $"final-invalid={result.FinalInvalidPairs}, final-buffer={result.FinalBufferViolations}, min-gap={F(result.FinalMinimumGapMm)}mm, " +
                   $"envelope={F(result.EnvelopeWidthMm)}x{F(result.EnvelopeHeightMm)}mm, " +
                   $"utilization-strip={F(result.StripUtilizationPercent)}%, preview-svg={result.PreviewSvgPath}, " +
                   $"placements-json={result.PlacementsJsonPath}, next={outcome}, report={reportPath}.";
        }
        catch (Exception ex)
        {
            // Only the exception message is returned; the stack trace and any partially written
            // report are not surfaced here.
            return "PATCH 692 DEEPNEST INTERNAL PROMOTION PREVIEW: attempted=si, failed=si, reason=" + ex.Message;
        }
    }

    /// <summary>
    /// Builds one variant per piece and per allowed rotation, holding closed collision contours in
    /// rotated coordinates, their union bounds and their total absolute area.
    /// </summary>
    private static List<DeepNestDocumentKernelVariant692> BuildDocumentKernelVariants(
        IReadOnlyList<IsoPiece> pieces,
        IReadOnlyList<PreparedPolygon> preparedVariants)
    {
        // Only valid prepared variants at 0 or 180 degrees, within Epsilon, count. For example,
        // 179.9995 maps to 180, while 90 is ignored. Each piece's rotations are deduplicated and
        // sorted, so 0 comes before 180.
        var rotationByPiece = (preparedVariants ?? Array.Empty<PreparedPolygon>())
            .Where(v => v != null && v.IsValid && (Math.Abs(v.RotationDeg) <= Epsilon || Math.Abs(v.RotationDeg - 180.0d) <= Epsilon))
            .GroupBy(v => v.Piece)
            .ToDictionary(
                g => g.Key,
                g => g.Select(v => Math.Abs(v.RotationDeg - 180.0d) <= Epsilon ? 180.0d : 0.0d)
                      .Distinct()
                      .OrderBy(v => v)
                      .ToList());

        var variants = new List<DeepNestDocumentKernelVariant692>();

        foreach (var piece in pieces.Where(p => p != null))
        {
            // A piece with no matching prepared variant is tried at both 0 and 180 degrees.
            var rotations = rotationByPiece.TryGetValue(piece, out var configured) && configured.Count > 0
                ? configured
                : new List<double> { 0.0, 180.0 };

            // Non-finite or null points break the contour into separate runs, so one bad point
            // never joins two valid stretches with a false edge.
            var sourceRuns = SplitFinitePointRuns(piece.Contour);
            if (sourceRuns.Count == 0)
            {
                continue;
            }

            foreach (var rotation in rotations)
            {
                // Rotation is about the origin, not about the piece, so rotated coordinates can be
                // negative. Later normalisation moves them to the origin. At 180 degrees, (10,5)
                // becomes about (-10,-5).
                var rotatedRuns = sourceRuns
                    .Select(r => RotatePoints(r, rotation))
                    .Where(r => r.Count >= 2)
                    .ToList();

                // Bounds cover every run with at least two points, including open two-point runs
                // that never become contours. A zero-width or zero-height result skips this
                // rotation.
                var bounds = ComputeUnionBounds(rotatedRuns);
                if (bounds.IsEmpty || bounds.Width < Epsilon || bounds.Height < Epsilon)
                {
                    continue;
                }

                var contours = new List<IReadOnlyList<Point>>();
                foreach (var run in rotatedRuns)
                {
                    // Runs of fewer than three points cannot enclose area and are left out of
                    // collision.
                    if (run.Count < 3)
                    {
                        continue;
                    }

                    var c = run.ToList();
                    if (!IsClosed(c))
                    {
                        // An open run is closed only if its end gap is within a tolerance of 3.5%
                        // of the bounds diagonal, clamped to 2 to 25 mm. A diagonal of 400 gives
                        // 14 mm, a diagonal of 40 gives 2 mm, and a diagonal of 1000 gives 25 mm.
                        var gap = Distance(c[0], c[^1]);
                        var boundsDiag = Math.Sqrt(bounds.Width * bounds.Width + bounds.Height * bounds.Height);
                        if (gap > Math.Max(2.0d, Math.Min(25.0d, boundsDiag * 0.035d)))
                        {
                            continue;
                        }

                        c.Add(c[0]);
                    }

                    // Four points are the minimum closed triangle, with the first point repeated.
                    // Slivers under 1 mm² are dropped.
                    if (c.Count >= 4 && Math.Abs(SignedArea(c)) >= 1.0d)
                    {
                        contours.Add(c);
                    }
                }

                if (contours.Count == 0)
                {
                    // When no run survives, the bounding rectangle stands in as the collision
                    // shape, so the piece can still be placed conservatively.
                    contours.Add(RectangleContour(bounds));
                }

                variants.Add(new DeepNestDocumentKernelVariant692
                {
                    Piece = piece,
                    RotationDeg = rotation,
                    CollisionContours = contours,
                    CollisionBounds = bounds,
                    AreaMm2 = contours.Sum(c => Math.Abs(SignedArea(c))),
                    IsValid = true
                });
            }
        }

        return variants;
    }

    /// <summary>
    /// Returns the maximal runs of consecutive finite points, in input order; a null contour gives
    /// no runs.
    /// </summary>
    private static List<List<Point>> SplitFinitePointRuns(IEnumerable<IsoPoint> contour)
    {
        var runs = new List<List<Point>>();
        var current = new List<Point>();

        // Adds the current run only if it is non-empty, then always starts a fresh list so earlier
        // runs are never changed afterwards.
        void Flush()
        {
            if (current.Count > 0)
            {
                runs.Add(current);
            }

            current = new List<Point>();
        }

        if (contour == null) return runs;

        foreach (var p in contour)
        {
            if (p == null || !double.IsFinite(p.X) || !double.IsFinite(p.Y))
            {
                Flush();
                continue;
            }

            current.Add(new Point(p.X, p.Y));
        }

        Flush();
        return runs;
    }

    /// <summary>
    /// Standard counter-clockwise rotation about (0,0). Points are new objects; the input list is
    /// not changed.
    /// </summary>
    private static List<Point> RotatePoints(IReadOnlyList<Point> points, double degrees)
    {
        var radians = degrees * Math.PI / 180.0d;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);

        return points
            .Select(p => new Point(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos))
            .ToList();
    }

    /// <summary>
    /// A ring counts as closed when its last point lies within Epsilon of its first point.
    /// </summary>
    private static bool IsClosed(IReadOnlyList<Point> points)
    {
        return points.Count >= 2 && Distance(points[0], points[^1]) <= Epsilon;
    }

    /// <summary>
    /// Closed five-point ring in WPF rectangle terms, where Top is the smaller Y.
    /// </summary>
    private static IReadOnlyList<Point> RectangleContour(Rect b)
    {
        return new List<Point>
        {
            new Point(b.Left, b.Top),
            new Point(b.Right, b.Top),
            new Point(b.Right, b.Bottom),
            new Point(b.Left, b.Bottom),
            new Point(b.Left, b.Top)
        };
    }

    /// <summary>
    /// Greedy placement: each piece in order takes the single best-scoring valid candidate across
    /// its variants, and is never moved once placed. Counters on the result record every rejection
    /// reason.
    /// </summary>
    private static DeepNestDocumentKernelResult692 BuildPolygonShadowPlacement(
        DeepNestDocumentKernelJob692 job,
        IReadOnlyList<IsoPiece> pieces,
        IReadOnlyList<DeepNestDocumentKernelVariant692> variants,
        Stopwatch watch)
    {
        var result = new DeepNestDocumentKernelResult692();
        // Within a piece, 0 degrees is tried before 180, then smaller maximum side first; the
        // order matters because ties in score keep the first candidate seen.
        var variantsByPiece = variants
            .GroupBy(v => v.Piece)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(v => Math.Abs(v.RotationDeg))
                      .ThenBy(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds)))
                      .ToList());

        // Pieces with the longest side go first, then larger area, then name ignoring case, so the
        // big awkward parts claim space while the strip is empty.
        var ordered = pieces
            .Where(p => variantsByPiece.ContainsKey(p))
            .OrderByDescending(p => variantsByPiece[p].Max(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds))))
            .ThenByDescending(p => variantsByPiece[p].Max(v => CollisionArea(v)))
            .ThenBy(p => p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();

        result.ValidPieceCount = ordered.Count;

        foreach (var piece in ordered)
        {
            DeepNestDocumentKernelCandidate692 best = null;

            foreach (var variant in variantsByPiece[piece])
            {
                // Candidates are rebuilt for each variant from the current placements, so every
                // new placement changes the positions offered to later pieces.
                foreach (var position in BuildCandidatePositions(result.Placements, variant, job.BufferMm))
                {
                    result.CandidatesTested++;

                    // Snapping again keeps the X and Y values stored in the placement on the 0.1
                    // mm grid, even though generated positions are already snapped.
                    var x = Snap(position.X);
                    var y = Snap(position.Y);

                    if (x < -Epsilon || y < -Epsilon)
                    {
                        result.RejectedByBoundary++;
                        continue;
                    }

                    // Contours are moved so that the variant's bounding box top-left lands exactly
                    // on (x, y), which keeps material and bounds consistent.
                    var material = TransformMaterialContours(variant, x, y);
                    var candidateBounds = TransformDocumentBounds(variant, x, y);

                    if (candidateBounds.IsEmpty || material.Count == 0)
                    {
                        result.RejectedByPolygon++;
                        continue;
                    }

                    // Only the strip height limits a candidate; width is left open and pushed down
                    // by the score instead.
                    if (candidateBounds.Top < -Epsilon ||
                        candidateBounds.Bottom > job.StripHeightMm + Epsilon)
                    {
                        result.RejectedByHeight++;
                        continue;
                    }

                    if (candidateBounds.Left < -Epsilon)
                    {
                        result.RejectedByBoundary++;
                        continue;
                    }

                    // This call also increments the shared broadphase and exact-test counters on
                    // the result.
                    var collision = ValidateAgainstPlaced(material, candidateBounds, result.Placements, job.BufferMm, result);

                    // Overlap details go into the report up to the problem cap; buffer rejections
                    // are only counted.
                    if (collision.HasHardOverlap)
                    {
                        result.RejectedByPolygon++;
                        if (result.Problems.Count < MaxDetailedProblemsInReport)
                        {
                            result.Problems.Add($"candidate {PieceLabel(piece)} rot={F(variant.RotationDeg)} x={F(x)} y={F(y)} rejected=overlap pair={collision.PairLabel} reason={collision.Reason}");
                        }

                        continue;
                    }

                    if (collision.BufferViolation)
                    {
                        result.RejectedByBuffer++;
                        continue;
                    }

                    var newEnvelopeWidth = Math.Max(result.EnvelopeWidthMm, candidateBounds.Right);
                    var newEnvelopeHeight = Math.Max(result.EnvelopeHeightMm, candidateBounds.Bottom);

                    // Envelope width dominates, then envelope height, then top and bottom edge,
                    // then a tiny X and rotation tiebreak. For example, growing the width by 1 mm
                    // costs 1,000,000, which equals 1,000 mm of extra height, so any candidate
                    // that keeps the strip shorter wins.
                    var score = newEnvelopeWidth * 1000000.0d +
                                newEnvelopeHeight * 1000.0d +
                                candidateBounds.Top * 50.0d +
                                candidateBounds.Bottom +
                                x * 0.010d +
                                (Math.Abs(variant.RotationDeg - 180.0d) <= Epsilon ? 0.001d : 0.0d);

                    var evaluated = new DeepNestDocumentKernelCandidate692
                    {
                        Piece = piece,
                        Variant = variant,
                        X = x,
                        Y = y,
                        MaterialContours = material,
                        Bounds = candidateBounds,
                        EnvelopeWidthMm = newEnvelopeWidth,
                        EnvelopeHeightMm = newEnvelopeHeight,
                        MinimumGapMm = collision.MinimumGapMm,
                        Score = score
                    };

                    // Strict comparison keeps the earliest of equal scores, so 0 degrees and lower
                    // X and Y, per the candidate sort, win ties.
                    if (best == null || evaluated.Score < best.Score)
                    {
                        best = evaluated;
                    }
                }
            }

            if (best == null)
            {
                // Recorded with a reason and skipped; later pieces are still tried.
                result.Unplaced.Add(new DeepNestDocumentKernelUnplaced692
                {
                    SolverId = PieceLabel(piece),
                    SourceName = piece.Name ?? string.Empty,
                    Reason = "nessun-candidato-document-kernel-valido"
                });

                continue;
            }

            var placement = new DeepNestDocumentKernelPlacement692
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
                OffsetX = best.X - (best.Variant.CollisionBounds.IsEmpty ? 0 : best.Variant.CollisionBounds.Left),
                OffsetY = best.Y - (best.Variant.CollisionBounds.IsEmpty ? 0 : best.Variant.CollisionBounds.Top),
                AreaMm2 = CollisionArea(best.Variant)
            };

            result.Placements.Add(placement);
            // Running totals feed the utilisation figures and the envelope term of later scores.
            result.TotalPlacedAreaMm2 += placement.AreaMm2;
            result.EnvelopeWidthMm = Math.Max(result.EnvelopeWidthMm, placement.Bounds.Right);
            result.EnvelopeHeightMm = Math.Max(result.EnvelopeHeightMm, placement.Bounds.Bottom);

            if (Math.Abs(placement.RotationDeg - 180.0d) <= Epsilon)
            {
                result.Rotation180Count++;
            }

            // Checked only after a placement, so a long candidate search for one piece can run
            // past the limit. With 30 pieces, at least 10 must be placed before the early stop
            // applies.
            if (watch.Elapsed.TotalSeconds > ShadowTimeboxSeconds && result.Placements.Count >= Math.Max(1, ordered.Count / 3))
            {
                foreach (var remaining in ordered)
                {
                    // Pieces already placed, by reference, or already listed as unplaced under the
                    // same name are not added twice.
                    if (!result.Placements.Any(p => ReferenceEquals(p.Piece, remaining)) &&
                        !result.Unplaced.Any(u => u.SourceName == (remaining.Name ?? string.Empty)))
                    {
                        result.Unplaced.Add(new DeepNestDocumentKernelUnplaced692
                        {
                            SolverId = PieceLabel(remaining),
                            SourceName = remaining.Name ?? string.Empty,
                            Reason = "timebox-diagnostica-document-kernel-preview-shadow"
                        });
                    }
                }

                break;
            }
        }

        result.PlacedCount = result.Placements.Count;
        // Placed area over envelope width times the full strip height. For example, 30,000 mm²
        // over 200 × 300 gives 50%. Zero when nothing was placed.
        result.StripUtilizationPercent = result.EnvelopeWidthMm > Epsilon && job.StripHeightMm > Epsilon
            ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * job.StripHeightMm) * 100.0d
            : 0.0d;

        // Same area over the actual occupied box, so it is at least as high as strip utilisation
        // whenever the envelope height does not exceed the strip height.
        result.EnvelopeUtilizationPercent = result.EnvelopeWidthMm > Epsilon && result.EnvelopeHeightMm > Epsilon
            ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * result.EnvelopeHeightMm) * 100.0d
            : 0.0d;

        return result;
    }

    /// <summary>
    /// Returns deduplicated, snapped top-left positions for one variant, sorted by X then Y and
    /// capped at MaxCandidatesPerPiece.
    /// </summary>
    private static IEnumerable<Point> BuildCandidatePositions(
        IReadOnlyList<DeepNestDocumentKernelPlacement692> placed,
        DeepNestDocumentKernelVariant692 variant,
        double bufferMm)
    {
        var candidates = new List<Point>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Rejects positions past the cap and duplicates after snapping. The key is the
        // three-decimal text of both coordinates, so positions that format alike count as one.
        void add(double x, double y)
        {
            if (candidates.Count >= MaxCandidatesPerPiece)
            {
                return;
            }

            var sx = Snap(x);
            var sy = Snap(y);
            if (sx < -Epsilon || sy < -Epsilon)
            {
                return;
            }

            var key = F(sx) + ":" + F(sy);
            if (seen.Add(key))
            {
                candidates.Add(new Point(sx, sy));
            }
        }

        // Normalised contours have their bounding box at the origin, so their vertices act as
        // offsets from the candidate's top-left corner.
        var normalized = NormalizeMaterialContours(variant);
        var normalizedBounds = NormalizeDocumentBounds(variant);
        var vWidth = normalizedBounds.IsEmpty ? SafeWidth(variant.CollisionBounds) : normalizedBounds.Width;
        var vHeight = normalizedBounds.IsEmpty ? SafeHeight(variant.CollisionBounds) : normalizedBounds.Height;

        // PATCH 692: prima bottom-left reale, poi appoggi NFP semplificati.
        add(0.0d, 0.0d);

        // The first piece is offered only the origin.
        if (placed.Count == 0)
        {
            return candidates;
        }

        // Frontier is the rightmost placed edge and placedBottom the lowest placed edge; both
        // anchor extra positions below.
        var frontier = placed.Max(p => p.Bounds.Right);
        var placedBottom = placed.Max(p => p.Bounds.Bottom);
        var xs = new SortedSet<double>();
        var ys = new SortedSet<double>();

        xs.Add(0.0d);
        ys.Add(0.0d);

        // Each placed box adds four X values and four Y values: its left edge, just past its right
        // edge plus the buffer, flush with its right edge from inside, and just before its left
        // edge less the buffer.
        foreach (var p in placed)
        {
            // Appoggio su bordo sinistro: candidata = left del piazzato.
            // Quando la variante e' stata normalizzata, left del piazzato diventa la X assoluta della variante.
            xs.Add(Snap(p.Bounds.Left));
            xs.Add(Snap(p.Bounds.Right + bufferMm));
            // Example: a placed right edge at 300 and a variant width of 120 give X = 180, which
            // lines the new piece's right edge up with the placed one.
            xs.Add(Snap(Math.Max(0.0d, p.Bounds.Right - vWidth)));
            xs.Add(Snap(Math.Max(0.0d, p.Bounds.Left - vWidth - bufferMm)));
            ys.Add(Snap(p.Bounds.Top));
            ys.Add(Snap(p.Bounds.Bottom + bufferMm));
            ys.Add(Snap(Math.Max(0.0d, p.Bounds.Bottom - vHeight)));
            ys.Add(Snap(Math.Max(0.0d, p.Bounds.Top - vHeight - bufferMm)));
        }

        xs.Add(Snap(frontier + bufferMm));
        xs.Add(Snap(Math.Max(0.0d, frontier - vWidth)));
        ys.Add(Snap(placedBottom + bufferMm));
        ys.Add(Snap(Math.Max(0.0d, placedBottom - vHeight)));

        // Axis lists are trimmed before the cross product, so the grid stays at no more than 72 ×
        // 72 positions.
        var axisXs = SelectAxisValues(xs, MaxCandidateAxisValues).ToList();
        var axisYs = SelectAxisValues(ys, MaxCandidateAxisValues).ToList();

        // Generation order matters because of the cap: frontier positions and bottom-row positions
        // go in before the full grid, contact and step candidates, so they survive when the cap is
        // hit.
        add(frontier + bufferMm, 0.0d);

        foreach (var yy in axisYs)
        {
            add(frontier + bufferMm, yy);
        }

        foreach (var xx in axisXs)
        {
            add(xx, 0.0d);
        }

        foreach (var xx in axisXs)
        {
            foreach (var yy in axisYs)
            {
                add(xx, yy);
            }
        }

        // Vertex offsets come from the variant's own normalised contours, up to 28 per contour.
        var sampledOffsets = SampleVertices(normalized, MaxVertexSamplesPerContour).ToList();
        if (sampledOffsets.Count == 0)
        {
            return candidates;
        }

        // Gap nudges: with a buffer, the piece is also shifted by ± the buffer; without one, only
        // by ± one snap step.
        var vertexGaps = bufferMm > Epsilon
            ? new[] { 0.0d, bufferMm, -bufferMm, CandidateSnapMm, -CandidateSnapMm }
            : new[] { 0.0d, CandidateSnapMm, -CandidateSnapMm };

        // Only the pieces nearest the right frontier donate vertices, which bounds the work as the
        // layout grows.
        foreach (var targetPiece in placed.OrderByDescending(p => p.Bounds.Right).Take(FrontierPlacementSampleCount))
        {
            foreach (var targetVertex in SampleVertices(targetPiece.MaterialContours, MaxVertexSamplesPerContour).ToList())
            {
                foreach (var offsetVertex in sampledOffsets)
                {
                    foreach (var gap in vertexGaps)
                    {
                        // Places the variant so that its sampled vertex lands on the target
                        // vertex, then shifts it horizontally (first call) or vertically (second
                        // call) by the gap.
                        add(targetVertex.X - offsetVertex.X + gap, targetVertex.Y - offsetVertex.Y);
                        add(targetVertex.X - offsetVertex.X, targetVertex.Y - offsetVertex.Y + gap);
                    }
                }
            }
        }

        // Step of at least 80 mm or 35% of the variant size. For example, a width of 300 gives
        // 105, so columns start at frontier plus buffer and continue every 105 mm for eight
        // columns.
        var stripLimitedSpan = Math.Max(CandidateSnapMm, Math.Max(80.0d, vWidth * 0.35d));
        var heightLimitedSpan = Math.Max(CandidateSnapMm, Math.Max(80.0d, vHeight * 0.35d));

        // Eight columns of one bottom-row position plus eight higher rows give up to 72 fallback
        // positions beyond the frontier.
        for (var col = 0; col < 8; col++)
        {
            var x = frontier + bufferMm + col * stripLimitedSpan;
            add(x, 0.0d);

            for (var row = 1; row <= 8; row++)
            {
                add(x, row * heightLimitedSpan);
            }
        }

        // Sorting after collection makes evaluation order deterministic; the Take only matters if
        // the add cap was not reached.
        return candidates
            .OrderBy(p => p.X)
            .ThenBy(p => p.Y)
            .Take(MaxCandidatesPerPiece)
            .ToList();
    }

    /// <summary>
    /// Snaps, drops negatives, deduplicates and sorts. When more than maxCount remain, it keeps up
    /// to 36 of the smallest and the rest from the largest. For example, 100 values become the
    /// first 36 plus the last 36.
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
        {
            return values;
        }

        var headCount = Math.Min(AxisFrontBackSampleCount, Math.Max(1, maxCount / 2));
        var tailCount = Math.Max(1, maxCount - headCount);
        var selected = new SortedSet<double>();

        foreach (var value in values.Take(headCount))
        {
            selected.Add(value);
        }

        foreach (var value in values.Skip(Math.Max(0, values.Count - tailCount)))
        {
            selected.Add(value);
        }

        return selected;
    }

    /// <summary>
    /// Tests one candidate against every placed piece and stops at the first hard overlap or buffer
    /// violation. MinimumGapMm combines box gaps and exact contour gaps seen along the way.
    /// </summary>
    private static DeepNestDocumentKernelCollision692 ValidateAgainstPlaced(
        IReadOnlyList<IReadOnlyList<Point>> material,
        Rect bounds,
        IReadOnlyList<DeepNestDocumentKernelPlacement692> placed,
        double bufferMm,
        DeepNestDocumentKernelResult692 result)
    {
        var output = new DeepNestDocumentKernelCollision692
        {
            MinimumGapMm = placed.Count == 0 ? double.PositiveInfinity : double.MaxValue
        };

        foreach (var other in placed)
        {
            // A cheap box test first; the exact polygon test runs only when boxes are within the
            // buffer distance of each other.
            var aabbGap = BoundsGap(bounds, other.Bounds);
            output.MinimumGapMm = Math.Min(output.MinimumGapMm, aabbGap);
            result.PairBroadphaseTests++;

            if (ShouldSkipExactPair(aabbGap, bufferMm))
            {
                continue;
            }

            result.PairExactTests++;

            var pair = ValidateMaterialPair(material, other.MaterialContours, bufferMm);
            output.MinimumGapMm = Math.Min(output.MinimumGapMm, pair.MinimumGapMm);

            if (pair.HasHardOverlap)
            {
                output.HasHardOverlap = true;
                output.PairLabel = other.SolverId;
                output.Reason = pair.Reason;
                return output;
            }

            if (pair.BufferViolation)
            {
                output.BufferViolation = true;
                output.PairLabel = other.SolverId;
                output.Reason = pair.Reason;
                return output;
            }
        }

        if (double.IsPositiveInfinity(output.MinimumGapMm) || output.MinimumGapMm == double.MaxValue)
        {
            output.MinimumGapMm = 0.0d;
        }

        return output;
    }

    /// <summary>
    /// Checks all placement pairs again after placement, counting overlaps and buffer violations
    /// and measuring the largest excursion outside the strip.
    /// </summary>
    private static void ValidateFinalLayout(
        DeepNestDocumentKernelJob692 job,
        DeepNestDocumentKernelResult692 result,
        Stopwatch watch)
    {
        result.FinalInvalidPairs = 0;
        result.FinalBufferViolations = 0;
        // A single placement has no pair, so its minimum gap is reported as 0.
        result.FinalMinimumGapMm = result.Placements.Count > 1 ? double.MaxValue : 0.0d;

        for (var i = 0; i < result.Placements.Count; i++)
        {
            var a = result.Placements[i];
            // Excursion is measured for each piece before its pairs. If the timeout hits, later
            // pieces' excursions stay unmeasured, but FinalTimedOut then blocks completeness
            // anyway.
            result.MaximumBoundaryExcursionMm = Math.Max(result.MaximumBoundaryExcursionMm, BoundaryExcursion(a.Bounds, job.StripHeightMm));

            for (var j = i + 1; j < result.Placements.Count; j++)
            {
                // Checked before each pair, so a large layout stops partway and leaves the pair
                // counts partial.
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

                // A pair counts as either invalid or a buffer violation, never both.
                if (pair.HasHardOverlap)
                {
                    result.FinalInvalidPairs++;
                    if (result.Problems.Count < MaxDetailedProblemsInReport)
                    {
                        result.Problems.Add($"final-invalid {a.SolverId}<->{b.SolverId}: {pair.Reason}");
                    }
                }
                else if (pair.BufferViolation)
                {
                    result.FinalBufferViolations++;
                    if (result.Problems.Count < MaxDetailedProblemsInReport)
                    {
                        result.Problems.Add($"final-buffer {a.SolverId}<->{b.SolverId}: gap={F(pair.MinimumGapMm)}mm buffer={F(job.BufferMm)}mm");
                    }
                }
            }
        }

        if (result.FinalMinimumGapMm == double.MaxValue || double.IsPositiveInfinity(result.FinalMinimumGapMm))
        {
            result.FinalMinimumGapMm = 0.0d;
        }
    }

    /// <summary>
    /// Compares every contour of A with every contour of B. Crossing, strict containment either way
    /// and interior probes are tested first; any hit returns a hard overlap with gap 0. Otherwise
    /// the smallest segment distance decides the buffer check.
    /// </summary>
    private static DeepNestDocumentKernelPairCheck692 ValidateMaterialPair(
        IReadOnlyList<IReadOnlyList<Point>> aContours,
        IReadOnlyList<IReadOnlyList<Point>> bContours,
        double bufferMm)
    {
        var pair = new DeepNestDocumentKernelPairCheck692
        {
            MinimumGapMm = double.MaxValue
        };

        foreach (var ca in aContours)
        {
            foreach (var cb in bContours)
            {
                if (HasProperCrossing(ca, cb))
                {
                    return new DeepNestDocumentKernelPairCheck692
                    {
                        HasHardOverlap = true,
                        MinimumGapMm = 0.0d,
                        Reason = "proper-crossing"
                    };
                }

                // Uses strict containment, so a vertex lying on the other boundary does not count
                // as inside; touching shapes fall through to the later tests.
                if (HasStrictInteriorVertex(ca, cb))
                {
                    return new DeepNestDocumentKernelPairCheck692
                    {
                        HasHardOverlap = true,
                        MinimumGapMm = 0.0d,
                        Reason = "a-inside-b"
                    };
                }

                if (HasStrictInteriorVertex(cb, ca))
                {
                    return new DeepNestDocumentKernelPairCheck692
                    {
                        HasHardOverlap = true,
                        MinimumGapMm = 0.0d,
                        Reason = "b-inside-a"
                    };
                }

                // Catches overlaps that have no crossing edge and no strictly interior vertex, for
                // example two identical rings laid exactly on top of each other.
                if (HasInteriorAreaOverlap(ca, cb))
                {
                    return new DeepNestDocumentKernelPairCheck692
                    {
                        HasHardOverlap = true,
                        MinimumGapMm = 0.0d,
                        Reason = "area-overlap"
                    };
                }

                var gap = MinimumSegmentDistance(ca, cb);
                pair.MinimumGapMm = Math.Min(pair.MinimumGapMm, gap);
            }
        }

        if (pair.MinimumGapMm == double.MaxValue)
        {
            pair.MinimumGapMm = 0.0d;
        }

        // A buffer of Epsilon or less never produces a violation; a gap still needs to fall more
        // than Epsilon short of the buffer to count. For example, buffer 3 with gap 2.9985 passes,
        // but gap 2.99 fails.
        if (bufferMm > Epsilon && pair.MinimumGapMm < bufferMm - Epsilon)
        {
            pair.BufferViolation = true;
            pair.Reason = "gap-below-buffer";
        }

        return pair;
    }

    /// <summary>
    /// Returns the variant's contours moved so that its bounding box top-left sits at (x, y).
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> TransformMaterialContours(
        DeepNestDocumentKernelVariant692 variant,
        double x,
        double y)
    {
        var contours = new List<IReadOnlyList<Point>>();

        foreach (var contour in NormalizeMaterialContours(variant))
        {
            if (contour.Count < 3)
            {
                continue;
            }

            contours.Add(PolygonPreprocessor.Translate(contour, x, y));
        }

        return contours;
    }

    private static IReadOnlyList<IReadOnlyList<Point>> NormalizeMaterialContours(DeepNestDocumentKernelVariant692 variant)
    {
        // Shifting by minus the bounds' top-left corner puts the variant box at (0,0); empty
        // bounds leave contours unshifted.
        var deltaX = variant.CollisionBounds.IsEmpty ? 0.0d : -variant.CollisionBounds.Left;
        var deltaY = variant.CollisionBounds.IsEmpty ? 0.0d : -variant.CollisionBounds.Top;

        return variant.CollisionContours
            .Where(c => c.Count >= 3)
            .Select(c => PolygonPreprocessor.Translate(c, deltaX, deltaY))
            .ToList();
    }

    private static Rect NormalizeDocumentBounds(DeepNestDocumentKernelVariant692 variant)
    {
        if (variant.CollisionBounds.IsEmpty)
        {
            return Rect.Empty;
        }

        return new Rect(0, 0, Math.Max(0, variant.CollisionBounds.Width), Math.Max(0, variant.CollisionBounds.Height));
    }

    /// <summary>
    /// Candidate box of the variant's size at (x, y), matching the contours produced for the same
    /// position.
    /// </summary>
    private static Rect TransformDocumentBounds(DeepNestDocumentKernelVariant692 variant, double x, double y)
    {
        if (variant.CollisionBounds.IsEmpty)
        {
            return Rect.Empty;
        }

        return new Rect(x, y, Math.Max(0, variant.CollisionBounds.Width), Math.Max(0, variant.CollisionBounds.Height));
    }

    /// <summary>
    /// True when any edge of ring a properly intersects any edge of ring b. The modulo closes the
    /// ring over the repeated end point.
    /// </summary>
    private static bool HasProperCrossing(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        var aCount = SegmentVertexCount(a);
        var bCount = SegmentVertexCount(b);

        if (aCount < 2 || bCount < 2)
        {
            return false;
        }

        for (var i = 0; i < aCount; i++)
        {
            var a1 = a[i];
            var a2 = a[(i + 1) % aCount];

            for (var j = 0; j < bCount; j++)
            {
                var b1 = b[j];
                var b2 = b[(j + 1) % bCount];

                if (PolygonPreprocessor.SegmentsProperlyIntersect(a1, a2, b1, b2))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True when any vertex of source lies strictly inside target; boundary points are excluded.
    /// </summary>
    private static bool HasStrictInteriorVertex(IReadOnlyList<Point> source, IReadOnlyList<Point> target)
    {
        for (var i = 0; i < source.Count; i++)
        {
            if (PolygonPreprocessor.PointInPolygon(source[i], target, includeBoundary: false))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Smallest distance between any edge of a and any edge of b. Rings with fewer than two usable
    /// vertices give 0 instead of MaxValue.
    /// </summary>
    private static double MinimumSegmentDistance(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        var min = double.MaxValue;
        var aCount = SegmentVertexCount(a);
        var bCount = SegmentVertexCount(b);

        if (aCount < 2 || bCount < 2)
        {
            return 0.0d;
        }

        for (var i = 0; i < aCount; i++)
        {
            var a1 = a[i];
            var a2 = a[(i + 1) % aCount];

            for (var j = 0; j < bCount; j++)
            {
                var b1 = b[j];
                var b2 = b[(j + 1) % bCount];
                min = Math.Min(min, SegmentDistance(a1, a2, b1, b2));
            }
        }

        return min == double.MaxValue ? 0.0d : min;
    }

    /// <summary>
    /// Skip only when the box gap exceeds the required gap by more than Epsilon. For example, a box
    /// gap of 5 with buffer 3 is skipped, but with buffer 6 it gets the exact test.
    /// </summary>
    private static bool ShouldSkipExactPair(double aabbGap, double bufferMm)
    {
        var requiredGap = Math.Max(0.0d, bufferMm);
        return aabbGap > requiredGap + Epsilon;
    }

    /// <summary>
    /// A probe counts only if it is inside its own polygon, since a concave shape's centroid can
    /// lie outside it, and also strictly inside the other polygon.
    /// </summary>
    private static bool HasInteriorAreaOverlap(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        foreach (var aProbe in BuildInteriorProbePoints(a))
        {
            if (PolygonPreprocessor.PointInPolygon(aProbe, a, includeBoundary: false) &&
                PolygonPreprocessor.PointInPolygon(aProbe, b, includeBoundary: false))
            {
                return true;
            }
        }

        foreach (var bProbe in BuildInteriorProbePoints(b))
        {
            if (PolygonPreprocessor.PointInPolygon(bProbe, b, includeBoundary: false) &&
                PolygonPreprocessor.PointInPolygon(bProbe, a, includeBoundary: false))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields the area centroid, the bounding-box centre, then up to 12 points 15% of the way from
    /// the centroid toward evenly spaced vertices. With 30 vertices the step is 2, so vertices 0 to
    /// 22 are used.
    /// </summary>
    private static IEnumerable<Point> BuildInteriorProbePoints(IReadOnlyList<Point> polygon)
    {
        var count = SegmentVertexCount(polygon);
        if (count < 3)
        {
            yield break;
        }

        var centroid = PolygonCentroid(polygon, count);
        yield return centroid;

        var bounds = BoundsOf(polygon, count);
        yield return new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);

        var step = Math.Max(1, count / 12);
        var emitted = 0;
        for (var i = 0; i < count && emitted < 12; i += step)
        {
            var v = polygon[i];
            yield return new Point(
                centroid.X * 0.85 + v.X * 0.15,
                centroid.Y * 0.85 + v.Y * 0.15);
            emitted++;
        }
    }

    /// <summary>
    /// Shoelace centroid. Here area accumulates twice the signed area, so 1/(3·area) equals the
    /// usual 1/(6A). A near-zero area falls back to the bounding-box centre.
    /// </summary>
    private static Point PolygonCentroid(IReadOnlyList<Point> polygon, int count)
    {
        double area = 0;
        double cx = 0;
        double cy = 0;

        for (var i = 0; i < count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % count];
            var cross = p.X * q.Y - q.X * p.Y;
            area += cross;
            cx += (p.X + q.X) * cross;
            cy += (p.Y + q.Y) * cross;
        }

        if (Math.Abs(area) > 0.000000001)
        {
            var factor = 1.0 / (3.0 * area);
            return new Point(cx * factor, cy * factor);
        }

        var b = BoundsOf(polygon, count);
        return new Point(b.Left + b.Width * 0.5, b.Top + b.Height * 0.5);
    }

    /// <summary>
    /// Box over the first count points; the caller passes a count of at least 3, so index 0 exists.
    /// </summary>
    private static Rect BoundsOf(IReadOnlyList<Point> polygon, int count)
    {
        double minX = polygon[0].X;
        double minY = polygon[0].Y;
        double maxX = polygon[0].X;
        double maxY = polygon[0].Y;

        for (var i = 1; i < count; i++)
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
    /// Closed rings repeat their first point, so the duplicate is excluded. A closed square of five
    /// points gives 4, and modulo indexing restores the closing edge.
    /// </summary>
    private static int SegmentVertexCount(IReadOnlyList<Point> contour)
    {
        return contour.Count > 1 && Distance(contour[0], contour[^1]) <= Epsilon
            ? contour.Count - 1
            : contour.Count;
    }

    /// <summary>
    /// For segments that do not cross, the nearest pair of points always involves an endpoint, so
    /// four endpoint-to-segment distances are enough.
    /// </summary>
    private static double SegmentDistance(Point a, Point b, Point c, Point d)
    {
        if (PolygonPreprocessor.SegmentsProperlyIntersect(a, b, c, d))
        {
            return 0.0d;
        }

        return Math.Min(
            Math.Min(PointSegmentDistance(a, c, d), PointSegmentDistance(b, c, d)),
            Math.Min(PointSegmentDistance(c, a, b), PointSegmentDistance(d, a, b)));
    }

    /// <summary>
    /// Projects p onto the segment and clamps to its ends. For example, p = (5,3) on (0,0)–(10,0)
    /// gives t = 0.5 and distance 3. A zero-length segment is treated as a point.
    /// </summary>
    private static double PointSegmentDistance(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var fx = p.X - a.X;
        var fy = p.Y - a.Y;

        var lenSq = dx * dx + dy * dy;
        if (lenSq <= 1e-18)
        {
            return Math.Sqrt(fx * fx + fy * fy);
        }

        var t = (fx * dx + fy * dy) / lenSq;
        t = Math.Max(0, Math.Min(1, t));

        var px = p.X - (a.X + t * dx);
        var py = p.Y - (a.Y + t * dy);

        return Math.Sqrt(px * px + py * py);
    }

    /// <summary>
    /// Evenly strides through each contour's distinct vertices, up to maxPerContour. For example,
    /// 100 vertices with a cap of 28 give a step of 3 and indices 0 to 81.
    /// </summary>
    private static IEnumerable<Point> SampleVertices(IReadOnlyList<IReadOnlyList<Point>> contours, int maxPerContour)
    {
        foreach (var contour in contours)
        {
            if (contour.Count == 0)
            {
                continue;
            }

            var usable = (contour.Count > 1 && Distance(contour[0], contour[^1]) <= Epsilon)
                ? contour.Count - 1
                : contour.Count;

            if (usable <= 0)
            {
                continue;
            }

            var step = Math.Max(1, usable / Math.Max(1, maxPerContour));
            var emitted = 0;

            for (var i = 0; i < usable && emitted < maxPerContour; i += step)
            {
                yield return contour[i];
                emitted++;
            }
        }
    }

    /// <summary>
    /// Box around every point of every run; Rect.Empty when there are no points at all, which
    /// callers test through IsEmpty.
    /// </summary>
    private static Rect ComputeUnionBounds(IReadOnlyList<IReadOnlyList<Point>> contours)
    {
        var found = false;
        double minX = 0;
        double minY = 0;
        double maxX = 0;
        double maxY = 0;

        foreach (var contour in contours)
        {
            foreach (var p in contour)
            {
                if (!found)
                {
                    minX = maxX = p.X;
                    minY = maxY = p.Y;
                    found = true;
                    continue;
                }

                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }
        }

        return found ? new Rect(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY)) : Rect.Empty;
    }

    private static double CollisionArea(DeepNestDocumentKernelVariant692 variant)
    {
        return Math.Max(0, variant.AreaMm2);
    }

    /// <summary>
    /// Shoelace area, positive or negative by orientation. A repeated closing point adds a zero
    /// term, so closed and open rings give the same value.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point> points)
    {
        if (points.Count < 3)
        {
            return 0.0d;
        }

        var area = 0.0d;
        for (var i = 0; i < points.Count; i++)
        {
            var p1 = points[i];
            var p2 = points[(i + 1) % points.Count];
            area += p1.X * p2.Y - p2.X * p1.Y;
        }

        return area * 0.5d;
    }

    /// <summary>
    /// Euclidean distance between boxes, 0 when they touch or overlap. For example, gapX 3 and gapY
    /// 4 give 5.
    /// </summary>
    private static double BoundsGap(Rect a, Rect b)
    {
        var gapX = Math.Max(0, Math.Max(a.Left - b.Right, b.Left - a.Right));
        var gapY = Math.Max(0, Math.Max(a.Top - b.Bottom, b.Top - a.Bottom));
        return Math.Sqrt(gapX * gapX + gapY * gapY);
    }

    /// <summary>
    /// Largest overshoot past the left edge, top edge or strip height; the right side is open and
    /// not measured. For example, a bottom at 305 on a 300 mm strip gives 5.
    /// </summary>
    private static double BoundaryExcursion(Rect bounds, double stripHeightMm)
    {
        if (bounds.IsEmpty)
        {
            return 0.0d;
        }

        var left = Math.Max(0.0d, -bounds.Left);
        var top = Math.Max(0.0d, -bounds.Top);
        var bottom = stripHeightMm > 0 ? Math.Max(0.0d, bounds.Bottom - stripHeightMm) : 0.0d;

        return Math.Max(left, Math.Max(top, bottom));
    }

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double SafeWidth(Rect rect)
    {
        return rect.IsEmpty ? 0 : Math.Max(0, rect.Width);
    }

    private static double SafeHeight(Rect rect)
    {
        return rect.IsEmpty ? 0 : Math.Max(0, rect.Height);
    }

    /// <summary>
    /// Negatives are clamped to zero before rounding to the 0.1 mm grid. For example, 12.34 becomes
    /// 12.3 and -5 becomes 0.
    /// </summary>
    private static double Snap(double value)
    {
        return Math.Round(Math.Max(0.0d, value) / CandidateSnapMm) * CandidateSnapMm;
    }

    /// <summary>
    /// Invariant culture with at most three decimals: 12.3456 becomes "12.346" and 5 becomes "5".
    /// Used both for text and for candidate keys.
    /// </summary>
    private static string F(double value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A blank name becomes "piece", and line breaks become spaces so each label stays on one
    /// report line.
    /// </summary>
    private static string PieceLabel(IsoPiece piece)
    {
        var name = piece.Name ?? string.Empty;
        return string.IsNullOrWhiteSpace(name) ? "piece" : name.Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>
    /// Writes the text report plus the SVG and JSON under one timestamp, so the three files pair
    /// up. It also stores the SVG and JSON paths on the result for the caller's summary.
    /// </summary>
    private static string WriteReport(
        DeepNestDocumentKernelJob692 job,
        DeepNestDocumentKernelResult692 result,
        TimeSpan elapsed)
    {
        var folder = ResolveBenchmarkFolder();
        // Creates the folder if it is missing; I/O failures propagate to the caller's catch.
        Directory.CreateDirectory(folder);

        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, "DeepNestInternalDocumentKernelPreviewReport_PATCH692_" + stamp + ".txt");
        var sb = new StringBuilder();

        sb.AppendLine("PATCH 692 - DeepNest Internal Document-Kernel Promotion Preview Shadow");
        sb.AppendLine("=====================================================");
        sb.AppendLine("Mode: shadow-only / nessun piazzato applicato");
        sb.AppendLine("Created: " + job.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.AppendLine("Source: " + (string.IsNullOrWhiteSpace(job.SourcePath) ? "-" : job.SourcePath));
        sb.AppendLine("Strip: " + F(job.StripUpperBoundMm) + " x " + F(job.StripHeightMm) + " mm");
        sb.AppendLine("Buffer requested: " + F(job.BufferMm) + " mm");
        sb.AppendLine("Pieces: " + job.PieceCount.ToString());
        sb.AppendLine("Prepared variants: " + job.VariantCount.ToString());
        sb.AppendLine("Valid pieces: " + result.ValidPieceCount.ToString());
        sb.AppendLine("Placed: " + result.PlacedCount.ToString() + "/" + result.ValidPieceCount.ToString());
        sb.AppendLine("Unplaced: " + result.Unplaced.Count.ToString());
        sb.AppendLine("Envelope: " + F(result.EnvelopeWidthMm) + " x " + F(result.EnvelopeHeightMm) + " mm");
        sb.AppendLine("Utilization over strip envelope: " + F(result.StripUtilizationPercent) + "%");
        sb.AppendLine("Utilization over actual envelope: " + F(result.EnvelopeUtilizationPercent) + "%");
        sb.AppendLine("Candidates tested: " + result.CandidatesTested.ToString());
        sb.AppendLine("Rejected by height: " + result.RejectedByHeight.ToString());
        sb.AppendLine("Rejected by boundary: " + result.RejectedByBoundary.ToString());
        sb.AppendLine("Rejected by polygon overlap: " + result.RejectedByPolygon.ToString());
        sb.AppendLine("Rejected by buffer: " + result.RejectedByBuffer.ToString());
        sb.AppendLine("Broadphase pair checks: " + result.PairBroadphaseTests.ToString());
        sb.AppendLine("Exact pair checks: " + result.PairExactTests.ToString());
        sb.AppendLine("Final invalid pairs: " + result.FinalInvalidPairs.ToString());
        sb.AppendLine("Final buffer violations: " + result.FinalBufferViolations.ToString());
        sb.AppendLine("Final minimum gap: " + F(result.FinalMinimumGapMm) + " mm");
        sb.AppendLine("Maximum boundary excursion: " + F(result.MaximumBoundaryExcursionMm) + " mm");
        sb.AppendLine("Rotation 180 placements: " + result.Rotation180Count.ToString());
        sb.AppendLine("Final validation timed out: " + (result.FinalTimedOut ? "yes" : "no"));
        sb.AppendLine("Elapsed: " + elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture) + " ms");

        var previewSvgPath = WritePreviewSvg(job, result, stamp, folder);
        var placementsJsonPath = WritePlacementsJson(job, result, stamp, folder);
        result.PreviewSvgPath = previewSvgPath;
        result.PlacementsJsonPath = placementsJsonPath;

        // Same completeness rule as the caller's summary; the two must stay in step or the report
        // and the summary disagree.
        var complete = result.PlacedCount == result.ValidPieceCount &&
                       result.ValidPieceCount == job.PieceCount &&
                       result.Unplaced.Count == 0 &&
                       result.FinalInvalidPairs == 0 &&
                       result.FinalBufferViolations == 0 &&
                       !result.FinalTimedOut &&
                       result.MaximumBoundaryExcursionMm <= Epsilon;

        sb.AppendLine("Complete candidate: " + (complete ? "yes" : "no"));
        sb.AppendLine("Promotion: blocked-shadow-only");
        sb.AppendLine("Preview SVG: " + previewSvgPath);
        sb.AppendLine("Placements JSON: " + placementsJsonPath);
        sb.AppendLine();
        sb.AppendLine("Placed document-kernel-preview shadow pieces");
        sb.AppendLine("---------------------------");

        // Lists are capped so very large layouts keep the report readable; the omitted count is
        // printed after.
        foreach (var placement in result.Placements.Take(MaxDetailedPlacementsInReport))
        {
            sb.AppendLine(
                "#" + placement.Order.ToString(CultureInfo.InvariantCulture) + " " +
                placement.SolverId +
                " rot=" + F(placement.RotationDeg) +
                " x=" + F(placement.X) +
                " y=" + F(placement.Y) +
                " bbox=(" + F(placement.Bounds.Left) + "," + F(placement.Bounds.Top) + ")-(" +
                F(placement.Bounds.Right) + "," + F(placement.Bounds.Bottom) + ")" +
                " area=" + F(placement.AreaMm2));
        }

        if (result.Placements.Count > MaxDetailedPlacementsInReport)
        {
            sb.AppendLine("... altri piazzamenti omessi: " + (result.Placements.Count - MaxDetailedPlacementsInReport).ToString());
        }

        sb.AppendLine();
        sb.AppendLine("Unplaced document-kernel-preview shadow pieces");
        sb.AppendLine("-----------------------------");

        foreach (var u in result.Unplaced.Take(MaxDetailedUnplacedInReport))
        {
            sb.AppendLine(u.SolverId + " reason=" + u.Reason);
        }

        if (result.Unplaced.Count > MaxDetailedUnplacedInReport)
        {
            sb.AppendLine("... altri non piazzati omessi: " + (result.Unplaced.Count - MaxDetailedUnplacedInReport).ToString());
        }

        sb.AppendLine();
        sb.AppendLine("Problems / rejected examples");
        sb.AppendLine("----------------------------");
        foreach (var p in result.Problems.Take(MaxDetailedProblemsInReport))
        {
            sb.AppendLine(p);
        }

        if (result.Problems.Count == 0)
        {
            sb.AppendLine("-");
        }

        sb.AppendLine();
        sb.AppendLine("Interpretazione");
        sb.AppendLine("---------------");
        sb.AppendLine("Questo layout resta shadow-only/document-kernel-preview diagnostico, ma usa gia' contorni materiali preparati, crossing, containment e distanza segmenti.");
        sb.AppendLine("Non e' ancora un NFP completo: il buffer e' verificato come distanza minima tra contorni, non come offset polygon robusto.");
        sb.AppendLine("La PATCH 692 prepara la promozione controllata ma non applica ancora nulla: produce un SVG preview e un JSON piazzamenti per la prossima transazione documento.");

        sb.AppendLine();
        sb.AppendLine("Next step");
        sb.AppendLine("---------");
        sb.AppendLine("PATCH 691: usare il JSON piazzamenti 692 per una preview documento transazionale/non produttiva, poi validare con la stessa post-document validation usata per DeepNest esterno.");

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    private static string WritePreviewSvg(
        DeepNestDocumentKernelJob692 job,
        DeepNestDocumentKernelResult692 result,
        string timestamp,
        string folder)
    {
        var path = Path.Combine(folder, "DeepNestInternalDocumentKernelPreview_PATCH692_" + timestamp + ".svg");

        // The canvas grows to the envelope if pieces run past the strip bound; the viewBox equals
        // the millimetre size, so one user unit is 1 mm.
        var width = Math.Max(job.StripUpperBoundMm, result.EnvelopeWidthMm);
        var height = Math.Max(job.StripHeightMm, result.EnvelopeHeightMm);

        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + F(width) + "mm\" height=\"" + F(height) + "mm\" viewBox=\"0 0 " + F(width) + " " + F(height) + "\">");
        sb.AppendLine("  <metadata>PATCH 692 DeepNest internal shadow preview - not applied to document</metadata>");
        // Outline of the strip height over the full canvas width.
        sb.AppendLine("  <rect x=\"0\" y=\"0\" width=\"" + F(width) + "\" height=\"" + F(job.StripHeightMm) + "\" fill=\"none\" stroke=\"#999\" stroke-width=\"1\"/>");

        foreach (var placement in result.Placements)
        {
            // The group id is escaped because piece names are free text.
            sb.AppendLine("  <g id=\"" + XmlEscape(placement.SolverId) + "\" data-rot=\"" + F(placement.RotationDeg) + "\">");
            foreach (var contour in placement.MaterialContours)
            {
                var d = SvgPathData(contour);
                if (string.IsNullOrWhiteSpace(d))
                {
                    continue;
                }

                sb.AppendLine("    <path d=\"" + d + "\" fill=\"none\" stroke=\"black\" stroke-width=\"0.35\"/>");
            }
            sb.AppendLine("  </g>");
        }

        sb.AppendLine("</svg>");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    private static string WritePlacementsJson(
        DeepNestDocumentKernelJob692 job,
        DeepNestDocumentKernelResult692 result,
        string timestamp,
        string folder)
    {
        var path = Path.Combine(folder, "DeepNestInternalDocumentPlacements_PATCH692_" + timestamp + ".json");
        var sb = new StringBuilder();

        // JSON is assembled by hand; numbers use F so decimals always use a dot, and string fields
        // pass through JsonEscape.
        sb.AppendLine("{");
        sb.AppendLine("  \"schema\": \"PriveVia.DeepNestInternalDocumentKernelPlacements.v1\",");
        sb.AppendLine("  \"patch\": 692,");
        sb.AppendLine("  \"mode\": \"shadow-only-document-kernel-preview\",");
        sb.AppendLine("  \"created\": \"" + JsonEscape(job.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)) + "\",");
        sb.AppendLine("  \"pieceCount\": " + job.PieceCount.ToString() + ",");
        sb.AppendLine("  \"validPieceCount\": " + result.ValidPieceCount.ToString() + ",");
        sb.AppendLine("  \"placedCount\": " + result.PlacedCount.ToString() + ",");
        sb.AppendLine("  \"unplacedCount\": " + result.Unplaced.Count.ToString() + ",");
        sb.AppendLine("  \"stripHeightMm\": " + F(job.StripHeightMm) + ",");
        sb.AppendLine("  \"bufferMm\": " + F(job.BufferMm) + ",");
        sb.AppendLine("  \"envelopeWidthMm\": " + F(result.EnvelopeWidthMm) + ",");
        sb.AppendLine("  \"envelopeHeightMm\": " + F(result.EnvelopeHeightMm) + ",");
        sb.AppendLine("  \"finalInvalidPairs\": " + result.FinalInvalidPairs.ToString() + ",");
        sb.AppendLine("  \"finalBufferViolations\": " + result.FinalBufferViolations.ToString() + ",");
        sb.AppendLine("  \"promotion\": \"blocked-shadow-only\",");
        sb.AppendLine("  \"placements\": [");

        for (var i = 0; i < result.Placements.Count; i++)
        {
            var p = result.Placements[i];
            sb.Append("    { ");
            sb.Append("\"order\": " + p.Order.ToString() + ", ");
            sb.Append("\"id\": \"" + JsonEscape(p.SolverId) + "\", ");
            sb.Append("\"name\": \"" + JsonEscape(p.SourceName) + "\", ");
            sb.Append("\"rotationDeg\": " + F(p.RotationDeg) + ", ");
            sb.Append("\"x\": " + F(p.X) + ", ");
            sb.Append("\"y\": " + F(p.Y) + ", ");
            sb.Append("\"offsetX\": " + F(p.OffsetX) + ", ");
            sb.Append("\"offsetY\": " + F(p.OffsetY) + ", ");
            sb.Append("\"bbox\": { ");
            sb.Append("\"left\": " + F(p.Bounds.Left) + ", ");
            sb.Append("\"top\": " + F(p.Bounds.Top) + ", ");
            sb.Append("\"right\": " + F(p.Bounds.Right) + ", ");
            sb.Append("\"bottom\": " + F(p.Bounds.Bottom) + " ");
            sb.Append("} }");
            // No comma after the last element, so the array stays valid JSON.
            sb.AppendLine(i == result.Placements.Count - 1 ? string.Empty : ",");
        }

        sb.AppendLine("  ]");
        sb.AppendLine("}");

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Closed path over the distinct vertices; rings with fewer than three return an empty string,
    /// and the caller skips them.
    /// </summary>
    private static string SvgPathData(IReadOnlyList<Point> contour)
    {
        var count = SegmentVertexCount(contour);
        if (count < 3)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.Append("M ");
        sb.Append(F(contour[0].X));
        sb.Append(' ');
        sb.Append(F(contour[0].Y));

        for (var i = 1; i < count; i++)
        {
            sb.Append(" L ");
            sb.Append(F(contour[i].X));
            sb.Append(' ');
            sb.Append(F(contour[i].Y));
        }

        sb.Append(" Z");
        return sb.ToString();
    }

    private static string XmlEscape(string value)
    {
        // The ampersand is replaced first, so the entities produced by later replacements are not
        // escaped a second time.
        return (value ?? string.Empty)
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");
    }

    private static string JsonEscape(string value)
    {
        // Handles backslash and quote, and turns line breaks into spaces; other control characters
        // pass through unchanged.
        return (value ?? string.Empty)
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", " ")
            .Replace("\n", " ");
    }

    private static string ResolveBenchmarkFolder()
    {
        // Falls back to the application directory when no Documents folder is reported.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(docs))
        {
            docs = AppContext.BaseDirectory;
        }

        return Path.Combine(docs, "PriveVia", "NestingBenchmarks");
    }
}
