/*
 * Turns an IsoDocument into one text file of '*'-terminated ISO blocks for a cutting plotter. Save
 * writes a unit header and then, for each piece in an automatic cut order, a numbered section
 * holding labels, the contour with its notches, internal pen marks and holes; a trailer closes the
 * file. The cut order groups butterfly-split pieces together, clusters the groups into columns by
 * horizontal centre, and walks the columns in a serpentine. Every coordinate goes through
 * AppendPoint/AppendIsoNumber, which add the piece offset and divide by the export unit that Save
 * stores in _exportUnitMm. Save therefore has to run before any of the writers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using PriveVia.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PriveVia.Services
{
    public class MelteLorExporter
    {
        /// <summary>
        /// When true, internal marks that carry no HPGL tag are written as separate D1/D2 pen
        /// strokes by ExportD1D2PenSegments1016L.
        /// </summary>
        public bool ExportPenD1D2 { get; set; }
        public bool ExportLabelsM31 { get; set; } = false;
        /// <summary>
        /// Save resets both counters. They then count the points written for tagged manual HPGL
        /// chains and for all internal pen output during the most recent Save.
        /// </summary>
        public int LastManualHpglIsoSegmentsWritten1016K { get; private set; } = 0;
        public int LastInternalPenSegmentsWritten1016K { get; private set; } = 0;
        /// <summary>
        /// Only "Compact", compared case-insensitively, puts M31 on the coordinate block. Any other
        /// value writes M31 as a separate block.
        /// </summary>
        public string M31ExportFormat { get; set; } = "Separate";
        public bool ExportSlitNotchesM19 { get; set; } = true;
        /// <summary>
        /// Normalized through AppSettings.NormalizeExportHolesMode before use. ExportHoles checks
        /// the result for "None" and "Original", and every other value writes M43.
        /// </summary>
        public string ExportHolesMode { get; set; } = "AllM43";
        public string CutOrderStartCorner { get; set; } = "BottomLeft";
        /// <summary>
        /// Set at the start of each Save and read by AppendIsoNumber and the header writer, so
        /// output from the helpers depends on the last Save call.
        /// </summary>
        private double _exportUnitMm = 0.1;

        /// <summary>
        /// Builds the whole file in memory and writes it only at the end, so any exception thrown
        /// before WriteOutput leaves the target file untouched.
        /// </summary>
        public void Save(IsoDocument doc, string path, double exportUnitMm = 0.1)
        {
            // Clamps the unit before anything is written. A zero, negative or NaN argument falls
            // back to 0.1, so the header and the coordinates always share one positive divisor.
            _exportUnitMm = NormalizeExportUnitMm944(exportUnitMm);
            LastManualHpglIsoSegmentsWritten1016K = 0;
            LastInternalPenSegmentsWritten1016K = 0;

            var sb = new StringBuilder(EstimateOutputCapacity(doc));

            sb.Append("H1*");
            AppendExportUnitHeader944(sb);
            sb.Append("M70*");

            // The normalized corner is written back to the property, so later reads see the
            // canonical value.
            CutOrderStartCorner = AppSettings.NormalizeCutOrderStartCorner(CutOrderStartCorner);

            // Pieces are numbered 1, 2, 3… in cut order and not in document order, so N-numbers
            // follow the machine path.
            int pieceNumber = 1;
            var orderedPieces = GetPiecesInAutomaticCutOrder(doc.Pieces);

            for (int i = 0; i < orderedPieces.Count; i++)
            {
                var piece = orderedPieces[i];
                ExportPiece(sb, piece, pieceNumber);
                pieceNumber++;
            }

            sb.Append("M15*");
            sb.Append("M30*");

            WriteOutput(path, sb);
        }

        private static void WriteOutput(string path, StringBuilder content)
        {
            // Opens the file in overwrite mode with UTF-8 without a byte order mark, then streams
            // the builder chunk by chunk so no single large string is created.
            using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
            foreach (ReadOnlyMemory<char> chunk in content.GetChunks())
                writer.Write(chunk.Span);
        }

        /// <summary>
        /// Gives a rough character count so the StringBuilder rarely has to grow. For example, one
        /// piece with 100 contour points and 10 segments gives 128 + 16 + 1200 + 480 = 1824
        /// characters. The result is clamped to between 256 characters and 16 Mi characters.
        /// </summary>
        private static int EstimateOutputCapacity(IsoDocument document)
        {
            long estimate = 128;
            for (int pieceIndex = 0; pieceIndex < document.Pieces.Count; pieceIndex++)
            {
                IsoPiece piece = document.Pieces[pieceIndex];
                estimate += 16;
                estimate += piece.Contour.Count * 12L;
                estimate += piece.Segments.Count * 48L;
                estimate += piece.Notches.Count * 40L;
                estimate += piece.Holes.Count * 32L;

                for (int labelIndex = 0; labelIndex < piece.Labels.Count; labelIndex++)
                {
                    IsoLabel label = piece.Labels[labelIndex];
                    estimate += 32;
                    if (label is not null)
                    {
                        estimate += label.Text?.Length ?? 0;
                        estimate += label.MirrorText?.Length ?? 0;
                    }
                }
            }

            return (int)Math.Clamp(estimate, 256, 16 * 1024 * 1024);
        }

        /// <summary>
        /// Null pieces are dropped first. The pieces are then grouped, the groups are clustered
        /// into columns, and the output runs column by column with the vertical direction
        /// alternating, so the head sweeps up one column and down the next.
        /// </summary>
        private IReadOnlyList<IsoPiece> GetPiecesInAutomaticCutOrder(IReadOnlyList<IsoPiece> pieces)
        {
            var allPieces = new List<IsoPiece>(pieces.Count);
            for (int i = 0; i < pieces.Count; i++)
            {
                IsoPiece piece = pieces[i];
                if (piece is not null)
                    allPieces.Add(piece);
            }

            // With zero or one piece there is nothing to order, and the filtered list is returned
            // as is.
            if (allPieces.Count <= 1)
                return allPieces;

            // Bounds are read once per piece and keyed by reference, so two pieces that compare
            // equal stay separate entries.
            var boundsByPiece = new Dictionary<IsoPiece, Rect>(ReferenceEqualityComparer.Instance);
            foreach (var piece in allPieces)
                boundsByPiece[piece] = piece.Bounds;

            string startCorner = AppSettings.NormalizeCutOrderStartCorner(CutOrderStartCorner);
            var startFromLeft = startCorner == "BottomLeft" || startCorner == "TopLeft";
            var startFromBottom = startCorner == "BottomLeft" || startCorner == "BottomRight";

            var cutGroups = BuildCutOrderGroups(allPieces, boundsByPiece);
            // A single group keeps the document order, and the inner name sort is skipped too.
            if (cutGroups.Count <= 1)
                return allPieces;

            // Widths are floored at 1 so degenerate groups still count toward the median.
            var widths = new List<double>(cutGroups.Count);
            for (int i = 0; i < cutGroups.Count; i++)
                widths.Add(Math.Max(1.0, cutGroups[i].Bounds.Width));

            var medianWidth = Median(widths);
            // The column tolerance is 55% of the median group width, clamped to between 35 and
            // 180. A median of 100 gives 55, a median of 400 gives 180, and a median of 20 gives
            // 35.
            var columnTolerance = Math.Max(35.0, Math.Min(180.0, medianWidth * 0.55));

            var orderedGroups = new List<CutOrderGroup>(cutGroups);
            // This pre-sort, by left edge or by negated right edge when starting on the right,
            // then by top, fixes which groups seed columns, because columns are formed greedily in
            // this order.
            StableSort(orderedGroups, (a, b) =>
            {
                var ax = startFromLeft ? a.Bounds.Left : -a.Bounds.Right;
                var ay = startFromLeft ? b.Bounds.Left : -b.Bounds.Right;
                int cmp = ax.CompareTo(ay);
                if (cmp != 0)
                    return cmp;

                return a.Bounds.Top.CompareTo(b.Bounds.Top);
            });

            var columns = new List<CutOrderColumn>();
            foreach (var group in orderedGroups)
            {
                double centerX = CenterX(group.Bounds);
                CutOrderColumn? targetColumn = null;

                // Each group joins the first column whose running average centre lies within the
                // tolerance. Otherwise it starts a new column. Because the average moves as groups
                // join, a column can drift toward its members.
                foreach (var column in columns)
                {
                    if (Math.Abs(centerX - column.CenterX) <= columnTolerance)
                    {
                        targetColumn = column;
                        break;
                    }
                }

                if (targetColumn is null)
                {
                    targetColumn = new CutOrderColumn();
                    columns.Add(targetColumn);
                }

                targetColumn.Add(group, centerX);
            }

            // Columns are ordered by their outermost edge on the starting side, so the leftmost,
            // or rightmost, column is cut first.
            StableSort(columns, (a, b) => GetColumnOrderKey(a, startFromLeft).CompareTo(GetColumnOrderKey(b, startFromLeft)));

            var result = new List<IsoPiece>(allPieces.Count);
            for (int colIndex = 0; colIndex < columns.Count; colIndex++)
            {
                // Even-indexed columns follow the start corner's vertical direction and odd ones
                // reverse it. With BottomLeft, column 0 runs bottom-to-top and column 1 runs
                // top-to-bottom.
                var bottomToTop = colIndex % 2 == 0 ? startFromBottom : !startFromBottom;
                var columnGroups = new List<CutOrderGroup>(columns[colIndex].Groups);

                StableSort(columnGroups, (a, b) =>
                {
                    // Bottom-to-top puts the largest Bottom first. Top-to-bottom puts the smallest
                    // Top first. Ties fall back to the same horizontal key as the column pre-sort.
                    int vertical = bottomToTop
                        ? b.Bounds.Bottom.CompareTo(a.Bounds.Bottom)
                        : a.Bounds.Top.CompareTo(b.Bounds.Top);

                    if (vertical != 0)
                        return vertical;

                    var ax = startFromLeft ? a.Bounds.Left : -a.Bounds.Right;
                    var ay = startFromLeft ? b.Bounds.Left : -b.Bounds.Right;
                    return ax.CompareTo(ay);
                });

                foreach (var group in columnGroups)
                    result.AddRange(OrderPiecesInsideCutGroup(group, boundsByPiece));
            }

            return result;
        }

        /// <summary>
        /// For a left start the key is the smallest Left in the column. For a right start it is
        /// minus the largest Right, so sorting ascending puts the rightmost column first.
        /// </summary>
        private static double GetColumnOrderKey(CutOrderColumn column, bool startFromLeft)
        {
            double value = startFromLeft ? double.PositiveInfinity : double.NegativeInfinity;

            for (int i = 0; i < column.Groups.Count; i++)
            {
                Rect bounds = column.Groups[i].Bounds;
                if (startFromLeft)
                    value = Math.Min(value, bounds.Left);
                else
                    value = Math.Max(value, bounds.Right);
            }

            return startFromLeft ? value : -value;
        }

        /// <summary>
        /// Bottom-up merge sort into a pooled buffer. Each pass merges neighbouring runs of length
        /// width into runs of 2·width and copies them back. Taking the left item on ties (&lt;= 0)
        /// keeps equal items in their input order, which List.Sort does not promise.
        /// </summary>
        private static void StableSort<T>(List<T> items, Comparison<T> comparison)
        {
            int count = items.Count;
            if (count < 2)
                return;

            // The rented array may be longer than count. Only the first count slots are used.
            T[] buffer = System.Buffers.ArrayPool<T>.Shared.Rent(count);
            try
            {
                for (int width = 1; width < count; width *= 2)
                {
                    int start = 0;
                    while (start < count)
                    {
                        int mid = Math.Min(start + width, count);
                        int end = Math.Min(start + width * 2, count);
                        int left = start;
                        int right = mid;
                        int target = start;

                        while (left < mid && right < end)
                        {
                            buffer[target++] = comparison(items[left], items[right]) <= 0
                                ? items[left++]
                                : items[right++];
                        }

                        while (left < mid)
                            buffer[target++] = items[left++];

                        while (right < end)
                            buffer[target++] = items[right++];

                        start += width * 2;
                    }

                    for (int i = 0; i < count; i++)
                        items[i] = buffer[i];

                    // Once width passes half the count, the last pass has merged everything into
                    // one run. For count 5, the passes use widths 1, 2 and 4, and then the loop
                    // stops.
                    if (width > count / 2)
                        break;
                }
            }
            finally
            {
                // The buffer is cleared on return only when T holds references, so the pool does
                // not keep pieces or groups alive.
                System.Buffers.ArrayPool<T>.Shared.Return(buffer, clearArray: RuntimeHelpers.IsReferenceOrContainsReferences<T>());
            }
        }

        /// <summary>
        /// Butterfly-split pieces with a non-blank group id are gathered with every other butterfly
        /// piece sharing that id, compared case-insensitively, so the halves are cut together. Each
        /// other piece forms a group on its own.
        /// </summary>
        private static List<CutOrderGroup> BuildCutOrderGroups(List<IsoPiece> pieces, IReadOnlyDictionary<IsoPiece, Rect> boundsByPiece)
        {
            var groups = new List<CutOrderGroup>();
            var processed = new HashSet<IsoPiece>();

            foreach (var piece in pieces)
            {
                if (processed.Contains(piece))
                    continue;

                var group = new CutOrderGroup();

                if (piece.IsButterflySplit && !string.IsNullOrWhiteSpace(piece.ButterflyGroupId))
                {
                    foreach (var candidate in pieces.Where(p =>
                        p.IsButterflySplit &&
                        string.Equals(p.ButterflyGroupId, piece.ButterflyGroupId, StringComparison.OrdinalIgnoreCase)))
                    {
                        // processed.Add returning false skips a piece that an earlier group has
                        // already claimed, so no piece appears in two groups.
                        if (processed.Add(candidate))
                            group.Pieces.Add(candidate);
                    }
                }
                else
                {
                    processed.Add(piece);
                    group.Pieces.Add(piece);
                }

                group.Bounds = UnionBounds(group.Pieces, boundsByPiece);
                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// Inside a group, pieces are ordered by name, case-insensitively, then by left edge, then
        /// by top edge.
        /// </summary>
        private static IEnumerable<IsoPiece> OrderPiecesInsideCutGroup(CutOrderGroup group, IReadOnlyDictionary<IsoPiece, Rect> boundsByPiece)
        {
            if (group.Pieces.Count <= 1)
                return group.Pieces;

            return group.Pieces
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => boundsByPiece[p].Left)
                .ThenBy(p => boundsByPiece[p].Top)
                .ToList();
        }

        /// <summary>
        /// Empty rectangles are skipped. If every piece is empty, a zero-size rect at the origin is
        /// returned instead of Rect.Empty, so the width and centre arithmetic stay finite.
        /// </summary>
        private static Rect UnionBounds(IEnumerable<IsoPiece> pieces, IReadOnlyDictionary<IsoPiece, Rect> boundsByPiece)
        {
            bool hasBounds = false;
            var result = Rect.Empty;

            foreach (var piece in pieces)
            {
                var bounds = boundsByPiece[piece];
                if (bounds.IsEmpty)
                    continue;

                if (!hasBounds)
                {
                    result = bounds;
                    hasBounds = true;
                }
                else
                {
                    result.Union(bounds);
                }
            }

            return hasBounds ? result : new Rect(0, 0, 0, 0);
        }

        private static double CenterX(Rect r) => r.Left + r.Width / 2.0;

        /// <summary>
        /// Sorts the list in place. An odd count takes the middle value: [3,1,2] gives 2. An even
        /// count averages the two middle values: [1,2,3,4] gives 2.5. An empty or null list gives
        /// 100.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0)
                return 100.0;

            values.Sort();
            int mid = values.Count / 2;
            return values.Count % 2 == 1
                ? values[mid]
                : (values[mid - 1] + values[mid]) / 2.0;
        }

        private sealed class CutOrderGroup
        {
            public Rect Bounds { get; set; }
            public List<IsoPiece> Pieces { get; } = new List<IsoPiece>();
        }

        private sealed class CutOrderColumn
        {
            private double _centerXSum;

            /// <summary>
            /// Running average of the member centres. It is read only after Add has run at least
            /// once, so the division always has a non-zero count.
            /// </summary>
            public double CenterX => _centerXSum / Groups.Count;
            public List<CutOrderGroup> Groups { get; } = new List<CutOrderGroup>();

            public void Add(CutOrderGroup group, double centerX)
            {
                Groups.Add(group);
                _centerXSum += centerX;
            }
        }

        /// <summary>
        /// Each piece starts with an N block and M26. The order labels, contour, pen segments,
        /// holes is the order the machine receives them.
        /// </summary>
        private void ExportPiece(StringBuilder sb, IsoPiece piece, int pieceNumber)
        {
            sb.Append('N').Append(pieceNumber).Append('*');
            sb.Append("M26*");

            ExportLabels(sb, piece);
            ExportContour(sb, piece);
            ExportPenSegments(sb, piece);
            ExportHoles(sb, piece);
        }

        private void ExportLabels(StringBuilder sb, IsoPiece piece)
        {
            if (!ExportLabelsM31)
                return;

            if (piece.Labels == null || piece.Labels.Count == 0)
                return;

            // M31 labels are optional and intentionally conservative.
            sb.Append("M15*");

            for (int i = 0; i < piece.Labels.Count; i++)
            {
                var label = piece.Labels[i];
                // Labels with NaN or infinite positions, or with no usable text after sanitising,
                // produce no output at all.
                if (label == null || !IsValidPoint(label.Position))
                    continue;

                string text = SanitizeLabelText(label.Text);
                string mirrorText = SanitizeLabelText(label.MirrorText);

                if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(mirrorText))
                    continue;

                // Compact writes "X…Y…M31*". Separate writes "X…Y…*" followed by "M31*". Either
                // way the text and the mirror text follow as blocks of their own.
                if (string.Equals(M31ExportFormat, "Compact", StringComparison.OrdinalIgnoreCase))
                {
                    AppendPointWithSuffix(sb, label.Position, piece, "M31");
                }
                else
                {
                    AppendPoint(sb, label.Position, piece);
                    sb.Append("M31*");
                }

                if (!string.IsNullOrWhiteSpace(text))
                    sb.Append(text).Append('*');

                if (!string.IsNullOrWhiteSpace(mirrorText))
                    sb.Append(mirrorText).Append('*');
            }
        }

        /// <summary>
        /// '*' ends every block in this output, so it is stripped from label text. Line breaks
        /// become spaces so each label stays a single block.
        /// </summary>
        private static string SanitizeLabelText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value
                .Replace("*", "")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        /// <summary>
        /// Matches any segment whose source line contains the grainline tag, ignoring case.
        /// </summary>
        private static bool IsHpglGrainlineSegment1015Z(IsoSegment segment)
        {
            if (segment == null || string.IsNullOrWhiteSpace(segment.OriginalLine))
                return false;

            return segment.OriginalLine.IndexOf("HPGL_GRAINLINE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A segment counts as manual HPGL export only if its source line carries one of the two
        /// export tags and carries neither the disabled tag nor the grainline tag.
        /// </summary>
        private static bool IsHpglManualIsoExportSegment1016G(IsoSegment segment)
        {
            if (segment == null || string.IsNullOrWhiteSpace(segment.OriginalLine))
                return false;

            string orig = segment.OriginalLine.Trim();

            bool isImportedHpgl =
                orig.IndexOf("HPGL_INTERNAL_EXPORT_ISO_1016E", StringComparison.OrdinalIgnoreCase) >= 0 ||
                orig.IndexOf("ISO_MANUAL_CUT_1016K", StringComparison.OrdinalIgnoreCase) >= 0;

            if (!isImportedHpgl)
                return false;

            if (orig.IndexOf("HPGL_INTERNAL_DISABLED_1016D", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            if (orig.IndexOf("HPGL_GRAINLINE", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            return true;
        }

        /// <summary>
        /// Broader than the manual test: any source line that starts with "HPGL" or contains
        /// "HPGL_" matches, including disabled and grainline lines.
        /// </summary>
        private static bool IsHpglInternalSegment1016C(IsoSegment segment)
        {
            if (segment == null || string.IsNullOrWhiteSpace(segment.OriginalLine))
                return false;

            string orig = segment.OriginalLine.Trim();
            return orig.StartsWith("HPGL", StringComparison.OrdinalIgnoreCase) ||
                   orig.IndexOf("HPGL_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Decides the D1/D2 path. Only untagged InternalMark segments pass, and only while
        /// ExportPenD1D2 is on.
        /// </summary>
        private bool ShouldExportInternalPenSegmentAsD1D21016L(IsoSegment segment)
        {
            if (segment == null)
                return false;

            // ISO_MANUAL_CUT_1016K / HPGL_INTERNAL_EXPORT_ISO_1016E segments are
            // exported later as conservative M14/M15 chains. Do not expand them
            // one-by-one into D1/D2 here.
            if (IsHpglManualIsoExportSegment1016G(segment))
                return false;


            if (segment.Type != IsoEntityType.InternalMark)
                return false;

            if (!ExportPenD1D2)
                return false;

            // HPGL internal cuts are not exported as D1/D2. Exporting them
            // as D1/D2 creates duplicate "out and back" machine scans and can make
            // a manual machine trace a path like A to the end and then back along the same line.
            if (IsHpglInternalSegment1016C(segment))
                return false;

            return true;
        }

        private void ExportPenSegments(StringBuilder sb, IsoPiece piece)
        {
            // Imported HPGL internal cuts are first exported as grouped, conservative
            // M14/M15 polyline chains. Ungrouped internal marks are still exported
            // with D1/D2 for backwards compatibility with native generated pieces.
            ExportManualHpglMelteLorSegments1016L(sb, piece);
            // Runs after the manual chains, so tagged HPGL cuts come first within a piece, before
            // the plain D1/D2 marks.
            ExportD1D2PenSegments1016L(sb, piece);
        }

        private void ExportD1D2PenSegments1016L(StringBuilder sb, IsoPiece piece)
        {
            // One M15 goes before all strokes. Each valid segment is then written as start point,
            // D1, end point, D2, and counts as one internal segment.
            if (piece.Segments.Count == 0)
                return;

            var internalSegments = piece.Segments
                .Where(s => ShouldExportInternalPenSegmentAsD1D21016L(s))
                .ToList();

            if (internalSegments.Count == 0)
                return;

            sb.Append("M15*");

            foreach (var s in internalSegments)
            {
                if (!IsValidPoint(s.A) || !IsValidPoint(s.B))
                    continue;

                AppendPoint(sb, s.A, piece);
                sb.Append("D1*");
                AppendPoint(sb, s.B, piece);
                sb.Append("D2*");
                LastInternalPenSegmentsWritten1016K++;
            }
        }

        private void ExportManualHpglMelteLorSegments1016L(StringBuilder sb, IsoPiece piece)
        {
            if (piece.Segments.Count == 0)
                return;

            // Segments whose ends are NaN or infinite, or closer than 0.05 in both axes, are
            // dropped before chaining, so zero-length pieces cannot start a chain.
            var manualSegments = piece.Segments
                .Where(s => IsHpglManualIsoExportSegment1016G(s))
                .Where(s => IsValidPoint(s.A) && IsValidPoint(s.B) && !SamePoint1016L(s.A, s.B))
                .ToList();

            if (manualSegments.Count == 0)
                return;

            var chains = BuildManualHpglCutChains1016L(manualSegments);

            foreach (var chain in chains)
            {
                if (chain.Count < 2)
                    continue;

                // Keep in the uncut/travel position only while moving to the start.
                sb.Append("D2*");
                sb.Append("M15*");
                AppendPoint(sb, chain[0], piece);

                // Enter cut mode once for the ordered chain. Do not emit D1/D2 around
                // each small segment; that creates noisy up/down machine movement.
                sb.Append("M14*");

                // chainWritten counts the points written after the chain start. The same count is
                // added to both public counters.
                int chainWritten = 0;
                for (int i = 1; i < chain.Count; i++)
                {
                    if (!IsValidPoint(chain[i]))
                        continue;

                    if (!SamePoint1016L(chain[i - 1], chain[i]))
                    {
                        AppendPoint(sb, chain[i], piece);
                        chainWritten++;
                    }
                }

                sb.Append("D2*");
                sb.Append("M15*");

                LastInternalPenSegmentsWritten1016K += chainWritten;
                LastManualHpglIsoSegmentsWritten1016K += chainWritten;
            }
        }

        /// <summary>
        /// Greedily joins segments that share end points, within 0.05, into polylines. Each segment
        /// can be attached in either direction at either end of the chain. Example: seed
        /// (0,0)-(10,0) picks up (10,0)-(10,5) and then (20,20)-(10,5) reversed, giving
        /// (0,0),(10,0),(10,5),(20,20).
        /// </summary>
        private List<List<IsoPoint>> BuildManualHpglCutChains1016L(List<IsoSegment> segments)
        {
            // Segments are copied into new objects, so the removals during chaining never touch
            // piece.Segments.
            var remaining = segments
                .Where(s => s != null && IsValidPoint(s.A) && IsValidPoint(s.B) && !SamePoint1016L(s.A, s.B))
                .Select(s => new IsoSegment
                {
                    A = new IsoPoint(s.A.X, s.A.Y),
                    B = new IsoPoint(s.B.X, s.B.Y),
                    Type = s.Type,
                    OriginalLine = s.OriginalLine
                })
                .ToList();

            var chains = new List<List<IsoPoint>>();

            // Each chain is seeded with the first segment still unused, so chain order follows the
            // input order of the seeds.
            while (remaining.Count > 0)
            {
                var seed = remaining[0];
                remaining.RemoveAt(0);

                var chain = new List<IsoPoint>
                {
                    new IsoPoint(seed.A.X, seed.A.Y),
                    new IsoPoint(seed.B.X, seed.B.Y)
                };

                bool extended;
                do
                {
                    extended = false;

                    // Scans backwards so RemoveAt(i) does not shift candidates not yet visited.
                    // first and last are re-read on every step, so an attachment earlier in the
                    // pass is seen at once.
                    for (int i = remaining.Count - 1; i >= 0; i--)
                    {
                        var candidate = remaining[i];
                        var first = chain[0];
                        var last = chain[chain.Count - 1];

                        if (SamePoint1016L(last, candidate.A))
                        {
                            chain.Add(new IsoPoint(candidate.B.X, candidate.B.Y));
                            remaining.RemoveAt(i);
                            extended = true;
                            continue;
                        }

                        if (SamePoint1016L(last, candidate.B))
                        {
                            chain.Add(new IsoPoint(candidate.A.X, candidate.A.Y));
                            remaining.RemoveAt(i);
                            extended = true;
                            continue;
                        }

                        if (SamePoint1016L(first, candidate.B))
                        {
                            chain.Insert(0, new IsoPoint(candidate.A.X, candidate.A.Y));
                            remaining.RemoveAt(i);
                            extended = true;
                            continue;
                        }

                        if (SamePoint1016L(first, candidate.A))
                        {
                            chain.Insert(0, new IsoPoint(candidate.B.X, candidate.B.Y));
                            remaining.RemoveAt(i);
                            extended = true;
                        }
                    }
                }
                while (extended);

                chains.Add(RemoveConsecutiveDuplicatePoints1016L(chain));
            }

            return chains;
        }

        private static List<IsoPoint> RemoveConsecutiveDuplicatePoints1016L(List<IsoPoint> points)
        {
            var result = new List<IsoPoint>();
            foreach (var p in points)
            {
                if (result.Count == 0 || !SamePoint1016L(result[result.Count - 1], p))
                    result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Inclusive tolerance of 0.05 on each axis, in model units before the piece offset is
        /// added. It is looser than the 0.001 used by SameIsoPoint.
        /// </summary>
        private static bool SamePoint1016L(IsoPoint a, IsoPoint b)
        {
            const double tol = 0.05;
            return Math.Abs(a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol;
        }

        /// <summary>
        /// Writes each contour index block, except the one that is mainBlock by reference, as its
        /// own chain. Indexes out of range and points that are not finite are skipped, and a block
        /// with fewer than two indexes is ignored.
        /// </summary>
        private void ExportExtraContourBlocks(
            StringBuilder sb,
            IsoPiece piece,
            List<List<int>> blocks,
            List<int> mainBlock)
        {
            foreach (var block in blocks)
            {
                if (ReferenceEquals(block, mainBlock))
                    continue;

                if (block.Count < 2)
                    continue;

                sb.Append("D2*");
                sb.Append("M15*");

                bool started = false;

                foreach (int pointIndex in block)
                {
                    if (pointIndex < 0 || pointIndex >= piece.Contour.Count)
                        continue;

                    var p = piece.Contour[pointIndex];

                    if (!IsValidPoint(p))
                        continue;

                    AppendPoint(sb, p, piece);

                    if (!started)
                    {
                        // M14 enters cut mode once, right after the first
                        // actually-written point of this independent extra block.
                        sb.Append("M14*");
                        started = true;
                    }
                }

                sb.Append("D2*");
                sb.Append("M15*");
            }
        }

        /// <summary>
        /// Walks contour segments i→i+1, without closing back to the first point, starting at
        /// StartPointIndex and wrapping. Consecutive segments that join are written as one M14
        /// chain. A gap, a reversed segment or a disabled segment lifts the head.
        /// </summary>
        private void ExportContour(StringBuilder sb, IsoPiece piece)
        {
            // Holds indexes into piece.Notches that have already been written, so a notch is not
            // emitted both as an inline vertex notch and as a slit on a segment. It stays null
            // when the piece has no notches.
            HashSet<int>? notchedPoints = piece.Notches.Count == 0 ? null : new HashSet<int>();
            var disabledSegments = BuildValidSegmentIndexSet(piece.DisabledSegmentIndexes, piece.Contour.Count);
            var reversedSegments = BuildValidSegmentIndexSet(piece.ReversedSegmentIndexes, piece.Contour.Count);

            bool penDown = false;
            IsoPoint? lastWrittenPoint = null;

            int segmentCount = piece.Contour.Count - 1;
            if (segmentCount <= 0)
                return;


            // Contour-click start lets the user choose which point should be exported first.
            int startSegmentIndex = piece.StartPointIndex;
            // Any start index outside 0…segmentCount-1 falls back to 0. With 5 points and start 2,
            // the segments run in the order 2, 3, 0, 1.
            if (startSegmentIndex < 0 || startSegmentIndex >= segmentCount) startSegmentIndex = 0;

            for (int k = 0; k < segmentCount; k++)
            {
                int i = (startSegmentIndex + k) % segmentCount;

                var a = piece.Contour[i];
                var b = piece.Contour[i + 1];

                if (!IsValidPoint(a) || !IsValidPoint(b))
                    continue;

                // If one segment was deleted from the outline, lift the cutter and
                // restart a new chain at the next visible segment.
                if (disabledSegments?.Contains(i) == true)
                {
                    if (penDown)
                    {
                        sb.Append("D2*");
                        sb.Append("M15*");
                        penDown = false;
                        lastWrittenPoint = null;
                    }
                    continue;
                }

                bool reversed = reversedSegments?.Contains(i) == true;

                // Only one direction is written. If the user flipped this segment,
                // b is written first without adding a duplicate extra stop point.
                var start = reversed ? b : a;
                var end = reversed ? a : b;

                // A new chain starts whenever the head is up or this segment's start differs, by
                // 0.001 or more, from the last end written. For example, after segment P0→P1, a
                // reversed segment 1 starts at P2 rather than P1, so it begins a new chain.
                if (!penDown || lastWrittenPoint == null || !SameIsoPoint(lastWrittenPoint, start))
                {
                    if (penDown)
                    {
                        sb.Append("D2*");
                        sb.Append("M15*");
                    }

                    // This pair is written even for the first chain, so every chain start point is
                    // reached in travel mode.
                    sb.Append("D2*");
                    sb.Append("M15*");

                    AppendPoint(sb, start, piece);

                    // A notch at the chain's first point is written before M14, while the head is
                    // still positioned at that point.
                    ExportInlineNotchIfPresent(sb, piece, start, notchedPoints);

                    sb.Append("M14*");
                    penDown = true;
                }

                // Slits that lie inside the segment are written before its end point, so they fall
                // between start and end in cut order.
                ExportSlitNotchesOnSegment(sb, piece, start, end, notchedPoints);

                AppendPoint(sb, end, piece);

                ExportInlineNotchIfPresent(sb, piece, end, notchedPoints);

                lastWrittenPoint = end;
            }

            if (penDown)
            {
                sb.Append("D2*");
                sb.Append("M15*");
            }
        }

        /// <summary>
        /// Finds unwritten Slit notches whose position projects strictly inside the segment and
        /// lies within 3 units of it. Each is written, in order along the segment, at its projected
        /// point.
        /// </summary>
        private void ExportSlitNotchesOnSegment(
            StringBuilder sb,
            IsoPiece piece,
            IsoPoint segStart,
            IsoPoint segEnd,
            HashSet<int>? exportedNotches)
        {
            // Slit markers are informational for the plotter preview/gizmos.
            // When disabled, they remain selectable in the editor, but are not written
            // as M19 lines inside the exported ISO file.
            if (!ExportSlitNotchesM19) return;

            List<(int idx, IsoNotch notch, double t, IsoPoint pt)>? hits = null;

            for (int ni = 0; ni < piece.Notches.Count; ni++)
            {
                if (exportedNotches?.Contains(ni) == true)
                    continue;

                var notch = piece.Notches[ni];
                if (notch.Type != NotchType.Slit)
                    continue;

                if (!TryProjectPointOnSegment(
                        notch.Position,
                        segStart,
                        segEnd,
                        out double t,
                        out double px,
                        out double py,
                        out double dist))
                    continue;

                // Keep vertices away from the existing start/end path controls.
                if (t <= 0.0001 || t >= 0.9999)
                    continue;

                // Allow some tolerance in case the notch marker is slightly off the centerline.
                if (dist > 3.0)
                    continue;

                var projected = new IsoPoint(px, py);

                hits ??= new List<(int idx, IsoNotch notch, double t, IsoPoint pt)>();
                hits.Add((ni, notch, t, projected));
            }

            if (hits == null) return;

            // Stable insertion sort. For the small number of notches on one segment,
            // this avoids a LINQ allocation for every segment.
            SortNotchHitsByTStable(hits);

            for (int i = 0; i < hits.Count; i++)
            {

                var hit = hits[i];

                // Critical: move before M19 to the vertex split point before cutting back to the notch end.
                AppendPoint(sb, hit.pt, piece);
                // The projected point is written back into the notch model, so after export the
                // notch sits exactly on the contour.
                hit.notch.Position = hit.pt;
                ExportSlitNotch(sb, piece, hit.notch);

                exportedNotches?.Add(hit.idx);
            }
        }

        /// <summary>
        /// Insertion sort with a strict &gt; comparison, so notches with equal t stay in discovery
        /// order.
        /// </summary>
        private static void SortNotchHitsByTStable(List<(int idx, IsoNotch notch, double t, IsoPoint pt)> hits)
        {
            for (int i = 1; i < hits.Count; i++)
            {
                var item = hits[i];
                int j = i - 1;

                while (j >= 0 && hits[j].t > item.t)
                {
                    hits[j + 1] = hits[j];
                    j--;
                }

                hits[j + 1] = item;
            }
        }

        /// <summary>
        /// Keeps only indexes that name a real segment, 0 ≤ idx and idx+1 &lt; contourCount. With 5
        /// points, only 0 to 3 survive. Returns null rather than an empty set when none are valid.
        /// </summary>
        private static HashSet<int>? BuildValidSegmentIndexSet(IReadOnlyList<int> indexes, int contourCount)
        {
            HashSet<int>? result = null;

            for (int i = 0; i < indexes.Count; i++)
            {
                int idx = indexes[i];
                if (idx < 0 || idx + 1 >= contourCount)
                    continue;

                result ??= new HashSet<int>();
                result.Add(idx);
            }

            return result;
        }

        /// <summary>
        /// Projects p onto segment a-b. t is clamped to 0…1 and the distance is measured to the
        /// clamped point. Example: a(0,0), b(10,0), p(4,2) gives t = 0.4, projection (4,0) and
        /// distance 2. Segments with squared length under 1e-6 are rejected.
        /// </summary>
        private bool TryProjectPointOnSegment(
            IsoPoint p,
            IsoPoint a,
            IsoPoint b,
            out double t,
            out double projectedX,
            out double projectedY,
            out double distance)
        {
            double abx = b.X - a.X;
            double aby = b.Y - a.Y;
            double ab2 = abx * abx + aby * aby;

            if (double.IsNaN(ab2) || double.IsInfinity(ab2) || ab2 < 0.000001)
            {
                t = 0;
                projectedX = a.X;
                projectedY = a.Y;
                distance = double.MaxValue;
                return false;
            }

            t = ((p.X - a.X) * abx + (p.Y - a.Y) * aby) / ab2;
            double clampedT = Math.Clamp(t, 0.0, 1.0);

            projectedX = a.X + clampedT * abx;
            projectedY = a.Y + clampedT * aby;
            double dx = p.X - projectedX;
            double dy = p.Y - projectedY;
            distance = Math.Sqrt(dx * dx + dy * dy);
            t = clampedT;
            return true;
        }

        private bool IsGeometricNotch(IsoNotch notch)
        {
            // Only standard V notches are inline geometric notches.
            // Slit remains informational (M19). Radial / reference notches
            // are internal marker geometry and must never be exported as contour notches.
            return notch.Type == NotchType.V;
        }

        /// <summary>
        /// Strict tolerance of 0.001 per axis. A null first argument gives false, which
        /// ExportContour relies on when no point has been written yet.
        /// </summary>
        private bool SameIsoPoint(IsoPoint a, IsoPoint b)
        {
            if (a == null)
                return false;

            return Math.Abs(a.X - b.X) < 0.001 &&
                   Math.Abs(a.Y - b.Y) < 0.001;
        }

        /// <summary>
        /// Each hole is written as its own block "X…Y…M43*" or "X…Y…M44*", reached in travel mode
        /// and followed by M14. The coordinates get the piece offset but go through no finite-value
        /// check.
        /// </summary>
        private void ExportHoles(StringBuilder sb, IsoPiece piece)
        {

            string exportHolesMode = AppSettings.NormalizeExportHolesMode(ExportHolesMode);
            if (exportHolesMode == "None")
                return;

            for (int i = 0; i < piece.Holes.Count; i++)
            {
                var h = piece.Holes[i];
                double px = h.Center.X + piece.OffsetX;
                double py = h.Center.Y + piece.OffsetY;

                // Reading mode is intentionally selectable. Some customers expect the
                // stored hole type to be preserved; others require every hole to be M43.
                // Avoid M44 in "All M43" mode because old PGM/ISO files can hold front/back
                // drill heads in a different order from the ISO exporter model.
                string holeOp = "M43";
                if (exportHolesMode == "Original" && h.Type == IsoHoleType.AuxiliaryDrill)
                    holeOp = "M44";

                sb.Append("D2*");
                sb.Append("M15*");

                sb.Append("X");
                AppendIsoNumber(sb, px);

                sb.Append("Y");
                AppendIsoNumber(sb, py);

                sb.Append(holeOp);
                sb.Append("*");

                sb.Append("M14*");
            }
        }

        // Returns true when a notch at the given contour point was exported.
        private bool ExportInlineNotchIfPresent(
            StringBuilder sb,
            IsoPiece piece,
            IsoPoint contourPoint,
            HashSet<int>? exportedNotches)
        {
            // V notches are skipped here. Any other notch type whose position matches the contour
            // point is passed to ExportNotchCut and marked as written. Slits are also skipped when
            // M19 export is off.
            bool consumedNotch = false;

            for (int i = 0; i < piece.Notches.Count; i++)
            {
                if (exportedNotches?.Contains(i) == true)
                    continue;

                var notch = piece.Notches[i];

                if (IsGeometricNotch(notch))
                    continue;

                if (notch.Type == NotchType.Slit && !ExportSlitNotchesM19)
                    continue;

                if (!SameIsoPoint(notch.Position, contourPoint))
                    continue;

                ExportNotchCut(sb, piece, notch);
                exportedNotches?.Add(i);
                consumedNotch = true;
            }

            return consumedNotch;
        }

        // ---------- helpers ----------

        // vzdálenost bodu od úsečky
        private double DistancePointToSegment(System.Windows.Point p, System.Windows.Point a, System.Windows.Point b)
        {
            var vx = b.X - a.X;
            var vy = b.Y - a.Y;
            var wx = p.X - a.X;
            var wy = p.Y - a.Y;

            var c1 = vx * wx + vy * wy;
            var c2 = vx * vx + vy * vy;

            if (System.Math.Abs(vx) < 1e-6 && System.Math.Abs(vy) < 1e-6)
                return System.Math.Sqrt(wx * wx + wy * wy);

            var t = c1 / c2;
            t = System.Math.Clamp(t, 0.0, 1.0);

            var proj = new System.Windows.Point(
                a.X + t * vx,
                a.Y + t * vy
            );

            var dx = p.X - proj.X;
            var dy = p.Y - proj.Y;

            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Only V and Slit produce output. Other types fall through and write nothing.
        /// </summary>
        private void ExportNotchCut(StringBuilder sb, IsoPiece piece, IsoNotch notch)
        {
            switch (notch.Type)
            {
                case NotchType.V:
                    ExportVNotch(sb, piece, notch);
                    break;

                case NotchType.Slit:
                    ExportSlitNotch(sb, piece, notch);
                    break;
            }
        }

        private double Distance(IsoPoint a, IsoPoint b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private void ExportSlitNotch(
            StringBuilder sb,
            IsoPiece piece,
            IsoNotch notch)
        {
            var a = notch.Position;
            // Without an explicit end point, the end is derived from the notch angle and size
            // through BuildNotchEnd.
            var b = notch.EndPosition ?? BuildNotchEnd(notch);

            // Marker-only slit export:
            // open the notch by one side, close it on the other side
            // and return back onto the contour.
            //
            // Do NOT enter cutting mode during the notch itself.
            // Otherwise the plotter fills the notch area.

            // IMPORTANT:
            // In ISO/HPGL the slit marker should move UP first, then return
            // down onto the contour. Starting at b->a reverses the wing
            // orientation, so keep this order: a (contour) -> b (notch end).
            sb.Append("M19*");

            AppendPoint(sb, b, piece);
            
            // Return, cut contour and continue cutting
            sb.Append("D2*M15*");
            AppendPoint(sb, a, piece);
            sb.Append("M14*");   // continue cutting along contour
        }

        private void ExportVNotch(
            StringBuilder sb,
            IsoPiece piece,
            IsoNotch notch)
        {
            var a = notch.Position;

            // The tip lies Size along AngleDeg, and the two base corners lie Width/2 either side
            // along the perpendicular. Angle 0, size 4 and width 2 at (0,0) give tip (4,0), left
            // (0,1) and right (0,-1).
            double rad = notch.AngleDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);

            double perpX = -sin;
            double perpY = cos;

            var tip = new IsoPoint(
                a.X + cos * notch.Size,
                a.Y + sin * notch.Size
            );

            var left = new IsoPoint(
                a.X + perpX * (notch.Width / 2),
                a.Y + perpY * (notch.Width / 2)
            );

            var right = new IsoPoint(
                a.X - perpX * (notch.Width / 2),
                a.Y - perpY * (notch.Width / 2)
            );

            // Cut from the left base corner to the tip and on to the right base
            // corner, then return to the original contour point and continue cutting.
            sb.Append("D2*M15*");
            AppendPoint(sb, left, piece);
            sb.Append("M14*");
            AppendPoint(sb, tip, piece);
            AppendPoint(sb, right, piece);

            sb.Append("D2*M15*");
            AppendPoint(sb, a, piece);   // return to original contour point first
            sb.Append("M14*");           // then continue cutting along contour
        }

        /// <summary>
        /// Moves Size along AngleDeg from the notch position. Angle 90 and size 5 at (10,10) give
        /// about (10,15).
        /// </summary>
        private IsoPoint BuildNotchEnd(IsoNotch notch)
        {
            double rad = notch.AngleDeg * Math.PI / 180.0;

            return new IsoPoint(
                notch.Position.X + Math.Cos(rad) * notch.Size,
                notch.Position.Y + Math.Sin(rad) * notch.Size
            );
        }

        /// <summary>
        /// Writes "X…Y…*" after adding the piece offset. The second finite check catches sums that
        /// overflow to infinity. An invalid point writes nothing at all, so the surrounding mode
        /// blocks still appear.
        /// </summary>
        private void AppendPoint(StringBuilder sb, IsoPoint p, IsoPiece piece)
        {
            if (!IsValidPoint(p))
                return;

            double x = p.X + piece.OffsetX;
            double y = p.Y + piece.OffsetY;

            if (double.IsNaN(x) || double.IsNaN(y) ||
                double.IsInfinity(x) || double.IsInfinity(y))
                return;

            sb.Append("X");
            AppendIsoNumber(sb, x);
            sb.Append("Y");
            AppendIsoNumber(sb, y);
            sb.Append("*");
        }

        /// <summary>
        /// Same as AppendPoint, but the suffix is placed inside the block before '*', as in
        /// "X…Y…M31*".
        /// </summary>
        private void AppendPointWithSuffix(StringBuilder sb, IsoPoint p, IsoPiece piece, string suffix)
        {
            if (!IsValidPoint(p))
                return;

            double x = p.X + piece.OffsetX;
            double y = p.Y + piece.OffsetY;

            if (double.IsNaN(x) || double.IsNaN(y) ||
                double.IsInfinity(x) || double.IsInfinity(y))
                return;

            sb.Append("X");
            AppendIsoNumber(sb, x);
            sb.Append("Y");
            AppendIsoNumber(sb, y);
            sb.Append(suffix);
            sb.Append("*");
        }

        /// <summary>
        /// Converts millimetres to whole export units, using Math.Round's default rounding to even.
        /// With a unit of 0.1, 12.34 becomes 123. The stack buffer avoids a string allocation, and
        /// ToString is only the fallback.
        /// </summary>
        private void AppendIsoNumber(StringBuilder sb, double value)
        {
            // Keep the ISO export in the selected unit instead of hard-coding one unit.
            double units = Math.Round(value / _exportUnitMm);
            Span<char> buffer = stackalloc char[64];
            if (units.TryFormat(buffer, out int charsWritten, "0", System.Globalization.CultureInfo.InvariantCulture))
            {
                sb.Append(buffer[..charsWritten]);
                return;
            }

            sb.Append(units.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Non-finite or non-positive units become 0.1. Other values are clamped to between
        /// 0.000001 and 1000000, so dividing by the unit stays finite.
        /// </summary>
        private static double NormalizeExportUnitMm944(double exportUnitMm)
        {
            if (double.IsNaN(exportUnitMm) || double.IsInfinity(exportUnitMm) || exportUnitMm <= 0)
                return 0.1;

            // Keep pathological values from producing invalid ISO headers or
            // infinite coordinates.
            if (exportUnitMm < 0.000001) return 0.000001;
            if (exportUnitMm > 1000000.0) return 1000000.0;
            return exportUnitMm;
        }

        /// <summary>
        /// Writes "SCALE=&lt;unit&gt;*" and then, when the unit matches 0.1, 25.4 or 1 within
        /// NearlyEqual944, the matching legacy token. A unit of 0.1 produces "SCALE=0.1*G71*".
        /// </summary>
        private void AppendExportUnitHeader944(StringBuilder sb)
        {
            sb.Append("SCALE=");
            sb.Append(FormatExportUnit944(_exportUnitMm));
            sb.Append("*");

            // Preserve legacy unit tokens where possible.
            if (NearlyEqual944(_exportUnitMm, 0.1))
                sb.Append("G71*");
            else if (NearlyEqual944(_exportUnitMm, 25.4))
                sb.Append("G70*");
            else if (NearlyEqual944(_exportUnitMm, 1.0))
                sb.Append("MM*");
        }

        /// <summary>
        /// The tolerance is relative to b, with a floor of 1e-6, so it scales with large units such
        /// as 25.4.
        /// </summary>
        private static bool NearlyEqual944(double a, double b)
            => Math.Abs(a - b) <= Math.Max(1e-6, Math.Abs(b) * 1e-6);

        /// <summary>
        /// Up to eight decimals with no trailing zeros, in invariant culture, so a decimal comma is
        /// never written.
        /// </summary>
        private static string FormatExportUnit944(double value)
            => value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Rejects NaN and infinite coordinates only. Any finite value, however large, passes.
        /// </summary>
        private bool IsValidPoint(IsoPoint p)
        {
            return !double.IsNaN(p.X) &&
                   !double.IsNaN(p.Y) &&
                   !double.IsInfinity(p.X) &&
                   !double.IsInfinity(p.Y);
        }
    }
}
