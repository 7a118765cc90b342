/*
 * Packs pieces into a strip of fixed height in a trial ("shadow") layout and writes a text report,
 * without changing the document. The entry point filters the inputs, builds a job of pieces, turns
 * each piece into origin-anchored 0° or 180° variants, and places them greedily. Each piece is
 * tried at corner points taken from the boxes already placed and tested only by bounding box
 * against them. The stopwatch started at entry bounds the placement loop, and the results feed
 * both the report file and the one-line summary returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PriveVia.Models;

using DeepNestShadowPoint685 = PriveVia.Services.DeepNestInternalPoint683;

namespace PriveVia.Services
{
    /// <summary>
    /// PATCH 685 - DeepNest Internal Shadow Placement.
    ///
    /// Obiettivo: avviare il vero motore interno DeepNest derivato, senza toccare il layout
    /// applicato oggi. Questo step prende pezzi e rotazioni, costruisce un ordine e genera un
    /// layout shadow con bottom-left/AABB diagnostico dentro la stessa strip del TXP 646/648.
    ///
    /// Non e' ancora carbon-copy-geo e non usa ancora NFP poligonale hard: serve a validare
    /// architettura, ordine, candidati, rotazioni e invarianti prima di sostituire il motore.
    /// </summary>
    public static class DeepNestInternalShadowPlacementEngine685
    {
        /// <summary>
        /// Tolerance in millimetres used throughout: the minimum size and area of a valid shape,
        /// the merging of near-equal vertices, matching rotations to 0 or 180, and the slack in the
        /// box-separation tests.
        /// </summary>
        private const double Epsilon = 0.001;
        /// <summary>
        /// Only the first 180 placements and first 120 unplaced pieces are listed in full in the
        /// report. The rest are reported as a count of omitted entries.
        /// </summary>
        private const int MaxDetailedPlacementsInReport = 180;
        private const int MaxDetailedUnplacedInReport = 120;

        /// <summary>
        /// Returns a single summary line rather than throwing. A null document or an empty piece
        /// list gives "attempted=no", and any exception, including one from writing the report,
        /// gives "failed=si" with the exception message.
        /// </summary>
        public static string BuildPatch685ShadowPlacement(
            IsoDocument document,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<double> rotations,
            double stripUpperBoundMm,
            double stripHeightMm,
            double bufferMm)
        {
            // The same stopwatch times the whole call, so the 8-second limit in the placement loop
            // also counts the time spent building the job.
            var watch = Stopwatch.StartNew();

            try
            {
                // Null pieces are dropped before indexing, so solver ids N1, N2, … follow the
                // order of the non-null pieces only.
                pieces = (pieces ?? Array.Empty<IsoPiece>()).Where(p => p != null).ToList();

                if (document == null)
                {
                    return "PATCH 685 DEEPNEST INTERNAL SHADOW PLACEMENT: attempted=no, reason=documento-nullo.";
                }

                if (pieces.Count == 0)
                {
                    return "PATCH 685 DEEPNEST INTERNAL SHADOW PLACEMENT: attempted=no, reason=nessun-pezzo.";
                }

                // Reduces the requested angles to a sorted, duplicate-free subset of {0, 180},
                // never empty, before any variant is built.
                var normalizedRotations = NormalizeRotations(rotations);
                var job = BuildJob(document, pieces, normalizedRotations, stripUpperBoundMm, stripHeightMm, bufferMm);
                var result = BuildShadowPlacement(job, watch);

                var reportPath = WriteReport(job, result, watch.Elapsed);
                // Status ranking: every valid piece placed gives ready-for-polygon-nfp-validation,
                // some placed gives needs-nfp-or-better-candidate-generation, and none placed
                // gives placement-seed-check-required. Zero valid pieces also falls into the last
                // case, because PlacedCount > 0 is required for the first.
                var status = result.PlacedCount == job.ValidPieceCount && result.PlacedCount > 0
                    ? "ready-for-polygon-nfp-validation"
                    : result.PlacedCount > 0
                        ? "needs-nfp-or-better-candidate-generation"
                        : "placement-seed-check-required";

                return
                    "PATCH 685 DEEPNEST INTERNAL SHADOW PLACEMENT: attempted=si, mode=shadow-only, " +
                    $"pieces={job.ValidPieceCount}/{job.Pieces.Count}, placed={result.PlacedCount}/{job.ValidPieceCount}, " +
                    $"unplaced={result.Unplaced.Count}, rotations-used={result.Rotation180Count180Aware}, " +
                    $"candidates-tested={result.CandidatesTested}, rejected-height={result.RejectedByHeight}, " +
                    $"rejected-aabb={result.RejectedByAabb}, envelope={F(result.EnvelopeWidthMm)}x{F(result.EnvelopeHeightMm)}mm, " +
                    $"strip-height={F(job.StripHeightMm)}mm, utilization-strip={F(result.StripUtilizationPercent)}%, " +
                    $"next={status}, report={reportPath}.";
            }
            catch (Exception ex)
            {
                return "PATCH 685 DEEPNEST INTERNAL SHADOW PLACEMENT: attempted=si, failed=si, reason=" + ex.Message;
            }
        }

        /// <summary>
        /// Strip bounds come from the caller when positive, and from the document otherwise. The
        /// buffer is clamped so that a negative value acts as zero clearance.
        /// </summary>
        private static DeepNestShadowJob685 BuildJob(
            IsoDocument document,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<double> rotations,
            double stripUpperBoundMm,
            double stripHeightMm,
            double bufferMm)
        {
            // The width falls back to the document width when there is no placement area or its
            // width is not positive.
            var stripWidth = document.PlacementArea?.WidthMm > 0 ? document.PlacementArea.WidthMm : document.Width;
            var stripHeight = document.Height;
            if (document.PlacementArea != null && document.PlacementArea.HeightMm > 0)
            {
                // The height takes the larger of the document height and the placement-area
                // height. For example, a 300 mm document with a 450 mm area gives 450.
                stripHeight = Math.Max(stripHeight, document.PlacementArea.HeightMm);
            }

            var job = new DeepNestShadowJob685
            {
                CreatedAt = DateTime.Now,
                SourcePath = document.SourcePath ?? string.Empty,
                StripUpperBoundMm = stripUpperBoundMm > 0 ? stripUpperBoundMm : stripWidth,
                StripHeightMm = stripHeightMm > 0 ? stripHeightMm : stripHeight,
                BufferMm = Math.Max(0.0, bufferMm)
            };

            // Invalid pieces are still added to the job so they appear in the total piece count.
            // The placement stage skips them.
            for (int i = 0; i < pieces.Count; i++)
            {
                job.Pieces.Add(BuildPiece(pieces[i], i + 1, rotations));
            }

            return job;
        }

        /// <summary>
        /// Turns one input piece into a job entry. The contour is cleaned, checked for at least 3
        /// points, a non-degenerate box and a non-zero area, then moved so its box starts at (0,0).
        /// Each surviving rotation then becomes a variant.
        /// </summary>
        private static DeepNestShadowPiece685 BuildPiece(IsoPiece piece, int index, IReadOnlyList<double> rotations)
        {
            var item = new DeepNestShadowPiece685
            {
                Index = index,
                SolverId = "N" + index.ToString(CultureInfo.InvariantCulture),
                SourceName = piece.Name ?? string.Empty,
                RawPointCount = piece.Contour?.Count ?? 0
            };

            var clean = ExtractCleanContour(piece, out var diagnostic);
            item.CleanPointCount = clean.Count;

            if (clean.Count < 3)
            {
                item.IsValid = false;
                item.InvalidReason = string.IsNullOrWhiteSpace(diagnostic) ? "contorno-con-meno-di-3-punti" : diagnostic;
                return item;
            }

            // Bounding box of the cleaned contour. Its width and height are the piece size used
            // for ordering and for 180° mirroring.
            var minX = clean.Min(p => p.X);
            var minY = clean.Min(p => p.Y);
            var maxX = clean.Max(p => p.X);
            var maxY = clean.Max(p => p.Y);
            var width = Math.Max(0.0, maxX - minX);
            var height = Math.Max(0.0, maxY - minY);

            if (width <= Epsilon || height <= Epsilon)
            {
                item.IsValid = false;
                item.InvalidReason = "bounds-degeneri";
                return item;
            }

            // Shifts every vertex so the minimum corner is the origin. For example, a contour
            // spanning x 50..90 and y 10..30 becomes 0..40 by 0..20.
            var normalized = clean.Select(p => new DeepNestShadowPoint685(p.X - minX, p.Y - minY)).ToList();
            // Absolute shoelace area, so clockwise and counter-clockwise contours both give a
            // positive area.
            var areaAbs = Math.Abs(ComputeSignedArea(normalized));

            if (areaAbs <= Epsilon)
            {
                item.IsValid = false;
                item.InvalidReason = "area-zero-o-degenerata";
                return item;
            }

            item.IsValid = true;
            item.WidthMm = width;
            item.HeightMm = height;
            item.AreaMm2 = areaAbs;

            // One variant per normalized rotation, in ascending order. The placement loop
            // therefore tries 0° before 180°, and that order breaks ties in score.
            foreach (var rot in rotations)
            {
                item.Variants.Add(BuildVariant(item, normalized, rot));
            }

            return item;
        }

        /// <summary>
        /// Builds a rotated copy of an origin-anchored contour and recomputes its box, area and
        /// validity. Only 0° and 180° are distinguished, and any other angle is treated as 0°.
        /// </summary>
        private static DeepNestShadowVariant685 BuildVariant(
            DeepNestShadowPiece685 piece,
            IReadOnlyList<DeepNestShadowPoint685> normalized,
            double rotationDeg)
        {
            var normalizedRotation = NormalizeRotation(rotationDeg);
            List<DeepNestShadowPoint685> points;

            if (Math.Abs(normalizedRotation - 180.0) <= Epsilon)
            {
                // A 180° turn about the box centre maps (x, y) to (W − x, H − y). In a 40×20 box,
                // (10, 2) becomes (30, 18), and the box size stays the same.
                points = normalized.Select(p => new DeepNestShadowPoint685(piece.WidthMm - p.X, piece.HeightMm - p.Y)).ToList();
                // Re-anchors the turned points at the origin, so both variants share the
                // convention that the minimum corner is (0,0).
                NormalizePointCloudInPlace(points);
            }
            else
            {
                // Copies the points so the variant never shares its list with the normalized piece
                // contour.
                points = normalized.Select(p => new DeepNestShadowPoint685(p.X, p.Y)).ToList();
            }

            var minX = points.Min(p => p.X);
            var minY = points.Min(p => p.Y);
            var maxX = points.Max(p => p.X);
            var maxY = points.Max(p => p.Y);
            var width = Math.Max(0, maxX - minX);
            var height = Math.Max(0, maxY - minY);
            var areaAbs = Math.Abs(ComputeSignedArea(points));

            return new DeepNestShadowVariant685
            {
                PieceSolverId = piece.SolverId,
                SourceName = piece.SourceName,
                RotationDeg = normalizedRotation,
                Points = points,
                WidthMm = width,
                HeightMm = height,
                AreaMm2 = areaAbs,
                IsValid = points.Count >= 3 && width > Epsilon && height > Epsilon && areaAbs > Epsilon,
                InvalidReason = points.Count < 3 ? "meno-di-3-punti" : width <= Epsilon || height <= Epsilon ? "bounds-degeneri" : areaAbs <= Epsilon ? "area-degenerata" : string.Empty
            };
        }

        /// <summary>
        /// Greedy placement. Pieces go largest first, and each one is placed at the lowest-scoring
        /// free candidate across its variants. Placements are appended in order, and the envelope,
        /// area sum and counters are updated after each one.
        /// </summary>
        private static DeepNestShadowPlacementResult685 BuildShadowPlacement(
            DeepNestShadowJob685 job,
            Stopwatch watch)
        {
            var result = new DeepNestShadowPlacementResult685
            {
                ValidPieceCount = job.ValidPieceCount
            };

            // Order: longest side first, then larger area, then original index for a stable
            // tie-break. Pieces with no valid variant never reach the loop and do not appear in
            // Unplaced.
            var orderedPieces = job.Pieces
                .Where(p => p.IsValid && p.Variants.Any(v => v.IsValid))
                .OrderByDescending(p => Math.Max(p.WidthMm, p.HeightMm))
                .ThenByDescending(p => p.AreaMm2)
                .ThenBy(p => p.Index)
                .ToList();

            foreach (var piece in orderedPieces)
            {
                DeepNestShadowCandidate685 best = null;

                // Candidates are regenerated for every variant from the current placements,
                // because placements only change between pieces.
                foreach (var variant in piece.Variants.Where(v => v.IsValid))
                {
                    foreach (var candidate in BuildCandidatePositions(result.Placements, job.BufferMm))
                    {
                        result.CandidatesTested++;

                        // Only the strip height is a hard limit. Width is left open and kept small
                        // by the score instead, since StripUpperBoundMm is only reported.
                        if (variant.HeightMm > job.StripHeightMm + Epsilon || candidate.Y + variant.HeightMm > job.StripHeightMm + Epsilon)
                        {
                            result.RejectedByHeight++;
                            continue;
                        }

                        if (candidate.X < -0.001 || candidate.Y < -0.001)
                        {
                            result.RejectedByBoundary++;
                            continue;
                        }

                        // Rejects a position whose box, grown by the buffer, meets any placed box.
                        if (OverlapsAnyAabb(candidate.X, candidate.Y, variant, result.Placements, job.BufferMm))
                        {
                            result.RejectedByAabb++;
                            continue;
                        }

                        // The envelope this placement would produce: the far edges of all boxes if
                        // the candidate were accepted.
                        var envelopeW = Math.Max(result.EnvelopeWidthMm, candidate.X + variant.WidthMm);
                        var envelopeH = Math.Max(result.EnvelopeHeightMm, candidate.Y + variant.HeightMm);
                        // The weights make the score mostly lexicographic: envelope width, then
                        // envelope height, then Y, then X. For example, W 500, H 200, y 0, x 300
                        // scores 500,200,300, while W 500, H 250, y 200, x 0 scores 500,252,000,
                        // so the first wins.
                        var score = envelopeW * 1000000.0 + envelopeH * 1000.0 + candidate.Y * 10.0 + candidate.X;

                        var c = new DeepNestShadowCandidate685
                        {
                            Piece = piece,
                            Variant = variant,
                            X = Snap(candidate.X),
                            Y = Snap(candidate.Y),
                            EnvelopeWidthMm = envelopeW,
                            EnvelopeHeightMm = envelopeH,
                            Score = score
                        };

                        // Strict less-than keeps the earliest candidate on equal scores: the first
                        // variant, then the lowest X, then the lowest Y.
                        if (best == null || c.Score < best.Score)
                        {
                            best = c;
                        }
                    }
                }

                // Without a candidate that fits the height and clears every box, the piece is
                // recorded as unplaced and the loop continues with the next one.
                if (best == null)
                {
                    result.Unplaced.Add(new DeepNestShadowUnplaced685
                    {
                        SolverId = piece.SolverId,
                        SourceName = piece.SourceName,
                        Reason = "nessun-candidato-aabb-dentro-strip"
                    });
                    continue;
                }

                var placement = new DeepNestShadowPlacement685
                {
                    SolverId = piece.SolverId,
                    SourceName = piece.SourceName,
                    RotationDeg = best.Variant.RotationDeg,
                    X = best.X,
                    Y = best.Y,
                    WidthMm = best.Variant.WidthMm,
                    HeightMm = best.Variant.HeightMm,
                    AreaMm2 = best.Variant.AreaMm2,
                    Order = result.Placements.Count + 1
                };

                // Order is taken from the list count before the append, so it runs 1, 2, 3… in
                // placement sequence.
                result.Placements.Add(placement);
                result.TotalPlacedAreaMm2 += placement.AreaMm2;
                result.EnvelopeWidthMm = Math.Max(result.EnvelopeWidthMm, placement.Right);
                result.EnvelopeHeightMm = Math.Max(result.EnvelopeHeightMm, placement.Bottom);
                // Counts placements that used the 180° variant. The report lists this count.
                if (Math.Abs(placement.RotationDeg - 180.0) <= Epsilon) result.Rotation180Count++;

                // Time limit: after 8 seconds, once at least a third of the ordered pieces
                // (minimum 1) are placed, the remaining pieces are marked unplaced and the loop
                // stops.
                if (watch.Elapsed.TotalSeconds > 8.0 && result.Placements.Count >= Math.Max(1, orderedPieces.Count / 3))
                {
                    foreach (var remaining in orderedPieces.Skip(result.Placements.Count))
                    {
                        // The membership checks keep a piece from being listed twice, once as
                        // placed or unplaced and again under the time-limit reason.
                        if (!result.Placements.Any(p => p.SolverId == remaining.SolverId)
                            && !result.Unplaced.Any(u => u.SolverId == remaining.SolverId))
                        {
                            result.Unplaced.Add(new DeepNestShadowUnplaced685
                            {
                                SolverId = remaining.SolverId,
                                SourceName = remaining.SourceName,
                                Reason = "timebox-diagnostica-shadow"
                            });
                        }
                    }
                    break;
                }
            }

            result.PlacedCount = result.Placements.Count;
            result.EnvelopeWidthMm = result.Placements.Count > 0 ? result.EnvelopeWidthMm : 0;
            result.EnvelopeHeightMm = result.Placements.Count > 0 ? result.EnvelopeHeightMm : 0;
            // Strip utilization divides placed area by envelope width times the full strip height.
            // For example, 30,000 mm² over 300 × 200 mm gives 50%.
            result.StripUtilizationPercent = result.EnvelopeWidthMm > Epsilon && job.StripHeightMm > Epsilon
                ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * job.StripHeightMm) * 100.0
                : 0;
            // Envelope utilization uses the actual used height instead of the strip height, so it
            // is never lower than the strip figure when both are computed.
            result.EnvelopeUtilizationPercent = result.EnvelopeWidthMm > Epsilon && result.EnvelopeHeightMm > Epsilon
                ? result.TotalPlacedAreaMm2 / (result.EnvelopeWidthMm * result.EnvelopeHeightMm) * 100.0
                : 0;

            return result;
        }

        /// <summary>
        /// Candidate positions, produced lazily. The first piece goes only at the origin. After
        /// that, every combination of X values (0, each left edge, each right edge plus buffer)
        /// with Y values (0, each top edge, each far edge plus buffer) is yielded.
        /// </summary>
        private static IEnumerable<DeepNestShadowPoint685> BuildCandidatePositions(
            IReadOnlyList<DeepNestShadowPlacement685> placed,
            double bufferMm)
        {
            if (placed.Count == 0)
            {
                yield return new DeepNestShadowPoint685(0, 0);
                yield break;
            }

            // Sorted sets merge equal snapped coordinates. With n placements, at most (2n+1)²
            // points are yielded, in ascending X and then ascending Y.
            var xs = new SortedSet<double>();
            var ys = new SortedSet<double>();
            xs.Add(0.0);
            ys.Add(0.0);

            foreach (var p in placed)
            {
                xs.Add(Snap(p.Right + bufferMm));
                xs.Add(Snap(Math.Max(0.0, p.X)));
                ys.Add(Snap(p.Bottom + bufferMm));
                ys.Add(Snap(Math.Max(0.0, p.Y)));
            }

            foreach (var x in xs)
            {
                foreach (var y in ys)
                {
                    yield return new DeepNestShadowPoint685(x, y);
                }
            }
        }

        /// <summary>
        /// Axis-aligned box test with clearance. Two boxes are apart when some gap between them is
        /// at least the buffer, allowing Epsilon of slack. For example, with a box ending at 100
        /// and a 5 mm buffer, a left edge at 105 passes and one at 104 does not.
        /// </summary>
        private static bool OverlapsAnyAabb(
            double x,
            double y,
            DeepNestShadowVariant685 variant,
            IReadOnlyList<DeepNestShadowPlacement685> placed,
            double bufferMm)
        {
            var left = x;
            var bottom = y;
            var right = x + variant.WidthMm;
            var top = y + variant.HeightMm;

            foreach (var p in placed)
            {
                var separated =
                    right + bufferMm <= p.X + Epsilon ||
                    p.Right + bufferMm <= left + Epsilon ||
                    top + bufferMm <= p.Y + Epsilon ||
                    p.Bottom + bufferMm <= bottom + Epsilon;

                // Returns on the first overlap found, so the order of the placed boxes does not
                // change the result.
                if (!separated) return true;
            }

            return false;
        }

        /// <summary>
        /// Cleans a contour. Null and non-finite points are skipped, a point within Epsilon of the
        /// previous kept point is dropped, and a closing point that repeats the first is removed.
        /// The reason is set when fewer than 3 points remain.
        /// </summary>
        private static List<DeepNestShadowPoint685> ExtractCleanContour(IsoPiece piece, out string reason)
        {
            reason = string.Empty;
            var result = new List<DeepNestShadowPoint685>();

            if (piece.Contour == null || piece.Contour.Count == 0)
            {
                reason = "contorno-vuoto";
                return result;
            }

            foreach (var p in piece.Contour)
            {
                if (p == null || double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))
                {
                    continue;
                }

                var point = new DeepNestShadowPoint685(p.X, p.Y);
                // Only consecutive duplicates are removed. A vertex repeated later in the path is
                // kept.
                if (result.Count == 0 || Distance(result[result.Count - 1], point) > Epsilon)
                {
                    result.Add(point);
                }
            }

            // Polygons stored closed, with the first point repeated at the end, become open so the
            // area and the variants do not count the repeated point twice.
            if (result.Count > 1 && Distance(result[0], result[result.Count - 1]) <= Epsilon)
            {
                result.RemoveAt(result.Count - 1);
            }

            if (result.Count < 3)
            {
                reason = "contorno-non-valido-dopo-pulizia";
            }

            return result;
        }

        /// <summary>
        /// Example: {-180, 90, 540} normalizes to 180, 0, 180, and removing duplicates and sorting
        /// gives {0, 180}. A null or empty input gives {0}.
        /// </summary>
        private static IReadOnlyList<double> NormalizeRotations(IReadOnlyList<double> rotations)
        {
            var result = (rotations ?? Array.Empty<double>())
                .Select(NormalizeRotation)
                .Where(r => Math.Abs(r) <= Epsilon || Math.Abs(r - 180.0) <= Epsilon)
                .Distinct(new RotationComparer685())
                .OrderBy(r => r)
                .ToList();

            if (result.Count == 0) result.Add(0.0);
            return result;
        }

        /// <summary>
        /// Wraps an angle into [0, 360) and snaps it to 0 or 180 within Epsilon. NaN, infinities
        /// and every other angle map to 0.
        /// </summary>
        private static double NormalizeRotation(double rotationDeg)
        {
            if (double.IsNaN(rotationDeg) || double.IsInfinity(rotationDeg)) return 0.0;
            // C# remainder keeps the sign, so -180 % 360 is -180 and the next line lifts it to
            // 180.
            var value = rotationDeg % 360.0;
            if (value < 0) value += 360.0;

            // Values just under 360, such as 359.9995, count as 0, matching a full turn.
            if (Math.Abs(value - 360.0) <= Epsilon || Math.Abs(value) <= Epsilon) return 0.0;
            if (Math.Abs(value - 180.0) <= Epsilon) return 180.0;

            // Essenziale per bordatura: nessun angolo libero usato dal core interno, solo 0 / 180.
            return 0.0;
        }

        /// <summary>
        /// Shifts the points so the smallest X and Y become zero. The list is left unchanged when
        /// empty.
        /// </summary>
        private static void NormalizePointCloudInPlace(List<DeepNestShadowPoint685> points)
        {
            if (points.Count == 0) return;
            var minX = points.Min(p => p.X);
            var minY = points.Min(p => p.Y);
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = new DeepNestShadowPoint685(points[i].X - minX, points[i].Y - minY);
            }
        }

        /// <summary>
        /// Shoelace formula over the closed ring. The last edge wraps back to the first point, and
        /// fewer than 3 points give 0.
        /// </summary>
        private static double ComputeSignedArea(IReadOnlyList<DeepNestShadowPoint685> points)
        {
            if (points.Count < 3) return 0.0;
            double sum = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum * 0.5;
        }

        private static double Distance(DeepNestShadowPoint685 a, DeepNestShadowPoint685 b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Clamps to non-negative and rounds to 0.001 mm with Math.Round's default to-even midpoint
        /// rule. Candidate coordinates therefore never go below zero.
        /// </summary>
        private static double Snap(double value)
        {
            return Math.Round(Math.Max(0.0, value), 3);
        }

        /// <summary>
        /// Invariant-culture number with up to three decimals and no trailing zeros, so 12.5 prints
        /// as "12.5" and 3 as "3".
        /// </summary>
        private static string F(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tolerant equality for Distinct over rotations. The hash buckets values by multiples of
        /// Epsilon, and after normalization the inputs are exactly 0 or 180.
        /// </summary>
        private sealed class RotationComparer685 : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) <= Epsilon;
            public int GetHashCode(double obj) => Math.Round(obj / Epsilon).GetHashCode();
        }

        /// <summary>
        /// Writes the report to the benchmarks folder and returns its path. The header has totals
        /// and counters, followed by capped lists of placed and unplaced pieces and a closing
        /// interpretation note.
        /// </summary>
        private static string WriteReport(DeepNestShadowJob685 job, DeepNestShadowPlacementResult685 result, TimeSpan elapsed)
        {
            var folder = ResolveBenchmarkFolder();
            Directory.CreateDirectory(folder);

            // The timestamp has one-second resolution. Two runs in the same second get the same
            // file name, and WriteAllText replaces the earlier file.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var path = Path.Combine(folder, "DeepNestInternalPlacementReport_PATCH685_" + stamp + ".txt");

            var sb = new StringBuilder();
            sb.AppendLine("PATCH 685 - DeepNest Internal Shadow Placement");
            sb.AppendLine("==============================================");
            sb.AppendLine("Mode: shadow-only / nessun piazzato applicato");
            sb.AppendLine("Created: " + job.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Source: " + (string.IsNullOrWhiteSpace(job.SourcePath) ? "-" : job.SourcePath));
            sb.AppendLine("Strip: " + F(job.StripUpperBoundMm) + " x " + F(job.StripHeightMm) + " mm");
            sb.AppendLine("Buffer: " + F(job.BufferMm) + " mm");
            sb.AppendLine("Pieces: " + job.Pieces.Count.ToString());
            sb.AppendLine("Valid pieces: " + job.ValidPieceCount.ToString());
            sb.AppendLine("Placed: " + result.PlacedCount.ToString() + "/" + job.ValidPieceCount.ToString());
            sb.AppendLine("Unplaced: " + result.Unplaced.Count.ToString());
            sb.AppendLine("Envelope: " + F(result.EnvelopeWidthMm) + " x " + F(result.EnvelopeHeightMm) + " mm");
            sb.AppendLine("Utilization over strip envelope: " + F(result.StripUtilizationPercent) + "%");
            sb.AppendLine("Utilization over actual envelope: " + F(result.EnvelopeUtilizationPercent) + "%");
            sb.AppendLine("Candidates tested: " + result.CandidatesTested.ToString());
            sb.AppendLine("Rejected by height: " + result.RejectedByHeight.ToString());
            sb.AppendLine("Rejected by AABB: " + result.RejectedByAabb.ToString());
            sb.AppendLine("Rejected by boundary: " + result.RejectedByBoundary.ToString());
            sb.AppendLine("Rotation 180 placements: " + result.Rotation180Count.ToString());
            sb.AppendLine("Elapsed: " + elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture) + " ms");
            sb.AppendLine();

            sb.AppendLine("Placed shadow pieces");
            sb.AppendLine("--------------------");
            // Entries appear in placement order, with their snapped coordinates and the size of
            // the chosen variant.
            foreach (var p in result.Placements.Take(MaxDetailedPlacementsInReport))
            {
                sb.AppendLine("#" + p.Order.ToString(CultureInfo.InvariantCulture) + " " + p.SolverId +
                              " name=" + Safe(p.SourceName) +
                              " rot=" + F(p.RotationDeg) +
                              " x=" + F(p.X) +
                              " y=" + F(p.Y) +
                              " size=" + F(p.WidthMm) + "x" + F(p.HeightMm) +
                              " area=" + F(p.AreaMm2));
            }

            // When the cap is exceeded, a line gives how many placements were not listed, so the
            // total can still be reconstructed.
            if (result.Placements.Count > MaxDetailedPlacementsInReport)
            {
                sb.AppendLine("... altri piazzamenti omessi: " + (result.Placements.Count - MaxDetailedPlacementsInReport).ToString());
            }

            sb.AppendLine();
            sb.AppendLine("Unplaced shadow pieces");
            sb.AppendLine("----------------------");
            foreach (var u in result.Unplaced.Take(MaxDetailedUnplacedInReport))
            {
                sb.AppendLine(u.SolverId + " name=" + Safe(u.SourceName) + " reason=" + u.Reason);
            }

            if (result.Unplaced.Count > MaxDetailedUnplacedInReport)
            {
                sb.AppendLine("... altri non piazzati omessi: " + (result.Unplaced.Count - MaxDetailedUnplacedInReport).ToString());
            }

            sb.AppendLine();
            sb.AppendLine("Interpretazione");
            sb.AppendLine("---------------");
            sb.AppendLine("Questo layout e' solo AABB/bottom-left: non usa ancora vero NFP poligonale e non e' hard-valid industriale.");
            sb.AppendLine("Serve per validare ordine, generazione candidati, rotazioni 0/180, altezza strip ed envelope prima del solver interno reale.");
            sb.AppendLine();
            sb.AppendLine("Next step");
            sb.AppendLine("---------");
            sb.AppendLine("PATCH 686: aggiungere validazione kernel/poligono shadow sui placement 685 e iniziare a sostituire AABB con candidati NFP-lite/vertex-offset filtrati.");

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Uses the user's Documents folder and falls back to the application directory when that
        /// path is empty.
        /// </summary>
        private static string ResolveBenchmarkFolder()
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(documents)) documents = AppContext.BaseDirectory;
            return Path.Combine(documents, "PriveVia", "NestingBenchmarks");
        }

        /// <summary>
        /// Replaces a blank name with "-" and turns carriage returns and line feeds into spaces, so
        /// each report entry stays on one line.
        /// </summary>
        private static string Safe(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
