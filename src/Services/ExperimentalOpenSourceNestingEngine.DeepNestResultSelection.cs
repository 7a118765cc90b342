/*
 * Matches paths read from an external solver's SVG output to known pieces. For each piece and
 * rotation it builds candidate placements by aligning bounds in several ways, scoring each by mean
 * nearest-point contour distance. It also finds SVG result files, filters them by name, and keeps
 * only files at least as new as the latest job marker file. The file helpers build on each other:
 * ordering and selection rely on the freshness test, and the summary uses the log formatters. A
 * plain-text preview report describes each imported result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        /// <summary>
        /// Returns candidate poses for one matched path, where a lower ShapeScoreMm means a closer
        /// fit. For each rotation it places the piece at zero offset to get its rotated bounds. It
        /// takes the path bounds as the target, shrunk if a buffer margin is detected. It then
        /// tries five offsets that align the two rectangles. The result is empty when the piece is
        /// null or either contour has fewer than three points.
        /// </summary>
        private static List<ExternalPlacementCandidate660> BuildPlacementCandidates660(
            ExternalPathMatch660 match,
            IReadOnlyList<double> rotations,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            double externalBufferMm826 = 0)
        {
        var result = new List<ExternalPlacementCandidate660>();
        if (match.Expected.Piece == null ||
            match.Expected.SourceContourMm.Count < 3 ||
            match.Path.PointsMm.Count < 3)
        {
            return result;
        }

        // A null or empty rotation list falls back to 0° alone. Otherwise angles are normalized to
        // [0,360) and exact duplicates are removed, so 360 and -360 both collapse onto 0.
        var rots = rotations == null || rotations.Count == 0
            ? new List<double> { 0 }
            : rotations.Select(NormalizeRotationForReport660).Distinct().ToList();

        foreach (var angle in rots)
        {
            // At zero offset the bounds provider gives the rotated piece's own rectangle, and
            // every candidate offset below is measured against it.
            var rotatedPlacement = new ExperimentalKernelPlacement
            {
                Piece = match.Expected.Piece,
                OffsetX = 0,
                OffsetY = 0,
                RotationDeg = angle
            };

            var originalRotatedBounds = boundsProvider(rotatedPlacement);
            // A rotation whose bounds come back empty produces no candidates.
            if (originalRotatedBounds.IsEmpty)
            {
                continue;
            }

            // The target is the path's bounds, deflated on each side when the path looks enlarged
            // by the external buffer. The applied deflation is reported back so the score can be
            // adjusted.
            var targetBounds = BuildDeepNestPoseTargetBounds826(
                match.Path.BoundsMm,
                originalRotatedBounds,
                externalBufferMm826,
                out var bufferPoseApplied826,
                out var bufferDxApplied826,
                out var bufferDyApplied826);

            var target = targetBounds;
                // The offsets align top-left, bottom-right, bottom-left and top-right corners,
                // then centres. When the target and the rotated bounds have the same size, all
                // five give the same offset. Example: target Left 100, Top 50 and bounds Left 10,
                // Top 5, both 40x20, all give (90,45). Only the first survives the duplicate
                // check.
                var candidateOffsets = new[]
                {
                    // Primary mapping.
                    new Point(
                        target.Left - originalRotatedBounds.Left,
                        target.Top - originalRotatedBounds.Top),

                    // Bounds-mirror variants. Useful for SVG y-axis / group-transform disagreements,
                    // but scored by contour distance before acceptance.
                    new Point(
                        target.Right - originalRotatedBounds.Right,
                        target.Bottom - originalRotatedBounds.Bottom),
                    new Point(
                        target.Left - originalRotatedBounds.Left,
                        target.Bottom - originalRotatedBounds.Bottom),
                    new Point(
                        target.Right - originalRotatedBounds.Right,
                        target.Top - originalRotatedBounds.Top),
                    new Point(
                        (target.Left + target.Right - originalRotatedBounds.Left - originalRotatedBounds.Right) * 0.5,
                        (target.Top + target.Bottom - originalRotatedBounds.Top - originalRotatedBounds.Bottom) * 0.5)
                };

                foreach (var offset in candidateOffsets)
                {
                    // Duplicates are checked against every candidate already collected, across all
                    // rotations, within 0.01 mm and 0.01°.
                    if (result.Any(c =>
                            Math.Abs(c.Placement.OffsetX - offset.X) < 0.01 &&
                            Math.Abs(c.Placement.OffsetY - offset.Y) < 0.01 &&
                            Math.Abs(NormalizeRotationForReport660(c.Placement.RotationDeg) - angle) < 0.01))
                    {
                        continue;
                    }

                    var placement = new ExperimentalKernelPlacement
                    {
                        Piece = match.Expected.Piece,
                        OffsetX = offset.X,
                        OffsetY = offset.Y,
                        RotationDeg = angle
                    };

                    var actual = boundsProvider(placement);
                    // Size mismatch between the placed bounds and the target, summed over both
                    // axes. Example: 40x20 placed against a 38x21 target gives 2+1=3, which adds
                    // 0.75 to the score.
                    var boundsError = Math.Abs(actual.Width - targetBounds.Width) + Math.Abs(actual.Height - targetBounds.Height);
                    // Mean distance in mm from the transformed source contour to the path points;
                    // infinite when either list is empty.
                    var contourScore = ComputeExternalShapeScore660(
                        match.Expected.SourceContourMm,
                        match.Path.PointsMm,
                        angle,
                        offset.X,
                        offset.Y);

                    if (bufferPoseApplied826)
                    {
                        // A buffer correction lowers the score by a quarter of the total
                        // deflation, capped at the buffer, and never below zero. Example: buffer
                        // 5, dx 2, dy 2.5 gives min(5,4.5)=4.5, so the score drops by 1.125.
                        contourScore = Math.Max(0, contourScore - Math.Min(externalBufferMm826, bufferDxApplied826 + bufferDyApplied826) * 0.25);
                    }

                    // Only for match mode "geometry-recovery-660B" (any case): match scores above
                    // 0.18 add (Score−0.18)×40 to the candidate score, so Score 0.30 adds 4.8.
                    // Other modes add nothing.
                    var geometryRecoveryBonus = string.Equals(
                        match.MatchMode,
                        "geometry-recovery-660B",
                        StringComparison.OrdinalIgnoreCase)
                        ? Math.Max(0, match.Score - 0.18) * 40.0
                        : 0.0;

                    // Combined score = contour distance + 0.25 × bounds error + recovery term;
                    // AmbiguousRotation is settled after all candidates exist.
                    result.Add(new ExternalPlacementCandidate660
                    {
                        Placement = placement,
                        ShapeScoreMm = contourScore + boundsError * 0.25 + geometryRecoveryBonus,
                        AmbiguousRotation = false,
                        BufferPoseCorrectionApplied826 = bufferPoseApplied826,
                        BufferPoseDx826 = bufferDxApplied826,
                        BufferPoseDy826 = bufferDyApplied826
                    });
                }
            }

            // With two or more candidates, every one within 2 mm of the lowest score is flagged
            // ambiguous, the best one included. A lone candidate stays unflagged.
            if (result.Count >= 2)
            {
                var min = result.Min(c => c.ShapeScoreMm);
                foreach (var candidate in result)
                {
                    candidate.AmbiguousRotation = Math.Abs(candidate.ShapeScoreMm - min) < 2.0;
                }
            }

            return result;
        }


        /// <summary>
        /// Decides whether the SVG bounds are larger than the rotated piece by roughly a buffer
        /// margin. If so, it returns them shrunk equally on both sides of each enlarged axis. It
        /// returns the SVG bounds unchanged with applied false when either rectangle is empty, the
        /// buffer is at most 0.0001, or neither axis expansion is in range.
        /// </summary>
        private static Rect BuildDeepNestPoseTargetBounds826(
            Rect svgBounds,
            Rect originalRotatedBounds,
            double bufferMm,
            out bool applied,
            out double deflateX,
            out double deflateY)
        {
            // The out values are reset first so every early return reports that no correction was
            // made.
            applied = false;
            deflateX = 0;
            deflateY = 0;

            if (svgBounds.IsEmpty ||
                originalRotatedBounds.IsEmpty)
            {
                return svgBounds;
            }

            var buffer = Math.Max(0, bufferMm);
            if (buffer <= 0.0001)
            {
                return svgBounds;
            }

            // Positive values mean the SVG path is wider or taller than the piece at this
            // rotation.
            var widthExpansion = svgBounds.Width - originalRotatedBounds.Width;
            var heightExpansion = svgBounds.Height - originalRotatedBounds.Height;

            // Only a positive expansion within the plausible buffer range is treated as buffer.
            const double minExpansionMm = 0.75;
            // Example: buffer 5 gives a range of (0.75, 5+max(2,1.75)] = (0.75, 7]; buffer 20
            // allows up to 20+7=27. Each axis is tested on its own.
            var maxExpansionMm = buffer + Math.Max(2.0, buffer * 0.35);

            var xExpanded = IsFinite658(widthExpansion) && widthExpansion > minExpansionMm && widthExpansion <= maxExpansionMm;
            var yExpanded = IsFinite658(heightExpansion) && heightExpansion > minExpansionMm && heightExpansion <= maxExpansionMm;

            if (!xExpanded && !yExpanded)
            {
                return svgBounds;
            }

            // Per-side cap: buffer 5 gives 2.5+max(1,1)=3.5. A width expansion of 6 then deflates
            // each side by 3, so a 100 mm wide target becomes 94 mm starting 3 mm further right.
            var maxDeflateMm = buffer * 0.5 + Math.Max(1.0, buffer * 0.2);

            if (xExpanded)
            {
                deflateX = Math.Min(Math.Max(0, widthExpansion * 0.5), maxDeflateMm);
            }

            if (yExpanded)
            {
                deflateY = Math.Min(Math.Max(0, heightExpansion * 0.5), maxDeflateMm);
            }

            // Both sides lose the deflation, hence the factor of two; the 0.001 mm floor keeps the
            // size positive for the Rect constructor.
            var targetWidth = Math.Max(0.001, svgBounds.Width - deflateX * 2.0);
            var targetHeight = Math.Max(0.001, svgBounds.Height - deflateY * 2.0);

            if (targetWidth <= 0 || targetHeight <= 0)
            {
                deflateX = 0;
                deflateY = 0;
                return svgBounds;
            }

            // The shrunk rectangle keeps the centre of the SVG bounds, because its left and top
            // move inward by the same amounts removed from each side.
            applied = deflateX > 0.0001 || deflateY > 0.0001;
            return applied
                ? new Rect(svgBounds.Left + deflateX, svgBounds.Top + deflateY, targetWidth, targetHeight)
                : svgBounds;
        }
        /// <summary>
        /// Rotates each sampled source point about the origin by rotationDeg, then translates it by
        /// the offset. It finds the nearest sampled target point and returns the mean of those
        /// distances. Source points are sampled every Count/64 and target points every Count/96,
        /// rounded down and at least 1. Example: 200 source points use step 3, giving 67 samples.
        /// The cost is source samples times target samples.
        /// </summary>
        private static double ComputeExternalShapeScore660(
            IReadOnlyList<Point> sourceContour,
            IReadOnlyList<Point> targetPoints,
            double rotationDeg,
            double offsetX,
            double offsetY)
        {
            if (sourceContour == null || sourceContour.Count == 0 || targetPoints == null || targetPoints.Count == 0)
            {
                return double.PositiveInfinity;
            }

            var sampleStep = Math.Max(1, sourceContour.Count / 64);
            var targetSampleStep = Math.Max(1, targetPoints.Count / 96);
            var targetSamples = new List<Point>();
            for (var index = 0; index < targetPoints.Count; index += targetSampleStep)
            {
                targetSamples.Add(targetPoints[index]);
            }

            if (targetSamples.Count == 0)
            {
                targetSamples.Add(targetPoints[0]);
            }

            double sum = 0;
            var samples = 0;
            var radians = rotationDeg * Math.PI / 180.0;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);

            for (var index = 0; index < sourceContour.Count; index += sampleStep)
            {
                var point = sourceContour[index];
                var x = point.X * cos - point.Y * sin + offsetX;
                var y = point.X * sin + point.Y * cos + offsetY;
                // Squared distances are compared, and only the winner is square-rooted below.
                var best = double.PositiveInfinity;

                foreach (var targetPoint in targetSamples)
                {
                    var dx = x - targetPoint.X;
                    var dy = y - targetPoint.Y;
                    var d = dx * dx + dy * dy;
                    if (d < best)
                    {
                        best = d;
                    }
                }

                // A point with NaN coordinates never beats infinity, so it is left out of the mean
                // instead of poisoning it.
                if (double.IsFinite(best))
                {
                    sum += Math.Sqrt(best);
                    samples++;
                }
            }

            return samples > 0 ? sum / samples : double.PositiveInfinity;
        }

        /// <summary>
        /// Maps any angle into [0,360) and snaps values within 0.0001 of 360 to 0. Examples: -90
        /// becomes 270, 720 becomes 0, and -0.00001 becomes 359.99999 and then 0.
        /// </summary>
        private static double NormalizeRotationForReport660(double angle)
        {
            var normalized = angle % 360.0;
            if (normalized < 0)
            {
                normalized += 360.0;
            }
            if (Math.Abs(normalized - 360.0) < 0.0001)
            {
                normalized = 0;
            }
            return normalized;
        }

        /// <summary>
        /// Builds a text report only and changes no data. A header gives the expected count, strip
        /// size and allowed rotations, followed by one indented block per preview. Missing ids are
        /// listed up to 40. The micro-repair trace is shown only when it is neither blank nor "-".
        /// A null candidate list is counted as 0.
        /// </summary>
        private static string BuildDeepNestImportPreviewReport660(
            IReadOnlyList<ExternalImportPreview660> previews,
            int expectedCount,
            IReadOnlyList<double> rotations,
            double declaredMattressWidthMm,
            double stripHeightMm)
        {
            var sb = new StringBuilder(8192);
            sb.AppendLine("PATCH 678 - DeepNest External-Only Pending Guard");
            sb.AppendLine("Preview diagnostico + candidato applicativo: il report non modifica documenti; il final selector applica solo se TryInstallKernelPlacements valida hard-valid in modo transazionale.");
            sb.AppendLine("PATCH 678: mantiene la route produttiva DeepNest esterna, blocca gli SVG stale e impedisce l'avvio del motore interno quando DeepNest e' abilitato ma non e' ancora presente un candidato completo/fresco.");
            sb.AppendLine($"Expected pieces: {expectedCount}");
            sb.AppendLine($"Strip: initialLengthHint={declaredMattressWidthMm:0.###} mm, fixedHeight={stripHeightMm:0.###} mm");
            sb.AppendLine($"Allowed rotations: {FormatRotationList658(rotations)}");
            sb.AppendLine();

            foreach (var p in previews)
            {
                sb.AppendLine(p.FileName);
                sb.AppendLine($"  file: {p.FilePath}");
                sb.AppendLine($"  paths: {p.PathCount}");
                sb.AppendLine($"  match-mode: {p.MatchMode}");
                sb.AppendLine($"  matched: {p.MatchedCount}/{expectedCount}");
                sb.AppendLine($"  missing: {p.MissingCount}{(p.MissingIds.Count > 0 ? " => " + string.Join(",", p.MissingIds.Take(40)) : string.Empty)}");
                sb.AppendLine($"  unknown-paths: {p.UnknownPathCount}");
                sb.AppendLine($"  external-envelope: {p.ExternalEnvelopeWidthMm:0.###} x {p.ExternalEnvelopeHeightMm:0.###} mm");
                sb.AppendLine($"  reconstructed-envelope: {p.EnvelopeWidthMm:0.###} x {p.EnvelopeHeightMm:0.###} mm at min=({p.MinX:0.###},{p.MinY:0.###})");
                sb.AppendLine($"  envelope-status: {p.EnvelopeStatus}, deltaW={p.EnvelopeDeltaWidthMm:0.###} mm, deltaH={p.EnvelopeDeltaHeightMm:0.###} mm");
                sb.AppendLine($"  rotations: 0={p.Rotation0Count}, 180={p.Rotation180Count}, other={p.RotationOtherCount}, ambiguous={p.AmbiguousRotationCount}");
                sb.AppendLine($"  patch826-buffer-pose-corrections: {p.BufferPoseCorrectionCount826}");
                sb.AppendLine($"  max-shape-score-mm: {p.MaxShapeScoreMm:0.###}");
                sb.AppendLine($"  micro-repairs: {p.MicroRepairCount}{(string.IsNullOrWhiteSpace(p.MicroRepairTrace) || p.MicroRepairTrace == "-" ? string.Empty : " => " + p.MicroRepairTrace)}");
                sb.AppendLine($"  transactional-candidate-placements: {(p.CandidatePlacements == null ? 0 : p.CandidatePlacements.Count)}");
                sb.AppendLine($"  hard-valid: {(p.HardValid ? "yes" : "no")}");
                sb.AppendLine($"  importable: {(p.Importable ? "yes" : "no")}");
                sb.AppendLine($"  problem: {p.Problem}");
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the trimmed filter, or an empty string for null or whitespace; empty means no
        /// filtering.
        /// </summary>
        private static string NormalizeDeepNestExternalResultFileFilter670(string? filter)
        {
            if (!string.IsNullOrWhiteSpace(filter))
            {
                return filter.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Shows "auto" when no filter is set, otherwise the sanitized filter text.
        /// </summary>
        private static string FormatDeepNestExternalResultFileFilterForLog670(string? filter)
        {
            var normalized = NormalizeDeepNestExternalResultFileFilter670(filter);
            return string.IsNullOrWhiteSpace(normalized) ? "auto" : SanitizeDiagnosticText658(normalized);
        }


        /// <summary>
        /// Logs just the file name, or "-" when the value is blank. If the name comes back empty
        /// (for example a path ending in a separator) or the path cannot be parsed, the whole value
        /// is sanitized instead.
        /// </summary>
        private static string FormatDeepNestExternalSourceFileForLog671(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "-";
            try
            {
                var fileName = Path.GetFileName(value);
                return string.IsNullOrWhiteSpace(fileName) ? SanitizeDiagnosticText658(value) : SanitizeDiagnosticText658(fileName);
            }
            catch
            {
                return SanitizeDiagnosticText658(value);
            }
        }

        /// <summary>
        /// Returns the last write time of the first marker file found in a fixed order of names. It
        /// returns null for a blank folder, when no marker exists, or on any I/O error. A null
        /// result switches freshness filtering off in the helpers below.
        /// </summary>
        private static DateTime? GetDeepNestLatestJobTimestampUtc674(string benchmarkFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(benchmarkFolder)) return null;
                var jsonPath = Path.Combine(benchmarkFolder, "DeepNest_LAST_JOB.json");
                if (File.Exists(jsonPath)) return File.GetLastWriteTimeUtc(jsonPath);

                var txtPath = Path.Combine(benchmarkFolder, "DeepNest_LAST_JOB.txt");
                if (File.Exists(txtPath)) return File.GetLastWriteTimeUtc(txtPath);

                var legacyJsonPath = Path.Combine(benchmarkFolder, "DeepNest_LAST_JOB_PATCH678.json");
                if (File.Exists(legacyJsonPath)) return File.GetLastWriteTimeUtc(legacyJsonPath);

                var legacyTxtPath = Path.Combine(benchmarkFolder, "DeepNest_LAST_JOB_PATCH678.txt");
                if (File.Exists(legacyTxtPath)) return File.GetLastWriteTimeUtc(legacyTxtPath);

                var veryLegacyJsonPath = Path.Combine(benchmarkFolder, "DeepNest_LAST_JOB_PATCH676.json");
                if (File.Exists(veryLegacyJsonPath)) return File.GetLastWriteTimeUtc(veryLegacyJsonPath);

                var veryLegacyPath = Path.Combine(benchmarkFolder, "DeepNest_LAST_JOB_PATCH675.json");
                if (File.Exists(veryLegacyPath)) return File.GetLastWriteTimeUtc(veryLegacyPath);

                var legacyPath = Path.Combine(benchmarkFolder, "DeepNest_LAST_JOB_PATCH674.json");
                if (File.Exists(legacyPath)) return File.GetLastWriteTimeUtc(legacyPath);

                var olderPath = Path.Combine(benchmarkFolder, "DeepNest_LAST_JOB_PATCH673.json");
                if (File.Exists(olderPath)) return File.GetLastWriteTimeUtc(olderPath);
            }
            catch
            {
                // non-blocking
            }

            return null;
        }

        /// <summary>
        /// Without a job time every file counts as fresh. Otherwise a file is fresh when written no
        /// earlier than 2 seconds before the marker, so a result written just ahead of the marker
        /// still qualifies. Errors count as stale. For a missing path, .NET returns a 1601 time
        /// rather than throwing, so such a path is also stale.
        /// </summary>
        private static bool IsDeepNestExternalResultFreshForJob674(string path, DateTime? latestJobUtc)
        {
            if (!latestJobUtc.HasValue) return true;
            try
            {
                var fileUtc = File.GetLastWriteTimeUtc(path);
                return fileUtc >= latestJobUtc.Value.AddSeconds(-2);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sorts fresh files before stale ones, and newer before older within each group. A null
        /// input gives an empty list.
        /// </summary>
        private static List<string> OrderDeepNestExternalResultsByFreshness674(IEnumerable<string> files, DateTime? latestJobUtc)
        {
            return (files ?? Enumerable.Empty<string>())
                .OrderByDescending(path => IsDeepNestExternalResultFreshForJob674(path, latestJobUtc))
                .ThenByDescending(path => SafeGetFileWriteTimeUtc674(path))
                .ToList();
        }

        /// <summary>
        /// Returns at most maxCount files, with a floor of one, so 0 still allows one file. When a
        /// job time exists, only fresh files are returned. If every file is stale, the result is
        /// empty rather than falling back to old results. Without a job time, the newest files are
        /// taken.
        /// </summary>
        private static List<string> SelectDeepNestExternalResultFilesForJob675(IReadOnlyList<string> filteredFiles, DateTime? latestJobUtc, int maxCount)
        {
            var ordered = OrderDeepNestExternalResultsByFreshness674(filteredFiles ?? Array.Empty<string>(), latestJobUtc);
            var cap = Math.Max(1, maxCount);

            if (latestJobUtc.HasValue)
            {
                var fresh = ordered
                    .Where(path => IsDeepNestExternalResultFreshForJob674(path, latestJobUtc))
                    .Take(cap)
                    .ToList();
                if (fresh.Count > 0)
                {
                    return fresh;
                }

                // Stale results are never used as an implicit default for the current Job.
                if (ordered.Count > 0)
                {
                    return new List<string>();
                }
            }

            return ordered.Take(cap).ToList();
        }

        /// <summary>
        /// True only when a job time exists, the list is non-empty and no file is fresh. This is
        /// the case in which the selection above returns nothing.
        /// </summary>
        private static bool HasOnlyStaleDeepNestExternalResults675(IReadOnlyList<string> filteredFiles, DateTime? latestJobUtc)
        {
            if (!latestJobUtc.HasValue || filteredFiles == null || filteredFiles.Count == 0)
            {
                return false;
            }

            return !filteredFiles.Any(path => IsDeepNestExternalResultFreshForJob674(path, latestJobUtc));
        }

        /// <summary>
        /// MinValue on error makes unreadable files sort last under the descending order above.
        /// </summary>
        private static DateTime SafeGetFileWriteTimeUtc674(string path)
        {
            try { return File.GetLastWriteTimeUtc(path); }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Produces one log line with the job time in UTC (yyyyMMdd_HHmmss plus Z), total, fresh
        /// and stale counts, fresh among selected, and the selected file names. It returns a fixed
        /// marker when there is no job time.
        /// </summary>
        private static string BuildDeepNestExternalFreshnessSummary674(DateTime? latestJobUtc, IReadOnlyList<string> filteredFiles, IReadOnlyList<string> selectedFiles)
        {
            if (!latestJobUtc.HasValue)
            {
                return "job=none,freshness=not-available";
            }

            var total = filteredFiles?.Count ?? 0;
            var fresh = filteredFiles?.Count(path => IsDeepNestExternalResultFreshForJob674(path, latestJobUtc)) ?? 0;
            var stale = Math.Max(0, total - fresh);
            var selectedFresh = selectedFiles?.Count(path => IsDeepNestExternalResultFreshForJob674(path, latestJobUtc)) ?? 0;
            var selectedText = selectedFiles != null && selectedFiles.Count > 0
                ? string.Join(",", selectedFiles.Select(FormatDeepNestExternalSourceFileForLog671))
                : "-";
            return $"job={latestJobUtc.Value:yyyyMMdd_HHmmss}Z,total={total},fresh={fresh},stale={stale},selected-fresh={selectedFresh}/{selectedFiles?.Count ?? 0},selected={selectedText}";
        }

        /// <summary>
        /// An empty filter returns the input sequence unchanged. Otherwise filtering is deferred
        /// until the caller enumerates.
        /// </summary>
        private static IEnumerable<string> ApplyDeepNestExternalResultFileFilter670(IEnumerable<string> files, string? filter)
        {
            var normalized = NormalizeDeepNestExternalResultFileFilter670(filter);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return files;
            }

            return files.Where(path => DeepNestExternalResultFileMatchesFilter670(path, normalized));
        }

        /// <summary>
        /// Case-insensitive substring match on the file name with or without its extension. For
        /// example, filter "run3" matches "Run3_result.svg".
        /// </summary>
        private static bool DeepNestExternalResultFileMatchesFilter670(string path, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            var name = Path.GetFileName(path) ?? string.Empty;
            var nameNoExt = Path.GetFileNameWithoutExtension(path) ?? string.Empty;
            return name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || nameNoExt.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A non-blank override is trimmed and made absolute. If that throws, the "ExternalResults"
        /// subfolder of the benchmark folder is used.
        /// </summary>
        private static string ResolveDeepNestExternalResultsFolder669(string benchmarkFolder, string? overrideFolder)
        {
            if (!string.IsNullOrWhiteSpace(overrideFolder))
            {
                try { return Path.GetFullPath(overrideFolder.Trim()); }
                catch { /* fallback to default */ }
            }

            return Path.Combine(benchmarkFolder, "ExternalResults");
        }

        /// <summary>
        /// Lazily yields SVG files from the top level of the external folder first, then the
        /// benchmark folder. Paths are de-duplicated case-insensitively, so passing the same folder
        /// twice yields each file once. Missing folders and folders that fail to list are skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateExternalSolverSvgFiles659(string benchmarkFolder, string externalFolder)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var folder in new[] { externalFolder, benchmarkFolder })
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    continue;
                }

                IEnumerable<string> allFiles;
                try
                {
                    allFiles = Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                foreach (var file in allFiles)
                {
                    if (!seen.Add(file)) continue;
                    var ext = Path.GetExtension(file) ?? string.Empty;
                    var name = Path.GetFileName(file) ?? string.Empty;

                    // Strict diagnostic guard: .svg, .SVG, mixed-case .Svg and SVG with
                    // wrong/empty extension are all treated as SVG when the first bytes look like SVG.
                    var hasSvgExtension = ext.Equals(".svg", StringComparison.OrdinalIgnoreCase);
                    // The content check only runs when the extension is not .svg, so other files
                    // are opened and read just this once.
                    var looksLikeSvg = hasSvgExtension || FileLooksLikeSvg659(file);
                    if (!looksLikeSvg) continue;
                    // Files whose names start with these four prefixes are excluded even when they
                    // are SVG.
                    if (name.StartsWith("MelteLor_nesting_benchmark_PATCH", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.StartsWith("ExternalSolverResultReport_PATCH", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.StartsWith("DeepNestInternalPreview_PATCH", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.StartsWith("DeepNest_PREVIEW_SEED", StringComparison.OrdinalIgnoreCase)) continue;

                    yield return file;
                }
            }
        }

        /// <summary>
        /// Reads up to 512 characters as UTF-8, detecting a BOM, and trims leading BOM and
        /// whitespace. It returns true when the text starts with "&lt;svg", or starts with
        /// "&lt;?xml" and contains "&lt;svg" within those characters. An svg tag placed later, an
        /// empty file or any read error gives false.
        /// </summary>
        private static bool FileLooksLikeSvg659(string file)
        {
            try
            {
                using var stream = File.OpenRead(file);
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 512, leaveOpen: false);
                var buffer = new char[512];
                var read = reader.Read(buffer, 0, buffer.Length);
                if (read <= 0) return false;
                var head = new string(buffer, 0, read).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                return head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
                    || (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && head.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one entry per piece in input order with a 1-based Index. Id falls back to
        /// "PieceN" when the name is null. The stored contour keeps only non-null points with
        /// finite coordinates, in source coordinates. Area and point count come from a copy shifted
        /// so the bounds' top-left sits at the origin. Empty bounds give zero width, height, area
        /// and point count.
        /// </summary>
        private static IReadOnlyList<ExternalExpectedPiece659> BuildExpectedExternalPieces659(IReadOnlyList<IsoPiece> pieces)
        {
            var result = new List<ExternalExpectedPiece659>();
            for (var index = 0; index < pieces.Count; index++)
            {
                var piece = pieces[index];
                var contour = (piece.Contour ?? new System.Collections.ObjectModel.ObservableCollection<IsoPoint>())
                    .Where(p => p != null && IsFinite658(p.X) && IsFinite658(p.Y))
                    .Select(p => new Point(p.X, p.Y))
                    .ToList();
                var bounds = BoundsOfPoints658(contour);
                var normalized = bounds.IsEmpty
                    ? new List<Point>()
                    : contour.Select(pt => new Point(pt.X - bounds.Left, pt.Y - bounds.Top)).ToList();

                result.Add(new ExternalExpectedPiece659
                {
                    Id = piece.Name ?? $"Piece{index + 1}",
                    Index = index + 1,
                    Piece = piece,
                    SourceBoundsMm = bounds,
                    SourceContourMm = contour,
                    WidthMm = bounds.IsEmpty ? 0 : bounds.Width,
                    HeightMm = bounds.IsEmpty ? 0 : bounds.Height,
                    AreaMm2 = Math.Abs(PolygonArea659(normalized)),
                    PointCount = normalized.Count
                });
            }
            return result;
        }
    }
}
