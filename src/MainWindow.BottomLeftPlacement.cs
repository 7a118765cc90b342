/*
 * Finds a bottom-left-first spot and rotation for one piece on the placement area, and adds the
 * gates that keep it out of material already taken by placed and locked pieces.
 * TryPlacePieceBottomLeft builds candidate corner points from the placed pieces' bounding boxes
 * and from skyline points. It tries each point with every allowed angle over two passes and keeps
 * the pose with the lowest CalculateNestingPlacementScore. On routes with locked pieces, cheap box
 * and sampled-contour tests reject a pose before the exact pairwise collision check, and the
 * chosen pose is checked again. The piece's starting pose is captured once and restored before
 * every trial and on every exit, so trial transforms never pile up.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ContextMenu = System.Windows.Controls.ContextMenu;
using WindowsPoint = System.Windows.Point;
using WindowsColor = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Matrix = System.Windows.Media.Matrix;
using Application = System.Windows.Application;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true when the candidate's box sits mostly inside a placed piece's box, or when
        /// either piece's solid area holds the other. Each placed box is grown by the buffer plus
        /// 0.18 first. Overlap is measured as a share of the candidate's own box area, and the
        /// checks run from cheapest to most costly. The first placed piece that trips any check
        /// ends the search. A null or empty input, or an empty candidate box, returns false.
        /// </summary>
        private bool IsInternalNestingCandidateInsideOccupiedArea909(
            IsoPiece candidate,
            List<IsoPiece> placedPieces,
            double buffer)
        {
            if (candidate == null || placedPieces == null || placedPieces.Count == 0)
            {
                return false;
            }

            Rect candidateBounds = candidate.Bounds;
            if (candidateBounds.IsEmpty)
            {
                return false;
            }

            // The floor of 1.0 keeps the overlap ratios finite for a zero-width or zero-height
            // candidate box.
            double candidateArea = Math.Max(1.0, candidateBounds.Width * candidateBounds.Height);
            // A negative buffer counts as zero, so the placed box always grows by at least 0.18 on
            // each side.
            double inflate = Math.Max(0, buffer) + 0.18;
            WindowsPoint candidateCenter = new(
                candidateBounds.Left + candidateBounds.Width * 0.5,
                candidateBounds.Top + candidateBounds.Height * 0.5);

            foreach (IsoPiece placedPiece in placedPieces)
            {
                // The candidate may already be in the placed list, so the reference check keeps it
                // from being tested against itself.
                if (placedPiece == null || ReferenceEquals(candidate, placedPiece) || placedPiece.Bounds.IsEmpty)
                {
                    continue;
                }

                Rect placedArea = placedPiece.Bounds;
                placedArea.Inflate(inflate, inflate);
                // Placed boxes that neither touch nor contain the candidate box (after growing)
                // cannot hold it, so they are skipped.
                if (!candidateBounds.IntersectsWith(placedArea) && !placedArea.Contains(candidateBounds) && !candidateBounds.Contains(placedArea))
                {
                    continue;
                }

                Rect overlap = Rect.Intersect(candidateBounds, placedArea);
                double overlapRatio = 0;
                if (!overlap.IsEmpty && overlap.Width > 0 && overlap.Height > 0)
                {
                    // Example: a 10 x 10 candidate has an area of 100, and an 8 x 9 overlap gives
                    // 72 / 100 = 0.72.
                    overlapRatio = overlap.Width * overlap.Height / candidateArea;
                }

                // More than 70 percent of the candidate box lying in the grown placed box counts
                // as occupied without any contour work.
                if (overlapRatio > 0.70)
                {
                    return true;
                }

                // If the candidate's center falls inside the grown box, an overlap share above 8
                // percent is enough.
                if (placedArea.Contains(candidateCenter) && overlapRatio > 0.08)
                {
                    return true;
                }

                // These flags mark a candidate that fits between the placed box's left and right
                // edges (or its top and bottom edges). A deep overlap on the other axis then means
                // it is pushed into the box.
                bool horizontalInside =
                    candidateBounds.Left >= placedArea.Left &&
                    candidateBounds.Right <= placedArea.Right;

                bool verticalInside =
                    candidateBounds.Top >= placedArea.Top &&
                    candidateBounds.Bottom <= placedArea.Bottom;

                // Example: with a candidate height of 20, an overlap height over 8.4 inside a box
                // that already spans it horizontally is rejected.
                if (horizontalInside && overlap.Height > candidateBounds.Height * 0.42)
                {
                    return true;
                }

                if (verticalInside && overlap.Width > candidateBounds.Width * 0.42)
                {
                    return true;
                }

                // From here the checks use the pieces' real shapes. The first asks whether the
                // candidate's material lies in the placed piece's solid area, and even a 1.5
                // percent box overlap is enough to ask.
                if (overlapRatio > 0.015 && IsPieceInsideSolidAreaForNesting(candidate, placedPiece))
                {
                    return true;
                }

                // v9.0 closes the two-sided pocket: reject placements whose
                // interior strongly overlaps an already-nested part. Normal
                // tangent/interlock contacts have a much smaller solid
                // overlap and are still handled by the exact hard collision
                // test.
                if (overlapRatio > 0.08 && IsPieceInsideSolidAreaForNesting(placedPiece, candidate))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Checks the candidate against only the locked pieces in the list. It samples points
        /// across the candidate and counts those that land inside a locked contour while staying
        /// farther than the grow margin from its edge. Two such deep samples reject the pose. One
        /// deep sample rejects it when the box overlap is above 20 percent. The last test uses the
        /// center of the locked piece's box against the candidate's contour.
        /// </summary>
        private bool IsInternalNestingCandidateInsideLockedSolid910(
            IsoPiece candidate,
            List<IsoPiece> placedPieces,
            double buffer)
        {
            if (candidate == null || placedPieces == null || placedPieces.Count == 0)
            {
                return false;
            }

            Rect candidateBounds = candidate.Bounds;
            if (candidateBounds.IsEmpty)
            {
                return false;
            }

            // The margin is never below 0.45. A buffer of 0 gives 0.45, and a buffer of 2 gives
            // 2.2. The same value is used as the minimum distance from the contour that a sample
            // must have to count as deep.
            double inflate = Math.Max(0.45, Math.Max(0, buffer) + 0.2);
            double candidateArea = Math.Max(1.0, candidateBounds.Width * candidateBounds.Height);

            // Null and unlocked pieces are filtered out here, so locked pieces are the only
            // obstacles this method sees.
            foreach (IsoPiece locked in placedPieces.Where(p => p != null && p.Locked))
            {
                if (locked == null || ReferenceEquals(candidate, locked) || locked.Bounds.IsEmpty)
                {
                    continue;
                }

                Rect lockedBounds = locked.Bounds;
                Rect lockedArea = lockedBounds;
                lockedArea.Inflate(inflate, inflate);
                if (!candidateBounds.IntersectsWith(lockedArea) && !lockedArea.Contains(candidateBounds))
                {
                    continue;
                }

                Rect overlap = Rect.Intersect(candidateBounds, lockedArea);
                if (overlap.IsEmpty || overlap.Width <= 0 || overlap.Height <= 0)
                {
                    continue;
                }

                double overlapRatio = overlap.Width * overlap.Height / candidateArea;
                // Box overlap of 1 percent or less is treated as edge contact and left to the
                // exact collision test.
                if (overlapRatio <= 0.01)
                {
                    continue;
                }

                List<WindowsPoint> lockedContour = GetValidContourPoints(locked);
                // With fewer than three contour points there is no polygon to test points against,
                // so this locked piece is skipped.
                if (lockedContour.Count < 3)
                {
                    continue;
                }

                // checkedSamples counts every sample tried, and insideSamples counts only those
                // deep inside the locked contour.
                int insideSamples = 0;
                int checkedSamples = 0;
                foreach (WindowsPoint sample in BuildLockedCandidateSamplePoints910(candidate))
                {
                    checkedSamples++;
                    if (!IsPointInsidePolygon(sample, lockedContour))
                    {
                        continue;
                    }

                    // A sample inside the polygon but within the margin of its edge is a touching
                    // or interlocking contact, not embedded material, so it is not counted.
                    double edgeDistance = DistanceToPieceContour(locked, sample);
                    if (edgeDistance <= inflate)
                    {
                        continue;
                    }

                    insideSamples++;
                    // Returning at the second deep sample stops early and skips the rest of the
                    // samples.
                    if (insideSamples >= 2)
                    {
                        return true;
                    }
                }

                // If a candidate's bbox clips a fixed solid but most sampled
                // material is outside the solid and away from the contour, keep
                // this hard-pruned even if the center point is missed.
                if (checkedSamples > 0 && insideSamples >= 1 && overlapRatio > 0.20)
                {
                    return true;
                }

                // This point is the center of the locked piece's box, not the candidate's. It is
                // rejected when the point falls inside the candidate's contour, lies farther than
                // the margin from the locked contour, and the box overlap is above 4 percent.
                WindowsPoint candidateCenter = new(
                    locked.Bounds.Left + locked.Bounds.Width * 0.5,
                    locked.Bounds.Top + locked.Bounds.Height * 0.5);
                List<WindowsPoint> candidateContour = GetValidContourPoints(candidate);
                if (IsPointInsidePolygon(candidateCenter, candidateContour) && DistanceToPieceContour(locked, candidateCenter) > inflate && overlapRatio > 0.04)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the sample set for the locked-solid test. It takes a 3 x 3 grid at the quarter,
        /// half and three-quarter points of the piece's box, plus the piece's test points. Empty or
        /// null input gives an empty list.
        /// </summary>
        private List<WindowsPoint> BuildLockedCandidateSamplePoints910(IsoPiece piece)
        {
            List<WindowsPoint> points = new();
            if (piece == null || piece.Bounds.IsEmpty)
            {
                return points;
            }

            Rect bounds = piece.Bounds;
            double[] xs =
            {
                bounds.Left + bounds.Width * 0.25,
                bounds.Left + bounds.Width * 0.50,
                bounds.Left + bounds.Width * 0.75
            };
            double[] ys =
            {
                bounds.Top + bounds.Height * 0.25,
                bounds.Top + bounds.Height * 0.50,
                bounds.Top + bounds.Height * 0.75
            };

            foreach (double y in ys)
            {
                foreach (double x in xs)
                {
                    points.Add(new WindowsPoint(x, y));
                }
            }

            // Up to 24 test points are added unchanged, and larger sets are thinned by a fixed
            // stride.
            List<WindowsPoint> contour = GetPieceTestPoints(piece);
            if (contour.Count <= 24)
            {
                points.AddRange(contour);
            }
            else
            {
                // Example: 100 test points give a stride of 4, which adds indices 0, 4, ..., 96,
                // so 25 points in all.
                int step = Math.Max(1, contour.Count / 24);
                for (int i = 0; i < contour.Count; i += step)
                {
                    points.Add(contour[i]);
                }
            }

            // Points that match after rounding to two decimals are merged, so a test point that
            // hits a grid point is sampled only once.
            return points
                .GroupBy(p => (Math.Round(p.X, 2), Math.Round(p.Y, 2)))
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Yields the pieces that the exact collision check runs against. On the locked route this
        /// is every non-null placed piece except the candidate. Otherwise only pieces the spatial
        /// grid returns near the candidate's box are yielded. A null placed list yields nothing.
        /// </summary>
        private IEnumerable<IsoPiece> EnumerateInternalNestingCollisionCandidates909(
            IsoPiece candidate,
            List<IsoPiece> placedPieces,
            NestingSpatialGrid spatialGrid,
            double buffer,
            bool lockedRoute)
        {
            if (placedPieces == null)
            {
                yield break;
            }

            // The locked route skips the grid and tests every placed piece. Locked pieces can lie
            // outside the grid neighbourhood yet still matter for pocket contact.
            if (lockedRoute)
            {
                foreach (IsoPiece placed in placedPieces)
                {
                    if (!ReferenceEquals(candidate, placed) && placed != null)
                    {
                        yield return placed;
                    }
                }
                yield break;
            }

            // The grid query already limits the set to nearby pieces, so only null entries and the
            // candidate itself are filtered out here.
            foreach (IsoPiece placed in spatialGrid.Query(candidate.Bounds, buffer))
            {
                if (placed != null && !ReferenceEquals(candidate, placed))
                {
                    yield return placed;
                }
            }
        }

        /// <summary>
        /// Returns true when the candidate's material lies inside the solid area of any listed
        /// locked piece. Only locked boxes grown by the buffer plus 0.25 that touch or contain the
        /// candidate box are checked by shape. Null or empty input returns false.
        /// </summary>
        private bool IsInternalNestingCandidateBlockedByLockedSolid904(
            IsoPiece candidate,
            List<IsoPiece> lockedPieces,
            double buffer)
        {
            if (candidate == null || lockedPieces == null || lockedPieces.Count == 0)
            {
                return false;
            }

            Rect candidateBounds = candidate.Bounds;
            if (candidateBounds.IsEmpty)
            {
                return false;
            }

            foreach (IsoPiece locked in lockedPieces)
            {
                if (locked == null || locked.Bounds.IsEmpty)
                {
                    continue;
                }

                Rect lockedArea = locked.Bounds;
                // A negative buffer counts as zero, so the growth on each side is at least 0.25.
                lockedArea.Inflate(Math.Max(0, buffer) + 0.25, Math.Max(0, buffer) + 0.25);
                if (!candidateBounds.IntersectsWith(lockedArea) && !lockedArea.Contains(candidateBounds) && !candidateBounds.Contains(lockedArea))
                {
                    continue;
                }

                // A locked object is always a fixed solid for later copies.
                //
                // v9.0 changes the locked policy from "center point only" to
                // candidate-solid-overlap policy. A candidate whose interior is
                // inside the fixed contour, even if its bbox/center test grazes
                // outside, is rejected before exact tangent/interlock logic.
                if (IsPieceInsideSolidAreaForNesting(candidate, locked))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Yields collision partners for a candidate. On the locked route every locked piece comes
        /// first, followed by grid neighbours. A HashSet ensures a locked piece that the grid also
        /// returns is yielded only once. Off the locked route only grid neighbours are yielded.
        /// </summary>
        private IEnumerable<IsoPiece> EnumerateInternalNestingCollisionCandidates904(
            IsoPiece candidate,
            List<IsoPiece> placedPieces,
            NestingSpatialGrid spatialGrid,
            double buffer,
            bool lockedRoute)
        {
            if (lockedRoute)
            {
                HashSet<IsoPiece> yielded = new();
                foreach (IsoPiece locked in placedPieces.Where(p => p != null && p.Locked))
                {
                    if (!ReferenceEquals(candidate, locked) && yielded.Add(locked))
                    {
                        yield return locked;
                    }
                }

                // Non-locked grid neighbours are added after the locked pieces. The yielded set
                // still drops any duplicate that the grid returns.
                foreach (IsoPiece placed in spatialGrid.Query(candidate.Bounds, buffer))
                {
                    if (placed != null && !ReferenceEquals(candidate, placed) && yielded.Add(placed))
                    {
                        yield return placed;
                    }
                }

                yield break;
            }

            foreach (IsoPiece placed in spatialGrid.Query(candidate.Bounds, buffer))
            {
                if (placed != null && !ReferenceEquals(candidate, placed))
                {
                    yield return placed;
                }
            }
        }

        /// <summary>
        /// Searches for the lowest-scoring valid pose of the piece against the placed list, then
        /// applies it to the piece and returns true. If no valid pose exists, if the time budget or
        /// the large locked trial limit is reached, or if the locked-route recheck fails, the piece
        /// is returned to its captured pose and the method returns false. With no document it
        /// returns false at once.
        /// </summary>
        private bool TryPlacePieceBottomLeft(IsoPiece piece, List<IsoPiece> placedPieces, NestingOptions options, double buffer)
        {
            if (_doc == null)
            {
                return false;
            }

            // The search origin is moved inward by the buffer, but the far limits are not. Every
            // pose is also checked against the raw placement-area edges.
            double originX = _doc.PlacementArea.OriginX + buffer;
            double originY = _doc.PlacementArea.OriginY + buffer;
            double maxX = _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm;
            double maxY = _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm;
            // The snapshot records the starting pose. Every trial and every early return restores
            // from it, so rotations from earlier trials never stack.
            PieceNestSnapshot snapshot = CapturePieceNestSnapshot(piece);

            // The origin alone is the single candidate when nothing is placed yet.
            List<double> candidateXs = new();
            candidateXs.Add(originX);
            List<double> candidateYs = new();
            candidateYs.Add(originY);
            List<WindowsPoint> candidatePoints = new();
            candidatePoints.Add(new WindowsPoint(originX, originY));

            // Each placed box adds positions flush with its left edge, just past its right edge
            // plus the buffer, just before its left edge, and right-aligned with it. The same
            // pattern is used on the vertical axis. The point list pairs these into corner
            // contacts.
            foreach (IsoPiece p in placedPieces)
            {
                Rect b = p.Bounds;
                candidateXs.Add(b.Left);
                candidateXs.Add(b.Right + buffer);
                candidateXs.Add(b.Left - piece.Bounds.Width - buffer);
                candidateXs.Add(b.Right - piece.Bounds.Width);
                candidateYs.Add(b.Top);
                candidateYs.Add(b.Bottom + buffer);
                candidateYs.Add(b.Top - piece.Bounds.Height - buffer);
                candidateYs.Add(b.Bottom - piece.Bounds.Height);

                candidatePoints.Add(new WindowsPoint(b.Right + buffer, b.Top));
                candidatePoints.Add(new WindowsPoint(b.Right + buffer, b.Bottom + buffer));
                candidatePoints.Add(new WindowsPoint(b.Left - piece.Bounds.Width - buffer, b.Top));
                candidatePoints.Add(new WindowsPoint(b.Left - piece.Bounds.Width - buffer, b.Bottom + buffer));
                candidatePoints.Add(new WindowsPoint(b.Right - piece.Bounds.Width, b.Top));
                candidatePoints.Add(new WindowsPoint(b.Right - piece.Bounds.Width, b.Bottom + buffer));
                candidatePoints.Add(new WindowsPoint(b.Left, b.Top - piece.Bounds.Height - buffer));
                candidatePoints.Add(new WindowsPoint(b.Right + buffer, b.Top - piece.Bounds.Height - buffer));
                candidatePoints.Add(new WindowsPoint(b.Left, b.Bottom - piece.Bounds.Height));
                candidatePoints.Add(new WindowsPoint(b.Right + buffer, b.Bottom - piece.Bounds.Height));
            }

            // v8.8: add skyline contour candidates. BBox-only placement wastes
            // lots of space under curved parts. This lets the next object hook
            // into real contour gaps.
            candidatePoints.AddRange(BuildSkylineCandidatePoints(placedPieces, buffer));

            // Values outside the area, with 1 mm of slack, are dropped, then rounded to two
            // decimals, made distinct and sorted. These sorted axis values become the grid for the
            // second pass.
            candidateXs = candidateXs
                .Where(x => x >= originX - 1 && x <= maxX - 1)
                .Select(x => Math.Round(x, 2))
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            candidateYs = candidateYs
                .Where(y => y >= originY - 1 && y <= maxY - 1)
                .Select(y => Math.Round(y, 2))
                .Distinct()
                .OrderBy(y => y)
                .ToList();

            // Debug markers are posted to the UI dispatcher and capped at 220 points, since this
            // search may run off the UI thread.
            if (_showNestingDebugPoints)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => ShowNestingDebugPoints(
                    candidatePoints.Take(220).Select(p => new WindowsPoint(Math.Round(p.X, 2), Math.Round(p.Y, 2))).Distinct().ToList(),
                    originX,
                    originY)));
            }

            // The spatial grid is built once from the placed pieces and reused by every exact
            // check off the locked route.
            NestingSpatialGrid spatialGrid = new(placedPieces, buffer);
            // Any locked placed piece switches the search to the locked route, with its extra
            // pruning gates and wider collision sets.
            bool lockedRoute909 = placedPieces.Any(p => p != null && p.Locked);
            // The large route needs the locked route, no preseeded placed pieces, and at least 32
            // unlocked pieces in the document. It drops the occupied-area gate and uses only
            // locked pieces as dense obstacles.
            bool largeRoute909 = lockedRoute909 && !_autoNestUsePreseedPlacedPieces &&
                (_doc?.Pieces?.Count(p => p != null && !p.Locked) ?? 0) >= 32;

            // v9.1: pieces fixed by a previous layout fully define the usable
            // interior they create. A new copy must never straddle one of those
            // contours. We therefore pre-build fixed-contour obstacle data once and
            // reject any candidate whose sampled material enters one of those
            // contours before the expensive moving-piece overlap search runs.
            List<IsoPiece> denseLockedAndNewObstacles909 = largeRoute909
                ? placedPieces.Where(p => p != null && p.Locked).ToList()
                : placedPieces;
            // Obstacle boxes are built only on the locked route. Otherwise the empty list is never
            // read, because the deep-block test runs only on that route.
            List<Rect> internalObstacleRects901 = lockedRoute909
                ? BuildInternalNestingObstacleRects901(denseLockedAndNewObstacles909, buffer)
                : new List<Rect>();

            List<double> allowedAngles = GetAllowedNestAngles(options).ToList();
            // The used length is the rightmost placed edge, or the origin when nothing is placed.
            // It stays fixed for the whole search.
            double currentUsedLengthBase = placedPieces.Count == 0
                ? originX
                : placedPieces.Max(p => p.Bounds.Right);

            bool found = false;
            double bestScore = double.MaxValue;
            double bestX = originX;
            double bestY = originY;
            double bestAngle = 0;

            // Candidate points are rounded and made distinct, then ordered top row first and left
            // to right within a row. The cap is 760 for the large locked route, 180 for a
            // preseeded locked route, 360 for other locked routes, and 700 without locked pieces.
            List<WindowsPoint> orderedCandidatePoints = candidatePoints
                .Select(p => new WindowsPoint(Math.Round(p.X, 2), Math.Round(p.Y, 2)))
                .Distinct()
                .OrderBy(p => p.Y)
                .ThenBy(p => p.X)
                .ThenBy(p => p.Y)
                .Take(lockedRoute909 ? (largeRoute909 ? 760 : (_autoNestUsePreseedPlacedPieces ? 180 : 360)) : 700)
                .ToList();

            using (SuppressCollisionProbeDiagnostics850())
            {
                // Pass 1: full bbox/skyline candidates, with cheap overlap filtering.
                foreach (WindowsPoint point in orderedCandidatePoints)
                {
                    foreach (double angle in allowedAngles)
                    {
                        // Both passes check the time budget and the large locked trial limit
                        // before every angle. Hitting either one leaves the piece in its original
                        // pose.
                        if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired())
                        {
                            RestorePieceNestSnapshot(piece, snapshot);
                            return false;
                        }

                        // v9.1: hard prune before exact collision work. This is the
                        // pocket detector for Locked-on second passes.
                        RestorePieceNestSnapshot(piece, snapshot);
                        // The piece is restored, rotated and then moved, in that order. The
                        // left-top move must come after rotation, because rotation changes the box
                        // that the move lines up.
                        RotatePieceForNesting(piece, angle);
                        MovePieceLeftTopTo(piece, point.X, point.Y);
                        Rect candidateHardBounds = piece.Bounds;
                        // Poses that leave the placement area are dropped first, since this is the
                        // cheapest test.
                        if (candidateHardBounds.Left < _doc.PlacementArea.OriginX ||
                            candidateHardBounds.Top < _doc.PlacementArea.OriginY ||
                            candidateHardBounds.Right > maxX ||
                            candidateHardBounds.Bottom > maxY)
                        {
                            continue;
                        }

                        if (lockedRoute909)
                        {
                            _lockedOccupiedGateGenerated909++;
                            // These checks are ordered from cheapest to most costly: obstacle-box
                            // block, sampled locked solid, then occupied area. On the large route
                            // the occupied-area check is skipped.
                            if (IsInternalNestingCandidateDeepBlocked901(piece.Bounds, internalObstacleRects901) ||
                                IsInternalNestingCandidateInsideLockedSolid910(piece, denseLockedAndNewObstacles909, buffer) ||
                                (!largeRoute909 && IsInternalNestingCandidateInsideOccupiedArea909(piece, placedPieces, buffer)))
                            {
                                _lockedOccupiedGateInsidePruned909++;
                                continue;
                            }
                        }


                        if (bestScore < double.MaxValue)
                        {
                            // The width term carries a weight of 1,000,000, so dividing the best
                            // score gives roughly the best pose's used length. Example: a best
                            // score of 512,340,000 gives 512.34. A pose reaching 530 is then
                            // skipped whenever DuplicatePieceOffsetMm is below 17.66.
                            double bestWidth = bestScore / 1000000.0;
                            if (Math.Max(currentUsedLengthBase, candidateHardBounds.Right) > bestWidth + DuplicatePieceOffsetMm)
                            {
                                continue;
                            }
                        }

                        // The broad overlap check runs against all placed pieces first, and only
                        // poses that pass it reach the per-pair exact check.
                        if (!InternalNestingOverlapsOtherPieces(
                            piece,
                            placedPieces,
                            buffer))
                        {
                            // Exact check against the collision candidates only. Outside the
                            // locked route this is the small spatial-grid neighbourhood.
                            bool exactInvalid = false;
                            // The first invalid pair stops the loop, and the pose is then left
                            // unscored.
                            foreach (IsoPiece other in EnumerateInternalNestingCollisionCandidates909(
                                         piece,
                                         placedPieces,
                                         spatialGrid,
                                         buffer,
                                         lockedRoute909))
                            {
                                if (lockedRoute909)
                                {
                                    _lockedOccupiedGateHardTested909++;
                                }

                                if (IsInvalidNestingPlacement(piece, other, buffer, false))
                                {
                                    exactInvalid = true;
                                    break;
                                }
                            }

                            if (!exactInvalid)
                            {
                                double score = CalculateNestingPlacementScore(
                                    piece,
                                    placedPieces,
                                    currentUsedLengthBase,
                                    originX,
                                    originY,
                                    maxX,
                                    maxY,
                                    angle,
                                    buffer);

                                // Only a strictly lower score replaces the best, so on a tie the
                                // earlier point in row order and the earlier angle win.
                                if (score < bestScore)
                                {
                                    bestScore = score;
                                    bestX = point.X;
                                    bestY = point.Y;
                                    bestAngle = angle;
                                    found = true;
                                    PreviewNestingCandidate(piece, bestAngle, bestX, bestY);
                                }
                            }
                        }
                    }
                }

                // Pass 2: generated skyline grid. Larger piece counts use a tighter order-preserving
                // sample so big runs do not spend minutes in extra guesses.
                int passTwoCount = placedPieces.Count < 8 ? 800 : 420;
                // The second pass samples up to 800 grid points when fewer than 8 pieces are
                // placed, and 420 otherwise. The large locked route raises this to at least 760.
                // Other locked routes cap it at 140 when preseeded or 260 when not. Example: 5
                // placed pieces, locked, not large, not preseeded gives min(800, 260) = 260.
                if (lockedRoute909)
                {
                    // v9.1: large locked-object layouts are exactly where pocket
                    // hits matter most. Give those runs enough generated skyline
                    // candidates to find real holes before AutoNest chooses.
                    passTwoCount = largeRoute909 ? Math.Max(passTwoCount, 760) : Math.Min(passTwoCount, _autoNestUsePreseedPlacedPieces ? 140 : 260);
                }

                // The grid is every pairing of the filtered X and Y values, taken in the same
                // row-first order as the first pass.
                List<WindowsPoint> skylineSamplePoints = candidateXs
                    .SelectMany(x => candidateYs.Select(y => new WindowsPoint(Math.Round(x, 2), Math.Round(y, 2))))
                    .OrderBy(p => p.Y)
                    .ThenBy(p => p.X)
                    .ThenBy(p => p.Y)
                    .Take(passTwoCount)
                    .ToList();

                // Grid points go through the same gates, pruning, exact check and scoring as the
                // first pass.
                foreach (WindowsPoint point in skylineSamplePoints)
                {
                    double x = point.X;
                    double y = point.Y;

                    foreach (double angle in allowedAngles)
                    {
                        if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired())
                        {
                            RestorePieceNestSnapshot(piece, snapshot);
                            return false;
                        }

                        // v9.1: hard prune before exact collision work. This is the
                        // pocket detector for Locked-on second passes.
                        RestorePieceNestSnapshot(piece, snapshot);
                        RotatePieceForNesting(piece, angle);
                        MovePieceLeftTopTo(piece, x, y);
                        Rect candidateHardBounds = piece.Bounds;
                        if (candidateHardBounds.Left < _doc.PlacementArea.OriginX ||
                            candidateHardBounds.Top < _doc.PlacementArea.OriginY ||
                            candidateHardBounds.Right > maxX ||
                            candidateHardBounds.Bottom > maxY)
                        {
                            continue;
                        }

                        if (lockedRoute909)
                        {
                            _lockedOccupiedGateGenerated909++;
                            if (IsInternalNestingCandidateDeepBlocked901(piece.Bounds, internalObstacleRects901) ||
                                IsInternalNestingCandidateInsideLockedSolid910(piece, denseLockedAndNewObstacles909, buffer) ||
                                (!largeRoute909 && IsInternalNestingCandidateInsideOccupiedArea909(piece, placedPieces, buffer)))
                            {
                                _lockedOccupiedGateInsidePruned909++;
                                continue;
                            }
                        }

                        if (bestScore < double.MaxValue)
                        {
                            double bestWidth = bestScore / 1000000.0;
                            if (Math.Max(currentUsedLengthBase, candidateHardBounds.Right) > bestWidth + DuplicatePieceOffsetMm)
                            {
                                continue;
                            }
                        }

                        if (!InternalNestingOverlapsOtherPieces(
                            piece,
                            placedPieces,
                            buffer))
                        {
                            bool exactInvalid = false;
                            foreach (IsoPiece other in EnumerateInternalNestingCollisionCandidates909(
                                         piece,
                                         placedPieces,
                                         spatialGrid,
                                         buffer,
                                         lockedRoute909))
                            {
                                if (lockedRoute909)
                                {
                                    _lockedOccupiedGateHardTested909++;
                                }

                                if (IsInvalidNestingPlacement(piece, other, buffer, false))
                                {
                                    exactInvalid = true;
                                    break;
                                }
                            }

                            if (!exactInvalid)
                            {
                                double score = CalculateNestingPlacementScore(
                                    piece,
                                    placedPieces,
                                    currentUsedLengthBase,
                                    originX,
                                    originY,
                                    maxX,
                                    maxY,
                                    angle,
                                    buffer);

                                if (score < bestScore)
                                {
                                    bestScore = score;
                                    bestX = x;
                                    bestY = y;
                                    bestAngle = angle;
                                    found = true;
                                    PreviewNestingCandidate(piece, bestAngle, bestX, bestY);
                                }
                            }
                        }
                    }
                }
            }

            // Even when nothing fits, the piece is restored, so a failed search never leaves a
            // trial pose behind.
            if (!found)
            {
                RestorePieceNestSnapshot(piece, snapshot);
                return false;
            }

            // The best pose is rebuilt from the snapshot using the same restore, rotate and move
            // sequence, so it matches the pose that was scored.
            RestorePieceNestSnapshot(piece, snapshot);
            RotatePieceForNesting(piece, bestAngle);
            MovePieceLeftTopTo(piece, bestX, bestY);
            // On the locked route the final pose is checked again against every gate. It is also
            // checked exactly against every placed piece, not just the candidate set. Any failure
            // restores the piece and returns false.
            if (lockedRoute909)
            {
                if (IsInternalNestingCandidateDeepBlocked901(piece.Bounds, internalObstacleRects901))
                {
                    RestorePieceNestSnapshot(piece, snapshot);
                    return false;
                }

                if (IsInternalNestingCandidateInsideLockedSolid910(piece, denseLockedAndNewObstacles909, buffer) || (!largeRoute909 && IsInternalNestingCandidateInsideOccupiedArea909(piece, placedPieces, buffer)))
                {
                    RestorePieceNestSnapshot(piece, snapshot);
                    return false;
                }

                foreach (IsoPiece other in placedPieces)
                {
                    if (other != null && !ReferenceEquals(piece, other) && IsInvalidNestingPlacement(piece, other, buffer, false))
                    {
                        RestorePieceNestSnapshot(piece, snapshot);
                        return false;
                    }
                }
                // This counter, together with the generated, pruned and hard-tested counters,
                // records how many poses each locked gate handled.
                _lockedOccupiedGateChosen909++;
            }

            // The chosen-point marker is posted at background priority so it does not hold up the
            // UI.
            if (_showNestingDebugPoints)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => ShowNestingDebugPoint(bestX, bestY)), DispatcherPriority.Background);
            }

            // The log line is built on the dispatcher, when it runs, from the piece's placed pose
            // and the best score.
            if (IsNestingDiagnosticLoggingEnabled831())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => AppendAutoNestDebugNote(
                    $"[PLACE-FOUND] obj={_doc?.Pieces.IndexOf(piece)} mat={piece.Name} score={bestScore:0.#} selected={DescribeNestingPose(piece)}")));
            }

            // False is passed through as it stands, and the refresh is requested only after the
            // piece has its final pose.
            RequestAutoNestUiRefresh(false);
            return true;
        }

        /// <summary>
        /// Scores a pose, where a lower score is better. The used length, multiplied by 1,000,000,
        /// dominates the score. Position, gap, alignment, channel, rotation, growth, bottom-band
        /// and tall-shape penalties are added to it, and the edge-contact bonus is subtracted. The
        /// caller depends on that weight when it estimates the best width from a score.
        /// </summary>
        private double CalculateNestingPlacementScore(
            IsoPiece piece,
            List<IsoPiece> placedPieces,
            double currentUsedLengthBase,
            double originX,
            double originY,
            double maxX,
            double maxY,
            double angle,
            double buffer)
        {
            // Every term is based on the piece's current box, so the piece must already be rotated
            // and moved to the pose being scored.
            Rect b = piece.Bounds;

            // v8.4 goal: Sheets FILL DOWN firstly.
            // Do not choose a tiny extension to the right while empty area waits below.
            double width = Math.Max(currentUsedLengthBase, b.Right) * 1_000_000.0;

            // Height below the origin costs 6400 per unit. Example: a top at 20 with the origin at
            // 10 adds 64,000, far less than one unit of extra used length.
            double pieceFillPenalty =
                Math.Max(0, b.Top - originY) * 6400.0;

            // Distance from the left origin costs 90 per unit, which acts as a light tie-break
            // toward the left.
            double leftSpreadPenalty =
                Math.Max(0, b.Left - originX) * 90.0;

            // The bottom edge is charged 230 per unit, so lower-reaching poses cost a little more.
            double downPenalty =
                Math.Max(0, b.Bottom - originY) * 230.0;

            // Keep gaps in the chosen valley. This fixes 1 mm/0.5 mm fragments.
            double smallGapPenalty = CalculateSmallGapPenalty(piece, placedPieces, originX, originY, maxX, maxY, buffer);

            // Strong tension: inside convex spots the piece still wants to
            // touch the spacing frame and as many outer neighbours as possible.
            double edgeBonus = CalculateEdgeContactBonus(piece, placedPieces, originX, originY, maxX, maxY, buffer);
            // The small-gap, edge-contact, alignment and vertical-channel terms are computed
            // elsewhere and combined here without scaling.
            double alignmentPenalty = CalculateAlignmentPenalty(piece, placedPieces);
            double verticalChannelPenalty = CalculateVerticalChannelPenalty(piece, placedPieces, originX, originY, maxX, maxY, buffer);

            // Keep grain-neutral bias. Non-zero angles are allowed, but slightly discouraged.
            double absAngle = NormalizeAngle(angle);
            // A normalized angle near 0 adds nothing, one near 180 adds 180, and any other angle
            // adds 420.
            double rotationPenalty = Math.Abs(absAngle) < 0.1 ? 0 :
                Math.Abs(absAngle - 180.0) < 0.1 ? 180 :
                420;

            // v11.0: never trade a few tiny parts for extra X-length.
            // When a candidate grows the required material width by more than
            // one millimeter, the growth is penalised by the height left below it.
            double remainingHeight = Math.Max(0, maxY - b.Bottom);
            // Growing the used length by more than 1 costs 70 per unit of height left below the
            // piece, with a cap of 180,000. Example: a right edge at 510 against a base of 500,
            // with the bottom at 400 and maxY at 1000, adds 600 x 70 = 42,000.
            double rightExtensionPenalty = Math.Max(0, b.Right - currentUsedLengthBase) > 1.0
                ? Math.Min(180000.0, remainingHeight * 70.0)
                : 0.0;

            // Strongly discourage placements that reach into the lowest band of the sheet.
            double reservedUnusedPenalty = 0;
            // The floor of 1.0 keeps the ratio finite for a zero-height area.
            double availableHeight = Math.Max(1.0, maxY - originY);
            double bottomRowRatio = Math.Max(0, b.Bottom - originY) / availableHeight;

            // Example: origin 0, maxY 1000 and a bottom at 900 give a ratio of 0.9. That adds 0.04
            // x 220,000,000 = 8,800,000, the same as 8.8 units of used length.
            if (bottomRowRatio > 0.86)
            {
                reservedUnusedPenalty = (bottomRowRatio - 0.86) * 220_000_000.0;
            }

            // Make spare regions want compact flank pockets, not vertical ribbons.
            double usableWidth = Math.Max(1.0, currentUsedLengthBase - originX);
            // The shape test uses the bottom's depth from the origin, not the piece's own height.
            // It also uses the used length measured from the left origin, with both held at a
            // minimum of 1.
            double pieceHeight = Math.Max(1.0, b.Bottom - originY);
            double tallThinPenalty = 0;
            // Example: a used length of 200 allows a depth of 270. A bottom at 300 adds 30 x
            // 18,000 = 540,000.
            if (pieceHeight > usableWidth * 1.35)
            {
                tallThinPenalty = (pieceHeight - usableWidth * 1.35) * 18000.0;
            }
            reservedUnusedPenalty += tallThinPenalty;

            // The edge-contact bonus is the only subtracted term, so a pose with more contact can
            // outscore one with slightly lower penalties.
            return
                width +
                pieceFillPenalty +
                leftSpreadPenalty +
                downPenalty +
                smallGapPenalty +
                alignmentPenalty +
                verticalChannelPenalty +
                rightExtensionPenalty +
                reservedUnusedPenalty +
                rotationPenalty -
                edgeBonus;
        }
    }
}
