/*
 * Computes a trial layout of a document's pieces and reports on it, reading the document but never
 * writing placements back to it. The entry method filters the inputs and builds a job, then calls
 * two phases in a fixed order. The placement phase fills a shared result object: for each piece in
 * turn it takes the lowest-scoring candidate position that passes the checks. The final phase then
 * re-checks every pair of placed contours and adds its counters to that same result. After both
 * phases a plain-text report is written under the user's Documents folder, and a one-line summary
 * is returned. One stopwatch runs through the whole call, so time spent placing counts against the
 * final-phase time limit as well.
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
    /// PATCH 688
    /// DeepNest-inspired internal polygon placement, shadow-only.
    ///
    /// Places each variant polygon against already placed material polygons using
    /// bottom-left candidate positions. Final validation checks all actual placed
    /// contours pairwise.
    /// </summary>
    internal static class DeepNestInternalShadowValidationEngine688
    {
        /// <summary>
        /// Shared tolerance in millimetres or degrees: used to match rotations, compare against
        /// strip edges and buffers, and detect a contour whose last point repeats its first.
        /// </summary>
        private const double Epsilon = 0.001;
        /// <summary>
        /// Grid step for candidate coordinates: Snap rounds to multiples of 0.1 mm, so 12.34
        /// becomes 12.3 and 12.37 becomes 12.4.
        /// </summary>
        private const double CandidateSnapMm = 0.1;
        /// <summary>
        /// Maximum number of distinct X and Y values kept per axis; the full grid of X and Y values
        /// can hold up to 56 × 56 = 3136 points.
        /// </summary>
        private const int MaxCandidateAxisValues = 56;
        /// <summary>
        /// Cap on candidate positions for one variant: AddCandidate stops accepting new points once
        /// this many are stored, so later candidate families may be cut off.
        /// </summary>
        private const int MaxCandidatesPerPiece = 6000;
        /// <summary>
        /// Caps how many vertices per contour are used when aligning a vertex of the moving piece
        /// with a vertex of a placed piece.
        /// </summary>
        private const int MaxVertexSamplesPerContour = 24;
        /// <summary>
        /// Caps on report detail. The problems cap is shared by the placement and final phases
        /// because both write into one list.
        /// </summary>
        private const int MaxDetailedPlacementsInReport = 180;
        private const int MaxDetailedUnplacedInReport = 120;
        private const int MaxDetailedProblemsInReport = 120;
        /// <summary>
        /// Number of rightmost placed pieces whose vertices are used for vertex-to-vertex
        /// candidates.
        /// </summary>
        private const int FrontierPlacementSampleCount = 56;
        /// <summary>
        /// When an axis has too many values, up to this many of the smallest values are kept.
        /// </summary>
        private const int AxisFrontBackSampleCount = 28;
        /// <summary>
        /// Soft limit for the placement phase. It is checked only after a piece has been placed,
        /// and only once at least a third of the pieces are placed.
        /// </summary>
        private const double ShadowTimeboxSeconds = 28.0;
        /// <summary>
        /// Limit for the final pair check. It is measured from the start of the whole call, so a
        /// long placement phase leaves less time for the final check.
        /// </summary>
        private const double FinalValidationTimeboxSeconds = 34.0;

        /// <summary>
        /// Runs the whole trial: it filters the inputs, places pieces, re-checks the layout, writes
        /// the report and returns one summary line. Early-exit reasons and any exception become
        /// returned text, so callers always get a string and never an exception. A positive
        /// stripUpperBoundMm or stripHeightMm overrides the size taken from the document, and a
        /// negative bufferMm is treated as zero.
        /// </summary>
        internal static string BuildPatch688PolygonShadowValidation(
            IsoDocument document,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<PreparedPolygon> preparedVariants,
            double stripUpperBoundMm,
            double stripHeightMm,
            double bufferMm)
        {
            // Started before any work so that both time limits and the elapsed time in the report
            // cover input filtering too.
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                // A null list is treated as empty and null entries are dropped, so a list holding
                // only nulls exits with the no-pieces reason.
                List<IsoPiece> validatedPieces = (pieces ?? new List<IsoPiece>()).Where(p => p != null).ToList() ?? new List<IsoPiece>();
                if (document == null)
                    return "PATCH 688 DEEPNEST INTERNAL MICRO-BEAM SHADOW: attempted=no, reason=documento-nullo.";
                if (validatedPieces.Count == 0)
                    return "PATCH 688 DEEPNEST INTERNAL MICRO-BEAM SHADOW: attempted=no, reason=nessun-pezzo.";

                // Keeps only valid variants that have collision contours and a rotation of 0 or
                // 180 within Epsilon. For example, 90 is dropped, and -180 is also dropped because
                // neither |−180| nor |−180 − 180| is within 0.001.
                List<PreparedPolygon> validatedVariants = (preparedVariants ?? new List<PreparedPolygon>())
                    .Where(v => v != null &&
                                v.IsValid &&
                                v.CollisionContours.Count > 0 &&
                                (Math.Abs(v.RotationDeg) <= Epsilon || Math.Abs(v.RotationDeg - 180.0) <= Epsilon))
                    .ToList() ?? new List<PreparedPolygon>();

                if (validatedVariants.Count == 0)
                    return "PATCH 688 DEEPNEST INTERNAL MICRO-BEAM SHADOW: attempted=no, reason=nessuna-variante-preparata-valida.";

                // Width comes from the placement area when it is positive, otherwise from the
                // document; it is used only as a fallback for StripUpperBoundMm. Height is the
                // larger of the document height and the placement-area height.
                double stripWidth = document.PlacementArea?.WidthMm > 0.0 ? document.PlacementArea!.WidthMm : document.Width;
                double stripHeight = Math.Max(document.Height, document.PlacementArea?.HeightMm > 0.0 ? document.PlacementArea!.HeightMm : 0.0);

                // The job holds the resolved limits. Only StripHeightMm and BufferMm affect
                // placement; the strip upper bound appears only in the report.
                DeepNestPolygonShadowJob688 job = new DeepNestPolygonShadowJob688
                {
                    CreatedAt = DateTime.Now,
                    SourcePath = document.SourcePath ?? string.Empty,
                    StripUpperBoundMm = stripUpperBoundMm > 0.0 ? stripUpperBoundMm : stripWidth,
                    StripHeightMm = stripHeightMm > 0.0 ? stripHeightMm : stripHeight,
                    BufferMm = Math.Max(0.0, bufferMm),
                    PieceCount = validatedPieces.Count,
                    VariantCount = validatedVariants.Count
                };

                // The order is required: ValidateFinalLayout reads the placements and accumulates
                // into the result that this call creates.
                DeepNestPolygonShadowResult688 result = BuildPolygonShadowPlacement(job, validatedPieces, validatedVariants, clock);
                ValidateFinalLayout(job, result, clock);

                // The report is written before the summary is built, so an I/O failure turns the
                // whole call into the failure line even though placement finished.
                string reportPath = WriteReport(job, result, clock.Elapsed);
                // The ready label needs every valid piece placed, no hard-overlap pair and no
                // final-check timeout. Buffer violations found in the final check do not affect
                // this choice.
                string next = result.PlacedCount == result.ValidPieceCount && result.FinalInvalidPairs == 0 && !result.FinalTimedOut
                    ? "ready-for-nfp-lite-beam-promotion"
                    : result.PlacedCount > 0
                        ? "needs-beam-candidate-expansion"
                        : "placement-seed-beam-check-required";

                return "PATCH 688 DEEPNEST INTERNAL MICRO-BEAM SHADOW: attempted=si, mode=shadow-only-micro-beam, " +
                       $"pieces={result.ValidPieceCount}/{job.PieceCount}, variants={job.VariantCount}, " +
                       $"placed={result.PlacedCount}/{result.ValidPieceCount}, unplaced={result.Unplaced.Count}, " +
                       $"rot180={result.Rotation180Count}, candidates={result.CandidatesTested}, " +
                       $"rejected-height={result.RejectedByHeight}, rejected-boundary={result.RejectedByBoundary}, " +
                       $"rejected-polygon={result.RejectedByPolygon}, rejected-buffer={result.RejectedByBuffer}, " +
                       $"broadphase={result.PairBroadphaseTests}, exact-tests={result.PairExactTests}, " +
                       $"final-invalid={result.FinalInvalidPairs}, min-gap={F(result.FinalMinimumGapMm)}mm, " +
                       $"envelope={F(result.EnvelopeWidthMm)}x{F(result.EnvelopeHeightMm)}mm, " +
                       $"utilization-strip={F(result.StripUtilizationPercent)}%, next={next}, report={reportPath}.";
            }
            catch (Exception ex)
            {
                // Only the exception message is returned; no stack trace or report path is
                // included.
                return "PATCH 688 DEEPNEST INTERNAL MICRO-BEAM SHADOW: attempted=si, failed=si, reason=" + ex.Message;
            }
        }

        /// <summary>
        /// Places pieces greedily, one at a time, without backtracking. For each piece, every
        /// variant is tried at every generated candidate position. A candidate must stay within the
        /// strip height and the left edge, must not overlap placed contours, and must respect the
        /// buffer. Among the survivors, the lowest score is placed. Pieces with no surviving
        /// candidate are recorded as unplaced, and the loop may stop early on the time limit.
        /// </summary>
        private static DeepNestPolygonShadowResult688 BuildPolygonShadowPlacement(
            DeepNestPolygonShadowJob688 job,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<PreparedPolygon> variants,
            Stopwatch watch)
        {
            DeepNestPolygonShadowResult688 result = new DeepNestPolygonShadowResult688();

            // Within a piece, variants are sorted rotation 0 before 180, then smaller longest side
            // first. This order decides exact score ties, because only a strictly lower score
            // replaces the best so far.
            Dictionary<IsoPiece, List<PreparedPolygon>> variantsByPiece = variants
                .GroupBy(v => v.Piece)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(v => Math.Abs(v.RotationDeg))
                          .ThenBy(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds)))
                          .ToList());

            // Pieces without any surviving variant are dropped here and are not listed as
            // unplaced. Larger pieces go first: by longest side of any variant, then by area, then
            // by name ignoring case.
            List<IsoPiece> orderedPieces = pieces
                .Where(p => variantsByPiece.ContainsKey(p))
                .OrderByDescending(p => variantsByPiece[p].Max(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds))))
                .ThenByDescending(p => variantsByPiece[p].Max(v => CollisionArea(v)))
                .ThenBy(p => p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<IsoPiece>();

            // Counts only pieces that have variants, so it can be lower than job.PieceCount.
            result.ValidPieceCount = orderedPieces.Count;

            foreach (IsoPiece piece in orderedPieces)
            {
                DeepNestPolygonShadowCandidate688? bestCandidate = null;
                foreach (PreparedPolygon variant in variantsByPiece[piece])
                {
                    // Candidates are rebuilt for every variant from the current placements, so
                    // each new piece sees every piece placed before it.
                    foreach (Point candidatePoint in BuildCandidatePositions(result.Placements, variant, job.BufferMm))
                    {
                        result.CandidatesTested++;
                        double x = Snap(candidatePoint.X);
                        double y = Snap(candidatePoint.Y);
                        if (x < -Epsilon || y < -Epsilon)
                        {
                            result.RejectedByBoundary++;
                            continue;
                        }

                        // The contours are first shifted so their bounding box starts at the
                        // origin, then moved by (x, y), so bounds.Left and bounds.Top land on x
                        // and y.
                        IReadOnlyList<IReadOnlyList<Point>> transformedMaterial = TransformMaterialContours(variant, x, y);
                        Rect bounds = ComputeUnionBounds(transformedMaterial);
                        // This happens when the variant has no contour with at least three points.
                        if (bounds.IsEmpty)
                        {
                            result.RejectedByPolygon++;
                            continue;
                        }

                        // Only the vertical extent is checked against the strip. Horizontally only
                        // the left edge is checked below, so the layout may grow to the right
                        // without limit.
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

                        // Returns at the first placed piece that overlaps or breaks the buffer, so
                        // the reported pair is just the first one hit.
                        DeepNestPolygonShadowCollision688 collision = ValidateAgainstPlaced(transformedMaterial, bounds, result.Placements, job.BufferMm, result);
                        if (collision.HasHardOverlap)
                        {
                            result.RejectedByPolygon++;
                            // Only overlap rejections are logged; boundary, height and buffer
                            // rejections only increase their counters.
                            if (result.Problems.Count < MaxDetailedProblemsInReport)
                                result.Problems.Add($"candidate {PieceLabel(piece)} rot={F(variant.RotationDeg)} x={F(x)} y={F(y)} rejected=overlap pair={collision.PairLabel} reason={collision.Reason}");
                            continue;
                        }

                        if (collision.BufferViolation)
                        {
                            result.RejectedByBuffer++;
                            continue;
                        }

                        // The score sorts by envelope width, then envelope height, then how high
                        // the piece sits, then x. Example: 0.1 mm of extra envelope width adds
                        // 100,000, the same as 100 mm of extra envelope height. Top is weighted
                        // ×50 against bottom, so between equal envelopes a piece higher up wins.
                        double envelopeWidth = Math.Max(result.EnvelopeWidthMm, bounds.Right);
                        double envelopeHeight = Math.Max(result.EnvelopeHeightMm, bounds.Bottom);
                        double topPenalty = bounds.Top * 50.0 + bounds.Bottom;
                        // Adds 0.001 so that a 180-degree variant loses only a near-exact tie
                        // against rotation 0.
                        double rotationPenalty = Math.Abs(variant.RotationDeg - 180.0) <= Epsilon ? Epsilon : 0.0;
                        double score = envelopeWidth * 1_000_000.0 + envelopeHeight * 1000.0 + topPenalty + x * 0.01 + rotationPenalty;

                        var candidate = new DeepNestPolygonShadowCandidate688
                        {
                            Piece = piece,
                            Variant = variant,
                            X = x,
                            Y = y,
                            MaterialContours = transformedMaterial,
                            Bounds = bounds,
                            EnvelopeWidthMm = envelopeWidth,
                            EnvelopeHeightMm = envelopeHeight,
                            MinimumGapMm = collision.MinimumGapMm,
                            Score = score
                        };

                        // A strict comparison keeps the first candidate found when scores are
                        // equal.
                        if (bestCandidate == null || candidate.Score < bestCandidate.Score)
                            bestCandidate = candidate;
                    }
                }

                if (bestCandidate == null)
                {
                    result.Unplaced.Add(new DeepNestPolygonShadowUnplaced688
                    {
                        SolverId = PieceLabel(piece),
                        SourceName = piece.Name ?? string.Empty,
                        Reason = "nessun-candidato-polygon-shadow-valido"
                    });
                    continue;
                }

                DeepNestPolygonShadowCandidate688 selected = bestCandidate;

                // Order is 1-based and follows placement sequence. The area comes from the
                // untransformed variant, which is the same because moving a shape does not change
                // its area.
                DeepNestPolygonShadowPlacement688 placement = new DeepNestPolygonShadowPlacement688
                {
                    Order = result.Placements.Count + 1,
                    Piece = piece,
                    SolverId = PieceLabel(piece),
                    SourceName = piece.Name ?? string.Empty,
                    RotationDeg = selected.Variant.RotationDeg,
                    X = selected.X,
                    Y = selected.Y,
                    Bounds = selected.Bounds,
                    MaterialContours = selected.MaterialContours,
                    AreaMm2 = CollisionArea(selected.Variant)
                };

                result.Placements.Add(placement);
                result.TotalPlacedAreaMm2 += placement.AreaMm2;
                // The envelope grows only; it is the right-most and bottom-most extent of all
                // placements so far.
                result.EnvelopeWidthMm = Math.Max(result.EnvelopeWidthMm, placement.Bounds.Right);
                result.EnvelopeHeightMm = Math.Max(result.EnvelopeHeightMm, placement.Bounds.Bottom);
                if (Math.Abs(placement.RotationDeg - 180.0) <= Epsilon)
                    result.Rotation180Count++;

                // Example: with 30 ordered pieces the early stop can happen only once 10 are
                // placed, even if the time is already past 28 s.
                if (watch.Elapsed.TotalSeconds > ShadowTimeboxSeconds && result.Placements.Count >= Math.Max(1, orderedPieces.Count / 3))
                {
                    // Every ordered piece not yet placed (matched by reference), and whose name is
                    // not already among the unplaced entries, is listed as stopped by the time
                    // limit.
                    foreach (IsoPiece remaining in orderedPieces.Where(p => !result.Placements.Any(x => ReferenceEquals(x.Piece, p))).Where(p => !result.Unplaced.Any(u => u.SourceName == (p.Name ?? string.Empty))))
                    {
                        result.Unplaced.Add(new DeepNestPolygonShadowUnplaced688
                        {
                            SolverId = PieceLabel(remaining),
                            SourceName = remaining.Name ?? string.Empty,
                            Reason = "timebox-diagnostica-micro-beam-shadow"
                        });
                    }
                    break;
                }
            }

            result.PlacedCount = result.Placements.Count;
            // Measures against the full strip height up to the envelope width. Example: 60,000 mm²
            // placed, envelope width 400 mm, strip height 300 mm gives 60000 / 120000 × 100 = 50%.
            result.StripUtilizationPercent = result.EnvelopeWidthMm > Epsilon && job.StripHeightMm > Epsilon
                ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * job.StripHeightMm) * 100.0
                : 0.0;
            // The same ratio over the actual envelope height, so it is equal to or higher than the
            // strip figure when pieces stay within the strip height.
            result.EnvelopeUtilizationPercent = result.EnvelopeWidthMm > Epsilon && result.EnvelopeHeightMm > Epsilon
                ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * result.EnvelopeHeightMm) * 100.0
                : 0.0;

            return result;
        }

        /// <summary>
        /// Generates snapped, de-duplicated candidate positions for the top-left corner of the
        /// variant's normalized bounding box. The families, in order of insertion, are: the origin;
        /// the edges of placed pieces, with and without buffer, combined into a grid; positions
        /// that put a vertex of the moving piece onto a sampled vertex of a frontier piece; and a
        /// coarse grid to the right of the layout. Families inserted after the 6000 cap is reached
        /// are lost.
        /// </summary>
        private static IEnumerable<Point> BuildCandidatePositions(
            IReadOnlyList<DeepNestPolygonShadowPlacement688> placed,
            PreparedPolygon variant,
            double bufferMm)
        {
            // Keys are built from the invariant-culture text of snapped values, so the same
            // position reached by different arithmetic is stored once.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<Point> candidates = new List<Point>();

            SortedSet<double> axisY = new SortedSet<double>();

            Action<double, double> add = (x, y) => AddCandidate(candidates, seen, x, y);

            // Used only when the normalized contours give no bounds.
            double rawWidth = variant.CollisionBounds.IsEmpty ? 0.0 : variant.CollisionBounds.Width;
            double rawHeight = variant.CollisionBounds.IsEmpty ? 0.0 : variant.CollisionBounds.Height;
            IReadOnlyList<IReadOnlyList<Point>> normalizedForAxis = NormalizeMaterialContours(variant);
            Rect normalizedAxisBounds = ComputeUnionBounds(normalizedForAxis);
            double width = normalizedAxisBounds.IsEmpty ? rawWidth : normalizedAxisBounds.Width;
            double height = normalizedAxisBounds.IsEmpty ? rawHeight : normalizedAxisBounds.Height;

            // The origin is always first; with nothing placed it is the only candidate, so the
            // first piece goes to (0,0) or is left unplaced.
            add(0.0, 0.0);
            if (placed.Count == 0)
                return candidates;

            double maxRight = placed.Max(p => p.Bounds.Right);
            double maxBottom = placed.Max(p => p.Bounds.Bottom);

            SortedSet<double> axisX = new SortedSet<double>();

            axisX.Add(0.0);
            axisY.Add(0.0);

            // Each placed piece adds four values per axis: its near edge, its far edge plus
            // buffer, far edge minus the moving piece's size (to align far edges), and near edge
            // minus size minus buffer. Example on X: a placed piece spanning 0–200, a moving width
            // of 150 and a buffer of 5 give 0, 205, 50 and 0 (−155 clamped to 0).
            foreach (DeepNestPolygonShadowPlacement688 p in placed)
            {
                axisX.Add(Snap(p.Bounds.Left));
                axisX.Add(Snap(p.Bounds.Right + bufferMm));
                axisX.Add(Snap(Math.Max(0.0, p.Bounds.Right - width)));
                axisX.Add(Snap(Math.Max(0.0, p.Bounds.Left - width - bufferMm)));
                axisY.Add(Snap(p.Bounds.Top));
                axisY.Add(Snap(p.Bounds.Bottom + bufferMm));
                axisY.Add(Snap(Math.Max(0.0, p.Bounds.Bottom - height)));
                axisY.Add(Snap(Math.Max(0.0, p.Bounds.Top - height - bufferMm)));
            }

            // Edges of the whole layout, so the moving piece can sit just past it or be aligned
            // with its far side.
            axisX.Add(Snap(maxRight + bufferMm));
            axisX.Add(Snap(Math.Max(0.0, maxRight - width)));
            axisY.Add(Snap(maxBottom + bufferMm));
            axisY.Add(Snap(Math.Max(0.0, maxBottom - height)));

            // Long axes keep only their smallest and largest values, which limits the grid below
            // to at most 56 × 56 points.
            List<double> xs = SelectAxisValues(axisX, MaxCandidateAxisValues).ToList() ?? new List<double>();
            List<double> ys = SelectAxisValues(axisY, MaxCandidateAxisValues).ToList() ?? new List<double>();

            // A column just right of the whole layout, tried at every kept Y.
            add(maxRight + bufferMm, 0.0);
            foreach (double y in ys)
            {
                add(maxRight + bufferMm, y);
            }

            foreach (double x in xs)
            {
                add(x, 0.0);
            }

            // The full cross product of kept X and Y values; most candidates usually come from
            // here.
            foreach (double x in xs)
            {
                foreach (double y in ys)
                    add(x, y);
            }

            // Sampled from the normalized contours, so each vertex is an offset from the
            // bounding-box corner and can be subtracted directly.
            List<Point> movingVertices = SampleVertices(normalizedForAxis, MaxVertexSamplesPerContour).ToList();

            if (movingVertices.Count == 0)
                return candidates;

            // Small shifts around each vertex alignment: the buffer on either side when a buffer
            // is set, plus one snap step either way.
            double[] offsets = bufferMm > Epsilon
                ? new[] { 0.0, bufferMm, -bufferMm, CandidateSnapMm, -CandidateSnapMm }
                : new[] { 0.0, CandidateSnapMm, -CandidateSnapMm };

            // Rightmost pieces first, because only the first 56 are used and new pieces are most
            // likely to go near the right edge of the layout.
            IEnumerable<DeepNestPolygonShadowPlacement688> frontier = placed
                .OrderByDescending(p => p.Bounds.Right);

            foreach (DeepNestPolygonShadowPlacement688 reference in frontier.Take(FrontierPlacementSampleCount))
            {
                foreach (Point refVertex in SampleVertices(reference.MaterialContours, MaxVertexSamplesPerContour).ToList())
                {
                    foreach (Point moving in movingVertices)
                    {
                        foreach (double offset in offsets)
                        {
                            // Puts the moving vertex onto the reference vertex, shifted along one
                            // axis. Example: reference vertex (200, 50), moving vertex (0, 30),
                            // offset 5 gives (205, 20) and (200, 25).
                            add(refVertex.X - moving.X + offset, refVertex.Y - moving.Y);
                            add(refVertex.X - moving.X, refVertex.Y - moving.Y + offset);
                        }
                    }
                }
            }

            // The step is at least 80 mm, or 35% of the piece size if larger. Example: width 300
            // gives a step of 105. Eight columns of nine rows add up to 72 points past the layout.
            double localXStep = Math.Max(CandidateSnapMm, Math.Max(80.0, width * 0.35));
            double localYStep = Math.Max(CandidateSnapMm, Math.Max(80.0, height * 0.35));
            double localStart = maxRight + bufferMm;
            for (int n = 0; n < 8; n++)
            {
                double localX = localStart + n * localXStep;
                add(localX, 0.0);
                for (int yn = 1; yn <= 8; yn++)
                {
                    add(localX, yn * localYStep);
                }
            }

            // Orders candidates by X then Y so that evaluation goes left to right. Take only
            // re-trims, because AddCandidate already stopped at the cap.
            return candidates
                .OrderBy(p => p.X)
                .ThenBy(p => p.Y)
                .Take(MaxCandidatesPerPiece)
                .ToList() ?? new List<Point>();
        }

        /// <summary>
        /// Snaps, drops negatives, removes duplicates and sorts. If more than maxCount values
        /// remain, only the smallest and largest are kept and the middle is dropped.
        /// </summary>
        private static IEnumerable<double> SelectAxisValues(IEnumerable<double> rawValues, int maxCount)
        {
            List<double> values = (rawValues ?? Enumerable.Empty<double>())
                .Select(Snap)
                .Where(v => v >= -Epsilon)
                .Distinct()
                .OrderBy(v => v)
                .ToList() ?? new List<double>();

            // Short axes are returned whole, still sorted ascending.
            if (values.Count <= maxCount)
                return values;

            // Keep only the front and back ends of the sorted axis values.
            int frontCount = Math.Min(AxisFrontBackSampleCount, Math.Max(1, maxCount / 2));
            // Example: 100 values with maxCount 56 give frontCount = min(28, 28) = 28 and
            // backCount = 28, so the 28 smallest and 28 largest values are kept.
            int backCount = Math.Max(1, maxCount - frontCount);
            SortedSet<double> selected = new SortedSet<double>();
            foreach (double v in values.Take(frontCount)) selected.Add(v);
            foreach (double v in values.Skip(Math.Max(0, values.Count - backCount))) selected.Add(v);

            return selected;
        }

        /// <summary>
        /// Tests a candidate against every placed piece. A bounding-box gap larger than the buffer
        /// skips the exact test. Otherwise contour-level checks run, and the first hard overlap or
        /// buffer violation ends the loop. The broadphase and exact-test counters are kept in the
        /// shared result.
        /// </summary>
        private static DeepNestPolygonShadowCollision688 ValidateAgainstPlaced(
            IReadOnlyList<IReadOnlyList<Point>> material,
            Rect bounds,
            IReadOnlyList<DeepNestPolygonShadowPlacement688> placed,
            double bufferMm,
            DeepNestPolygonShadowResult688 result)
        {
            // The infinity and MaxValue start values are both reset to zero at the end, so with no
            // neighbours the reported gap is 0, not a huge number.
            DeepNestPolygonShadowCollision688 collision = new DeepNestPolygonShadowCollision688
            {
                MinimumGapMm = placed.Count == 0 ? double.PositiveInfinity : double.MaxValue
            };

            foreach (DeepNestPolygonShadowPlacement688 other in placed)
            {
                double boundsGap = BoundsGap(bounds, other.Bounds);
                // Bounding-box gaps of far-away pieces also lower the minimum, so the value is a
                // lower bound mixed from box and contour distances.
                collision.MinimumGapMm = Math.Min(collision.MinimumGapMm, boundsGap);
                result.PairBroadphaseTests++;

                // With a zero buffer, boxes that touch or overlap (gap 0) still get the exact
                // test.
                if (ShouldSkipExactPair(boundsGap, bufferMm))
                    continue;

                result.PairExactTests++;
                DeepNestPolygonPairCheck688 pair = ValidateMaterialPair(material, other.MaterialContours, bufferMm);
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
        /// Checks every unordered pair of placements, with n(n−1)/2 exact-or-skipped tests, and
        /// records how far each bounding box goes outside the strip. Overlaps and buffer violations
        /// are counted separately. The timeout check sits inside the inner loop and returns at
        /// once, leaving the counters as they are at that moment.
        /// </summary>
        private static void ValidateFinalLayout(
            DeepNestPolygonShadowJob688 job,
            DeepNestPolygonShadowResult688 result,
            Stopwatch watch)
        {
            result.FinalInvalidPairs = 0;
            result.FinalBufferViolations = 0;
            // With zero or one placement there is no pair, so the gap is set to 0.
            result.FinalMinimumGapMm = result.Placements.Count > 1 ? double.MaxValue : 0.0;

            for (int i = 0; i < result.Placements.Count; i++)
            {
                DeepNestPolygonShadowPlacement688 a = result.Placements[i];
                // Computed once per placement as the outer loop reaches it, so a timeout leaves
                // later placements unmeasured.
                result.MaximumBoundaryExcursionMm = Math.Max(result.MaximumBoundaryExcursionMm, BoundaryExcursion(a.Bounds, job.StripHeightMm));

                for (int j = i + 1; j < result.Placements.Count; j++)
                {
                    if (watch.Elapsed.TotalSeconds > FinalValidationTimeboxSeconds)
                    {
                        result.FinalTimedOut = true;
                        return;
                    }

                    DeepNestPolygonShadowPlacement688 b = result.Placements[j];
                    double boundsGap = BoundsGap(a.Bounds, b.Bounds);
                    result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, boundsGap);
                    if (ShouldSkipExactPair(boundsGap, job.BufferMm))
                        continue;
                    DeepNestPolygonPairCheck688 pair = ValidateMaterialPair(a.MaterialContours, b.MaterialContours, job.BufferMm);
                    result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, pair.MinimumGapMm);
                    // An else-if is used, so one pair counts either as an overlap or as a buffer
                    // violation, never both.
                    if (pair.HasHardOverlap)
                    {
                        result.FinalInvalidPairs++;
                        // If the placement phase already filled the problem list, final-phase
                        // problems are counted but not listed.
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
        /// Compares every contour of one shape with every contour of the other. Four hard tests run
        /// in order (edge crossing, vertex of a inside b, vertex of b inside a, area overlap), and
        /// the first hit returns a zero gap with its reason. Otherwise the smallest edge-to-edge
        /// distance is kept and compared with the buffer.
        /// </summary>
        private static DeepNestPolygonPairCheck688 ValidateMaterialPair(
            IReadOnlyList<IReadOnlyList<Point>> aContours,
            IReadOnlyList<IReadOnlyList<Point>> bContours,
            double bufferMm)
        {
            DeepNestPolygonPairCheck688 check = new DeepNestPolygonPairCheck688 { MinimumGapMm = double.MaxValue };

            foreach (IReadOnlyList<Point> a in aContours)
            {
                foreach (IReadOnlyList<Point> b in bContours)
                {
                    if (HasProperCrossing(a, b))
                        return new DeepNestPolygonPairCheck688 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "proper-crossing" };

                    if (HasStrictInteriorVertex(a, b))
                        return new DeepNestPolygonPairCheck688 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "a-inside-b" };

                    if (HasStrictInteriorVertex(b, a))
                        return new DeepNestPolygonPairCheck688 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "b-inside-a" };

                    if (HasInteriorAreaOverlap(a, b))
                        return new DeepNestPolygonPairCheck688 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "area-overlap" };

                    double gap = MinimumSegmentDistance(a, b);
                    check.MinimumGapMm = Math.Min(check.MinimumGapMm, gap);
                }
            }

            // No contour pairs at all means a gap of 0, which can cause a buffer violation
            // whenever a buffer is set.
            if (check.MinimumGapMm == double.MaxValue)
                check.MinimumGapMm = 0.0;

            // A violation needs a gap below buffer minus Epsilon. Example: with a buffer of 5, a
            // gap of 4.9995 passes and a gap of 4.99 fails. A zero buffer never produces a
            // violation.
            if (bufferMm > Epsilon && check.MinimumGapMm < bufferMm - Epsilon)
            {
                check.BufferViolation = true;
                check.Reason = "gap-below-buffer";
            }

            return check;
        }

        /// <summary>
        /// Normalizes the variant, then moves each contour by (x, y) through
        /// PolygonPreprocessor.Translate.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<Point>> TransformMaterialContours(PreparedPolygon variant, double x, double y)
        {
            List<IReadOnlyList<Point>> transformed = new List<IReadOnlyList<Point>>();
            foreach (IReadOnlyList<Point> contour in NormalizeMaterialContours(variant))
            {
                if (contour.Count < 3)
                    continue;
                transformed.Add(PolygonPreprocessor.Translate(contour, x, y));
            }
            return transformed;
        }

        /// <summary>
        /// Shifts every contour by minus the collision-bounds corner. Example: bounds Left 20, Top
        /// −10 give dx = −20, dy = 10, so the box starts at (0,0). Contours with fewer than three
        /// points are dropped.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<Point>> NormalizeMaterialContours(PreparedPolygon variant)
        {
            double dx = variant.CollisionBounds.IsEmpty ? 0.0 : -variant.CollisionBounds.Left;
            double dy = variant.CollisionBounds.IsEmpty ? 0.0 : -variant.CollisionBounds.Top;

            return variant.CollisionContours
                .Where(c => c.Count >= 3)
                .Select(c => PolygonPreprocessor.Translate(c, dx, dy))
                .ToList();
        }

        /// <summary>
        /// Walks both closed edge rings, using SegmentVertexCount so that a repeated closing point
        /// does not add a zero-length edge, and asks PolygonPreprocessor whether any edge pair
        /// properly intersects.
        /// </summary>
        private static bool HasProperCrossing(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
        {
            int na = SegmentVertexCount(a);
            int nb = SegmentVertexCount(b);
            if (na < 2 || nb < 2)
                return false;

            for (int i = 0; i < na; i++)
            {
                Point a0 = a[i];
                Point a1 = a[(i + 1) % na];
                for (int j = 0; j < nb; j++)
                {
                    Point b0 = b[j];
                    Point b1 = b[(j + 1) % nb];
                    if (PolygonPreprocessor.SegmentsProperlyIntersect(a0, a1, b0, b1))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True as soon as any source vertex is reported inside the target by
        /// PolygonPreprocessor.PointInPolygon with its flag set to false.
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
        /// Checks every pair of edges. A contour with fewer than two usable points returns 0, which
        /// downstream counts as touching.
        /// </summary>
        private static double MinimumSegmentDistance(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
        {
            double best = double.MaxValue;
            int na = SegmentVertexCount(a);
            int nb = SegmentVertexCount(b);

            if (na < 2 || nb < 2)
                return 0.0;

            for (int i = 0; i < na; i++)
            {
                Point a0 = a[i];
                Point a1 = a[(i + 1) % na];
                for (int j = 0; j < nb; j++)
                {
                    Point b0 = b[j];
                    Point b1 = b[(j + 1) % nb];
                    best = Math.Min(best, SegmentDistance(a0, a1, b0, b1));
                }
            }

            return best == double.MaxValue ? 0.0 : best;
        }

        /// <summary>
        /// Example: with a buffer of 2, a box gap of 2.0005 is still tested exactly (the limit is
        /// 2.001), while a gap of 2.5 is skipped.
        /// </summary>
        private static bool ShouldSkipExactPair(double aabbGap, double bufferMm)
        {
            double minBuffer = Math.Max(0.0, bufferMm);
            return aabbGap > minBuffer + Epsilon;
        }

        /// <summary>
        /// Catches overlaps where no edges cross and no vertex lies strictly inside the other
        /// shape, such as two identical squares. It tests probe points from each shape against both
        /// shapes. Each probe must also be inside its own shape, because the centroid of a concave
        /// shape can fall outside it.
        /// </summary>
        private static bool HasInteriorAreaOverlap(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
        {
            foreach (Point probe in BuildInteriorProbePoints(a))
            {
                if (PolygonPreprocessor.PointInPolygon(probe, a, false) &&
                    PolygonPreprocessor.PointInPolygon(probe, b, false))
                {
                    return true;
                }
            }

            foreach (Point probe in BuildInteriorProbePoints(b))
            {
                if (PolygonPreprocessor.PointInPolygon(probe, b, false) &&
                    PolygonPreprocessor.PointInPolygon(probe, a, false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Yields the area centroid, the bounding-box centre, and up to 12 points 15% of the way
        /// from the centroid toward evenly spaced vertices. Shapes with fewer than three usable
        /// vertices yield nothing.
        /// </summary>
        private static IEnumerable<Point> BuildInteriorProbePoints(IReadOnlyList<Point> polygon)
        {
            int n = SegmentVertexCount(polygon);
            if (n < 3)
                yield break;

            Point centroid = PolygonCentroid(polygon, n);
            yield return centroid;

            Rect bounds = BoundsOf(polygon, n);
            yield return new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);

            // Example: 30 vertices give step 2, so vertices 0, 2, …, 22 are used before the limit
            // of 12 stops the loop.
            int step = Math.Max(1, n / 12);
            int emitted = 0;
            for (int i = 0; i < n && emitted < 12; i += step)
            {
                emitted++;
                Point v = polygon[i];
                yield return new Point(centroid.X * 0.85 + v.X * 0.15, centroid.Y * 0.85 + v.Y * 0.15);
            }
        }

        /// <summary>
        /// Uses the shoelace sums. Here area is twice the signed area, so 1/(3·area) equals the
        /// usual 1/(6A). A near-zero area falls back to the bounding-box centre.
        /// </summary>
        private static Point PolygonCentroid(IReadOnlyList<Point> polygon, int n)
        {
            double area = 0.0;
            double cx = 0.0;
            double cy = 0.0;

            for (int i = 0; i < n; i++)
            {
                Point p = polygon[i];
                Point q = polygon[(i + 1) % n];
                double cross = p.X * q.Y - q.X * p.Y;
                area += cross;
                cx += (p.X + q.X) * cross;
                cy += (p.Y + q.Y) * cross;
            }

            if (Math.Abs(area) > 1e-9)
            {
                double factor = 1.0 / (3.0 * area);
                return new Point(cx * factor, cy * factor);
            }

            Rect bounds = BoundsOf(polygon, n);
            return new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);
        }

        /// <summary>
        /// Reads polygon[0] before the loop, so it needs at least one point; callers pass n ≥ 3.
        /// </summary>
        private static Rect BoundsOf(IReadOnlyList<Point> polygon, int n)
        {
            double left = polygon[0].X;
            double top = polygon[0].Y;
            double right = polygon[0].X;
            double bottom = polygon[0].Y;

            for (int i = 1; i < n; i++)
            {
                Point p = polygon[i];
                left = Math.Min(left, p.X);
                top = Math.Min(top, p.Y);
                right = Math.Max(right, p.X);
                bottom = Math.Max(bottom, p.Y);
            }

            return new Rect(left, top, Math.Max(0.0, right - left), Math.Max(0.0, bottom - top));
        }

        /// <summary>
        /// Example: five points whose last equals the first (within Epsilon) count as four
        /// vertices, so the wrap-around edge is not duplicated.
        /// </summary>
        private static int SegmentVertexCount(IReadOnlyList<Point> contour)
        {
            if (contour.Count > 1 && Distance(contour[0], contour[contour.Count - 1]) <= Epsilon)
                return contour.Count - 1;
            return contour.Count;
        }

        /// <summary>
        /// For segments that do not properly cross, the distance in the plane is the smallest of
        /// the four endpoint-to-segment distances.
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
        /// Projects p onto segment ab and clamps the projection to the segment. Example: p = (5,5),
        /// a = (0,0), b = (10,0) gives t = 0.5 and a distance of 5. A zero-length segment gives the
        /// plain point distance.
        /// </summary>
        private static double PointSegmentDistance(Point p, Point a, Point b)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double wx = p.X - a.X;
            double wy = p.Y - a.Y;
            double len2 = vx * vx + vy * vy;
            if (len2 <= 1e-18)
                return Math.Sqrt(wx * wx + wy * wy);

            double t = Math.Max(0.0, Math.Min(1.0, (wx * vx + wy * vy) / len2));
            double cx = p.X - (a.X + t * vx);
            double cy = p.Y - (a.Y + t * vy);
            return Math.Sqrt(cx * cx + cy * cy);
        }

        /// <summary>
        /// Takes evenly spaced vertices from each contour, skipping a repeated closing point.
        /// Example: 100 usable vertices with a maximum of 24 give step 4, so indices 0, 4, …, 92
        /// are used.
        /// </summary>
        private static IEnumerable<Point> SampleVertices(IReadOnlyList<IReadOnlyList<Point>> contours, int maxPerContour)
        {
            foreach (IReadOnlyList<Point> contour in contours)
            {
                if (contour.Count == 0)
                    continue;

                int usable = contour.Count > 1 && Distance(contour[0], contour[contour.Count - 1]) <= Epsilon
                    ? contour.Count - 1
                    : contour.Count;

                if (usable <= 0)
                    continue;

                int step = Math.Max(1, usable / Math.Max(1, maxPerContour));
                int emitted = 0;
                for (int i = 0; i < usable && emitted < maxPerContour; i += step)
                {
                    emitted++;
                    yield return contour[i];
                }
            }
        }

        /// <summary>
        /// Returns Rect.Empty when no contour has a point. Width and height are clamped at zero,
        /// because a Rect cannot be built with a negative size.
        /// </summary>
        private static Rect ComputeUnionBounds(IEnumerable<IReadOnlyList<Point>> contours)
        {
            bool hasPoint = false;
            double minX = 0.0, minY = 0.0, maxX = 0.0, maxY = 0.0;

            foreach (IReadOnlyList<Point> contour in contours)
            {
                foreach (Point p in contour)
                {
                    if (!hasPoint)
                    {
                        minX = maxX = p.X;
                        minY = maxY = p.Y;
                        hasPoint = true;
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

            return hasPoint ? new Rect(minX, minY, Math.Max(0.0, maxX - minX), Math.Max(0.0, maxY - minY)) : Rect.Empty;
        }

        /// <summary>
        /// Adds the absolute shoelace area of every collision contour, so the result does not
        /// depend on winding direction.
        /// </summary>
        private static double CollisionArea(PreparedPolygon variant)
        {
            double area = 0.0;
            foreach (IReadOnlyList<Point> contour in variant.CollisionContours)
            {
                area += Math.Abs(SignedArea(contour));
            }
            return area;
        }

        /// <summary>
        /// The sign depends on winding direction. Fewer than three points give 0.
        /// </summary>
        private static double SignedArea(IReadOnlyList<Point> points)
        {
            if (points.Count < 3)
                return 0.0;
            double area = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                Point p0 = points[i];
                Point p1 = points[(i + 1) % points.Count];
                area += p0.X * p1.Y - p1.X * p0.Y;
            }
            return area * 0.5;
        }

        /// <summary>
        /// Euclidean distance between two axis-aligned boxes; 0 when they touch or overlap.
        /// Example: a horizontal gap of 3 and a vertical gap of 4 give 5.
        /// </summary>
        private static double BoundsGap(Rect a, Rect b)
        {
            double dx = Math.Max(0.0, Math.Max(a.Left - b.Right, b.Left - a.Right));
            double dy = Math.Max(0.0, Math.Max(a.Top - b.Bottom, b.Top - a.Bottom));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The largest distance by which a box goes past the left, top or bottom strip edge. The
        /// right side is not measured.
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
        /// Negative values become 0 before rounding, so −3.4 snaps to 0.
        /// </summary>
        private static double Snap(double value) => Math.Round(Math.Max(0.0, value) / CandidateSnapMm) * CandidateSnapMm;

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, so report text and candidate
        /// keys do not depend on the machine's locale.
        /// </summary>
        private static string F(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces line breaks so each report entry stays on one line. Every blank name becomes
        /// the same label.
        /// </summary>
        private static string PieceLabel(IsoPiece piece)
        {
            string source = piece.Name ?? string.Empty;
            return string.IsNullOrWhiteSpace(source) ? "piece" : source.Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Writes the report to a file named with a timestamp to the second, so two runs in the
        /// same second write to the same path, and the later run overwrites the earlier. Returns
        /// the full path for the summary line.
        /// </summary>
        private static string WriteReport(
            DeepNestPolygonShadowJob688 job,
            DeepNestPolygonShadowResult688 result,
            TimeSpan elapsed)
        {
            string folder = ResolveBenchmarkFolder();
            Directory.CreateDirectory(folder);

            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(folder, "DeepNestInternalPolygonBeamReport_PATCH688_" + stamp + ".txt");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PATCH 688 - DeepNest Internal Polygon Micro-Beam Shadow");
            sb.AppendLine("=====================================================");
            sb.AppendLine("Mode: shadow-only / nessun piazzato applicato");
            sb.AppendLine("Created: " + job.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Source: " + (string.IsNullOrWhiteSpace(job.SourcePath) ? "-" : job.SourcePath));
            sb.AppendLine("Strip: " + F(job.StripUpperBoundMm) + " x " + F(job.StripHeightMm) + " mm");
            sb.AppendLine("Buffer requested: " + F(job.BufferMm) + " mm");
            sb.AppendLine("Pieces: " + job.PieceCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Prepared variants: " + job.VariantCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Valid pieces: " + result.ValidPieceCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Placed: " + result.PlacedCount.ToString(CultureInfo.InvariantCulture) + "/" + result.ValidPieceCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Unplaced: " + result.Unplaced.Count.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Envelope: " + F(result.EnvelopeWidthMm) + " x " + F(result.EnvelopeHeightMm) + " mm");
            sb.AppendLine("Utilization over strip envelope: " + F(result.StripUtilizationPercent) + "%");
            sb.AppendLine("Utilization over actual envelope: " + F(result.EnvelopeUtilizationPercent) + "%");
            sb.AppendLine("Candidates tested: " + result.CandidatesTested.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Rejected by height: " + result.RejectedByHeight.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Rejected by boundary: " + result.RejectedByBoundary.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Rejected by polygon overlap: " + result.RejectedByPolygon.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Rejected by buffer: " + result.RejectedByBuffer.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Broadphase pair checks: " + result.PairBroadphaseTests.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Exact pair checks: " + result.PairExactTests.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Final invalid pairs: " + result.FinalInvalidPairs.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Final buffer violations: " + result.FinalBufferViolations.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Final minimum gap: " + F(result.FinalMinimumGapMm) + " mm");
            sb.AppendLine("Maximum boundary excursion: " + F(result.MaximumBoundaryExcursionMm) + " mm");
            sb.AppendLine("Rotation 180 placements: " + result.Rotation180Count.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Final validation timed out: " + (result.FinalTimedOut ? "yes" : "no"));
            sb.AppendLine("Elapsed: " + elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture) + " ms");
            sb.AppendLine();
            sb.AppendLine("Placed micro-beam shadow pieces");
            sb.AppendLine("---------------------------");

            foreach (DeepNestPolygonShadowPlacement688 placement in result.Placements.Take(MaxDetailedPlacementsInReport))
            {
                sb.AppendLine(
                    "#" + placement.Order.ToString(CultureInfo.InvariantCulture) +
                    " " + placement.SolverId +
                    " rot=" + F(placement.RotationDeg) +
                    " x=" + F(placement.X) +
                    " y=" + F(placement.Y) +
                    " bbox=(" + F(placement.Bounds.Left) + "," + F(placement.Bounds.Top) + ")-(" +
                    F(placement.Bounds.Right) + "," + F(placement.Bounds.Bottom) + ")" +
                    " area=" + F(placement.AreaMm2));
            }

            if (result.Placements.Count > MaxDetailedPlacementsInReport)
                sb.AppendLine("... altri piazzamenti omessi: " + (result.Placements.Count - MaxDetailedPlacementsInReport).ToString(CultureInfo.InvariantCulture));

            sb.AppendLine();
            sb.AppendLine("Unplaced micro-beam shadow pieces");
            sb.AppendLine("-----------------------------");
            foreach (DeepNestPolygonShadowUnplaced688 u in result.Unplaced.Take(MaxDetailedUnplacedInReport))
            {
                sb.AppendLine(u.SolverId + " reason=" + u.Reason);
            }
            if (result.Unplaced.Count > MaxDetailedUnplacedInReport)
                sb.AppendLine("... altri non piazzati omessi: " + (result.Unplaced.Count - MaxDetailedUnplacedInReport).ToString(CultureInfo.InvariantCulture));

            sb.AppendLine();
            sb.AppendLine("Problems / rejected examples");
            sb.AppendLine("----------------------------");
            foreach (string problem in result.Problems.Take(MaxDetailedProblemsInReport))
                sb.AppendLine(problem);
            if (result.Problems.Count == 0)
                sb.AppendLine("-");

            sb.AppendLine();
            sb.AppendLine("Interpretazione");
            sb.AppendLine("---------------");
            sb.AppendLine("Questo layout resta shadow-only/micro-beam diagnostico, ma usa gia' contorni materiali preparati, crossing, containment e distanza segmenti.");
            sb.AppendLine("Non e' ancora un NFP completo: il buffer e' verificato come distanza minima tra contorni, non come offset polygon robusto.");
            sb.AppendLine("Corregge il salto dei test esatti a buffer 0 e serve a capire se i candidati interni riescono a piazzare tutti i pezzi con geometria reale prima di introdurre beam/NFP pieno.");
            sb.AppendLine();
            sb.AppendLine("Next step");
            sb.AppendLine("---------");
            sb.AppendLine("PATCH 689: introdurre stato beam vero e confronto tra piu' traiettorie, mantenendo shadow-only finche' non completa hard-valid.");

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Uses the user's Documents folder, or the application base directory when that folder
        /// cannot be resolved.
        /// </summary>
        private static string ResolveBenchmarkFolder()
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(docs))
                docs = AppContext.BaseDirectory;

            return Path.Combine(docs, "PriveVia", "NestingBenchmarks");
        }

        /// <summary>
        /// Snaps, rejects negatives and drops duplicates by text key. Once the cap is reached,
        /// further calls do nothing.
        /// </summary>
        private static void AddCandidate(List<Point> candidates, HashSet<string> seen, double x, double y)
        {
            if (candidates.Count >= MaxCandidatesPerPiece)
                return;

            double sx = Snap(x);
            double sy = Snap(y);
            if (sx < -Epsilon || sy < -Epsilon)
                return;

            string key = F(sx) + ":" + F(sy);
            if (seen.Add(key))
                candidates.Add(new Point(sx, sy));
        }
    }
}
