/*
 * Builds a geometry diagnostic for pieces on a strip, writes it to a text file, and returns a
 * one-line summary; it places nothing and only reads the document and pieces.
 * BuildPatch684Diagnostic filters the inputs and reduces the rotations to 0 and 180. BuildJob then
 * turns each piece into a cleaned contour with its minimum corner at the origin, plus one variant
 * per rotation. BuildDiagnostic tests every valid variant against the strip and walks variant
 * pairs from different pieces under sample, point and time caps. WriteReport saves the counts and
 * records, and the summary carries the report path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PriveVia.Models;

using DeepNestNfpPoint684 = PriveVia.Services.DeepNestInternalPoint683;

namespace PriveVia.Services
{
    /// <summary>
    /// PATCH 684 - DeepNest internal NFP/IFP diagnostic.
    ///
    /// Inspired by the DeepNest/SVGnest idea of precomputing placement limits,
    /// but safely implemented in managed C# without iframes or external native
    /// solver processes. It computes candidate geometry metadata only and writes
    /// a text report: it does not place pieces and does not mutate the document.
    /// </summary>
    public static class DeepNestInternalNfpDiagnosticEngine684
    {
        /// <summary>
        /// Tolerance in mm, shared by point de-duplication, degenerate-bounds and area checks,
        /// rotation matching and the strip-fit slack.
        /// </summary>
        private const double Epsilon = 0.001;
        /// <summary>
        /// Pairs past this count are still added to the total but get no record, forbidden area or
        /// offset cloud.
        /// </summary>
        private const int MaxPairVariantSamples = 5000;
        /// <summary>
        /// Caps both the pair records kept in memory and the IFP lines printed in the report.
        /// </summary>
        private const int MaxDetailedPairsInReport = 120;
        /// <summary>
        /// The offset cloud stops at whichever limit is reached first: this many contributing
        /// pairs, or the total point budget below.
        /// </summary>
        private const int MaxOffsetCloudPairs = 160;
        private const int MaxOffsetCloudPointsTotal = 80000;

        /// <summary>
        /// Treats rotations within Epsilon as equal. Values reaching it are already exactly 0 or
        /// 180 from NormalizeRotation, so equal values also get equal hashes.
        /// </summary>
        private sealed class RotationComparer684 : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) <= Epsilon;
            public int GetHashCode(double obj) => Math.Round(obj / Epsilon).GetHashCode();
        }

        /// <summary>
        /// Every exception, including file errors from WriteReport, is caught and returned as a
        /// failed summary string, so callers never see a throw. The stopwatch starts here, so the
        /// time guard in BuildDiagnostic also counts the job-building time.
        /// </summary>
        public static string BuildPatch684Diagnostic(
            IsoDocument document,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<double> rotations,
            double stripUpperBoundMm,
            double stripHeightMm,
            double bufferMm)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                // Null entries are dropped and a null list becomes empty. The index-based solver
                // ids therefore count only non-null pieces.
                var list = pieces?.Where(p => p != null).ToList() ?? new List<IsoPiece>();
                if (document == null)
                    return "PATCH 684 DEEPNEST INTERNAL NFP/IFP: attempted=no, reason=documento-nullo.";
                if (list.Count == 0)
                    return "PATCH 684 DEEPNEST INTERNAL NFP/IFP: attempted=no, reason=nessun-pezzo.";

                var safeRotations = NormalizeRotations(rotations);
                var job = BuildJob(document, list, safeRotations, stripUpperBoundMm, stripHeightMm, bufferMm);
                var diagnostic = BuildDiagnostic(job, watch);
                var report = WriteReport(job, diagnostic, watch.Elapsed);

                // Readiness needs at least one valid variant, every valid variant fitting the
                // strip, and at least one sampled pair. A sampled pair needs two distinct pieces
                // with valid variants.
                string next = diagnostic.ValidVariantCount > 0 &&
                              diagnostic.IfpValidCount == diagnostic.ValidVariantCount &&
                              diagnostic.PairVariantSamples > 0
                    ? "ready-for-internal-placement-seeds"
                    : "geometry-or-strip-check-required";

                return $"PATCH 684 DEEPNEST INTERNAL NFP/IFP: attempted=si, mode=diagnostic-only, " +
                       $"pieces={diagnostic.ValidPieceCount}/{job.Pieces.Count}, variants={diagnostic.ValidVariantCount}, " +
                       $"ifp={diagnostic.IfpValidCount}/{diagnostic.ValidVariantCount}, " +
                       $"pair-variants={diagnostic.TotalPairVariantCount}, sampled={diagnostic.PairVariantSamples}, " +
                       $"bbox-nfp={diagnostic.BBoxNfpCount}, offset-cloud-pairs={diagnostic.OffsetCloudPairs}, " +
                       $"offsets={diagnostic.OffsetCloudDistinctCount}/{diagnostic.OffsetCloudRawCount}, " +
                       $"avg-forbidden-area={F(diagnostic.AverageForbiddenAreaMm2)}mm2, next={next}, report={report}.";
            }
            catch (Exception ex)
            {
                return "PATCH 684 DEEPNEST INTERNAL NFP/IFP: attempted=si, failed=si, reason=" + ex.Message;
            }
        }

        /// <summary>
        /// Board width comes from the placement area when that is positive, otherwise from the
        /// document width. Board height is the larger of the document height and the placement-area
        /// height. Non-positive strip arguments fall back to these values, and a negative buffer
        /// becomes 0.
        /// </summary>
        private static DeepNestNfpJob684 BuildJob(
            IsoDocument document,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<double> rotations,
            double stripUpperBoundMm,
            double stripHeightMm,
            double bufferMm)
        {
            double boardWidth = document.PlacementArea?.WidthMm > 0 ? document.PlacementArea.WidthMm : document.Width;
            double boardHeight = Math.Max(document.Height, document.PlacementArea?.HeightMm > 0 ? document.PlacementArea.HeightMm : 0.0);

            var job = new DeepNestNfpJob684
            {
                CreatedAt = DateTime.Now,
                SourcePath = document.SourcePath ?? string.Empty,
                StripUpperBoundMm = stripUpperBoundMm > 0 ? stripUpperBoundMm : boardWidth,
                StripHeightMm = stripHeightMm > 0 ? stripHeightMm : boardHeight,
                BufferMm = Math.Max(0.0, bufferMm)
            };

            // Indexes are 1-based, so solver ids read N1, N2 and so on in input order.
            for (int i = 0; i < pieces.Count; i++)
                job.Pieces.Add(BuildPiece(pieces[i], i + 1, rotations));

            return job;
        }

        /// <summary>
        /// An invalid piece keeps its raw and clean point counts and its reason but gets no
        /// variants. It therefore adds nothing to the variant, IFP or pair statistics.
        /// </summary>
        private static DeepNestNfpPiece684 BuildPiece(IsoPiece piece, int index, IReadOnlyList<double> rotations)
        {
            var result = new DeepNestNfpPiece684
            {
                Index = index,
                SolverId = "N" + index.ToString(CultureInfo.InvariantCulture),
                SourceName = piece.Name ?? string.Empty,
                RawPointCount = piece.Contour?.Count ?? 0
            };

            var baseContour = ExtractCleanContour(piece, out string invalidReason);
            result.CleanPointCount = baseContour.Count;
            if (baseContour.Count < 3)
            {
                result.IsValid = false;
                result.InvalidReason = string.IsNullOrWhiteSpace(invalidReason) ? "contorno-con-meno-di-3-punti" : invalidReason;
                return result;
            }

            // Bounds come from the cleaned contour, so skipped NaN or infinite points cannot
            // affect them.
            double minX = baseContour.Min(p => p.X), minY = baseContour.Min(p => p.Y);
            double maxX = baseContour.Max(p => p.X), maxY = baseContour.Max(p => p.Y);
            double width = Math.Max(0.0, maxX - minX), height = Math.Max(0.0, maxY - minY);
            if (width <= Epsilon || height <= Epsilon)
            {
                result.IsValid = false;
                result.InvalidReason = "bounds-degeneri";
                return result;
            }

            // Shifts the contour so its minimum corner sits at the origin. For example, a contour
            // spanning x 10..60 and y 5..25 becomes 0..50 and 0..20.
            var normalized = baseContour.Select(p => new DeepNestNfpPoint684(p.X - minX, p.Y - minY)).ToList();
            // Shoelace area. The sign depends on winding direction, so only the magnitude is
            // checked and stored.
            double signedArea = ComputeSignedArea(normalized);
            double absArea = Math.Abs(signedArea);
            if (absArea <= Epsilon)
            {
                result.IsValid = false;
                result.InvalidReason = "area-zero-o-degenerata";
                return result;
            }

            result.IsValid = true;
            result.WidthMm = width;
            result.HeightMm = height;
            result.AreaMm2 = absArea;

            // One variant per normalized rotation. With rotations 0 and 180, each valid piece
            // yields two variants.
            foreach (double rot in rotations)
                result.Variants.Add(BuildVariant(result, normalized, rot));

            return result;
        }

        /// <summary>
        /// Rotation by 180 degrees is done as a point reflection inside the bounding box, (x, y) to
        /// (W - x, H - y). In a 50 x 20 piece, point (10, 5) becomes (40, 15).
        /// </summary>
        private static DeepNestNfpVariant684 BuildVariant(
            DeepNestNfpPiece684 piece,
            IReadOnlyList<DeepNestNfpPoint684> normalized,
            double rotationDeg)
        {
            double rot = NormalizeRotation(rotationDeg);
            List<DeepNestNfpPoint684> transformed;
            if (Math.Abs(rot - 180.0) <= Epsilon)
            {
                transformed = normalized.Select(p => new DeepNestNfpPoint684(piece.WidthMm - p.X, piece.HeightMm - p.Y)).ToList();
                // Re-anchors the reflected points so their minimum corner is again at the origin.
                NormalizePointCloudInPlace(transformed);
            }
            else
            {
                // Any other normalized rotation, which after NormalizeRotation can only be 0,
                // keeps a copy of the points unchanged.
                transformed = normalized.Select(p => new DeepNestNfpPoint684(p.X, p.Y)).ToList();
            }

            // Bounds and area are recomputed from the transformed points. Validity is judged on
            // the variant itself, not copied from the piece.
            double minX = transformed.Min(p => p.X);
            double minY = transformed.Min(p => p.Y);
            double maxX = transformed.Max(p => p.X);
            double maxY = transformed.Max(p => p.Y);
            double width = Math.Max(0.0, maxX - minX);
            double height = Math.Max(0.0, maxY - minY);
            double area = Math.Abs(ComputeSignedArea(transformed));

            return new DeepNestNfpVariant684
            {
                PieceSolverId = piece.SolverId,
                SourceName = piece.SourceName,
                RotationDeg = rot,
                Points = transformed,
                WidthMm = width,
                HeightMm = height,
                AreaMm2 = area,
                IsValid = transformed.Count >= 3 && width > Epsilon && height > Epsilon && area > Epsilon,
                InvalidReason = transformed.Count < 3 ? "meno-di-3-punti" : width <= Epsilon || height <= Epsilon ? "bounds-degeneri" : area <= Epsilon ? "area-degenerata" : string.Empty
            };
        }

        /// <summary>
        /// Only valid variants are used, for the IFP counts and for the pairs alike. Pair counting,
        /// sampling and the offset cloud all run in one nested pass, which the time guard can cut
        /// short.
        /// </summary>
        private static DeepNestNfpDiagnostic684 BuildDiagnostic(DeepNestNfpJob684 job, Stopwatch watch)
        {
            var diagnostic = new DeepNestNfpDiagnostic684 { ValidPieceCount = job.Pieces.Count(p => p.IsValid) };
            var variants = job.Pieces.SelectMany(p => p.Variants.Where(v => v.IsValid)).ToList();
            diagnostic.ValidVariantCount = variants.Count;

            foreach (var variant in variants)
            {
                // A variant fits when both of its sides are within the strip plus Epsilon. Its IFP
                // is the range of allowed minimum-corner positions. For a 1000 x 500 strip and a
                // 200 x 100 variant, that is x 0..800 and y 0..400.
                bool ifpValid = variant.WidthMm <= job.StripUpperBoundMm + Epsilon && variant.HeightMm <= job.StripHeightMm + Epsilon;
                if (ifpValid)
                {
                    diagnostic.IfpValidCount++;
                    diagnostic.Ifps.Add(new DeepNestIfpRecord684
                    {
                        PieceSolverId = variant.PieceSolverId,
                        RotationDeg = variant.RotationDeg,
                        MinX = 0.0,
                        MinY = 0.0,
                        MaxX = Math.Max(0.0, job.StripUpperBoundMm - variant.WidthMm),
                        MaxY = Math.Max(0.0, job.StripHeightMm - variant.HeightMm)
                    });
                }
                else diagnostic.IfpInvalidCount++;
            }

            // Groups are ordered by ordinal string order, so N10 comes before N2. Only variants of
            // different pieces are paired, never two variants of the same piece.
            var grouped = variants.GroupBy(v => v.PieceSolverId).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
            long totalPairCount = 0;
            double totalForbiddenArea = 0.0;
            int sampled = 0;
            int offsetPairs = 0;
            long offsetPointsRaw = 0;
            int remainingOffsetBudget = MaxOffsetCloudPointsTotal;
            var distinctOffsets = new HashSet<string>(StringComparer.Ordinal);

            for (int a = 0; a < grouped.Count; a++)
            {
                for (int b = a + 1; b < grouped.Count; b++)
                {
                    foreach (var av in grouped[a])
                    {
                        foreach (var bv in grouped[b])
                        {
                            totalPairCount++;
                            // Once the sample cap is reached, continue keeps counting the total
                            // pairs without building any more records.
                            if (sampled >= MaxPairVariantSamples) continue;
                            sampled++;
                            diagnostic.PairVariantSamples = sampled;

                            var record = BuildPairRecord(av, bv, job.BufferMm);
                            diagnostic.BBoxNfpCount++;
                            totalForbiddenArea += record.ForbiddenAreaMm2;
                            if (diagnostic.PairRecords.Count < MaxDetailedPairsInReport)
                                diagnostic.PairRecords.Add(record);

                            // The raw count returned by AddOffsetCloud is deducted from the shared
                            // budget. A pair that adds nothing does not count as an offset-cloud
                            // pair.
                            if (offsetPairs < MaxOffsetCloudPairs && remainingOffsetBudget > 0)
                            {
                                int raw = AddOffsetCloud(av, bv, distinctOffsets, remainingOffsetBudget);
                                if (raw > 0)
                                {
                                    offsetPairs++;
                                    remainingOffsetBudget -= raw;
                                    // Adds the full product of the two vertex counts, even when
                                    // AddOffsetCloud stopped early at the budget.
                                    offsetPointsRaw += (long)av.Points.Count * bv.Points.Count;
                                }
                            }

                            // Once more than 4 seconds have elapsed and at least 500 pairs are
                            // sampled, each loop level breaks in turn. TotalPairVariantCount then
                            // holds only the pairs visited so far.
                            if (watch.Elapsed.TotalSeconds > 4.0 && sampled >= 500) break;
                        }
                        if (watch.Elapsed.TotalSeconds > 4.0 && sampled >= 500) break;
                    }
                    if (watch.Elapsed.TotalSeconds > 4.0 && sampled >= 500) break;
                }
                if (watch.Elapsed.TotalSeconds > 4.0 && sampled >= 500) break;
            }

            diagnostic.TotalPairVariantCount = totalPairCount;
            diagnostic.OffsetCloudPairs = offsetPairs;
            diagnostic.OffsetCloudRawCount = offsetPointsRaw;
            diagnostic.OffsetCloudDistinctCount = distinctOffsets.Count;
            // Averages only over pairs that got a record. With no sampled pairs the average is 0.
            diagnostic.AverageForbiddenAreaMm2 = diagnostic.BBoxNfpCount > 0 ? totalForbiddenArea / diagnostic.BBoxNfpCount : 0.0;
            return diagnostic;
        }

        /// <summary>
        /// Returns the range of offsets of B's minimum corner relative to A's where their bounding
        /// boxes, grown by the buffer, would overlap. For A 100 x 50, B 40 x 30 and a 2 mm buffer:
        /// dx is -42..102, dy is -32..52, and the area is 144 * 84 = 12096 mm2. CornerSeedCount is
        /// fixed at 16.
        /// </summary>
        private static DeepNestPairRecord684 BuildPairRecord(DeepNestNfpVariant684 a, DeepNestNfpVariant684 b, double bufferMm)
        {
            double dxMin = -b.WidthMm - bufferMm;
            double dxMax = a.WidthMm + bufferMm;
            double dyMin = -b.HeightMm - bufferMm;
            double dyMax = a.HeightMm + bufferMm;
            double forbiddenArea = Math.Max(0.0, dxMax - dxMin) * Math.Max(0.0, dyMax - dyMin);

            return new DeepNestPairRecord684
            {
                A = a.PieceSolverId,
                B = b.PieceSolverId,
                ARotationDeg = a.RotationDeg,
                BRotationDeg = b.RotationDeg,
                DxMin = dxMin,
                DxMax = dxMax,
                DyMin = dyMin,
                DyMax = dyMax,
                ForbiddenAreaMm2 = forbiddenArea,
                VertexOffsetRawCount = (long)a.Points.Count * b.Points.Count,
                CornerSeedCount = 16
            };
        }

        /// <summary>
        /// Adds every A-vertex minus B-vertex offset, rounded to 3 decimals and keyed as "dx;dy",
        /// into the shared set, so offsets repeated across pairs count once. It returns as soon as
        /// raw reaches the budget. With 4 x 5 vertices and a budget of 12, it returns 12.
        /// </summary>
        private static int AddOffsetCloud(DeepNestNfpVariant684 a, DeepNestNfpVariant684 b, HashSet<string> distinctOffsets, int remainingBudget)
        {
            if (remainingBudget <= 0 || a.Points.Count == 0 || b.Points.Count == 0) return 0;
            int raw = 0;
            for (int i = 0; i < a.Points.Count; i++)
            {
                for (int j = 0; j < b.Points.Count; j++)
                {
                    double dx = a.Points[i].X - b.Points[j].X;
                    double dy = a.Points[i].Y - b.Points[j].Y;
                    distinctOffsets.Add(Quantize(dx) + ";" + Quantize(dy));
                    raw++;
                    if (raw >= remainingBudget) return raw;
                }
            }
            return raw;
        }

        /// <summary>
        /// Skips null, NaN and infinite points, and drops any point within Epsilon of the previous
        /// kept point. It then drops a closing point that repeats the first one, so the polygon is
        /// stored open.
        /// </summary>
        private static List<DeepNestNfpPoint684> ExtractCleanContour(IsoPiece piece, out string reason)
        {
            reason = string.Empty;
            var raw = new List<DeepNestNfpPoint684>();
            if (piece.Contour == null || piece.Contour.Count == 0)
            {
                reason = "contorno-vuoto";
                return raw;
            }

            foreach (var p in piece.Contour)
            {
                if (p == null || double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y)) continue;
                var point = new DeepNestNfpPoint684(p.X, p.Y);
                if (raw.Count == 0 || Distance(raw[raw.Count - 1], point) > Epsilon) raw.Add(point);
            }

            if (raw.Count > 1 && Distance(raw[0], raw[raw.Count - 1]) <= Epsilon) raw.RemoveAt(raw.Count - 1);
            // The reason is set only when points existed but fewer than 3 survived. An empty
            // contour returns earlier with its own reason.
            if (raw.Count < 3) reason = "contorno-non-valido-dopo-pulizia";
            return raw;
        }

        /// <summary>
        /// NormalizeRotation already maps every input to 0 or 180, so the filter keeps them all,
        /// and 90 is kept as 0. For example, [90, -180, 540] becomes [0, 180, 180], then distinct
        /// and ordered [0, 180].
        /// </summary>
        private static IReadOnlyList<double> NormalizeRotations(IReadOnlyList<double> rotations)
        {
            var result = rotations?
                .Select(NormalizeRotation)
                .Where(r => Math.Abs(r) <= Epsilon || Math.Abs(r - 180.0) <= Epsilon)
                .Distinct(new RotationComparer684())
                .OrderBy(r => r)
                .ToList() ?? new List<double>();

            // A null, empty or all-filtered list defaults to 0 degrees only, so every valid piece
            // gets at least one variant.
            if (result.Count == 0) result.Add(0.0);
            return result;
        }

        /// <summary>
        /// Only 180 within Epsilon survives. Every other angle, as well as NaN or infinity, becomes
        /// 0. For example, -180 % 360 gives -180, plus 360 gives 180, which returns 180; 359.9995
        /// returns 0.
        /// </summary>
        private static double NormalizeRotation(double rotationDeg)
        {
            if (double.IsNaN(rotationDeg) || double.IsInfinity(rotationDeg)) return 0.0;
            double r = rotationDeg % 360.0;
            if (r < 0) r += 360.0;
            if (Math.Abs(r - 360.0) <= Epsilon || Math.Abs(r) <= Epsilon) return 0.0;
            if (Math.Abs(r - 180.0) <= Epsilon) return 180.0;
            return 0.0;
        }

        private static void NormalizePointCloudInPlace(List<DeepNestNfpPoint684> points)
        {
            if (points.Count == 0) return;
            double minX = points.Min(p => p.X), minY = points.Min(p => p.Y);
            for (int i = 0; i < points.Count; i++)
                points[i] = new DeepNestNfpPoint684(points[i].X - minX, points[i].Y - minY);
        }

        /// <summary>
        /// Shoelace formula over the closed ring, with the last point wrapping to the first. The
        /// result is positive for counter-clockwise winding with y pointing up.
        /// </summary>
        private static double ComputeSignedArea(IReadOnlyList<DeepNestNfpPoint684> points)
        {
            if (points.Count < 3) return 0.0;
            double area = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                var p1 = points[i];
                var p2 = points[(i + 1) % points.Count];
                area += (p1.X * p2.Y) - (p2.X * p1.Y);
            }
            return area * 0.5;
        }

        private static double Distance(DeepNestNfpPoint684 a, DeepNestNfpPoint684 b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// File names use a timestamp with one-second resolution, so two runs in the same second
        /// write to the same path and the later one overwrites. Directory and file errors propagate
        /// to the catch in BuildPatch684Diagnostic.
        /// </summary>
        private static string WriteReport(DeepNestNfpJob684 job, DeepNestNfpDiagnostic684 diagnostic, TimeSpan elapsed)
        {
            string folder = ResolveBenchmarkFolder();
            Directory.CreateDirectory(folder);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(folder, "DeepNestInternalNfpReport_PATCH684_" + stamp + ".txt");

            var sb = new StringBuilder();
            sb.AppendLine("PATCH 684 - DeepNest Internal NFP/IFP Diagnostic");
            sb.AppendLine("================================================");
            sb.AppendLine("Mode: diagnostic-only / nessun piazzato applicato");
            sb.AppendLine("Created: " + job.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Source: " + (string.IsNullOrWhiteSpace(job.SourcePath) ? "-" : job.SourcePath));
            sb.AppendLine("Strip: " + F(job.StripUpperBoundMm) + " x " + F(job.StripHeightMm) + " mm");
            sb.AppendLine("Buffer: " + F(job.BufferMm) + " mm");
            sb.AppendLine("Pieces: " + job.Pieces.Count);
            sb.AppendLine("Valid pieces: " + diagnostic.ValidPieceCount);
            sb.AppendLine("Valid variants: " + diagnostic.ValidVariantCount);
            sb.AppendLine("IFP valid: " + diagnostic.IfpValidCount + "/" + diagnostic.ValidVariantCount);
            sb.AppendLine("IFP invalid: " + diagnostic.IfpInvalidCount);
            sb.AppendLine("Pair variants total: " + diagnostic.TotalPairVariantCount);
            sb.AppendLine("Pair variants sampled: " + diagnostic.PairVariantSamples);
            sb.AppendLine("BBox NFP-lite records: " + diagnostic.BBoxNfpCount);
            sb.AppendLine("Offset cloud pairs: " + diagnostic.OffsetCloudPairs);
            sb.AppendLine("Offset cloud raw/distinct: " + diagnostic.OffsetCloudRawCount + "/" + diagnostic.OffsetCloudDistinctCount);
            sb.AppendLine("Average forbidden AABB-NFP area: " + F(diagnostic.AverageForbiddenAreaMm2) + " mm2");
            sb.AppendLine("Elapsed: " + elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture) + " ms");
            sb.AppendLine();
            sb.AppendLine("IFP strip records");
            sb.AppendLine("-----------------");
            // IFP lines are cut here at MaxDetailedPairsInReport. The omitted count is printed
            // below.
            foreach (var ifp in diagnostic.Ifps.Take(MaxDetailedPairsInReport))
                sb.AppendLine(ifp.PieceSolverId + " rot=" + F(ifp.RotationDeg) + " x=[" + F(ifp.MinX) + "," + F(ifp.MaxX) + "] y=[" + F(ifp.MinY) + "," + F(ifp.MaxY) + "]");
            if (diagnostic.Ifps.Count > MaxDetailedPairsInReport)
                sb.AppendLine("... altri IFP omessi: " + (diagnostic.Ifps.Count - MaxDetailedPairsInReport));
            sb.AppendLine();
            sb.AppendLine("AABB NFP-lite pair samples");
            sb.AppendLine("--------------------------");
            // Pair records were already capped during collection, so every stored record is
            // printed.
            foreach (var p in diagnostic.PairRecords)
                sb.AppendLine(p.A + "@" + F(p.ARotationDeg) + " vs " + p.B + "@" + F(p.BRotationDeg) +
                             " forbidden-dx=[" + F(p.DxMin) + "," + F(p.DxMax) + "] forbidden-dy=[" + F(p.DyMin) + "," + F(p.DyMax) + "]" +
                             " area=" + F(p.ForbiddenAreaMm2) + " vertex-offsets=" + p.VertexOffsetRawCount + " corner-seeds=" + p.CornerSeedCount);
            // The omitted count is the sampled pairs minus the stored records, not the unsampled
            // pairs from the total.
            if (diagnostic.PairVariantSamples > diagnostic.PairRecords.Count)
                sb.AppendLine("... altri pair samples omessi: " + (diagnostic.PairVariantSamples - diagnostic.PairRecords.Count));
            sb.AppendLine();
            sb.AppendLine("Interpretazione");
            sb.AppendLine("---------------");
            sb.AppendLine("IFP: rettangolo delle pose ammesse dentro la strip per ogni variante 0/180.");
            sb.AppendLine("AABB NFP-lite: primo recinto vietato degli offset relativi B rispetto ad A; non sostituisce il vero NFP poligonale.");
            sb.AppendLine("Offset cloud: primi seed vertice-vertice da cui la PATCH 685 potra' derivare pose bottom-left/sliding interne.");
            sb.AppendLine();
            sb.AppendLine("Next step");
            sb.AppendLine("---------");
            sb.AppendLine("PATCH 685: usare IFP + offset cloud per un primo placement interno shadow, con validazione documento/kernel e senza applicazione automatica.");

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Uses the user's Documents folder and falls back to the application base directory when
        /// it is unavailable.
        /// </summary>
        private static string ResolveBenchmarkFolder()
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(docs)) docs = AppContext.BaseDirectory;
            return Path.Combine(docs, "PriveVia", "NestingBenchmarks");
        }

        /// <summary>
        /// Both helpers use invariant culture with up to three decimals, so the decimal separator
        /// is always a dot and trailing zeros are dropped.
        /// </summary>
        private static string Quantize(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds the resolved strip size, buffer and the built pieces shared by BuildDiagnostic and
    /// WriteReport. Strip length and height here are already fallback-resolved and positive only
    /// when the board values are.
    /// </summary>
    internal sealed class DeepNestNfpJob684
    {
        public DateTime CreatedAt { get; set; }
        public string SourcePath { get; set; } = string.Empty;
        public double StripUpperBoundMm { get; set; }
        public double StripHeightMm { get; set; }
        public double BufferMm { get; set; }
        public List<DeepNestNfpPiece684> Pieces { get; } = new List<DeepNestNfpPiece684>();
    }

    /// <summary>
    /// Per-piece result of BuildPiece. WidthMm, HeightMm, AreaMm2 and Variants are filled only when
    /// IsValid is true; otherwise InvalidReason says why.
    /// </summary>
    internal sealed class DeepNestNfpPiece684
    {
        public int Index { get; set; }
        public string SolverId { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        public int RawPointCount { get; set; }
        public int CleanPointCount { get; set; }
        public bool IsValid { get; set; }
        public string InvalidReason { get; set; } = string.Empty;
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double AreaMm2 { get; set; }
        public List<DeepNestNfpVariant684> Variants { get; } = new List<DeepNestNfpVariant684>();
    }

    /// <summary>
    /// One rotated form of a piece. Points are stored open, with the minimum corner at the origin,
    /// and feed the IFP check, pair records and offset cloud only when IsValid is true.
    /// </summary>
    internal sealed class DeepNestNfpVariant684
    {
        public string PieceSolverId { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        public double RotationDeg { get; set; }
        public List<DeepNestNfpPoint684> Points { get; set; } = new List<DeepNestNfpPoint684>();
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double AreaMm2 { get; set; }
        public bool IsValid { get; set; }
        public string InvalidReason { get; set; } = string.Empty;
    }
}
