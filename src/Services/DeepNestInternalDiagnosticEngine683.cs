/*
 * Builds a read-only nesting model from a document's pieces and reports on it, without changing
 * the document. BuildPatch683Diagnostic filters the inputs and reduces the rotations to 0 and/or
 * 180. BuildJob then runs BuildPiece on each piece, which cleans the contour with
 * ExtractCleanContour, checks it and moves it to the origin. BuildPiece calls BuildVariant once
 * per rotation. WriteReport saves a plain-text report under the user's documents folder. The entry
 * point returns a one-line summary that includes the report path. The only thing the methods share
 * is the Epsilon tolerance; each call builds its own job objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PriveVia.Models;

namespace PriveVia.Services
{
    public static class DeepNestInternalDiagnosticEngine683
    {
        /// <summary>
        /// One tolerance for every geometric test: it is read as millimetres for point distances
        /// and bounds, square millimetres for areas and degrees for rotations.
        /// </summary>
        private const double Epsilon = 0.001;

        /// <summary>
        /// Always returns a single-line summary: for a null document, for no usable pieces, for an
        /// exception, and on success. A report file is written only on the success path.
        /// </summary>
        public static string BuildPatch683Diagnostic(IsoDocument document,
                                                     IReadOnlyList<IsoPiece> pieces,
                                                     IReadOnlyList<double> rotations,
                                                     double stripUpperBoundMm,
                                                     double stripHeightMm,
                                                     double bufferMm)
        {
            // The stopwatch starts before the inputs are filtered, so the elapsed time in the
            // report covers normalisation and job building. It does not cover writing the report.
            var diag = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // A null list and null entries are both dropped, so a list holding only nulls
                // returns the nessun-pezzo message. Solver ids are later numbered by position in
                // this filtered list.
                var safePieces = pieces?
                    .Where(p => p != null)
                    .ToList() ?? new List<IsoPiece>();

                if (document == null)
                    return "PATCH 683 DEEPNEST INTERNAL MODEL: attempted=no, reason=documento-nullo.";

                if (safePieces.Count == 0)
                    return "PATCH 683 DEEPNEST INTERNAL MODEL: attempted=no, reason=nessun-pezzo.";

                // The result is a sorted list of 0 and/or 180 that is never empty, and every piece
                // gets one variant per entry.
                var normalizedRotations = NormalizeRotations(rotations);
                var job = BuildJob(document, safePieces, normalizedRotations, stripUpperBoundMm, stripHeightMm, bufferMm);
                var report = WriteReport(job, diag.Elapsed);

                // Invalid pieces never get variants, so validVariants counts only variants of
                // valid pieces.
                int validPieces = job.Pieces.Count(p => p.IsValid);
                int invalidPieces = job.Pieces.Count - validPieces;
                int validVariants = job.Pieces.Sum(p => p.Variants.Count(v => v.IsValid));
                // Total valid area divided by the strip rectangle. For example, 1200 mm2 of pieces
                // on a 100 x 40 strip gives 0.3000. The value is 0 when either strip dimension is
                // not positive.
                double density = job.StripUpperBoundMm > 0 && job.StripHeightMm > 0
                    ? job.TotalAreaMm2 / (job.StripUpperBoundMm * job.StripHeightMm)
                    : 0;
                // Needs no invalid pieces and at least one valid variant per valid piece on
                // average. For example, 3 valid pieces with rotations 0/180 and 6 valid variants
                // give ready-for-nfp-diagnostic.
                string next = invalidPieces == 0 && validVariants >= validPieces
                    ? "ready-for-nfp-diagnostic"
                    : "geometry-cleanup-required";

                return "PATCH 683 DEEPNEST INTERNAL MODEL: attempted=si, mode=diagnostic-only, " +
                       $"pieces={validPieces}/{job.Pieces.Count}, invalid={invalidPieces}, " +
                       $"rotations={string.Join("/", normalizedRotations.Select(r => r.ToString("0.###", CultureInfo.InvariantCulture)))}, " +
                       $"variants={validVariants}, total-area={job.TotalAreaMm2.ToString("0.###", CultureInfo.InvariantCulture)}mm2, " +
                       $"strip={job.StripUpperBoundMm.ToString("0.###", CultureInfo.InvariantCulture)}x{job.StripHeightMm.ToString("0.###", CultureInfo.InvariantCulture)}mm, " +
                       $"density={density.ToString("0.0000", CultureInfo.InvariantCulture)}, next={next}, " +
                       "report=" + report + ".";
            }
            catch (Exception ex)
            {
                // Exceptions from any stage end up here with only the message, and no report path,
                // in the returned line. That includes directory creation and file writing in
                // WriteReport.
                return "PATCH 683 DEEPNEST INTERNAL MODEL: attempted=si, failed=si, reason=" + ex.Message;
            }
        }

        private static DeepNestInternalJob683 BuildJob(IsoDocument document,
                                                      IReadOnlyList<IsoPiece> pieces,
                                                      IReadOnlyList<double> rotations,
                                                      double stripUpperBoundMm,
                                                      double stripHeightMm,
                                                      double bufferMm)
        {
            // Width takes a positive PlacementArea width in place of the document width. Height
            // takes the larger of the document height and a positive PlacementArea height.
            double docWidth = document.PlacementArea != null && document.PlacementArea.WidthMm > 0
                ? document.PlacementArea.WidthMm
                : document.Width;
            double docHeight = Math.Max(document.Height, document.PlacementArea != null && document.PlacementArea.HeightMm > 0 ? document.PlacementArea.HeightMm : 0);

            var job = new DeepNestInternalJob683
            {
                CreatedAt = DateTime.Now,
                SourcePath = document.SourcePath ?? string.Empty,
                StripUpperBoundMm = stripUpperBoundMm > 0 ? stripUpperBoundMm : docWidth,
                StripHeightMm = stripHeightMm > 0 ? stripHeightMm : docHeight,
                BufferMm = Math.Max(0, bufferMm)
            };

            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                // Numbering starts at 1, so ids run N1, N2, … in input order.
                var item = BuildPiece(piece, i + 1, rotations);
                job.Pieces.Add(item);
            }

            // Invalid pieces keep AreaMm2 at 0; the filter also keeps them out of the total
            // explicitly.
            job.TotalAreaMm2 = job.Pieces.Where(p => p.IsValid).Sum(p => p.AreaMm2);
            return job;
        }

        /// <summary>
        /// Checks run in a fixed order: clean point count, then bounding box, then area. Each early
        /// return leaves the piece invalid with an empty Variants list.
        /// </summary>
        private static DeepNestInternalPiece683 BuildPiece(IsoPiece piece,
                                                          int index,
                                                          IReadOnlyList<double> rotations)
        {
            var item = new DeepNestInternalPiece683
            {
                Index = index,
                SolverId = "N" + index.ToString(CultureInfo.InvariantCulture),
                SourceName = piece.Name ?? string.Empty,
                NotchCount = piece.Notches?.Count ?? 0,
                HoleCount = piece.Holes?.Count ?? 0,
                SegmentCount = piece.Segments?.Count ?? 0
            };

            // The reason is used only if the cleaned contour has fewer than 3 points.
            var raw = ExtractCleanContour(piece, out string reason);
            // The raw count includes null and non-finite points, so the report's pts=clean/raw
            // shows how many were removed.
            item.RawPointCount = piece.Contour?.Count ?? 0;
            item.CleanPointCount = raw.Count;

            if (raw.Count < 3)
            {
                item.IsValid = false;
                item.InvalidReason = string.IsNullOrWhiteSpace(reason) ? "contorno-con-meno-di-3-punti" : reason;
                return item;
            }

            double minX = raw.Min(p => p.X);
            double minY = raw.Min(p => p.Y);
            double maxX = raw.Max(p => p.X);
            double maxY = raw.Max(p => p.Y);
            double width = Math.Max(0, maxX - minX);
            double height = Math.Max(0, maxY - minY);

            // A flat contour fails here with bounds-degeneri. A diagonal line of collinear points
            // passes this check but fails the area check below.
            if (width <= Epsilon || height <= Epsilon)
            {
                item.IsValid = false;
                item.InvalidReason = "bounds-degeneri";
                return item;
            }

            // Translating so the minimum corner sits at (0,0) means the box runs from 0 to width
            // and height. BuildVariant relies on that. LocalMin/Max keep the original offsets.
            var normalized = raw.Select(p => new DeepNestInternalPoint683(p.X - minX, p.Y - minY)).ToList();
            double signedArea = ComputeSignedArea(normalized);
            double absArea = Math.Abs(signedArea);
            if (absArea <= Epsilon)
            {
                item.IsValid = false;
                item.InvalidReason = "area-zero-o-degenerata";
                return item;
            }

            item.IsValid = true;
            item.AreaMm2 = absArea;
            item.WidthMm = width;
            item.HeightMm = height;
            // A positive shoelace sum means counter-clockwise in a y-up frame. Point order is
            // kept, so the orientation refers to the source winding.
            item.Orientation = signedArea >= 0 ? "CCW" : "CW";
            item.LocalMinX = minX;
            item.LocalMinY = minY;
            item.LocalMaxX = maxX;
            item.LocalMaxY = maxY;

            foreach (var rotation in rotations)
            {
                var variant = BuildVariant(item, normalized, rotation);
                item.Variants.Add(variant);
            }

            return item;
        }

        private static DeepNestInternalVariant683 BuildVariant(DeepNestInternalPiece683 piece,
                                                              IReadOnlyList<DeepNestInternalPoint683> normalizedPoints,
                                                              double rotationDeg)
        {
            // NormalizeRotation returns only 0 or 180, so the else branch is the 0-degree case.
            double normalizedRotation = NormalizeRotation(rotationDeg);
            List<DeepNestInternalPoint683> rotated;
            if (Math.Abs(normalizedRotation - 180.0) <= Epsilon)
            {
                // A 180-degree turn about the box centre maps (x, y) to (W - x, H - y). For
                // example, (10, 2) in a 40 x 20 box becomes (30, 18). This keeps the winding
                // direction and the area.
                rotated = normalizedPoints
                    .Select(p => new DeepNestInternalPoint683(piece.WidthMm - p.X, piece.HeightMm - p.Y))
                    .ToList();
                // Re-anchoring keeps the minimum corner exactly at the origin after the
                // subtraction, absorbing any floating-point drift.
                NormalizePointCloudInPlace(rotated);
            }
            else
            {
                // The points are copied so each variant owns its own list, separate from the
                // piece's normalised contour.
                rotated = normalizedPoints
                    .Select(p => new DeepNestInternalPoint683(p.X, p.Y))
                    .ToList();
            }

            double minX = rotated.Min(p => p.X);
            double minY = rotated.Min(p => p.Y);
            double maxX = rotated.Max(p => p.X);
            double maxY = rotated.Max(p => p.Y);
            double width = Math.Max(0, maxX - minX);
            double height = Math.Max(0, maxY - minY);
            double area = Math.Abs(ComputeSignedArea(rotated));

            // Validity is checked again for each variant. InvalidReason follows the same order as
            // the tests: point count, bounds, then area.
            return new DeepNestInternalVariant683
            {
                PieceSolverId = piece.SolverId,
                RotationDeg = normalizedRotation,
                Points = rotated,
                WidthMm = width,
                HeightMm = height,
                AreaMm2 = area,
                IsValid = rotated.Count >= 3 && width > Epsilon && height > Epsilon && area > Epsilon,
                InvalidReason = rotated.Count < 3 ? "meno-di-3-punti" :
                                width <= Epsilon || height <= Epsilon ? "bounds-degeneri" :
                                area <= Epsilon ? "area-degenerata" : string.Empty
            };
        }

        /// <summary>
        /// Skips null and NaN/infinite points and drops a point within Epsilon of the one kept
        /// before it. It then removes one closing point that repeats the start. For example,
        /// (0,0),(10,0),(10,0.0005),(10,5),(0,0) becomes (0,0),(10,0),(10,5). Duplicates that are
        /// not next to each other are kept.
        /// </summary>
        private static List<DeepNestInternalPoint683> ExtractCleanContour(IsoPiece piece, out string reason)
        {
            reason = string.Empty;
            var points = new List<DeepNestInternalPoint683>();
            if (piece.Contour == null || piece.Contour.Count == 0)
            {
                reason = "contorno-vuoto";
                return points;
            }

            foreach (var point in piece.Contour)
            {
                if (point == null) continue;
                if (double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.X) || double.IsInfinity(point.Y))
                    continue;

                var c = new DeepNestInternalPoint683(point.X, point.Y);
                if (points.Count == 0 || Distance(points[^1], c) > Epsilon)
                    points.Add(c);
            }

            // Only the last point is compared with the first, so a contour closed twice keeps its
            // second-to-last repeat.
            if (points.Count > 1 && Distance(points[0], points[^1]) <= Epsilon)
                points.RemoveAt(points.Count - 1);

            if (points.Count < 3)
                reason = "contorno-non-valido-dopo-pulizia";

            return points;
        }

        private static IReadOnlyList<double> NormalizeRotations(IReadOnlyList<double> rotations)
        {
            // For example, {-180, 540, 180, 90} maps to 180, 180, 180, 0. Distinct then leaves
            // {180, 0}, and sorting gives {0, 180}. Because NormalizeRotation returns only 0 or
            // 180, the Where filter passes every value.
            var values = rotations?
                .Select(NormalizeRotation)
                .Where(r => Math.Abs(r) <= Epsilon || Math.Abs(r - 180.0) <= Epsilon)
                .Distinct(new RotationComparer683())
                .OrderBy(r => r)
                .ToList();

            var result = values ?? new List<double>();
            // A null or empty input produces the single rotation 0.
            if (result.Count == 0)
                result.Add(0);
            return result;
        }

        /// <summary>
        /// Maps any angle to 0 or 180. Only values within Epsilon of 180, after wrapping into [0,
        /// 360), give 180; everything else, including NaN and infinities, gives 0.
        /// </summary>
        private static double NormalizeRotation(double rotationDeg)
        {
            if (double.IsNaN(rotationDeg) || double.IsInfinity(rotationDeg))
                return 0;

            // C# % keeps the sign of the dividend, so -90 becomes -90 here, then 270 below, and
            // finally 0. A value of 359.9995 matches the 360 check and also gives 0.
            double r = rotationDeg % 360.0;
            if (r < 0) r += 360.0;
            if (Math.Abs(r - 360.0) <= Epsilon || Math.Abs(r) <= Epsilon)
                return 0;
            if (Math.Abs(r - 180.0) <= Epsilon)
                return 180.0;
            return 0;
        }

        /// <summary>
        /// The point struct is read-only, so each element is replaced with a new instance instead
        /// of being changed in place.
        /// </summary>
        private static void NormalizePointCloudInPlace(List<DeepNestInternalPoint683> points)
        {
            if (points.Count == 0) return;
            double minX = points.Min(p => p.X);
            double minY = points.Min(p => p.Y);
            for (int i = 0; i < points.Count; i++)
                points[i] = new DeepNestInternalPoint683(points[i].X - minX, points[i].Y - minY);
        }

        /// <summary>
        /// Shoelace formula with wrap-around to the first point. For the square
        /// (0,0),(10,0),(10,10),(0,10), the terms are 0, 100, 100 and 0, giving a sum of 200 and an
        /// area of +100 (counter-clockwise).
        /// </summary>
        private static double ComputeSignedArea(IReadOnlyList<DeepNestInternalPoint683> points)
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

        private static double Distance(DeepNestInternalPoint683 a, DeepNestInternalPoint683 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The file name uses a second timestamp from DateTime.Now, taken apart from job.CreatedAt,
        /// so the name and the Created line can differ slightly. Returns the full path that the
        /// summary embeds.
        /// </summary>
        private static string WriteReport(DeepNestInternalJob683 job, TimeSpan elapsed)
        {
            string folder = ResolveBenchmarkFolder();
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder,
                "DeepNestInternalReport_PATCH683_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt");

            var sb = new StringBuilder();
            sb.AppendLine("PATCH 683 - DeepNest Internal Diagnostic Model");
            sb.AppendLine("================================================");
            sb.AppendLine("Mode: diagnostic-only / nessun piazzato applicato");
            sb.AppendLine("Created: " + job.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Source: " + (string.IsNullOrWhiteSpace(job.SourcePath) ? "-" : job.SourcePath));
            sb.AppendLine($"Strip: {F(job.StripUpperBoundMm)} x {F(job.StripHeightMm)} mm");
            sb.AppendLine($"Buffer: {F(job.BufferMm)} mm");
            sb.AppendLine($"Pieces: {job.Pieces.Count}");
            sb.AppendLine($"Valid pieces: {job.Pieces.Count(p => p.IsValid)}");
            sb.AppendLine($"Invalid pieces: {job.Pieces.Count(p => !p.IsValid)}");
            sb.AppendLine($"Variants: {job.Pieces.Sum(p => p.Variants.Count)}");
            sb.AppendLine($"Valid variants: {job.Pieces.Sum(p => p.Variants.Count(v => v.IsValid))}");
            sb.AppendLine($"Total area: {F(job.TotalAreaMm2)} mm2");
            // The density line is left out when the strip is not positive, while the one-line
            // summary prints 0 in that case.
            if (job.StripUpperBoundMm > 0 && job.StripHeightMm > 0)
                sb.AppendLine($"Theoretical density on upper bound: {(job.TotalAreaMm2 / (job.StripUpperBoundMm * job.StripHeightMm)).ToString("0.0000", CultureInfo.InvariantCulture)}");
            sb.AppendLine($"Elapsed: {elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture)} ms");
            sb.AppendLine();
            sb.AppendLine("Pieces");
            sb.AppendLine("------");

            foreach (var piece in job.Pieces)
            {
                // The reason is added only for invalid pieces. Their bbox and area print as 0 and
                // orientation is empty, because those fields are set only on success.
                sb.AppendLine($"{piece.SolverId} | {(string.IsNullOrWhiteSpace(piece.SourceName) ? "-" : piece.SourceName)} | valid={(piece.IsValid ? "yes" : "no")} | pts={piece.CleanPointCount}/{piece.RawPointCount} | bbox={F(piece.WidthMm)}x{F(piece.HeightMm)} | area={F(piece.AreaMm2)} | orientation={piece.Orientation} | holes={piece.HoleCount} | notches={piece.NotchCount}{(piece.IsValid ? string.Empty : " | reason=" + piece.InvalidReason)}");
                foreach (var variant in piece.Variants)
                {
                    sb.AppendLine($"  - rot={F(variant.RotationDeg)} bbox={F(variant.WidthMm)}x{F(variant.HeightMm)} area={F(variant.AreaMm2)} valid={(variant.IsValid ? "yes" : "no")}{(variant.IsValid ? string.Empty : " reason=" + variant.InvalidReason)}");
                }
            }

            sb.AppendLine();
            sb.AppendLine("Next step");
            sb.AppendLine("---------");
            sb.AppendLine("PATCH 684 dovra' usare questo modello per costruire NFP/IFP diagnostici interni 0/180, senza applicare ancora il piazzato al documento.");

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        private static string ResolveBenchmarkFolder()
        {
            // Uses the user's documents folder, or the application base directory if that path
            // comes back empty. Both lead to a PriveVia/NestingBenchmarks subfolder.
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(baseDir))
                baseDir = AppContext.BaseDirectory;
            return Path.Combine(baseDir, "PriveVia", "NestingBenchmarks");
        }

        private static string F(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Treats rotations within Epsilon as equal. Distinct compares hashes first, and the hash
        /// rounds to multiples of Epsilon, so only values landing on the same multiple are merged.
        /// The inputs here are exactly 0 or 180.
        /// </summary>
        private sealed class RotationComparer683 : IEqualityComparer<double>
        {
            public bool Equals(double x, double y)
            {
                return Math.Abs(x - y) <= Epsilon;
            }

            public int GetHashCode(double obj)
            {
                return Math.Round(obj / Epsilon).GetHashCode();
            }
        }
    }

    /// <summary>
    /// Holds one diagnostic run: the strip settings, every input piece (valid or not, in input
    /// order) and the summed valid area.
    /// </summary>
    public sealed class DeepNestInternalJob683
    {
        public DateTime CreatedAt { get; set; }
        public string SourcePath { get; set; } = string.Empty;
        public double StripUpperBoundMm { get; set; }
        public double StripHeightMm { get; set; }
        public double BufferMm { get; set; }
        public double TotalAreaMm2 { get; set; }
        public List<DeepNestInternalPiece683> Pieces { get; } = new();
    }

    /// <summary>
    /// LocalMin/Max are in source coordinates; WidthMm and HeightMm are their differences. Variants
    /// is filled only when IsValid is true.
    /// </summary>
    public sealed class DeepNestInternalPiece683
    {
        public int Index { get; set; }
        public string SolverId { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        public int RawPointCount { get; set; }
        public int CleanPointCount { get; set; }
        public int NotchCount { get; set; }
        public int HoleCount { get; set; }
        public int SegmentCount { get; set; }
        public bool IsValid { get; set; }
        public string InvalidReason { get; set; } = string.Empty;
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double AreaMm2 { get; set; }
        public string Orientation { get; set; } = string.Empty;
        public double LocalMinX { get; set; }
        public double LocalMinY { get; set; }
        public double LocalMaxX { get; set; }
        public double LocalMaxY { get; set; }
        public List<DeepNestInternalVariant683> Variants { get; } = new();
    }

    /// <summary>
    /// Points are origin-anchored and owned by this variant; RotationDeg is 0 or 180 after
    /// normalisation.
    /// </summary>
    public sealed class DeepNestInternalVariant683
    {
        public string PieceSolverId { get; set; } = string.Empty;
        public double RotationDeg { get; set; }
        public List<DeepNestInternalPoint683> Points { get; set; } = new();
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double AreaMm2 { get; set; }
        public bool IsValid { get; set; }
        public string InvalidReason { get; set; } = string.Empty;
    }

    /// <summary>
    /// An immutable coordinate pair, so any change to a point list is made by replacing its
    /// elements.
    /// </summary>
    public readonly struct DeepNestInternalPoint683
    {
        public DeepNestInternalPoint683(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}
