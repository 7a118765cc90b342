/*
 * These helpers find rectangular cells inside the outer frame of an imported HPGL drawing and
 * replace broad container rectangles with those cells. Both Apply methods share one flow: they
 * skip unless an outer frame was detected and outside removal is on, split the stitched paths into
 * horizontal and vertical axis segments, build candidate cells from the segment coordinates and
 * test them for duplicates. They then change the caller's path list in place and append a summary
 * to FrameEdgeRectangleValidation. The 974 pass splits each container at inner separators, while
 * the 975 pass builds a grid over the whole frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PriveVia.Services
{
    public sealed partial class HpglExperimentalDocumentBuilder
    {
        /// <summary>
        /// Accepts a shallow strip-like outline that touches at least one frame edge. The path's
        /// bounds must pass size, area, frame-containment and depth checks. At least three of its
        /// four sides must be traced by the path's own segments, and most of its length must run
        /// along the axes. For example, a short side of 50 with maxDepth 100 allows a long side up
        /// to max(100, 50*8) = 400. On any failure rect stays Rect.Empty.
        /// </summary>
        private static bool TryGetLocalOpenFrameRectangleBounds966(HpglExperimentalRawPath path, Rect frame, double tolerance, double minSide, double minArea, double maxDepth, out Rect rect)
        {
            rect = Rect.Empty;
            if (path == null || path.Points.Count < 6 || frame.IsEmpty) return false;

            var bounds = GetBounds(path.Points);
            if (bounds.IsEmpty || bounds.Width < minSide || bounds.Height < minSide) return false;
            if (bounds.Width * bounds.Height < minArea) return false;
            // The containment tolerance has a floor of 1 even when the caller passes a smaller or
            // zero tolerance.
            if (!IsBoundsInsideFrame960(bounds, frame, Math.Max(1.0, tolerance))) return false;

            // One matching frame edge is enough, so a strip that runs along the top edge alone
            // still qualifies.
            bool closeness =
                Math.Abs(bounds.Left - frame.Left) <= tolerance ||
                Math.Abs(bounds.Right - frame.Right) <= tolerance ||
                Math.Abs(bounds.Top - frame.Top) <= tolerance ||
                Math.Abs(bounds.Bottom - frame.Bottom) <= tolerance;
            if (!closeness) return false;

            double depth = Math.Min(bounds.Width, bounds.Height);
            double span = Math.Max(bounds.Width, bounds.Height);
            if (depth <= 0.0 || span <= 0.0) return false;
            if (depth > maxDepth || span > Math.Max(maxDepth, depth * 8.0)) return false;

            double perimeterRef = 2.0 * (bounds.Width + bounds.Height);
            if (perimeterRef <= 0) return false;

            var hSegments = new List<AxisSegment964>();
            var vSegments = new List<AxisSegment964>();
            ExtractAxisSegments964(new[] { path }, tolerance, hSegments, vSegments);
            if (hSegments.Count == 0 || vSegments.Count == 0) return false;

            // The snap band scales with the tolerance but is clamped to the range 3 to 14. A
            // tolerance of 20 gives 20*0.35 = 7.
            double axisTol = Math.Max(3.0, Math.Min(14.0, tolerance * 0.35));
            // Each ratio is the covered length on one side of the bounds divided by that side's
            // length. The 0.001 floor keeps the division finite.
            double topRatio = CoverageOnAxis964(hSegments, bounds.Top, bounds.Left, bounds.Right, axisTol) / Math.Max(0.001, bounds.Width);
            double bottomRatio = CoverageOnAxis964(hSegments, bounds.Bottom, bounds.Left, bounds.Right, axisTol) / Math.Max(0.001, bounds.Width);
            double leftRatio = CoverageOnAxis964(vSegments, bounds.Left, bounds.Top, bounds.Bottom, axisTol) / Math.Max(0.001, bounds.Height);
            double rightRatio = CoverageOnAxis964(vSegments, bounds.Right, bounds.Top, bounds.Bottom, axisTol) / Math.Max(0.001, bounds.Height);
            double[] ratios = { topRatio, bottomRatio, leftRatio, rightRatio };

            // The sides need a ratio of at least 0.45 on three of them, so the open fourth side of
            // a strip against the frame is allowed to be missing.
            int strongSides = ratios.Count(v => v >= 0.45);
            int enoughSides = ratios.Count(v => v >= 0.28);
            if (strongSides < 3 || enoughSides < 3) return false;

            // The three best sides together must also average at least 0.58. Three sides at
            // exactly 0.45 pass the count test but fail here.
            double avgBest3 = ratios.OrderByDescending(v => v).Take(3).Average();
            if (avgBest3 < 0.58) return false;

            // Deve essere quasi un contorno a bordi, non una freccia obliqua.
            double axisLength = 0.0;
            double totalLength = 0.0;
            // A segment counts as axis-aligned when either its dx or its dy is within this band,
            // clamped to 2.5..10. A tolerance of 20 gives 5.
            double inclinedTol = Math.Max(2.5, Math.Min(10.0, tolerance * 0.25));
            for (int i = 0; i < path.Points.Count - 1; i++)
            {
                Point a = path.Points[i];
                Point b = path.Points[i + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 0.001) continue;

                totalLength += len;
                if (Math.Abs(dx) <= inclinedTol || Math.Abs(dy) <= inclinedTol)
                {
                    axisLength += len;
                }
            }
            // At least 72% of the drawn length has to be axis-aligned. Zero-length steps are left
            // out of both sums.
            if (totalLength <= 0 || axisLength / totalLength < 0.72) return false;

            rect = bounds;
            return true;
        }

        /// <summary>
        /// Returns true only when the validation text contains the tag container978, compared
        /// without regard to case. A null or blank text returns false.
        /// </summary>
        private static bool IsFrameContainerUnwindActive978(HpglExperimentalDocumentBuildResult result)
        {
            if (result == null) return false;

            return !string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation) &&
                   result.FrameEdgeRectangleValidation.IndexOf("container978", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Splits closed axis-aligned container rectangles at interior separator lines and swaps
        /// each split container for its cells. The list is changed in place, and the new cell paths
        /// keep the parent's pen.
        /// </summary>
        private static void ApplyRectangularContainerSplit974(ref List<HpglExperimentalRawPath> stitchedPaths, HpglExperimentalImportOptions options, HpglExperimentalDocumentBuildResult result)
        {
            if (stitchedPaths == null || stitchedPaths.Count == 0 || options == null || result == null) return;
            if (!result.OuterFrameDetected || result.OuterFrameBounds.IsEmpty || !options.RemoveOuterFrameAndOutside) return;

            // The tolerances follow the join and close settings. For example, join 0.5 and close
            // 0.2 give baseTol 2, and a frame tolerance of 40 gives min(8, 6) = 6, so axisTol is
            // 6.
            double baseTol = Math.Max(1.0, Math.Max(options.JoinToleranceMm, options.CloseToleranceMm) * 4.0);
            double axisTol = Math.Max(baseTol, Math.Min(8.0, Math.Max(1.0, result.FrameEdgeRectangleToleranceMm * 0.15)));
            // The minimum cell side is 1.6 times the square root of the minimum piece area,
            // clamped to 40..90. An area of 2500 gives 50*1.6 = 80.
            double minCellSide = Math.Max(40.0, Math.Min(90.0, Math.Sqrt(Math.Max(0, options.MinimumPieceAreaMm2)) * 1.6));
            double minCellArea = Math.Max(0, options.MinimumPieceAreaMm2);

            var hSegments = new List<AxisSegment964>();
            var vSegments = new List<AxisSegment964>();
            // The segments come from every stitched path once, before the loop, so the separators
            // stay fixed while parents are removed.
            ExtractAxisSegments964(stitchedPaths, Math.Max(axisTol, result.FrameEdgeRectangleToleranceMm), hSegments, vSegments);
            if (hSegments.Count == 0 && vSegments.Count == 0) return;

            var newCells = new List<HpglExperimentalRawPath>();
            int parentsSplit = 0;
            int generatedCells = 0;
            int duplicateCellsSkipped = 0;
            int parentsRemoved = 0;

            // The walk runs backwards so that RemoveAt(i) does not shift the paths not yet
            // visited. New cells are collected separately and appended after the loop, so they are
            // never split again.
            for (int i = stitchedPaths.Count - 1; i >= 0; i--)
            {
                var parent = stitchedPaths[i];
                if (parent == null || parent.Points.Count < 5) continue;

                var bounds = GetBounds(parent.Points);
                // A parent must be at least 1.2 times the minimum side on both axes, or no two
                // cells could fit in it.
                if (bounds.IsEmpty || bounds.Width < minCellSide * 1.2 || bounds.Height < minCellSide * 1.2)
                {
                    continue;
                }

                if (!IsAxisAlignedRectanglePath974(parent, bounds, axisTol))
                {
                    continue;
                }

                var xCoords = BuildSplitCoordinates974(bounds.Left, bounds.Right, vSegments, bounds.Top, bounds.Bottom, axisTol, minCellSide, requireVerticalSegments: true);
                var yCoords = BuildSplitCoordinates974(bounds.Top, bounds.Bottom, hSegments, bounds.Left, bounds.Right, axisTol, minCellSide, requireVerticalSegments: false);

                // Each coordinate list always holds the two bounds edges, so a count of 2 on both
                // axes means there is no interior separator.
                if (xCoords.Count <= 2 && yCoords.Count <= 2)
                {
                    continue;
                }

                var cells = BuildCellsFromSplitCoordinates974(bounds, xCoords, yCoords, minCellSide, minCellArea);
                if (cells.Count < 2)
                {
                    continue;
                }

                // The cells must cover at least 70% of the parent's area. Rows or columns that
                // were too thin were dropped in BuildCellsFromSplitCoordinates974, which can leave
                // holes.
                double totalCellArea = cells.Sum(r => r.Width * r.Height);
                double parentArea = bounds.Width * bounds.Height;
                if (parentArea <= 0 || totalCellArea / parentArea < 0.70)
                {
                    continue;
                }

                int addedForThisParent = 0;
                foreach (var cell in cells)
                {
                    // A cell that matches an existing contour or a cell already made in this pass
                    // is counted and skipped instead of added twice.
                    if (RectangleHasSimilarExistingContour974(stitchedPaths, parent, newCells, cell, Math.Max(1.0, axisTol * 1.5)))
                    {
                        duplicateCellsSkipped++;
                        continue;
                    }

                    newCells.Add(CreateRectanglePath974(cell, parent.Pen));
                    addedForThisParent++;
                    generatedCells++;
                }

                // duplicateCellsSkipped is a running total over all parents, not a count for this
                // parent alone.
                if (addedForThisParent > 0 || duplicateCellsSkipped > 0)
                {
                    stitchedPaths.RemoveAt(i);
                    parentsSplit++;
                    parentsRemoved++;
                }
            }

            if (newCells.Count > 0)
            {
                stitchedPaths.AddRange(newCells);
            }

            if (parentsSplit > 0)
            {
                string msg = "split974=contenitori:" + parentsSplit.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                             ",celle:" + generatedCells.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                             ",duplicate:" + duplicateCellsSkipped.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                             ",parentRimossi:" + parentsRemoved.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The placeholder "nessuna-azione" or an empty text is replaced with an "ok-"
                // entry. Any other text gets the new entry appended after a comma.
                if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation) || result.FrameEdgeRectangleValidation == "nessuna-azione")
                {
                    result.FrameEdgeRectangleValidation = "ok-" + msg;
                }
                else
                {
                    result.FrameEdgeRectangleValidation += "," + msg;
                }
            }
        }

        /// <summary>
        /// Rebuilds small closed cells from the segment grid of the whole frame. It then removes
        /// broad rectangle paths that enclose enough of those cells and appends the cells with pen
        /// -975. This differs from the 974 pass, which only looks inside existing container
        /// rectangles.
        /// </summary>
        private static void ApplyRectangularMinimalCellRecovery975(ref List<HpglExperimentalRawPath> stitchedPaths, HpglExperimentalImportOptions options, HpglExperimentalDocumentBuildResult result)
        {
            if (stitchedPaths == null || stitchedPaths.Count == 0 || options == null || result == null) return;
            if (!result.OuterFrameDetected || result.OuterFrameBounds.IsEmpty || !options.RemoveOuterFrameAndOutside) return;

            var frame = result.OuterFrameBounds;
            double baseTol = Math.Max(1.0, Math.Max(options.JoinToleranceMm, options.CloseToleranceMm) * 4.0);
            double axisTol = Math.Max(baseTol, Math.Min(8.0, Math.Max(1.0, result.FrameEdgeRectangleToleranceMm * 0.15)));
            // The coordinate snap is axisTol clamped to 1..4. segmentGap is the distance a segment
            // may sit from a cell edge, clamped to 2..7. localIntervalGap is the largest hole
            // bridged along an edge, clamped to 3..12.
            double coordTol = Math.Max(1.0, Math.Min(4.0, axisTol));
            double segmentGap = Math.Max(2.0, Math.Min(7.0, Math.Max(axisTol, result.FrameEdgeRectangleToleranceMm * 0.18)));
            double localIntervalGap = Math.Max(3.0, Math.Min(12.0, Math.Max(axisTol * 1.5, result.FrameEdgeRectangleToleranceMm * 0.25)));
            // For a minimum piece area of 2500, the side is sqrt(2500)*1.4 = 70 within 35..90. The
            // area is then max(2500, 70*70*0.45 = 2205) = 2500.
            double minCellSide = Math.Max(35.0, Math.Min(90.0, Math.Sqrt(Math.Max(1.0, options.MinimumPieceAreaMm2)) * 1.40));
            double minCellArea = Math.Max(Math.Max(1.0, options.MinimumPieceAreaMm2), minCellSide * minCellSide * 0.45);
            // Caps on cell size keep the search away from frame-sized rectangles. A frame 2000
            // wide gives max(800, 1200) = 1200.
            double maxCellW = Math.Max(frame.Width * 0.40, 1200.0);
            double maxCellH = Math.Max(frame.Height * 0.45, 650.0);

            var hSegments = new List<AxisSegment964>();
            var vSegments = new List<AxisSegment964>();
            ExtractAxisSegments964(stitchedPaths, Math.Max(axisTol, result.FrameEdgeRectangleToleranceMm), hSegments, vSegments);
            if (hSegments.Count == 0 && vSegments.Count == 0) return;

            // Segments shorter than 40% of the minimum side do not add grid lines.
            var xCoords = BuildCellAxisCoordinates975(vSegments, frame.Left, frame.Right, coordTol, minCellSide * 0.40);
            var yCoords = BuildCellAxisCoordinates975(hSegments, frame.Top, frame.Bottom, coordTol, minCellSide * 0.40);
            if (xCoords.Count < 2 || yCoords.Count < 2) return;

            var newCells = new List<HpglExperimentalRawPath>();
            var candidates = new List<Rect>();

            // Every pair of grid lines is tried on each axis, not only neighbours. This lets a
            // cell span lines that do not cross it fully. The cost grows with the fourth power of
            // the grid size.
            for (int ix0 = 0; ix0 < xCoords.Count - 1; ix0++)
            {
                for (int ix1 = ix0 + 1; ix1 < xCoords.Count; ix1++)
                {
                    // Merging can shift a grid line slightly outside the frame, so each edge is
                    // clamped back to the frame here.
                    double x0 = Math.Max(frame.Left, xCoords[ix0]);
                    double x1 = Math.Min(frame.Right, xCoords[ix1]);
                    double cellW = x1 - x0;
                    if (cellW < minCellSide || cellW > maxCellW) continue;

                    for (int iy0 = 0; iy0 < yCoords.Count - 1; iy0++)
                    {
                        for (int iy1 = iy0 + 1; iy1 < yCoords.Count; iy1++)
                        {
                            double y0 = Math.Max(frame.Top, yCoords[iy0]);
                            double y1 = Math.Min(frame.Bottom, yCoords[iy1]);
                            double cellH = y1 - y0;
                            if (cellH < minCellSide || cellH > maxCellH) continue;
                            if (cellW * cellH < minCellArea) continue;

                            double topCoverage = CoveredLengthOnHorizontalAxis975(hSegments, y0, x0, x1, segmentGap, localIntervalGap, frame);
                            double bottomCoverage = CoveredLengthOnHorizontalAxis975(hSegments, y1, x0, x1, segmentGap, localIntervalGap, frame);
                            double leftCoverage = CoveredLengthOnVerticalAxis975(vSegments, x0, y0, y1, segmentGap, localIntervalGap, frame);
                            double rightCoverage = CoveredLengthOnVerticalAxis975(vSegments, x1, y0, y1, segmentGap, localIntervalGap, frame);

                            // The horizontal edges need 74% coverage and the vertical edges only
                            // 48%. An edge lying on the frame counts as fully covered, as the
                            // coverage helpers handle.
                            if (topCoverage < cellW * 0.74 || bottomCoverage < cellW * 0.74 ||
                                leftCoverage < cellH * 0.48 || rightCoverage < cellH * 0.48)
                            {
                                continue;
                            }

                            var cell = new Rect(new Point(x0, y0), new Point(x1, y1));
                            double dupTol = Math.Max(2.0, coordTol * 2.0);
                            // Candidates that repeat an existing contour, or overlap a real
                            // rectangle path of similar size, are not proposed.
                            if (RectangleHasSimilarExistingContour974(stitchedPaths, null, newCells, cell, dupTol))
                            {
                                continue;
                            }

                            if (RectangleOverlapsSimilarRealContour976(stitchedPaths, cell, dupTol))
                            {
                                continue;
                            }

                            candidates.Add(cell);
                        }
                    }
                }
            }

            if (candidates.Count == 0) return;

            var selected = new List<Rect>();
            // The selection takes the smallest cells first. For equal areas the order is by left
            // edge and then by top edge, which makes the result deterministic.
            foreach (var cell in candidates.OrderBy(r => r.Width * r.Height).ThenBy(r => r.Left).ThenBy(r => r.Top))
            {
                // A later, larger cell is rejected if it is nearly the same as a chosen cell or if
                // it contains one that makes up more than 20% of its area. It is also rejected if
                // it overlaps a chosen cell by more than 72% of the smaller area.
                if (selected.Any(a => RectanglesNearlySame974(a, cell, Math.Max(2.0, coordTol * 2.0)))) continue;
                if (selected.Any(a => RectContainsRect975(cell, a, Math.Max(2.0, coordTol * 2.0)) && ((a.Width * a.Height) / Math.Max(1.0, cell.Width * cell.Height)) > 0.20)) continue;
                if (selected.Any(a => (RectangleIntersectionArea975(a, cell) / Math.Max(1.0, Math.Min(a.Width * a.Height, cell.Width * cell.Height))) > 0.72)) continue;
                selected.Add(cell);
            }

            if (selected.Count == 0) return;

            int removedBroadParents = 0;
            for (int i = stitchedPaths.Count - 1; i >= 0; i--)
            {
                var parent = stitchedPaths[i];
                if (parent == null || parent.Points.Count < 5) continue;
                var parentBounds = GetBounds(parent.Points);
                // The broad parents are found only after selection, so a parent's removal depends
                // on the final set of cells.
                if (parentBounds.IsEmpty || parentBounds.Width < minCellSide || parentBounds.Height < minCellSide) continue;
                if (!IsAxisAlignedRectanglePath974(parent, parentBounds, Math.Max(2.0, coordTol * 2.0))) continue;

                // A cell nearly equal to the parent does not count toward the two needed. The area
                // sum on the next lines does include such a cell.
                int insideCount = selected.Count(c => RectContainsRect975(parentBounds, c, Math.Max(3.0, coordTol * 2.0)) && !RectanglesNearlySame974(parentBounds, c, Math.Max(3.0, coordTol * 2.0)));
                if (insideCount < 2) continue;

                double insideArea = selected.Where(c => RectContainsRect975(parentBounds, c, Math.Max(3.0, coordTol * 2.0))).Sum(c => c.Width * c.Height);
                double parentArea = Math.Max(1.0, parentBounds.Width * parentBounds.Height);
                // For example, a 400x300 parent holding two 150x150 cells gives 45000/120000 =
                // 0.375. That is at least 0.35, so the parent is removed.
                if (insideArea / parentArea >= 0.35)
                {
                    stitchedPaths.RemoveAt(i);
                    removedBroadParents++;
                }
            }

            int added = 0;
            // The duplicate checks run again because the parents have been removed and earlier
            // cells in this loop are now in newCells.
            foreach (var cell in selected)
            {
                double dupTol = Math.Max(2.0, coordTol * 2.0);
                if (RectangleHasSimilarExistingContour974(stitchedPaths, null, newCells, cell, dupTol)) continue;
                if (RectangleOverlapsSimilarRealContour976(stitchedPaths, cell, dupTol)) continue;
                var newPath = CreateRectanglePath974(cell, -975);
                newCells.Add(newPath);
                added++;
            }

            if (newCells.Count > 0)
            {
                stitchedPaths.AddRange(newCells);
            }

            if (added > 0 || removedBroadParents > 0)
            {
                string msg = "split975=celle:" + added.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                             ",parentRimossi:" + removedBroadParents.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                             ",candidati:" + candidates.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation) || result.FrameEdgeRectangleValidation == "nessuna-azione")
                {
                    result.FrameEdgeRectangleValidation = "ok-" + msg;
                }
                else
                {
                    result.FrameEdgeRectangleValidation += "," + msg;
                }
            }
        }

        /// <summary>
        /// Builds the sorted grid line positions on one axis. The frame's min and max are always
        /// included. Each long enough segment whose coordinate lies within the tolerance of the
        /// range is added after clamping it into the range. Nearby values are then merged.
        /// </summary>
        private static List<double> BuildCellAxisCoordinates975(IReadOnlyList<AxisSegment964> segments, double min, double max, double tolerance, double minSegmentLength)
        {
            var list = new List<double> { min, max };
            if (segments != null)
            {
                foreach (var s in segments)
                {
                    if (s == null || s.Length < minSegmentLength) continue;
                    if (s.Coord < min - tolerance || s.Coord > max + tolerance) continue;
                    list.Add(Math.Max(min, Math.Min(max, s.Coord)));
                }
            }

            return MergeCoordinates974(list, Math.Max(0.75, tolerance));
        }

        /// <summary>
        /// Measures how much of the span from x0 to x1 at height y is drawn by horizontal segments
        /// within coordTolerance of y. The segment pieces are clipped to the span before merging.
        /// </summary>
        private static double CoveredLengthOnHorizontalAxis975(IReadOnlyList<AxisSegment964> horizontalSegments, double y, double x0, double x1, double coordTolerance, double intervalGap, Rect frame)
        {
            var intervals = new List<Interval964>();
            if (horizontalSegments != null)
            {
                foreach (var s in horizontalSegments)
                {
                    if (s == null || Math.Abs(s.Coord - y) > coordTolerance) continue;
                    double a = Math.Max(Math.Min(x0, x1), s.Start);
                    double b = Math.Min(Math.Max(x0, x1), s.End);
                    if (b > a) intervals.Add(new Interval964(a, b));
                }
            }

            // A line on the frame's top or bottom edge counts as fully covered, even with no
            // segment drawn there.
            if (!frame.IsEmpty && (Math.Abs(y - frame.Top) <= coordTolerance || Math.Abs(y - frame.Bottom) <= coordTolerance))
            {
                intervals.Add(new Interval964(Math.Min(x0, x1), Math.Max(x0, x1)));
            }

            return CoveredLengthFromIntervals975(intervals, Math.Min(x0, x1), Math.Max(x0, x1), intervalGap);
        }

        /// <summary>
        /// This is the vertical version of the horizontal coverage measure. Segments near x are
        /// clipped to the span from y0 to y1, and the frame's left and right edges count as fully
        /// drawn.
        /// </summary>
        private static double CoveredLengthOnVerticalAxis975(IReadOnlyList<AxisSegment964> verticalSegments, double x, double y0, double y1, double coordTolerance, double intervalGap, Rect frame)
        {
            var intervals = new List<Interval964>();
            if (verticalSegments != null)
            {
                foreach (var s in verticalSegments)
                {
                    if (s == null || Math.Abs(s.Coord - x) > coordTolerance) continue;
                    double a = Math.Max(Math.Min(y0, y1), s.Start);
                    double b = Math.Min(Math.Max(y0, y1), s.End);
                    if (b > a) intervals.Add(new Interval964(a, b));
                }
            }

            if (!frame.IsEmpty && (Math.Abs(x - frame.Left) <= coordTolerance || Math.Abs(x - frame.Right) <= coordTolerance))
            {
                intervals.Add(new Interval964(Math.Min(y0, y1), Math.Max(y0, y1)));
            }

            return CoveredLengthFromIntervals975(intervals, Math.Min(y0, y1), Math.Max(y0, y1), intervalGap);
        }

        /// <summary>
        /// Sorts the intervals by start, clips them to start..end and merges neighbours whose hole
        /// is at most gap. A bridged hole counts as covered. For example, [0,40] and [45,100] on
        /// 0..100 with gap 6 merge to 100, while gap 3 gives 40 + 55 = 95.
        /// </summary>
        private static double CoveredLengthFromIntervals975(List<Interval964> intervals, double start, double end, double gap)
        {
            if (intervals == null || intervals.Count == 0 || end <= start) return 0.0;

            var ordered = intervals.Where(i => i != null && i.End > i.Start).OrderBy(i => i.Start).ToList();
            if (ordered.Count == 0) return 0.0;

            double total = 0.0;
            double curStart = Math.Max(start, ordered[0].Start);
            double curEnd = Math.Min(end, ordered[0].End);

            for (int i = 1; i < ordered.Count; i++)
            {
                double nextStart = Math.Max(start, ordered[i].Start);
                double nextEnd = Math.Min(end, ordered[i].End);
                if (nextEnd <= nextStart) continue;

                if (nextStart <= curEnd + gap)
                {
                    curEnd = Math.Max(curEnd, nextEnd);
                }
                else
                {
                    total += Math.Max(0.0, curEnd - curStart);
                    curStart = nextStart;
                    curEnd = nextEnd;
                }
            }

            total += Math.Max(0.0, curEnd - curStart);
            // Overlapping inputs can never report more than the span length.
            return Math.Max(0.0, Math.Min(end - start, total));
        }

        /// <summary>
        /// Returns true when a closed axis-aligned rectangle path is close in size to the cell and
        /// covers most of it. The paths that IsGeneratedFrameEdgeRectangle973 flags are left out.
        /// </summary>
        private static bool RectangleOverlapsSimilarRealContour976(IReadOnlyList<HpglExperimentalRawPath> paths, Rect cell, double tolerance)
        {
            if (paths == null || cell.IsEmpty || cell.Width <= 0.0 || cell.Height <= 0.0) return false;

            double cellArea = Math.Max(1.0, cell.Width * cell.Height);
            double tol = Math.Max(1.0, tolerance);

            foreach (var path in paths)
            {
                if (path == null || IsGeneratedFrameEdgeRectangle973(path)) continue;
                if (path.Points == null || path.Points.Count < 4) continue;

                var bounds = GetBounds(path.Points);
                if (bounds.IsEmpty || bounds.Width <= 0.0 || bounds.Height <= 0.0) continue;
                if (!IsAxisAlignedRectanglePath974(path, bounds, Math.Max(2.0, tol * 2.0))) continue;

                double area = Math.Max(1.0, bounds.Width * bounds.Height);
                double areaRatio = Math.Max(cellArea, area) / Math.Max(1.0, Math.Min(cellArea, area));
                // Rectangles whose areas differ by more than a factor of 2.4 are not treated as
                // the same cell, even when one contains the other.
                if (areaRatio > 2.4) continue;

                var inter = Rect.Intersect(cell, bounds);
                if (inter.IsEmpty || inter.Width <= 0.0 || inter.Height <= 0.0) continue;
                // For example, a 100x100 cell against a 120x100 path shifted by 20 gives an area
                // ratio of 1.2 and an overlap of 8000/10000 = 0.8, so the result is true.
                double overlapRatio = (inter.Width * inter.Height) / cellArea;
                if (overlapRatio >= 0.68) return true;
            }

            return false;
        }

        /// <summary>
        /// The tolerance widens the outer rectangle on all four sides. An inner rectangle sticking
        /// out by up to tolerance still counts as contained.
        /// </summary>
        private static bool RectContainsRect975(Rect outer, Rect inner, double tolerance)
        {
            if (outer.IsEmpty || inner.IsEmpty) return false;
            return inner.Left >= outer.Left - tolerance &&
                   inner.Right <= outer.Right + tolerance &&
                   inner.Top >= outer.Top - tolerance &&
                   inner.Bottom <= outer.Bottom + tolerance;
        }

        /// <summary>
        /// Returns 0 for rectangles that do not touch or only share an edge, so callers can divide
        /// by it without special cases.
        /// </summary>
        private static double RectangleIntersectionArea975(Rect a, Rect b)
        {
            if (a.IsEmpty || b.IsEmpty) return 0.0;
            var inter = Rect.Intersect(a, b);
            if (inter.IsEmpty || inter.Width <= 0.0 || inter.Height <= 0.0) return 0.0;
            return inter.Width * inter.Height;
        }

        /// <summary>
        /// Checks that a closed path traces its own bounds. It needs at least four axis-aligned
        /// edges, at least 88% of its length along the axes, and every vertex on one of the four
        /// bound edges. A 5-point closed rectangle passes with a ratio of 1, while a closed diamond
        /// fails the vertex test.
        /// </summary>
        private static bool IsAxisAlignedRectanglePath974(HpglExperimentalRawPath path, Rect bounds, double tolerance)
        {
            if (path == null || path.Points.Count < 5 || bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return false;
            }

            // Closure is checked with path.IsClosed, using the same tolerance floored at 0.001.
            if (!path.IsClosed(Math.Max(0.001, tolerance)))
            {
                return false;
            }

            double tol = Math.Max(1.0, tolerance);
            double totalLen = 0.0;
            double axisLen = 0.0;
            int axisEdgeCount = 0;

            for (int i = 0; i < path.Points.Count - 1; i++)
            {
                var a = path.Points[i];
                var b = path.Points[i + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d <= 0.001) continue;

                totalLen += d;
                if (Math.Abs(dx) <= tol || Math.Abs(dy) <= tol)
                {
                    axisLen += d;
                    axisEdgeCount++;
                }
            }

            if (totalLen <= 0 || axisEdgeCount < 4 || axisLen / totalLen < 0.88)
            {
                return false;
            }

            foreach (var p in path.Points)
            {
                bool onVerticalEdge = Math.Abs(p.X - bounds.Left) <= tol || Math.Abs(p.X - bounds.Right) <= tol;
                bool onHorizontalEdge = Math.Abs(p.Y - bounds.Top) <= tol || Math.Abs(p.Y - bounds.Bottom) <= tol;
                if (!onVerticalEdge && !onHorizontalEdge)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the inner separator positions between min and max from segments across the axis.
        /// Each one must be at least half the minimum side long and far enough from both edges. It
        /// must also cross at least 58% of the parent's orthogonal extent. The result is sorted and
        /// merged, with min and max included.
        /// </summary>
        private static List<double> BuildSplitCoordinates974(double min, double max, IReadOnlyList<AxisSegment964> candidateSeparators, double orthogonalStart, double orthogonalEnd, double tolerance, double minSide, bool requireVerticalSegments)
        {
            var list = new List<double> { min, max };

            if (candidateSeparators == null || candidateSeparators.Count == 0)
            {
                return list;
            }

            double orthoRange = Math.Max(0.001, orthogonalEnd - orthogonalStart);
            double seamTol = Math.Max(1.0, Math.Min(6.0, tolerance));
            // For minSide 80 and tolerance 6, seamTol is 6 and edgeGuard is max(44, 12) = 44. A
            // separator must then lie more than 44 inside each edge.
            double edgeGuard = Math.Max(minSide * 0.55, seamTol * 2.0);

            foreach (var seg in candidateSeparators)
            {
                if (seg == null) continue;
                if (seg.Length < minSide * 0.50) continue;
                if (seg.Coord <= min + edgeGuard || seg.Coord >= max - edgeGuard) continue;

                double overlap = OverlapLength974(seg.Start, seg.End, orthogonalStart, orthogonalEnd);
                if (overlap / orthoRange < 0.58) continue;

                list.Add(seg.Coord);
            }

            list.Sort();
            return MergeCoordinates974(list, seamTol);
        }

        /// <summary>
        /// Merges sorted values that lie within tolerance of the last kept value by averaging.
        /// Because the last value moves, chains drift: 0, 2 and 4 with tolerance 3 become 1 and
        /// then 2.5.
        /// </summary>
        private static List<double> MergeCoordinates974(List<double> coords, double tolerance)
        {
            var merged = new List<double>();
            if (coords == null || coords.Count == 0) return merged;

            foreach (var c in coords.OrderBy(v => v))
            {
                if (merged.Count == 0 || Math.Abs(c - merged[merged.Count - 1]) > tolerance)
                {
                    merged.Add(c);
                }
                else
                {
                    // Media semplice per evitare micro-spezzoni da segmenti doppi.
                    double prev = merged[merged.Count - 1];
                    merged[merged.Count - 1] = (prev + c) / 2.0;
                }
            }

            return merged;
        }

        /// <summary>
        /// Makes cells only from neighbouring coordinate pairs, clipped to the bounds. Columns or
        /// rows thinner than minSide and cells below minArea are left out, so the grid can have
        /// holes.
        /// </summary>
        private static List<Rect> BuildCellsFromSplitCoordinates974(Rect bounds, List<double> xs, List<double> ys, double minSide, double minArea)
        {
            var cells = new List<Rect>();
            if (bounds.IsEmpty || xs == null || ys == null || xs.Count < 2 || ys.Count < 2)
            {
                return cells;
            }

            for (int ix = 0; ix < xs.Count - 1; ix++)
            {
                double x0 = Math.Max(bounds.Left, xs[ix]);
                double x1 = Math.Min(bounds.Right, xs[ix + 1]);
                if (x1 - x0 < minSide) continue;

                for (int iy = 0; iy < ys.Count - 1; iy++)
                {
                    double y0 = Math.Max(bounds.Top, ys[iy]);
                    double y1 = Math.Min(bounds.Bottom, ys[iy + 1]);
                    if (y1 - y0 < minSide) continue;

                    var cell = new Rect(new Point(x0, y0), new Point(x1, y1));
                    if (cell.Width * cell.Height < minArea) continue;
                    cells.Add(cell);
                }
            }

            return cells;
        }
    }
}
