/*
 * Runs a trial greedy placement of prepared piece polygons on a strip of fixed height and open
 * length, checks the result with exact polygon tests, and writes a text report without changing
 * the document. The entry method filters the pieces and their 0° or 180° variants, builds a job,
 * then calls the placement pass, the final pairwise validation and the report writer in that
 * order, because each step reads counters that the step before it filled in. The placement pass
 * takes the largest pieces first. For each piece it builds snapped candidate positions from the
 * bounding boxes of pieces already placed and from vertex-to-vertex alignments, and keeps the
 * lowest-scoring candidate that passes the height, boundary, overlap and buffer checks. All
 * placements and counters live in one shared result object, and the method returns a single
 * summary line, or the exception message on failure.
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
  /// Stateless helper: every method is static and works only on its arguments and the result object
  /// passed through them.
  /// </summary>
  internal static class DeepNestInternalShadowValidationEngine687
  {
      /// <summary>
      /// Geometric tolerance used for rotation matching, boundary tests, closed-contour detection
      /// and the buffer comparison; coordinates are treated as millimetres.
      /// </summary>
      private const double Epsilon = 0.001;
      /// <summary>
      /// Grid step for candidate positions; Snap rounds to multiples of this value, so 12.34
      /// becomes 12.3.
      /// </summary>
      private const double CandidateSnapMm = 0.100;
      /// <summary>
      /// Caps the distinct X values and the distinct Y values taken from placed bounding boxes, so
      /// the grid part of the candidate list is at most 28 × 28 = 784 points.
      /// </summary>
      private const int MaxCandidateAxisValues = 28;
      /// <summary>
      /// Hard cap on the candidate positions generated for one variant; AddCandidate stops
      /// accepting new points once this count is reached.
      /// </summary>
      private const int MaxCandidatesPerPiece = 2200;
      /// <summary>
      /// Maximum vertices sampled from each contour when vertex-alignment candidates are built,
      /// which keeps the nested vertex loops bounded.
      /// </summary>
      private const int MaxVertexSamplesPerContour = 18;
      /// <summary>
      /// Only the first 180 placements are listed in the report; the rest are summarised as a
      /// count.
      /// </summary>
      private const int MaxDetailedPlacementsInReport = 180;
      private const int MaxDetailedUnplacedInReport = 120;
      /// <summary>
      /// Limits both how many problem lines are collected during placement and final validation and
      /// how many are printed.
      /// </summary>
      private const int MaxDetailedProblemsInReport = 80;

      /// <summary>
      /// Entry point: returns a one-line summary and writes a report file as a side effect, and
      /// leaves the document and pieces unchanged. The whole body is inside try/catch, so any
      /// exception comes back as a "failed" summary instead of being thrown.
      /// </summary>
      internal static string BuildPatch687PolygonShadowValidation(IsoDocument document, IReadOnlyList<IsoPiece> pieces, IReadOnlyList<PreparedPolygon> preparedVariants, double stripUpperBoundMm, double stripHeightMm, double bufferMm)
      {
          // Started before any work, so the 14-second placement time limit and the 18-second
          // validation time limit both count from the moment of this call.
          var watch = Stopwatch.StartNew();
          try
          {
              // Null entries are dropped and a null list becomes empty, so the checks below only
              // need to look at the count.
              List<IsoPiece> nestPieces =
                  (pieces?.Where(p => p != null).ToList()) ??
                  new List<IsoPiece>();

              if (document == null)
                  return "PATCH 687 DEEPNEST INTERNAL POLYGON SHADOW: attempted=no, reason=documento-nullo.";
              if (nestPieces.Count == 0)
                  return "PATCH 687 DEEPNEST INTERNAL POLYGON SHADOW: attempted=no, reason=nessun-pezzo.";

              // Keeps only valid variants that have collision contours and a rotation within
              // Epsilon of 0° or 180°; variants at any other angle are ignored in this pass.
              List<PreparedPolygon> variants =
                  (preparedVariants?
                      .Where(v =>
                          v != null &&
                          v.IsValid &&
                          v.CollisionContours.Count > 0 &&
                          (Math.Abs(v.RotationDeg) <= Epsilon ||
                           Math.Abs(v.RotationDeg - 180.0) <= Epsilon))
                      .ToList()) ??
                  new List<PreparedPolygon>();

              if (variants.Count == 0)
                  return "PATCH 687 DEEPNEST INTERNAL POLYGON SHADOW: attempted=no, reason=nessuna-variante-preparata-valida.";

              // The placement area width is used when it is positive, otherwise the document
              // width; this only feeds the default strip upper bound.
              double sheetWidth =
                  document.PlacementArea != null && document.PlacementArea.WidthMm > 0.0
                      ? document.PlacementArea.WidthMm
                      : document.Width;

              // The strip height is the larger of the document height and a positive
              // placement-area height, so the strip can be taller than the placement area but
              // never shorter than the document.
              double sheetHeight =
                  Math.Max(document.Height,
                      document.PlacementArea != null && document.PlacementArea.HeightMm > 0.0
                          ? document.PlacementArea.HeightMm
                          : 0.0);

              // A non-positive strip bound or height falls back to the sheet values, and a
              // negative buffer is clamped to 0. Placement itself only enforces StripHeightMm;
              // StripUpperBoundMm is only written to the report.
              var job = new DeepNestPolygonShadowJob687
              {
                  CreatedAt = DateTime.Now,
                  SourcePath = document.SourcePath ?? string.Empty,
                  StripUpperBoundMm = stripUpperBoundMm > 0.0 ? stripUpperBoundMm : sheetWidth,
                  StripHeightMm = stripHeightMm > 0.0 ? stripHeightMm : sheetHeight,
                  BufferMm = Math.Max(0.0, bufferMm),
                  PieceCount = nestPieces.Count,
                  VariantCount = variants.Count
              };

              DeepNestPolygonShadowResult687 result =
                  BuildPolygonShadowPlacement(job, nestPieces, variants, watch);

              // Rechecks every placed pair against the others; it must run before WriteReport and
              // the summary, because it sets FinalInvalidPairs, FinalMinimumGapMm and
              // FinalTimedOut.
              ValidateFinalLayout(job, result, watch);

              string report = WriteReport(job, result, watch.Elapsed);

              // "ready" needs every valid piece placed, no overlapping pair in the final check and
              // a finished validation. Otherwise the label depends only on whether at least one
              // piece was placed.
              string nextStep =
                  result.PlacedCount == result.ValidPieceCount && result.FinalInvalidPairs == 0 && !result.FinalTimedOut
                      ? "ready-for-nfp-lite-candidate-promotion"
                      : result.PlacedCount > 0
                          ? "needs-better-candidates-or-beam"
                          : "placement-seed-check-required";

              return
                  "PATCH 687 DEEPNEST INTERNAL POLYGON SHADOW: attempted=si, mode=shadow-only, " +
                  $"pieces={result.ValidPieceCount}/{job.PieceCount}, variants={job.VariantCount}, " +
                  $"placed={result.PlacedCount}/{result.ValidPieceCount}, unplaced={result.Unplaced.Count}, " +
                  $"rot180={result.Rotation180Count}, candidates={result.CandidatesTested}, " +
                  $"rejected-height={result.RejectedByHeight}, rejected-boundary={result.RejectedByBoundary}, " +
                  $"rejected-polygon={result.RejectedByPolygon}, rejected-buffer={result.RejectedByBuffer}, " +
                  $"broadphase={result.PairBroadphaseTests}, exact-tests={result.PairExactTests}, " +
                  $"final-invalid={result.FinalInvalidPairs}, min-gap={F(result.FinalMinimumGapMm)}mm, " +
                  $"envelope={F(result.EnvelopeWidthMm)}x{F(result.EnvelopeHeightMm)}mm, " +
                  $"utilization-strip={F(result.StripUtilizationPercent)}%, " +
                  $"next={nextStep}, report={report}.";
          }
          catch (Exception ex)
          {
              return "PATCH 687 DEEPNEST INTERNAL POLYGON SHADOW: attempted=si, failed=si, reason=" + ex.Message;
          }
      }

      /// <summary>
      /// Greedy bottom-left-style packing: each piece in turn receives the best-scoring valid
      /// position against the pieces already placed, and earlier placements are never moved.
      /// </summary>
      private static DeepNestPolygonShadowResult687 BuildPolygonShadowPlacement(DeepNestPolygonShadowJob687 job, IReadOnlyList<IsoPiece> pieces, IReadOnlyList<PreparedPolygon> variants, Stopwatch watch)
      {
          var result = new DeepNestPolygonShadowResult687();

          // Groups variants by their piece object. Within a group, rotation 0 comes before 180,
          // and then the variant with the smaller largest side comes first, so on equal scores the
          // unrotated variant is tried first.
          Dictionary<IsoPiece, List<PreparedPolygon>> variantsByPiece =
              variants
                  .GroupBy(v => v.Piece)
                  .ToDictionary(
                      g => g.Key,
                      g => g
                          .OrderBy(v => Math.Abs(v.RotationDeg))
                          .ThenBy(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds)))
                          .ToList());

          // Pieces with no surviving variant are dropped here and do not count as valid or
          // unplaced. The rest are ordered by their largest bounding side, then by collision area,
          // both descending, then by name, so big pieces are placed first.
          var nestPieces =
              pieces
                  .Where(p => variantsByPiece.ContainsKey(p))
                  .OrderByDescending(p => variantsByPiece[p].Max(v => Math.Max(SafeWidth(v.CollisionBounds), SafeHeight(v.CollisionBounds))))
                  .ThenByDescending(p => variantsByPiece[p].Max(v => CollisionArea(v)))
                  .ThenBy(p => p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                  .ToList();

          result.ValidPieceCount = nestPieces.Count;

          foreach (IsoPiece piece in nestPieces)
          {
              DeepNestPolygonShadowCandidate687 best = null;

              foreach (PreparedPolygon variant in variantsByPiece[piece])
              {
                  // Candidates depend on the current placements, so they are rebuilt for every
                  // variant of every piece; the first piece only ever receives the origin.
                  IEnumerable<Point> candidates = BuildCandidatePositions(result.Placements, variant, job.BufferMm);
                  foreach (Point raw in candidates)
                  {
                      // Counts every candidate examined, including ones rejected further down, so
                      // this total is the sum of all rejections plus the accepted candidates.
                      result.CandidatesTested++;

                      // Snap also clamps negative values to 0, so a point is snapped again here
                      // even though AddCandidate already snapped it.
                      double x = Snap(raw.X);
                      double y = Snap(raw.Y);
                      if (x < -Epsilon || y < -Epsilon)
                      {
                          result.RejectedByBoundary++;
                          continue;
                      }

                      // The variant is first normalised so that its collision bounds start at
                      // (0,0), then translated, so (x, y) is the top-left corner of the piece's
                      // bounding box.
                      IReadOnlyList<IReadOnlyList<Point>> materialContours =
                          TransformMaterialContours(variant, x, y);

                      // An empty union means the variant has no contour with three or more points,
                      // so it cannot be tested as a polygon.
                      Rect bounds = ComputeUnionBounds(materialContours);
                      if (bounds.IsEmpty)
                      {
                          result.RejectedByPolygon++;
                          continue;
                      }

                      // Rect.Top is the smallest Y and Bottom the largest, so this keeps the piece
                      // between 0 and the strip height; with a strip of 300, a piece whose bounds
                      // end at 300.0005 still fits and one ending at 300.01 does not.
                      if (bounds.Top < -Epsilon || bounds.Bottom > job.StripHeightMm + Epsilon)
                      {
                          result.RejectedByHeight++;
                          continue;
                      }

                      // Only the left edge is checked on the X axis; the strip has no right limit
                      // during placement.
                      if (bounds.Left < -Epsilon)
                      {
                          result.RejectedByBoundary++;
                          continue;
                      }

                      // Stops at the first placed piece that overlaps or breaks the buffer, and
                      // also updates the pair test counters in result.
                      DeepNestPolygonShadowCollision687 collision =
                          ValidateAgainstPlaced(materialContours, bounds, result.Placements, job.BufferMm, result);

                      // Overlap rejections are logged until the problem list holds 80 lines;
                      // buffer rejections below are only counted.
                      if (collision.HasHardOverlap)
                      {
                          result.RejectedByPolygon++;
                          if (result.Problems.Count < MaxDetailedProblemsInReport)
                              result.Problems.Add($"candidate {PieceLabel(piece)} rot={F(variant.RotationDeg)} x={F(x)} y={F(y)} rejected=overlap pair={collision.PairLabel} reason={collision.Reason}");
                          continue;
                      }

                      if (collision.BufferViolation)
                      {
                          result.RejectedByBuffer++;
                          continue;
                      }

                      // The envelope is what the layout would grow to if this candidate were
                      // accepted, so a candidate that stays inside the current envelope is not
                      // penalised.
                      double envelopeWidth = Math.Max(result.EnvelopeWidthMm, bounds.Right);
                      double envelopeHeight = Math.Max(result.EnvelopeHeightMm, bounds.Bottom);
                      // Weights make the terms act almost lexicographically: envelope width, then
                      // envelope height, then how high the piece sits, then X. For example, width
                      // 500 and height 300 give 500,000,000 + 300,000 before the smaller terms, so
                      // 1 mm of width outweighs nearly any change in height. Variants at 180° pay
                      // an extra Epsilon and lose exact ties.
                      double score =
                          envelopeWidth * 1000000.0 +
                          envelopeHeight * 1000.0 +
                          (bounds.Top * 50.0 +
                          bounds.Bottom) +
                          x * 0.01 +
                          (Math.Abs(variant.RotationDeg - 180.0) <= Epsilon ? Epsilon : 0.0);

                      var candidate = new DeepNestPolygonShadowCandidate687
                      {
                          Piece = piece,
                          Variant = variant,
                          X = x,
                          Y = y,
                          MaterialContours = materialContours,
                          Bounds = bounds,
                          EnvelopeWidthMm = envelopeWidth,
                          EnvelopeHeightMm = envelopeHeight,
                          MinimumGapMm = collision.MinimumGapMm,
                          Score = score
                      };

                      // Strictly lower only, so on equal scores the earlier candidate wins;
                      // candidates are ordered by X then Y, and variants by rotation.
                      if (best == null || candidate.Score < best.Score)
                          best = candidate;
                  }
              }

              // No candidate passed the checks, so the piece is recorded with a reason and later
              // pieces still get their turn.
              if (best == null)
              {
                  result.Unplaced.Add(new DeepNestPolygonShadowUnplaced687
                  {
                      SolverId = PieceLabel(piece),
                      SourceName = piece.Name ?? string.Empty,
                      Reason = "nessun-candidato-polygon-shadow-valido"
                  });
                  continue;
              }

              // Order is 1-based and follows acceptance order. AreaMm2 comes from the variant's
              // collision contours, not from the translated material contours.
              var placement = new DeepNestPolygonShadowPlacement687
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
              // Envelope width and height are the farthest right and bottom edges of any
              // placement, measured from the origin and not from the leftmost piece.
              result.EnvelopeWidthMm = Math.Max(result.EnvelopeWidthMm, placement.Bounds.Right);
              result.EnvelopeHeightMm = Math.Max(result.EnvelopeHeightMm, placement.Bounds.Bottom);
              if (Math.Abs(placement.RotationDeg - 180.0) <= Epsilon)
                  result.Rotation180Count++;

              // Time limit: after 14 seconds, once at least a third of the valid pieces are placed
              // (10 of 30, or at least 1), the pass stops and every piece not yet placed or listed
              // is marked as unplaced by the time limit.
              if (watch.Elapsed.TotalSeconds > 14.0 && result.Placements.Count >= Math.Max(1, nestPieces.Count / 3))
              {
                  foreach (IsoPiece remaining in nestPieces)
                  {
                      // Placed pieces are matched by reference, while pieces already unplaced are
                      // matched by source name.
                      if (!result.Placements.Any(p => ReferenceEquals(p.Piece, remaining)) &&
                          !result.Unplaced.Any(u => string.Equals(u.SourceName, remaining.Name ?? string.Empty, StringComparison.Ordinal)))
                      {
                          result.Unplaced.Add(new DeepNestPolygonShadowUnplaced687
                          {
                              SolverId = PieceLabel(remaining),
                              SourceName = remaining.Name ?? string.Empty,
                              Reason = "timebox-diagnostica-polygon-shadow"
                          });
                      }
                  }
                  break;
              }
          }

          result.PlacedCount = result.Placements.Count;
          // Strip utilisation divides the placed area by envelope width times the full strip
          // height. For example, 60,000 mm² over 400 × 300 gives 50%. Envelope utilisation uses
          // the actual envelope height instead, and both become 0 when a side is not above
          // Epsilon.
          result.StripUtilizationPercent =
              result.EnvelopeWidthMm > Epsilon && job.StripHeightMm > Epsilon
                  ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * job.StripHeightMm) * 100.0
                  : 0.0;
          result.EnvelopeUtilizationPercent =
              result.EnvelopeWidthMm > Epsilon && result.EnvelopeHeightMm > Epsilon
                  ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * result.EnvelopeHeightMm) * 100.0
                  : 0.0;

          return result;
      }

      /// <summary>
      /// Builds the trial positions for one variant: the origin, a grid made from the edges of
      /// placed bounding boxes, and translations that put a variant vertex onto a placed vertex.
      /// The result is sorted by X then Y, so the leftmost positions are scored first.
      /// </summary>
      private static IEnumerable<Point> BuildCandidatePositions(IReadOnlyList<DeepNestPolygonShadowPlacement687> placed, PreparedPolygon variant, double bufferMm)
      {
          // Positions are deduplicated on their formatted text with 3 decimals, so two points that
          // snap to the same grid cell count once.
          var seen = new HashSet<string>(StringComparer.Ordinal);
          var candidates = new List<Point>();

          void AddCandidate(double x, double y)
          {
              // Once the cap is reached, later points are silently dropped. Points from the grid
              // are added before vertex alignments, so the grid points are always kept.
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

          // The origin is always the first candidate, and it is the only one when nothing is
          // placed yet.
          AddCandidate(0.0, 0.0);

          if (placed.Count == 0)
              return candidates;

          // Sorted sets keep the axis values unique and ascending, so Take keeps the 28 smallest X
          // and the 28 smallest Y values.
          var xValues = new SortedSet<double>();
          var yValues = new SortedSet<double>();
          xValues.Add(0.0);
          yValues.Add(0.0);

          foreach (DeepNestPolygonShadowPlacement687 p in placed)
          {
              // Right + buffer and Bottom + buffer put the new box just past a placed piece with
              // the required clearance. Left and Top line it up with that piece's edges.
              xValues.Add(Snap(p.Bounds.Right + bufferMm));
              xValues.Add(Snap(p.Bounds.Left));
              yValues.Add(Snap(p.Bounds.Bottom + bufferMm));
              yValues.Add(Snap(p.Bounds.Top));
          }

          foreach (double x in xValues.Take(MaxCandidateAxisValues))
          {
              foreach (double y in yValues.Take(MaxCandidateAxisValues))
                  AddCandidate(x, y);
          }

          // Vertices are taken from the normalised contours, so subtracting one from a placed
          // vertex gives the top-left position at which the two vertices coincide.
          List<Point> variantVertices = SampleVertices(NormalizeMaterialContours(variant), MaxVertexSamplesPerContour).ToList();
          if (variantVertices.Count == 0)
              return candidates;

          // With a positive buffer, each alignment is also tried shifted by ±buffer along X and
          // along Y, which gives six points instead of two; with no buffer only the exact
          // alignment is tried.
          double[] offsets = bufferMm > Epsilon ? new[] { 0.0, bufferMm, -bufferMm } : new[] { 0.0 };

          // Only the 32 placements with the rightmost edges supply vertices, since those form the
          // front of the growing layout.
          foreach (DeepNestPolygonShadowPlacement687 p in placed.OrderByDescending(p => p.Bounds.Right).Take(32))
          {
              foreach (Point placedVertex in SampleVertices(p.MaterialContours, MaxVertexSamplesPerContour).ToList())
              {
                  foreach (Point vertex in variantVertices)
                  {
                      foreach (double offset in offsets)
                      {
                          // placedVertex − vertex is the top-left offset that places this variant
                          // vertex exactly on the placed vertex; the offset then moves it along
                          // one axis only.
                          AddCandidate(placedVertex.X - vertex.X + offset, placedVertex.Y - vertex.Y);
                          AddCandidate(placedVertex.X - vertex.X, placedVertex.Y - vertex.Y + offset);
                      }
                  }
              }
          }

          // Sorted by X and then Y; Take repeats the AddCandidate cap.
          return candidates
              .OrderBy(p => p.X)
              .ThenBy(p => p.Y)
              .Take(MaxCandidatesPerPiece)
              .ToList();
      }

      /// <summary>
      /// Broad phase first: a pair whose bounding boxes are clearly farther apart than the buffer
      /// is skipped, and every other pair gets the exact contour test. The method returns as soon
      /// as one pair overlaps or breaks the buffer, so PairLabel names only that first pair.
      /// </summary>
      private static DeepNestPolygonShadowCollision687 ValidateAgainstPlaced(IReadOnlyList<IReadOnlyList<Point>> material, Rect bounds, IReadOnlyList<DeepNestPolygonShadowPlacement687> placed, double bufferMm, DeepNestPolygonShadowResult687 result)
      {
          // With no placements the gap starts at infinity and is reset to 0 at the end, so a lone
          // piece reports a gap of 0 and not a huge number.
          var collision = new DeepNestPolygonShadowCollision687
          {
              MinimumGapMm = placed.Count == 0 ? double.PositiveInfinity : double.MaxValue
          };

          foreach (DeepNestPolygonShadowPlacement687 p in placed)
          {
              double aabbGap = BoundsGap(bounds, p.Bounds);
              // The bounding-box gap is a lower bound of the real gap, so it is folded into the
              // minimum even for pairs the exact test skips.
              collision.MinimumGapMm = Math.Min(collision.MinimumGapMm, aabbGap);

              result.PairBroadphaseTests++;

              if (ShouldSkipExactPair(aabbGap, bufferMm))
                  continue;

              result.PairExactTests++;
              DeepNestPolygonPairCheck687 pair = ValidateMaterialPair(material, p.MaterialContours, bufferMm);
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
      /// Checks every pair of final placements once (i &lt; j) and records overlaps, buffer breaks,
      /// the smallest gap and the largest boundary excursion. After 18 seconds in total it sets
      /// FinalTimedOut and stops, leaving the counts partial.
      /// </summary>
      private static void ValidateFinalLayout(DeepNestPolygonShadowJob687 job, DeepNestPolygonShadowResult687 result, Stopwatch watch)
      {
          result.FinalInvalidPairs = 0;
          result.FinalBufferViolations = 0;
          // With fewer than two placements there is no pair, so the gap starts at 0. Otherwise it
          // starts at MaxValue and shrinks with each pair.
          result.FinalMinimumGapMm = result.Placements.Count > 1 ? double.MaxValue : 0.0;

          for (int i = 0; i < result.Placements.Count; i++)
          {
              DeepNestPolygonShadowPlacement687 a = result.Placements[i];
              // The excursion is measured for each placement before its pairs, so if the time
              // limit hits during pair i, placements after i are never measured.
              result.MaximumBoundaryExcursionMm = Math.Max(result.MaximumBoundaryExcursionMm, BoundaryExcursion(a.Bounds, job.StripHeightMm));

              for (int j = i + 1; j < result.Placements.Count; j++)
              {
                  if (watch.Elapsed.TotalSeconds > 18.0)
                  {
                      result.FinalTimedOut = true;
                      return;
                  }

                  DeepNestPolygonShadowPlacement687 b = result.Placements[j];
                  double aabbGap = BoundsGap(a.Bounds, b.Bounds);
                  result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, aabbGap);

                  // With a zero buffer a pair is skipped only when the boxes are more than Epsilon
                  // apart, so touching or overlapping boxes always get the exact test.
                  if (ShouldSkipExactPair(aabbGap, job.BufferMm))
                      continue;

                  DeepNestPolygonPairCheck687 pair = ValidateMaterialPair(a.MaterialContours, b.MaterialContours, job.BufferMm);
                  result.FinalMinimumGapMm = Math.Min(result.FinalMinimumGapMm, pair.MinimumGapMm);

                  // A pair counts either as overlapping or as a buffer break, never as both.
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
      /// Tests every contour of one piece against every contour of the other. The first crossing,
      /// contained vertex or shared interior ends the check with a gap of 0; otherwise the smallest
      /// segment distance over all contour pairs becomes the gap and is compared with the buffer.
      /// </summary>
      private static DeepNestPolygonPairCheck687 ValidateMaterialPair(IReadOnlyList<IReadOnlyList<Point>> aContours, IReadOnlyList<IReadOnlyList<Point>> bContours, double bufferMm)
      {
          var check = new DeepNestPolygonPairCheck687 { MinimumGapMm = double.MaxValue };

          foreach (IReadOnlyList<Point> a in aContours)
          {
              foreach (IReadOnlyList<Point> b in bContours)
              {
                  // The cheapest and most common overlap, with edges crossing, is tested before
                  // containment.
                  if (HasProperCrossing(a, b))
                      return new DeepNestPolygonPairCheck687 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "proper-crossing" };

                  // A vertex strictly inside the other contour catches one piece nested inside the
                  // other with no edge crossing; a vertex lying on the boundary does not count.
                  if (HasStrictInteriorVertex(a, b))
                      return new DeepNestPolygonPairCheck687 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "a-inside-b" };

                  if (HasStrictInteriorVertex(b, a))
                      return new DeepNestPolygonPairCheck687 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "b-inside-a" };

                  // Catches overlaps that the earlier tests miss, such as two identical squares
                  // placed on top of each other: no edge crosses properly and no vertex lies
                  // strictly inside.
                  if (HasInteriorAreaOverlap(a, b))
                      return new DeepNestPolygonPairCheck687 { HasHardOverlap = true, MinimumGapMm = 0.0, Reason = "area-overlap" };

                  double segmentDistance = MinimumSegmentDistance(a, b);
                  check.MinimumGapMm = Math.Min(check.MinimumGapMm, segmentDistance);
              }
          }

          // When either side has no contours the loops never run, and the gap is reported as 0.
          if (check.MinimumGapMm == double.MaxValue)
              check.MinimumGapMm = 0.0;

          // A gap is a buffer break only when it is more than Epsilon below the buffer; with
          // buffer 2, a gap of 1.9995 passes and 1.99 fails.
          if (bufferMm > Epsilon && check.MinimumGapMm < bufferMm - Epsilon)
          {
              check.BufferViolation = true;
              check.Reason = "gap-below-buffer";
          }

          return check;
      }

      /// <summary>
      /// Returns the variant's contours with their bounding box moved to (x, y); contours with
      /// fewer than three points are dropped, as in the normalisation.
      /// </summary>
      private static IReadOnlyList<IReadOnlyList<Point>> TransformMaterialContours(PreparedPolygon variant, double x, double y)
      {
          var result = new List<IReadOnlyList<Point>>();
          foreach (IReadOnlyList<Point> contour in NormalizeMaterialContours(variant))
          {
              if (contour.Count < 3)
                  continue;

              result.Add(PolygonPreprocessor.Translate(contour, x, y));
          }

          return result;
      }

      /// <summary>
      /// Moves the contours so that the collision bounds start at (0,0); with empty bounds no shift
      /// is applied.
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
      /// Walks every edge of a against every edge of b, including the closing edge.
      /// SegmentVertexCount stops a repeated closing point from forming a zero-length edge.
      /// </summary>
      private static bool HasProperCrossing(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
      {
          int aCount = SegmentVertexCount(a);
          int bCount = SegmentVertexCount(b);
          if (aCount < 2 || bCount < 2)
              return false;

          for (int i = 0; i < aCount; i++)
          {
              Point a1 = a[i];
              Point a2 = a[(i + 1) % aCount];
              for (int j = 0; j < bCount; j++)
              {
                  Point b1 = b[j];
                  Point b2 = b[(j + 1) % bCount];
                  if (PolygonPreprocessor.SegmentsProperlyIntersect(a1, a2, b1, b2))
                      return true;
              }
          }

          return false;
      }

      /// <summary>
      /// Tests every point of source, including a repeated closing point. A point on the target
      /// boundary does not count as inside.
      /// </summary>
      private static bool HasStrictInteriorVertex(IReadOnlyList<Point> source, IReadOnlyList<Point> target)
      {
          for (int i = 0; i < source.Count; i++)
          {
              if (PolygonPreprocessor.PointInPolygon(source[i], target, includeBoundary: false))
                  return true;
          }

          return false;
      }

      /// <summary>
      /// Smallest distance between any edge of a and any edge of b. It returns 0 when a contour has
      /// fewer than two distinct points, so such contours read as touching.
      /// </summary>
      private static double MinimumSegmentDistance(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
      {
          double best = double.MaxValue;
          int aCount = SegmentVertexCount(a);
          int bCount = SegmentVertexCount(b);
          if (aCount < 2 || bCount < 2)
              return 0.0;

          for (int i = 0; i < aCount; i++)
          {
              Point a1 = a[i];
              Point a2 = a[(i + 1) % aCount];
              for (int j = 0; j < bCount; j++)
              {
                  Point b1 = b[j];
                  Point b2 = b[(j + 1) % bCount];
                  best = Math.Min(best, SegmentDistance(a1, a2, b1, b2));
              }
          }

          return best == double.MaxValue ? 0.0 : best;
      }

      /// <summary>
      /// True only when the bounding-box gap is larger than the buffer by more than Epsilon. With
      /// buffer 2, a gap of 3 is skipped and a gap of 2.0005 is still tested exactly.
      /// </summary>
      private static bool ShouldSkipExactPair(double aabbGap, double bufferMm)
      {
          double safeBuffer = Math.Max(0.0, bufferMm);
          return aabbGap > safeBuffer + Epsilon;
      }

      /// <summary>
      /// Probe points are built inside each contour and checked to be strictly inside it, since the
      /// centroid of a concave shape can lie outside, and then tested against the other contour.
      /// </summary>
      private static bool HasInteriorAreaOverlap(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
      {
          foreach (Point probe in BuildInteriorProbePoints(a))
          {
              if (PolygonPreprocessor.PointInPolygon(probe, a, includeBoundary: false) &&
                  PolygonPreprocessor.PointInPolygon(probe, b, includeBoundary: false))
                  return true;
          }

          foreach (Point probe in BuildInteriorProbePoints(b))
          {
              if (PolygonPreprocessor.PointInPolygon(probe, b, includeBoundary: false) &&
                  PolygonPreprocessor.PointInPolygon(probe, a, includeBoundary: false))
                  return true;
          }

          return false;
      }

      /// <summary>
      /// Up to 14 probes: the area centroid, the bounding-box centre and up to 12 points pulled 85%
      /// of the way from evenly spaced vertices to the centroid. For example, 30 vertices give step
      /// 2 and use vertices 0, 2, …, 22.
      /// </summary>
      private static IEnumerable<Point> BuildInteriorProbePoints(IReadOnlyList<Point> polygon)
      {
          int count = SegmentVertexCount(polygon);
          if (count < 3)
              yield break;

          Point centroid = PolygonCentroid(polygon, count);
          yield return centroid;

          Rect bounds = BoundsOf(polygon, count);
          yield return new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);

          int step = Math.Max(1, count / 12);
          int emitted = 0;
          for (int i = 0; i < count && emitted < 12; i += step, emitted++)
          {
              Point v = polygon[i];
              yield return new Point(centroid.X * 0.85 + v.X * 0.15, centroid.Y * 0.85 + v.Y * 0.15);
          }
      }

      /// <summary>
      /// Shoelace centroid. For the square (0,0), (10,0), (10,10), (0,10) the cross terms add up to
      /// 200 and the sums to 3000, so k = 1/600 gives (5,5). A near-zero area falls back to the
      /// bounding-box centre.
      /// </summary>
      private static Point PolygonCentroid(IReadOnlyList<Point> polygon, int count)
      {
          double twiceSignedArea = 0.0;
          double cx = 0.0;
          double cy = 0.0;

          for (int i = 0; i < count; i++)
          {
              Point p1 = polygon[i];
              Point p2 = polygon[(i + 1) % count];
              double cross = p1.X * p2.Y - p2.X * p1.Y;
              twiceSignedArea += cross;
              cx += (p1.X + p2.X) * cross;
              cy += (p1.Y + p2.Y) * cross;
          }

          if (Math.Abs(twiceSignedArea) > 1e-9)
          {
              double k = 1.0 / (3.0 * twiceSignedArea);
              return new Point(cx * k, cy * k);
          }

          Rect b = BoundsOf(polygon, count);
          return new Point(b.Left + b.Width * 0.5, b.Top + b.Height * 0.5);
      }

      /// <summary>
      /// The caller must pass count ≥ 1; only the first count points are read, which leaves out a
      /// repeated closing point.
      /// </summary>
      private static Rect BoundsOf(IReadOnlyList<Point> polygon, int count)
      {
          double left = polygon[0].X;
          double top = polygon[0].Y;
          double right = polygon[0].X;
          double bottom = polygon[0].Y;

          for (int i = 1; i < count; i++)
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
      /// A contour whose last point repeats the first within Epsilon is treated as closed, so five
      /// points with the last equal to the first give four edges.
      /// </summary>
      private static int SegmentVertexCount(IReadOnlyList<Point> contour)
      {
          if (contour.Count > 1 && Distance(contour[0], contour[contour.Count - 1]) <= Epsilon)
              return contour.Count - 1;
          return contour.Count;
      }

      /// <summary>
      /// Two segments that do not cross come closest at one of their endpoints, so the four
      /// endpoint-to-segment distances are enough; segments that cross properly are at distance 0.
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
      /// Projects p onto the segment and clamps the position to [0,1]. For a(0,0), b(10,0),
      /// p(15,3), t = 1.5 is clamped to 1, giving the nearest point (10,0) and a distance of about
      /// 5.83. A zero-length segment falls back to the distance from point to point.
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

          double t = (wx * vx + wy * vy) / len2;
          t = Math.Max(0.0, Math.Min(1.0, t));
          double dx = p.X - (a.X + t * vx);
          double dy = p.Y - (a.Y + t * vy);
          return Math.Sqrt(dx * dx + dy * dy);
      }

      /// <summary>
      /// Takes every step-th point and at most maxPerContour per contour. With 40 usable points and
      /// a limit of 18, step is 2 and indices 0–34 are emitted, so the tail of a contour may be
      /// left out.
      /// </summary>
      private static IEnumerable<Point> SampleVertices(IReadOnlyList<IReadOnlyList<Point>> contours, int maxPerContour)
      {
          foreach (IReadOnlyList<Point> contour in contours)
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
      /// Returns Rect.Empty when no contour has any point, and the caller uses that to reject the
      /// candidate.
      /// </summary>
      private static Rect ComputeUnionBounds(IReadOnlyList<IReadOnlyList<Point>> contours)
      {
          bool hasAny = false;
          double left = 0, top = 0, right = 0, bottom = 0;

          foreach (IReadOnlyList<Point> contour in contours)
          {
              foreach (Point p in contour)
              {
                  if (!hasAny)
                  {
                      left = right = p.X;
                      top = bottom = p.Y;
                      hasAny = true;
                      continue;
                  }

                  left = Math.Min(left, p.X);
                  top = Math.Min(top, p.Y);
                  right = Math.Max(right, p.X);
                  bottom = Math.Max(bottom, p.Y);
              }
          }

          return hasAny ? new Rect(left, top, Math.Max(0.0, right - left), Math.Max(0.0, bottom - top)) : Rect.Empty;
      }

      /// <summary>
      /// Adds up the absolute area of every collision contour, so each contour adds its own area
      /// whatever its winding direction.
      /// </summary>
      private static double CollisionArea(PreparedPolygon variant)
      {
          double area = 0.0;
          foreach (IReadOnlyList<Point> contour in variant.CollisionContours)
              area += Math.Abs(SignedArea(contour));
          return area;
      }

      /// <summary>
      /// Shoelace formula, positive or negative depending on the winding; fewer than three points
      /// give 0.
      /// </summary>
      private static double SignedArea(IReadOnlyList<Point> points)
      {
          if (points.Count < 3) return 0.0;
          double sum = 0.0;
          for (int i = 0; i < points.Count; i++)
          {
              Point a = points[i];
              Point b = points[(i + 1) % points.Count];
              sum += a.X * b.Y - b.X * a.Y;
          }
          return sum * 0.5;
      }

      /// <summary>
      /// Euclidean gap between two boxes, 0 when they touch or overlap. A box ending at X 100 and
      /// one starting at 103 with overlapping Y ranges are 3 apart.
      /// </summary>
      private static double BoundsGap(Rect a, Rect b)
      {
          double dx = Math.Max(0.0, Math.Max(a.Left - b.Right, b.Left - a.Right));
          double dy = Math.Max(0.0, Math.Max(a.Top - b.Bottom, b.Top - a.Bottom));
          return Math.Sqrt(dx * dx + dy * dy);
      }

      /// <summary>
      /// How far a box reaches past the left edge, the top edge or the strip height, whichever is
      /// largest. A bottom of 305 on a 300 strip gives 5; with no positive strip height the bottom
      /// is not checked.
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
      /// Negative values become 0 before rounding, so snapped coordinates are never negative.
      /// </summary>
      private static double Snap(double value) => Math.Round(Math.Max(0.0, value) / CandidateSnapMm) * CandidateSnapMm;
      /// <summary>
      /// Invariant culture with up to three decimals: 1.23456 prints as "1.235" and 2.0 as "2".
      /// </summary>
      private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

      /// <summary>
      /// Replaces line breaks with spaces so each label stays on one line of the report; a blank
      /// name becomes "piece".
      /// </summary>
      private static string PieceLabel(IsoPiece piece)
      {
          string name = piece.Name ?? string.Empty;
          return string.IsNullOrWhiteSpace(name) ? "piece" : name.Replace('\r', ' ').Replace('\n', ' ');
      }

      /// <summary>
      /// Writes the plain-text report and returns its path. The file name uses a timestamp to the
      /// second, so two runs within the same second write to the same path and the second run
      /// replaces the first file.
      /// </summary>
      private static string WriteReport(DeepNestPolygonShadowJob687 job, DeepNestPolygonShadowResult687 result, TimeSpan elapsed)
      {
          string folder = ResolveBenchmarkFolder();
          // CreateDirectory does nothing when the folder already exists; an IO failure here or at
          // the write propagates up to the catch in the entry method.
          Directory.CreateDirectory(folder);
          string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
          string path = Path.Combine(folder, "DeepNestInternalPolygonShadowReport_PATCH687_" + stamp + ".txt");

          var sb = new StringBuilder();
          sb.AppendLine("PATCH 687 - DeepNest Internal Polygon Shadow Validation");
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
          sb.AppendLine();
          sb.AppendLine("Placed polygon-shadow pieces");
          sb.AppendLine("---------------------------");
          // Long lists are cut at their caps and a line with the number of omitted entries is
          // added.
          foreach (DeepNestPolygonShadowPlacement687 p in result.Placements.Take(MaxDetailedPlacementsInReport))
              sb.AppendLine("#" + p.Order.ToString(CultureInfo.InvariantCulture) + " " + p.SolverId + " rot=" + F(p.RotationDeg) + " x=" + F(p.X) + " y=" + F(p.Y) + " bbox=(" + F(p.Bounds.Left) + "," + F(p.Bounds.Top) + ")-(" + F(p.Bounds.Right) + "," + F(p.Bounds.Bottom) + ") area=" + F(p.AreaMm2));
          if (result.Placements.Count > MaxDetailedPlacementsInReport)
              sb.AppendLine("... altri piazzamenti omessi: " + (result.Placements.Count - MaxDetailedPlacementsInReport).ToString());

          sb.AppendLine();
          sb.AppendLine("Unplaced polygon-shadow pieces");
          sb.AppendLine("-----------------------------");
          foreach (DeepNestPolygonShadowUnplaced687 u in result.Unplaced.Take(MaxDetailedUnplacedInReport))
              sb.AppendLine(u.SolverId + " reason=" + u.Reason);
          if (result.Unplaced.Count > MaxDetailedUnplacedInReport)
              sb.AppendLine("... altri non piazzati omessi: " + (result.Unplaced.Count - MaxDetailedUnplacedInReport).ToString());

          sb.AppendLine();
          sb.AppendLine("Problems / rejected examples");
          sb.AppendLine("----------------------------");
          foreach (string p in result.Problems.Take(MaxDetailedProblemsInReport))
              sb.AppendLine(p);
          // A single dash marks an empty problem list, so the section is never left blank.
          if (result.Problems.Count == 0)
              sb.AppendLine("-");

          sb.AppendLine();
          sb.AppendLine("Interpretazione");
          sb.AppendLine("---------------");
          sb.AppendLine("Questo layout resta shadow-only, ma usa gia' contorni materiali preparati, crossing, containment e distanza segmenti.");
          sb.AppendLine("Non e' ancora un NFP completo: il buffer e' verificato come distanza minima tra contorni, non come offset polygon robusto.");
          sb.AppendLine("Corregge il salto dei test esatti a buffer 0 e serve a capire se i candidati interni riescono a piazzare tutti i pezzi con geometria reale prima di introdurre beam/NFP pieno.");
          sb.AppendLine();
          sb.AppendLine("Next step");
          sb.AppendLine("---------");
          sb.AppendLine("PATCH 688: se il report 687 risulta credibile, usare questo validatore corretto per micro-beam interno e candidati NFP-lite migliori.");

          File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
          return path;
      }

      /// <summary>
      /// Reports go under the user's Documents folder, or under the application base directory when
      /// that path is empty.
      /// </summary>
      private static string ResolveBenchmarkFolder()
      {
          string root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
          if (string.IsNullOrWhiteSpace(root))
              root = AppContext.BaseDirectory;
          return Path.Combine(root, "PriveVia", "NestingBenchmarks");
      }
  }
}
